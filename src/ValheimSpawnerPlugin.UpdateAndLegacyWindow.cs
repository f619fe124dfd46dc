/*
 * Runs the plugin's per-frame logic and draws its IMGUI tools window. Update refreshes game
 * references and ticks the trash, network and native HUD subsystems. It then handles the open
 * toggle, the fly and creative hotkeys, a vitals refresh throttled to 0.1 s, Escape and the spawn
 * hotkeys. Every 4 s it retries catalogue loading until that succeeds. LateUpdate records
 * inventory visibility for the next frame's Escape check and frees the cursor while the HUD or
 * return prompt is showing. OnGUI draws the legacy window only when both the HUD and legacy tools
 * are open, and the admin toast otherwise. Shared fields such as _isOpen, _mainTab, the focus
 * flags and _selected tie these paths together.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// References are refreshed first, so the ticks and key checks below work with the current
        /// player and scene instances.
        /// </summary>
        private void Update()
        {
            RefreshGameReferences();
            TickTrashContext();
            TickNetwork();
            TickNativeHud();
            // A toggle key set to KeyCode.None never opens or closes the HUD.
            if (_toggleKey != null && _toggleKey.Value != KeyCode.None && Input.GetKeyDown(_toggleKey.Value))
                SetOpen(!_isOpen);

            // Fly and creative only toggle while the HUD is closed and no text input is active, so
            // typing Z or B elsewhere does not flip them.
            if (HasAdminAccess && _adminHotkeys && !_isOpen && _playerComponent != null && !OtherTextInputActive())
            {
                if (Input.GetKeyDown(KeyCode.Z))
                    SetAdminFly(!_adminFly);
                if (Input.GetKeyDown(KeyCode.B))
                    SetAdminCreative(!_adminCreative);
            }

            // Uses unscaled time, so the throttle ignores time scale. At unscaledTime 12.00 the
            // next run is due at 12.10, which caps vitals and adrenaline updates near ten per
            // second at any frame rate.
            if (_playerComponent != null && Time.unscaledTime >= _nextAdminRefresh)
            {
                _nextAdminRefresh = Time.unscaledTime + 0.10f;
                ApplyAdminVitals();
                UpdateAdminAdrenaline();
            }

            if (_isOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // The flag from the previous frame's LateUpdate also counts. So if the
                    // inventory was visible at the end of last frame, this Escape is spent on
                    // hiding it and the HUD stays open.
                    if (NativeInventoryIsVisible() || _inventoryVisibleLastFrame)
                    {
                        HideNativeInventory();
                        // Returning here also skips the spawn hotkeys and the periodic refresh for
                        // this frame.
                        return;
                    }

                    SetOpen(false);
                    return;
                }
                // The front-spawn hotkey needs all of these: native mode 0, legacy tools closed,
                // tab 0 or tab 6 with selection kind 1, and no focused text field. On tab 6 with
                // selection kind 0 it does nothing.
                if (_nativeMode == 0 && !_legacyToolsOpen && (_mainTab == 0 || (_mainTab == 6 && _catalogSelectionKind == 1)) &&
                    !_searchHasFocus && !_nameHasFocus && !OtherTextInputActive() && _spawnFrontKey.Value != KeyCode.None && Input.GetKeyDown(_spawnFrontKey.Value))
                    SpawnSelected(false);
                // The crosshair hotkey is gated by the same conditions, but passes true to
                // SpawnSelected.
                if (_nativeMode == 0 && !_legacyToolsOpen && (_mainTab == 0 || (_mainTab == 6 && _catalogSelectionKind == 1)) &&
                    !_searchHasFocus && !_nameHasFocus && !OtherTextInputActive() && _spawnAimKey.Value != KeyCode.None && Input.GetKeyDown(_spawnAimKey.Value))
                    SpawnSelected(true);
            }

            // Every 4 s references are reacquired and any catalogue that is not ready is built,
            // once its ZNetScene or ObjectDB instance exists. A catalogue whose ready flag is
            // already set is not rebuilt here.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 4f;
                RefreshGameReferences();
                if (!_catalogReady && _zNetSceneInstance != null)
                    RefreshCatalogue();
                if (!_itemCatalogReady && _objectDbInstance != null)
                    RefreshItemCatalogue();
            }
        }

        private void LateUpdate()
        {
            UpdateWorldSpawnMarkers();
            // Update reads this value on the next frame when deciding what Escape should close.
            _inventoryVisibleLastFrame = NativeInventoryIsVisible();
            if (_playerReturnPrompt != null && _playerReturnPrompt.activeInHierarchy)
                _playerReturnPrompt.transform.SetAsLastSibling();
            // The cursor is forced free in LateUpdate, after Update code may have locked it during
            // the frame.
            if (_isOpen || (_playerReturnPrompt != null && _playerReturnPrompt.activeInHierarchy))
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        private void OnGUI()
        {
            // The toast is drawn on both paths. The legacy window needs the HUD open and legacy
            // tools active.
            if (!_isOpen || !_legacyToolsOpen)
            {
                DrawAdminToast();
                return;
            }

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Width is capped at 980, and height at 820 on tab 7 or 760 otherwise. Neither may
            // exceed the screen minus 20 pixels, with floors of 320 by 260. On a 1280×720 screen
            // the window is 980 wide and min(760, 700) = 700 tall.
            float availableWidth = Mathf.Max(320f, Screen.width - 20f);
            float availableHeight = Mathf.Max(260f, Screen.height - 20f);
            _windowRect.width = Mathf.Min(980f, availableWidth);
            _windowRect.height = Mathf.Min(_mainTab == 7 ? 820f : 760f, availableHeight);
            // Clamping keeps the window on screen after a resize or drag. Max(0, …) stops the
            // range from inverting when the screen is smaller than the window.
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
            // GUI.Window returns the rect after dragging, and storing it back keeps the window's
            // position across frames.
            _windowRect = GUI.Window(731906, _windowRect, DrawWindow, "NEXUS ADMIN TOOLS");
            DrawAdminToast();
        }

        private void DrawAdminToast()
        {
            // The toast shows until _adminToastUntil in unscaled time. Null or empty text shows
            // nothing.
            if (string.IsNullOrEmpty(_adminToast) || Time.unscaledTime >= _adminToastUntil)
                return;

            // The box is 380 wide and centred, but its left edge never goes below 10 pixels.
            var rect = new Rect(Mathf.Max(10f, (Screen.width - 380f) * 0.5f), 55f, 380f, 38f);
            GUI.Box(rect, _adminToast);
        }

        private void DrawWindow(int windowId)
        {
            // While any pending action other than Poll awaits the server, the whole window is
            // replaced by this notice. Pending Poll actions alone do not block it.
            if (_pendingActions.Values.Any(p => p.Kind != AdminAction.Poll))
            {
                GUILayout.Label(T("Waiting for the server. Escape closes the window.", "Ожидание сервера. Escape закрывает окно."));
                return;
            }

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("SELNOVAN  /  " + T("Tools", "Инструменты"), GUILayout.Width(260f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(T("Wiki ↗", "Вики ↗"), GUILayout.Width(76f), GUILayout.Height(26f)))
            {
                // A failure to open the browser is caught, logged as a warning and shown in the
                // status line instead of breaking the GUI pass.
                try
                {
                    Application.OpenURL("https://valheim.fandom.com/wiki/Valheim_Wiki");
                    _status = T("Opening Valheim Wiki in your browser.", "Открываю Valheim Wiki в браузере.");
                }
                catch (Exception exception)
                {
                    Logger.LogWarning($"Could not open Valheim Wiki: {exception.Message}");
                    _status = T("Could not open the wiki link. Open it manually: valheim.fandom.com/wiki/Valheim_Wiki", "Не удалось открыть ссылку. Открой вручную: valheim.fandom.com/wiki/Valheim_Wiki");
                }
            }
            if (GUILayout.Button(_isRussian ? "RU / EN" : "EN / RU", GUILayout.Width(82f), GUILayout.Height(26f)))
            {
                // The flag flips before the status text is built, so T returns the message in the
                // newly chosen language. The choice is also written to config and saved.
                _isRussian = !_isRussian;
                _languageSetting.Value = _isRussian ? "Russian" : "English";
                TrySavePreferences();
                _status = T("Language changed to English.", "Язык изменён на русский.");
            }
            if (GUILayout.Button(T("Back", "Назад"), GUILayout.Width(115f), GUILayout.Height(26f)))
            {
                // The tab is reset to 0 before closing, so the HUD is rebuilt with the first tab
                // selected.
                _mainTab = 0;
                CloseLegacyTools();
            }
            GUILayout.EndHorizontal();

            DrawNexusAdvancedTabs();
            DrawNexusAdvancedPanel();

            GUILayout.EndVertical();
            // Only the top 24 pixels of the window act as a drag handle.
            GUI.DragWindow(new Rect(0f, 0f, _windowRect.width, 24f));
        }

        /// <summary>
        /// Leaves the legacy window for the HUD. As on a tab switch, the focus flags and IMGUI
        /// focus are cleared, so the spawn hotkeys work at once.
        /// </summary>
        private void CloseLegacyTools()
        {
            _legacyToolsOpen = false;
            _searchHasFocus = _nameHasFocus = false;
            GUI.FocusControl(string.Empty);
            RebuildNativeHud();
        }

        private void DrawMainTabButton(string title, int tab)
        {
            // The current tab is marked by square brackets around its title.
            if (GUILayout.Button(_mainTab == tab ? "[ " + title + " ]" : title, GUILayout.ExpandWidth(true), GUILayout.Height(30f)))
            {
                // The item amount resets only when moving between two different non-zero tabs, not
                // when entering or leaving tab 0.
                if (_mainTab != tab && tab > 0 && _mainTab > 0)
                    ResetItemAmountAfterSuccessfulAdd();
                _mainTab = tab;
                // On tabs 1–5, a selected item from another category is dropped unless all-item
                // search is on. For example, an item belonging to tab 3's category is cleared when
                // tab 2 is clicked.
                if (_mainTab > 0 && _mainTab < 6 && !_searchAllItems && _selectedItem != null && _selectedItem.Category != GetItemCategoryForTab(_mainTab))
                    _selectedItem = null;
                // Clearing both flags and IMGUI focus keeps a stale focus from blocking the spawn
                // hotkeys in Update.
                _searchHasFocus = false;
                _nameHasFocus = false;
                GUI.FocusControl(string.Empty);
                // The item catalogue loads on the first visit to an item tab if ObjectDB is
                // available, rather than waiting for the 4 s retry.
                if (_mainTab > 0 && _mainTab < 6 && !_itemCatalogReady && _objectDbInstance != null)
                    RefreshItemCatalogue();
            }
        }

        private void DrawCreaturePanel()
        {
            GUILayout.Label(T("Search by English name, Russian name, localized name or prefab ID.", "Поиск по английскому и русскому названию, локализованному имени или prefab ID."));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Search:", "Поиск:"), GUILayout.Width(62f));
            GUI.SetNextControlName("ValheimSpawner.CreatureSearch");
            _search = GUILayout.TextField(_search, GUILayout.MinWidth(220f), GUILayout.ExpandWidth(true));
            // The flag is recomputed on every draw from IMGUI's focused control name, and Update
            // reads it to suppress the spawn hotkeys while typing.
            _searchHasFocus = GUI.GetNameOfFocusedControl() == "ValheimSpawner.CreatureSearch";
            if (GUILayout.Button(T("Clear", "Очистить"), GUILayout.Width(80f)))
            {
                _search = string.Empty;
                GUI.FocusControl("ValheimSpawner.CreatureSearch");
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_creatureFavoritesOnly ? T("★ Favorites only", "★ Только избранное") : T("☆ Favorites only", "☆ Только избранное"), GUILayout.Width(178f)))
                _creatureFavoritesOnly = !_creatureFavoritesOnly;
            if (GUILayout.Button(T("Refresh catalogues", "Обновить каталоги"), GUILayout.Width(175f)))
                RefreshAvailableCatalogues();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            DrawCategoryButton(T("All", "Все"), 0);
            DrawCategoryButton(T("Regular", "Обычные"), 1);
            DrawCategoryButton(T("Bosses", "Боссы"), 2);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Biome:", "Биом:"), GUILayout.Width(58f));
            if (GUILayout.Button("◀", GUILayout.Width(34f)))
                _biomeFilter = (_biomeFilter - 1 + _biomeOptions.Length) % _biomeOptions.Length;
            GUILayout.Label(T(_biomeOptions[_biomeFilter], TranslateBiome(_biomeOptions[_biomeFilter])), GUILayout.Width(210f));
            if (GUILayout.Button("▶", GUILayout.Width(34f)))
                _biomeFilter = (_biomeFilter + 1) % _biomeOptions.Length;
            GUILayout.Label(T("Found: ", "Найдено: ") + BuildFilteredList(), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            _spawnTamed = GUILayout.Toggle(_spawnTamed, T("Spawn tamed (where supported)", "Призывать приручёнными (если поддерживается)"));

            GUILayout.Space(5f);
            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.ExpandHeight(true));
            // _filtered is rebuilt on every draw from _entries through MatchesFilters, so it
            // follows the current filters in catalogue order.
            _filtered.Clear();
            for (var index = 0; index < _entries.Count; index++)
            {
                var entry = _entries[index];
                if (!MatchesFilters(entry))
                    continue;

                _filtered.Add(entry);
                GUILayout.BeginHorizontal("box");
                if (GUILayout.Button(_favoriteCreatures.Contains(entry.PrefabName) ? "★" : "☆", GUILayout.Width(34f), GUILayout.Height(27f)))
                    ToggleCreatureFavorite(entry.PrefabName);
                if (GUILayout.Button(GetCreatureDisplayName(entry) + "  ·  " + entry.PrefabName, GUILayout.MinWidth(240f), GUILayout.ExpandWidth(true)))
                    _selected = entry;
                GUILayout.Label(entry.Category == CreatureCategory.Boss ? T("Boss", "Босс") : T("Regular", "Обычное"), GUILayout.Width(90f));
                GUILayout.Label(T(entry.BiomeLabel, TranslateBiomeList(entry.Biomes)), GUILayout.Width(180f));
                GUILayout.EndHorizontal();
                // The prefab row appears only under the entry whose reference equals _selected.
                if (_selected == entry)
                    GUILayout.Label(T("Prefab: ", "Prefab ID: ") + entry.PrefabName);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(5f);
            GUILayout.BeginVertical("box");
            if (_selected == null)
                GUILayout.Label(T("Select a creature from the list above.", "Выбери существо из списка выше."));
            else
            {
                GUILayout.Label(T("Selected: ", "Выбрано: ") + GetCreatureDisplayName(_selected));
                GUILayout.Label("Prefab ID: " + _selected.PrefabName);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Custom name (optional):", "Своё имя (необязательно):"), GUILayout.Width(205f));
            GUI.SetNextControlName("ValheimSpawner.CustomName");
            // The custom name is limited to MaxLocationNameLength characters by the text field.
            _customName = GUILayout.TextField(_customName, MaxLocationNameLength, GUILayout.MinWidth(220f), GUILayout.ExpandWidth(true));
            _nameHasFocus = GUI.GetNameOfFocusedControl() == "ValheimSpawner.CustomName";
            if (GUILayout.Button(T("Clear", "Очистить"), GUILayout.Width(80f)))
            {
                _customName = string.Empty;
                GUI.FocusControl("ValheimSpawner.CustomName");
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Count:", "Количество:"), GUILayout.Width(98f));
            // Count stays between 1 and 50.
            if (GUILayout.Button("−", GUILayout.Width(34f))) _count = Mathf.Max(1, _count - 1);
            GUILayout.Label(_count.ToString(), GUILayout.Width(40f));
            if (GUILayout.Button("+", GUILayout.Width(34f))) _count = Mathf.Min(50, _count + 1);

            GUILayout.Space(18f);
            GUILayout.Label(T("Level / stars:", "Уровень / звёзды:"), GUILayout.Width(140f));
            if (GUILayout.Button("−", GUILayout.Width(34f))) _level = Mathf.Max(1, _level - 1);
            // Level stays between 1 and 3, and stars are level minus one, so level 3 shows 2★.
            GUILayout.Label(_level + "  (" + (_level - 1) + "★)", GUILayout.Width(55f));
            if (GUILayout.Button("+", GUILayout.Width(34f))) _level = Mathf.Min(3, _level + 1);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // The spawn buttons are disabled with no selection. GUI.enabled is restored right
            // after so later controls stay usable.
            GUI.enabled = _selected != null;
            if (GUILayout.Button(T("Spawn in front", "Создать перед собой") + "  [" + _spawnFrontKey.Value + "]", GUILayout.Height(34f)))
                SpawnSelected(false);
            if (GUILayout.Button(T("Spawn at crosshair", "Создать под прицелом") + "  [" + _spawnAimKey.Value + "]", GUILayout.Height(34f)))
                SpawnSelected(true);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            DrawSpawnPreview();

            GUILayout.Space(4f);
            // The destructive controls stay hidden until this toggle is on.
            _showCreatureSafety = GUILayout.Toggle(_showCreatureSafety, T("Show cleanup / destructive commands", "Показать очистку / опасные команды"));
            if (_showCreatureSafety)
            {
                GUILayout.BeginVertical("box");
                GUILayout.Label(T("Kill nearby radius: ", "Радиус уничтожения: ") + GetKillRadius().ToString("0") + " m");
                _killIncludeTamed = GUILayout.Toggle(_killIncludeTamed, T("Include tamed creatures (unsafe)", "Включить приручённых существ (опасно)"));
                _killIncludeBosses = GUILayout.Toggle(_killIncludeBosses, T("Include bosses (unsafe)", "Включить боссов (опасно)"));
                // The background colour is saved and restored so that only the kill button is
                // tinted red.
                Color old = GUI.backgroundColor;
                GUI.backgroundColor = new Color(0.62f, 0.24f, 0.20f, 1f);
                if (GUILayout.Button(T("Kill all nearby creatures  [killall]", "Убить всех существ поблизости  [killall]"), GUILayout.Height(32f)))
                    KillNearbyCreatures();
                GUI.backgroundColor = old;
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();

            GUILayout.Label(_status, GUILayout.ExpandWidth(true));
            GUILayout.Label(T("F6: close HUD  ·  F7: spawn in front  ·  F8: spawn at crosshair. Player controls are disabled while the HUD is open.", "F6: закрыть HUD  ·  F7: создать перед собой  ·  F8: создать под прицелом. Управление персонажем отключено, пока открыт HUD."));
        }

    }
}
