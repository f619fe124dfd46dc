/*
 * Builds the Tools page of the in-game panel and installs the network hooks and peer checks that
 * admin actions depend on. The page is drawn from Unity UI controls placed on a fixed pixel grid,
 * and every button that changes state ends by calling RebuildNativeHud, so the page is redrawn
 * from fields such as _toolsSection, _reportPage, _historyPage and the kit-editing inputs rather
 * than updated in place. Kit, import and snapshot edits change _advanced first, call
 * SaveNexusAdvanced, and undo the change in memory if saving fails. InstallNetworkPatches hooks
 * new connections so that RegisterPeer can attach the RPC handlers to each peer.
 * AuthenticatedAdmin gates those handlers on the server.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    using BaseUnityPlugin = BepInEx.BaseUnityPlugin;
    using Object = UnityEngine.Object;
    using Text = UnityEngine.UI.Text;
    using UI = UnityEngine.UI;

    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a vertical-only scroll view that uses NexusScrollRect in place of the stock
        /// ScrollRect. The content's width follows the viewport and starts 500 px tall, so callers
        /// resize it to fit their rows.
        /// </summary>
        private static UI.ScrollRect HudScroll(Transform parent)
        {
            GameObject scrollObject = UI.DefaultControls.CreateScrollView(GUIManager.Instance.ValheimControlResources);
            scrollObject.name = "Nexus_Scroll";
            scrollObject.transform.SetParent(parent, false);
            UI.ScrollRect stock = scrollObject.GetComponent<UI.ScrollRect>();
            RectTransform content = stock.content;
            RectTransform viewport = stock.viewport;
            UI.Scrollbar vertical = stock.verticalScrollbar;
            UI.Scrollbar horizontal = stock.horizontalScrollbar;
            // DestroyImmediate removes the stock component before its replacement is added in the
            // same frame, whereas Destroy would only remove it at the end of the frame.
            Object.DestroyImmediate(stock);
            NexusScrollRect scroll = scrollObject.AddComponent<NexusScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.verticalScrollbar = vertical;
            scroll.horizontalScrollbar = horizontal;
            GUIManager.Instance.ApplyScrollRectStyle(scroll);
            // The horizontal bar is hidden and unlinked so the scroll rect no longer drives it.
            if (scroll.horizontalScrollbar != null)
            {
                scroll.horizontalScrollbar.gameObject.SetActive(false);
                scroll.horizontalScrollbar = null;
            }
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = UI.ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 180f;
            scroll.inertia = false;
            scroll.verticalScrollbarVisibility = UI.ScrollRect.ScrollbarVisibility.Permanent;
            scroll.viewport.anchorMin = Vector2.zero;
            scroll.viewport.anchorMax = Vector2.one;
            scroll.viewport.offsetMin = Vector2.zero;
            // The 16 px right inset keeps the permanent vertical scrollbar clear of the viewport.
            scroll.viewport.offsetMax = new Vector2(-16f, 0f);
            scroll.content.anchorMin = HudTopLeft;
            scroll.content.anchorMax = Vector2.one;
            scroll.content.pivot = HudTopLeft;
            scroll.content.anchoredPosition = Vector2.zero;
            // The -20 width with stretched horizontal anchors makes the content 20 px narrower
            // than its parent.
            scroll.content.sizeDelta = new Vector2(-20f, 500f);
            return scroll;
        }

        /// <summary>
        /// Positions a control from the top-left of its parent, with y counted downward. For
        /// example, y = 92 becomes anchoredPosition (x, -92), because Unity's anchored y grows
        /// upward.
        /// </summary>
        private static void HudPlace(Component control, float x, float y, float width, float height)
        {
            RectTransform rect = control.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = HudTopLeft;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void HudCaption(UI.Button button, string value)
        {
            if (button != null)
            {
                // This assumes the button has a Text child. A button without one would throw here.
                button.GetComponentInChildren<Text>().text = value;
            }
        }

        private static void HudHighlight(UI.Button button, bool active)
        {
            // ColorBlock is a struct, so it is copied, edited and assigned back. Editing
            // button.colors.normalColor in place would not reach the button.
            UI.ColorBlock colors = button.colors;
            colors.normalColor = active ? HudGold : Color.white;
            button.colors = colors;
        }

        /// <summary>
        /// Tears down the panel: it releases the input block, destroys the root object and forgets
        /// the canvas. It also clears the _hudDynamic callbacks so none of them refer to destroyed
        /// labels.
        /// </summary>
        private void DisposeNativeHud()
        {
            // The flag ensures BlockInput(false) is called only when this panel set the block, so
            // an unrelated block is left alone.
            if (_nativeInputBlocked)
            {
                GUIManager.BlockInput(false);
                _nativeInputBlocked = false;
            }
            if (_nativeHud != null)
            {
                Destroy(_nativeHud);
            }
            _nativeHud = null;
            _nativeCanvas = null;
            _hudDynamic.Clear();
        }

        private void ApplyNativeHudCanvasOrder(bool inventoryVisible)
        {
            if (_nativeCanvas == null)
            {
                return;
            }
            // Sorting is overridden only while the inventory is visible, so the panel draws above
            // it. Otherwise the canvas goes back to its inherited order.
            _nativeCanvas.overrideSorting = inventoryVisible;
            if (inventoryVisible)
            {
                // When inventoryVisible is false, the old sortingOrder is left in place, but it
                // has no effect once overrideSorting is off.
                _nativeCanvas.sortingOrder = 1000;
            }
        }

        /// <summary>
        /// Plays a short synthesized click from an AudioSource on the panel root. The source is
        /// created on first use, and nothing plays while no panel exists.
        /// </summary>
        private void PlayNativeButtonSound()
        {
            if (_nativeHud == null)
            {
                return;
            }

            const int sampleRate = 44100;
            const float duration = 0.045f;
            AudioSource source = _nativeHud.GetComponent<AudioSource>();
            if (source == null)
            {
                source = _nativeHud.AddComponent<AudioSource>();
            }
            source.playOnAwake = false;
            // spatialBlend 0 plays the click as 2D sound. ignoreListenerPause lets it play even
            // while the audio listener is paused.
            source.spatialBlend = 0f;
            source.volume = 0.22f;
            source.ignoreListenerPause = true;
            // The clip is built once and cached in _nativeClickClip for every later click.
            if (_nativeClickClip == null)
            {
                // CeilToInt(44100 × 0.045) = CeilToInt(1984.5) = 1985 mono samples.
                int count = Mathf.CeilToInt(sampleRate * duration);
                _nativeClickClip = AudioClip.Create("Nexus_SoftWoodClick", count, 1, sampleRate, false);
                float[] samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    float time = i / (float)sampleRate;
                    // The decay envelope falls from 1 at the start to about exp(-4.14) ≈ 0.016 by
                    // the last sample. The frequency term drops from 1850 at t = 0 to 1850 − 540 =
                    // 1310 at t = 0.045.
                    float envelope = Mathf.Exp(-92f * time);
                    float frequency = 1850f - 12000f * time;
                    samples[i] = Mathf.Sin(2f * Mathf.PI * frequency * time) * envelope * 0.32f;
                }
                _nativeClickClip.SetData(samples, 0);
            }
            source.PlayOneShot(_nativeClickClip);
        }

        /// <summary>
        /// Draws a row of section buttons and the legacy-window button, then fills the rest of the
        /// body with the page chosen by _toolsSection.
        /// </summary>
        private void BuildToolsPage()
        {
            Transform body = _nativeBody.transform;
            string[] sections = new string[]
            {
                T("Diagnostics", "Диагностика"),
                T("Equipment kits", "Наборы экипировки"),
                T("History", "История"),
                T("Radar", "Радар"),
            };
            for (int i = 0; i < sections.Length; i++)
            {
                // The loop variable is copied so each lambda keeps its own index. Without the
                // copy, every button would see the value i has after the loop ends.
                int section = i;
                // Buttons sit 212 px apart and are 204 px wide, which leaves an 8 px gap. The
                // legacy button's x of 848 is 4 × 212, so it continues the row.
                UI.Button sectionButton = HudButton(body, sections[i], i * 212f, 0f, 204f, 34f, () =>
                {
                    _toolsSection = section;
                    // Changing section resets _reportPage, because the Diagnostics and Radar
                    // reports share that page index.
                    _reportPage = 0;
                    RebuildNativeHud();
                });
                HudHighlight(sectionButton, i == _toolsSection);
            }
            HudButton(body, T("Legacy tools window", "Старое окно инструментов"), 848f, 0f, 204f, 34f, () =>
            {
                _legacyToolsOpen = true;
                _mainTab = 7;
            });
            // Section 1 shows kits, 0 shows diagnostics and 2 shows history. Any other value falls
            // through to Radar.
            if (_toolsSection == 1) BuildKitsPage(body);
            else if (_toolsSection == 0) BuildNativeDoctor(body);
            else if (_toolsSection == 2) BuildNativeHistory(body);
            else BuildNativeRadar(body);
        }

        /// <summary>
        /// Draws the kit editor. It has kit-level buttons, a scrolling list of the selected kit's
        /// items with per-row delete, and a side panel for the item chosen by _editingKitPart.
        /// </summary>
        private void BuildKitsPage(Transform body)
        {
            HudInput(body, _newKitName, 0f, 48f, 270f, 34f, NexusKitWorkshop.MaxNameLength,
                delegate(string value) { _newKitName = value; }, T("New kit name", "Название нового набора"), false);
            HudButton(body, T("Create kit", "Создать набор"), 278f, 48f, 140f, 34f, CreateNativeKit);
            NexusKit selected = null;
            if (_advanced.Kits.Count > 0)
            {
                // The index is clamped on every build, so it stays valid after kits are deleted.
                // For example, index 4 with 3 kits becomes 2.
                _activeKitIndex = Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1);
                selected = _advanced.Kits[_activeKitIndex];
                // Each entry reads like "Name · 12/100", showing the kit's item count against the
                // 100-row limit.
                HudDropdown(body, _advanced.Kits.Select(k => k.Name + " · " + k.Items.Count + "/100").ToArray(),
                    _activeKitIndex, 440f, 48f, 612f, delegate(int index)
                    {
                        _activeKitIndex = index;
                        RebuildNativeHud();
                    });
            }

            SyncKitWorkshop(selected);
            UI.Button capture = HudButton(body, T("Capture inventory + equipped", "Сохранить инвентарь + экипировку"), 0f, 92f, 370f, 36f, CaptureCurrentInventoryToKit);
            capture.interactable = selected != null;
            // The lambda captures the kit selected at build time. A rebuild after the selection
            // changes creates a new lambda.
            UI.Button apply = HudButton(body, T("Apply kit", "Применить набор"), 380f, 92f, 210f, 36f, () => ApplySelectedKit(selected));
            apply.interactable = selected != null;
            UI.Button duplicate = HudButton(body, T("Duplicate kit", "Копировать набор"), 600f, 92f, 220f, 36f, DuplicateNativeKit);
            duplicate.interactable = selected != null;
            UI.Button delete = HudButton(body, T("Delete kit", "Удалить набор"), 830f, 92f, 222f, 36f, DeleteNativeKit);
            delete.interactable = selected != null;

            HudInput(body, _kitRenameInput, 0f, 138f, 330f, 34f, NexusKitWorkshop.MaxNameLength,
                delegate(string value) { _kitRenameInput = value; }, T("Kit name", "Название набора"), false);
            UI.Button rename = HudButton(body, T("Rename", "Переименовать"), 340f, 138f, 180f, 34f, RenameNativeKit);
            rename.interactable = selected != null;
            // Export runs only when clicked. The button is disabled without a kit, so selected is
            // non-null here when clicked through the UI.
            UI.Button copy = HudButton(body, T("Copy JSON", "Копировать JSON"), 540f, 138f, 160f, 34f, () =>
            {
                GUIUtility.systemCopyBuffer = NexusKitWorkshop.Export(selected);
                _status = T("Kit JSON copied.", "JSON набора скопирован.");
            });
            copy.interactable = selected != null;
            HudButton(body, T("Import JSON", "Импорт JSON"), 710f, 138f, 160f, 34f, ImportNativeKit);
            HudButton(body, T("Verify save", "Проверить файл"), 880f, 138f, 172f, 34f, VerifyNativeSave);

            // With no kit, the page stops after the explanatory label, and no list or edit panel
            // is built.
            if (selected == null)
            {
                HudPlace(HudLabel(body, T("Create a kit or import its JSON from the clipboard.",
                    "Создайте набор или импортируйте его JSON из буфера обмена."), 19, null), 0f, 208f, BodyWidth, 80f);
                return;
            }

            UI.ScrollRect scroll = HudScroll(body);
            HudPlace(scroll, 0f, 190f, 670f, 400f);
            for (int i = 0; i < selected.Items.Count; i++)
            {
                int index = i;
                NexusKitPart part = selected.Items[i];
                ItemEntry item = FindItemById(part.PrefabId);
                string label = (item != null ? GetItemDisplayName(item) : part.PrefabId) +
                    " ×" + part.Count + " · Q" + part.Quality +
                    (string.IsNullOrEmpty(part.CustomName) ? "" : " [" + part.CustomName + "]");
                // Rows are 40 px tall on a 44 px pitch, and each row is paired with a 42 px delete
                // button at x 596.
                UI.Button row = HudButton(scroll.content, label, 0f, i * 44f, 590f, 40f, delegate
                {
                    BeginEditKitPart(selected, index);
                    RebuildNativeHud();
                });
                row.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                HudHighlight(row, _editingKitPart == index);
                HudButton(scroll.content, "×", 596f, i * 44f, 42f, 40f, () => RemoveNativeKitPart(selected, index));
            }
            // The content height fits the rows but is at least 60 px. For example, 3 items give
            // 132 and 0 items give 60.
            scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Math.Max(60, selected.Items.Count * 44));

            Transform panel = HudPanel(body, 700f, 190f, 352f, 400f);
            // The panel only edits when _editingKitPart points at an existing row. Otherwise, for
            // example after a deletion or with -1, it shows a hint.
            if (_editingKitPart >= 0 && _editingKitPart < selected.Items.Count)
            {
                HudPlace(HudLabel(panel, T("Count", "Количество"), 17), 0f, 4f, 120f, 28f);
                HudIntegerInput(panel, 130f, 0f, 110f, 1, NexusKitWorkshop.MaxCount, delegate
                {
                    // Count text that fails to parse reads as 1.
                    return int.TryParse(_kitPartCountInput, out int value) ? value : 1;
                }, delegate(int value) { _kitPartCountInput = value.ToString(CultureInfo.InvariantCulture); });
                // The upper quality bound comes from the catalogue entry's MaxQuality. It is 1
                // when the prefab is not found, and never below 1.
                int max = Math.Max(1, FindItemById(selected.Items[_editingKitPart].PrefabId)?.MaxQuality ?? 1);
                HudPlace(HudLabel(panel, T("Quality", "Качество"), 17), 0f, 50f, 120f, 28f);
                HudIntegerInput(panel, 130f, 46f, 110f, 1, max, delegate
                {
                    return int.TryParse(_kitPartQualityInput, out int value) ? value : 1;
                }, delegate(int value) { _kitPartQualityInput = value.ToString(CultureInfo.InvariantCulture); });
                Text limit = HudLabel(panel, "", 16);
                HudPlace(limit, 252f, 50f, 100f, 28f);
                // Registered in _hudDynamic so the label is built from the current quality text,
                // for example "3 of 4", instead of the value at build time.
                _hudDynamic.Add(() => limit.text = _kitPartQualityInput + T(" of ", " из ") + max);
                HudInput(panel, _kitPartNameInput, 0f, 94f, 352f, 34f, 48,
                    delegate(string value) { _kitPartNameInput = value; }, T("Custom name", "Своё имя"), false);
                HudInput(panel, _kitPartDescriptionInput, 0f, 138f, 352f, 126f, 500,
                    delegate(string value) { _kitPartDescriptionInput = value; }, T("Custom description", "Своё описание"), true);
                HudButton(panel, T("Save item", "Сохранить предмет"), 0f, 280f, 352f, 36f, SaveNativeKitPart);
            }
            else
            {
                HudPlace(HudLabel(panel, T("Select an item to edit count, quality, name and description.",
                    "Выберите предмет для изменения количества, качества, имени и описания."), 18), 0f, 0f, 352f, 150f);
            }
            HudPlace(HudLabel(body, T("Up to 100 item rows. Capture replaces the selected kit; equipped items are included once.",
                "До 100 строк. Сохранение инвентаря заменяет содержимое выбранного набора; экипировка записывается один раз."), 16), 0f, 608f, BodyWidth, 42f);
        }

        /// <summary>
        /// Adds a deep copy of the active kit under a name that does not clash with the others and
        /// selects it. Nothing happens while saving is blocked, when there are no kits, or when 25
        /// kits already exist.
        /// </summary>
        private void DuplicateNativeKit()
        {
            if (_advancedSaveBlocked || _advanced.Kits.Count == 0 || _advanced.Kits.Count >= 25)
            {
                return;
            }
            NexusKit source = _advanced.Kits[Mathf.Clamp(_activeKitIndex, 0, _advanced.Kits.Count - 1)];
            NexusKit copy = NexusKitWorkshop.DeepCopy(source);
            copy.Name = NexusKitWorkshop.UniqueName(copy.Name, _advanced.Kits);
            _advanced.Kits.Add(copy);
            // The copy is added before saving so it is written to disk. If the save fails, it is
            // removed again so memory matches the file.
            if (!SaveNexusAdvanced()) _advanced.Kits.Remove(copy);
            else
            {
                _activeKitIndex = _advanced.Kits.Count - 1;
                RebuildNativeHud();
            }
        }

        /// <summary>
        /// Reads a kit from the clipboard as JSON and adds it under a unique name, with the same
        /// 25-kit cap and rollback on save failure as duplication. A rejected import only reports
        /// the reason in _status.
        /// </summary>
        private void ImportNativeKit()
        {
            if (_advancedSaveBlocked || _advanced.Kits.Count >= 25)
            {
                return;
            }
            if (!NexusKitWorkshop.TryImport(GUIUtility.systemCopyBuffer, out NexusKit kit, out string reason))
            {
                _status = T("Kit import rejected: ", "Импорт отклонён: ") + reason;
                return;
            }
            kit.Name = NexusKitWorkshop.UniqueName(kit.Name, _advanced.Kits);
            _advanced.Kits.Add(kit);
            if (!SaveNexusAdvanced()) _advanced.Kits.Remove(kit);
            else
            {
                _activeKitIndex = _advanced.Kits.Count - 1;
                RebuildNativeHud();
            }
        }

        /// <summary>
        /// Reloads the save file from _advancedDataPath and compares its persisted content with the
        /// in-memory data. The &amp;&amp; skips the comparison when loading fails.
        /// </summary>
        private void VerifyNativeSave()
        {
            _status = TryLoadAdvancedFile(_advancedDataPath, out NexusAdvancedData data, out string failure) &&
                _advanced.SamePersistedContent(data)
                ? T("Saved data matches.", "Данные совпадают с сохранённым файлом.")
                : T("Save verification failed: ", "Ошибка проверки: ") + failure;
        }

        /// <summary>
        /// Diagnostics page: filters catalogue prefabs by name, lets one be picked, and shows the
        /// report paged by BuildNativeReport.
        /// </summary>
        private void BuildNativeDoctor(Transform body)
        {
            HudInput(body, _doctorSearch, 0f, 52f, 430f, 34f, 128,
                delegate(string value) { _doctorSearch = value; _doctorItemIndex = 0; }, T("Filter prefab ID", "Поиск prefab ID"), false);
            HudButton(body, T("Find", "Найти"), 440f, 52f, 140f, 34f, RebuildNativeHud);
            // A null search is treated as empty, so every entry matches.
            ItemEntry[] matches = _itemEntries.Where(e => ContainsIgnoreCase(e.PrefabName, _doctorSearch ?? "")).ToArray();
            if (matches.Length > 0)
            {
                _doctorItemIndex = Mathf.Clamp(_doctorItemIndex, 0, matches.Length - 1);
                HudDropdown(body, matches.Select(e => e.PrefabName).ToArray(), _doctorItemIndex, 600f, 52f, 452f,
                    delegate(int index) { _doctorItemIndex = index; });
            }
            HudButton(body, T("Run diagnostics", "Проверить"), 0f, 100f, 510f, 36f, () =>
            {
                // _doctorItemIndex was clamped against this same matches array during the build,
                // and the dropdown only sets indices from it.
                _doctorReport = matches.Length == 0 ? T("Nothing found.", "Ничего не найдено.") : InspectItemPrefab(matches[_doctorItemIndex]);
                _reportPage = 0;
                RebuildNativeHud();
            });
            HudButton(body, T("Copy report", "Копировать отчёт"), 542f, 100f, 510f, 36f, () => GUIUtility.systemCopyBuffer = _doctorReport);
            BuildNativeReport(body, _doctorReport, 158f);
        }

        /// <summary>
        /// History page: filters the saved records by text and kind, and shows eight per page with
        /// Reuse buttons and page arrows.
        /// </summary>
        private void BuildNativeHistory(Transform body)
        {
            HudInput(body, _historyFilter, 0f, 52f, 510f, 34f, 128,
                delegate(string value) { _historyFilter = value; _historyPage = 0; }, T("Filter history", "Поиск в истории"), false);
            HudButton(body, T("Find", "Найти"), 520f, 52f, 140f, 34f, RebuildNativeHud);
            HudDropdown(body, new[] { T("All", "Все"), T("Items", "Предметы"), T("Creatures", "Существа"), T("Kits", "Наборы") },
                _historyKindFilter, 680f, 52f, 372f, delegate(int value)
                {
                    _historyKindFilter = value;
                    _historyPage = 0;
                    RebuildNativeHud();
                });
            // These values follow the dropdown order, so index 2 (Creatures) matches Kind
            // "creature". Index 0 never reads the array because the `_historyKindFilter == 0` test
            // short-circuits.
            string[] kinds = { "", "item", "creature", "kit" };
            string filter = _historyFilter ?? "";
            NexusHistoryRecord[] matches = _advanced.History.Where(r =>
                r != null && (_historyKindFilter == 0 || r.Kind == kinds[_historyKindFilter]) &&
                (string.IsNullOrWhiteSpace(filter) || ContainsIgnoreCase(r.PrefabId, filter) ||
                 ContainsIgnoreCase(r.CustomName, filter) || ContainsIgnoreCase(r.CustomDescription, filter))).ToArray();
            // This is ceil(n / 8) with a minimum of 1. For example, 17 records give (17 + 7) / 8 =
            // 3 pages, and 0 give 1.
            int pages = Math.Max(1, (matches.Length + 7) / 8);
            // The arrows below change _historyPage without bounds. This clamp on the next build
            // pulls it back, for example -1 to 0.
            _historyPage = Mathf.Clamp(_historyPage, 0, pages - 1);
            int row = 0;
            foreach (NexusHistoryRecord record in matches.Skip(_historyPage * 8).Take(8))
            {
                HudPlace(HudLabel(body, record.Utc + " · " + record.Kind + " · " + record.PrefabId + " ×" + record.Count, 17), 0f, 110f + row * 56f, 850f, 48f);
                // Kit records get no Reuse button.
                if (record.Kind != "kit")
                {
                    HudButton(body, T("Reuse", "Повторить"), 880f, 110f + row * 56f, 172f, 36f, delegate
                    {
                        LoadHistoryControls(record);
                        _nativeMode = 0;
                        RebuildNativeHud();
                    });
                }
                row++;
            }
            // Rows start at y 110 with a 56 px pitch, so the last of eight rows ends at 110 + 7 ×
            // 56 + 48 = 550, above the arrows at 594.
            HudButton(body, "◀", 0f, 594f, 52f, 34f, () => { _historyPage--; RebuildNativeHud(); });
            HudPlace(HudLabel(body, T("Entries: ", "Записей: ") + matches.Length + " · " + (_historyPage + 1) + "/" + pages, 17), 70f, 600f, 900f, 30f);
            HudButton(body, "▶", 1000f, 594f, 52f, 34f, () => { _historyPage++; RebuildNativeHud(); });
        }

        /// <summary>
        /// Radar page: shows when the baseline catalogue snapshot was taken and lets the user
        /// compare against it or replace it. Results are paged through BuildNativeReport.
        /// </summary>
        private void BuildNativeRadar(Transform body)
        {
            HudPlace(HudLabel(body, T("Baseline: ", "Базовый снимок: ") + (_advanced.SnapshotUtc ?? "—"), 18, HudGold), 0f, 52f, BodyWidth, 32f);
            HudButton(body, T("Compare catalogues", "Сравнить каталоги"), 0f, 100f, 340f, 36f, () =>
            {
                _radarReport = CompareCatalogues();
                _reportPage = 0;
                RebuildNativeHud();
            });
            HudButton(body, T("Save snapshot", "Сохранить снимок"), 356f, 100f, 340f, 36f, () =>
            {
                // The old snapshot and its time are kept so they can be restored if the save
                // fails. In that case the report is left unchanged.
                List<NexusCatalogueRecord> previousSnapshot = _advanced.Snapshot;
                string previousSnapshotUtc = _advanced.SnapshotUtc;
                _advanced.Snapshot = BuildCatalogueSnapshot();
                _advanced.SnapshotUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
                if (!SaveNexusAdvanced())
                {
                    _advanced.Snapshot = previousSnapshot;
                    _advanced.SnapshotUtc = previousSnapshotUtc;
                    return;
                }
                _radarReport = T("Snapshot saved.", "Снимок сохранён.");
                _reportPage = 0;
                RebuildNativeHud();
            });
            HudButton(body, T("Copy comparison", "Копировать сравнение"), 712f, 100f, 340f, 36f, () => GUIUtility.systemCopyBuffer = _radarReport);
            BuildNativeReport(body, _radarReport, 158f);
        }

        /// <summary>
        /// Splits a report into lines and shows 16 per page, using the shared _reportPage. Carriage
        /// returns are dropped first so CRLF text splits cleanly on '\n'.
        /// </summary>
        private void BuildNativeReport(Transform body, string report, float y)
        {
            string[] lines = (report ?? "").Replace("\r", "").Split('\n');
            // For example, 40 lines give (40 + 15) / 16 = 3 pages. A null or empty report still
            // gives one blank page.
            int pages = Math.Max(1, (lines.Length + 15) / 16);
            _reportPage = Mathf.Clamp(_reportPage, 0, pages - 1);
            HudPlace(HudLabel(body, string.Join("\n", lines.Skip(_reportPage * 16).Take(16)), 17), 0f, y, BodyWidth, 420f);
            HudButton(body, "◀", 0f, 594f, 52f, 34f, () => { _reportPage--; RebuildNativeHud(); });
            HudPlace(HudLabel(body, (_reportPage + 1) + "/" + pages, 17), 70f, 600f, 900f, 30f);
            HudButton(body, "▶", 1000f, 594f, 52f, 34f, () => { _reportPage++; RebuildNativeHud(); });
        }

        /// <summary>
        /// True on a host or server when a local player exists. On a client, it also needs a
        /// remembered connection that is still before _accessUntil and is the same RPC object as
        /// the current server peer's.
        /// </summary>
        private bool HasAdminAccess => ZNet.instance != null && Player.m_localPlayer != null &&
            (ZNet.instance.IsServer() || (_serverConnection != null && Time.unscaledTime < _accessUntil &&
             ZNet.instance.GetServerPeer()?.m_rpc == _serverConnection));

        /// <summary>
        /// The connection and ghost-mode postfixes are applied unconditionally. The walking, jump
        /// and dodge prefixes are applied only when AccessTools resolves the method with that exact
        /// parameter list, and are skipped otherwise.
        /// </summary>
        private void InstallNetworkPatches()
        {
            _harmony.Patch(
                AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(ConnectionPostfix)));
            _harmony.Patch(
                AccessTools.Method(typeof(Player), "InGhostMode"),
                postfix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(GhostModePostfix)));
            _harmony.Patch(
                AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }),
                postfix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(GhostEnemyPostfix)));
            MethodInfo frozenWalking = AccessTools.Method(typeof(Character), "UpdateWalking", new[] { typeof(float) });
            if (frozenWalking != null)
            {
                _harmony.Patch(frozenWalking,
                    prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(FrozenWalkingPrefix)));
            }
            MethodInfo frozenJump = AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) });
            if (frozenJump != null)
            {
                _harmony.Patch(frozenJump,
                    prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(FrozenJumpPrefix)));
            }
            MethodInfo frozenDodge = AccessTools.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
            if (frozenDodge != null)
            {
                _harmony.Patch(frozenDodge,
                    prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(FrozenDodgePrefix)));
            }
        }

        /// <summary>
        /// Harmony fills __0 with the first argument of ZNet.OnNewConnection. The static patch
        /// forwards it to the running plugin instance, if there is one.
        /// </summary>
        private static void ConnectionPostfix(ZNetPeer __0)
        {
            _activeInstance?.RegisterPeer(__0);
        }

        /// <summary>
        /// Attaches the four ZPackage RPC handlers to one peer's connection. A peer without an RPC
        /// object is ignored.
        /// </summary>
        private void RegisterPeer(ZNetPeer peer)
        {
            if (peer?.m_rpc == null)
            {
                return;
            }
            peer.m_rpc.Register<ZPackage>(RequestRpc, ReceiveRequest);
            peer.m_rpc.Register<ZPackage>(ReplyRpc, ReceiveReply);
            peer.m_rpc.Register<ZPackage>(CleanupOwnerRpc, ReceiveOwnerCleanup);
            peer.m_rpc.Register<ZPackage>(TargetCommandRpc, ReceiveTargetCommand);
        }

        /// <summary>
        /// Returns the peer behind an incoming RPC only on the server, and only when that peer is
        /// ready, its socket is connected, and its host name is on the server's admin list.
        /// Otherwise it returns null.
        /// </summary>
        private ZNetPeer AuthenticatedAdmin(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || rpc == null)
            {
                return null;
            }
            // The peer is matched by reference on its RPC object, so only the connection that sent
            // the call can match.
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || !peer.IsReady() || peer.m_socket == null || !peer.m_socket.IsConnected() ||
                !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                return null;
            }
            return peer;
        }
    }
}
