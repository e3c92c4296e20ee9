// Stand-in for the game's own classes outside its network (which is in ZNet.cs): the day cycle,
// the player, crafting, device input, the session and the game's stable string hash. Each method
// that the plug-in patches keeps the parameter names that its patches bind, and is NoInlining so the
// JIT can't inline it past its patch.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>The game's own day length.</summary>
    public long m_dayLengthSec = 1800;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
}

public class Player : MonoBehaviour
{
    private const float WalkSpeed = 4f;

    public static Player m_localPlayer;

    /// <summary>Moves the player along movedir for this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        transform.position += movedir * (WalkSpeed * Time.deltaTime);
    }
}

public class InventoryGui
{
    /// <summary>Called when the player crafts; the crafting itself is the game's and isn't rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player) { }
}

public class ZInput
{
    public static readonly ZInput instance = new ZInput();

    private DateTime m_lastInput = DateTime.Now;
    private DateTime m_lastInputMouse = DateTime.Now;
    private DateTime m_lastInputGamepad = DateTime.Now;

    /// <summary>Stamps the timers when input arrives.</summary>
    public void OnInput(bool mouse, bool gamepad)
    {
        m_lastInput = DateTime.Now;
        if (mouse) m_lastInputMouse = m_lastInput;
        if (gamepad) m_lastInputGamepad = m_lastInput;
    }

    public DateTime GetLastInputTimer() => m_lastInput;
    public DateTime GetLastInputTimerMouse() => m_lastInputMouse;
    public DateTime GetLastInputTimerGamepad() => m_lastInputGamepad;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Ends the session.</summary>
    public void Logout(bool save, bool changeToStartScene)
    {
        ZNet.instance?.StopAll(false);
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same on every machine and in every run (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
