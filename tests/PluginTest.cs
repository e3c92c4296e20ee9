using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeControl.Tests;

/// <summary>
/// Loads the plug-in once per run as the start does (Harmony patches are process-wide), and gives
/// each test the plug-in's default settings, a fresh session and its own captured log.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string ConfigPath = "BepInEx/config/jalvalix.time_control.cfg";
    protected const string TalnoNexGuid = "jalvalix.talnonex";
    protected static GameObject Manager;
    protected static readonly string LoadLog;
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    protected GameObject World;

    static PluginTest()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        LoadLog = Load(withTalnoNex: false);
    }

    /// <summary>The loader's part: list the plug-ins, then add TimeControl to the manager object.</summary>
    protected static string Load(bool withTalnoNex)
    {
        new Harmony(TimeControlPlugin.PluginGuid).UnpatchAll(TimeControlPlugin.PluginGuid);
        Chainloader.PluginInfos.Clear();
        Chainloader.PluginInfos[TimeControlPlugin.PluginGuid] = new PluginInfo();
        if (withTalnoNex) Chainloader.PluginInfos[TalnoNexGuid] = new PluginInfo();
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<TimeControlPlugin>();
        }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    protected PluginTest()
    {
        ZNet.instance?.StopAll(false);
        ZNet.instance = null;
        Player.m_localPlayer = null;
        EnvMan.instance = null;
        Game.instance = null;
        File.Delete("adminlist.txt");
        TimeControlConfig.DayLengthMultiplier.Value = 4f;
        TimeControlConfig.ShowClock.Value = true;
        TimeControlConfig.ClockColor.Value = ClockTextColor.White;
        TimeControlConfig.ClockColorHex.Value = "";
        TimeControlConfig.ClockFontSize.Value = 16;
        TimeControlConfig.ClockFontStyle.Value = FontStyle.Bold;
        TimeControlConfig.ClockFont.Value = "Default";
        TimeControlConfig.InactivityPause.Value = true;
        TimeControlConfig.IdleTimeoutMinutes.Value = 5;
        TimeControlConfig.ActivitySignalMode.Value = ActivitySignal.Actions;
        TimeControlConfig.LogActivityDiagnostics.Value = false;
        Console.SetOut(_log);
    }

    public void Dispose() => Console.SetOut(_console);

    /// <summary>What the plug-in logged during this test.</summary>
    protected string Log => _log.ToString();

    /// <summary>How many times the plug-in logged the text during this test.</summary>
    protected int Logged(string text) => Log.Split(text).Length - 1;

    /// <summary>The game's part: a world on this machine as server or client, with the host's own player if asked.</summary>
    protected ZNet Start(bool server, bool player = false, params string[] admins)
    {
        if (admins.Length > 0) File.WriteAllLines("adminlist.txt", admins);
        ZNet.SetServer(server);
        World = new GameObject("_GameMain");
        ZNet net = World.AddComponent<ZNet>();
        if (player) Player.m_localPlayer = new GameObject("Host").AddComponent<Player>();
        World.AddComponent<EnvMan>();
        World.AddComponent<Game>();
        return net;
    }

    /// <summary>A connection whose other machine, with the given player id, the test plays through remote.</summary>
    protected static ZNetPeer Peer(string remoteId, out ZRpc remote)
    {
        ZNetPeer peer = new ZNetPeer(new ZSocket(remoteId));
        remote = new ZRpc();
        ZRpc.Pair(peer.m_rpc, remote);
        return peer;
    }

    /// <summary>The test plays a client with this id that joins this server, presenting version (none if null).</summary>
    protected static ZNetPeer Join(string id, long uid, string version, out ZRpc client, List<float> dayLengths = null, List<int> errors = null)
    {
        ZNetPeer peer = Peer(id, out client);
        client.Register<float>("TimeControl_DayLength", (_, m) => dayLengths?.Add(m));
        client.Register<int>("Error", (_, e) => errors?.Add(e));
        ZNet.instance.Connect(peer);
        if (version != null) client.Invoke("TimeControl_Version", version);
        client.Invoke("PeerInfo", uid, "player" + uid);
        return peer;
    }

    /// <summary>The test plays the server that this client connects to.</summary>
    protected static ZRpc ConnectToServer(string version, float? dayLength, bool admin, List<float> proposals = null)
    {
        ZNetPeer peer = Peer("server", out ZRpc server);
        string clientVersion = null;
        server.Register<string>("TimeControl_Version", (_, v) => clientVersion = v);
        server.Register<float>("TimeControl_AdminDayLength", (_, m) => proposals?.Add(m));
        ZNet.instance.Connect(peer);
        Assert.Equal("1.3.0", clientVersion);
        if (version != null) server.Invoke("TimeControl_Version", version);
        if (dayLength != null) server.Invoke("TimeControl_DayLength", dayLength.Value);
        server.Invoke("TimeControl_Admin", admin);
        server.Invoke("PeerInfo", 1L, "server");
        return server;
    }

    /// <summary>Frames of dt seconds each, for the given real seconds.</summary>
    protected void Run(float seconds, float dt = 1f)
    {
        for (float t = 0f; t < seconds; t += dt)
        {
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            World.SendMessage("Update");
        }
    }

    /// <summary>One frame as long as it takes the world clock to reach the given time; no real time passes.</summary>
    protected void RunWorldTo(double seconds)
    {
        Time.deltaTime = (float)(seconds - ZNet.instance.GetTimeSeconds());
        World.SendMessage("Update");
    }

    protected static List<GUI.DrawnLabel> Draw()
    {
        GUI.Drawn.Clear();
        Manager.SendMessage("OnGUI");
        return new List<GUI.DrawnLabel>(GUI.Drawn);
    }
}
