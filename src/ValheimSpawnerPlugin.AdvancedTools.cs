/*
 * Stores the plugin's advanced state (kits, history and snapshot records) as JSON in the config
 * folder, and draws the IMGUI panels that inspect prefabs and edit and apply kits.
 * InitializeNexusAdvanced loads that state from the main file. It falls back first to the .bak
 * copy and then to the legacy config entry, and sets _advancedSaveBlocked whenever continuing
 * could overwrite data it could not read. SaveNexusAdvanced handles every kit change and history
 * entry made here: it serializes the state, checks it by round trip, stages it in .tmp and swaps
 * it in while keeping .bak. The panels share _mainTab, _status and selection indices with the rest
 * of the partial class.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs the recovery chain in a fixed order: main file, then .bak, then the legacy config
        /// value. It returns at the first source that loads, so a later source never overrides an
        /// earlier one. Whenever a source loads but the main file still cannot be trusted, it
        /// leaves saving blocked.
        /// </summary>
        private void InitializeNexusAdvanced()
        {
            // The legacy entry is only read here, as the last fallback source; nothing in this
            // file writes it back.
            _advancedDataConfig = Config.Bind("NexusAdvanced", "Data", string.Empty,
                "Legacy v1.4.0 state; retained read-only for migration to SelnoVan.ValheimNexus.Advanced.json.");
            _advancedDataPath = System.IO.Path.Combine(Paths.ConfigPath, "SelnoVan.ValheimNexus.Advanced.json");
            Logger.LogInfo("Nexus Advanced storage path: " + _advancedDataPath);
            // _advanced starts as empty data so that callers never see null when no stored state
            // exists.
            _advancedSaveBlocked = false;
            _advancedSaveError = false;
            _advanced = new NexusAdvancedData();

            // In this branch the main file exists but may be damaged; the main file is only
            // rewritten when a valid .bak is copied over it.
            if (System.IO.File.Exists(_advancedDataPath))
            {
                NexusAdvancedData loaded;
                string reason;
                if (TryLoadAdvancedFile(_advancedDataPath, out loaded, out reason))
                {
                    _advanced = loaded;
                    // Rereads the raw text because the parsed object cannot show whether
                    // collections were absent. The substring test has no spaces, so "Format":1
                    // matches but "Format": 1 does not.
                    string rawJson = System.IO.File.ReadAllText(_advancedDataPath, System.Text.Encoding.UTF8);
                    // JsonUtility is lenient and silently ignores several invalid nested entries of the
                    // original Format-1 model. Preserve those files for migration/diagnosis instead of overwriting later.
                    if (rawJson.IndexOf("\"Format\":1", StringComparison.Ordinal) >= 0
                        && (rawJson.IndexOf("\"Kits\"", StringComparison.Ordinal) < 0
                            || rawJson.IndexOf("\"History\"", StringComparison.Ordinal) < 0
                            || rawJson.IndexOf("\"Snapshot\"", StringComparison.Ordinal) < 0))
                    {
                        Logger.LogWarning("Legacy Nexus JSON contains missing collections (Unity JsonUtility data loss). " +
                            "Existing omitted entries cannot be restored from this file; original file kept until next save.");
                    }
                    Logger.LogInfo("Nexus Advanced state loaded: " + _advanced.Kits.Count + " kits, " + _advanced.History.Count + " history entries, " + _advanced.Snapshot.Count + " snapshot records.");
                    // Returns without saving; a Format-1 file stays on disk until the next
                    // SaveNexusAdvanced archives it.
                    return;
                }
                Logger.LogWarning("Nexus Advanced primary state is unreadable: " + reason);

                NexusAdvancedData backup;
                string backupPath = _advancedDataPath + ".bak";
                // reason is overwritten by this attempt, so the error at the end of the branch
                // reports why the .bak failed (or "File does not exist."), not the main file.
                if (TryLoadAdvancedFile(backupPath, out backup, out reason))
                {
                    _advanced = backup;
                    try
                    {
                        // The damaged main file is copied to .corrupt before .bak overwrites it,
                        // so its bytes survive; any earlier .corrupt is replaced.
                        System.IO.File.Copy(_advancedDataPath, _advancedDataPath + ".corrupt", true);
                        System.IO.File.Copy(backupPath, _advancedDataPath, true);
                        Logger.LogWarning("Restored Nexus Advanced state from .bak; damaged main file preserved as .corrupt.");
                    }
                    catch (Exception ex)
                    {
                        // Memory now holds the backup, but the main file on disk may still be the
                        // damaged one, so every later save is refused.
                        _advancedSaveBlocked = true;
                        Logger.LogError("Nexus state recovered in memory but cannot restore primary file; writes disabled: " + ex.Message);
                    }
                    return;
                }

                NexusAdvancedData legacyData;
                string legacyReason;
                string legacyJson = _advancedDataConfig.Value;
                // Legacy config data is used only after both files fail. Saves stay blocked
                // because the unreadable main file is still the only copy of its content.
                if (!string.IsNullOrWhiteSpace(legacyJson) && NexusAdvancedData.TryLoad(legacyJson, out legacyData, out legacyReason))
                {
                    _advanced = legacyData;
                    _advancedSaveBlocked = true;
                    Logger.LogWarning("Recovered legacy Nexus data in memory, but existing file is corrupt. Writes disabled until backup is made manually.");
                    return;
                }

                // Nothing could be loaded; _advanced stays empty and saving is refused so that the
                // empty state never replaces the unreadable file.
                _advancedSaveBlocked = true;
                Logger.LogError("Nexus Advanced state cannot be read and no usable backup exists. Writes disabled to protect existing data. " + reason);
                return;
            }

            // A crash during File.Replace can leave the last committed state at .bak and the new state staged at .tmp.
            // Recover from a valid .bak instead of silently appearing as a new empty installation.
            NexusAdvancedData backupData;
            // Reached only when the main file is missing.
            string backupReason;
            if (TryLoadAdvancedFile(_advancedDataPath + ".bak", out backupData, out backupReason))
            {
                _advanced = backupData;
                try
                {
                    // Copy without overwrite: if a main file appears in the meantime, the copy
                    // throws and writes are disabled rather than clobbering it.
                    System.IO.File.Copy(_advancedDataPath + ".bak", _advancedDataPath);
                    Logger.LogWarning("Nexus Advanced primary JSON was missing; restored from .bak.");
                }
                catch (Exception ex)
                {
                    _advancedSaveBlocked = true;
                    Logger.LogError("Backup recovered in memory, but could not be copied to main state. Writes disabled: " + ex.Message);
                }
                return;
            }

            // With no main file and no .bak, an empty legacy value means a fresh install:
            // _advanced stays empty and nothing is written until the first save.
            string legacy = _advancedDataConfig.Value;
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                string reason;
                NexusAdvancedData loadedLegacy;
                if (!NexusAdvancedData.TryLoad(legacy, out loadedLegacy, out reason))
                {
                    // An undecodable legacy value blocks saving so an empty state is never written
                    // in place of data that exists but could not be read.
                    _advancedSaveBlocked = true;
                    Logger.LogError("Legacy Nexus Advanced state could not be decoded; refusing to overwrite it. " + reason);
                    return;
                }
                _advanced = loadedLegacy;
                Logger.LogInfo("Migrating legacy Nexus Advanced configuration: " + _advanced.Kits.Count + " kits.");
                // The first save creates both the main file and its .bak; if it fails, the
                // migrated data stays in memory and _advancedSaveError is set.
                SaveNexusAdvanced();
            }
        }

        /// <summary>
        /// Wraps NexusAdvancedData.TryLoad for a path. A missing file yields false with "File does
        /// not exist.", and read exceptions become the reason text instead of propagating.
        /// </summary>
        private static bool TryLoadAdvancedFile(string path, out NexusAdvancedData value, out string reason)
        {
            value = null;
            reason = "File does not exist.";
            if (!System.IO.File.Exists(path))
                return false;

            try
            {
                return NexusAdvancedData.TryLoad(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8), out value, out reason);
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only after the committed file is reread and matches memory. Callers such as
        /// AddSelectedItemToKit use false to undo their in-memory change. Each verification failure
        /// throws into the catch below, so any step can abort the save.
        /// </summary>
        private bool SaveNexusAdvanced()
        {
            // Blocked saves return before any disk access and tell the user why.
            if (_advancedSaveBlocked)
            {
                _status = T("Nexus data could not be read; saving is disabled to protect your old data.",
                    "Данные Nexus не прочитаны; сохранение отключено для защиты старых данных.");
                return false;
            }
            if (_advancedDataPath == null || _advanced == null)
                return false;

            // A single fixed staging name; the finally block removes it whatever the outcome.
            string tempPath = _advancedDataPath + ".tmp";
            try
            {
                string data = _advanced.Save();
                NexusAdvancedData parsed;
                string reason;
                // Round-trip the serialized text before touching disk. Content that the JSON
                // round trip would drop fails this check, so nothing is written.
                if (!NexusAdvancedData.TryLoad(data, out parsed, out reason) || !_advanced.SamePersistedContent(parsed))
                    throw new System.IO.InvalidDataException("State JSON serialization failed verification: " + reason);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_advancedDataPath));

                // Stage the complete new JSON first. The previously valid file at _advancedDataPath remains untouched
                // until the replacement has been written and verified.
                System.IO.File.WriteAllText(tempPath, data, new System.Text.UTF8Encoding(false));
                // Rereads the staged file from disk, so a truncated or wrongly encoded write stops
                // the save before the main file is touched.
                if (!TryLoadAdvancedFile(tempPath, out parsed, out reason) || !_advanced.SamePersistedContent(parsed))
                    throw new System.IO.InvalidDataException("Staged state file failed verification: " + reason);

                // Preserve an old original-format state separately if it is being deliberately replaced by a
                // compatible v1.4.x+ schema. This retires the recoverable legacy file without destroying the proof.
                bool previousWasFormat1 = false;
                // The existing main file is parsed again; if it has become invalid since loading,
                // the save aborts instead of rotating bad content into .bak.
                if (System.IO.File.Exists(_advancedDataPath))
                {
                    string previousRaw = System.IO.File.ReadAllText(_advancedDataPath, System.Text.Encoding.UTF8);
                    NexusAdvancedData previous;
                    string previousReason;
                    if (!NexusAdvancedData.TryLoad(previousRaw, out previous, out previousReason))
                        throw new System.IO.InvalidDataException("Existing state changed or became invalid before save: " + previousReason);
                    // Same compact substring test as at load time, so the same spacing rule
                    // applies.
                    previousWasFormat1 = previousRaw.IndexOf("\"Format\":1", StringComparison.Ordinal) >= 0;
                    if (previousWasFormat1)
                    {
                        string legacyArchivePath = _advancedDataPath + ".legacy-format1.json";
                        // Only the first Format-1 file is archived; later replacements keep that
                        // archive as it is.
                        if (!System.IO.File.Exists(legacyArchivePath))
                            System.IO.File.Copy(_advancedDataPath, legacyArchivePath);
                    }
                }

                // First commit: the staged file is moved into place and .bak is seeded from it.
                if (!System.IO.File.Exists(_advancedDataPath))
                {
                    System.IO.File.Move(tempPath, _advancedDataPath);
                    System.IO.File.Copy(_advancedDataPath, _advancedDataPath + ".bak", false);
                }
                else
                {
                    try
                    {
                        // Replace puts .tmp in place of the main file and moves the old main file
                        // to .bak, so .bak always holds the previous committed state.
                        System.IO.File.Replace(tempPath, _advancedDataPath, _advancedDataPath + ".bak");
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Rare fallback for filesystems/proxies that do not implement the ideal atomic Replace path.
                        System.IO.File.Copy(_advancedDataPath, _advancedDataPath + ".bak", true);
                        // Non-atomic fallback: the old state is already in .bak before the main
                        // file is deleted, so a crash between these steps leaves .bak to recover
                        // from at the next load.
                        System.IO.File.Delete(_advancedDataPath);
                        System.IO.File.Move(tempPath, _advancedDataPath);
                    }
                }

                // Final check against what actually landed on disk, not the text in memory.
                if (!TryLoadAdvancedFile(_advancedDataPath, out parsed, out reason) || !_advanced.SamePersistedContent(parsed))
                    throw new System.IO.InvalidDataException("Committed Nexus state differs from memory: " + reason);

                // After replacing a Format-1 file, .bak would otherwise hold the old format; it is
                // refreshed to the new state, while the old content lives on in the
                // .legacy-format1.json archive.
                if (previousWasFormat1)
                    System.IO.File.Copy(_advancedDataPath, _advancedDataPath + ".bak", true);

                _advancedSaveError = false;
                Logger.LogInfo("Nexus Advanced state saved: " + _advanced.Kits.Count + " kits, " + _advanced.History.Count + " history entries, " + _advanced.Snapshot.Count + " snapshot records to " + _advancedDataPath);
                return true;
            }
            catch (Exception ex)
            {
                // The error flag keeps the warning in the tab strip visible until a later save
                // succeeds.
                _advancedSaveError = true;
                Logger.LogError("Nexus Advanced state save failed: " + ex);
                _status = T("Could not save Nexus data. Check BepInEx log and folder permissions.",
                    "Не удалось сохранить данные Nexus. Проверь журнал BepInEx и права на папку.");
                return false;
            }
            finally
            {
                // After a successful Move or Replace the staged file no longer exists; this only
                // removes leftovers from failed saves.
                try
                {
                    if (System.IO.File.Exists(tempPath))
                        System.IO.File.Delete(tempPath);
                }
                catch
                {
                    // A leftover staged file does not change the committed state.
                }
            }
        }

        /// <summary>
        /// Counts of zero or less are not recorded. Each entry is saved at once; if the save fails,
        /// the entry still stays in memory.
        /// </summary>
        private void RecordNexusHistory(string kind, string prefab, int count, int quality, int level, string name, string description = "")
        {
            if (count <= 0 || _advanced == null)
                return;
            _advanced.AddHistory(kind, prefab, count, quality, level, name, description);
            SaveNexusAdvanced();
        }

        /// <summary>
        /// Tab ids 7 to 10 must match the cases in DrawNexusAdvancedPanel. The warning shows while
        /// either save flag is set.
        /// </summary>
        private void DrawNexusAdvancedTabs()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("NEXUS ADVANCED", GUILayout.Width(142f));
            DrawMainTabButton(T("Doctor", "Диагностика"), 7);
            DrawMainTabButton(T("Kits", "Наборы"), 8);
            DrawMainTabButton(T("History", "История"), 9);
            DrawMainTabButton(T("Radar", "Радар"), 10);
            GUILayout.EndHorizontal();
            if (_advancedSaveBlocked || _advancedSaveError)
                GUILayout.Label(T("WARNING: Nexus data was not saved. Check BepInEx log; do not delete old configuration files.",
                    "ВНИМАНИЕ: данные Nexus не сохранены. Проверь лог BepInEx; не удаляй старые конфиги."));
        }

        /// <summary>
        /// A _mainTab value outside 7 to 10 draws an empty scroll view with only the status line.
        /// </summary>
        private void DrawNexusAdvancedPanel()
        {
            _advancedScroll = GUILayout.BeginScrollView(_advancedScroll, GUILayout.ExpandHeight(true));
            switch (_mainTab)
            {
                case 7: DrawDoctorPanel(); break;
                case 8: DrawKitsPanel(); break;
                case 9: DrawHistoryPanel(); break;
                case 10: DrawRadarPanel(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.Label(_status, GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// Needs a filled _itemEntries catalogue. The filter, index and last report persist across
        /// frames in fields.
        /// </summary>
        private void DrawDoctorPanel()
        {
            GUILayout.Label(T("Nexus Doctor — inspect registered item prefabs. Results are advisory, not an in-game equipment test.",
                "Nexus Doctor — проверка зарегистрированных префабов. Результат не заменяет тест экипировки в игре."));
            if (_itemEntries.Count == 0)
            {
                GUILayout.Label(T("Enter a world and refresh catalogues first.", "Войди в мир и обнови каталоги."));
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Filter ID:", "Поиск ID:"), GUILayout.Width(85f));
            GUI.SetNextControlName("ValheimSpawner.DoctorSearch");
            _doctorSearch = GUILayout.TextField(_doctorSearch, GUILayout.ExpandWidth(true));
            // The kits panel writes the same flag, so it reflects the text field of whichever
            // panel is drawn this frame.
            _nameHasFocus = GUI.GetNameOfFocusedControl() == "ValheimSpawner.DoctorSearch";
            GUILayout.EndHorizontal();
            List<ItemEntry> visible = new List<ItemEntry>();
            // Stops at 250 matches; items beyond that can only be reached by narrowing the filter.
            for (int i = 0; i < _itemEntries.Count && visible.Count < 250; i++)
            {
                if (string.IsNullOrWhiteSpace(_doctorSearch) || _itemEntries[i].PrefabName.IndexOf(_doctorSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                    visible.Add(_itemEntries[i]);
            }
            if (visible.Count == 0)
            {
                GUILayout.Label(T("No matching items.", "Предметы не найдены."));
                return;
            }
            // Keeps the index valid when the filter shrinks the list, e.g. index 40 with 12
            // matches becomes 11.
            _doctorItemIndex = Mathf.Clamp(_doctorItemIndex, 0, visible.Count - 1);
            GUILayout.BeginHorizontal();
            // Wraps backwards: at index 0 with 12 matches, (0 + 11) % 12 = 11.
            if (GUILayout.Button("◀", GUILayout.Width(34f))) _doctorItemIndex = (_doctorItemIndex + visible.Count - 1) % visible.Count;
            GUILayout.Label(visible[_doctorItemIndex].PrefabName + " — " + GetItemDisplayName(visible[_doctorItemIndex]));
            if (GUILayout.Button("▶", GUILayout.Width(34f))) _doctorItemIndex = (_doctorItemIndex + 1) % visible.Count;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The report stays until diagnostics run again, even if the selection changes.
            if (GUILayout.Button(T("Run Diagnostics", "Проверить"), GUILayout.Height(34f))) _doctorReport = InspectItemPrefab(visible[_doctorItemIndex]);
            // Disables the copy button while there is no report; it is re-enabled at the end of
            // the row so later controls are not greyed out.
            GUI.enabled = !string.IsNullOrEmpty(_doctorReport);
            if (GUILayout.Button(T("Copy Report", "Копировать отчёт"), GUILayout.Height(34f)))
            {
                GUIUtility.systemCopyBuffer = _doctorReport;
                _status = T("Diagnostic report copied.", "Диагностический отчёт скопирован.");
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_doctorReport))
                GUILayout.TextArea(_doctorReport, GUILayout.MinHeight(280f));
        }

        /// <summary>
        /// Builds a plain-text report. It lists catalogue fields, then checks the chain component →
        /// m_itemData → m_shared by reflection, counts missing material slots and attach-named
        /// transforms, and returns early only if the prefab itself is missing.
        /// </summary>
        private string InspectItemPrefab(ItemEntry entry)
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine("SelnoVan Nexus Doctor v1.8.7");
            report.AppendLine("Prefab ID: " + entry.PrefabName);
            report.AppendLine("Category: " + entry.Category + " | Type: " + entry.ItemTypeLabel);
            report.AppendLine("Max stack: " + entry.MaxStack + " | UI quality limit: " + entry.MaxQuality);
            report.AppendLine("Durability: " + (entry.UsesDurability ? "yes" : "no"));
            report.AppendLine("Icon: " + (entry.IconTexture != null ? "present" : "MISSING"));
            GameObject prefab = entry.Prefab;
            if (prefab == null) { report.AppendLine("[FAIL] Prefab reference is missing."); return report.ToString(); }
            report.AppendLine("[OK] Prefab: " + prefab.name);
            // With no resolved component type, the component is treated as absent and reported as
            // a failure.
            Component itemDrop = _itemDropType == null ? null : prefab.GetComponent(_itemDropType);
            object itemData = ReadMember(itemDrop, "m_itemData");
            object shared = ReadMember(itemData, "m_shared");
            report.AppendLine(itemDrop == null ? "[FAIL] ItemDrop missing" : "[OK] ItemDrop present");
            report.AppendLine(itemData == null ? "[FAIL] ItemData missing" : "[OK] ItemData present");
            report.AppendLine(shared == null ? "[FAIL] SharedData missing" : "[OK] SharedData present");
            // The true argument includes inactive children. A renderer with no materials counts as
            // one missing slot, and each null entry in a material array counts separately.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            int nullMaterialSlots = 0;
            int rendererCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                rendererCount++;
                Material[] materials = renderers[i].sharedMaterials;
                if (materials == null || materials.Length == 0)
                    nullMaterialSlots++;
                else
                    for (int m = 0; m < materials.Length; m++) if (materials[m] == null) nullMaterialSlots++;
            }
            report.AppendLine("Renderer components on item prefab: " + rendererCount);
            report.AppendLine("Missing renderer material slots: " + nullMaterialSlots);
            int attachLike = 0;
            Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
            // Case-insensitive prefix match on names, counted over the root and all children,
            // inactive ones included.
            for (int i = 0; i < transforms.Length; i++) if (transforms[i] != null && transforms[i].name.StartsWith("attach", StringComparison.OrdinalIgnoreCase)) attachLike++;
            report.AppendLine("Attachment-like transforms: " + attachLike);
            report.AppendLine("Important: an equipped visual may use separate attach prefabs and skeleton bones.");
            report.AppendLine("If the model is invisible, verify the result by equipping the item in-game.");
            return report.ToString();
        }

        /// <summary>
        /// Validates the selection, the kit's part limit, the count and the naming rule before
        /// changing anything, and reports each problem through _status.
        /// </summary>
        private void AddSelectedItemToKit()
        {
            if (_selectedItem == null || _advanced.Kits.Count == 0) { _status = T("Select an item and create a kit first.", "Выбери предмет и сначала создай набор."); return; }
            // The index may be stale after kits are deleted, so it is clamped before use.
            _activeKitIndex = Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1);
            NexusKit kit = _advanced.Kits[_activeKitIndex];
            if (kit == null || kit.Items == null || kit.Items.Count >= NexusKitWorkshop.MaxParts) { _status = T("Kit limit: 100 item rows.", "Ограничение набора: 100 строк предметов."); return; }
            int amount;
            if (!TryParseItemAmount(_itemCountInput, out amount)) { _status = T("Enter a valid count first.", "Сначала введи корректное количество."); return; }
            string name = NexusAdvancedData.CleanName(_itemCustomName, NexusKitWorkshop.MaxNameLength);
            string description = NexusAdvancedData.CleanDescription(_itemCustomDescription, NexusKitWorkshop.MaxDescriptionLength);
            // Custom names or descriptions are allowed only for items that do not stack;
            // ApplySelectedKit checks the same rule again.
            if ((name.Length > 0 || description.Length > 0) && _selectedItem.MaxStack > 1) { _status = T("Custom names require max stack 1.", "Своё имя требует размера стака 1."); return; }
            // Count is clamped to 1..MaxCount and quality to 1..MaxQuality; e.g. quality 5 with
            // MaxQuality 4 is stored as 4.
            NexusKitPart part = new NexusKitPart { PrefabId = _selectedItem.PrefabName, Count = Mathf.Clamp(amount, 1, NexusKitWorkshop.MaxCount), Quality = Mathf.Clamp(_itemQuality, 1, _selectedItem.MaxQuality), CustomName = name, CustomDescription = description };
            kit.Items.Add(part);
            // If the save fails the part is removed again, so memory matches what is on disk.
            if (SaveNexusAdvanced())
                _status = T("Item added to kit: ", "Предмет добавлен в набор: ") + kit.Name;
            else
                kit.Items.Remove(part);
        }

        private void DrawKitsPanel()
        {
            GUILayout.Label(T("Equipment Kits — save item IDs, counts, quality, custom names and descriptions.",
                "Наборы — хранение ID, количества, качества, собственных имён и описаний."));
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("ValheimSpawner.KitName");
            // The field limits raw input to MaxLocationNameLength; CleanName then applies
            // MaxNameLength.
            _newKitName = GUILayout.TextField(_newKitName, MaxLocationNameLength, GUILayout.MinWidth(150f), GUILayout.ExpandWidth(true));
            _nameHasFocus = GUI.GetNameOfFocusedControl() == "ValheimSpawner.KitName";
            if (GUILayout.Button(T("New Kit", "Создать набор"), GUILayout.Width(130f)))
            {
                string name = NexusAdvancedData.CleanName(_newKitName, NexusKitWorkshop.MaxNameLength);
                if (name.Length == 0) { _status = T("Enter a kit name.", "Введи название набора."); }
                else if (_advanced.Kits.Count >= 25) { _status = T("Kit limit reached (25).", "Лимит наборов: 25."); }
                else
                {
                    _advanced.Kits.Add(new NexusKit { Name = name });
                    _activeKitIndex = _advanced.Kits.Count - 1;
                    _newKitName = string.Empty;
                    // The save result is ignored; on failure the kit stays in memory and the tab
                    // strip shows the warning.
                    SaveNexusAdvanced();
                }
            }
            GUILayout.EndHorizontal();
            if (_advanced.Kits.Count == 0) { GUILayout.Label(T("Create a kit, then select an item in its category and click Add to kit.", "Создай набор, затем выбери предмет в каталоге и нажми «В набор».")); return; }
            _activeKitIndex = Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1);
            GUILayout.BeginHorizontal();
            // Wraps backwards like the Doctor selector.
            if (GUILayout.Button("◀", GUILayout.Width(34f))) _activeKitIndex = (_activeKitIndex + _advanced.Kits.Count - 1) % _advanced.Kits.Count;
            NexusKit kit = _advanced.Kits[_activeKitIndex];
            GUILayout.Label(kit.Name + " (" + kit.Items.Count + "/" + NexusKitWorkshop.MaxParts + ")");
            if (GUILayout.Button("▶", GUILayout.Width(34f))) _activeKitIndex = (_activeKitIndex + 1) % _advanced.Kits.Count;
            if (GUILayout.Button(T("Delete Kit", "Удалить набор"), GUILayout.Width(110f)))
            {
                _advanced.Kits.RemoveAt(_activeKitIndex);
                // After deleting the last kit, Clamp(0, 0, -1) gives -1. The Kits.Count == 0 check
                // above returns before that index is used.
                _activeKitIndex = Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1);
                SaveNexusAdvanced();
                // Closes the horizontal group before returning early, because IMGUI needs every
                // Begin to be matched in the same frame.
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.EndHorizontal();
            // A true result ends drawing of this panel for the current frame.
            if (DrawKitWorkshopActions(kit))
                return;
            // Iterates backwards so that RemoveAt(i) inside the loop never skips the row after it.
            for (int i = kit.Items.Count - 1; i >= 0; i--)
            {
                NexusKitPart part = kit.Items[i];
                if (part == null) continue;
                GUILayout.BeginHorizontal("box");
                GUILayout.Label(part.PrefabId + " ×" + part.Count + "  Q" + part.Quality + (string.IsNullOrEmpty(part.CustomName) ? "" : "  [" + part.CustomName + "]") + (string.IsNullOrEmpty(part.CustomDescription) ? "" : "  [custom description]"));
                if (GUILayout.Button(T("Edit", "Изменить"), GUILayout.Width(90f)))
                    BeginEditKitPart(kit, i);
                if (GUILayout.Button(T("Remove", "Убрать"), GUILayout.Width(90f)))
                {
                    kit.Items.RemoveAt(i);
                    // Removing a row shifts the indices, so any open edit is cancelled.
                    _editingKitPart = -1;
                    SaveNexusAdvanced();
                }
                GUILayout.EndHorizontal();
            }
            DrawKitPartEditor(kit);
            if (GUILayout.Button(T("Apply Kit to Inventory", "Добавить набор в инвентарь"), GUILayout.Height(36f))) ApplySelectedKit(kit);
            GUILayout.Label(T("Safety: at most 1,000 total units per application; incomplete insertion is reported. No auto-equip.",
                "Ограничение: максимум 1 000 предметов за применение; неполное добавление отображается. Без автоэкипировки."));
        }

        /// <summary>
        /// Validates first, then works on a deep copy, so the authorization callback applies the
        /// kit exactly as it was validated, even if it is edited afterwards. The re-invocation
        /// validates and copies again.
        /// </summary>
        private void ApplySelectedKit(NexusKit kit)
        {
            string validationError;
            if (!NexusKitWorkshop.Validate(kit, out validationError))
            {
                _status = validationError;
                return;
            }
            kit = NexusKitWorkshop.DeepCopy(kit);
            if (!AuthorizeLocal(() => ApplySelectedKit(kit), "apply kit " + kit.Name)) return;
            RefreshGameReferences();
            if (!HasAdminAccess || _playerComponent == null) { _status = T("Kit insertion requires a host player in a world.", "Для набора нужен игрок-хост в мире."); return; }
            object inventory = GetPlayerInventory();
            if (inventory == null) { _status = T("Inventory unavailable.", "Инвентарь недоступен."); return; }
            // Checks the whole kit before inserting anything. For example, parts of 600 and 500
            // reach 1100 at the second part and stop with nothing added.
            int requested = 0;
            List<ItemEntry> resolved = new List<ItemEntry>();
            for (int i = 0; i < kit.Items.Count; i++)
            {
                NexusKitPart part = kit.Items[i];
                if (part == null || part.Count < 1 || part.Count > NexusKitWorkshop.MaxCount) { _status = T("Invalid kit item amount.", "Недопустимое количество в наборе."); return; }
                requested += part.Count;
                if (requested > 1000) { _status = T("Kit exceeds 1,000 items per action.", "Набор превышает 1 000 предметов за одно действие."); return; }
                ItemEntry entry = FindItemById(part.PrefabId);
                if (entry == null) { _status = T("Missing prefab: ", "Нет префаба: ") + part.PrefabId; return; }
                if ((!string.IsNullOrEmpty(part.CustomName) || !string.IsNullOrEmpty(part.CustomDescription)) && entry.MaxStack > 1) { _status = T("Named stack is unsupported: ", "Именованный стак не поддерживается: ") + part.PrefabId; return; }
                resolved.Add(entry);
            }
            // resolved has one entry per part in the same order, because any invalid part returned
            // above, so index i pairs each part with its entry.
            int added = 0;
            for (int i = 0; i < resolved.Count; i++)
            {
                NexusKitPart part = kit.Items[i];
                InventoryAddResult add = AddItemBatches(inventory, resolved[i], part.Count, Mathf.Clamp(part.Quality, 1, resolved[i].MaxQuality), NexusAdvancedData.CleanName(part.CustomName, NexusKitWorkshop.MaxNameLength), NexusAdvancedData.CleanDescription(part.CustomDescription, NexusKitWorkshop.MaxDescriptionLength));
                added += add.Added;
                // Stops at the first part that is not fully inserted. History records only what
                // was actually added, with quality and level set to 1.
                if (add.Added != part.Count)
                {
                    _status = T("Kit partially applied: ", "Набор добавлен частично: ") + added + "/" + requested + ". " + add.Reason;
                    if (added > 0) RecordNexusHistory("kit", kit.Name, added, 1, 1, string.Empty);
                    return;
                }
            }
            if (added > 0) RecordNexusHistory("kit", kit.Name, added, 1, 1, string.Empty);
            _status = T("Kit applied: ", "Набор добавлен: ") + kit.Name + " ×" + added;
        }

        /// <summary>
        /// Linear search with case-insensitive matching; the first matching entry is returned, or
        /// null if there is none.
        /// </summary>
        private ItemEntry FindItemById(string prefabId)
        {
            for (int i = 0; i < _itemEntries.Count; i++)
                if (string.Equals(_itemEntries[i].PrefabName, prefabId, StringComparison.OrdinalIgnoreCase)) return _itemEntries[i];
            return null;
        }
    }
}
