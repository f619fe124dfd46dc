/*
 * Builds the plugin's HUD catalogue: it filters creatures or items for the active tab, cuts the
 * result into pages of CatalogPageSize rows, and rebuilds one row button plus a favourite star for
 * each entry. It also builds the details panel for the current selection. Row clicks write
 * _selected, _selectedItem and _catalogSelectionKind and then call RebuildNativeHud, while star
 * clicks only set _listDirty so that a later refresh redraws the list. RefreshNativeCatalogue
 * always ends in FinishCatalogueList, which sizes the scroll content and restores the saved scroll
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rows per page. A page index p shows entries p*40 through p*40+39 of the filtered list.
        /// </summary>
        private const int CatalogPageSize = 40;
        /// <summary>
        /// Vertical distance between rows in pixels. Buttons are 46 high, so adjacent rows have a 4
        /// pixel gap.
        /// </summary>
        private const int CatalogRowStride = 50;

        /// <summary>
        /// A null entry never matches, and a blank search matches every entry. Otherwise the
        /// trimmed query is tested against the creature's names.
        /// </summary>
        private bool MatchesGlobalCreatureSearch(CreatureEntry entry)
        {
            if (entry == null) return false;
            if (string.IsNullOrWhiteSpace(_globalSearch)) return true;
            string q = _globalSearch.Trim();
            return CreatureMatchesQuery(entry, q);
        }
        /// <summary>
        /// The names a creature is searched by, the global search's and the creature list's alike.
        /// </summary>
        private static bool CreatureMatchesQuery(CreatureEntry entry, string q)
        {
            // A match on any one of the four names is enough.
            return ContainsIgnoreCase(entry.PrefabName, q) || ContainsIgnoreCase(entry.EnglishName, q) || ContainsIgnoreCase(entry.RussianName, q) || ContainsIgnoreCase(entry.LocalizedName, q);
        }
        private bool MatchesGlobalItemSearch(ItemEntry entry)
        {
            if (entry == null) return false;
            if (string.IsNullOrWhiteSpace(_globalSearch)) return true;
            string q = _globalSearch.Trim();
            return ItemMatchesQuery(entry, q);
        }
        /// <summary>
        /// The names and type an item is searched by, the global search's and the item list's alike.
        /// </summary>
        private bool ItemMatchesQuery(ItemEntry entry, string q)
        {
            // When the prefab has no entry in the table, russian is left at its default of null.
            RussianItemNames.TryGetValue(entry.PrefabName, out string russian);
            return ContainsIgnoreCase(entry.PrefabName, q) || ContainsIgnoreCase(entry.EnglishName, q) || ContainsIgnoreCase(entry.LocalizedName, q) || ContainsIgnoreCase(GetItemDisplayName(entry), q) || ContainsIgnoreCase(entry.ItemTypeLabel, q) || ContainsIgnoreCase(GetItemTypeDisplay(entry.ItemTypeLabel), q) || ContainsIgnoreCase(russian, q);
        }
        private void RefreshNativeCatalogue()
        {
            // The flag is cleared before the rows are built, so a star click on the new rows can
            // set it again and schedule another refresh. It is also cleared when there is no list
            // to draw.
            _listDirty = false;
            if (_nativeList == null)
            {
                return;
            }
            // A different view key means a different list, so scrolling goes back to the top (1 is
            // the top in a ScrollRect). For the same view with rows already shown and no full HUD
            // rebuild pending, the current scroll position is saved so the rebuilt list stays
            // where the user left it.
            if (_nativeListKey != CatalogueViewKey)
                _catalogScrollPosition = 1f;
            else if (!_hudDirty && _nativeList.content.childCount > 0)
                _catalogScrollPosition = _nativeList.verticalNormalizedPosition;
            _nativeListKey = CatalogueViewKey;
            // The children are copied into an array before destroying them, because Destroy is
            // deferred to the end of the frame. SetActive(false) hides the old rows at once so
            // they do not overlap the new ones.
            foreach (Transform child in _nativeList.content.Cast<Transform>().ToArray())
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Tab 0 lists creatures that pass the creature filters.
            if (_mainTab == 0)
            {
                List<CreatureEntry> filteredCreatures = _entries.Where(MatchesFilters).ToList();
                // The page index is clamped to the last page. For 85 entries, (84)/40 = 2 allows
                // pages 0 to 2. For 0 entries, (-1)/40 truncates to 0, so the page becomes 0.
                _catalogPage = Mathf.Clamp(_catalogPage, 0, Math.Max(0, (filteredCreatures.Count - 1) / CatalogPageSize));
                List<CreatureEntry> pageCreatures = filteredCreatures.Skip(_catalogPage * CatalogPageSize).Take(CatalogPageSize).ToList();
                for (int i = 0; i < pageCreatures.Count; i++)
                {
                    CreatureEntry entry = pageCreatures[i];
                    // Each row is a two-line button at x 0 and y i*50, 974 wide. The entry
                    // variable is declared inside the loop, so each click handler selects its own
                    // creature.
                    Button button = HudButton(_nativeList.content, GetCreatureDisplayName(entry) + "\n" + entry.PrefabName + " · " + T(entry.BiomeLabel, TranslateBiomeList(entry.Biomes)), 0f, i * CatalogRowStride, 974f, 46f, delegate
                    {
                        _selected = entry;
                        RebuildNativeHud();
                    }, true);
                    button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                    HudHighlight(button, entry == _selected);
                    // The star sits to the right of the row at x 980. Toggling it marks the list
                    // dirty instead of rebuilding it immediately.
                    HudButton(_nativeList.content, _favoriteCreatures.Contains(entry.PrefabName) ? "★" : "☆", 980f, i * CatalogRowStride, 42f, 46f, delegate
                    {
                        ToggleCreatureFavorite(entry.PrefabName);
                        _listDirty = true;
                    }, true);
                }
                FinishCatalogueList(pageCreatures.Count, filteredCreatures.Count);
                return;
            }
            // Tab 6 is the global search. It mixes creatures and items that match _globalSearch,
            // optionally only favourites, and sorts them by display name ignoring case.
            if (_mainTab == 6)
            {
                List<object> entries = _entries.Where((CreatureEntry e)
                    => MatchesGlobalCreatureSearch(e) && (!_globalFavoritesOnly || _favoriteCreatures.Contains(e.PrefabName))).Cast<object>()
                    .Concat(_itemEntries.Where((ItemEntry e)
                        => MatchesGlobalItemSearch(e) && (!_globalFavoritesOnly || _favoriteItems.Contains(e.PrefabName))).Cast<object>()).OrderBy((object e)
                            => e is CreatureEntry ce ? GetCreatureDisplayName(ce) : GetItemDisplayName((ItemEntry)e), StringComparer.CurrentCultureIgnoreCase).ToList();
                _catalogPage = Mathf.Clamp(_catalogPage, 0, Math.Max(0, (entries.Count - 1) / CatalogPageSize));
                List<object> list = entries.Skip(_catalogPage * CatalogPageSize).Take(CatalogPageSize).ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is CreatureEntry creature)
                    {
                        // Creature rows carry a "Creature ·" prefix to set them apart from item
                        // rows, which are prefixed by their category.
                        Button button = HudButton(_nativeList.content, T("Creature · ", "Существо · ") + GetCreatureDisplayName(creature) + "\n" + creature.PrefabName, 0f, i * CatalogRowStride, 974f, 46f, delegate
                        {
                            _selected = creature;
                            _selectedItem = null;
                            // Selecting a creature clears the item selection and records kind 1,
                            // so only one selection is active in this tab.
                            _catalogSelectionKind = 1;
                            RebuildNativeHud();
                        }, true);
                        button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                        HudHighlight(button, creature == _selected);
                        HudButton(_nativeList.content, _favoriteCreatures.Contains(creature.PrefabName) ? "★" : "☆", 980f, i * CatalogRowStride, 42f, 46f, delegate
                        {
                            ToggleCreatureFavorite(creature.PrefabName);
                            _listDirty = true;
                        }, true);
                    }
                    else if (list[i] is ItemEntry item)
                    {
                        Button button = HudButton(_nativeList.content, GetCategoryDisplay(item.Category) + " · " + GetItemDisplayName(item) + "\n" + item.PrefabName, 0f, i * CatalogRowStride, 974f, 46f, delegate
                        {
                            _selectedItem = item;
                            _selected = null;
                            // Selecting an item clears the creature selection, records kind 2 and
                            // resets quality to 1.
                            _catalogSelectionKind = 2;
                            _itemQuality = 1;
                            RebuildNativeHud();
                        }, true);
                        button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                        HudHighlight(button, item == _selectedItem);
                        HudButton(_nativeList.content, _favoriteItems.Contains(item.PrefabName) ? "★" : "☆", 980f, i * CatalogRowStride, 42f, 46f, delegate
                        {
                            ToggleItemFavorite(item.PrefabName);
                            _listDirty = true;
                        }, true);
                    }
                }
                FinishCatalogueList(list.Count, entries.Count);
                return;
            }
            // Any other tab maps to an item category, and the list shows the items visible in that
            // panel.
            ItemCategory category = GetItemCategoryForTab(_mainTab);
            List<ItemEntry> itemEntries = _itemEntries.Where((ItemEntry e) => IsItemVisibleInPanel(e, category)).ToList();
            _catalogPage = Mathf.Clamp(_catalogPage, 0, Math.Max(0, (itemEntries.Count - 1) / CatalogPageSize));
            List<ItemEntry> pageItems = itemEntries.Skip(_catalogPage * CatalogPageSize).Take(CatalogPageSize).ToList();
            for (int i = 0; i < pageItems.Count; i++)
            {
                ItemEntry entry = pageItems[i];
                Button button = HudButton(_nativeList.content, GetItemDisplayName(entry) + "\n" + entry.PrefabName, 0f, i * CatalogRowStride, 974f, 46f, delegate
                {
                    _selectedItem = entry;
                    // Quality is reset to 1 so a value from a previously selected item does not
                    // carry over. Unlike tab 6, _selected is left unchanged here.
                    _itemQuality = 1;
                    RebuildNativeHud();
                }, true);
                button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                HudHighlight(button, entry == _selectedItem);
                HudButton(_nativeList.content, _favoriteItems.Contains(entry.PrefabName) ? "★" : "☆", 980f, i * CatalogRowStride, 42f, 46f, delegate
                {
                    ToggleItemFavorite(entry.PrefabName);
                    _listDirty = true;
                }, true);
            }
            FinishCatalogueList(pageItems.Count, itemEntries.Count);
        }
        /// <summary>
        /// Stores the unpaged total and shows a "Nothing found" label when it is zero. The content
        /// height is set to rows*50 with a minimum of 60: for example, 40 rows gives 2000 and 0
        /// rows gives 60. ForceUpdateCanvases applies the new size before the saved normalized
        /// scroll position is restored; without it, the position would be applied to the old
        /// height.
        /// </summary>
        private void FinishCatalogueList(int rowCount, int total)
        {
            _catalogTotal = total;
            if (total == 0)
            {
                HudPlace(HudLabel(_nativeList.content, T("Nothing found", "Ничего не найдено"), 17, null), 4f, 8f, 974f, 46f);
            }
            _nativeList.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Math.Max(60, rowCount * CatalogRowStride));
            Canvas.ForceUpdateCanvases();
            _nativeList.verticalNormalizedPosition = Mathf.Clamp01(_catalogScrollPosition);
        }
        private void BuildCatalogueDetails(Transform body, bool creatures)
        {
            string displayName = creatures
                ? (_selected == null ? "" : GetCreatureDisplayName(_selected))
                : (_selectedItem == null ? "" : GetItemDisplayName(_selectedItem));
            // With no selection, a prompt is shown in place of the name and the prefab line shows
            // a dash.
            HudPlace(HudLabel(body, string.IsNullOrEmpty(displayName) ? T("Select from the list", "Выберите из списка") : displayName, 20, HudGold), 0f, 0f, BodyWidth, 28f);
            string prefabName = creatures ? _selected?.PrefabName : _selectedItem?.PrefabName;
            HudPlace(HudLabel(body, "Prefab ID: " + (prefabName ?? "—"), 15, null), 0f, 32f, BodyWidth, 24f);
            HudPlace(HudLabel(body, T("Count", "Количество"), 17, null), 0f, 72f, 130f, 28f);
            // For creatures, the count is parsed and clamped to 1 to 50, and text that fails to
            // parse keeps the previous count. For items, the raw text is stored unparsed in
            // _itemCountInput.
            HudInput(body, creatures ? _count.ToString() : _itemCountInput, 140f, 66f, 110f, 34f, 4, delegate (string value)
            {
                if (creatures)
                {
                    if (int.TryParse(value, out int parsedCount))
                    {
                        _count = Mathf.Clamp(parsedCount, 1, 50);
                    }
                }
                else
                {
                    _itemCountInput = value;
                }
            }, "", false);
            HudPlace(HudLabel(body, creatures ? T("Stars", "Звёзды") : T("Quality", "Качество"), 17, null), 290f, 72f, 130f, 28f);
            // Creatures allow 0 to 2 stars. Items allow up to their MaxQuality, but never less
            // than 1, including when nothing is selected.
            int max = creatures ? 2 : Math.Max(1, _selectedItem?.MaxQuality ?? 1);
            // Stars are stored as _level = stars + 1, so 0 stars is level 1. Item quality is
            // stored as entered.
            HudIntegerInput(body, 430f, 66f, 100f, creatures ? 0 : 1, max, () => creatures ? _level - 1 : _itemQuality, delegate (int n)
            {
                if (creatures) _level = n + 1;
                else _itemQuality = n;
            });
            Text limit = HudLabel(body, "", 17, null);
            HudPlace(limit, 542f, 72f, 180f, 28f);
            // The limit label is filled by a delegate in _hudDynamic rather than once here. A
            // creature at _level 2 shows "1 of 2".
            _hudDynamic.Add(delegate
            {
                limit.text = (creatures ? _level - 1 : _itemQuality) + T(" of ", " из ") + max;
            });
            // Creatures and items keep separate custom names, and both are limited to
            // MaxLocationNameLength characters.
            HudInput(body, creatures ? _customName : _itemCustomName, 0f, 110f, 510f, 34f, MaxLocationNameLength, delegate (string v)
            {
                if (creatures) _customName = v;
                else _itemCustomName = v;
            }, T("Custom name (optional)", "Своё имя (необязательно)"), false);
            if (creatures)
            {
                // Spawn tamed only sets a field, while the two marker toggles write config entries
                // and save preferences at once.
                HudToggle(body, T("Spawn tamed", "Призывать приручённым"), 542f, 110f, 510f, () => _spawnTamed, delegate (bool v)
                {
                    _spawnTamed = v;
                });
                HudToggle(body, T("3D spawn markers", "3D-маркеры спавна"), 0f, 154f, 510f, () => _spawnMarkerConfig.Value, delegate (bool v)
                {
                    _spawnMarkerConfig.Value = v;
                    TrySavePreferences();
                });
                HudToggle(body, T("Markers at crosshair", "Маркеры под прицелом"), 542f, 154f, 510f, () => _spawnMarkerCrosshairConfig.Value, delegate (bool v)
                {
                    _spawnMarkerCrosshairConfig.Value = v;
                    TrySavePreferences();
                });
                // The return keeps the creature panel from getting the item description box.
                return;
            }
            // The description box is a taller multi-line input of up to 500 characters.
            HudInput(body, _itemCustomDescription, 542f, 110f, 510f, 76f, 500, delegate (string v)
            {
                _itemCustomDescription = v;
            }, T("Custom description (unstackable items)", "Описание (для предметов со стаком 1)"), true);
        }
    }
}
