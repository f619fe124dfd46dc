using System;
using BepInEx;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Game input stays blocked this long after the panel closes, so the key or click that
        /// closed it does not also reach the game.
        /// </summary>
        private const float InputSuppressAfterClose = 0.25f;
        private const float AdminToastSeconds = 3.5f;

        private void SetOpen(bool open)
        {
            if (open == _isOpen) return;
            if (open)
            {
                // The panel needs a living local player with admin rights; TickNativeHud would
                // close it on the next frame otherwise.
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                {
                    ShowAdminToast(T("Enter a world with a living character first.", "Сначала войди в мир живым персонажем."));
                    return;
                }
                if (!HasAdminAccess)
                {
                    ShowAdminToast(T("Administrator rights are required.", "Нужны права администратора."));
                    return;
                }
                // The cursor is stored only once per opening, so the state restored on close is
                // the game's own and never the panel's unlocked cursor.
                if (!_cursorStateStored)
                {
                    _oldCursorVisible = Cursor.visible;
                    _oldCursorLockState = Cursor.lockState;
                    _cursorStateStored = true;
                }
                _isOpen = true;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                SetNativeHudOpen(true);
                // A catalogue that is not built yet is tried at once, so the first list is filled.
                RefreshGameReferences();
                if (!_catalogReady && _zNetSceneInstance != null) RefreshCatalogue();
                if (!_itemCatalogReady && _objectDbInstance != null) RefreshItemCatalogue();
                RebuildNativeHud();
                return;
            }

            _isOpen = false;
            SetNativeHudOpen(false);
            _suppressInputUntil = Time.unscaledTime + InputSuppressAfterClose;
            // Stale focus flags would keep the spawn hotkeys blocked the next time the panel opens.
            _searchHasFocus = false;
            _nameHasFocus = false;
            if (_cursorStateStored)
            {
                // As in OnDestroy: while another GUI still blocks input the cursor stays free.
                Cursor.visible = OtherGuiInputBlocked() || _oldCursorVisible;
                Cursor.lockState = OtherGuiInputBlocked() ? CursorLockMode.None : _oldCursorLockState;
                _cursorStateStored = false;
            }
        }

        private void ShowAdminToast(string message)
        {
            _adminToast = message ?? string.Empty;
            _adminToastUntil = Time.unscaledTime + AdminToastSeconds;
        }

        private void TrySavePreferences()
        {
            try
            {
                if (Config != null) Config.Save();
            }
            catch (Exception ex) { Logger.LogWarning("Could not save preferences: " + ex.Message); }
        }

        /// <summary>
        /// Item tabs 1 to 5 follow the ItemCategory order (the inverse of 1 + (int)category);
        /// other values are clamped to the nearest item tab.
        /// </summary>
        private ItemCategory GetItemCategoryForTab(int tab)
        {
            return (ItemCategory)Mathf.Clamp(tab - 1, (int)ItemCategory.Weapons, (int)ItemCategory.Other);
        }

        private void ResetItemAmountAfterSuccessfulAdd()
        {
            _itemCount = 1;
            _itemCountInput = "1";
        }

        /// <summary>
        /// Rebuilds _filtered from the creature catalogue with the current filters and returns
        /// how many entries match.
        /// </summary>
        private int BuildFilteredList()
        {
            _filtered.Clear();
            for (int i = 0; i < _entries.Count; i++)
                if (MatchesFilters(_entries[i])) _filtered.Add(_entries[i]);
            return _filtered.Count;
        }

        /// <summary>
        /// Category 0 is all creatures, 1 regular ones and 2 bosses; the active one is bracketed.
        /// </summary>
        private void DrawCategoryButton(string label, int category)
        {
            if (GUILayout.Button(_categoryFilter == category ? "[ " + label + " ]" : label, GUILayout.ExpandWidth(true), GUILayout.Height(28f)))
            {
                _categoryFilter = Mathf.Clamp(category, 0, 2);
                _catalogPage = 0;
                _listDirty = true;
            }
        }
    }
}
