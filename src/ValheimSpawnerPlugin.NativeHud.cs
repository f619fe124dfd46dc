/*
 * Draws the plugin's admin window as a Jotunn wood panel built from Unity UI, plus an IMGUI editor
 * for one kit entry, and decides which game input may pass while the window is open. TickNativeHud
 * runs the window each time it is called: it closes it when admin access or the local player is
 * lost, builds the panel on first use, rescales it, and rebuilds the page when _hudDirty is set or
 * refreshes the catalogue list when _listDirty is set. BuildNativePage destroys the previous
 * "Nexus_" children and builds the catalogue, admin or tools page according to _nativeMode. Most
 * button callbacks only change state and call RebuildNativeHud, so the next tick redraws.
 * _hudDynamic holds closures that are re-run every quarter second to update live labels.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Debug = UnityEngine.Debug;
using Toggle = UnityEngine.UI.Toggle;


namespace SelnoVan.ValheimSpawner
{
	public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
	{
	    /// <summary>
	    /// Draws the editor for kit entry _editingKitPart and, on Save, checks the text fields and
	    /// commits an edited copy of the kit. An out-of-range index draws nothing and leaves
	    /// _editingKitPart unchanged, while a null entry resets it to -1.
	    /// </summary>
	    private void DrawKitPartEditor(NexusKit kit)
	    {
	        SyncKitWorkshop(kit);
	        if (_editingKitPart < 0 || _editingKitPart >= kit.Items.Count) { return; }
	        var part = kit.Items[_editingKitPart];
	        if (part == null) { _editingKitPart = -1; return; }
	        GUILayout.BeginVertical("box");
	        GUILayout.Label(T("Edit item: ", "Редактировать предмет: ") + part.PrefabId);
	        GUILayout.BeginHorizontal();
	        GUILayout.Label(T("Count (1–9999):", "Количество (1–9999):"), GUILayout.Width(140f));
	        GUI.SetNextControlName("ValheimNexus.KitPartCount");
	        // The four-character limit caps typed counts at 9999. The parse below still checks the
	        // value against NexusKitWorkshop.MaxCount.
	        _kitPartCountInput = GUILayout.TextField(_kitPartCountInput, 4, GUILayout.Width(75f));
	        // Each field adds to _nameHasFocus (set by the kit name field above), so any focused
	        // field of the editor counts as text input.
	        _nameHasFocus |= GUI.GetNameOfFocusedControl() == "ValheimNexus.KitPartCount";
	        GUILayout.Label(T("Quality (1–10):", "Качество (1–10):"), GUILayout.Width(145f));
	        GUI.SetNextControlName("ValheimNexus.KitPartQuality");
	        // Two characters allow up to 99. The parse below narrows this to
	        // 1..ExtendedNonWeaponQualityCap.
	        _kitPartQualityInput = GUILayout.TextField(_kitPartQualityInput, 2, GUILayout.Width(65f));
	        _nameHasFocus |= GUI.GetNameOfFocusedControl() == "ValheimNexus.KitPartQuality";
	        GUILayout.EndHorizontal();
	        GUILayout.Label(T("Custom name (empty = default):", "Своё имя (пустое = обычное):"));
	        GUI.SetNextControlName("ValheimNexus.KitPartName");
	        _kitPartNameInput = GUILayout.TextField(_kitPartNameInput, NexusKitWorkshop.MaxNameLength, GUILayout.ExpandWidth(true));
	        _nameHasFocus |= GUI.GetNameOfFocusedControl() == "ValheimNexus.KitPartName";
	        GUILayout.Label(T("Custom description (empty = default):", "Своё описание (пустое = обычное):"));
	        GUI.SetNextControlName("ValheimNexus.KitPartDescription");
	        _kitPartDescriptionInput = GUILayout.TextArea(_kitPartDescriptionInput, NexusKitWorkshop.MaxDescriptionLength, GUILayout.MinHeight(62f));
	        _nameHasFocus |= GUI.GetNameOfFocusedControl() == "ValheimNexus.KitPartDescription";
	        GUILayout.BeginHorizontal();
	        if (GUILayout.Button(T("Save Item", "Сохранить предмет"), GUILayout.Height(30f)))
	        {
	            int count; int quality;
	            // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and an
	            // empty field all fail to parse. "0" parses but fails the count < 1 test. Both
	            // count and quality must pass before anything is saved.
	            if (!int.TryParse(_kitPartCountInput, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out count) ||
	                count < 1 || count > NexusKitWorkshop.MaxCount || !int.TryParse(_kitPartQualityInput, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out quality) || quality < 1 || quality > ExtendedNonWeaponQualityCap)
	                _status = T("Invalid count or quality.", "Недопустимое количество или качество.");
	            else if (_advancedSaveBlocked) _status = T("Saving is blocked.", "Сохранение заблокировано.");
	            else
	            {
	                // After cleaning, an empty name or description keeps the default shown by the
	                // label above.
	                var cleanName = NexusAdvancedData.CleanName(_kitPartNameInput, NexusKitWorkshop.MaxNameLength);
	                var description = NexusAdvancedData.CleanDescription(_kitPartDescriptionInput, NexusKitWorkshop.MaxDescriptionLength);
	                var item = FindItemById(part.PrefabId);
	                // && binds tighter than ||. The entry is rejected when the prefab is found and
	                // either custom text is set on an item with MaxStack above 1, or the quality
	                // exceeds the item's MaxQuality. For example, a custom name on a stackable
	                // material is refused. An unknown prefab (item null) skips this check and
	                // relies on Validate.
	                if (item != null && ((cleanName.Length > 0 || description.Length > 0) && item.MaxStack > 1 || quality > item.MaxQuality))
	                    _status = T("Item stack/quality settings are incompatible with this Prefab.", "Размер стака или качество несовместимы с этим Prefab.");
	                else
	                {
	                    // The edits go into a deep copy, so a failed validation or failed save
	                    // leaves the live kit object unchanged.
	                    var candidate = NexusKitWorkshop.DeepCopy(kit);
	                    var candidatePart = candidate.Items[_editingKitPart];
	                    candidatePart.Count = count;
	                    candidatePart.Quality = quality;
	                    candidatePart.CustomName = cleanName;
	                    candidatePart.CustomDescription = description;
	                    string reason;
	                    if (!NexusKitWorkshop.Validate(candidate, out reason)) _status = reason;
	                    else
	                    {
	                        // The index is captured so that the same slot that received the
	                        // candidate gets the original kit back if saving fails.
	                        var kitIndex = _activeKitIndex;
	                        _advanced.Kits[kitIndex] = candidate;
	                        if (!SaveNexusAdvanced()) _advanced.Kits[kitIndex] = kit;
	                        else { _status = T("Kit entry updated.", "Предмет в наборе обновлён."); _workshopKit = candidate; _editingKitPart = -1; }
	                    }
	                }
	            }
	        }
	        // Cancel only closes the editor. The typed field values are left as they are.
	        if (GUILayout.Button(T("Cancel", "Отмена"), GUILayout.Height(30f))) _editingKitPart = -1;
	        GUILayout.EndHorizontal();
	        GUILayout.EndVertical();
	    }

	    /// <summary>
	    /// Joins every value that affects which catalogue rows are listed and on which page.
	    /// BuildNativePage compares this key with _nativeListKey to keep the scroll position only
	    /// when the view is unchanged.
	    /// </summary>
	    private string CatalogueViewKey
	    {
	        get
	        {
	            return _mainTab + ":" + _catalogPage + ":" + _search + ":" + _itemSearch + ":" + _globalSearch + ":" + _categoryFilter + ":" + _biomeFilter + ":" +
	                _searchAllItems + ":" + _globalFavoritesOnly + ":" + _creatureFavoritesOnly + ":" + _itemFavoritesOnly;
	        }
	    }

	    /// <summary>
	    /// Returns true while a focused uGUI InputField is selected, the chat has focus, or the
	    /// console or TextInput dialog is visible.
	    /// </summary>
	    private bool OtherTextInputActive()
	    {
	        var eventSystem = EventSystem.current;
	        if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
	        {
	            var field = eventSystem.currentSelectedGameObject.GetComponent<InputField>();
	            if (field != null && field.isFocused) return true;
	        }
	        return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
	    }

	    /// <summary>
	    /// Reads Jotunn's static InputBlockRequests counter by reflection, whether it is public or
	    /// not. A missing field or a non-int value reads as false. Any positive count means some
	    /// caller currently holds an input block.
	    /// </summary>
	    private static bool OtherGuiInputBlocked()
	    {
	        var field = typeof(GUIManager).GetField("InputBlockRequests", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
	        var value = field?.GetValue(null);
	        return value is int requests && requests > 0;
	    }

	    /// <summary>
	    /// On close, a UI selection inside the HUD is cleared so that a focused field does not keep
	    /// the keyboard, and both the panel and the legacy tools are hidden.
	    /// </summary>
	    private void SetNativeHudOpen(bool open)
	    {
	        if (!open)
	        {
	            var eventSystem = EventSystem.current;
	            if (eventSystem != null && eventSystem.currentSelectedGameObject != null && _nativeHud != null &&
	                eventSystem.currentSelectedGameObject.transform.IsChildOf(_nativeHud.transform))
	                eventSystem.SetSelectedGameObject(null);
	            if (_nativeHud != null) _nativeHud.SetActive(false);
	            _legacyToolsOpen = false;
	        }
	        // BlockInput is called only when the state changes, so repeated calls with the same
	        // value never add or remove extra block requests.
	        if (_nativeInputBlocked != open)
	        {
	            GUIManager.BlockInput(open);
	            _nativeInputBlocked = open;
	        }
	        _hudDirty = true;
	    }

	    private void RebuildNativeHud()
	    {
	        _hudDirty = true;
	        _listDirty = true;
	    }

	    /// <summary>
	    /// Any exception is logged at debug level and treated as "inventory hidden".
	    /// </summary>
	    private bool NativeInventoryIsVisible()
	    {
	        try
	        {
	            return InventoryGui.IsVisible();
	        }
	        catch (Exception ex)
	        {
	            Logger.LogDebug("Could not read the native inventory visibility: " + ex.Message);
	            return false;
	        }
	    }

	    /// <summary>
	    /// Only ZInput methods qualify. While the inventory is visible, every ZInput call passes
	    /// except the close shortcuts, so GetButtonDown("Use") is refused. Otherwise only
	    /// GetButtonDown for Inventory, JoyInventory or JoyButtonY passes, and only when no text
	    /// editor is focused, which lets the inventory key open the inventory.
	    /// </summary>
	    private bool ShouldAllowHudInventoryInput(MethodBase originalMethod, object[] args)
	    {
	        if (originalMethod?.DeclaringType == null || originalMethod.DeclaringType.Name != "ZInput") return false;
	        if (NativeInventoryIsVisible()) return !IsInventoryCloseShortcut(originalMethod, args);
	        if (NexusTextEditorFocused() || originalMethod.Name != "GetButtonDown" || args == null || args.Length == 0) return false;
	        var button = args[0] as string;
	        return button == "Inventory" || button == "JoyInventory" || button == "JoyButtonY";
	    }

	    /// <summary>
	    /// JoyButtonB and Use count as close keys here, but they are not opening keys in
	    /// ShouldAllowHudInventoryInput.
	    /// </summary>
	    private static bool IsInventoryCloseShortcut(MethodBase originalMethod, object[] args)
	    {
	        if (originalMethod?.DeclaringType == null || originalMethod.DeclaringType.Name != "ZInput" || originalMethod.Name != "GetButtonDown" || args == null || args.Length == 0) return false;
	        var button = args[0] as string;
	        return button == "Inventory" || button == "JoyInventory" || button == "JoyButtonB" || button == "JoyButtonY" || button == "Use";
	    }

	    /// <summary>
	    /// Same checks as OtherTextInputActive without the TextInput dialog.
	    /// </summary>
	    private bool NexusTextEditorFocused()
	    {
	        var eventSystem = EventSystem.current;
	        if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
	        {
	            var field = eventSystem.currentSelectedGameObject.GetComponent<InputField>();
	            if (field != null && field.isFocused) return true;
	        }
	        return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible();
	    }

	    /// <summary>
	    /// A failure is logged and reported through _status instead of propagating.
	    /// </summary>
	    private void HideNativeInventory()
	    {
	        try
	        {
	            var inventory = InventoryGui.instance;
	            if (inventory != null) inventory.Hide();
	        }
	        catch (Exception ex)
	        {
	            Logger.LogWarning("Could not close inventory while Nexus HUD is active: " + ex.Message);
	            _status = T("Could not close the inventory.", "Не удалось закрыть инвентарь.");
	        }
	    }

	    private void TickNativeHud()
	    {
	        TickPlayerReturnPrompt();
	        // This runs before the _isOpen gate, so losing admin access, having no local player or
	        // dying closes the window within the same tick.
	        if (_isOpen && (!HasAdminAccess || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())) SetOpen(false);
	        // Headless instances have no UI to draw.
	        if (!_isOpen || GUIManager.IsHeadless()) return;
	        if (GUIManager.Instance == null || GUIManager.CustomGUIBack == null) return;
	        try
	        {
	            if (_nativeHud == null) BuildNativeHud();
	            // While the legacy tools are open, the panel stays hidden and layout, rebuilding
	            // and refresh are all skipped.
	            _nativeHud.SetActive(!_legacyToolsOpen);
	            if (_legacyToolsOpen) return;
	            ApplyNativeHudCanvasOrder(NativeInventoryIsVisible());
	            // The whole panel stops taking clicks while any pending action has a non-default
	            // Kind.
	            _nativeHud.GetComponent<CanvasGroup>().interactable = !_pendingActions.Values.Any(p => p.Kind != default);
	            var parent = _nativeRect.parent as RectTransform;
	            // A parent size of 1 or less is treated as not yet laid out, and the screen size
	            // is used instead.
	            float width = parent != null && parent.rect.width > 1f ? parent.rect.width : Screen.width;
	            float height = parent != null && parent.rect.height > 1f ? parent.rect.height : Screen.height;
	            // The scale never exceeds 1 and is floored at 0.25 below. For example, if width -
	            // 24 equals 0.8 × HudWidth and the height ratio is 0.9, the scale is 0.8.
	            float scale = Mathf.Min(1f, (width - 24f) / HudWidth, (height - 32f) / HudHeight);
	            _nativeRect.localScale = Vector3.one * Mathf.Max(0.25f, scale);
	            // The position is clamped again after every scale change, so a smaller screen
	            // pulls the panel back into view.
	            _nativeRect.anchoredPosition = NexusHudDragHandler.Clamp(_nativeRect, _nativeRect.anchoredPosition);
	            // BuildCataloguePage ends by setting _listDirty, so a rebuilt catalogue page is
	            // filled in the same tick. The list refresh runs only in mode 0.
	            if (_hudDirty) BuildNativePage();
	            if (_listDirty && _nativeMode == 0) RefreshNativeCatalogue();
	            if (Time.unscaledTime >= _nextHudRefresh)
	            {
	                // Unscaled time keeps the quarter-second refresh running even when game time
	                // is slowed or paused.
	                _nextHudRefresh = Time.unscaledTime + 0.25f;
	                _nativeStatus.text = _status;
	                _nativeClock.text = WorldClock();
	                foreach (var update in _hudDynamic) update();
	            }
	        }
	        catch (Exception ex)
	        {
	            // Any exception closes the window and disposes the panel, so a broken HUD does not
	            // fail again on every tick.
	            Logger.LogError("Native Nexus HUD failed: " + ex);
	            SetOpen(false);
	            DisposeNativeHud();
	            ShowAdminToast(T("Could not open Nexus HUD; check the log.", "Не удалось открыть Nexus; см. журнал."));
	        }
	    }

	    private void BuildNativeHud()
	    {
	        // The panel is centred on Jotunn's CustomGUIBack with HudWidth × HudHeight size.
	        _nativeHud = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIBack.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, HudWidth, HudHeight, false);
	        _nativeHud.name = "SN_Nexus_WorkspaceHUD";
	        // TickNativeHud reads the CanvasGroup to toggle interactable. The Canvas and
	        // GraphicRaycaster give the panel its own render order and let it receive clicks.
	        if (_nativeHud.GetComponent<CanvasGroup>() == null) _nativeHud.AddComponent<CanvasGroup>();
	        _nativeCanvas = _nativeHud.GetComponent<Canvas>();
	        if (_nativeCanvas == null) _nativeCanvas = _nativeHud.AddComponent<Canvas>();
	        if (_nativeHud.GetComponent<GraphicRaycaster>() == null) _nativeHud.AddComponent<GraphicRaycaster>();
	        _nativeRect = _nativeHud.GetComponent<RectTransform>();
	        _nativeRect.anchorMin = _nativeRect.anchorMax = _nativeRect.pivot = new Vector2(0.5f, 0.5f);
	        // Starts at the configured offset, or at the centre when the config entries are null.
	        _nativeRect.anchoredPosition = new Vector2(_hudPositionXConfig?.Value ?? 0f, _hudPositionYConfig?.Value ?? 0f);
	        // Only images that exist at this point, which are the panel's own, stop catching
	        // raycasts. Controls added later by the page builders are not affected.
	        foreach (var image in _nativeHud.GetComponentsInChildren<Image>(true)) image.raycastTarget = false;
	        _hudDirty = true;
	    }

	    private void BuildNativePage()
	    {
	        // The previous scroll position is kept only if the old list showed the same view.
	        // Otherwise the list starts at 1, the top of a ScrollRect.
	        _catalogScrollPosition = _nativeList != null && _nativeListKey == CatalogueViewKey ? _nativeList.verticalNormalizedPosition : 1f;
	        _hudDirty = false;
	        // The old closures refer to labels that are about to be destroyed.
	        _hudDynamic.Clear();
	        // ToArray takes a snapshot before destroying. Destroy takes effect later, so
	        // SetActive(false) hides old children at once. Only children named with the "Nexus_"
	        // prefix are removed, so the panel's other children stay.
	        foreach (var child in _nativeHud.transform.Cast<Transform>().ToArray())
	        {
	            if (child.name.StartsWith("Nexus_", StringComparison.Ordinal))
	            {
	                child.gameObject.SetActive(false);
	                Destroy(child.gameObject);
	            }
	        }
	        _trashDropTarget = _trashRestoreButton = null;
	        _trashItemIcon = null;
	        _trashItemLabel = null;
	        HudDragSurface(_nativeHud.transform, 24f, 12f, 790f, 40f);
	        var title = HudLabel(_nativeHud.transform, "NEXUS ADMIN TOOLS", 24, HudGold);
	        title.font = GUIManager.Instance.AveriaSerifBold;
	        HudPlace(title, 24f, 18f, 600f, 32f);
	        HudButton(_nativeHud.transform, T("Wiki ↗", "Вики ↗"), 686f, 20f, 120f, 30f, () => Application.OpenURL("https://valheim.fandom.com/wiki/Valheim_Wiki"), true);
	        // The label lists the current language first. Clicking it flips the language, saves
	        // the preference and rebuilds the page in the new language.
	        HudButton(_nativeHud.transform, _isRussian ? "RU / EN" : "EN / RU", 822f, 20f, 118f, 30f, () =>
	        {
	            _isRussian = !_isRussian;
	            _languageSetting.Value = _isRussian ? "Russian" : "English";
	            TrySavePreferences();
	            RebuildNativeHud();
	        }, true);
	        HudButton(_nativeHud.transform, T("Close [F6]", "Закрыть [F6]"), 956f, 20f, 120f, 30f, () => SetOpen(false), true);
	        _nativeClock = HudLabel(_nativeHud.transform, WorldClock(), 17, null);
	        HudPlace(_nativeClock, 24f, 54f, 460f, 26f);
	        var modes = new[] { T("Catalogue", "Каталог"), T("Admin", "Админ"), T("Tools", "Инструменты") };
	        for (int i = 0; i < modes.Length; i++)
	        {
	            // Each closure needs its own copy of the index, because a for-loop variable is
	            // shared across iterations. The three buttons sit at x = 24, 378 and 732.
	            int mode = i;
	            HudHighlight(HudButton(_nativeHud.transform, modes[i], 24 + 354 * i, 88f, 344f, 34f, () =>
	            {
	                _nativeMode = mode;
	                _catalogPage = 0;
	                RebuildNativeHud();
	            }, true), i == _nativeMode);
	        }
	        // Layer 5 is Unity's built-in UI layer.
	        _nativeBody = new GameObject("Nexus_Body", typeof(RectTransform));
	        _nativeBody.layer = 5;
	        _nativeBody.transform.SetParent(_nativeHud.transform, false);
	        HudPlace(_nativeBody.GetComponent<RectTransform>(), 24f, 138f, BodyWidth, 654f);
	        _nativeStatus = HudLabel(_nativeHud.transform, _status, 15, HudGold);
	        HudPlace(_nativeStatus, 24f, 810f, BodyWidth, 36f);
	        // Mode 0 builds the catalogue, 1 builds the admin page, and any other value builds the
	        // tools page.
	        if (_nativeMode == 0) { BuildCataloguePage(); return; }
	        if (_nativeMode == 1) { BuildAdminPage(); return; }
	        BuildToolsPage();
	    }

	    private void BuildCataloguePage()
	    {
	        var body = _nativeBody.transform;
	        var tabs = new[] { T("Creatures", "Существа"), T("Weapons", "Оружие"), T("Armor", "Броня"), T("Food", "Еда"), T("Materials", "Материалы"), T("Other", "Прочее"), T("All", "Все") };
	        // Tab 0 lists creatures, tab 6 searches everything, and tabs 1–5 are item categories.
	        // Any other stored value falls back to creatures.
	        if (_mainTab < 0 || _mainTab > 6) _mainTab = 0;
	        for (int i = 0; i < tabs.Length; i++)
	        {
	            int tab = i;
	            // Switching tabs clears the page, both selections and the item quality so that
	            // nothing carries over between catalogues.
	            HudHighlight(HudButton(body, tabs[i], i * 151, 0f, 146f, 32f, () =>
	            {
	                _mainTab = tab;
	                _catalogPage = 0;
	                _selected = null;
	                _selectedItem = null;
	                _catalogSelectionKind = 0;
	                _itemQuality = 1;
	                ResetItemAmountAfterSuccessfulAdd();
	                RebuildNativeHud();
	            }, true), i == _mainTab);
	        }
	        bool creatures = _mainTab == 0;
	        bool allCatalogues = _mainTab == 6;
	        // Typed text goes to one of three search fields depending on the tab. Changes only
	        // mark the list dirty, because a full rebuild would destroy the input being typed in.
	        var searchInput = HudInput(body, allCatalogues ? _globalSearch : creatures ? _search : _itemSearch, 0f, 44f, 676f, 34f, 100, value =>
	        {
	            if (allCatalogues) _globalSearch = value;
	            else if (creatures) _search = value;
	            else _itemSearch = value;
	            _catalogPage = 0;
	            _listDirty = true;
	        }, "", false);
	        var placeholder = searchInput.placeholder as Text;
	        if (placeholder != null)
	            placeholder.text = allCatalogues ? T("Search all catalogues…", "Поиск по всем каталогам…") : T("Search name or prefab…", "Название или prefab…");
	        bool favoritesOnly = allCatalogues ? _globalFavoritesOnly : creatures ? _creatureFavoritesOnly : _itemFavoritesOnly;
	        // The star reflects the flag for the current view. The rebuild redraws the button with
	        // the new star.
	        HudButton(body, T("Favorites ", "Избранное ") + (favoritesOnly ? "★" : "☆"), 684f, 44f, 178f, 34f, () =>
	        {
	            if (allCatalogues) _globalFavoritesOnly = !_globalFavoritesOnly;
	            else if (creatures) _creatureFavoritesOnly = !_creatureFavoritesOnly;
	            else _itemFavoritesOnly = !_itemFavoritesOnly;
	            _catalogPage = 0;
	            RebuildNativeHud();
	        }, true);
	        HudButton(body, T("Refresh catalogues", "Обновить каталоги"), 870f, 44f, 182f, 34f, () =>
	        {
	            RefreshAvailableCatalogues();
	            _listDirty = true;
	        }, true);
	        if (allCatalogues)
	        {
	            HudPlace(HudLabel(body, T("Search includes creatures and items from every category.", "Поиск охватывает существ и предметы всех категорий."), 16, null), 0f, 88f, BodyWidth, 30f);
	        }
	        else if (creatures)
	        {
	            var creatureFilters = new[] { T("All creatures", "Все существа"), T("Regular", "Обычные"), T("Bosses", "Боссы") };
	            // Clicking cycles _categoryFilter through 0, 1, 2 and back to 0, which keeps it a
	            // valid index into creatureFilters.
	            HudButton(body, creatureFilters[_categoryFilter], 0f, 88f, 400f, 30f, () =>
	            {
	                _categoryFilter = (_categoryFilter + 1) % 3;
	                _catalogPage = 0;
	                RebuildNativeHud();
	            }, true);
	            HudDropdown(body, _biomeOptions.Select(b => T(b, TranslateBiome(b))).ToArray(), _biomeFilter, 420f, 86f, 632f, value =>
	            {
	                _biomeFilter = value;
	                _catalogPage = 0;
	                _listDirty = true;
	            });
	        }
	        else
	        {
	            HudToggle(body, T("All categories", "Все категории"), 0f, 86f, 400f, () => _searchAllItems, value =>
	            {
	                _searchAllItems = value;
	                _catalogPage = 0;
	                _listDirty = true;
	            });
	            var category = GetItemCategoryForTab(_mainTab);
	            string currentType;
	            _itemTypeFilters.TryGetValue(category, out currentType);
	            // Entry "" means all types and always comes first, followed by the distinct
	            // non-blank labels of this category in sorted order.
	            var types = new[] { "" }.Concat(_itemEntries.Where(e => e.Category == category).Select(e => e.ItemTypeLabel)
	                .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().OrderBy(t => t)).ToArray();
	            // A stored filter missing from the list gives IndexOf -1, which Math.Max turns
	            // into 0, "All types".
	            HudDropdown(body, types.Select(t => string.IsNullOrEmpty(t) ? T("All types", "Все типы") : GetItemTypeDisplay(t)).ToArray(),
	                Math.Max(0, Array.IndexOf(types, currentType ?? "")), 420f, 86f, 632f, value =>
	            {
	                // The captured types array maps the chosen index back to the raw label, not to
	                // its display text.
	                _itemTypeFilters[category] = types[value];
	                _catalogPage = 0;
	                _listDirty = true;
	            });
	        }
	        _nativeList = HudScroll(body);
	        HudPlace(_nativeList, 0f, 126f, BodyWidth, 236f);
	        HudButton(body, "◀", 0f, 370f, 44f, 28f, () =>
	        {
	            // The previous-page button stops at page 0.
	            _catalogPage = Math.Max(0, _catalogPage - 1);
	            _listDirty = true;
	        }, true);
	        var pageLabel = HudLabel(body, "", 15, null);
	        HudPlace(pageLabel, 56f, 372f, 920f, 28f);
	        _hudDynamic.Add(() =>
	        {
	            // The page count is rounded up. With CatalogPageSize 20, a total of 45 gives (45 +
	            // 19) / 20 = 3 pages, and a total of 0 still shows 1.
	            pageLabel.text = T("Found: ", "Найдено: ") + _catalogTotal + "  ·  " + (_catalogPage + 1) + "/" + Math.Max(1, (_catalogTotal + CatalogPageSize - 1) / CatalogPageSize);
	        });
	        HudButton(body, "▶", 1008f, 370f, 44f, 28f, () =>
	        {
	            _catalogPage++;
	            _listDirty = true;
	        }, true);
	        var details = HudPanel(body, 0f, 410f, BodyWidth, 190f);
	        // && binds tighter than ||. Spawn buttons appear on the creature tab, and on the All
	        // tab when the selection kind is 1. Otherwise the item buttons appear.
	        bool creatureSelection = creatures || allCatalogues && _catalogSelectionKind == 1;
	        BuildCatalogueDetails(details, creatureSelection);
	        if (creatureSelection)
	        {
	            HudButton(body, T("In front [F7]", "Создать перед собой [F7]"), 0f, 610f, 518f, 36f, () => SpawnSelected(false), true);
	            HudButton(body, T("At crosshair [F8]", "Создать под прицелом [F8]"), 534f, 610f, 518f, 36f, () => SpawnSelected(true), true);
	        }
	        else
	        {
	            HudButton(body, T("Add to inventory", "В инвентарь"), 0f, 610f, 518f, 36f, AddSelectedItemToInventory, true);
	            HudButton(body, T("Add to kit", "В набор"), 534f, 610f, 518f, 36f, AddSelectedItemToKit, true);
	        }
	        // The new, empty scroll view is filled by RefreshNativeCatalogue on the next tick.
	        _listDirty = true;
	    }
	}
}
