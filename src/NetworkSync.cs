/*
 * Admits a multiplayer peer only if both sides present the exact same plugin version, and makes
 * the server's day-length multiplier the one every client uses. When a connection opens, a Harmony
 * postfix registers the RPC handlers and each side sends its version string. The server records
 * matching peers in a shared set, and the client sets a flag. The RPC_PeerInfo prefix then refuses
 * any peer that fails this check. Accepted clients receive the multiplier and their admin status,
 * and an admin client may propose a new value that the server re-checks, clamps and rebroadcasts.
 * The StopAll postfix clears the per-session statics, and the Disconnect prefix clears each peer's
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TimeControl
{
    /// <summary>
    /// Keep every participant on the same multiplier and refuse to let two
    /// different versions into the same session: Steam P2P can't verify
    /// clock-speed cheats—server clock authority plus handshake version
    /// matching is the lever.
    /// </summary>
    public static class NetworkSync
    {
        /// <summary>
        /// Register and Invoke pair up by these exact strings, so both ends must use the same
        /// constants for a handler to be reached.
        /// </summary>
        private const string RpcVersion = "TimeControl_Version";
        private const string RpcDayLength = "TimeControl_DayLength";
        private const string RpcAdmin = "TimeControl_Admin";
        private const string RpcAdminDayLength = "TimeControl_AdminDayLength";

        // Peers that sent a matching version string (server side tracking).
        private static readonly HashSet<ZRpc> _validatedPeers = new HashSet<ZRpc>();

        /// <summary>
        /// Client-side only: set from the server's admin-status RPC, never on the host itself, and
        /// cleared by the StopAll postfix. It decides whether a local change is proposed to the
        /// server.
        /// </summary>
        public static bool IsAdmin { get; private set; }

        // Set once the server answered the version handshake with ours; checked when
        // RPC_PeerInfo arrives on the client.
        private static bool _serverSentVersion;
        /// <summary>
        /// Separates "server said not admin" from "server never answered". It only changes which
        /// message OnLocalMultiplierChanged logs.
        /// </summary>
        private static bool _adminStatusReceived;
        /// <summary>
        /// The client's link to the server, captured on connect. It stays null on the server and
        /// after StopAll, so a local change then sends nothing.
        /// </summary>
        private static ZRpc _serverRpc;

        // --- Reflection-gated admin check ---
        private static FieldInfo _adminListField;
        /// <summary>
        /// Lazily filled by SenderIsAdmin. A lookup that finds nothing stays null and is retried on
        /// the next check, and meanwhile every admin check returns false.
        /// </summary>
        private static MethodInfo _listContainsId;

        /// <summary>
        /// Server handler for the client's version. A mismatch only logs here; the refusal happens
        /// later at peer info, because the peer never enters _validatedPeers.
        /// </summary>
        private static void OnServerReceiveClientVersion(ZRpc rpc, string clientVersion)
        {
            try
            {
                // The comparison is ordinal and exact, so "1.2" and "1.2.0" count as different
                // versions, and so do strings that differ only in letter case.
                if (string.Equals(clientVersion, TimeControlPlugin.PluginVersion, StringComparison.Ordinal))
                {
                    _validatedPeers.Add(rpc);
                    TimeControlConfig.Log?.LogInfo(
                        $"[TimeControl] Client presented matching version {clientVersion}.");
                }
                else
                {
                    TimeControlConfig.Log?.LogWarning(
                        $"[TimeControl] Client version '{clientVersion}' != server '{TimeControlPlugin.PluginVersion}'. Will be disconnected at peer-info handshake.");
                }
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogError(
                    $"[TimeControl] OnServerReceiveClientVersion failed: {e}");
            }
        }

        private static void OnClientReceiveServerVersion(ZRpc rpc, string serverVersion)
        {
            try
            {
                // Only a matching reply counts. The peer-info gate on the client checks only this
                // flag, so a server of another version is left there.
                _serverSentVersion = string.Equals(serverVersion, TimeControlPlugin.PluginVersion, StringComparison.Ordinal);
                if (!_serverSentVersion)
                {
                    TimeControlConfig.Log?.LogWarning(
                        $"[TimeControl] Server version '{serverVersion}' != client '{TimeControlPlugin.PluginVersion}'. Disconnecting (incompatible version).");
                }
                else
                {
                    TimeControlConfig.Log?.LogInfo(
                        $"[TimeControl] Server version {serverVersion} matches.");
                }
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogError(
                    $"[TimeControl] OnClientReceiveServerVersion failed: {e}");
            }
        }

        /// <summary>
        /// Client handler for the server's multiplier, sent at handshake and again on every
        /// broadcast.
        /// </summary>
        private static void OnClientReceiveDayLength(ZRpc rpc, float serverMultiplier)
        {
            try
            {
                TimeControlConfig.ServerMultiplier = serverMultiplier;
                TimeControlConfig.Log?.LogInfo(
                    string.Format(
                        "[TimeControl] Adopting server day-length multiplier {0:0.###} for this session.",
                        serverMultiplier));
                // Reapplied at once so a mid-session broadcast changes the running day length
                // without waiting for another trigger.
                DayLength.ApplyEffectiveMultiplier();
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogError(
                    $"[TimeControl] OnClientReceiveDayLength failed: {e}");
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) })]
        private static class OnNewConnectionPatch
        {
            // Wires the RPC handlers and starts the version handshake on
            // every new connection.
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                try
                {
                    // Server side: accepts the client's version and admin proposals, then sends
                    // its own version so the client's peer-info gate can pass.
                    if (__instance.IsServer())
                    {
                        peer.m_rpc.Register<string>(RpcVersion,
                            new Action<ZRpc, string>(OnServerReceiveClientVersion));
                        peer.m_rpc.Register<float>(RpcAdminDayLength,
                            new Action<ZRpc, float>(OnServerReceiveAdminDayLength));
                        peer.m_rpc.Invoke(RpcVersion, TimeControlPlugin.PluginVersion);
                    }
                    else
                    {
                        // Older server builds never send the version reply, so
                        // the peer-info gate must see the flag cleared.
                        _serverSentVersion = false;
                        peer.m_rpc.Register<string>(RpcVersion,
                            new Action<ZRpc, string>(OnClientReceiveServerVersion));
                        peer.m_rpc.Register<float>(RpcDayLength,
                            new Action<ZRpc, float>(OnClientReceiveDayLength));
                        peer.m_rpc.Register<bool>(RpcAdmin,
                            new Action<ZRpc, bool>(OnClientReceiveAdminStatus));
                        // Kept so OnLocalMultiplierChanged can later send admin proposals over
                        // this connection.
                        _serverRpc = peer.m_rpc;
                        // The client's version is what puts it into the server's _validatedPeers,
                        // so this call must arrive before peer info for the connection to be
                        // accepted.
                        peer.m_rpc.Invoke(RpcVersion, TimeControlPlugin.PluginVersion);
                    }
                }
                catch (Exception e)
                {
                    TimeControlConfig.Log?.LogError(
                        $"[TimeControl] OnNewConnection handling failed: {e}");
                }
            }
        }

        /// <summary>
        /// Writes ZNet's connection-status field by reflection with a null target, treating it as
        /// static. If the field is not found, the null-conditional leaves the status unchanged.
        /// </summary>
        private static void SetClientConnectionError(ZNet.ConnectionStatus status)
        {
            AccessTools.Field(typeof(ZNet), "m_connectionStatus")?.SetValue(null, status);
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class RpcPeerInfoPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip the vanilla RPC_PeerInfo so the handshake never
            /// completes, and returning true lets it run. The check depends on each side's version
            /// RPC having been handled before this call.
            /// </summary>
            private static bool Prefix(ZRpc rpc, ZNet __instance)
            {
                try
                {
                    if (__instance.IsServer())
                    {
                        // A client that sent no version, or a mismatched one, is missing from the
                        // set and is refused here.
                        if (!_validatedPeers.Contains(rpc))
                        {
                            // No matched version handshake arrived (non-TimeControl client or mismatch).
                            TimeControlConfig.Log?.LogWarning(
                                "[TimeControl] Disconnecting client without a matching TimeControl version.");
                            // The game's Error RPC is sent with ErrorVersion as an int before the
                            // vanilla handler is skipped.
                            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                            return false;
                        }
                        // Both pushes happen before returning true, so the client gets the
                        // multiplier and its admin flag before the vanilla peer-info handling runs
                        // on the server.
                        SendDayLengthToPeer(rpc);
                        NetworkSync.SendAdminStatus(rpc);
                        return true;
                    }
                    else
                    {
                        if (!NetworkSync._serverSentVersion)
                        {
                            // Client has TimeControl installed but the server didn't
                            // reply with a matching version. Either the server doesn't have
                            // TimeControl at all, runs another version, or the OnNewConnection-registered
                            // version handshake was blocked. Either way: disconnect
                            // with ErrorVersion rather than waiting for the player
                            // to discover mid-session that the server's clock rate
                            // is desynced.
                            TimeControlConfig.Log?.LogWarning(
                                $"[TimeControl] Server is not running TimeControl {TimeControlPlugin.PluginVersion}. Disconnecting (incompatible version).");
                            // The status is overwritten only if it is not already ErrorVersion.
                            // The logout then ends the session when a game instance exists.
                            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion)
                            {
                                SetClientConnectionError(ZNet.ConnectionStatus.ErrorVersion);
                            }
                            if (Game.instance != null)
                            {
                                Game.instance.Logout(true, true);
                            }
                            return false;
                        }

                        return true;
                    }
                }
                catch (Exception e)
                {
                    TimeControlConfig.Log?.LogError(
                        $"[TimeControl] RPC_PeerInfo gate failed, allowing vanilla handshake: {e}");
                    // The gate fails open: any exception here lets the vanilla handshake go ahead
                    // instead of blocking the connection.
                    return true;
                }
            }

            /// <summary>
            /// Sends EffectiveMultiplier, the value in force on the server, not the raw config
            /// entry. A failure only logs, so the admin-status push that follows still runs.
            /// </summary>
            private static void SendDayLengthToPeer(ZRpc rpc)
            {
                try
                {
                    rpc.Invoke(RpcDayLength, TimeControlConfig.EffectiveMultiplier);
                }
                catch (Exception e)
                {
                    TimeControlConfig.Log?.LogWarning(
                        $"[TimeControl] Failed to push day length: {e.Message}");
                }
            }
        }

        // Broadcast an already-applied local admin change to every validated
        // peer.
        public static void OnLocalMultiplierChanged()
        {
            try
            {
                // Without a ZNet there is no session, so the change stays local.
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return;
                }
                // On the server the value is already applied locally, so it only needs sending to
                // peers.
                if (net.IsServer())
                {
                    BroadcastDayLength(net);
                }
                else if (_serverRpc != null && IsAdmin)
                {
                    // Admin client: propose the value to the server, which
                    // re-checks admin status, applies it and broadcasts the
                    // enforced value to everyone.
                    float proposed = TimeControlConfig.DayLengthMultiplier.Value;
                    // The raw config value is sent unchecked, because clamping and the admin
                    // re-check are done by OnServerReceiveAdminDayLength.
                    _serverRpc.Invoke(RpcAdminDayLength, proposed);
                    TimeControlConfig.Log?.LogInfo(
                        string.Format(
                            "[TimeControl] Proposed day-length multiplier {0:0.###} to the server (admin).",
                            proposed));
                }
                else if (_serverRpc != null)
                {
                    // A non-admin client sends nothing and keeps the server's value. Only the log
                    // text depends on whether an admin-status reply ever arrived.
                    TimeControlConfig.Log?.LogInfo(
                        _adminStatusReceived
                            ? "[TimeControl] Local DayLengthMultiplier changed, but this client is not a server admin; the server's value stays in force for this session."
                            : "[TimeControl] Local DayLengthMultiplier changed, but the server never reported admin status (it may run a TimeControl build without admin push); the server's value stays in force.");
                }
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogWarning(
                    "[TimeControl] propagating day-length change failed: " + e.Message);
            }
        }

        // Resend the enforced multiplier to every peer that passed the
        // version handshake.
        private static void BroadcastDayLength(ZNet net)
        {
            // Read once, so every peer in this pass receives the same value.
            float value = TimeControlConfig.EffectiveMultiplier;
            int sent = 0;
            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                // Only handshake-validated peers are sent to. A peer whose Invoke throws is
                // logged, skipped and left out of the sent count.
                if (peer?.m_rpc != null && _validatedPeers.Contains(peer.m_rpc))
                {
                    try
                    {
                        peer.m_rpc.Invoke(RpcDayLength, value);
                        sent++;
                    }
                    catch (Exception e)
                    {
                        TimeControlConfig.Log?.LogWarning(
                            "[TimeControl] day-length broadcast to a peer failed: " + e.Message);
                    }
                }
            }
            TimeControlConfig.Log?.LogInfo(
                string.Format(
                    "[TimeControl] Broadcast day-length multiplier {0:0.###} to {1} peer(s).",
                    value,
                    sent));
        }

        // Server side: accept an admin client's proposed multiplier.
        private static void OnServerReceiveAdminDayLength(ZRpc rpc, float proposed)
        {
            try
            {
                ZNet net = ZNet.instance;
                // Ignores the call unless this process is a running server and the rpc is
                // non-null.
                if (net == null || !net.IsServer() || rpc == null)
                {
                    return;
                }
                // The sender must both have passed the version handshake and be on the admin list.
                // SenderIsAdmin returns false on any lookup failure, so doubtful cases are
                // rejected.
                if (!_validatedPeers.Contains(rpc) || !SenderIsAdmin(net, rpc))
                {
                    TimeControlConfig.Log?.LogWarning(
                        "[TimeControl] Rejected a day-length change from a non-admin peer.");
                    return;
                }
                // NaN and infinities are rejected outright instead of being passed to the clamp.
                if (float.IsNaN(proposed) || float.IsInfinity(proposed))
                {
                    TimeControlConfig.Log?.LogWarning(
                        "[TimeControl] Rejected a non-finite day-length proposal.");
                    return;
                }
                // A proposal above MaxMultiplier is stored as MaxMultiplier and one below
                // MinMultiplier as MinMultiplier. Values within the range are kept unchanged.
                float clamped = Mathf.Clamp(proposed, TimeControlConfig.MinMultiplier, TimeControlConfig.MaxMultiplier);
                TimeControlConfig.Log?.LogInfo(
                    string.Format(
                        "[TimeControl] Admin set day-length multiplier to {0:0.###}.",
                        clamped));
                // The assignment's config watcher applies and broadcasts; if
                // the value already matches, broadcast directly.
                if (TimeControlConfig.DayLengthMultiplier.Value != clamped)
                {
                    // Assigning fires the config watcher, which applies and broadcasts. The
                    // compare is exact float equality, so re-proposing the current value takes the
                    // direct-broadcast branch, and every accepted proposal still reaches all
                    // peers.
                    TimeControlConfig.DayLengthMultiplier.Value = clamped;
                }
                else
                {
                    NetworkSync.BroadcastDayLength(net);
                }
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogError(
                    $"[TimeControl] OnServerReceiveAdminDayLength failed: {e}");
            }
        }

        // Server side: tell a peer whether it is an admin.
        private static void SendAdminStatus(ZRpc rpc)
        {
            try
            {
                // Defaults to false when there is no ZNet, so the peer is still told something.
                bool admin = false;
                ZNet net = ZNet.instance;
                if (net != null)
                {
                    admin = SenderIsAdmin(net, rpc);
                }
                rpc.Invoke(RpcAdmin, admin);
                TimeControlConfig.Log?.LogInfo(
                    string.Format("[TimeControl] Pushed admin status {0} to peer.", admin));
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogWarning(
                    "[TimeControl] Failed to push admin status: " + e.Message);
            }
        }

        private static void OnClientReceiveAdminStatus(ZRpc rpc, bool admin)
        {
            try
            {
                // A listen/host client is the server itself.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // On a host the server is local, so IsAdmin stays untouched.
                    return;
                }
                // Last write wins: a later push from the server replaces the earlier status.
                IsAdmin = admin;
                _adminStatusReceived = true;
                TimeControlConfig.Log?.LogInfo(
                    string.Format("[TimeControl] Server reports this client admin status: {0}.", admin));
            }
            catch (Exception e)
            {
                TimeControlConfig.Log?.LogWarning(
                    "[TimeControl] OnClientReceiveAdminStatus failed: " + e.Message);
            }
        }

        /// <summary>
        /// Finds the connected peer that owns this exact rpc instance, takes its socket host name
        /// as the identifier, and asks ZNet's private ListContainsId whether m_adminList contains
        /// it. A missing peer, empty name, missing member or any exception returns false.
        /// </summary>
        private static bool SenderIsAdmin(ZNet net, ZRpc rpc)
        {
            try
            {
                string steamId = null;
                foreach (ZNetPeer peer in net.GetConnectedPeers())
                {
                    if (peer != null && peer.m_rpc == rpc)
                    {
                        steamId = peer.m_socket?.GetHostName();
                        break;
                    }
                }
                if (string.IsNullOrEmpty(steamId))
                {
                    return false;
                }

                // Cached in statics after the first successful lookup, so the reflection cost is
                // paid once per process.
                _adminListField = _adminListField ?? AccessTools.Field(typeof(ZNet), "m_adminList");
                _listContainsId = _listContainsId ?? AccessTools.Method(typeof(ZNet), "ListContainsId");
                object adminList = _adminListField?.GetValue(net);
                if (adminList == null || _listContainsId == null)
                {
                    return false;
                }
                return (bool)_listContainsId.Invoke(net, new object[] { adminList, steamId });
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), "StopAll", new[] { typeof(bool) })]
        private static class StopAllPatch
        {
            // StopAll runs on server shutdown, client logout and error exits;
            // reset every per-session network global so a stale admin status
            // can't leak into the next session.
            private static void Postfix()
            {
                try
                {
                    // Clearing _serverRpc and IsAdmin together means a later local change sends no
                    // proposal until a new server reports admin status.
                    _serverRpc = null;
                    IsAdmin = false;
                    _adminStatusReceived = false;
                    _validatedPeers.Clear();
                    TimeControlConfig.ServerMultiplier = -1f;
                    // Reapplied straight after the reset so the cleared ServerMultiplier takes
                    // effect without waiting for another change.
                    DayLength.ApplyEffectiveMultiplier();
                }
                catch (Exception e)
                {
                    TimeControlConfig.Log?.LogWarning(
                        "[TimeControl] network state reset failed: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) })]
        private static class DisconnectPatch
        {
            // Drops the departing peer from _validatedPeers, so later broadcasts skip it and any
            // proposal arriving on that rpc is rejected. A peer without an rpc is left alone.
            private static void Prefix(ZNetPeer peer)
            {
                try
                {
                    if (peer?.m_rpc != null)
                    {
                        _validatedPeers.Remove(peer.m_rpc);
                    }
                }
                catch (Exception e)
                {
                    TimeControlConfig.Log?.LogWarning(
                        "[TimeControl] validated-peer prune failed: " + e.Message);
                }
            }
        }
    }
}
