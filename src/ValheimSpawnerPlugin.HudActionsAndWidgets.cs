/*
 * Runs part of the admin HUD. It fetches paged world locations and audit records from the server
 * through RequestWorldAction, checks each reply, and only then replaces local state and rebuilds
 * the HUD. Teleport and return move the local player to the position the server sends back, and
 * they set or clear the return flags. Kit edits change _advanced.Kits first, call
 * SaveNexusAdvanced, and undo the change if saving fails. The remaining helpers build widgets
 * through Jotunn's GUIManager, place them with HudPlace, and add refresh callbacks to _hudDynamic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        private void RequestLocationPage()
        {
            // Nothing is sent while any non-Poll action is still pending, so page requests do not
            // pile up behind another admin action. Pending Poll actions do not block the request.
            if (_pendingActions.Values.Any(p => p.Kind != AdminAction.Poll)) return;
            // Copied into a local so the writer lambda sends the page number as it was when the
            // request was made.
            var page = _locationPage;
            RequestWorldAction(AdminAction.Locations, w => w.Write(page), response =>
            {
                var receivedPage = response.ReadInt();
                var receivedTotal = response.ReadInt();
                var count = response.ReadInt();
                // A bad header drops the whole page, and the earlier list stays in place. Count
                // may not exceed LocationPageSize, and the page number must be between 0 and 1000.
                if (receivedPage < 0 || receivedPage > 1000 || receivedTotal < 0 || count < 0 || count > LocationPageSize)
                {
                    Logger.LogWarning("Rejected invalid Nexus location page header.");
                    return;
                }
                var values = new List<NexusWorldLocation>(count);
                for (var i = 0; i < count; ++i)
                {
                    var key = response.ReadString();
                    var name = response.ReadString();
                    var prefab = response.ReadString();
                    var position = response.ReadVector3();
                    var custom = response.ReadBool();
                    var nameOverride = response.ReadString();
                    // A custom key is "custom:" followed by a GUID in "N" format, which is 32 hex
                    // digits with no hyphens. Substring(7) removes the seven-character prefix
                    // before parsing.
                    var validCustom = custom && key != null && key.StartsWith("custom:", StringComparison.Ordinal) && Guid.TryParseExact(key.Substring(7), "N", out _);
                    // A public key is "world:" plus at most 128 more characters, so it is 134
                    // characters at most.
                    var validPublic = !custom && key != null && key.StartsWith("world:", StringComparison.Ordinal) && key.Length <= "world:".Length + 128;
                    // A failing entry is skipped and the rest of the page is kept. An empty
                    // override is allowed, but a non-empty one must pass
                    // AdminRules.LocationNameInput. The position must pass
                    // AdminRules.WorldPosition with a bound of 10500.
                    if (!(validCustom || validPublic) || string.IsNullOrWhiteSpace(prefab) || prefab.Length > 128 || name == null || name.Length > 256 || nameOverride == null || nameOverride.Length > MaxLocationNameLength || nameOverride.Length > 0 && !AdminRules.LocationNameInput(nameOverride, false) || !AdminRules.WorldPosition(position.x, position.y, position.z, 10500f))
                    {
                        Logger.LogWarning("Skipped an invalid Nexus location entry on page " + receivedPage + ".");
                        continue;
                    }
                    // The stored name is whatever AdminRules.LocationName builds from the received
                    // name and the prefab.
                    name = AdminRules.LocationName(name, prefab);
                    values.Add(new NexusWorldLocation { Key = key, Name = name, NameOverride = nameOverride, Prefab = prefab, Position = position, IsCustom = custom });
                }
                // State is replaced only after every entry has been read. The server's page number
                // is used, not the one that was requested.
                _locationPage = receivedPage;
                _locationTotal = receivedTotal;
                _adminLocations = values;
                // Keeps the selection inside the new list. An empty page gives 0.
                _locationSelection = Mathf.Clamp(_locationSelection, 0, Math.Max(0, values.Count - 1));
                // Fills the rename box. A custom location shows its Name, and a public one shows
                // its NameOverride, or an empty string if there is none.
                _locationRenameInput = values.Count == 0 ? string.Empty : values[_locationSelection].IsCustom ? values[_locationSelection].Name : values[_locationSelection].NameOverride ?? string.Empty;
                _loadedLocationPage = receivedPage;
                Logger.LogInfo("Nexus locations received: page=" + receivedPage + ", valid=" + values.Count + ", total=" + receivedTotal + ".");
                RebuildNativeHud();
            });
        }

        /// <summary>
        /// Sends the key and the stored position. The player moves to the position the server
        /// returns, not to the local copy.
        /// </summary>
        private void TeleportToSelectedLocation(NexusWorldLocation location)
        {
            if (location == null) return;
            RequestWorldAction(AdminAction.Teleport, w => { w.Write(location.Key); w.Write(location.Position); }, response =>
            {
                var target = response.ReadVector3();
                if (TeleportLocalPlayer(target))
                {
                    // Return becomes available only after the local teleport succeeds.
                    _returnAvailable = _playerReturnAvailable = true;
                    RebuildNativeHud();
                }
            });
        }

        private void ReturnFromLocation()
        {
            // The server returns the return target. The flags are cleared and the return prompt is
            // removed only if the local teleport succeeds.
            if (!_returnAvailable) return;
            RequestWorldAction(AdminAction.Return, null, response =>
            {
                var target = response.ReadVector3();
                if (TeleportLocalPlayer(target))
                {
                    _returnAvailable = _playerReturnAvailable = false;
                    DestroyPlayerReturnPrompt();
                    RebuildNativeHud();
                }
            });
        }

        private void BuildAuditAdminPage(Transform body)
        {
            // y moves down the page as each section is placed. Every widget below is positioned
            // relative to it.
            var y = 0f;
            HudSection(body, T("SHARED SERVER ADMIN LOG", "ОБЩИЙ ЖУРНАЛ АДМИНИСТРАТОРОВ"), ref y);
            var countLabel = HudLabel(body, T("Loading…", "Загрузка…"), 15);
            HudPlace(countLabel, 0, y, 740, 30);
            // Setting _loadedAuditPage to -1 makes RequestAuditPage fetch again even when the page
            // number has not changed.
            HudButton(body, T("Refresh", "Обновить"), 892, y, 142, 32, () => { _loadedAuditPage = -1; RequestAuditPage(); });
            // Registered in _hudDynamic so the entry count updates without rebuilding the page.
            _hudDynamic.Add(() => countLabel.text = T("Entries: ", "Записей: ") + _auditTotal);
            y += 38;
            // AuditPageSize rows are always drawn. Rows with no record show a dash and cannot be
            // clicked.
            for (int i = 0; i < AuditPageSize; ++i)
            {
                // A C# for-loop variable is shared by all iterations. Without this copy, every
                // click handler would see the value after the loop ends.
                var row = i;
                var text = row < _adminAuditPage.Count ? _adminAuditPage[row] : "—";
                var button = HudButton(body, text, 0, y + row * 42, 1034, 38, () =>
                {
                    if (row < _adminAuditPage.Count) { _auditSelection = row; RebuildNativeHud(); }
                });
                button.interactable = row < _adminAuditPage.Count;
                HudHighlight(button, row == _auditSelection && row < _adminAuditPage.Count);
                button.GetComponentInChildren<Text>().fontSize = 12;
            }
            // Ceiling division with at least one page. With a page size of 10, 25 entries give (25
            // + 9) / 10 = 3 pages, and 0 entries give 1 page.
            var pages = Math.Max(1, (_auditTotal + AuditPageSize - 1) / AuditPageSize);
            HudPlace(HudLabel(body, (_auditPage + 1) + " / " + pages, 16), 375, y + 336 + 2, 280, 30);
            HudButton(body, "◀", 0, y + 336, 64, 34, () => MoveAuditPage(-1)).interactable = _auditPage > 0;
            HudButton(body, "▶", 970, y + 336, 64, 34, () => MoveAuditPage(1)).interactable = _auditPage + 1 < pages;
            var detail = HudLabel(body, _auditSelection >= 0 && _auditSelection < _adminAuditPage.Count ? _adminAuditPage[_auditSelection] : T("Select a record to view it.", "Выберите запись для просмотра."), 14);
            detail.alignment = TextAnchor.MiddleLeft;
            detail.horizontalOverflow = HorizontalWrapMode.Wrap;
            HudPlace(detail, 0, y + 336 + 40, 1034, 42);
            // Building the page starts a fetch whenever the displayed page is not the loaded one.
            // The reply sets _loadedAuditPage, so the rebuild it triggers does not fetch again.
            if (_loadedAuditPage != _auditPage) RequestAuditPage();
        }

        private void MoveAuditPage(int delta)
        {
            var pages = Math.Max(1, (_auditTotal + AuditPageSize - 1) / AuditPageSize);
            var next = Mathf.Clamp(_auditPage + delta, 0, pages - 1);
            if (next == _auditPage) return;
            // Clears the old rows and marks the page as not loaded. The rebuild then shows empty
            // rows and calls RequestAuditPage from BuildAuditAdminPage.
            _auditPage = next; _loadedAuditPage = -1; _auditSelection = 0; _adminAuditPage.Clear(); RebuildNativeHud();
        }

        private void RequestAuditPage()
        {
            // Uses the same rule as location paging: any pending non-Poll action blocks the
            // request.
            if (_pendingActions.Values.Any(p => p.Kind != AdminAction.Poll)) return;
            var page = _auditPage;
            RequestWorldAction(AdminAction.Audit, w => w.Write(page), response =>
            {
                var received = response.ReadInt(); var total = response.ReadInt(); var count = response.ReadInt();
                if (received < 0 || total < 0 || count < 0 || count > AuditPageSize) return;
                var rows = new List<string>(count);
                // Unlike location entries, one null row or one row over 700 characters throws away
                // the whole reply and keeps the current page.
                for (int i = 0; i < count; ++i) { var row = response.ReadString(); if (row == null || row.Length > 700) return; rows.Add(row); }
                _auditPage = received; _auditTotal = total; _adminAuditPage = rows; _auditSelection = Mathf.Clamp(_auditSelection, 0, Math.Max(0, rows.Count - 1)); _loadedAuditPage = received;
                RebuildNativeHud();
            });
        }

        private void CreateNativeKit()
        {
            var name = NexusAdvancedData.CleanName(_newKitName, NexusKitWorkshop.MaxNameLength);
            // CleanName may shorten or empty the input. An empty result is refused before anything
            // changes.
            if (name.Length == 0) { _status = T("Enter a kit name.", "Введите название набора."); return; }
            // No more than 25 kits are allowed.
            if (_advancedSaveBlocked || _advanced.Kits.Count >= 25) { _status = T("Kit limit reached or saving is blocked.", "Достигнут лимит наборов или сохранение заблокировано."); return; }
            // UniqueName checks against the existing kits, so a repeated name comes back changed.
            var kit = new NexusKit { Name = NexusKitWorkshop.UniqueName(name, _advanced.Kits) };
            _advanced.Kits.Add(kit);
            // The kit is added, then saved. If saving fails the addition is undone, so memory
            // matches what was stored.
            if (!SaveNexusAdvanced()) { _advanced.Kits.Remove(kit); return; }
            // The new kit is the last item in the list, so it becomes the selection.
            _activeKitIndex = _advanced.Kits.Count - 1; _newKitName = string.Empty; _kitRenameInput = kit.Name; _status = T("Kit created.", "Набор создан."); RebuildNativeHud();
        }

        private void DeleteNativeKit()
        {
            if (_advanced.Kits.Count == 0 || _advancedSaveBlocked) return;
            // Clamped because _activeKitIndex may point past the end after earlier changes.
            var index = Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1);
            var removed = _advanced.Kits[index];
            _advanced.Kits.RemoveAt(index);
            // If saving fails, the removed kit goes back at the same index.
            if (!SaveNexusAdvanced()) _advanced.Kits.Insert(index, removed);
            // After removing the last kit this clamp gives -1. Other methods clamp again before
            // they index the list.
            _activeKitIndex = Mathf.Clamp(index, 0, _advanced.Kits.Count - 1); RebuildNativeHud();
        }

        private void RenameNativeKit()
        {
            if (_advanced.Kits.Count == 0 || _advancedSaveBlocked) return;
            var name = NexusAdvancedData.CleanName(_kitRenameInput, NexusKitWorkshop.MaxNameLength);
            if (name.Length == 0) { _status = T("Enter a valid kit name.", "Введите корректное имя набора."); return; }
            var kit = _advanced.Kits[Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1)];
            var old = kit.Name; kit.Name = name;
            // The name is restored if saving fails. Unlike creation, no uniqueness check is made
            // here.
            if (!SaveNexusAdvanced()) { kit.Name = old; return; }
            _status = T("Kit renamed.", "Набор переименован."); RebuildNativeHud();
        }

        private void RemoveNativeKitPart(NexusKit kit, int index)
        {
            if (_advancedSaveBlocked || kit == null || index < 0 || index >= kit.Items.Count) return;
            var old = kit.Items[index]; kit.Items.RemoveAt(index);
            // The edit selection is cleared only when saving works. The HUD is rebuilt either way
            // so it shows the actual list.
            if (!SaveNexusAdvanced()) kit.Items.Insert(index, old); else { _editingKitPart = -1; }
            RebuildNativeHud();
        }

        private void SaveNativeKitPart()
        {
            if (_advancedSaveBlocked || _editingKitPart < 0 || _advanced.Kits.Count == 0) return;
            var kit = _advanced.Kits[Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1)];
            // If the part being edited no longer exists, editing stops without a message.
            if (_editingKitPart >= kit.Items.Count) { _editingKitPart = -1; return; }
            // NumberStyles.None accepts plain digits only, so " 5", "+5" and "5.0" are rejected.
            // Quality must also be at or below ExtendedNonWeaponQualityCap here.
            if (!int.TryParse(_kitPartCountInput, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ||
                count < 1 || count > NexusKitWorkshop.MaxCount ||
                !int.TryParse(_kitPartQualityInput, NumberStyles.None, CultureInfo.InvariantCulture, out var quality) ||
                quality < 1 || quality > ExtendedNonWeaponQualityCap) { _status = T("Enter a valid count and quality.", "Введите допустимые количество и качество."); return; }
            var part = kit.Items[_editingKitPart];
            int oldCount = part.Count, oldQuality = part.Quality;
            var referenced = FindItemById(part.PrefabId);
            // An item missing from the catalogue is treated as having a max quality of 1.
            var maxQuality = Math.Max(1, referenced?.MaxQuality ?? 1);
            if (quality > maxQuality) { _status = T("Quality exceeds the item limit.", "Качество превышает максимум предмета."); return; }
            // All four fields are saved first, so each check below that fails can restore the part
            // exactly.
            var oldName = part.CustomName; var oldDescription = part.CustomDescription;
            part.Count = count; part.Quality = quality; part.CustomName = NexusAdvancedData.CleanName(_kitPartNameInput, NexusKitWorkshop.MaxNameLength); part.CustomDescription = NexusAdvancedData.CleanDescription(_kitPartDescriptionInput, NexusKitWorkshop.MaxDescriptionLength);
            var entry = FindItemById(part.PrefabId);
            // A custom name or description is only allowed on items whose MaxStack is 1. An item
            // missing from the catalogue passes this check.
            if (entry != null && entry.MaxStack > 1 && (part.CustomName.Length > 0 || part.CustomDescription.Length > 0)) { part.Count = oldCount; part.Quality = oldQuality; part.CustomName = oldName; part.CustomDescription = oldDescription; _status = T("Custom names and descriptions require max stack 1.", "Свои имя и описание доступны для предметов со стаком 1."); return; }
            // The whole kit is checked after the change, so limits across all parts are enforced
            // as well as the limits of this part.
            if (!NexusKitWorkshop.Validate(kit, out var workshopError)) { part.Count = oldCount; part.Quality = oldQuality; part.CustomName = oldName; part.CustomDescription = oldDescription; _status = workshopError; return; }
            if (!SaveNexusAdvanced()) { part.Count = oldCount; part.Quality = oldQuality; part.CustomName = oldName; part.CustomDescription = oldDescription; return; }
            _editingKitPart = -1; _status = T("Kit item updated.", "Предмет набора обновлён."); RebuildNativeHud();
        }

        private void CaptureCurrentInventoryToKit()
        {
            // Stops when AuthorizeLocal refuses. The method passes itself to AuthorizeLocal as the
            // action argument.
            if (!AuthorizeLocal(CaptureCurrentInventoryToKit, "save current inventory to kit")) return;
            if (_advancedSaveBlocked || _advanced.Kits.Count == 0) { _status = T("Create or select a kit before capturing inventory.", "Сначала создайте или выберите набор."); return; }
            var inventory = GetPlayerInventory();
            if (inventory == null) { _status = T("Inventory is unavailable.", "Инвентарь недоступен."); return; }
            var captured = new List<NexusKitPart>();
            // Copied into a list so equipped items can be added to it below.
            var items = GetInventoryItems(inventory).Cast<object>().ToList();
            // Equipped slots are read by member name from the local player. An item is added only
            // if the same object is not already in the list.
            foreach (var fieldName in new[] { "m_rightItem", "m_leftItem", "m_ammoItem", "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" })
            {
                var equipped = ReadMember(Player.m_localPlayer, fieldName);
                if (equipped != null && !items.Any(i => i == equipped)) items.Add(equipped);
            }
            foreach (var item in items)
            {
                var stack = ReadIntMember(item, "m_stack", 1);
                if (stack <= 0) continue;
                var prefab = ReadMember(item, "m_dropPrefab") as GameObject;
                // Every failure below returns before the kit is touched. The parts collected so
                // far are thrown away.
                if (prefab == null) { _status = T("An item has no prefab; current kit was not changed.", "У предмета нет префаба; набор не изменён."); return; }
                var entry = FindItemById(prefab.name);
                if (entry == null) { _status = T("Refresh catalogues before capturing: ", "Обновите каталоги перед сохранением: ") + prefab.name; return; }
                var quality = ReadIntMember(item, "m_quality", 1);
                if (quality < 1 || quality > entry.MaxQuality) { _status = T("Unsupported item quality; current kit was not changed: ", "Качество не поддерживается; набор не изменён: ") + prefab.name; return; }
                var partName = ReadEffectiveItemNameForKit(item); var partDescription = ReadEffectiveItemDescriptionForKit(item);
                // Splits each stack into parts of at most MaxCount, first filling any matching
                // part that still has room. If MaxCount were 50, a stack of 120 with a matching
                // part at 30 would add 20 to it, then make two new parts of 50.
                while (stack > 0)
                {
                    // Parts match only when prefab, quality, custom name and custom description
                    // are all the same.
                    var part = captured.FirstOrDefault(p => p.Count < NexusKitWorkshop.MaxCount && p.PrefabId == entry.PrefabName && p.Quality == quality && p.CustomName == partName && p.CustomDescription == partDescription);
                    if (part == null) { part = new NexusKitPart { PrefabId = entry.PrefabName, Count = 0, Quality = quality, CustomName = partName, CustomDescription = partDescription }; captured.Add(part); }
                    var moved = Math.Min(NexusKitWorkshop.MaxCount - part.Count, stack); part.Count += moved; stack -= moved;
                    if (captured.Count > NexusKitWorkshop.MaxParts) { _status = T("Inventory has over 100 distinct item rows; current kit was not changed.", "В инвентаре больше 100 строк; набор не изменён."); return; }
                }
            }
            var kit = _advanced.Kits[Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1)];
            // Replaces the whole Items list. Restoring the old list undoes the change if saving
            // fails.
            var old = kit.Items; kit.Items = captured;
            if (!SaveNexusAdvanced()) { kit.Items = old; return; }
            // The status shows the total number of items captured, summed over all parts.
            _editingKitPart = -1; _status = T("Captured ", "Сохранено предметов: ") + captured.Sum(p => p.Count); RebuildNativeHud();
        }
        private void HudDragSurface(Transform parent, float x, float y, float width, float height)
        {
            // UI objects use layer 5, Unity's UI layer. The image is almost transparent but is
            // still a raycast target, so it receives drag events.
            var obj = new GameObject("Nexus_DragSurface", typeof(RectTransform), typeof(Image), typeof(NexusHudDragHandler)) { layer = 5 };
            obj.transform.SetParent(parent, false); var image = obj.GetComponent<Image>(); image.color = new Color(0, 0, 0, 0.005f); image.raycastTarget = true;
            HudPlace((RectTransform)obj.transform, x, y, width, height);
            // The handler moves _nativeRect. This callback writes the final position to the X and
            // Y configs, if both exist, and saves preferences.
            obj.GetComponent<NexusHudDragHandler>().Initialize(_nativeRect, p => { if (_hudPositionXConfig == null || _hudPositionYConfig == null) return; _hudPositionXConfig.Value = p.x; _hudPositionYConfig.Value = p.y; TrySavePreferences(); });
        }

        /// <summary>
        /// An empty positioned container that other widgets are placed inside.
        /// </summary>
        private Transform HudPanel(Transform parent, float x, float y, float width, float height)
        { var obj = new GameObject("Nexus_Panel", typeof(RectTransform)) { layer = 5 }; obj.transform.SetParent(parent, false); HudPlace((RectTransform)obj.transform, x, y, width, height); return obj.transform; }

        /// <summary>
        /// Toggles are 434 wide and each one moves y down by 42. Every change saves the admin
        /// preferences.
        /// </summary>
        private void AdminToggle(Transform parent, string title, ref float y, Func<bool> read, Action<bool> set, bool available = true)
        { var button = HudToggle(parent, title, 0, y, 434, read, value => { set(value); SaveAdminPreferences(); }); if (!available) button.interactable = false; y += 42; }

        /// <summary>
        /// The caption and highlight are set now and again by each _hudDynamic refresh, so they
        /// follow read() even when the value changes elsewhere.
        /// </summary>
        private Button HudToggle(Transform parent, string title, float x, float y, float width, Func<bool> read, Action<bool> set)
        { var button = HudButton(parent, "", x, y, width, 34, () => set(!read())); _hudDynamic.Add(() => { HudCaption(button, (read() ? "[+]  " : "[ ]  ") + title); HudHighlight(button, read()); }); HudCaption(button, (read() ? "[+]  " : "[ ]  ") + title); return button; }

        /// <summary>
        /// Gold section heading. y moves down by 36.
        /// </summary>
        private void HudSection(Transform parent, string title, ref float y)
        { HudPlace(HudLabel(parent, title, 19, HudGold), 0, y, 434, 28); y += 36; }

        /// <summary>
        /// y moves down by the given height plus an 8-unit gap.
        /// </summary>
        private void HudParagraph(Transform parent, string value, ref float y, float height)
        { HudPlace(HudLabel(parent, value, 16), 0, y, 434, height); y += height + 8; }

        private Text HudLabel(Transform parent, string value, int size, Color? color = null)
        {
            var obj = GUIManager.Instance.CreateText(value, parent, HudTopLeft, HudTopLeft, Vector2.zero, GUIManager.Instance.AveriaSerif, size, color ?? GUIManager.Instance.ValheimBeige, false, Color.black, 200f, 30f, false);
            // Rich text is off so received strings show exactly as written. Raycasts are off so
            // labels do not block clicks on widgets underneath.
            obj.name = "Nexus_Label"; var text = obj.GetComponent<Text>(); text.supportRichText = false; text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate; text.alignment = TextAnchor.UpperLeft; return text;
        }

        private Button HudButton(Transform parent, string title, float x, float y, float width, float height, Action click, bool requireAdmin = true)
        {
            // onClick is replaced with a new event, which removes any listeners the factory added.
            // Only the handler added below runs.
            var obj = GUIManager.Instance.CreateButton(title, parent, HudTopLeft, HudTopLeft, Vector2.zero, width, height); obj.name = "Nexus_Button"; var button = obj.GetComponent<Button>(); button.onClick = new Button.ButtonClickedEvent();
            foreach (var behaviour in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var typeName = behaviour.GetType().Name;
                // Built-in sound components are turned off by type name. PlayNativeButtonSound
                // plays instead, and only for a click that passes the admin check.
                if (typeName == "ButtonSfx" || typeName == "ButtonSound" || typeName == "UIButtonSfx") behaviour.enabled = false;
            }
            var label = button.GetComponentInChildren<Text>(); label.fontSize = 16; label.supportRichText = false; label.raycastTarget = false; if (button.targetGraphic != null) button.targetGraphic.raycastTarget = true;
            // Admin access is checked at click time, not when the button is built. Exceptions from
            // click are logged and shown in _status, not passed up to Unity.
            button.onClick.AddListener(() => { if (requireAdmin && !HasAdminAccess) return; PlayNativeButtonSound(); try { click(); } catch (Exception ex) { Logger.LogError("Nexus action failed: " + ex); _status = T("Action failed; see log.", "Ошибка действия; см. журнал."); } });
            HudPlace(button, x, y, width, height);
            return button;
        }

        private InputField HudInput(Transform parent, string value, float x, float y, float width, float height, int limit, Action<string> change, string hint = "", bool multiline = false)
        {
            var obj = GUIManager.Instance.CreateInputField(parent, HudTopLeft, HudTopLeft, Vector2.zero, InputField.ContentType.Standard, hint, 17, width, height); obj.name = "Nexus_Input"; var input = obj.GetComponent<InputField>(); input.characterLimit = limit; input.lineType = multiline ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine; input.textComponent.supportRichText = false; input.textComponent.alignment = multiline ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft; input.SetTextWithoutNotify(value);
            // Typing goes to change only while the user has admin access.
            input.onValueChanged.AddListener(v => { if (HasAdminAccess) change(v); });
            HudPlace(input, x, y, width, height);
            return input;
        }

        private void HudIntegerInput(Transform parent, float x, float y, float width, int minimum, int maximum, Func<int> read, Action<int> set)
        {
            // The character limit is 4 when maximum is over 999, otherwise 3. Values typed in
            // range are applied right away.
            var field = HudInput(parent, read().ToString(), x, y, width, 34, maximum > 999 ? 4 : 3, value => { if (int.TryParse(value, out var parsed) && parsed >= minimum && parsed <= maximum) set(parsed); });
            // When editing ends, an out-of-range value shows the allowed range. The field is then
            // always reset to read(), which drops text that was not applied.
            field.onEndEdit.AddListener(value => { if (HasAdminAccess && int.TryParse(value, out var parsed) && parsed >= minimum && parsed <= maximum) set(parsed); else _status = T("Enter a value in ", "Введите значение в диапазоне ") + minimum + "–" + maximum; field.SetTextWithoutNotify(read().ToString()); });
        }

        private void HudDropdown(Transform parent, string[] options, int selected, float x, float y, float width, Action<int> change)
        {
            // With no options the index stays at 0 and the caption shows a dash.
            var index = options.Length == 0 ? 0 : Mathf.Clamp(selected, 0, options.Length - 1);
            var caption = HudLabel(parent, options.Length == 0 ? "—" : options[index], 16); caption.alignment = TextAnchor.MiddleCenter; HudPlace(caption, x + 42, y, width - 84, 34);
            // Both arrows share the captured index. The index wraps around: with 3 options at
            // index 0, ◀ gives (0 - 1 + 3) % 3 = 2. The arrows are disabled when there are fewer
            // than two options.
            HudButton(parent, "◀", x, y, 34, 34, () => { index = (index - 1 + options.Length) % options.Length; caption.text = options[index]; change(index); }).interactable = options.Length > 1;
            HudButton(parent, "▶", x + width - 34, y, 34, 34, () => { index = (index + 1) % options.Length; caption.text = options[index]; change(index); }).interactable = options.Length > 1;
        }
    }
}
