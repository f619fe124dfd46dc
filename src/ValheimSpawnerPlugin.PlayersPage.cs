/*
 * Builds the admin players page of the in-game HUD and carries out its requests, along with the
 * server-side timed-ban bookkeeping and the return prompt shown to moved players. The page is
 * redrawn from fields that RequestAdminPlayerPage fills from a paged PlayerRoster response. Clicks
 * on its buttons change the selection or page and rebuild the HUD, or send a world action whose
 * reply triggers RefreshAdminPlayerPages. Each time the page is built, it requests a roster again
 * if the loaded pages no longer match the wanted ones. On the server, GetOnlineAdminPlayers
 * supplies the roster, and TickTimedBans lifts native bans once their expiry, stored in a
 * per-world config entry, has passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays out two columns from the current fields: the left one lists online players with
        /// paging and teleport buttons, and the right one holds moderation actions and the paged
        /// ban list. Each running y offset starts at 0 and grows by the height of each row placed.
        /// Buttons that need a valid target are disabled through CanTargetSelectedPlayer, so
        /// clicking them can't reach a missing or self selection.
        /// </summary>
        private void BuildPlayersAdminPage(Transform left, Transform right)
        {
            float y = 0f;
            HudSection(left, T("ONLINE PLAYERS", "ИГРОКИ В СЕТИ"), ref y);
            Text onlineCountLabel = HudLabel(left, T("Loading…", "Загрузка…"), 15);
            HudPlace(onlineCountLabel, 0f, y, 280f, 30f);
            HudButton(
                left,
                T("Refresh", "Обновить"),
                294f,
                y,
                140f,
                32f,
                RefreshAdminPlayerPages,
                true
            );
            // The callback reads _loadedOnlinePlayerPage and _onlinePlayerTotal each time it runs,
            // not when the page is built, so a negative loaded page (set while a roster is
            // pending) shows the loading text.
            _hudDynamic.Add(() =>
            {
                onlineCountLabel.text = _loadedOnlinePlayerPage < 0
                    ? T("Loading…", "Загрузка…")
                    : T("Online players: ", "Игроков онлайн: ")
                        + _onlinePlayerTotal;
            });
            y += 38f;
            for (int row = 0; row < AdminPlayerPageSize; row++)
            {
                // The handler reads the list again when clicked, because _adminOnlinePlayers may
                // have been replaced or cleared by a later roster reply. The row index is copied
                // so each lambda keeps its own value rather than the loop variable.
                int capturedRow = row;
                AdminOnlinePlayer player = row < _adminOnlinePlayers.Count
                    ? _adminOnlinePlayers[row]
                    : null;
                Button button = HudButton(
                    left,
                    player == null
                        ? "—"
                        : player.Name
                            + (player.Frozen
                                ? T("  ·  FROZEN", "  ·  ЗАМОРОЖЕН")
                                : string.Empty),
                    0f,
                    y + row * 38,
                    434f,
                    34f,
                    () =>
                    {
                        // A row built from an older list may be clicked after the list shrank, so
                        // out-of-range rows do nothing.
                        if (capturedRow >= _adminOnlinePlayers.Count)
                        {
                            return;
                        }
                        _selectedAdminPlayerUid =
                            _adminOnlinePlayers[capturedRow].Uid;
                        _selectedAdminPlayerName =
                            _adminOnlinePlayers[capturedRow].Name;
                        _selectedAdminPlayerFrozen =
                            _adminOnlinePlayers[capturedRow].Frozen;
                        RebuildNativeHud();
                    },
                    true
                );
                // Empty rows show a dash and stay disabled, so the button grid keeps
                // AdminPlayerPageSize rows whatever the page holds.
                button.interactable = player != null;
                HudHighlight(
                    button,
                    player != null
                        && player.Uid == _selectedAdminPlayerUid
                );
            }
            y += AdminPlayerPageSize * 38f + 2f;
            // Ceiling division with a floor of one page: with a page size of 8, a total of 17
            // gives (17 + 7) / 8 = 3 pages, and a total of 0 still gives 1 page so the "1/1" label
            // never reads "1/0".
            int onlineTotalPages = Math.Max(
                1,
                (_onlinePlayerTotal + AdminPlayerPageSize - 1) / AdminPlayerPageSize
            );
            Button previousOnlinePage = HudButton(
                left,
                "◀",
                0f,
                y,
                60f,
                32f,
                () => MoveAdminPlayerPage(-1, false),
                true
            );
            previousOnlinePage.interactable = _onlinePlayerPage > 0;
            Text onlinePageText = HudLabel(
                left,
                (_onlinePlayerPage + 1) + "/" + onlineTotalPages,
                14
            );
            onlinePageText.alignment = TextAnchor.MiddleCenter;
            HudPlace(onlinePageText, 70f, y, 294f, 30f);
            Button nextOnlinePage = HudButton(
                left,
                "▶",
                374f,
                y,
                60f,
                32f,
                () => MoveAdminPlayerPage(1, false),
                true
            );
            nextOnlinePage.interactable = _onlinePlayerPage + 1
                < onlineTotalPages;
            y += 38f;
            HudPlace(
                HudLabel(
                    left,
                    string.IsNullOrWhiteSpace(_selectedAdminPlayerName)
                        ? T(
                            "Select an online player",
                            "Выберите игрока онлайн"
                        )
                        : T("Selected: ", "Выбран: ")
                            + _selectedAdminPlayerName,
                    15,
                    HudGold
                ),
                0f,
                y,
                434f,
                28f
            );
            y += 30f;
            Button teleportToPlayer = HudButton(
                left,
                T("Teleport to player", "Телепорт к игроку"),
                0f,
                y,
                212f,
                36f,
                TeleportToSelectedPlayer,
                true
            );
            // Teleport and bring both send the selected UID. CanTargetSelectedPlayer disables them
            // when nothing is selected or the selection is the local admin.
            teleportToPlayer.interactable = CanTargetSelectedPlayer();
            Button bringPlayer = HudButton(
                left,
                T("Bring player to me", "Телепортировать ко мне"),
                222f,
                y,
                212f,
                36f,
                TeleportSelectedPlayerHere,
                true
            );
            bringPlayer.interactable = CanTargetSelectedPlayer();

            y = 0f;
            HudSection(right, T("MODERATION", "МОДЕРАЦИЯ"), ref y);
            HudPlace(
                HudLabel(
                    right,
                    string.IsNullOrWhiteSpace(_selectedAdminPlayerName)
                        ? T(
                            "Select a player on the left",
                            "Выберите игрока слева"
                        )
                        : _selectedAdminPlayerName,
                    16,
                    HudGold
                ),
                0f,
                y,
                434f,
                30f
            );
            y += 34f;
            Button kick = HudButton(
                right,
                T("Kick", "Кикнуть"),
                0f,
                y,
                104f,
                36f,
                () => ModerateSelectedPlayer(
                    AdminAction.KickPlayer,
                    false
                ),
                true
            );
            // Kick sends only the UID. The ban buttons also send a permanent flag and an hour
            // count, as set out in ModerateSelectedPlayer.
            kick.interactable = CanTargetSelectedPlayer();
            Button permanentBan = HudButton(
                right,
                T("Permanent ban", "Постоянный бан"),
                112f,
                y,
                322f,
                36f,
                () => ModerateSelectedPlayer(
                    AdminAction.BanPlayer,
                    true
                ),
                true
            );
            permanentBan.interactable = CanTargetSelectedPlayer();
            y += 42f;
            HudPlace(
                HudLabel(
                    right,
                    T("Timed ban (hours)", "Временный бан (часы)"),
                    14
                ),
                0f,
                y,
                190f,
                30f
            );
            // The hour value is kept between 1 and MaxTimedBanHours by the input's bounds and
            // stored in _timedBanHours, which ModerateSelectedPlayer reads when the timed Ban
            // button is pressed.
            HudIntegerInput(
                right,
                194f,
                y,
                100f,
                1,
                MaxTimedBanHours,
                () => _timedBanHours,
                value => _timedBanHours = value
            );
            Button timedBan = HudButton(
                right,
                T("Ban", "Забанить"),
                304f,
                y,
                130f,
                34f,
                () => ModerateSelectedPlayer(
                    AdminAction.BanPlayer,
                    false
                ),
                true
            );
            timedBan.interactable = CanTargetSelectedPlayer();
            y += 42f;
            // The frozen state is captured when the page is built. The button's label and the
            // state it requests both follow this snapshot until the next rebuild, and the reply
            // refreshes the roster.
            bool selectedFrozen = _selectedAdminPlayerFrozen;
            Button freeze = HudButton(
                right,
                selectedFrozen
                    ? T(
                        "Unfreeze selected player",
                        "Разморозить игрока"
                    )
                    : T(
                        "Freeze selected player",
                        "Заморозить игрока"
                    ),
                0f,
                y,
                434f,
                32f,
                () =>
                {
                    // The UID is copied when clicked, so the packet targets the player selected at
                    // that moment even if the selection changes before the writer runs.
                    long targetUid = _selectedAdminPlayerUid;
                    bool freezeTarget = !selectedFrozen;
                    RequestWorldAction(
                        AdminAction.FreezePlayer,
                        packet =>
                        {
                            packet.Write(targetUid);
                            packet.Write(freezeTarget);
                        },
                        _ => RefreshAdminPlayerPages()
                    );
                },
                true
            );
            freeze.interactable = CanTargetSelectedPlayer();
            y += 38f;
            HudSection(right, T("BANNED PLAYERS", "ЗАБАНЕННЫЕ ИГРОКИ"), ref y);
            HudPlace(
                HudLabel(
                    right,
                    _loadedBannedPlayerPage < 0
                        ? T("Loading…", "Загрузка…")
                        : T(
                            "Banned entries: ",
                            "Записей в бан-листе: "
                        ) + _bannedPlayerTotal,
                    14
                ),
                0f,
                y,
                434f,
                22f
            );
            y += 24f;
            // The selected ban is looked up only in the current page's entries. If the selected
            // identifier is on another page, the label shows no selection and Unban is disabled.
            AdminBanEntry selectedBan = _adminBannedPlayers.FirstOrDefault(
                entry => entry.Identifier == _selectedBannedIdentifier
            );
            // An ExpiresAt of 0 marks a permanent ban. A positive value is Unix seconds, shown in
            // local time with the current culture's short date and time pattern.
            string selectedBanText = selectedBan == null
                ? T("No ban selected", "Запись не выбрана")
                : selectedBan.Identifier
                    + (selectedBan.ExpiresAt > 0L
                        ? T("  ·  expires ", "  ·  истекает ")
                            + DateTimeOffset
                                .FromUnixTimeSeconds(selectedBan.ExpiresAt)
                                .ToLocalTime()
                                .ToString(
                                    "g",
                                    CultureInfo.CurrentCulture
                                )
                        : T("  ·  permanent", "  ·  постоянно"));
            Text selectedBanLabel = HudLabel(right, selectedBanText, 13);
            selectedBanLabel.resizeTextForBestFit = true;
            HudPlace(selectedBanLabel, 0f, y, 434f, 30f);
            y += 32f;
            int totalBanPages = Math.Max(
                1,
                (_bannedPlayerTotal + AdminPlayerPageSize - 1) / AdminPlayerPageSize
            );
            Button previousBanPage = HudButton(
                right,
                "◀",
                0f,
                y,
                60f,
                26f,
                () => MoveAdminPlayerPage(-1, true),
                true
            );
            previousBanPage.interactable = _bannedPlayerPage > 0;
            Text banPageText = HudLabel(
                right,
                (_bannedPlayerPage + 1) + "/" + totalBanPages,
                14
            );
            banPageText.alignment = TextAnchor.MiddleCenter;
            HudPlace(banPageText, 70f, y, 294f, 24f);
            Button nextBanPage = HudButton(
                right,
                "▶",
                374f,
                y,
                60f,
                26f,
                () => MoveAdminPlayerPage(1, true),
                true
            );
            nextBanPage.interactable = _bannedPlayerPage + 1
                < totalBanPages;
            y += 28f;
            for (int row = 0; row < AdminPlayerPageSize; row++)
            {
                int capturedRow = row;
                // Ban rows use the same pattern as the online rows: fixed row count, disabled dash
                // rows, and a captured index that is checked again against the list when clicked.
                AdminBanEntry entry = capturedRow < _adminBannedPlayers.Count
                    ? _adminBannedPlayers[capturedRow]
                    : null;
                Button button = HudButton(
                    right,
                    entry == null ? "—" : entry.Identifier,
                    0f,
                    y + capturedRow * 26,
                    434f,
                    24f,
                    () =>
                    {
                        if (capturedRow < _adminBannedPlayers.Count)
                        {
                            _selectedBannedIdentifier =
                                _adminBannedPlayers[capturedRow].Identifier;
                            RebuildNativeHud();
                        }
                    },
                    true
                );
                button.interactable = entry != null;
                HudHighlight(
                    button,
                    entry != null
                        && entry.Identifier == _selectedBannedIdentifier
                );
                if (entry != null)
                {
                    Text rowText = button
                        .GetComponentInChildren<Text>();
                    rowText.resizeTextForBestFit = true;
                }
            }
            Button unban = HudButton(
                right,
                T("Unban selected", "Снять выбранный бан"),
                0f,
                y + AdminPlayerPageSize * 26 + 2f,
                434f,
                32f,
                () =>
                {
                    // The identifier is read when clicked. A blank selection sends nothing, which
                    // covers the case where an empty roster reply cleared it.
                    string identifier = _selectedBannedIdentifier;
                    if (string.IsNullOrWhiteSpace(identifier))
                    {
                        return;
                    }
                    RequestWorldAction(
                        AdminAction.UnbanPlayer,
                        packet => packet.Write(identifier),
                        _ => RefreshAdminPlayerPages()
                    );
                },
                true
            );
            unban.interactable = selectedBan != null;
            // A loaded page of -1, set by paging or refresh, never equals a real page, so building
            // the page after either of those asks the server for the missing data.
            if (_loadedOnlinePlayerPage != _onlinePlayerPage
                || _loadedBannedPlayerPage != _bannedPlayerPage)
            {
                RequestAdminPlayerPage();
            }
        }

        /// <summary>
        /// A target must be a nonzero UID and must not be the admin's own ID, so actions can't be
        /// aimed at nobody or at oneself.
        /// </summary>
        private bool CanTargetSelectedPlayer()
        {
            return _selectedAdminPlayerUid != 0L
                && _selectedAdminPlayerUid != CurrentAdminPlayerUid();
        }

        /// <summary>
        /// On a server with a local player, the admin's identity is the player ID, the same value
        /// GetOnlineAdminPlayers lists for the host. Elsewhere it is ZNet.GetUID, matching the peer
        /// UIDs the server reports.
        /// </summary>
        private long CurrentAdminPlayerUid()
        {
            return ZNet.instance != null
                && ZNet.instance.IsServer()
                && Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerID()
                : ZNet.GetUID();
        }

        /// <summary>
        /// Marks both lists as not loaded and empties them, so the rebuilt page shows loading text
        /// and empty rows until the roster reply arrives.
        /// </summary>
        private void RefreshAdminPlayerPages()
        {
            _loadedOnlinePlayerPage = _loadedBannedPlayerPage = -1;
            _adminOnlinePlayers.Clear();
            _adminBannedPlayers.Clear();
            RequestAdminPlayerPage();
            RebuildNativeHud();
        }

        /// <summary>
        /// Moves one list a step within its page range and ignores steps past either end. For
        /// example, with 2 pages on page 1, a delta of +1 clamps back to 1 and returns without a
        /// rebuild. On a real change, the loaded page is reset so the rebuilt page requests the new
        /// one.
        /// </summary>
        private void MoveAdminPlayerPage(int delta, bool banned)
        {
            int total = banned ? _bannedPlayerTotal : _onlinePlayerTotal;
            int pageCount = Math.Max(
                1,
                (total + AdminPlayerPageSize - 1) / AdminPlayerPageSize
            );
            int currentPage = banned
                ? _bannedPlayerPage
                : _onlinePlayerPage;
            int newPage = Mathf.Clamp(
                currentPage + delta,
                0,
                pageCount - 1
            );
            if (newPage == currentPage)
            {
                return;
            }
            if (banned)
            {
                _bannedPlayerPage = newPage;
                _loadedBannedPlayerPage = -1;
                _adminBannedPlayers.Clear();
            }
            else
            {
                _onlinePlayerPage = newPage;
                _loadedOnlinePlayerPage = -1;
                _adminOnlinePlayers.Clear();
            }
            RebuildNativeHud();
        }

        /// <summary>
        /// Sends one PlayerRoster request carrying both wanted page numbers and applies the reply
        /// only if both halves pass validation. The request is skipped while any pending action
        /// other than Poll exists. The page numbers are copied so the packet carries the values at
        /// call time.
        /// </summary>
        private void RequestAdminPlayerPage()
        {
            if (_pendingActions.Values.Any(
                action => action.Kind != AdminAction.Poll
            ))
            {
                return;
            }
            int onlinePage = _onlinePlayerPage;
            int bannedPage = _bannedPlayerPage;
            RequestWorldAction(
                AdminAction.PlayerRoster,
                packet =>
                {
                    packet.Write(onlinePage);
                    packet.Write(bannedPage);
                },
                response =>
                {
                    // The reply begins with the page the server used, the total count and the
                    // entry count. The page the server used replaces the local page number, so a
                    // page past the end is corrected to whatever the server chose.
                    int safeOnlinePage = response.ReadInt();
                    int onlineTotal = response.ReadInt();
                    int onlineCount = response.ReadInt();
                    // The bounds here match the server side: at most 128 online players are ever
                    // listed and no page holds more than AdminPlayerPageSize rows. Rejecting this
                    // half returns before the ban half is read, so nothing from the reply is
                    // applied.
                    if (safeOnlinePage < 0
                        || safeOnlinePage > AuditMaxEntries
                        || onlineTotal < 0
                        || onlineTotal > 128
                        || onlineCount < 0
                        || onlineCount > AdminPlayerPageSize)
                    {
                        Logger.LogWarning(
                            "Rejected invalid Nexus online player page."
                        );
                        return;
                    }
                    List<AdminOnlinePlayer> onlinePlayers =
                        new List<AdminOnlinePlayer>(onlineCount);
                    // Every entry is read even when it is dropped, to keep the reader aligned with
                    // the ban section that follows. Entries with a zero UID, a blank name or one
                    // over 80 characters, or a UID already seen are skipped.
                    for (int index = 0; index < onlineCount; index++)
                    {
                        long uid = response.ReadLong();
                        string name = response.ReadString();
                        bool frozen = response.ReadBool();
                        if (uid != 0L
                            && !string.IsNullOrWhiteSpace(name)
                            && name.Length <= 80
                            && !onlinePlayers.Any(
                                player => player.Uid == uid
                            ))
                        {
                            onlinePlayers.Add(new AdminOnlinePlayer
                            {
                                Uid = uid,
                                Name = name,
                                Frozen = frozen
                            });
                        }
                    }
                    int safeBannedPage = response.ReadInt();
                    int bannedTotal = response.ReadInt();
                    int bannedCount = response.ReadInt();
                    // The ban half is checked the same way, with a ceiling of 512 total entries.
                    // Failing it discards the whole reply, including the online half already
                    // parsed.
                    if (safeBannedPage < 0
                        || safeBannedPage > AuditMaxEntries
                        || bannedTotal < 0
                        || bannedTotal > 512
                        || bannedCount < 0
                        || bannedCount > AdminPlayerPageSize)
                    {
                        Logger.LogWarning(
                            "Rejected invalid Nexus banned player page."
                        );
                        return;
                    }
                    List<AdminBanEntry> bannedPlayers =
                        new List<AdminBanEntry>(bannedCount);
                    // Each ban entry is an identifier and an expiry in Unix seconds. Blank or
                    // over-long identifiers, negative or out-of-range expiries, and repeated
                    // identifiers are dropped after being read.
                    for (int index = 0; index < bannedCount; index++)
                    {
                        string identifier = response.ReadString();
                        long expiresAt = response.ReadLong();
                        if (!string.IsNullOrWhiteSpace(identifier)
                            && identifier.Length <= 256
                            && expiresAt >= 0L
                            && expiresAt <= DateTimeOffset.MaxValue
                                .ToUnixTimeSeconds()
                            && !bannedPlayers.Any(
                                entry => entry.Identifier == identifier
                            ))
                        {
                            bannedPlayers.Add(new AdminBanEntry
                            {
                                Identifier = identifier,
                                ExpiresAt = expiresAt
                            });
                        }
                    }
                    // All fields are assigned only after both halves are valid, so the page never
                    // shows online data from one reply beside ban data from another.
                    _onlinePlayerPage = safeOnlinePage;
                    _onlinePlayerTotal = onlineTotal;
                    _adminOnlinePlayers = onlinePlayers;
                    _loadedOnlinePlayerPage = safeOnlinePage;
                    _bannedPlayerPage = safeBannedPage;
                    _bannedPlayerTotal = bannedTotal;
                    _adminBannedPlayers = bannedPlayers;
                    _loadedBannedPlayerPage = safeBannedPage;
                    AdminOnlinePlayer selectedPlayer = onlinePlayers
                        .FirstOrDefault(
                            player => player.Uid
                                == _selectedAdminPlayerUid
                        );
                    // If the selected player is still on this page, their name and frozen flag are
                    // refreshed. If not, the old UID, name and flag are kept, so the selection
                    // survives paging away from that player.
                    if (selectedPlayer != null)
                    {
                        _selectedAdminPlayerName = selectedPlayer.Name;
                        _selectedAdminPlayerFrozen =
                            selectedPlayer.Frozen;
                    }
                    // The ban selection moves to the first entry when the current one is not on
                    // this page, and is cleared when the page is empty.
                    if (!bannedPlayers.Any(
                        entry => entry.Identifier
                            == _selectedBannedIdentifier
                    ) && bannedPlayers.Count > 0)
                    {
                        _selectedBannedIdentifier =
                            bannedPlayers[0].Identifier;
                    }
                    else if (bannedPlayers.Count == 0)
                    {
                        _selectedBannedIdentifier = string.Empty;
                    }
                    RebuildNativeHud();
                }
            );
        }

        /// <summary>
        /// The server replies with the target's position, and the local player is moved there. Only
        /// when that move succeeds are both return flags set, so a return option appears just after
        /// a real teleport.
        /// </summary>
        private void TeleportToSelectedPlayer()
        {
            if (!CanTargetSelectedPlayer())
            {
                return;
            }
            long targetUid = _selectedAdminPlayerUid;
            RequestWorldAction(
                AdminAction.TeleportToPlayer,
                packet => packet.Write(targetUid),
                response =>
                {
                    Vector3 destination = response.ReadVector3();
                    if (TeleportLocalPlayer(destination))
                    {
                        _returnAvailable = _playerReturnAvailable = true;
                        RebuildNativeHud();
                    }
                }
            );
        }

        /// <summary>
        /// Pulls the selected player to the admin. The roster is refreshed after the reply; the
        /// local player does not move.
        /// </summary>
        private void TeleportSelectedPlayerHere()
        {
            if (!CanTargetSelectedPlayer())
            {
                return;
            }
            long targetUid = _selectedAdminPlayerUid;
            RequestWorldAction(
                AdminAction.TeleportPlayerHere,
                packet => packet.Write(targetUid),
                _ => RefreshAdminPlayerPages()
            );
        }

        /// <summary>
        /// Sends the target UID and, for BanPlayer only, the permanent flag and the hour count. A
        /// permanent ban sends 0 hours, and a timed ban sends _timedBanHours. Other actions, such
        /// as kick, carry the UID alone.
        /// </summary>
        private void ModerateSelectedPlayer(
            AdminAction action,
            bool permanent = false
        )
        {
            if (!CanTargetSelectedPlayer())
            {
                return;
            }
            long targetUid = _selectedAdminPlayerUid;
            int hours = permanent ? 0 : _timedBanHours;
            RequestWorldAction(
                action,
                packet =>
                {
                    packet.Write(targetUid);
                    if (action == AdminAction.BanPlayer)
                    {
                        packet.Write(permanent);
                        packet.Write(hours);
                    }
                },
                _ => RefreshAdminPlayerPages()
            );
        }
        /// <summary>
        /// Shows a panel offering a return to the saved position while HasPlayerReturnPoint holds,
        /// and hides it otherwise. The panel is created once, on the first tick with a return point
        /// and a usable GUI, and is then only toggled.
        /// </summary>
        private void TickPlayerReturnPrompt()
        {
            if (!HasPlayerReturnPoint())
            {
                if (_playerReturnPrompt != null)
                {
                    _playerReturnPrompt.SetActive(false);
                }
                return;
            }
            // In headless mode, or before Jotunn's custom GUI root exists, there is nowhere to
            // attach the panel, so creation waits for a later tick.
            if (GUIManager.IsHeadless()
                || GUIManager.Instance == null
                || GUIManager.CustomGUIBack == null)
            {
                return;
            }
            if (_playerReturnPrompt == null)
            {
                // Anchored at the bottom centre of the screen, 146 units up, 440 by 82 in size.
                _playerReturnPrompt = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIBack.transform,
                    new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f),
                    new Vector2(0f, 146f),
                    440f,
                    82f,
                    false
                );
                _playerReturnPrompt.name = "Nexus_PlayerReturnPrompt";
                CanvasGroup group = _playerReturnPrompt
                    .GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = _playerReturnPrompt
                        .AddComponent<CanvasGroup>();
                }
                group.interactable = true;
                group.blocksRaycasts = true;
                // An overriding Canvas with sorting order 1100, plus a GraphicRaycaster, lets the
                // panel draw above other HUD canvases and receive its own clicks.
                Canvas canvas = _playerReturnPrompt
                    .GetComponent<Canvas>();
                if (canvas == null)
                {
                    canvas = _playerReturnPrompt.AddComponent<Canvas>();
                }
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1100;
                if (_playerReturnPrompt
                    .GetComponent<GraphicRaycaster>() == null)
                {
                    _playerReturnPrompt.AddComponent<GraphicRaycaster>();
                }
                // This runs before the label and buttons are added, so only the panel's existing
                // background images stop catching raycasts, while the buttons created below still
                // receive clicks.
                Image[] backgroundImages = _playerReturnPrompt
                    .GetComponentsInChildren<Image>(true);
                for (int index = 0;
                     index < backgroundImages.Length;
                     index++)
                {
                    backgroundImages[index].raycastTarget = false;
                }
                HudPlace(
                    HudLabel(
                        _playerReturnPrompt.transform,
                        T(
                            "An admin saved your previous position",
                            "Администратор сохранил вашу прежнюю точку"
                        ),
                        15,
                        HudGold
                    ),
                    12f,
                    8f,
                    378f,
                    28f
                );
                HudButton(
                    _playerReturnPrompt.transform,
                    "×",
                    398f,
                    5f,
                    30f,
                    28f,
                    DismissPlayerReturnPrompt,
                    false
                );
                HudButton(
                    _playerReturnPrompt.transform,
                    T(
                        "Return to previous position",
                        "Вернуться на прежнее место"
                    ),
                    12f,
                    40f,
                    416f,
                    34f,
                    RequestPlayerReturn,
                    false
                );
            }
            _playerReturnPrompt.SetActive(true);
        }
        /// <summary>
        /// Clearing the reference after destroying the panel lets TickPlayerReturnPrompt build a
        /// new one if a return point appears again.
        /// </summary>
        private void DestroyPlayerReturnPrompt()
        {
            if (_playerReturnPrompt == null)
            {
                return;
            }
            Object.Destroy(_playerReturnPrompt);
            _playerReturnPrompt = null;
        }
        /// <summary>
        /// Server-side source of the roster. It returns an empty list on a client and otherwise
        /// lists ready peers with a connected socket, each with its UID, name and frozen flag.
        /// </summary>
        private List<AdminOnlinePlayer> GetOnlineAdminPlayers()
        {
            List<AdminOnlinePlayer> result =
                new List<AdminOnlinePlayer>();
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return result;
            }
            IEnumerable<ZNetPeer> peers = ZNet.instance.GetPeers()
                .Where(
                    peer => peer != null
                        && peer.IsReady()
                        && peer.m_socket != null
                        && peer.m_socket.IsConnected()
                );
            // The first 128 by name are taken here, and the list is sorted and trimmed again after
            // the host is added. The 128 cap matches the total that RequestAdminPlayerPage
            // accepts.
            foreach (ZNetPeer peer in peers
                .OrderBy(
                    peer => peer.m_playerName,
                    StringComparer.OrdinalIgnoreCase
                )
                .Take(128))
            {
                result.Add(new AdminOnlinePlayer
                {
                    Uid = peer.m_uid,
                    Name = CleanAuditPart(peer.m_playerName, 80),
                    Frozen = _serverFrozenPlayers.Contains(peer.m_uid)
                });
            }
            // A listening host is not among its own peers, so it is added under its player ID,
            // which is the ID that CurrentAdminPlayerUid returns on a server.
            Player local = Player.m_localPlayer;
            if (ZNet.instance.IsServer() && local != null)
            {
                long localUid = local.GetPlayerID();
                if (result.All(player => player.Uid != localUid))
                {
                    result.Add(new AdminOnlinePlayer
                    {
                        Uid = localUid,
                        Name = CleanAuditPart(local.GetPlayerName(), 80),
                        Frozen = _serverFrozenPlayers.Contains(localUid)
                    });
                }
            }
            return result
                .OrderBy(
                    player => player.Name,
                    StringComparer.OrdinalIgnoreCase
                )
                .Take(128)
                .ToList();
        }
        /// <summary>
        /// Binds the timed-ban config entry for the current world and loads it, doing nothing on
        /// clients. A section named from the world UID as 16 hex digits keeps each world's bans
        /// apart. Binding happens again only when the world changes.
        /// </summary>
        private void EnsureServerModerationState()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string scope = "ServerModeration."
                + ZNet.instance.GetWorldUID().ToString("X16");
            if (_moderationScope == scope
                && _savedTimedBanEntries != null)
            {
                return;
            }
            _moderationScope = scope;
            _savedTimedBanEntries = Config.Bind(
                scope,
                "TimedBans",
                "v1",
                "Nexus timed ban expiry records for this world; native Valheim bans remain the authority."
            );
            LoadTimedBans(_savedTimedBanEntries.Value);
        }
        /// <summary>
        /// Rebuilds _timedBans from the saved string. The first ';' segment is the prefix
        /// SaveTimedBans writes and is skipped, and at most 512 entries are read after it.
        /// </summary>
        private void LoadTimedBans(string serialized)
        {
            _timedBans.Clear();
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return;
            }
            foreach (string entry in serialized.Split(';').Skip(1).Take(512))
            {
                // Each entry needs exactly a Base64 identifier and a positive expiry in Unix
                // seconds. NumberStyles.None rejects signs and whitespace, and a bad entry is
                // skipped rather than ending the load. A later duplicate identifier overwrites an
                // earlier one.
                string[] parts = entry.Split(',');
                if (parts.Length != 2
                    || !TryDecodeBanIdentifier(parts[0], out string identifier)
                    || !long.TryParse(
                        parts[1],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out long expiresAt
                    )
                    || expiresAt <= 0L
                    || expiresAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                {
                    continue;
                }
                _timedBans[identifier] = expiresAt;
            }
        }
        /// <summary>
        /// Writes every timed ban back as the prefix followed by identifier,expiry pairs. An empty
        /// table saves just "v1;", whose one empty segment LoadTimedBans skips.
        /// </summary>
        private void SaveTimedBans()
        {
            if (_savedTimedBanEntries == null)
            {
                return;
            }
            _savedTimedBanEntries.Value = "v1;" + string.Join(
                ";",
                _timedBans
                    .OrderBy(
                        pair => pair.Key,
                        StringComparer.Ordinal
                    )
                    .Select(
                        pair => Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(pair.Key)
                        ) + "," + pair.Value.ToString(
                            CultureInfo.InvariantCulture
                        )
                    )
            );
            TrySavePreferences();
        }
        /// <summary>
        /// Returns false for empty input, over 512 encoded characters, text that is not valid
        /// Base64, or a decoded identifier that is blank or longer than 256. On failure the out
        /// value is always the empty string.
        /// </summary>
        private static bool TryDecodeBanIdentifier(
            string encoded,
            out string identifier
        )
        {
            identifier = string.Empty;
            if (string.IsNullOrEmpty(encoded) || encoded.Length > 512)
            {
                return false;
            }
            try
            {
                identifier = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(encoded)
                );
                return !string.IsNullOrWhiteSpace(identifier)
                    && identifier.Length <= 256;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Runs at most every 5 seconds of unscaled time, and only on a server. It lifts native
        /// bans whose saved expiry has passed and drops those records.
        /// </summary>
        private void TickTimedBans()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || Time.unscaledTime < _nextTimedBanCheck)
            {
                return;
            }
            _nextTimedBanCheck = Time.unscaledTime + 5f;
            EnsureServerModerationState();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Expired keys are copied to an array first, because removing entries from _timedBans
            // while enumerating it would throw.
            string[] expired = _timedBans
                .Where(pair => pair.Value <= now)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (string identifier in expired)
            {
                try
                {
                    // The native unban runs only if the identifier is still on the native list.
                    // The record is dropped either way, so a ban lifted by other means does not
                    // stay tracked. If the call throws, the record stays and is retried at the
                    // next check.
                    if (ZNet.instance.Banned != null
                        && ZNet.instance.Banned.Contains(identifier))
                    {
                        ZNet.instance.Unban(identifier);
                    }
                    _timedBans.Remove(identifier);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(
                        "Could not expire timed Nexus ban: "
                            + exception.Message
                    );
                }
            }
            // The config is rewritten only when an expiry was found in this check.
            if (expired.Length > 0)
            {
                SaveTimedBans();
            }
        }
    }
}
