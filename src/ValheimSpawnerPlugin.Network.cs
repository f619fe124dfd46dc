/*
 * Runs the admin protocol between clients and the server. Each tick, TickNetwork follows the
 * current ZNet session and server connection, expires pending requests and, once a second, either
 * rebuilds the server's ghost list or sends the server a Poll. Clients send requests through
 * SendRequest, which records them in _pendingActions. The server checks and runs them in
 * ReceiveRequest and ExecuteServerAction, then answers with ReplyToRequest, which also carries the
 * ghost, frozen, weather and raid state. ReceiveReply matches each reply to its pending entry,
 * updates the synced state and runs the stored callback, while the Harmony prefixes and postfixes
 * use that state to change how ghost and frozen characters behave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace SelnoVan.ValheimSpawner;

public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The order matters: the session is reconciled first, so later steps never act on state left
    /// over from an earlier ZNet instance. TickAdminPreferences runs on every path, including when
    /// no network exists.
    /// </summary>
    private void TickNetwork()
    {
        ZNet network = ZNet.instance;
        // A new, replaced or vanished ZNet instance wipes all network state and registers the
        // peers already connected to the new one.
        if (!ReferenceEquals(network, _networkSession))
        {
            ResetNetwork();
            _networkSession = network;
            if (network != null)
                foreach (ZNetPeer peer in network.GetPeers()) RegisterPeer(peer);
        }
        if (network == null)
        {
            TickAdminPreferences();
            return;
        }
        if (network.IsServer())
        {
            EnsureServerAdminState();
            PruneDisconnectedFrozenPlayers();
            TickTimedBans();
        }
        // On a client the ghost and frozen sets are only a snapshot from the last reply. Once
        // _ghostSnapshotUntil (reply time + 3 s) passes without a fresh reply, they are dropped
        // rather than kept stale.
        if (!network.IsServer() && Time.unscaledTime >= _ghostSnapshotUntil)
        {
            _networkGhosts.Clear();
            _networkFrozenCharacters.Clear();
        }
        // The server has no server peer, so this is null there. When the client's server RPC
        // changes, access, pending requests and snapshots from the old connection are discarded
        // and the next poll goes out at once.
        ZRpc server = network.IsServer() ? null : network.GetServerPeer()?.m_rpc;
        if (!ReferenceEquals(server, _serverConnection))
        {
            _accessUntil = 0f;
            _pendingActions.Clear();
            _networkGhosts.Clear();
            _networkFrozenCharacters.Clear();
            _serverConnection = server;
            _nextNetworkPoll = 0f;
        }
        // The keys are copied with ToArray because the dictionary is changed inside the loop. A
        // timed-out Poll is dropped silently, any other kind reports the timeout, and nothing is
        // resent.
        foreach (int id in _pendingActions.Where(p => p.Value.Until < Time.unscaledTime).Select(p => p.Key).ToArray())
        {
            if (_pendingActions[id].Kind != AdminAction.Poll) _status = T("Server request timed out; no automatic retry.", "Сервер не ответил; автоматического повтора нет.");
            _pendingActions.Remove(id);
        }
        // Polls go out at most once per second of unscaled time. The client reports its mode bits
        // only while it has admin access in a matching context, otherwise 0, plus both
        // multipliers; the answer to this poll is what keeps _accessUntil and the ghost snapshot
        // alive.
        if (Time.unscaledTime >= _nextNetworkPoll)
        {
            _nextNetworkPoll = Time.unscaledTime + 1.0f;
            if (network.IsServer()) RefreshServerGhosts();
            else if (_serverConnection != null)
            {
                SendRequest(AdminAction.Poll, p =>
                {
                    p.Write(HasAdminAccess && AdminContextMatches ? DesiredModeBits : 0);
                    p.Write(_superDamageMultiplier);
                    p.Write(_skillXpMultiplier);
                }, null);
            }
        }
        TickAdminPreferences();
    }

    /// <summary>
    /// Restarting _nextRequestId at 0 works only because _pendingActions is cleared in the same
    /// step, so no old id can collide with a new one.
    /// </summary>
    private void ResetNetwork()
    {
        _accessUntil = 0f;
        _serverConnection = null;
        _pendingActions.Clear();
        _peerStates.Clear();
        _networkGhosts.Clear();
        _networkFrozenCharacters.Clear();
        _serverFrozenPlayers.Clear();
        _targetLocalFrozen = false;
        _playerReturnAvailable = _returnAvailable = false;
        DestroyPlayerReturnPrompt();
        _nextRequestId = 0;
        _nextNetworkPoll = 0f;
        SuspendAdminEffects();
        ResetAdminContext();
    }

    /// <summary>
    /// Rebuilds the server's ghost set from each peer's last Poll. A peer loses its modes when it
    /// is no longer an authenticated admin or has not polled for over 3 s; for example, LastSeen
    /// 10.0 at time 13.5 gives 3.5 &gt; 3, so Modes becomes 0. Otherwise mode bit 128 together with
    /// a valid character id adds that character.
    /// </summary>
    private void RefreshServerGhosts()
    {
        _networkGhosts.Clear();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (var entry in _peerStates.ToArray())
        {
            ZNetPeer peer = AuthenticatedAdmin(entry.Key);
            if (peer == null || Time.unscaledTime - entry.Value.LastSeen > 3.0f) entry.Value.Modes = 0;
            else if ((entry.Value.Modes & 128) != 0 && peer.m_characterID != ZDOID.None) _networkGhosts.Add(peer.m_characterID);
        }
        // The host's own player comes from the local ghost flag rather than from a PeerState
        // entry.
        if (HasAdminAccess && _adminGhost && Player.m_localPlayer != null)
        {
            ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) _networkGhosts.Add(view.GetZDO().m_uid);
        }
        // States of RPCs that are no longer connected peers are removed, so after each refresh
        // _peerStates holds only live connections.
        var active = new HashSet<ZRpc>(ZNet.instance.GetPeers().Select(p => p.m_rpc));
        foreach (ZRpc rpc in _peerStates.Keys.Where(r => !active.Contains(r)).ToArray()) _peerStates.Remove(rpc);
    }

    /// <summary>
    /// Postfix that forces the patched method's result to true for a player this plugin treats as a
    /// ghost; for anyone else the game's result stands.
    /// </summary>
    private static void GhostModePostfix(Player __instance, ref bool __result)
    {
        var plugin = _activeInstance;
        if (plugin != null && plugin.IsNexusGhost(__instance)) __result = true;
    }

    /// <summary>
    /// The local player counts as a ghost only through its own flags. Any other player is looked up
    /// in _networkGhosts, which a client uses only until _ghostSnapshotUntil.
    /// </summary>
    private bool IsNexusGhost(Character character)
    {
        if (!(character is Player)) return false;
        if (ReferenceEquals(character, Player.m_localPlayer)) return HasAdminAccess && AdminContextMatches && _adminGhost;
        // && binds tighter than ||, so this means: no ZNet, or a client whose snapshot has
        // expired.
        if (ZNet.instance == null || !ZNet.instance.IsServer() && Time.unscaledTime >= _ghostSnapshotUntil) return false;
        var view = character.GetComponent<ZNetView>();
        return view != null && view.IsValid() && _networkGhosts.Contains(view.GetZDO().m_uid);
    }

    /// <summary>
    /// Only an existing true result is changed. It becomes false when the first character is not a
    /// player and the second is a ghost; results where the first character is a player stay as they
    /// are.
    /// </summary>
    private static void GhostEnemyPostfix(Character __0, Character __1, ref bool __result)
    {
        var plugin = _activeInstance;
        if (!__result || plugin == null || __0 == null || __1 == null) return;
        if (!__0.IsPlayer() && plugin.IsNexusGhost(__1)) __result = false;
    }

    /// <summary>
    /// For a frozen character this clears the move direction and both run flags by member name, and
    /// zeroes the rigidbody's horizontal velocity while keeping y, so the character stops in place
    /// but can still fall.
    /// </summary>
    private static void FrozenWalkingPrefix(Character __instance)
    {
        var plugin = _activeInstance;
        if (plugin == null || !plugin.IsNexusFrozen(__instance)) return;
        __instance.SetMoveDir(Vector3.zero);
        TrySetBoolMember(__instance, "m_run", false);
        TrySetBoolMember(__instance, "m_running", false);
        if (ReadMember(__instance, "m_body") is Rigidbody body)
        {
            Vector3 velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(0.0f, velocity.y, 0.0f);
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so jumping is blocked only
    /// for frozen characters and is always allowed when no plugin instance is active.
    /// </summary>
    private static bool FrozenJumpPrefix(Character __instance) => _activeInstance == null || !_activeInstance.IsNexusFrozen(__instance);

    /// <summary>
    /// Blocks dodging the same way, for frozen players only.
    /// </summary>
    private static bool FrozenDodgePrefix(Player __instance) => _activeInstance == null || !_activeInstance.IsNexusFrozen(__instance);
    /// <summary>
    /// Writes Protocol, id and kind, then the caller's payload, and records the pending entry
    /// before sending, so an early reply still finds it. Polls expire after 2 s and other kinds
    /// after 6 s. Returns false without sending when there is no connection or 8 requests are
    /// already pending. The callback runs only on a successful reply to a non-Poll request.
    /// </summary>
    private bool SendRequest(AdminAction kind, Action<ZPackage> write, Action<ZPackage> callback)
    {
        if (_serverConnection == null || _pendingActions.Count >= 8) return false;
        int id = ++_nextRequestId;
        var packet = new ZPackage();
        packet.Write(AdminRules.Protocol);
        packet.Write(id);
        packet.Write((int)kind);
        write?.Invoke(packet);
        _pendingActions[id] = new PendingAction
        {
            Rpc = _serverConnection,
            Kind = kind,
            Until = Time.unscaledTime + (kind == AdminAction.Poll ? 2.0f : 6.0f),
            Callback = callback
        };
        _serverConnection.Invoke(RequestRpc, packet);
        if (kind != AdminAction.Poll) _status = T("Waiting for server…", "Ожидание сервера…");
        return true;
    }

    /// <summary>
    /// Server entry point for client requests. Oversized packets and peers that are missing or not
    /// ready are ignored. A read past the payload, or any other exception, is only logged, so a
    /// malformed request never gets a reply.
    /// </summary>
    private void ReceiveRequest(ZRpc rpc, ZPackage packet)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || packet == null || packet.Size() > AdminRules.MaxPacketBytes) return;
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
        if (peer == null || !peer.IsReady()) return;
        try
        {
            if (packet.ReadInt() != AdminRules.Protocol) return;
            int id = packet.ReadInt();
            var kind = (AdminAction)packet.ReadInt();
            // The PeerState is created before the kind is checked, so even a request with an
            // unknown kind registers the connection; RefreshServerGhosts removes it once the peer
            // is gone.
            if (!_peerStates.TryGetValue(rpc, out PeerState state)) _peerStates[rpc] = state = new PeerState();
            if (!Enum.IsDefined(typeof(AdminAction), kind)) return;
            // The per-peer gate decides from the id, the Poll flag and the time. A refused
            // non-Poll gets an explicit busy reply; a refused Poll is simply dropped.
            if (!state.Gate.TryAccept(id, kind == AdminAction.Poll, Time.unscaledTime))
            {
                if (kind != AdminAction.Poll) ReplyToRequest(rpc, id, kind, AuthenticatedAdmin(rpc) != null, false, "busy");
                return;
            }
            var isAdmin = AuthenticatedAdmin(rpc) != null;
            bool ok = false;
            string message = isAdmin ? "" : "Administrator access required";
            Action<ZPackage> replyExtra = null;
            // A Poll whose values AdminRules.Modes rejects gets no reply. Changes are audited only
            // after the first poll (LastSeen > 0), and a multiplier counts as changed only when it
            // moves by more than 0.001. Non-admins may poll, but their stored modes are forced to
            // 0 and ok mirrors admin status.
            if (kind == AdminAction.Poll)
            {
                int requestedModes = packet.ReadInt();
                float damage = packet.ReadSingle();
                float xp = packet.ReadSingle();
                if (!AdminRules.Modes(requestedModes, damage, xp)) return;
                int oldModes = state.Modes;
                float oldDamage = state.Damage;
                float oldXp = state.Xp;
                if (state.LastSeen > 0.0f && (oldModes != requestedModes ||
                    Math.Abs(oldDamage - damage) > 0.001f || Math.Abs(oldXp - xp) > 0.001f))
                    AuditPeerChanges(peer, oldModes, requestedModes, oldDamage, damage, oldXp, xp);
                state.Modes = isAdmin ? requestedModes : 0;
                state.Damage = damage;
                state.Xp = xp;
                state.LastSeen = Time.unscaledTime;
                RefreshServerGhosts();
                ok = isAdmin;
            }
            else if (isAdmin)
            {
                // The action runs at the admin's character position, or at the peer's reference
                // position when the character ZDO is unavailable. The three read-only queries are
                // skipped in the audit; every other kind is audited with OK or the rejection
                // message.
                ZDO characterZdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                string auditDetail;
                ok = ExecuteServerAction(kind, packet, characterZdo?.GetPosition() ?? peer.GetRefPos(),
                                         peer.m_uid, out message, out auditDetail, out replyExtra);
                switch (kind)
                {
                    case AdminAction.Locations:
                    case AdminAction.Audit:
                    case AdminAction.PlayerRoster:
                        break;
                    default:
                        AppendAdminAudit(peer.m_playerName, peer.m_uid, auditDetail ?? kind.ToString(),
                                         ok ? "OK" : message ?? "rejected");
                        break;
                }
                Logger.LogInfo($"Nexus admin action: peer={peer.m_uid} action={kind} success={ok}");
            }
            else if (kind == AdminAction.PlayerReturn || kind == AdminAction.PlayerReturnDismiss)
            {
                ZDO characterZdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                string auditDetail;
                ok = ExecuteServerAction(kind, packet, characterZdo?.GetPosition() ?? peer.GetRefPos(),
                                         peer.m_uid, out message, out auditDetail, out replyExtra);
            }
            ReplyToRequest(rpc, id, kind, isAdmin, ok, message, replyExtra);
        }
        catch (Exception e)
        {
            Logger.LogDebug("Rejected malformed Nexus request: " + e.Message);
        }
    }

    /// <summary>
    /// The layout must match ReceiveReply read for read: header, grant, result, message, ghost ids,
    /// frozen ids, forced weather (empty when none), raid flag, then any action-specific extra
    /// data, which the client's callback reads last.
    /// </summary>
    private void ReplyToRequest(ZRpc rpc, int id, AdminAction kind, bool granted, bool ok, string message, Action<ZPackage> replyExtra = null)
    {
        var reply = new ZPackage();
        reply.Write(AdminRules.Protocol);
        reply.Write(id);
        reply.Write((int)kind);
        reply.Write(granted);
        reply.Write(ok);
        reply.Write(message);
        reply.Write(_networkGhosts.Count);
        foreach (ZDOID uid in _networkGhosts) reply.Write(uid);
        var frozenCharacters = GetFrozenCharacterIds();
        reply.Write(frozenCharacters.Count);
        foreach (ZDOID uid in frozenCharacters) reply.Write(uid);
        reply.Write(_serverForcedWeather ?? string.Empty);
        reply.Write(_serverRaidsDisabled);
        replyExtra?.Invoke(reply);
        rpc.Invoke(ReplyRpc, reply);
    }

    /// <summary>
    /// Client entry point for replies. A packet is read only if it comes from the current
    /// connection, that connection is also ZNet's server peer, and it matches an unexpired pending
    /// request by id, RPC and kind.
    /// </summary>
    private void ReceiveReply(ZRpc rpc, ZPackage packet)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() || !ReferenceEquals(rpc, _serverConnection) ||
            !ReferenceEquals(rpc, ZNet.instance.GetServerPeer()?.m_rpc) ||
            packet == null || packet.Size() > AdminRules.MaxPacketBytes) return;
        try
        {
            if (packet.ReadInt() != AdminRules.Protocol) return;
            int id = packet.ReadInt();
            var kind = (AdminAction)packet.ReadInt();
            if (!_pendingActions.TryGetValue(id, out PendingAction pending) ||
                !ReferenceEquals(pending.Rpc, rpc) || pending.Kind != kind ||
                pending.Until < Time.unscaledTime)
                return;
            bool granted = packet.ReadBool();
            bool ok = packet.ReadBool();
            string message = packet.ReadString();
            // Both id lists are capped at 256. The whole fixed part is parsed into locals before
            // any state changes, so a rejected or truncated packet leaves the previous snapshot
            // untouched.
            int ghostCount = packet.ReadInt();
            if (ghostCount < 0 || ghostCount > 256) return;
            var ghosts = new HashSet<ZDOID>();
            for (int i = 0; i < ghostCount; i++) ghosts.Add(packet.ReadZDOID());
            int frozenCount = packet.ReadInt();
            if (frozenCount < 0 || frozenCount > 256) return;
            var frozen = new HashSet<ZDOID>();
            for (int i = 0; i < frozenCount; i++) frozen.Add(packet.ReadZDOID());
            string forcedWeather = packet.ReadString();
            bool raidsDisabled = packet.ReadBool();
            _pendingActions.Remove(id);
            // A granted reply keeps access for 2.5 s and the snapshot for 3 s. With one poll per
            // second, access survives one lost reply: reply at t, lost at t+1, arrival at t+2 <
            // t+2.5. Two lost replies let it lapse.
            _accessUntil = granted ? Time.unscaledTime + 2.5f : 0.0f;
            _ghostSnapshotUntil = Time.unscaledTime + 3.0f;
            _networkGhosts.Clear();
            foreach (ZDOID ghost in ghosts) _networkGhosts.Add(ghost);
            _networkFrozenCharacters.Clear();
            foreach (ZDOID character in frozen) _networkFrozenCharacters.Add(character);
            ApplySyncedWorldAdminState(forcedWeather, raidsDisabled);
            // PlayerReturn and PlayerReturnDismiss are answered for non-admins too, so a denied
            // grant on those replies must not suspend admin effects, and no denied grant drops
            // those two while they are pending.
            if (!granted && kind != AdminAction.PlayerReturn && kind != AdminAction.PlayerReturnDismiss)
            {
                foreach (int other in _pendingActions.Where(p => p.Value.Kind != AdminAction.PlayerReturn && p.Value.Kind != AdminAction.PlayerReturnDismiss).Select(p => p.Key).ToArray())
                    _pendingActions.Remove(other);
                SuspendAdminEffects();
                _status = T("Administrator access required.", "Нужны права администратора сервера.");
            }
            else if (kind != AdminAction.Poll)
            {
                _status = string.IsNullOrEmpty(message)
                    ? (ok ? T("Server action completed.", "Сервер выполнил действие.") : T("Action rejected.", "Действие отклонено."))
                    : FormatServerMessage(message);
                // The callback reads the extra data from where the fixed part ends.
                // _executingApprovedLocal is set while it runs, so an AuthorizeLocal called again
                // inside it passes without sending another request; finally clears the flag even
                // if the callback throws.
                if (ok && pending.Callback != null)
                {
                    _executingApprovedLocal = granted;
                    try { pending.Callback(packet); }
                    finally { _executingApprovedLocal = false; }
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning("Invalid Nexus server reply: " + e.Message);
        }
    }

    /// <summary>
    /// Gate for actions performed locally. The host writes an audit entry and proceeds at once, and
    /// so does a client inside an approved callback. Otherwise the client sends a Local request
    /// with detail and returns false. The action is then repeated through retry once the server
    /// approves. Nothing is sent while another non-Poll request is pending.
    /// </summary>
    private bool AuthorizeLocal(Action retry, string detail = "local admin action")
    {
        if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return false; }
        if (ZNet.instance.IsServer() || _executingApprovedLocal)
        {
            if (ZNet.instance.IsServer() && !_executingApprovedLocal)
                AppendAdminAudit(Player.m_localPlayer?.GetPlayerName(),
                                 Player.m_localPlayer?.GetPlayerID() ?? ZNet.GetUID(), detail, "OK");
            return true;
        }
        if (_pendingActions.Values.Any(p => p.Kind != AdminAction.Poll)) return false;
        SendRequest(AdminAction.Local, p => p.Write(detail ?? "local admin action"), _ => retry());
        return false;
    }

    /// <summary>
    /// Records an action that has already happened. The host writes the entry directly. A client
    /// sends a Local request without a _pendingActions entry, so the server audits it, but
    /// ReceiveReply finds no matching id and drops the answer; send failures are only logged.
    /// </summary>
    private void RecordLocalAdminAction(string detail)
    {
        if (!HasAdminAccess || ZNet.instance == null || !AdminRules.AdminDetail(detail)) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZNet.instance.IsServer())
        {
            AppendAdminAudit(player.GetPlayerName(), player.GetPlayerID(), detail, "OK");
            return;
        }
        if (_serverConnection == null) return;
        try
        {
            var packet = new ZPackage();
            packet.Write(AdminRules.Protocol);
            packet.Write(++_nextRequestId);
            packet.Write((int)AdminAction.Local);
            packet.Write(detail);
            _serverConnection.Invoke(RequestRpc, packet);
        }
        catch (Exception e)
        {
            Logger.LogDebug("Could not send the local admin action audit entry: " + e.Message);
        }
    }

    /// <summary>
    /// Server-side dispatcher. message starts as the generic parameter error and auditDetail as the
    /// kind's name, so every early false return reports those. The branches written out here clear
    /// message on success, and an unrecognized kind returns false.
    /// </summary>
    private bool ExecuteServerAction(AdminAction kind, ZPackage packet, Vector3 origin, long adminUid, out string message, out string auditDetail, out Action<ZPackage> replyExtra)
    {
        message = "Invalid action parameters";
        auditDetail = kind.ToString();
        replyExtra = null;
        if (kind == AdminAction.Local)
        {
            string detail = packet.ReadString();
            if (!AdminRules.AdminDetail(detail)) return false;
            auditDetail = detail;
            message = "";
            return true;
        }
        // Refused during an active sleep or time skip. NextTime works out the target from the
        // current net time, the day length and the requested clock. The audit pads the time with
        // zeros, so hour 7 and minute 5 give "time 07:05".
        if (kind == AdminAction.Time)
        {
            int hour = packet.ReadInt();
            int minute = packet.ReadInt();
            if (!AdminRules.Clock(hour, minute) || EnvMan.instance == null) return false;
            bool busy = ReadMember(EnvMan.instance, "m_skipTime") is bool value && value;
            if (busy) { message = "Wait for the current sleep/time skip to finish"; return false; }
            double target = AdminRules.NextTime(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec, hour, minute);
            ZNet.instance.SetNetTime(target);
            auditDetail = "time " + hour.ToString("00") + ":" + minute.ToString("00");
            message = "";
            return true;
        }
        // The spawn point must lie within 30 m of the origin (900 = 30²). An offset of (20, 0, 25)
        // gives 400 + 625 = 1025 > 900 and is rejected. The prefab must be a networked Character
        // that is not a Player. Each clone goes to its own GetSpawnOffset(i), then gets its level,
        // optional taming and optional name.
        if (kind == AdminAction.Spawn)
        {
            string name = packet.ReadString();
            int count = packet.ReadInt();
            int level = packet.ReadInt();
            string customName = packet.ReadString();
            bool tamed = packet.ReadBool();
            Vector3 position = packet.ReadVector3();
            float yaw = packet.ReadSingle();
            if (!AdminRules.Spawn(name, count, level, customName) || !FinitePosition(position) || !AdminRules.Finite(yaw) || (position - origin).sqrMagnitude > 900.0f) return false;
            GameObject prefab = ZNetScene.instance?.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null || prefab.GetComponent<ZNetView>() == null) return false;
            for (int i = 0; i < count; i++)
            {
                GameObject clone = Instantiate(prefab, position + GetSpawnOffset(i), Quaternion.Euler(0.0f, yaw, 0.0f));
                ApplyLevel(clone, level);
                if (tamed) TryTameCreature(clone);
                if (!string.IsNullOrWhiteSpace(customName)) ApplyCustomName(clone, customName);
            }
            auditDetail = "spawn " + name + " ×" + count + " level=" + level +
                          (tamed ? " tamed" : "") +
                          (string.IsNullOrWhiteSpace(customName) ? "" : " name=" + customName);
            message = "";
            return true;
        }
        // Success and message come from ExecuteCleanup; only the audit text is fixed here.
        if (kind == AdminAction.Cleanup)
        {
            bool ok = ExecuteCleanup(packet, origin, out message);
            auditDetail = "kill nearby creatures";
            return ok;
        }
        // The remaining kinds go to handlers that set message, audit detail and any reply extra
        // themselves.
        if (kind == AdminAction.Weather) return ExecuteWeatherAction(packet, out message, out auditDetail);
        if (kind == AdminAction.Raids) return ExecuteRaidAction(packet, out message, out auditDetail);
        if (kind == AdminAction.Locations) return WriteLocationPage(packet, out message, out replyExtra);
        if (kind == AdminAction.Teleport) return ExecuteLocationTeleport(packet, origin, adminUid, out message, out auditDetail, out replyExtra);
        if (kind == AdminAction.Return) return ExecuteReturnTeleport(adminUid, out message, out auditDetail, out replyExtra);
        if (kind == AdminAction.Audit) return WriteAuditPage(packet, out message, out replyExtra);
        if (kind == AdminAction.AddLocation) return ExecuteAddTeleportPoint(origin, packet, out message, out auditDetail);
        if (kind == AdminAction.RenameLocation) return ExecuteRenameTeleportPoint(packet, out message, out auditDetail);
        if (kind == AdminAction.DeleteLocation) return ExecuteDeleteTeleportPoint(packet, out message, out auditDetail);
        if (kind == AdminAction.PlayerRoster) return WriteAdminPlayerPage(packet, out message, out replyExtra);
        if (kind == AdminAction.TeleportToPlayer) return ExecuteTeleportToPlayer(packet, origin, adminUid, out message, out auditDetail, out replyExtra);
        if (kind == AdminAction.TeleportPlayerHere) return ExecuteTeleportPlayerHere(packet, origin, adminUid, out message, out auditDetail);
        if (kind == AdminAction.KickPlayer) return ExecuteKickPlayer(packet, adminUid, out message, out auditDetail);
        if (kind == AdminAction.BanPlayer) return ExecuteBanPlayer(packet, adminUid, out message, out auditDetail);
        if (kind == AdminAction.UnbanPlayer) return ExecuteUnbanPlayer(packet, out message, out auditDetail);
        if (kind == AdminAction.FreezePlayer) return ExecuteFreezePlayer(packet, adminUid, out message, out auditDetail);
        if (kind == AdminAction.ClearDroppedItems) return ExecuteClearDroppedItems(out message, out auditDetail);
        if (kind == AdminAction.PlayerReturn) return ExecutePlayerReturn(adminUid, out message, out auditDetail, out replyExtra);
        if (kind == AdminAction.PlayerReturnDismiss) return ExecuteDismissPlayerReturn(adminUid, out message, out auditDetail);
        return false;
    }

    private static bool FinitePosition(Vector3 position) => AdminRules.Finite(position.x) && AdminRules.Finite(position.y) && AdminRules.Finite(position.z);

    /// <summary>
    /// Entry point for world actions. A client sends the request only when no other non-Poll
    /// request is pending, and complete runs later from ReceiveReply. The host runs the action
    /// in-process, using its local player as origin and admin id.
    /// </summary>
    private void RequestWorldAction(AdminAction kind, Action<ZPackage> write, Action<ZPackage> complete = null)
    {
        if (!HasAdminAccess)
        {
            _status = T("Administrator access required.", "Нужны права администратора сервера.");
            return;
        }
        if (!ZNet.instance.IsServer())
        {
            if (_pendingActions.Values.Any(p => p.Kind != AdminAction.Poll)) return;
            SendRequest(kind, write, complete);
            return;
        }
        // The payload is written and then rewound to position 0, so ExecuteServerAction reads it
        // exactly like a received packet.
        var packet = new ZPackage();
        write?.Invoke(packet);
        packet.SetPos(0);
        try
        {
            Player player = Player.m_localPlayer;
            bool ok = ExecuteServerAction(kind, packet, player.transform.position, player.GetPlayerID(), out string message, out string auditDetail, out Action<ZPackage> replyExtra);
            switch (kind)
            {
                case AdminAction.Locations:
                case AdminAction.Audit:
                case AdminAction.PlayerRoster:
                    break; // Query/navigation actions are not administrative mutations.
                default: // state-changing administrative actions are always audited when they succeed or fail.
                    AppendAdminAudit(player.GetPlayerName(), player.GetPlayerID(), auditDetail ?? kind.ToString(),
                                     ok ? "OK" : message ?? "rejected");
                    break;
            }
            _status = string.IsNullOrEmpty(message) ? (ok ? T("Action completed.", "Действие выполнено.") : T("Action rejected.", "Действие отклонено.")) : FormatServerMessage(message);
            // Builds a package shaped like the tail of a server reply: weather, raid flag, then
            // the extra data. It is rewound and the first two values are read back, so complete
            // starts at the extra data, just as a client callback does.
            if (ok && complete != null)
            {
                var completion = new ZPackage();
                completion.Write(_serverForcedWeather ?? string.Empty);
                completion.Write(_serverRaidsDisabled);
                replyExtra?.Invoke(completion);
                completion.SetPos(0);
                completion.ReadString();
                completion.ReadBool();
                complete(completion);
            }
        }
        catch (Exception e) { Logger.LogError("Nexus server action failed: " + e); _status = T("Action failed; check the log.", "Ошибка действия; см. журнал."); }
    }
}
