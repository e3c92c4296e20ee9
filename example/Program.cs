// The start: does the mod loader's and the game's part for a solo world hosted on this machine, then
// runs simulated frames. The player walks, then stands idle past IdleTimeoutMinutes. The optional
// argument sets the simulated minutes (default 60).
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using TimeControl;
using UnityEngine;

const float FrameSeconds = 0.1f;
float minutes = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;

// The loader: list the plug-in, then add it to the loader's manager object, which calls its Awake.
Chainloader.PluginInfos[TimeControlPlugin.PluginGuid] = new PluginInfo();
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<TimeControlPlugin>();

// The game: the host's network and world clock, its player, then the day cycle.
ZNet.SetServer(true);
GameObject world = new GameObject("_GameMain");
world.AddComponent<ZNet>();
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
world.AddComponent<EnvMan>();

float idleFrom = Math.Max(0f, minutes - TimeControlConfig.IdleTimeoutMinutes.Value - 1f) * 60f;
string shown = null;
for (int frame = 1; frame * FrameSeconds <= minutes * 60f; frame++)
{
    Time.deltaTime = FrameSeconds;
    Time.unscaledTime = frame * FrameSeconds;
    bool walking = Time.unscaledTime < idleFrom;
    if (!walking && Time.unscaledTime - FrameSeconds < idleFrom) Console.WriteLine($"[{Time.unscaledTime / 60f:0.#} min] the player stops and stands idle");
    Player.m_localPlayer.SetControls(walking ? new Vector3(0f, 0f, 1f) : default, false, false, false, false, false, false, false, false, false, false, false);
    world.SendMessage("Update");

    GUI.Drawn.Clear();
    manager.SendMessage("OnGUI");
    string word = GUI.Drawn.Count > 0 ? GUI.Drawn[^1].text : "(no clock)";
    if (word != shown)
    {
        shown = word;
        Console.WriteLine($"[{Time.unscaledTime / 60f:0.#} min] world time {ZNet.instance.GetTimeSeconds():0}s: {word}");
    }
}
Console.WriteLine($"[{minutes:0.#} min] world time {ZNet.instance.GetTimeSeconds():0}s");
