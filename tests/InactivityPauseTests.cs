/*
 * Checks the world clock's idle pause on a server. Once every connected player has gone longer
 * than the five-minute timeout without a counted activity, world time stops advancing, and the
 * first counted activity starts it again with a log line naming the player and the cause. The
 * scenarios drive a server, a host or a client through the PluginTest helpers. They feed activity
 * as routed calls, position updates and ServerSyncedPlayerData reports whose tc_ values are ages
 * in seconds, then read the result from ZNet's world time and the log. The ActivitySignal setting
 * decides which of these kinds counts.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xunit;

namespace TimeControl.Tests;

public class InactivityPauseTests : PluginTest
{
    /// <summary>
    /// Counted to prove the pause is logged once when it starts, not again on every frame it holds.
    /// </summary>
    private const string Paused = "world clock paused - every player has been idle for over 5 minute(s).";

    /// <summary>
    /// The call carries only the hash of the method name, so the server has to recognise a counted
    /// call by comparing hashes.
    /// </summary>
    private static ZRoutedRpc.RoutedRPCData Call(long sender, string method) =>
        new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_methodHash = method.GetStableHashCode() };

    /// <summary>
    /// Each report carries just the one key, so every other key is absent from it.
    /// </summary>
    private static void Report(ZRpc client, string key, string value) =>
        client.Invoke("ServerSyncedPlayerData", new Dictionary<string, string> { [key] = value });

    /// <summary>Whether the world clock runs over the next two seconds, past the one-second decision cache.</summary>
    private bool Runs()
    {
        double before = ZNet.instance.GetTimeSeconds();
        Run(2);
        return ZNet.instance.GetTimeSeconds() > before;
    }

    /// <summary>
    /// A zero direction means no commanded movement; every other control flag is off.
    /// </summary>
    private static void Steer(Vector3 movedir) =>
        Player.m_localPlayer.SetControls(movedir, false, false, false, false, false, false, false, false, false, false, false);

    [Fact]
    public void TheServerHoldsTheClockWhileEveryPlayerIsIdleAndResumesAtTheFirstAction()
    {
        Start(server: true);
        Join("76561190000000010", 20, "1.3.0", out ZRpc client);
        // 299 seconds stays under the 300-second timeout, so world time still equals elapsed time.
        // The next 20 seconds cross it, and the clock stops shortly after 300.
        Run(299);
        Assert.Equal(299, ZNet.instance.GetTimeSeconds());
        Run(20);
        double paused = ZNet.instance.GetTimeSeconds();
        Assert.True(paused < 302);
        Assert.Equal(1, Logged(Paused));

        // Neither a damage-text call nor a call the plug-in does not know counts as an action.
        client.Invoke("RoutedRPC", Call(20, "RPC_DamageText"));
        client.Invoke("RoutedRPC", Call(20, "SomeOtherModsRpc"));
        Assert.False(Runs());
        client.Invoke("RoutedRPC", Call(20, "RPC_Damage"));
        // RPC_Damage counts, yet a second later the clock still reads the paused time, because the
        // run decision is reused for one second.
        Run(0.5f, 0.5f);
        Assert.Equal(paused, ZNet.instance.GetTimeSeconds());
        Assert.True(Runs());
        Assert.Contains("world clock resumed - player20 acted 2s ago (RPC_Damage).", Log);
        // Resuming does not repeat the pause line, so the count stays at one.
        Assert.Equal(1, Logged(Paused));
    }

    [Fact]
    public void EachActivitySignalCountsItsOwnKindOfActivity()
    {
        Start(server: true);
        Join("76561190000000011", 21, "1.3.0", out ZRpc client);
        Run(302);
        // Under the default Actions signal an input age of 0 is ignored, while a craft 10.5
        // seconds ago, well under the 300-second timeout, counts.
        Report(client, "tc_idle", "0");
        Assert.False(Runs());
        Report(client, "tc_craft", "10.5");
        Assert.True(Runs());

        TimeControlConfig.ActivitySignalMode.Value = ActivitySignal.Input;
        Report(client, "tc_idle", "0");
        Assert.True(Runs());
        Report(client, "tc_idle", "400");
        Assert.False(Runs());
        // This report holds no tc_idle key, so in Input mode the player counts as active, as the
        // logged reason says.
        Report(client, "tc_craft", "0");
        Assert.True(Runs());
        Assert.Contains("resumed - player21 sent no activity report, so counts as active.", Log);

        TimeControlConfig.ActivitySignalMode.Value = ActivitySignal.Both;
        Report(client, "tc_idle", "400");
        Assert.False(Runs());
        // In Both mode a recent action or a recent input is enough. The door use resumes the
        // clock, and after another 300 idle seconds an input age of 12.5 does too.
        client.Invoke("RoutedRPC", Call(21, "UseDoor"));
        Assert.True(Runs());
        Run(300);
        Report(client, "tc_idle", "12.5");
        Assert.True(Runs());
    }

    [Fact]
    public void MovementCountsOnlyWhenTheClientAlsoCommandedIt()
    {
        Start(server: true);
        ZNetPeer peer = Join("76561190000000012", 22, "1.3.0", out ZRpc client);
        Run(302);
        // A shift of 0.4 from the start does not count as movement. The further shift to 0.8 does,
        // while the client has sent no move-command age.
        client.Invoke("RefPos", new Vector3(0.4f, 0f, 0f));
        Assert.False(Runs());
        client.Invoke("RefPos", new Vector3(0.8f, 0f, 0f));
        Assert.True(Runs());
        // A move-command age of 400 seconds, over the timeout, stops position changes from
        // counting; an age of 3 seconds lets them count again.
        Report(client, "tc_move", "400");
        Assert.False(Runs());
        Report(client, "tc_move", "3");
        Assert.True(Runs());
    }

    [Fact]
    public void TheHostsOwnActionsCraftingAndCommandedMovementCount()
    {
        Start(server: true, player: true);
        Steer(default);
        Run(302);
        Assert.False(Runs());
        ZRoutedRpc.instance.InvokeRoutedRPC("RPC_Attack");
        Assert.True(Runs());
        Run(302);
        new InventoryGui().DoCrafting(Player.m_localPlayer);
        Assert.True(Runs());
        Run(302);
        // Moving the host's transform without a commanded direction does not count. Steering
        // forward does, and the log names movement as the reason.
        Player.m_localPlayer.transform.position += new Vector3(10f, 0f, 0f);
        Assert.False(Runs());
        Steer(new Vector3(0f, 0f, 1f));
        Assert.True(Runs());
        Assert.Contains("world clock resumed - host moved", Log);
    }

    [Fact]
    public void AClientReportsItsIdleMoveCommandAndCraftAges()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Under de-DE the current culture would write 1,5. The expected 1.5 shows that the ages
        // are formatted invariantly.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Start(server: false, player: true);
            ZRpc server = ConnectToServer("1.3.0", 4f, admin: false);
            var reports = new List<Dictionary<string, string>>();
            server.Register<Dictionary<string, string>>("ServerSyncedPlayerData", (_, data) => reports.Add(data));
            ZInput.instance.OnInput(mouse: false, gamepad: false);
            Steer(new Vector3(1f, 0f, 0f));
            Time.unscaledTime += 0.5f;
            Run(1);
            // The first report comes one second in, right after fresh input and steering, so both
            // ages are 0. tc_craft stays out of every report until something has been crafted.
            Assert.Equal(("0", "0"), (reports[0]["tc_idle"], reports[0]["tc_move"]));
            Assert.False(reports[0].ContainsKey("tc_craft"));

            new InventoryGui().DoCrafting(Player.m_localPlayer);
            Time.unscaledTime += 0.5f;
            Run(1);
            Assert.Equal(("1.5", "1.5"), (reports[1]["tc_move"], reports[1]["tc_craft"]));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void DiagnosticsLogEachPlayerAndTheRoutedCallsAtMostEveryThirtySeconds()
    {
        TimeControlConfig.LogActivityDiagnostics.Value = true;
        Start(server: true);
        Join("76561190000000013", 23, "1.3.0", out ZRpc client);
        client.Invoke("RoutedRPC", Call(23, "RPC_Damage"));
        client.Invoke("RoutedRPC", Call(23, "RPC_Ping"));
        Run(1);
        // The star marks the call that counts as an action, unlike RPC_Ping. The player part lists
        // every kind of activity the server tracks.
        Assert.Contains("activity: player23=ACTIVE [acted 1s ago (RPC_Damage), moved 0s ago, no move-cmd report, no craft yet, no input report] | rpcs seen: 23: *RPC_Damage x2, RPC_Ping x2", Log);
        // After 29 seconds there is still one line and after 31 a second one, so the line repeats
        // at most every 30 seconds.
        Run(28);
        Assert.Equal(1, Logged("activity: "));
        Run(2);
        Assert.Equal(2, Logged("activity: "));

        ZNet.instance.StopAll(false);
        Start(server: false, player: true);
        ConnectToServer("1.3.0", 4f, admin: false);
        Run(1);
        // A client logs its own line, marked (me).
        Assert.Contains("activity (me): idle any=", Log);
    }

    [Fact]
    public void WithTalnoNexLoadedThePauseStaysOff()
    {
        try
        {
            // Load returns the load log. With TalnoNex present the pause never engages, so all 400
            // idle seconds reach world time. The finally block reloads without it, so later
            // scenarios get the normal plug-in.
            Assert.Contains("TalnoNex is loaded; it owns the idle clock pause", Load(withTalnoNex: true));
            Start(server: true);
            Join("76561190000000014", 24, "1.3.0", out _);
            Run(400);
            Assert.Equal(400, ZNet.instance.GetTimeSeconds());
        }
        finally { Load(withTalnoNex: false); }
    }

    [Fact]
    public void TimeRunsWithThePauseOffAndStandsOnAnEmptyServer()
    {
        TimeControlConfig.InactivityPause.Value = false;
        Start(server: true);
        Join("76561190000000015", 25, "1.3.0", out _);
        Run(400);
        Assert.Equal(400, ZNet.instance.GetTimeSeconds());

        // With no one connected the clock stands still, and no pause or resume line is written for
        // it.
        TimeControlConfig.InactivityPause.Value = true;
        ZNet.instance.StopAll(false);
        Assert.False(Runs());
        Assert.Equal(0, Logged("world clock"));
    }

    [Fact]
    public void AStoppedSessionStartsAfreshAndALeavingPeerIsForgotten()
    {
        Start(server: true);
        ZNetPeer peer = Join("76561190000000016", 26, "1.3.0", out _);
        Run(302);
        Assert.False(Runs());
        // A peer that leaves is forgotten, so rejoining with the same id starts it fresh and the
        // clock runs.
        ZNet.instance.Disconnect(peer);
        Join("76561190000000016", 26, "1.3.0", out _);
        Assert.True(Runs());

        Run(302);
        ZNet.instance.StopAll(false);
        // A stopped and restarted session also starts running. The only resume line is the one
        // from the rejoin, since the fresh session logs none.
        Start(server: true);
        Join("76561190000000016", 26, "1.3.0", out _);
        Assert.True(Runs());
        Assert.Equal(1, Logged("world clock resumed"));
    }
}
