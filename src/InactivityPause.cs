/*
 * Pauses the server's network clock while every connected player has been idle past a configured
 * timeout, and resumes it when anyone becomes active again. Each machine reports its own input
 * idle time, move-command age and craft age through Harmony patches into its server-synced player
 * data. The server records player-action RPCs and samples peer positions, then combines these
 * signals in the UpdateNetTime prefix to decide whether the original method runs. The decision is
 * cached for one second, and all per-session state is cleared on StopAll and pruned per peer on
 * Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace TimeControl
{
    public static class InactivityPause
    {
        /// <summary>
        /// Keys written into m_serverSyncedPlayerData by each machine and read back by the server
        /// from each peer's copy; values are seconds formatted with one optional decimal.
        /// </summary>
        private const string IdleKey = "tc_idle";
        private const string MoveIntentKey = "tc_move";
        private const string CraftKey = "tc_craft";

        /// <summary>
        /// Becomes true the first time SetControls runs anywhere, and stays true afterwards. Until
        /// then, move-intent data is neither reported nor required for host movement to count.
        /// </summary>
        private static bool _intentHookAlive;

        /// <summary>
        /// A position counts as moved only when it is more than this many units from the last
        /// stored sample; the comparison uses the square, 0.25.
        /// </summary>
        private const float MoveEpsilon = 0.5f;

        /// <summary>
        /// Unscaled-time stamps; negative infinity means the event has not happened since the last
        /// StopAll.
        /// </summary>
        private static float _lastCraftAt = float.NegativeInfinity;
        private static float _lastIntentAt = float.NegativeInfinity;
        /// <summary>
        /// Set once, on first use, so that a machine that never commanded movement reports a
        /// growing intent age instead of zero.
        /// </summary>
        private static float _intentEpoch = float.NegativeInfinity;
        private const float DecisionCacheSeconds = 1f;

        /// <summary>
        /// Cache for AnyPlayerActive; starting at true means the clock runs until a real
        /// computation says otherwise.
        /// </summary>
        private static float _decidedAt = float.NegativeInfinity;
        private static bool _decision = true;

        /// <summary>
        /// Last sampled position per peer uid, plus the host under HostPosKey. A sample is replaced
        /// only on a real move, so small steps add up: three samples 0.2 apart in a line give 0.6
        /// from the stored point and register as a move.
        /// </summary>
        private static readonly Dictionary<long, Vector3> _lastPos = new Dictionary<long, Vector3>();

        private static readonly Dictionary<long, float> _lastMoveAt = new Dictionary<long, float>();

        /// <summary>
        /// Time of the last action RPC from each remote sender; the host's own actions go to
        /// _hostLastActionAt instead.
        /// </summary>
        private static readonly Dictionary<long, float> _lastActionAt = new Dictionary<long, float>();

        private static float _hostLastActionAt = float.NegativeInfinity;

        private static readonly Dictionary<long, string> _lastActionName = new Dictionary<long, string>();

        /// <summary>
        /// Makes the pause and resume log lines appear once per transition instead of every tick.
        /// </summary>
        private static bool _loggedFrozen;

        /// <summary>
        /// Human-readable reason from the most recent activity computation, reused in the resume
        /// log line.
        /// </summary>
        private static string _lastReason = "no data yet";

        private const float DiagnosticIntervalSeconds = 30f;

        /// <summary>
        /// Slot used for the host in _lastPos and _lastMoveAt; the Disconnect prune never removes
        /// this uid.
        /// </summary>
        private const long HostPosKey = 0L;

        private static float _lastDiagAt = float.NegativeInfinity;
        /// <summary>
        /// Per-sender count of RPC method hashes, kept only while diagnostics are on and emptied
        /// each time DescribeTally renders it.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<int, int>> _rpcTally = new Dictionary<long, Dictionary<int, int>>();
        private static HashSet<int> _actionHashes;
        private static Dictionary<int, string> _knownNames;

        private static bool Enabled
        {
            // DeferToTalnoNex switches the whole feature off, even when InactivityPause is on.
            get { return !TimeControlConfig.DeferToTalnoNex && TimeControlConfig.InactivityPause != null && TimeControlConfig.InactivityPause.Value; }
        }

        /// <summary>
        /// Builds the hash tables once. Action names are added first and win on a hash collision,
        /// and _actionHashes is assigned last, so the null check only passes after both tables are
        /// complete.
        /// </summary>
        private static void EnsureHashes()
        {
            if (_actionHashes != null) return;
            HashSet<int> actions = new HashSet<int>();
            Dictionary<int, string> names = new Dictionary<int, string>();
            for (int i = 0; i < ActionRpcNames.Length; i++)
            {
                int hash = ActionRpcNames[i].GetStableHashCode();
                actions.Add(hash);
                names[hash] = ActionRpcNames[i];
            }
            for (int i = 0; i < KnownNonActionRpcNames.Length; i++)
            {
                int hash = KnownNonActionRpcNames[i].GetStableHashCode();
                // A non-action name whose hash matches an action hash is dropped, so the action
                // label is kept for that hash.
                if (!actions.Contains(hash)) names[hash] = KnownNonActionRpcNames[i];
            }
            _knownNames = names;
            _actionHashes = actions;
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC", new Type[] { typeof(ZRoutedRpc.RoutedRPCData) })]
        private static class HandleRoutedRpcPatch
        {
            private static void Postfix(ZRoutedRpc.RoutedRPCData data)
            {
                NoteRoutedRpc(data);
            }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC", new Type[] { typeof(ZRoutedRpc.RoutedRPCData) })]
        private static class RouteRpcPatch
        {
            private static void Postfix(ZRoutedRpc.RoutedRPCData rpcData)
            {
                NoteRoutedRpc(rpcData);
            }
        }

        /// <summary>
        /// Shared recorder for both routed-RPC hooks. It runs only on the server with the feature
        /// enabled, and any exception just drops the event.
        /// </summary>
        static void NoteRoutedRpc(ZRoutedRpc.RoutedRPCData data)
        {
            try
            {
                if (data == null || !Enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                EnsureHashes();

                long sender = data.m_senderPeerID;
                bool recordAction = _actionHashes.Contains(data.m_methodHash);
                // Every RPC is tallied when diagnostics are on, including those that do not count
                // as actions.
                if (DiagnosticsEnabled()) Tally(sender, data.m_methodHash);
                if (!recordAction) return;

                // Actions sent by the server's own player are stamped separately, and only while a
                // local player exists.
                if (sender == ZNet.GetUID())
                {
                    if (Player.m_localPlayer != null) _hostLastActionAt = Time.unscaledTime;
                    return;
                }
                _lastActionAt[sender] = Time.unscaledTime;
                string name;
                if (_knownNames.TryGetValue(data.m_methodHash, out name)) _lastActionName[sender] = name;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Increments the count for one sender and method, creating the inner dictionary on first
        /// sight; for example, three identical calls from one sender leave a count of 3.
        /// </summary>
        private static void Tally(long sender, int methodHash)
        {
            Dictionary<int, int> perSender;
            if (!_rpcTally.TryGetValue(sender, out perSender)) { perSender = new Dictionary<int, int>(); _rpcTally[sender] = perSender; }
            int count;
            perSender[methodHash] = perSender.TryGetValue(methodHash, out count) ? count + 1 : 1;
        }

        /// <summary>
        /// Returns -1 when the sender has no recorded action, so callers check for a non-negative
        /// value before comparing with the timeout.
        /// </summary>
        private static double SecondsSinceAction(long uid)
        {
            float t;
            if (!_lastActionAt.TryGetValue(uid, out t)) return -1.0;
            return Time.unscaledTime - t;
        }

        private static double HostSecondsSinceAction()
        {
            if (float.IsNegativeInfinity(_hostLastActionAt)) return -1.0;
            return Time.unscaledTime - _hostLastActionAt;
        }

        private static void StartIntentEpoch()
        {
            if (float.IsNegativeInfinity(_intentEpoch)) _intentEpoch = Time.unscaledTime;
        }

        /// <summary>
        /// Seconds since the later of the last commanded move and the epoch. With the epoch at 100
        /// and no move ever commanded, a call at 400 gives 300; if neither is set it returns 0.
        /// </summary>
        private static double LocalIntentSeconds()
        {
            float reference = Mathf.Max(_lastIntentAt, _intentEpoch);
            return float.IsNegativeInfinity(reference) ? 0.0 : Time.unscaledTime - reference;
        }

        [HarmonyPatch(typeof(ZNet), "SendServerSyncPlayerData", new Type[] { typeof(ZNetPeer) })]
        private static class SendServerSyncPlayerDataPatch
        {
            // Runs on every machine before it sends its synced player data, with no server check,
            // so each peer publishes its own signals for the server to read.
            private static void Prefix(ZNet __instance)
            {
                try
                {
                    if (TimeControlConfig.DeferToTalnoNex || __instance == null || __instance.m_serverSyncedPlayerData == null) return;
                    // The intent key is written only once SetControls has been seen, so the server
                    // can tell an absent report from a stale one.
                    if (_intentHookAlive)
                    {
                        StartIntentEpoch();
                        __instance.m_serverSyncedPlayerData[MoveIntentKey] = LocalIntentSeconds().ToString("0.#", CultureInfo.InvariantCulture);
                    }
                    // When nothing has been crafted the key is removed, so the server's lookup
                    // fails instead of reading an old age.
                    if (!float.IsNegativeInfinity(_lastCraftAt))
                        __instance.m_serverSyncedPlayerData[CraftKey] = (Time.unscaledTime - _lastCraftAt).ToString("0.#", CultureInfo.InvariantCulture);
                    else __instance.m_serverSyncedPlayerData.Remove(CraftKey);

                    double idle = LocalIdleSeconds();
                    // With no input timer available, the idle key keeps whatever value it last had
                    // and no diagnostic is logged.
                    if (idle < 0.0) return;
                    __instance.m_serverSyncedPlayerData[IdleKey] = idle.ToString("0.#", CultureInfo.InvariantCulture);
                    MaybeLogDiagnostic(false);
                }
                catch (Exception exception)
                {
                    TimeControlConfig.Log?.LogWarning("[TimeControl] could not report idle time: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Seconds since the last input of any kind from ZInput, clamped to 0 if the clock reads
        /// earlier; -1 means no reading was possible.
        /// </summary>
        private static double LocalIdleSeconds()
        {
            try
            {
                ZInput input = ZInput.instance;
                if (input == null) return -1.0;
                double idle = (DateTime.Now - input.GetLastInputTimer()).TotalSeconds;
                return idle < 0.0 ? 0.0 : idle;
            }
            catch (Exception)
            {
                return -1.0;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls", new Type[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
        private static class SetControlsPatch
        {
            // Stamps the time of any commanded movement by the local player. A squared length
            // above 0.0001 means a direction longer than 0.01, and auto-run counts regardless of
            // direction.
            private static void Prefix(Player __instance, Vector3 movedir, bool autoRun)
            {
                try
                {
                    // Set before the filters, so the hook counts as alive even for other players
                    // or while deferring.
                    _intentHookAlive = true;
                    if (TimeControlConfig.DeferToTalnoNex || __instance == null || __instance != Player.m_localPlayer) return;
                    if (autoRun || movedir.sqrMagnitude > 0.0001f) _lastIntentAt = Time.unscaledTime;
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) })]
        private static class DoCraftingPatch
        {
            private static void Postfix(Player player)
            {
                try
                {
                    if (TimeControlConfig.DeferToTalnoNex || player == null || player != Player.m_localPlayer) return;
                    _lastCraftAt = Time.unscaledTime;
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(ZNet), "UpdateNetTime", new Type[] { typeof(float) })]
        private static class UpdateNetTimePatch
        {
            // Returning false makes Harmony skip UpdateNetTime, which the log messages call
            // pausing the world clock. The original runs on clients, with no players, whenever any
            // player is active, or on any exception.
            private static bool Prefix(ZNet __instance)
            {
                try
                {
                    if (!Enabled || __instance == null || !__instance.IsServer()) return true;
                    if (__instance.GetNrOfPlayers() <= 0) return true;

                    bool active = AnyPlayerActive();
                    // Diagnostics are logged whichever way the decision goes, limited by their own
                    // 30-second interval.
                    MaybeLogDiagnostic(true);
                    if (active)
                    {
                        if (_loggedFrozen)
                        {
                            _loggedFrozen = false;
                            TimeControlConfig.Log?.LogInfo("[TimeControl] world clock resumed - " + _lastReason + ". Activity: " + DescribePeers());
                        }
                        return true;
                    }

                    if (!_loggedFrozen)
                    {
                        _loggedFrozen = true;
                        TimeControlConfig.Log?.LogInfo("[TimeControl] world clock paused - every player has been idle for over " + string.Format("{0} minute(s). Activity: {1}", TimeControlConfig.IdleTimeoutMinutes.Value, DescribePeers()));
                    }
                    return false;
                }
                catch (Exception exception)
                {
                    TimeControlConfig.Log?.LogWarning("[TimeControl] clock gate failed, letting time run: " + exception.Message);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "StopAll", new Type[] { typeof(bool) })]
        private static class StopAllPatch
        {
            // Clears all per-session samples, stamps and cached decisions, and removes the three
            // report keys. _intentHookAlive and the hash tables are left as they are.
            private static void Postfix(ZNet __instance)
            {
                try
                {
                    if (__instance != null && __instance.m_serverSyncedPlayerData != null)
                    {
                        __instance.m_serverSyncedPlayerData.Remove(IdleKey);
                        __instance.m_serverSyncedPlayerData.Remove(MoveIntentKey);
                        __instance.m_serverSyncedPlayerData.Remove(CraftKey);
                    }
                    _lastPos.Clear();
                    _lastMoveAt.Clear();
                    _lastActionAt.Clear();
                    _lastActionName.Clear();
                    _rpcTally.Clear();
                    _hostLastActionAt = float.NegativeInfinity;
                    _lastIntentAt = float.NegativeInfinity;
                    _intentEpoch = float.NegativeInfinity;
                    _lastCraftAt = float.NegativeInfinity;
                    _decidedAt = float.NegativeInfinity;
                    // Resetting the cache to true with no timestamp makes the first check after a
                    // restart recompute at once.
                    _decision = true;
                    _loggedFrozen = false;
                    _lastDiagAt = float.NegativeInfinity;
                    _lastReason = "no data yet";
                }
                catch (Exception exception)
                {
                    TimeControlConfig.Log?.LogWarning("[TimeControl] inactivity reset failed: " + exception.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) })]
        private static class DisconnectPatch
        {
            // Drops a leaving peer's samples, stamps and tally so its entries do not linger; the
            // host slot uid is never removed here.
            private static void Prefix(ZNetPeer peer)
            {
                try
                {
                    if (peer != null && peer.m_uid != HostPosKey)
                    {
                        _lastPos.Remove(peer.m_uid);
                        _lastMoveAt.Remove(peer.m_uid);
                        _lastActionAt.Remove(peer.m_uid);
                        _lastActionName.Remove(peer.m_uid);
                        _rpcTally.Remove(peer.m_uid);
                    }
                }
                catch (Exception exception)
                {
                    TimeControlConfig.Log?.LogWarning("[TimeControl] inactivity prune failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Recomputes at most once per second. Decided at 10.0, a call at 10.5 returns the cached
        /// value, while a call at 11.0 recomputes because 1.0 is not below the cache time.
        /// </summary>
        static bool AnyPlayerActive()
        {
            float now = Time.unscaledTime;
            if (now - _decidedAt < DecisionCacheSeconds) return _decision;
            _decidedAt = now;
            _decision = ComputeAnyPlayerActive();
            return _decision;
        }

        /// <summary>
        /// Fails toward active: a non-server, a joining peer, the first active peer found or any
        /// exception all return true. Only when every ready peer and the host are idle does it
        /// return false.
        /// </summary>
        static bool ComputeAnyPlayerActive()
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer()) return true;

            double timeout = TimeoutSeconds();
            try
            {
                foreach (ZNetPeer peer in instance.GetConnectedPeers())
                {
                    if (peer == null) continue;
                    // A peer that is not ready yet blocks the pause, so the clock keeps running
                    // while someone is loading in.
                    if (!peer.IsReady())
                    {
                        _lastReason = PeerName(peer) + " is joining";
                        return true;
                    }
                    // Passing true updates the movement sample here, so positions are sampled
                    // about once per second through the decision cache.
                    if (IsPeerActive(peer, timeout, true))
                    {
                        _lastReason = DescribeWhyActive(peer, timeout);
                        return true;
                    }
                }

                // The out parameter writes the host's reason straight into _lastReason; when the
                // host is idle the line below then replaces it.
                if (Player.m_localPlayer != null && HostIsActive(timeout, out _lastReason)) return true;
            }
            catch (Exception exception)
            {
                TimeControlConfig.Log?.LogWarning("[TimeControl] activity check failed, treating players as active: " + exception.Message);
                return true;
            }

            _lastReason = "every player idle";
            return false;
        }

        static string PeerName(ZNetPeer peer)
        {
            return !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : peer.m_uid.ToString();
        }

        /// <summary>
        /// Checks host signals in order: an action RPC, then a craft, then movement. Movement
        /// counts only when the position changed and a move was also commanded within the timeout.
        /// </summary>
        static bool HostIsActive(double timeout, out string why)
        {
            double hostAction = HostSecondsSinceAction();
            if (hostAction >= 0.0 && hostAction < timeout)
            {
                why = string.Format("host acted {0:0}s ago", hostAction);
                return true;
            }
            if (!float.IsNegativeInfinity(_lastCraftAt) && Time.unscaledTime - _lastCraftAt < timeout)
            {
                why = string.Format("host crafted {0:0}s ago", Time.unscaledTime - _lastCraftAt);
                return true;
            }
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                UpdateHostMovement(local);
                if (MovedRecently(HostPosKey, timeout) && HostCommandedMoveWithin(timeout))
                {
                    double moved = SecondsSinceMove(HostPosKey);
                    why = moved < 0.0 ? "host not sampled yet" : string.Format("host moved {0:0}s ago", moved);
                    return true;
                }
            }
            why = "host idle";
            return false;
        }

        /// <summary>
        /// Without the SetControls hook there is no intent data, so position change alone decides.
        /// </summary>
        private static bool HostCommandedMoveWithin(double timeout)
        {
            if (!_intentHookAlive) return true;
            StartIntentEpoch();
            return LocalIntentSeconds() < timeout;
        }

        /// <summary>
        /// Same sampling rule as UpdateMovement, but it reads the local player's transform and
        /// stores under HostPosKey. The first call records the position with the current time, so a
        /// fresh host counts as just moved.
        /// </summary>
        static void UpdateHostMovement(Player local)
        {
            Vector3 pos = local.transform.position;
            Vector3 previous;
            if (!_lastPos.TryGetValue(HostPosKey, out previous))
            {
                _lastPos[HostPosKey] = pos;
                _lastMoveAt[HostPosKey] = Time.unscaledTime;
                return;
            }
            if ((pos - previous).sqrMagnitude > MoveEpsilon * MoveEpsilon)
            {
                _lastPos[HostPosKey] = pos;
                _lastMoveAt[HostPosKey] = Time.unscaledTime;
            }
        }

        /// <summary>
        /// How the answer is reached depends on the mode. Actions accepts deliberate movement, a
        /// recorded action or a reported craft. Both tries those and then falls back to reported
        /// input. Input reads only the reported idle time, and a missing report counts as active.
        /// </summary>
        static bool IsPeerActive(ZNetPeer peer, double timeoutSeconds, bool updateSample)
        {
            if (peer == null) return true;
            ActivitySignal mode = SignalMode();

            // Diagnostics pass false so that describing peers does not shift the movement baseline
            // used by the real decision.
            if (updateSample) UpdateMovement(peer);

            if (mode == ActivitySignal.Actions || mode == ActivitySignal.Both)
            {
                if (MovedDeliberately(peer, timeoutSeconds)) return true;
                double acted = SecondsSinceAction(peer.m_uid);
                if (acted >= 0.0 && acted < timeoutSeconds) return true;
                double craft;
                if (TryGetReportedCraft(peer, out craft) && craft < timeoutSeconds) return true;
                // Actions mode never reads input. Both falls through to it, and any other mode
                // uses input alone.
                if (mode == ActivitySignal.Actions) return false;
            }

            double input;
            if (!TryGetReportedIdle(peer, out input)) return true;
            return input < timeoutSeconds;
        }

        static bool TryGetReportedIdle(ZNetPeer peer, out double idleSeconds)
        {
            return TryGetReported(peer, IdleKey, out idleSeconds);
        }

        static bool TryGetReportedIntent(ZNetPeer peer, out double intentSeconds)
        {
            return TryGetReported(peer, MoveIntentKey, out intentSeconds);
        }

        static bool TryGetReportedCraft(ZNetPeer peer, out double craftSeconds)
        {
            return TryGetReported(peer, CraftKey, out craftSeconds);
        }

        /// <summary>
        /// Parses a reported value with the invariant culture. A missing peer data, missing key,
        /// empty string or unparsable text returns false with seconds set to 0.
        /// </summary>
        static bool TryGetReported(ZNetPeer peer, string key, out double seconds)
        {
            seconds = 0.0;
            if (peer?.m_serverSyncedPlayerData == null) return false;
            string text;
            if (!peer.m_serverSyncedPlayerData.TryGetValue(key, out text) || string.IsNullOrEmpty(text)) return false;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        }

        /// <summary>
        /// A recent position change is not enough when the peer reports a move-command age; that
        /// age must also be inside the timeout. A peer with no intent report is judged on position
        /// alone.
        /// </summary>
        static bool MovedDeliberately(ZNetPeer peer, double timeoutSeconds)
        {
            if (!MovedRecently(peer.m_uid, timeoutSeconds)) return false;
            double intent;
            return !TryGetReportedIntent(peer, out intent) || intent < timeoutSeconds;
        }

        /// <summary>
        /// The first sighting stores the position with the current time, so a newly seen peer
        /// counts as having just moved.
        /// </summary>
        static void UpdateMovement(ZNetPeer peer)
        {
            Vector3 pos = peer.m_refPos;
            long uid = peer.m_uid;
            Vector3 previous;
            if (!_lastPos.TryGetValue(uid, out previous))
            {
                _lastPos[uid] = pos;
                _lastMoveAt[uid] = Time.unscaledTime;
                return;
            }

            if ((pos - previous).sqrMagnitude > MoveEpsilon * MoveEpsilon)
            {
                _lastPos[uid] = pos;
                _lastMoveAt[uid] = Time.unscaledTime;
            }
        }

        /// <summary>
        /// An unsampled uid counts as having moved recently.
        /// </summary>
        static bool MovedRecently(long uid, double timeoutSeconds)
        {
            float moved;
            if (!_lastMoveAt.TryGetValue(uid, out moved)) return true;
            return Time.unscaledTime - moved < timeoutSeconds;
        }

        /// <summary>
        /// Returns -1 for a uid with no movement sample.
        /// </summary>
        static double SecondsSinceMove(long uid)
        {
            float moved;
            return !_lastMoveAt.TryGetValue(uid, out moved) ? -1.0 : Time.unscaledTime - moved;
        }

        /// <summary>
        /// Hashes of these names mark an incoming RPC as a player action that keeps the world clock
        /// running.
        /// </summary>
        private static readonly string[] ActionRpcNames = new string[]
        {
            "RPC_Damage", "RPC_Attack", "RPC_Shoot", "RPC_ProjectileHit",
            "RPC_OnHit", "RPC_HitNow", "RPC_Stagger", "Hit", "RPC_HitWhileDodging", "FlashShield", "RPC_Heal",
            "RPC_MakePiece", "RPC_Remove", "RPC_Repair", "RPC_CreateFragments",
            "Pick", "RPC_Pick", "Pickup", "RequestPickup", "RPC_SetPicked", "RPC_Extract",
            "RPC_Tap", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll",
            "RPC_AddItem", "RPC_DropItem", "RPC_DropItemByName",
            "RPC_AddFuel", "RPC_AddFuelAmount", "RPC_SetFuel", "RPC_AddOre",
            "RPC_EmptyProcessed", "RPC_RemoveDoneItem", "RPC_AddAmmo",
            "RPC_ApplyOperation", "RPC_TryEat", "RPC_OnEat", "RPC_EatConfirmation",
            "UseStamina", "UseEitr", "RPC_AddAdrenaline",
            "UseDoor", "RPC_AnimateLever", "RPC_RequestStateChange", "RPC_ToggleOn",
            "ToggleEnabled", "TogglePermitted", "RPC_SetTag", "SetName", "RPC_SetConnection", "RPC_TeleportTo",
            "Forward", "Backward", "Rudder", "Step", "Stop",
            "RPC_RequestOwn", "SetSaddle", "AddSaddle", "RemoveSaddle", "RPC_SetTamed", "RPC_SetPose",
            "Say", "ChatMessage",
            "RPC_Sleep", "RPC_Wakeup", "SetTrigger",
        };

        /// <summary>
        /// Used only to name hashes in the diagnostic tally; these never count as activity.
        /// </summary>
        private static readonly string[] KnownNonActionRpcNames = new string[]
        {
            "DestroyZDO", "SetEvent", "RPC_ResetCloth",
            "RequestZDO", "ZDOData", "RoutedRPC", "PeerInfo", "ServerSyncedPlayerData",
            "NetTime", "PlayerList", "HistoricalPlayerList", "AdminList", "Save",
            "RPC_Ping", "RPC_Pong", "RPC_DamageText", "RPC_UpdateEffects",
            "RPC_UpdateVisual", "RPC_UpdateMaterial", "RPC_SetVisualItem", "SetVisualItem",
            "RPC_HealthChanged", "RPC_SetAreaHealth",
            "GlobalKeys", "LocationIcons", "MapData",
            "RPC_RequestValidSimulationDistance", "RPC_ValidatedSimulationDistance",
        };

        /// <summary>
        /// Produces the log reason for an active peer by checking the same signals in the same
        /// order as IsPeerActive, so the text names the signal that made the peer active.
        /// </summary>
        static string DescribeWhyActive(ZNetPeer peer, double timeout)
        {
            string name = PeerName(peer);
            // Input mode counts device input alone, so no action is given as the reason there.
            bool actions = SignalMode() != ActivitySignal.Input;
            if (actions && MovedDeliberately(peer, timeout))
            {
                double moved = SecondsSinceMove(peer.m_uid);
                return moved >= 0.0 ? string.Format("{0} moved {1:0}s ago", name, moved) : name + " not sampled yet";
            }
            double acted = SecondsSinceAction(peer.m_uid);
            if (actions && acted >= 0.0 && acted < timeout)
            {
                string rpc;
                return _lastActionName.TryGetValue(peer.m_uid, out rpc)
                    ? string.Format("{0} acted {1:0}s ago ({2})", name, acted, rpc)
                    : string.Format("{0} acted {1:0}s ago", name, acted);
            }
            double craft;
            if (actions && TryGetReportedCraft(peer, out craft) && craft < timeout)
                return string.Format("{0} crafted {1:0}s ago", name, craft);
            double input;
            if (!TryGetReportedIdle(peer, out input))
                return name + " sent no activity report, so counts as active";
            return string.Format("{0} had device input {1:0}s ago (ActivitySignal includes Input)", name, input);
        }

        static ActivitySignal SignalMode()
        {
            // Defaults to Actions when the setting is not bound.
            return TimeControlConfig.ActivitySignalMode != null ? TimeControlConfig.ActivitySignalMode.Value : ActivitySignal.Actions;
        }

        static double TimeoutSeconds()
        {
            // Converts minutes to seconds, using 5 minutes (300 seconds) when the setting is not
            // bound.
            return (TimeControlConfig.IdleTimeoutMinutes != null ? TimeControlConfig.IdleTimeoutMinutes.Value : 5) * 60.0;
        }

        static bool DiagnosticsEnabled()
        {
            return TimeControlConfig.LogActivityDiagnostics != null && TimeControlConfig.LogActivityDiagnostics.Value;
        }

        /// <summary>
        /// The 30-second limit is shared between the server roster log and the local input log, so
        /// on one machine they cannot both print within the same interval.
        /// </summary>
        static void MaybeLogDiagnostic(bool isServer)
        {
            if (!DiagnosticsEnabled()) return;
            float now = Time.unscaledTime;
            if (now - _lastDiagAt < DiagnosticIntervalSeconds) return;
            _lastDiagAt = now;
            TimeControlConfig.Log?.LogInfo(isServer
                ? "[TimeControl] activity: " + DescribePeers()
                : "[TimeControl] activity (me): " + DescribeLocalInput());
        }

        /// <summary>
        /// Reports seconds since the last input of any kind, mouse and gamepad, each measured
        /// against the same reading of DateTime.Now.
        /// </summary>
        static string DescribeLocalInput()
        {
            try
            {
                ZInput input = ZInput.instance;
                if (input == null) return "no ZInput on this machine";
                DateTime now = DateTime.Now;
                double any = (now - input.GetLastInputTimer()).TotalSeconds;
                double mouse = (now - input.GetLastInputTimerMouse()).TotalSeconds;
                double gamepad = (now - input.GetLastInputTimerGamepad()).TotalSeconds;
                return string.Format("idle any={0:0}s mouse={1:0}s gamepad={2:0}s", any, mouse, gamepad);
            }
            catch (Exception exception)
            {
                return "could not read input timers: " + exception.Message;
            }
        }

        /// <summary>
        /// Builds one status entry per connected peer from the same checks as the decision, plus a
        /// host entry when a local player exists, then appends the RPC tally. Rendering the tally
        /// empties it, so each log line shows counts since the previous one.
        /// </summary>
        static string DescribePeers()
        {
            ZNet net = ZNet.instance;
            if (net == null) return "no ZNet";
            double timeout = TimeoutSeconds();
            List<string> parts = new List<string>();

            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                if (peer == null) continue;
                string name = string.IsNullOrEmpty(peer.m_playerName) ? peer.m_uid.ToString() : peer.m_playerName;
                if (!peer.IsReady()) { parts.Add(name + "=joining"); continue; }
                double moved = SecondsSinceMove(peer.m_uid);
                double acted = SecondsSinceAction(peer.m_uid);
                // Evaluated without updating the movement sample, so logging does not affect later
                // decisions.
                bool active = IsPeerActive(peer, timeout, false);
                string actedText = acted < 0.0 ? "no action yet" : string.Format("acted {0:0}s ago", acted);
                string rpc;
                if (_lastActionName.TryGetValue(peer.m_uid, out rpc)) actedText += " (" + rpc + ")";
                double idle;
                string inputText = TryGetReportedIdle(peer, out idle) ? string.Format("input idle {0:0}s", idle) : "no input report";
                double intent;
                string intentText = TryGetReportedIntent(peer, out intent) ? string.Format("move cmd {0:0}s ago", intent) : "no move-cmd report";
                double craftAgo;
                string craftText = TryGetReportedCraft(peer, out craftAgo) ? string.Format("crafted {0:0}s ago", craftAgo) : "no craft yet";
                parts.Add(name + "=" + (active ? "ACTIVE" : "idle")
                    + " [" + actedText + ", moved " + (moved < 0.0 ? "never" : string.Format("{0:0}s ago", moved))
                    + ", " + intentText + ", " + craftText + ", " + inputText + "]");
            }

            if (Player.m_localPlayer != null)
            {
                double hostActed = HostSecondsSinceAction();
                parts.Add("[host] " + (hostActed < 0.0 ? "no action yet" : string.Format("acted {0:0}s ago", hostActed))
                    + ", " + string.Format("move cmd {0:0}s ago, ", LocalIntentSeconds())
                    + (float.IsNegativeInfinity(_lastCraftAt) ? "no craft yet" : string.Format("crafted {0:0}s ago", Time.unscaledTime - _lastCraftAt))
                    + ", " + DescribeLocalInput());
            }

            string synced = DescribeTally();
            string roster = parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "no connected peers";
            return string.IsNullOrEmpty(synced) ? roster : roster + " | rpcs seen: " + synced;
        }

        /// <summary>
        /// Lists each sender's counts as "name xN". Action RPCs are prefixed with '*' and unknown
        /// hashes are shown as numbers; entries are sorted ordinally per sender.
        /// </summary>
        static string DescribeTally()
        {
            if (_rpcTally.Count == 0) return string.Empty;
            EnsureHashes();
            List<string> perSender = new List<string>();
            foreach (KeyValuePair<long, Dictionary<int, int>> peer in _rpcTally)
            {
                List<string> breakdown = new List<string>();
                foreach (KeyValuePair<int, int> entry in peer.Value)
                {
                    string name;
                    string display;
                    if (_knownNames.TryGetValue(entry.Key, out name)) display = _actionHashes.Contains(entry.Key) ? "*" + name : name;
                    else display = entry.Key.ToString();
                    breakdown.Add(string.Format("{0} x{1}", display, entry.Value));
                }
                breakdown.Sort(StringComparer.Ordinal);
                perSender.Add(string.Format("{0}: {1}", peer.Key, string.Join(", ", breakdown.ToArray())));
            }
            // Clearing here starts a fresh counting window after every rendering, whether it came
            // from the periodic diagnostic or from a pause or resume message.
            _rpcTally.Clear();
            return string.Join(" | ", perSender.ToArray());
        }
    }
}
