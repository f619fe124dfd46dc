/*
 * Draws three IMGUI panels (operation history, a catalogue comparison radar and a spawn preview)
 * and installs Harmony postfixes that show per-item custom names and descriptions kept in an
 * item's m_customData dictionary. History reuse copies a record back into the same selection
 * fields the item and creature catalogues use. The radar turns the live item and creature lists
 * into id/signature records, stores them in _advanced and later diffs the live lists against them.
 * The text helpers read and write m_customData through reflection, and the postfixes call them
 * each time the game builds a hover name, hover text or tooltip. ExecuteCleanup runs on the
 * server, gathers character ids from a packet and a radius scan, and groups them by ZDO owner: the
 * local owner goes through ApplyOwnerCleanup and other owners get CleanupOwnerRpc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs every GUI frame. It rebuilds the filtered list from _advanced.History, so clearing
        /// the history or changing a filter shows up on the next frame.
        /// </summary>
        private void DrawHistoryPanel()
        {
            GUILayout.Label(T("Recent Nexus operations (last 100). Reuse fills controls; it never automatically repeats a spawn.",
                "Последние 100 операций Nexus. Повтор заполняет поля, но не создаёт объекты автоматически."));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Search:", "Поиск:"), GUILayout.Width(65f));
            GUI.SetNextControlName("ValheimNexus.HistorySearch");
            _historyFilter = GUILayout.TextField(_historyFilter, GUILayout.ExpandWidth(true));
            // This is true only while this search field has keyboard focus in the current frame.
            _nameHasFocus = GUI.GetNameOfFocusedControl() == "ValheimNexus.HistorySearch";
            if (GUILayout.Button(T("Clear History", "Очистить историю"), GUILayout.Width(160f)))
            {
                // Clearing removes every record and saves at once, so the history stays empty
                // after a restart.
                _advanced.History.Clear();
                SaveNexusAdvanced();
            }
            GUILayout.EndHorizontal();
            // Toolbar index 0 applies no kind filter; indexes 1 to 3 keep only the "item",
            // "creature" or "kit" kind, in that order.
            _historyKindFilter = GUILayout.Toolbar(_historyKindFilter,
                new[] { T("All", "Все"), T("Items", "Предметы"), T("Creatures", "Существа"), T("Kits", "Наборы") });
            int shown = 0;
            for (int i = 0; i < _advanced.History.Count; i++)
            {
                NexusHistoryRecord record = _advanced.History[i];
                // Null records are skipped and not counted in the "Matching entries" total.
                if (record == null) continue;
                if (_historyKindFilter == 1 && record.Kind != "item") continue;
                if (_historyKindFilter == 2 && record.Kind != "creature") continue;
                if (_historyKindFilter == 3 && record.Kind != "kit") continue;
                // A blank or whitespace-only filter keeps every record. Otherwise a record stays
                // if its prefab id, custom name or custom description contains the text, ignoring
                // case, with null fields treated as empty. For example, "troll" matches a PrefabId
                // of "Troll".
                if (!string.IsNullOrWhiteSpace(_historyFilter) &&
                    (record.PrefabId ?? string.Empty).IndexOf(_historyFilter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (record.CustomName ?? string.Empty).IndexOf(_historyFilter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (record.CustomDescription ?? string.Empty).IndexOf(_historyFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                shown++;
                GUILayout.BeginHorizontal("box");
                GUILayout.Label(record.Utc + " | " + record.Kind + " | " + record.PrefabId + " ×" + record.Count +
                    (string.IsNullOrEmpty(record.CustomName) ? string.Empty : " [" + record.CustomName + "]"));
                // Kit records have no Reuse button, because LoadHistoryControls restores only
                // items and creatures.
                // Reuse ends as the HUD's does: back in the HUD catalogue with the restored values.
                if (record.Kind != "kit" && GUILayout.Button(T("Reuse", "Повторить"), GUILayout.Width(95f)))
                {
                    LoadHistoryControls(record);
                    _nativeMode = 0;
                    CloseLegacyTools();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(T("Matching entries: ", "Найдено записей: ") + shown);
        }

        /// <summary>
        /// Copies a history record into the selection fields of the matching catalogue, clamping
        /// each value to the range the controls accept. If the prefab is no longer registered, it
        /// sets an error status and returns before touching any field, so the previous selection
        /// stays. A kind other than "item" or "creature" changes nothing except the final
        /// "restored" status.
        /// </summary>
        private void LoadHistoryControls(NexusHistoryRecord record)
        {
            if (record.Kind == "item")
            {
                ItemEntry item = FindItemById(record.PrefabId);
                if (item == null) { _status = T("Item is no longer registered.", "Предмет больше не зарегистрирован."); return; }
                _selectedItem = item;
                // Tab 0 is the creature catalogue, so item tabs start at 1. An item whose category
                // enum value is 2 opens tab 3.
                _mainTab = 1 + (int)item.Category;
                // Search-all on, favourites off and the search set to the prefab id make sure the
                // restored item is visible in the filtered list.
                _searchAllItems = true;
                _itemFavoritesOnly = false;
                _itemSearch = record.PrefabId;
                // The count is clamped to 1..9999 (0 becomes 1, 20000 becomes 9999), and the text
                // input is rewritten from the clamped value so the two agree.
                _itemCount = Mathf.Clamp(record.Count, 1, 9999);
                _itemCountInput = _itemCount.ToString();
                // Quality is capped at the item's current MaxQuality. A record with quality 5 for
                // an item whose maximum is now 4 restores as 4.
                _itemQuality = Mathf.Clamp(record.Quality, 1, item.MaxQuality);
                // The same limits as stamping (40 for names, 480 for descriptions) apply, so
                // restored text is never longer than what can be written to an item.
                _itemCustomName = NexusAdvancedData.CleanName(record.CustomName, 40);
                _itemCustomDescription = NexusAdvancedData.CleanDescription(record.CustomDescription, 480);
            }
            else if (record.Kind == "creature")
            {
                CreatureEntry creature = null;
                // Linear search with a case-insensitive prefab name comparison; the first match
                // wins.
                for (int i = 0; i < _entries.Count; i++)
                    if (string.Equals(_entries[i].PrefabName, record.PrefabId, StringComparison.OrdinalIgnoreCase))
                    { creature = _entries[i]; break; }
                if (creature == null) { _status = T("Creature is no longer registered.", "Существо больше не зарегистрировано."); return; }
                _selected = creature;
                _mainTab = 0;
                _creatureFavoritesOnly = false;
                // Category and biome filters are reset and the search is set to the prefab id, so
                // the selected creature is not hidden by an earlier filter.
                _categoryFilter = 0;
                _biomeFilter = 0;
                _search = record.PrefabId;
                // Creature counts are clamped to 1..50 and levels to 1..3, so a record with level
                // 0 restores as level 1.
                _count = Mathf.Clamp(record.Count, 1, 50);
                _level = Mathf.Clamp(record.Level, 1, 3);
                _customName = NexusAdvancedData.CleanName(record.CustomName, 40);
            }
            _status = T("Settings restored. Review them before spawning.", "Параметры восстановлены. Проверь перед созданием.");
        }

        /// <summary>
        /// Compare writes its report to _radarReport, which persists across frames and drives the
        /// Copy button and the text area. Save replaces the stored baseline and its timestamp, then
        /// persists them.
        /// </summary>
        private void DrawRadarPanel()
        {
            GUILayout.Label(T("Compatibility Radar — compare runtime prefab catalogues with a saved snapshot.",
                "Радар совместимости — сравнение игровых каталогов с сохранённым снимком."));
            GUILayout.Label(T("Baseline: ", "Базовый снимок: ") + (string.IsNullOrEmpty(_advanced.SnapshotUtc) ? T("none", "отсутствует") : _advanced.SnapshotUtc));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Compare Catalogues", "Сравнить каталоги"), GUILayout.Height(36f)))
                _radarReport = CompareCatalogues();
            if (GUILayout.Button(T("Save Snapshot", "Сохранить снимок"), GUILayout.Height(36f)))
            {
                _advanced.Snapshot = BuildCatalogueSnapshot();
                // The snapshot and timestamp are replaced in memory before the save runs, so they
                // change even when SaveNexusAdvanced returns false.
                _advanced.SnapshotUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
                if (SaveNexusAdvanced())
                    _radarReport = T("Snapshot saved. Compare again after a game or mod update.", "Снимок сохранён. Сравни после обновления игры или модов.");
                else
                    _radarReport = T("Snapshot save failed! Check BepInEx log.", "Снимок не сохранён! Проверь журнал BepInEx.");
            }
            GUILayout.EndHorizontal();
            // Copy is greyed out until a report exists. GUI.enabled is set back to true afterwards
            // so the text area and any later controls are not disabled.
            GUI.enabled = !string.IsNullOrEmpty(_radarReport);
            if (GUILayout.Button(T("Copy Comparison", "Копировать сравнение"), GUILayout.Width(190f))) GUIUtility.systemCopyBuffer = _radarReport;
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(_radarReport)) GUILayout.TextArea(_radarReport, GUILayout.MinHeight(150f));
        }

        /// <summary>
        /// Items are added first, then creatures, and the loop stops once 4500 records exist in
        /// total, so a very large item list can leave no room for creatures. The "item:" and
        /// "creature:" prefixes keep the same prefab name in both lists from sharing an id.
        /// </summary>
        private List<NexusCatalogueRecord> BuildCatalogueSnapshot()
        {
            List<NexusCatalogueRecord> result = new List<NexusCatalogueRecord>();
            for (int i = 0; i < _itemEntries.Count && result.Count < 4500; i++)
            {
                ItemEntry item = _itemEntries[i];
                // An item's signature joins its type label, category, max stack, max quality,
                // durability flag and whether it has an icon, separated by "/". A change in any of
                // these marks the item as changed.
                result.Add(new NexusCatalogueRecord { Id = "item:" + item.PrefabName,
                    Signature = item.ItemTypeLabel + "/" + item.Category + "/" + item.MaxStack + "/" + item.MaxQuality +
                    "/" + item.UsesDurability + "/" + (item.IconTexture != null) });
            }
            for (int i = 0; i < _entries.Count && result.Count < 4500; i++)
                result.Add(new NexusCatalogueRecord { Id = "creature:" + _entries[i].PrefabName,
                    Signature = _entries[i].Category.ToString() });
            return result;
        }

        /// <summary>
        /// Needs a saved baseline and both catalogues loaded in a world. Both sides go into
        /// case-insensitive dictionaries that keep the first record for each id. Added means the id
        /// is only in the live lists, removed means it is only in the baseline, and changed means
        /// the signatures differ. Each kind prints at most 25 lines, but the totals count
        /// everything. For example, 30 new items produce "+30" in the header with 25 "+ " lines.
        /// </summary>
        private string CompareCatalogues()
        {
            if (_advanced.Snapshot.Count == 0) return T("No baseline. Save a snapshot first.", "Нет базового снимка. Сначала сохрани его.");
            if (_itemEntries.Count == 0 || _entries.Count == 0) return T("Load both catalogues in a world first.", "Сначала загрузи оба каталога в мире.");
            Dictionary<string, string> baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (NexusCatalogueRecord r in _advanced.Snapshot)
                if (r != null && !string.IsNullOrEmpty(r.Id) && !baseline.ContainsKey(r.Id)) baseline[r.Id] = r.Signature;
            Dictionary<string, string> current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (NexusCatalogueRecord r in BuildCatalogueSnapshot()) if (!current.ContainsKey(r.Id)) current[r.Id] = r.Signature;
            StringBuilder sb = new StringBuilder(); int added = 0, removed = 0, changed = 0;
            foreach (var kv in current)
            {
                string old;
                if (!baseline.TryGetValue(kv.Key, out old)) { added++; if (added <= 25) sb.AppendLine("+ " + kv.Key); }
                else if (old != kv.Value) { changed++; if (changed <= 25) sb.AppendLine("~ " + kv.Key); }
            }
            foreach (var kv in baseline) if (!current.ContainsKey(kv.Key)) { removed++; if (removed <= 25) sb.AppendLine("- " + kv.Key); }
            return "Nexus Radar: +" + added + " / -" + removed + " / changed " + changed + "\nBaseline: " + _advanced.SnapshotUtc + "\n" + sb + "Note: registry changes do not prove mod incompatibility.";
        }

        /// <summary>
        /// The marker toggle and the crosshair/front toggle write straight to their config entries
        /// and save the config file. A save failure is only logged, and the new value stays in
        /// effect for this session. Turning markers off also destroys any markers already placed in
        /// the world.
        /// </summary>
        private void DrawSpawnPreview()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_showSpawnPreview ? T("Hide details", "Скрыть данные") : T("Preview details", "Параметры спавна"), GUILayout.Height(28f)))
                _showSpawnPreview = !_showSpawnPreview;
            // The toggle shows off when the config entry is missing, and the check below then
            // ignores any click.
            bool markersEnabled = GUILayout.Toggle(_spawnMarkerConfig != null && _spawnMarkerConfig.Value,
                T("3D markers", "3D-маркеры"), GUILayout.Width(122f));
            if (_spawnMarkerConfig != null && markersEnabled != _spawnMarkerConfig.Value)
            {
                _spawnMarkerConfig.Value = markersEnabled;
                try { Config.Save(); } catch (Exception ex) { Logger.LogWarning("Could not save marker preference: " + ex.Message); }
                if (!markersEnabled) DestroyWorldSpawnMarkers();
            }
            // The placement-mode button is drawn only while markers are enabled.
            if (_spawnMarkerConfig != null && _spawnMarkerConfig.Value && _spawnMarkerCrosshairConfig != null)
            {
                bool underCrosshair = _spawnMarkerCrosshairConfig.Value;
                if (GUILayout.Button(underCrosshair ? T("At crosshair", "Под прицелом") : T("In front", "Перед собой"), GUILayout.Width(142f), GUILayout.Height(28f)))
                {
                    _spawnMarkerCrosshairConfig.Value = !underCrosshair;
                    try { Config.Save(); } catch (Exception ex) { Logger.LogWarning("Could not save marker mode: " + ex.Message); }
                }
            }
            GUILayout.EndHorizontal();
            // The creature details box is drawn only when the preview is expanded.
            if (!_showSpawnPreview) return;

            GUILayout.BeginVertical("box");
            if (_selected == null)
            {
                GUILayout.Label(T("Choose a creature to preview.", "Выбери существо для предпросмотра."));
            }
            else
            {
                GUILayout.Label("Prefab ID: " + _selected.PrefabName);
                GUILayout.Label(T("Quantity: ", "Количество: ") + _count + T("  |  Level: ", "  |  Уровень: ") + _level);
                GUILayout.Label(T("Name: ", "Имя: ") + (string.IsNullOrWhiteSpace(_customName) ? T("default", "по умолчанию") : NexusAdvancedData.CleanName(_customName, 40)));
                GUILayout.Label(T("Placement: 3 m ahead (front) or at crosshair; nearby instances are offset.", "Размещение: 3 м впереди или под прицелом; дополнительные существа смещаются."));
                // This warns when the local player lacks admin access or has no player component.
                // It is shown only as a label and does not block spawning here.
                if (!HasAdminAccess || _playerComponent == null)
                    GUILayout.Label(T("Warning: only the host/server may spawn these creatures.", "Внимание: создание доступно только хосту/серверу."));
                // A caution is shown for any boss, or for a group larger than 10 regardless of
                // category.
                if (_selected.Category == CreatureCategory.Boss || _count > 10)
                    GUILayout.Label(T("Caution: boss or large group selected.", "Внимание: выбран босс или большая группа."));
                GUILayout.Label(T("Preview is informational. No objects are created until you press Spawn.", "Это информационный предпросмотр; объекты создаются только по нажатию Spawn."));
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Cleans the name to 40 characters and the description to 480. It copies any existing
        /// m_customData into a new dictionary, so other keys are kept, then lets
        /// NexusItemTextRules.Stamp write the text into the copy. The copy replaces the member
        /// through reflection, and the result of that write is returned. If the member is missing
        /// or is not a string dictionary, stamping starts from an empty dictionary.
        /// </summary>
        private static bool TryStampCustomItemName(object item, string rawName, string rawDescription = "")
        {
            string name = NexusAdvancedData.CleanName(rawName, 40);
            string description = NexusAdvancedData.CleanDescription(rawDescription, 480);
            IDictionary<string, string> current = ReadMember(item, "m_customData") as IDictionary<string, string>;
            Dictionary<string, string> metadata = current == null ? new Dictionary<string, string>() : new Dictionary<string, string>(current);
            NexusItemTextRules.Stamp(metadata, name, description);
            return TrySetReferenceMember(item, "m_customData", metadata);
        }

        /// <summary>
        /// Passes both the item's metadata and the value stored under CustomItemNameKey to
        /// NexusItemTextRules.ReadName, then applies the 40-character limit to the outcome.
        /// </summary>
        private static string ReadEffectiveItemNameForKit(object item)
        {
            return NexusAdvancedData.CleanName(NexusItemTextRules.ReadName(
                ReadMember(item, "m_customData") as IDictionary<string, string>, ReadCustomItemName(item)), 40);
        }

        /// <summary>
        /// Works like the name version, but uses ReadDescription and the 480-character limit.
        /// </summary>
        private static string ReadEffectiveItemDescriptionForKit(object item)
        {
            return NexusAdvancedData.CleanDescription(NexusItemTextRules.ReadDescription(
                ReadMember(item, "m_customData") as IDictionary<string, string>, ReadCustomItemDescription(item)), 480);
        }

        /// <summary>
        /// Reads only the CustomItemNameKey entry. It returns an empty string when there is no
        /// dictionary or no key, which is why callers test Length rather than null.
        /// </summary>
        private static string ReadCustomItemName(object item)
        {
            IDictionary<string, string> metadata = ReadMember(item, "m_customData") as IDictionary<string, string>;
            string value;
            return metadata != null && metadata.TryGetValue(CustomItemNameKey, out value) ? NexusAdvancedData.CleanName(value, 40) : string.Empty;
        }

        private static string ReadCustomItemDescription(object item)
        {
            IDictionary<string, string> metadata = ReadMember(item, "m_customData") as IDictionary<string, string>;
            string value;
            return metadata != null && metadata.TryGetValue(CustomItemDescriptionKey, out value) ? NexusAdvancedData.CleanDescription(value, 480) : string.Empty;
        }

        /// <summary>
        /// Does nothing without a Harmony instance and the ItemDrop type. It hooks ItemDrop's hover
        /// name and hover text, every InventoryGrid.CreateItemTooltip overload taking ItemData and
        /// a UITooltip, and every static string-returning ItemData.GetTooltip whose first parameter
        /// is ItemData. A failed hook is logged and does not stop the others, and the closing log
        /// line lists what was installed.
        /// </summary>
        private void InstallCustomItemTooltipPatch()
        {
            if (_harmony == null || _itemDropType == null) return;
            var itemDataType = _itemDropType.GetNestedType("ItemData", BindingFlags.Public | BindingFlags.NonPublic);
            if (itemDataType == null) { Logger.LogWarning("Custom item names unavailable: ItemDrop.ItemData type was not found."); return; }
            var installed = new List<string>();
            PatchCustomNameMethod(_itemDropType, "GetHoverName", "CustomNameHoverPostfix", installed);
            PatchCustomNameMethod(_itemDropType, "GetHoverText", "CustomNameHoverTextPostfix", installed);
            Type inventoryGrid = FindType("InventoryGrid");
            if (inventoryGrid != null)
            {
                var handler = typeof(ValheimSpawnerPlugin).GetMethod("CustomInventoryTooltipPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                foreach (var method in inventoryGrid.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (method.Name != "CreateItemTooltip") continue;
                    var parameters = method.GetParameters();
                    // Checking the first two parameter types guarantees that __args[0] and
                    // __args[1] are the item and tooltip that CustomInventoryTooltipPostfix
                    // expects.
                    if (parameters.Length < 2 || parameters[0].ParameterType != itemDataType || parameters[1].ParameterType.Name != "UITooltip") continue;
                    try
                    {
                        _harmony.Patch(method, postfix: new HarmonyMethod(handler));
                        installed.Add("InventoryGrid.CreateItemTooltip");
                    }
                    catch (Exception ex) { Logger.LogWarning("Failed to hook InventoryGrid.CreateItemTooltip: " + ex.Message); }
                }
            }
            else Logger.LogWarning("Custom inventory item names unavailable: InventoryGrid type not found.");
            var descriptionHandler = typeof(ValheimSpawnerPlugin).GetMethod("CustomDescriptionTooltipPostfix",
                BindingFlags.Static | BindingFlags.NonPublic);
            foreach (var method in itemDataType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Only static overloads are searched, because the description postfix takes the
                // item from __args[0], not from an instance.
                if (method.Name != "GetTooltip" || method.ReturnType != typeof(string)) continue;
                var parameters = method.GetParameters();
                if (parameters.Length < 1 || parameters[0].ParameterType != itemDataType) continue;
                try
                {
                    _harmony.Patch(method, postfix: new HarmonyMethod(descriptionHandler));
                    installed.Add("ItemData.GetTooltip(description)");
                }
                catch (Exception ex) { Logger.LogWarning("Custom description tooltip hook failed: " + ex.Message); }
            }
            Logger.LogInfo("Custom item name hooks: " + installed.Count + (installed.Count == 0 ? " (none)" : " => " + string.Join(", ", installed.ToArray())));
        }

        /// <summary>
        /// Looks up only a parameterless instance method returning string; any other signature is
        /// reported as not found. Each success is added to the caller's list for the summary log.
        /// </summary>
        private void PatchCustomNameMethod(Type type, string methodName, string handlerName, List<string> installed)
        {
            var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType != typeof(string)) { Logger.LogWarning("Custom item name hook not found: ItemDrop." + methodName); return; }
            try
            {
                var handler = typeof(ValheimSpawnerPlugin).GetMethod(handlerName, BindingFlags.Static | BindingFlags.NonPublic);
                _harmony.Patch(method, postfix: new HarmonyMethod(handler));
                installed.Add("ItemDrop." + methodName);
            }
            catch (Exception ex) { Logger.LogWarning("Failed to hook ItemDrop." + methodName + ": " + ex.Message); }
        }

        /// <summary>
        /// A non-empty custom name replaces the entire hover name. An empty one leaves the game's
        /// result unchanged.
        /// </summary>
        private static void CustomNameHoverPostfix(object __instance, ref string __result)
        {
            string custom = ReadCustomItemName(ReadMember(__instance, "m_itemData"));
            if (custom.Length > 0) __result = custom;
        }

        /// <summary>
        /// Swaps only the item name at the start of the first line and keeps whatever follows it.
        /// For example, "Sword (2)\nUse" with displayed name "Sword" and custom name "Blade"
        /// becomes "Blade (2)\nUse". If the first line does not start with the displayed name, the
        /// whole first line becomes the custom name.
        /// </summary>
        private static void CustomNameHoverTextPostfix(object __instance, ref string __result)
        {
            object item = ReadMember(__instance, "m_itemData");
            string custom = ReadCustomItemName(item);
            if (custom.Length == 0 || string.IsNullOrEmpty(__result)) return;
            string originalName = ReadMember(ReadMember(item, "m_shared"), "m_name") as string;
            string displayedName = _activeInstance == null ? originalName : _activeInstance.LocalizeName(originalName, originalName);
            int firstLineEnd = __result.IndexOf('\n');
            string firstLineText = firstLineEnd >= 0 ? __result.Substring(0, firstLineEnd) : __result;
            string levelOrStatus = !string.IsNullOrEmpty(displayedName) && firstLineText.StartsWith(displayedName, StringComparison.Ordinal)
                ? firstLineText.Substring(displayedName.Length) : string.Empty;
            __result = custom + levelOrStatus + (firstLineEnd >= 0 ? __result.Substring(firstLineEnd) : string.Empty);
        }

        /// <summary>
        /// If the item has no original description, the custom text is added in front of the
        /// tooltip. Otherwise the first occurrence of the localized description is replaced,
        /// retrying with the raw description when the localized form is absent. If neither form is
        /// found, the tooltip is left as it was and a debug line is logged.
        /// </summary>
        private static void CustomDescriptionTooltipPostfix(object[] __args, ref string __result)
        {
            if (__args == null || __args.Length == 0 || __args[0] == null || string.IsNullOrEmpty(__result)) return;
            string custom = ReadCustomItemDescription(__args[0]);
            if (custom.Length == 0) return;
            string originalDescription = ReadMember(ReadMember(__args[0], "m_shared"), "m_description") as string;
            if (string.IsNullOrEmpty(originalDescription)) { __result = custom + "\n" + __result; return; }
            string localized = _activeInstance == null ? originalDescription : _activeInstance.LocalizeName(originalDescription, originalDescription);
            int index = __result.IndexOf(localized, StringComparison.Ordinal);
            if (index < 0 && !string.Equals(localized, originalDescription, StringComparison.Ordinal))
            {
                localized = originalDescription;
                index = __result.IndexOf(localized, StringComparison.Ordinal);
            }
            if (index >= 0 && localized.Length > 0) __result = __result.Substring(0, index) + custom + __result.Substring(index + localized.Length);
            else if (_activeInstance != null) _activeInstance.Logger.LogDebug("Custom description not applied: original localized text missing from tooltip body.");
        }

        /// <summary>
        /// Runs after CreateItemTooltip and retitles the tooltip with the custom name. It calls the
        /// first UITooltip.Set overload with a (string, string, anchor, Vector2) shape, passing the
        /// existing body text and the grid's m_tooltipAnchor. If the tooltip has no m_text, if no
        /// overload fits, or if the call throws, only m_topic is set.
        /// </summary>
        private static void CustomInventoryTooltipPostfix(object __instance, object[] __args)
        {
            if (__args == null || __args.Length < 2) return;
            object item = __args[0]; object tooltip = __args[1];
            string custom = ReadCustomItemName(item);
            if (custom.Length == 0 || tooltip == null) return;
            string text = ReadMember(tooltip, "m_text") as string; object anchor = ReadMember(__instance, "m_tooltipAnchor");
            if (text == null) { TrySetReferenceMember(tooltip, "m_topic", custom); return; }
            try
            {
                foreach (var method in tooltip.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "Set") continue;
                    var p = method.GetParameters();
                    if (p.Length != 4 || p[0].ParameterType != typeof(string) || p[1].ParameterType != typeof(string) || p[3].ParameterType != typeof(Vector2)) continue;
                    // The third parameter must accept the grid's anchor object; a null anchor is
                    // only matched to a reference-type parameter.
                    if (anchor != null && !p[2].ParameterType.IsInstanceOfType(anchor)) continue;
                    if (anchor == null && p[2].ParameterType.IsValueType) continue;
                    method.Invoke(tooltip, new object[] { custom, text, anchor, Vector2.zero });
                    return;
                }
                TrySetReferenceMember(tooltip, "m_topic", custom);
                if (_activeInstance != null) _activeInstance.Logger.LogWarning("UITooltip.Set(string,string,anchor,Vector2) not found; used m_topic fallback.");
            }
            catch (Exception ex)
            {
                TrySetReferenceMember(tooltip, "m_topic", custom);
                if (_activeInstance != null) _activeInstance.Logger.LogWarning("Custom inventory item title update failed: " + ex.Message);
            }
        }

        #region Multiplayer cleanup

        /// <summary>
        /// Runs only on the server with a finite origin, and returns false with the default message
        /// on any invalid input. Candidate ids come from the packet and from characters found
        /// within the radius. Each candidate is then checked with CanCleanup and grouped by its ZDO
        /// owner, and every group goes to that owner. The message reports
        /// "cleanup|dispatched|skipped", for example "cleanup|3|1".
        /// </summary>
        private bool ExecuteCleanup(ZPackage packet, Vector3 origin, out string message)
        {
            message = "Invalid cleanup parameters";
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !FinitePosition(origin)) return false;
            // The fields are read in a fixed order: radius, tamed flag, bosses flag, id
            // count, then that many ZDOIDs. The sender must write them in exactly this order, or
            // every later value is misread.
            float radius = packet.ReadSingle(); bool includeTamed = packet.ReadBool(); bool includeBosses = packet.ReadBool();
            int requested = packet.ReadInt();
            // Radius must be 5..100 and the id count 0..MaxStackBatchesPerAction. Both are checked
            // before any ids are read, so an oversized count never drives the read loop. A radius
            // of 4 is rejected.
            if (!AdminRules.Finite(radius) || radius < 5f || radius > 100f || requested < 0 || requested > MaxStackBatchesPerAction) return false;
            HashSet<ZDOID> candidates = new HashSet<ZDOID>();
            // The HashSet drops duplicate ids sent in the packet.
            for (int i = 0; i < requested; i++) candidates.Add(packet.ReadZDOID());
            foreach (var character in Character.GetAllCharacters())
                if (character != null && (character.transform.position - origin).sqrMagnitude <= radius * radius)
                {
                    ZNetView view = character.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && candidates.Count < MaxStackBatchesPerAction) candidates.Add(view.GetZDO().m_uid);
                }
            Dictionary<long, List<ZDOID>> byOwner = new Dictionary<long, List<ZDOID>>();
            int skipped = 0;
            foreach (ZDOID uid in candidates)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(uid);
                if (!CanCleanup(zdo, origin, radius, includeTamed, includeBosses)) { skipped++; continue; }
                long owner = zdo.GetOwner();
                // ZDOs with owner 0 have no peer to handle them, so they are counted as skipped.
                if (owner == 0L) { skipped++; continue; }
                List<ZDOID> owned;
                if (!byOwner.TryGetValue(owner, out owned)) byOwner[owner] = owned = new List<ZDOID>();
                owned.Add(uid);
            }
            int dispatched = 0;
            foreach (var ownerGroup in byOwner)
            {
                // ZNet.GetUID() is the server's own id, so the server handles its own objects
                // directly and uses the count that ApplyOwnerCleanup returns.
                if (ownerGroup.Key == ZNet.GetUID())
                {
                    dispatched += ApplyOwnerCleanup(ownerGroup.Value, origin, radius, includeTamed, includeBosses); continue;
                }
                // An owner with no ready, connected peer has its whole group counted as skipped.
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_uid == ownerGroup.Key && p.IsReady() && p.m_socket != null && p.m_socket.IsConnected());
                if (peer == null) { skipped += ownerGroup.Value.Count; continue; }
                // The package begins with the protocol value, followed by origin, radius, the two
                // flags, the id count and the ids.
                ZPackage package = new ZPackage();
                package.Write(AdminRules.Protocol);
                package.Write(origin); package.Write(radius); package.Write(includeTamed); package.Write(includeBosses);
                package.Write(ownerGroup.Value.Count);
                foreach (ZDOID uid in ownerGroup.Value) package.Write(uid);
                // For remote owners, "dispatched" counts the ids sent, not removals confirmed by
                // the peer.
                peer.m_rpc.Invoke(CleanupOwnerRpc, package); dispatched += ownerGroup.Value.Count;
            }
            Logger.LogInfo("Nexus cleanup: candidates=" + candidates.Count + ", dispatched=" + dispatched + ", excluded=" + skipped);
            message = "cleanup|" + dispatched + "|" + skipped;
            return true;
        }

        #endregion
    }
}
