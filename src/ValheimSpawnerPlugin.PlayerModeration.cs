/*
 * Handles administrator moderation of players and an inventory trash slot. On the server, each
 * Execute method reads its arguments from a request ZPackage and reports through out parameters:
 * message carries failure text and is empty on success, detail carries audit text, and an optional
 * reply delegate writes the response later. The methods share several structures: return points in
 * _adminReturnPositions, frozen uids in _serverFrozenPlayers, and ban expiries in _timedBans.
 * Commands for remote players go out through SendTargetCommand and are checked and applied by
 * ReceiveTargetCommand on the client. A dragged stack reaches TryTrashDraggedItem from either a
 * Harmony prefix on InventoryGui.OnDropOutside or the HUD drop target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the player page and the ban page in that order. On success the reply writes the
        /// player block (page, total, row count, then uid, name and frozen flag per row), followed
        /// by the ban block (page, total, row count, then identifier and expiry per row).
        /// </summary>
        private bool WriteAdminPlayerPage(ZPackage request, out string message, out Action<ZPackage> reply)
        {
            int playerPage = request.ReadInt();
            int banPage = request.ReadInt();
            message = "Invalid player list page"; reply = null;
            // Out-of-range indices above AuditMaxEntries are rejected outright, while smaller
            // overshoots are clamped further down. Only the server answers.
            if (playerPage < 0 || playerPage > AuditMaxEntries || banPage < 0 || banPage > AuditMaxEntries || ZNet.instance == null || !ZNet.instance.IsServer()) return false;

            EnsureServerModerationState();
            List<AdminOnlinePlayer> players = GetOnlineAdminPlayers();
            // Blank entries and identifiers longer than 256 characters are dropped. Duplicates are
            // removed with an ordinal comparison, the list is sorted case-insensitively and capped
            // at 512 entries. An expiry of 0 means _timedBans holds no entry for that identifier.
            List<AdminBanEntry> banned = (ZNet.instance.Banned ?? new List<string>()).Where(identifier =>
                    !string.IsNullOrWhiteSpace(identifier) && identifier.Length <= 256)
                .Distinct(StringComparer.Ordinal).OrderBy(identifier => identifier, StringComparer.OrdinalIgnoreCase)
                .Take(512)
                .Select(identifier => new AdminBanEntry { Identifier = identifier, ExpiresAt = _timedBans.TryGetValue(identifier, out long expires) ? expires : 0L })
                .ToList();
            // This is ceiling division with a floor of one page. With a page size of 10, 23
            // players give (23 + 9) / 10 = 3 pages, and 0 players still give 1 page, so the clamp
            // below always has a valid range.
            int playerPages = Math.Max(1, (players.Count + AdminPlayerPageSize - 1) / AdminPlayerPageSize);
            int banPages = Math.Max(1, (banned.Count + AdminPlayerPageSize - 1) / AdminPlayerPageSize);
            // A request for page 7 when only 3 pages exist is served as page 2. The reply carries
            // the clamped index so the client can correct its view.
            playerPage = Mathf.Clamp(playerPage, 0, playerPages - 1);
            banPage = Mathf.Clamp(banPage, 0, banPages - 1);
            AdminOnlinePlayer[] playerRows = players.Skip(playerPage * AdminPlayerPageSize).Take(AdminPlayerPageSize).ToArray();
            AdminBanEntry[] banRows = banned.Skip(banPage * AdminPlayerPageSize).Take(AdminPlayerPageSize).ToArray();

            // The delegate captures the lists built above rather than rebuilding them. Its write
            // order has to match the order the client reads in.
            reply = response =>
            {
                response.Write(playerPage); response.Write(players.Count); response.Write(playerRows.Length);
                foreach (AdminOnlinePlayer player in playerRows) { response.Write(player.Uid); response.Write(player.Name); response.Write(player.Frozen); }
                response.Write(banPage); response.Write(banned.Count); response.Write(banRows.Length);
                foreach (AdminBanEntry entry in banRows) { response.Write(entry.Identifier); response.Write(entry.ExpiresAt); }
            };
            message = string.Empty; return true;
        }

        /// <summary>
        /// A peer counts as online only if it is ready and its socket exists and is connected. The
        /// method returns null when ZNet is absent or no peer matches.
        /// </summary>
        private ZNetPeer FindOnlinePeer(long uid)
        {
            ZNet zNet = ZNet.instance; if (zNet == null) return null;
            return zNet.GetPeers().FirstOrDefault(peer => peer != null && peer.m_uid == uid && peer.IsReady() && peer.m_socket != null && peer.m_socket.IsConnected());
        }

        /// <summary>
        /// Resolves a target either as a remote peer or, on a hosting server, as the host's own
        /// local player, who has no peer. A remote position comes from the character ZDO when one
        /// exists, otherwise from the peer's reference position. Non-finite positions make the
        /// method return false.
        /// </summary>
        private bool TryGetOnlineTarget(long uid, out ZNetPeer peer, out bool localServerPlayer, out Vector3 position, out string name)
        {
            peer = FindOnlinePeer(uid); localServerPlayer = false; position = Vector3.zero; name = string.Empty;
            if (peer != null)
            {
                ZDO target = ZDOMan.instance?.GetZDO(peer.m_characterID);
                position = target != null ? target.GetPosition() : peer.GetRefPos();
                name = peer.m_playerName ?? "player";
                return FinitePosition(position);
            }
            Player localPlayer = Player.m_localPlayer;
            if (ZNet.instance != null && ZNet.instance.IsServer() && localPlayer != null && localPlayer.GetPlayerID() == uid)
            {
                localServerPlayer = true; position = localPlayer.transform.position; name = localPlayer.GetPlayerName();
                return FinitePosition(position);
            }
            return false;
        }

        /// <summary>
        /// Rejects self-targeting and an admin origin outside the 10500-unit bound. The return
        /// point is stored only if none exists yet, so a chain of teleports keeps the first origin.
        /// The reply sends the destination raised 1.5 units.
        /// </summary>
        private bool ExecuteTeleportToPlayer(ZPackage request, Vector3 origin, long adminUid, out string message, out string detail, out Action<ZPackage> reply)
        {
            long targetUid = request.ReadLong(); message = "Online player not found"; detail = "teleport to player"; reply = null;
            if (targetUid == adminUid || !AdminRules.WorldPosition(origin.x, origin.y, origin.z, 10500f) || !TryGetOnlineTarget(targetUid, out ZNetPeer _, out bool _, out Vector3 destination, out string targetName)) return false;
            if (!_adminReturnPositions.ContainsKey(adminUid)) _adminReturnPositions[adminUid] = origin;
            Vector3 safe = destination + Vector3.up * 1.5f;
            reply = response => response.Write(safe);
            detail = "teleport to player " + CleanAuditPart(targetName, 80); message = string.Empty;
            return true;
        }

        /// <summary>
        /// Stores the target's current position as its return point, replacing any earlier one. The
        /// host player is teleported directly and remote players receive TargetCommandTeleport.
        /// </summary>
        private bool ExecuteTeleportPlayerHere(ZPackage request, Vector3 origin, long adminUid, out string message, out string detail)
        {
            long targetUid = request.ReadLong(); message = "Online player not found"; detail = "teleport player to administrator";
            if (targetUid == adminUid || !AdminRules.WorldPosition(origin.x, origin.y, origin.z, 10500f) || !TryGetOnlineTarget(targetUid, out ZNetPeer peer, out bool localServerPlayer, out Vector3 previous, out string targetName)) return false;
            _adminReturnPositions[targetUid] = previous;
            Vector3 safe = origin + Vector3.up * 1.5f;
            // The admin name is that of the local player on this machine, falling back to "server
            // administrator" when there is none.
            string adminName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "server administrator";
            if (localServerPlayer)
            {
                // When the teleport fails, the return point just saved is removed so no stale
                // return prompt can be used.
                if (!TeleportLocalPlayer(safe)) { _adminReturnPositions.Remove(targetUid); message = "Target teleport could not start"; return false; }
                // Setting both flags makes HasPlayerReturnPoint true, so the host sees the return
                // prompt.
                _returnAvailable = _playerReturnAvailable = true;
                ShowPlayerNotification(T("You were teleported by ", "Вас телепортировал администратор ") + CleanAuditPart(adminName, 80) + ".");
            }
            else if (!SendTargetCommand(peer, TargetCommandTeleport, targetUid, safe, adminName))
            {
                // Rolls back the return point when the command cannot be delivered, the same way a
                // failed local teleport is handled.
                _adminReturnPositions.Remove(targetUid); message = "Target teleport command could not be sent"; return false;
            }
            detail = "teleport player " + CleanAuditPart(targetName, 80) + " to administrator"; message = string.Empty;
            return true;
        }

        /// <summary>
        /// Kicks by host name, so a peer with a blank host name is refused. The frozen entry is
        /// cleared so the uid does not stay in the frozen set after leaving.
        /// </summary>
        private bool ExecuteKickPlayer(ZPackage request, long adminUid, out string message, out string detail)
        {
            long targetUid = request.ReadLong(); message = "Online player not found"; detail = "kick player";
            ZNetPeer peer = FindOnlinePeer(targetUid);
            if (peer == null || peer.m_uid == adminUid || string.IsNullOrWhiteSpace(peer.m_socket.GetHostName())) return false;
            string name = CleanAuditPart(peer.m_playerName, 80);
            ZNet.instance.Kick(peer.m_socket.GetHostName()); _serverFrozenPlayers.Remove(targetUid);
            detail = "kick " + name; message = string.Empty;
            return true;
        }

        private bool ExecuteBanPlayer(ZPackage request, long adminUid, out string message, out string detail)
        {
            // Reads the target uid, the permanent flag and the hours, in that order.
            long targetUid = request.ReadLong(); bool permanent = request.ReadBool(); int hours = request.ReadInt();
            message = "Online player not found"; detail = "ban player";
            // A permanent ban must carry 0 hours, and a timed ban must carry 1 to
            // MaxTimedBanHours. For example, permanent with 5 hours is rejected.
            if ((!permanent && (hours < 1 || hours > MaxTimedBanHours)) || (permanent && hours != 0)) return false;
            ZNetPeer peer = FindOnlinePeer(targetUid);
            if (peer == null || peer.m_uid == adminUid || string.IsNullOrWhiteSpace(peer.m_socket.GetHostName())) return false;
            string hostName = peer.m_socket.GetHostName(); string name = CleanAuditPart(peer.m_playerName, 80);
            // The ban is made by host name, which is also the key used in _timedBans.
            ZNet.instance.Ban(hostName);
            // A permanent ban removes any earlier timed expiry for the host, so that old expiry
            // cannot lift the ban. A timed ban of 24 hours stores the current Unix seconds plus
            // 86400.
            if (permanent) _timedBans.Remove(hostName);
            else _timedBans[hostName] = DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds();
            // Timed bans are saved after every change, including the removal made for a permanent
            // ban.
            SaveTimedBans(); _serverFrozenPlayers.Remove(targetUid);
            detail = permanent ? "permanent ban " + name : "timed ban " + name + " for " + hours + " hours"; message = string.Empty;
            return true;
        }

        private bool ExecuteUnbanPlayer(ZPackage request, out string message, out string detail)
        {
            string identifier = request.ReadString(); message = "Ban entry not found"; detail = "unban player";
            // Only identifiers already present in the server ban list can be unbanned. The same
            // 256-character limit as the listing applies.
            if (string.IsNullOrWhiteSpace(identifier) || identifier.Length > 256 || ZNet.instance.Banned == null || !ZNet.instance.Banned.Contains(identifier)) return false;
            // The matching timed expiry is removed and saved too, so a later ban of the same
            // identifier starts without it.
            ZNet.instance.Unban(identifier); _timedBans.Remove(identifier); SaveTimedBans();
            detail = "unban " + CleanAuditPart(identifier, 120); message = string.Empty;
            return true;
        }

        private bool ExecuteFreezePlayer(ZPackage request, long adminUid, out string message, out string detail)
        {
            // Reads the target uid, then whether to freeze (true) or unfreeze (false).
            long targetUid = request.ReadLong(); bool frozen = request.ReadBool(); message = "Online player not found"; detail = frozen ? "freeze player" : "unfreeze player";
            if (targetUid == adminUid || !TryGetOnlineTarget(targetUid, out ZNetPeer peer, out bool localServerPlayer, out Vector3 _, out string targetName)) return false;
            // The server set is updated first, so frozen-character lookups take effect
            // immediately. The else branch below reverses this if the command cannot be delivered.
            if (frozen) _serverFrozenPlayers.Add(targetUid); else _serverFrozenPlayers.Remove(targetUid);
            string adminName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "server administrator";
            if (localServerPlayer)
            {
                // The host's own freeze lives in _targetLocalFrozen, which IsNexusFrozen checks
                // for the local character.
                _targetLocalFrozen = frozen;
                ShowPlayerNotification(frozen
                    ? T("You were frozen by ", "Вас заморозил администратор ") + CleanAuditPart(adminName, 80) + "."
                    : T("Your movement was unfrozen by ", "Администратор разморозил вас: ") + CleanAuditPart(adminName, 80) + ".");
            }
            else if (!SendTargetCommand(peer, frozen ? TargetCommandFreeze : TargetCommandUnfreeze, targetUid, Vector3.zero, adminName))
            {
                // Undoes the set change made above, so the server state matches what the target
                // was actually told.
                if (frozen) _serverFrozenPlayers.Remove(targetUid); else _serverFrozenPlayers.Add(targetUid);
                message = "Player command could not be sent"; return false;
            }
            detail = (frozen ? "freeze " : "unfreeze ") + CleanAuditPart(targetName, 80); message = string.Empty;
            return true;
        }

        /// <summary>
        /// Succeeds only if a return point exists and lies inside the 10500-unit bound. The reply
        /// writes the point raised one unit. The point is removed before the reply runs; the
        /// captured copy stays valid, and each point can be used once.
        /// </summary>
        private bool ExecutePlayerReturn(long playerUid, out string message, out string detail, out Action<ZPackage> reply)
        {
            message = "No saved return point"; detail = "return from administrator teleport"; reply = null;
            if (!_adminReturnPositions.TryGetValue(playerUid, out Vector3 previous) || !AdminRules.WorldPosition(previous.x, previous.y, previous.z, 10500f)) return false;
            reply = response => response.Write(previous + Vector3.up);
            _adminReturnPositions.Remove(playerUid);
            message = string.Empty;
            return true;
        }

        private bool ExecuteDismissPlayerReturn(long playerUid, out string message, out string detail)
        {
            message = "No saved return point"; detail = "dismiss return point";
            // A uid of 0 is refused. The result of Remove tells whether a point existed.
            if (playerUid == 0 || !_adminReturnPositions.Remove(playerUid)) return false;
            message = string.Empty; return true;
        }

        /// <summary>
        /// Packet layout: protocol, command byte, target uid, destination, and admin name cut to 80
        /// characters. A false result lets callers roll back their server-side changes.
        /// </summary>
        private bool SendTargetCommand(ZNetPeer peer, byte command, long targetUid, Vector3 destination, string adminName)
        {
            if (peer?.m_rpc == null || !peer.IsReady()) return false;
            try
            {
                ZPackage packet = new ZPackage();
                packet.Write(AdminRules.Protocol); packet.Write(command); packet.Write(targetUid); packet.Write(destination); packet.Write(CleanAuditPart(adminName, 80));
                peer.m_rpc.Invoke(TargetCommandRpc, new object[] { packet });
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not send Nexus command to target player: " + exception.Message);
                return false;
            }
        }

        private void ReceiveTargetCommand(ZRpc rpc, ZPackage packet)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // Accepted only on a client, only through the server peer's own RPC connection, and
            // only for packets within AdminRules.MaxPacketBytes.
            if (ZNet.instance == null || ZNet.instance.IsServer() || server == null || server.m_rpc != rpc || !server.IsReady() || packet == null || packet.Size() > AdminRules.MaxPacketBytes) return;
            try
            {
                if (packet.ReadInt() != AdminRules.Protocol) return;
                // Reads the fields in the same order SendTargetCommand writes them. A short or
                // malformed packet throws and is logged by the catch below.
                byte command = packet.ReadByte(); long targetUid = packet.ReadLong(); Vector3 destination = packet.ReadVector3(); string adminName = packet.ReadString();
                // Drops packets aimed at another uid, names longer than the sender's 80-character
                // cut, and command values outside the range from TargetCommandTeleport to
                // TargetCommandUnfreeze.
                if (targetUid != ZNet.GetUID() || adminName == null || adminName.Length > 80 || command < TargetCommandTeleport || command > TargetCommandUnfreeze) return;
                if (command == TargetCommandTeleport)
                {
                    if (!FinitePosition(destination) || !TeleportLocalPlayer(destination)) return;
                    _returnAvailable = _playerReturnAvailable = true;
                    ShowPlayerNotification(T("You were teleported by ", "Вас телепортировал администратор ") + adminName + ".");
                    RebuildNativeHud();
                }
                else
                {
                    // Any in-range command other than teleport sets the freeze state: it is frozen
                    // only when the command equals TargetCommandFreeze, and any other value
                    // unfreezes.
                    _targetLocalFrozen = command == TargetCommandFreeze;
                    ShowPlayerNotification(_targetLocalFrozen
                        ? T("You were frozen by ", "Вас заморозил администратор ") + adminName + "."
                        : T("Your movement was unfrozen by ", "Администратор разморозил вас: ") + adminName + ".");
                }
            }
            catch (Exception exception) { Logger.LogWarning("Rejected Nexus player command from server: " + exception.Message); }
        }

        private void ShowPlayerNotification(string message)
        {
            // When no MessageHud exists, the notification is skipped without error.
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Removes frozen uids that are no longer connected. The host's player id counts as
        /// connected, so a frozen host player is kept.
        /// </summary>
        private void PruneDisconnectedFrozenPlayers()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HashSet<long> connected = new HashSet<long>(ZNet.instance.GetPeers().Where(peer => peer != null && peer.IsReady() && peer.m_socket != null && peer.m_socket.IsConnected()).Select(peer => peer.m_uid));
            if (Player.m_localPlayer != null) connected.Add(Player.m_localPlayer.GetPlayerID());
            _serverFrozenPlayers.RemoveWhere(uid => !connected.Contains(uid));
        }

        /// <summary>
        /// Maps frozen uids to character ZDOIDs: remote players through the peer's character id,
        /// the host through its own ZNetView. Clients always get an empty list, and the result is
        /// capped at 256 ids.
        /// </summary>
        private List<ZDOID> GetFrozenCharacterIds()
        {
            HashSet<ZDOID> ids = new HashSet<ZDOID>();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return ids.ToList();
            foreach (long uid in _serverFrozenPlayers)
            {
                ZNetPeer peer = FindOnlinePeer(uid);
                if (peer != null && peer.m_characterID != ZDOID.None) ids.Add(peer.m_characterID);
                else if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == uid)
                {
                    ZNetView localView = Player.m_localPlayer.GetComponent<ZNetView>();
                    if (localView != null && localView.IsValid()) ids.Add(localView.GetZDO().m_uid);
                }
            }
            return ids.Take(256).ToList();
        }

        /// <summary>
        /// Only Player characters can be frozen. The server checks its own set, rebuilding the id
        /// list on every call. A client checks _targetLocalFrozen for its own character and
        /// _networkFrozenCharacters for everyone else.
        /// </summary>
        private bool IsNexusFrozen(Character character)
        {
            if (!(character is Player)) return false;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDOID id = view.GetZDO().m_uid;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return GetFrozenCharacterIds().Contains(id);
            return (character == Player.m_localPlayer && _targetLocalFrozen) || _networkFrozenCharacters.Contains(id);
        }

        private void RequestPlayerReturn()
        {
            if (!HasPlayerReturnPoint()) return;
            // The uid matches how return points are keyed: the player id for the host, and
            // ZNet.GetUID for a client, which equals the peer uid the server stored.
            long uid = ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : ZNet.GetUID();
            if (ZNet.instance.IsServer())
            {
                ZPackage response = new ZPackage();
                if (ExecutePlayerReturn(uid, out string _, out string _, out Action<ZPackage> reply) && reply != null)
                {
                    // The reply is written into a fresh package, rewound with SetPos(0) and read
                    // back, so the host uses the same format a client would receive.
                    reply(response); response.SetPos(0); Vector3 position = response.ReadVector3();
                    // The flags and prompt are cleared only after the teleport starts. The
                    // server-side point is already consumed at this stage.
                    if (TeleportLocalPlayer(position)) { _playerReturnAvailable = _returnAvailable = false; DestroyPlayerReturnPrompt(); RebuildNativeHud(); }
                }
                else ShowPlayerNotification(T("No return point is saved.", "Точка возврата не найдена."));
                return;
            }
            // A client sends no payload and teleports when the response arrives. A failed teleport
            // leaves the prompt in place.
            SendRequest(AdminAction.PlayerReturn, null, response =>
            {
                Vector3 position = response.ReadVector3();
                if (TeleportLocalPlayer(position)) { _playerReturnAvailable = _returnAvailable = false; DestroyPlayerReturnPrompt(); RebuildNativeHud(); }
            });
        }

        private void DismissPlayerReturnPrompt()
        {
            if (!HasPlayerReturnPoint()) return;
            long uid = ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : ZNet.GetUID();
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // On the host the dismissal runs directly. A missing point is only logged, and the
                // flags stay as they are.
                if (!ExecuteDismissPlayerReturn(uid, out string message, out string _))
                {
                    Logger.LogDebug("Could not dismiss the saved return point: " + message);
                    return;
                }
                _playerReturnAvailable = _returnAvailable = false; DestroyPlayerReturnPrompt(); return;
            }
            // A client clears its flags only when the server answers. When the request cannot be
            // sent, only the status text changes.
            if (!SendRequest(AdminAction.PlayerReturnDismiss, null, _ =>
            {
                _playerReturnAvailable = _returnAvailable = false; DestroyPlayerReturnPrompt();
            })) _status = T("Could not contact the server to dismiss the return point.", "Не удалось связаться с сервером для удаления точки возврата.");
        }

        private bool HasPlayerReturnPoint() => _playerReturnAvailable || _returnAvailable;
        /// <summary>
        /// The trash page counts as active only with these exact values of _nativeMode and
        /// _adminSection, the HUD open, and the legacy tools closed.
        /// </summary>
        private bool TrashPageActive => _isOpen && !_legacyToolsOpen && _nativeMode == 1 && _adminSection == 3;

        /// <summary>
        /// Both patches are applied through reflection. If OnDropOutside or the prefix is missing,
        /// the method returns early and the drag-icon patch is not installed either. If only the
        /// patch call throws, installation continues.
        /// </summary>
        private void InstallInventoryTrashPatch()
        {
            if (_harmony == null) return;
            Type inventoryGuiType = FindType("InventoryGui");
            MethodInfo dropOutside = inventoryGuiType == null ? null : AccessTools.Method(inventoryGuiType, "OnDropOutside");
            MethodInfo dropPrefix = typeof(ValheimSpawnerPlugin).GetMethod(nameof(InventoryDropButtonPrefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (dropOutside == null || dropPrefix == null) { Logger.LogWarning("Inventory trash integration unavailable: InventoryGui.OnDropOutside was not found."); return; }
            try { _harmony.Patch(dropOutside, prefix: new HarmonyMethod(dropPrefix)); Logger.LogInfo("Inventory trash integration installed."); }
            catch (Exception exception) { Logger.LogWarning("Inventory trash integration failed: " + exception.Message); }

            // Keep the drag icon rendered above the open Nexus HUD.
            MethodInfo dragSetup = AccessTools.Method(inventoryGuiType, "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
            MethodInfo raiseDragCanvas = typeof(ValheimSpawnerPlugin).GetMethod(
                nameof(InventoryDragSetupPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            if (dragSetup != null && raiseDragCanvas != null)
            {
                try
                {
                    _harmony.Patch(dragSetup, postfix: new HarmonyMethod(raiseDragCanvas));
                    Logger.LogInfo("Inventory drag icon layering installed.");
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Could not raise inventory drag icon above Nexus HUD: " + exception.Message);
                }
            }
            else Logger.LogWarning("Inventory drag icon layering unavailable: InventoryGui.SetupDragItem was not found.");
        }

        /// <summary>
        /// Runs after the game creates the drag icon. It gives the icon an override-sorting Canvas
        /// one order above the native HUD canvas, so the icon draws on top while the trash page is
        /// open.
        /// </summary>
        private static void InventoryDragSetupPostfix(object __instance, object[] __args)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null || !plugin.TrashPageActive || !plugin.HasAdminAccess || !plugin.NativeInventoryIsVisible()
                || __args == null || __args.Length == 0 || __args[0] == null || plugin._nativeCanvas == null) return;
            // m_dragGo is read by name because the field is accessed through reflection rather
            // than a typed reference.
            UnityEngine.GameObject drag = ReadMember(__instance, "m_dragGo") as UnityEngine.GameObject;
            if (drag == null) return;
            Canvas canvas = drag.GetComponent<Canvas>(); if (canvas == null) canvas = drag.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingLayerID = plugin._nativeCanvas.sortingLayerID;
            canvas.sortingOrder = plugin._nativeCanvas.sortingOrder + 1;
        }

        /// <summary>
        /// Returning true lets the game's own drop run. That happens whenever the trash page is
        /// inactive, the user lacks access, or the drag did not start in the player's inventory.
        /// </summary>
        private static bool InventoryDropButtonPrefix(object __instance)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null || !plugin.TrashPageActive || !plugin.HasAdminAccess) return true;
            object dragInventory = ReadMember(__instance, "m_dragInventory");
            if (dragInventory == null || dragInventory != plugin.GetPlayerInventory()) return true;
            try { plugin.TryTrashDraggedItem(__instance, "native discard button"); }
            catch (Exception exception)
            {
                plugin.Logger.LogWarning("Could not move the dragged item to the trash: " + exception.Message);
                plugin._status = plugin.T("The item stayed in your inventory.", "Предмет остался в инвентаре.");
            }
            // Returns false even when trashing failed. A stack dragged from the player's inventory
            // onto the discard button is then never dropped into the world while the trash page is
            // open; it stays in the inventory instead.
            return false;
        }

        /// <summary>
        /// Each element advances y by its height plus a small gap. The drop target is a button with
        /// a no-op click; its UIDragHandler calls OnTrashDropTargetReleased when a drag is released
        /// over it.
        /// </summary>
        private void BuildTrashControls(Transform parent, ref float y)
        {
            HudSection(parent, T("TRASH CAN", "КОРЗИНА"), ref y);
            HudPlace(HudLabel(parent, T("Drop a full stack from your own inventory here. The next item replaces it.", "Перетащите сюда весь стак из своего инвентаря. Следующий предмет заменит этот."), 14, null), 0, y, 434, 42);
            y += 46;
            _trashDropTarget = HudButton(parent, "", 0, y, 434, 104, () => { }, true);
            _trashDropTarget.gameObject.name = "Nexus_TrashDropTarget";
            Text label = _trashDropTarget.GetComponentInChildren<Text>();
            // Raycasts are turned off on the label and, below, on the icon, so release events land
            // on the button rather than its children.
            label.raycastTarget = false; label.alignment = TextAnchor.MiddleLeft; label.fontSize = 15;
            HudPlace(label, 106, 0, 314, 104); _trashItemLabel = label;
            GameObject iconObject = new GameObject("Nexus_TrashItemIcon", typeof(RectTransform), typeof(Image));
            // Layer 5 is Unity's built-in UI layer.
            iconObject.layer = 5; iconObject.transform.SetParent(_trashDropTarget.transform, false);
            _trashItemIcon = iconObject.GetComponent<Image>(); _trashItemIcon.raycastTarget = false; _trashItemIcon.preserveAspect = true;
            HudPlace(_trashItemIcon, 8, 8, 88, 88);
            UIDragHandler tracker = _trashDropTarget.GetComponent<UIDragHandler>();
            if (tracker == null) tracker = _trashDropTarget.gameObject.AddComponent<UIDragHandler>();
            tracker.m_onReleasedOn += OnTrashDropTargetReleased;
            y += 112;
            _trashRestoreButton = HudButton(parent, T("Return from trash", "Вернуть из корзины"), 0, y, 434, 36, RestoreTrashedItem, true);
            y += 44;
            HudParagraph(parent, T("The held item stays here until you return it or discard another stack.", "Предмет хранится здесь, пока вы его не вернёте или не отправите в корзину следующий стак."), ref y, 48f);
            // RefreshTrashControls is registered for repeated HUD updates and also called once, so
            // the slot shows its current content straight away.
            _hudDynamic.Add(RefreshTrashControls); RefreshTrashControls();
        }

        private void OnTrashDropTargetReleased(UIDragHandler target)
        {
            if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return; }
            object gui = GetInventoryGuiInstance();
            // The dragged item can only be read from the InventoryGui instance, so without one
            // there is nothing to trash.
            if (gui == null) { _status = T("Open your inventory and drag a full stack into the trash slot.", "Откройте инвентарь и перетащите полный стак в корзину."); return; }
            try { TryTrashDraggedItem(gui, "HUD trash slot"); }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not move the dragged item to the trash: " + exception.Message);
                _status = T("The item stayed in your inventory.", "Предмет остался в инвентаре.");
            }
        }

        /// <summary>
        /// Checks run in this order: an item is being dragged, it comes from the player's own
        /// inventory, the whole stack is dragged, and the user has admin access. Dragging 20 of a
        /// 50 stack gives amount 20 against m_stack 50 and is refused. The audit is recorded only
        /// after the move succeeds.
        /// </summary>
        private bool TryTrashDraggedItem(object gui, string source)
        {
            ItemDrop.ItemData item = ReadMember(gui, "m_dragItem") as ItemDrop.ItemData;
            Inventory from = ReadMember(gui, "m_dragInventory") as Inventory;
            int amount = ReadIntMember(gui, "m_dragAmount", 0);
            Inventory playerInventory = GetPlayerInventory() as Inventory;
            if (item == null || from == null) { _status = T("No item is being dragged.", "Сейчас предмет не перетаскивается."); return false; }
            if (playerInventory == null || from != playerInventory) { _status = T("Only items from your own inventory can go into this trash slot.", "В корзину можно отправлять только предметы из своего инвентаря."); return false; }
            if (amount != item.m_stack || amount < 1) { _status = T("Drag the whole stack into the trash slot.", "Перетащите в корзину весь стак целиком."); return false; }
            if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return false; }
            // The grid position and the audit text are captured before the move, so a later
            // restore and the audit record refer to the stack that was dragged.
            Vector2i trashedGridPos = item.m_gridPos;
            // The audit name prefers the drop prefab name, then the shared item name, and finally
            // the literal "item".
            string itemName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
            string auditDetail = "trash inventory item " + (itemName ?? "item") + " x" + amount;
            // Move the exact object Valheim is dragging. Do not rediscover it from currently equipped,
            // worn, active, or prefab-name matches, which could trash the wrong copy of a duplicate item.
            if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return false; }
            if (!MoveDraggedItemToTrash(gui, from, item, amount, trashedGridPos)) return false;
            RecordLocalAdminAction(auditDetail);
            return true;
        }

    }
}
