/*
 * Checks the version handshake and the day-length sync between server and clients. The server
 * sends its version on connect and admits, at PeerInfo, only a client that answered with the same
 * version. It then tells that client whether it is an admin, sends the multiplier, and broadcasts
 * every later change to validated peers. A client keeps the server's multiplier for the session
 * only and leaves a server without a matching version. An admin client's changes go to the server
 * as proposals, which the server clamps, applies and rebroadcasts.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TimeControl.Tests;

public class NetworkSyncTests : PluginTest
{
    private const string AdminId = "76561190000000001";

    [Fact]
    public void TheServerAdmitsAClientOfItsVersionAndKeepsItOnTheServersDay()
    {
        Start(server: true);
        // Peer creates the connection without starting it, so the client's handlers are registered
        // before Connect, which sends the server's version at once.
        ZNetPeer peer = Peer("76561190000000002", out ZRpc client);
        string version = null;
        client.Register<string>("TimeControl_Version", (_, v) => version = v);
        var dayLengths = new List<float>();
        client.Register<float>("TimeControl_DayLength", (_, m) => dayLengths.Add(m));
        bool? admin = null;
        client.Register<bool>("TimeControl_Admin", (_, a) => admin = a);
        ZNet.instance.Connect(peer);
        Assert.Equal("1.3.0", version);

        // Only after the client answers with the same version does PeerInfo make the peer ready.
        // The server then tells it that it is not an admin and sends the multiplier 4 once.
        client.Invoke("TimeControl_Version", "1.3.0");
        client.Invoke("PeerInfo", 7L, "Alice");
        Assert.True(peer.IsReady());
        Assert.Equal(("Alice", false), (peer.m_playerName, admin));
        Assert.Equal(new[] { 4f }, dayLengths);

        // A change on the server applies locally, 1800 × 2 = 3600, and is sent to the validated
        // client.
        TimeControlConfig.DayLengthMultiplier.Value = 2f;
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
        Assert.Equal(new[] { 4f, 2f }, dayLengths);
    }

    [Fact]
    public void AClientOfAnotherVersionOrNoneIsRefusedAtPeerInfo()
    {
        Start(server: true);
        // The comparison is exact, so a trailing space fails like another version, and a peer that
        // sends no version is refused too. Each refused peer gets one error and never becomes
        // ready.
        foreach (string version in new[] { "1.2.0", "1.3.0 ", null })
        {
            var errors = new List<int>();
            ZNetPeer peer = Join("76561190000000003", 8, version, out _, errors: errors);
            Assert.Equal(new[] { 3 }, errors);
            Assert.False(peer.IsReady());
        }
    }

    [Fact]
    public void TheServersChangeReachesOnlyValidatedConnectedPeers()
    {
        Start(server: true);
        var valid = new List<float>();
        var refused = new List<float>();
        ZNetPeer validPeer = Join("76561190000000004", 9, "1.3.0", out _, valid);
        Join("76561190000000005", 10, "0.9", out _, refused);
        // Only the validated peer receives the new value, and the log counts one peer; after it
        // disconnects the broadcast reaches none.
        TimeControlConfig.DayLengthMultiplier.Value = 3f;
        Assert.Equal(new[] { 4f, 3f }, valid);
        Assert.Empty(refused);
        Assert.Contains("Broadcast day-length multiplier 3 to 1 peer(s).", Log);

        ZNet.instance.Disconnect(validPeer);
        TimeControlConfig.DayLengthMultiplier.Value = 5f;
        Assert.Contains("Broadcast day-length multiplier 5 to 0 peer(s).", Log);
    }

    [Fact]
    public void AClientTakesTheServersMultiplierForTheSessionOnly()
    {
        Start(server: false);
        // The server's 10 gives 1800 × 10 = 18000 on the client. A non-admin's local change leaves
        // that in force until StopAll, which returns to the local 2, or 3600.
        ConnectToServer("1.3.0", 10f, admin: false);
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.Equal(18000, EnvMan.instance.m_dayLengthSec);

        TimeControlConfig.DayLengthMultiplier.Value = 2f;
        Assert.Equal(18000, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("this client is not a server admin; the server's value stays in force", Log);

        ZNet.instance.StopAll(false);
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
    }

    [Fact]
    public void AClientLeavesAServerThatSentNoVersionOrAnother()
    {
        foreach (string version in new[] { null, "1.2.0" })
        {
            Start(server: false);
            // A server that sends no version, or another one, leaves the client at ErrorVersion
            // with no peers, logged once per attempt.
            ConnectToServer(version, dayLength: null, admin: false);
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
            Assert.Empty(ZNet.instance.GetConnectedPeers());
        }
        Assert.Equal(2, Logged("Server is not running TimeControl 1.3.0."));
    }

    [Fact]
    public void AnAdminClientProposesItsChangeUntilTheSessionEnds()
    {
        Start(server: false);
        var proposals = new List<float>();
        // As admin the client sends its local change of 8 to the server. After StopAll it is no
        // longer an admin, so a change to 6 is not sent and only applies locally, 1800 × 6 =
        // 10800.
        ConnectToServer("1.3.0", 4f, admin: true, proposals);
        Assert.True(NetworkSync.IsAdmin);
        TimeControlConfig.DayLengthMultiplier.Value = 8f;
        Assert.Equal(new[] { 8f }, proposals);

        ZNet.instance.StopAll(false);
        Assert.False(NetworkSync.IsAdmin);
        TimeControlConfig.DayLengthMultiplier.Value = 6f;
        Assert.Equal(new[] { 8f }, proposals);
        Assert.Equal(10800, EnvMan.instance.m_dayLengthSec);
    }

    [Fact]
    public void TheServerAppliesAnAdminsProposalClampedAndBroadcastsIt()
    {
        Start(server: true, false, AdminId);
        var others = new List<float>();
        ZNetPeer peer = Peer(AdminId, out ZRpc admin);
        bool told = false;
        admin.Register<bool>("TimeControl_Admin", (_, a) => told = a);
        ZNet.instance.Connect(peer);
        admin.Invoke("TimeControl_Version", "1.3.0");
        admin.Invoke("PeerInfo", 11L, "Admin");
        Assert.True(told);
        Join("76561190000000006", 12, "1.3.0", out _, others);
        // 250 is clamped to 100, applied as 180000 and sent to the other peer after its initial 4.
        // Proposing the current 100 again is still broadcast, and 0.05 is raised to the lower
        // bound 0.1.
        admin.Invoke("TimeControl_AdminDayLength", 250f);
        Assert.Equal(100f, TimeControlConfig.DayLengthMultiplier.Value);
        Assert.Equal(180000, EnvMan.instance.m_dayLengthSec);
        Assert.Equal(new[] { 4f, 100f }, others);

        admin.Invoke("TimeControl_AdminDayLength", 100f);
        Assert.Equal(new[] { 4f, 100f, 100f }, others);
        admin.Invoke("TimeControl_AdminDayLength", 0.05f);
        Assert.Equal(0.1f, TimeControlConfig.DayLengthMultiplier.Value);
    }

    [Fact]
    public void TheServerRefusesProposalsFromNonAdminsUnvalidatedPeersAndNonFiniteValues()
    {
        // The second id is listed as an admin too, but its peer answered another version, so its
        // proposal is refused as from a non-admin, like the plain player's. NaN and infinity from
        // the real admin are refused as well, and the multiplier stays 4.
        Start(server: true, false, AdminId, "76561190000000007");
        Join("76561190000000008", 13, "1.3.0", out ZRpc player);
        Join("76561190000000007", 14, "1.0.0", out ZRpc unvalidatedAdmin);
        Join(AdminId, 15, "1.3.0", out ZRpc admin);
        player.Invoke("TimeControl_AdminDayLength", 2f);
        unvalidatedAdmin.Invoke("TimeControl_AdminDayLength", 2f);
        Assert.Equal(2, Logged("Rejected a day-length change from a non-admin peer."));
        admin.Invoke("TimeControl_AdminDayLength", float.NaN);
        admin.Invoke("TimeControl_AdminDayLength", float.PositiveInfinity);
        Assert.Equal(2, Logged("Rejected a non-finite day-length proposal."));
        Assert.Equal(4f, TimeControlConfig.DayLengthMultiplier.Value);
    }
}
