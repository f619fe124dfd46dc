using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Game types live in the global namespace of the game's assembly, so a top-level lookup
        /// in each loaded assembly comes first; a type of that simple name anywhere else is the
        /// fallback. Assemblies that cannot list their types are skipped.
        /// </summary>
        private static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                try { Type type = assembly.GetType(name, false); if (type != null) return type; }
                catch (Exception) { }
            }
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch (Exception) { continue; }
                foreach (Type type in types)
                    if (type != null && type.Name == name) return type;
            }
            return null;
        }

        /// <summary>
        /// Reads a static field or property; a destroyed engine object reads as null.
        /// </summary>
        private static object ReadLiveStatic(Type type, string name)
        {
            if (type == null) return null;
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            try
            {
                FieldInfo field = type.GetField(name, flags);
                object value = field != null ? field.GetValue(null) : type.GetProperty(name, flags)?.GetValue(null, null);
                return value is UnityEngine.Object unityObject && unityObject == null ? null : value;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Runs every frame, so it only reads four static references. A different ZNetScene or
        /// ObjectDB (a new world) clears the matching ready flag and brings the next catalogue
        /// attempt forward; when the source is gone (the world was left) its catalogue is emptied.
        /// </summary>
        private void RefreshGameReferences()
        {
            _playerComponent = ReadLiveStatic(_playerType, "m_localPlayer") as Component;
            _zNetSceneInstance = ReadLiveStatic(_zNetSceneType, "instance");
            _objectDbInstance = ReadLiveStatic(_objectDbType, "instance");
            _zNetInstance = ReadLiveStatic(_zNetType, "instance");
            if (!ReferenceEquals(_zNetSceneInstance, _lastCatalogScene))
            {
                _lastCatalogScene = _zNetSceneInstance;
                _catalogReady = false;
                if (_zNetSceneInstance != null) _nextRefresh = 0f;
                else { _entries.Clear(); _filtered.Clear(); _selected = null; _listDirty = true; }
            }
            if (!ReferenceEquals(_objectDbInstance, _lastObjectDb))
            {
                _lastObjectDb = _objectDbInstance;
                _itemCatalogReady = false;
                if (_objectDbInstance != null) _nextRefresh = 0f;
                else { _itemEntries.Clear(); _filteredItems.Clear(); _selectedItem = null; _listDirty = true; }
            }
        }

        /// <summary>
        /// Every ZNetScene prefab with a Character and without a Player is a creature. Known
        /// prefabs take their names, category and biomes from CreatureCatalog; the rest use the
        /// localized m_name (or the humanized prefab name) and IsBoss(). The catalogue counts as
        /// ready only once it holds a creature, so an empty scene is tried again later.
        /// </summary>
        private void RefreshCatalogue()
        {
            IEnumerable prefabs = ReadMember(_zNetSceneInstance, "m_prefabs") as IEnumerable;
            if (prefabs == null || _characterType == null) return;
            try
            {
                var entries = new List<CreatureEntry>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in prefabs)
                {
                    GameObject prefab = item as GameObject;
                    if (prefab == null || string.IsNullOrEmpty(prefab.name) || !seen.Add(prefab.name)) continue;
                    Component character = prefab.GetComponent(_characterType);
                    if (character == null || (_playerType != null && prefab.GetComponent(_playerType) != null)) continue;
                    string token = ReadMember(character, "m_name") as string;
                    string localized = string.IsNullOrEmpty(token) ? string.Empty : LocalizeName(token, string.Empty);
                    if (CreatureCatalog.TryGet(prefab.name, out CreatureMetadata metadata))
                    {
                        // An empty biome list becomes null, which the entry shows as "Unknown".
                        entries.Add(new CreatureEntry(prefab, prefab.name, metadata.English, metadata.Russian, localized, metadata.Category,
                            metadata.Biomes != null && metadata.Biomes.Length > 0 ? metadata.Biomes : null));
                        continue;
                    }
                    bool boss = TryReadBooleanMethod(character, "IsBoss", out bool isBoss) && isBoss;
                    string name = string.IsNullOrWhiteSpace(localized) ? HumanizePrefabName(prefab.name) : localized;
                    entries.Add(new CreatureEntry(prefab, prefab.name, name, name, localized, boss ? CreatureCategory.Boss : CreatureCategory.Regular, null));
                }
                string selected = _selected?.PrefabName;
                _entries.Clear();
                _entries.AddRange(entries.OrderBy(e => e.EnglishName, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.PrefabName, StringComparer.OrdinalIgnoreCase));
                // The selection survives a rebuild when its prefab still exists.
                _selected = selected == null ? null : _entries.FirstOrDefault(e => string.Equals(e.PrefabName, selected, StringComparison.OrdinalIgnoreCase));
                _filtered.Clear();
                _catalogReady = _entries.Count > 0;
                if (_catalogReady)
                {
                    Logger.LogInfo("Creature catalogue built: " + _entries.Count + " prefabs.");
                    _status = CatalogueStatus();
                    RebuildNativeHud();
                }
            }
            catch (Exception ex)
            {
                _catalogReady = false;
                Logger.LogWarning("Could not build the creature catalogue: " + ex.Message);
            }
        }

        /// <summary>
        /// Every ObjectDB item with an ItemDrop and shared data becomes an entry, its category
        /// taken from the item type. Ready only once it holds an item.
        /// </summary>
        private void RefreshItemCatalogue()
        {
            IEnumerable items = ReadMember(_objectDbInstance, "m_items") as IEnumerable;
            if (items == null || _itemDropType == null) return;
            try
            {
                var entries = new List<ItemEntry>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in items)
                {
                    GameObject prefab = item as GameObject;
                    if (prefab == null || string.IsNullOrEmpty(prefab.name) || !seen.Add(prefab.name)) continue;
                    Component drop = prefab.GetComponent(_itemDropType);
                    object data = ReadMember(drop, "m_itemData");
                    object shared = ReadMember(data, "m_shared");
                    if (drop == null || shared == null) continue;
                    string token = ReadMember(shared, "m_name") as string;
                    string localized = string.IsNullOrEmpty(token) ? string.Empty : LocalizeName(token, string.Empty);
                    string typeLabel = ReadMember(shared, "m_itemType")?.ToString() ?? string.Empty;
                    // A blank English name is humanized from the prefab name by the entry itself.
                    entries.Add(new ItemEntry(prefab, prefab.name, null, localized, typeLabel, GetItemCategoryForType(typeLabel),
                        ReadIntMember(shared, "m_maxQuality", 1), ReadIntMember(shared, "m_maxStackSize", 1),
                        ReadMember(shared, "m_useDurability") is bool durability && durability, ReadItemIcon(data, shared)));
                }
                string selected = _selectedItem?.PrefabName;
                _itemEntries.Clear();
                _itemEntries.AddRange(entries.OrderBy(e => e.LocalizedName, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.PrefabName, StringComparer.OrdinalIgnoreCase));
                _selectedItem = selected == null ? null : _itemEntries.FirstOrDefault(e => string.Equals(e.PrefabName, selected, StringComparison.OrdinalIgnoreCase));
                _filteredItems.Clear();
                _itemCatalogReady = _itemEntries.Count > 0;
                if (_itemCatalogReady)
                {
                    Logger.LogInfo("Item catalogue built: " + _itemEntries.Count + " prefabs.");
                    _status = CatalogueStatus();
                    RebuildNativeHud();
                }
            }
            catch (Exception ex)
            {
                _itemCatalogReady = false;
                Logger.LogWarning("Could not build the item catalogue: " + ex.Message);
            }
        }

        /// <summary>
        /// The item's own GetIcon comes first, then the first of the shared icons.
        /// </summary>
        private static Sprite ReadItemIcon(object itemData, object shared)
        {
            try
            {
                MethodInfo getIcon = itemData?.GetType().GetMethod("GetIcon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (getIcon != null && getIcon.Invoke(itemData, null) is Sprite icon && icon != null) return icon;
            }
            catch (Exception) { }
            return ReadMember(shared, "m_icons") is Sprite[] icons && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Hand-held gear and ammunition are weapons, worn gear is armour, consumables are food
        /// and materials are materials; every other type (trophies, misc, fish…) is Other.
        /// </summary>
        private static ItemCategory GetItemCategoryForType(string itemType)
        {
            switch (itemType ?? string.Empty)
            {
                case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow": case "Shield":
                case "Torch": case "Tool": case "Ammo": case "AmmoNonEquipable": case "Attach_Atgeir":
                    return ItemCategory.Weapons;
                case "Helmet": case "Chest": case "Legs": case "Hands": case "Shoulder": case "Utility": case "Trinket":
                    return ItemCategory.Armor;
                case "Consumable": return ItemCategory.Food;
                case "Material": return ItemCategory.Materials;
                default: return ItemCategory.Other;
            }
        }

        private string CatalogueStatus()
        {
            return T("Catalogue: ", "Каталог: ") + _entries.Count + T(" creatures, ", " существ, ") + _itemEntries.Count + T(" items.", " предметов.");
        }

        /// <summary>
        /// Rebuilds both catalogues from the current world at once, whatever their ready flags.
        /// </summary>
        private void RefreshAvailableCatalogues()
        {
            RefreshGameReferences();
            if (_zNetSceneInstance == null && _objectDbInstance == null)
            {
                _status = T("Enter a world to load the catalogue.", "Войди в мир, чтобы загрузить каталог.");
                return;
            }
            if (_zNetSceneInstance != null) RefreshCatalogue();
            if (_objectDbInstance != null) RefreshItemCatalogue();
            _catalogPage = 0;
            _listDirty = true;
            _status = CatalogueStatus();
        }

        /// <summary>
        /// Category 0 is all, 1 regular and 2 bosses; biome 0 is all biomes, any other index must
        /// be one of the entry's biomes. The search covers prefab, English, Russian and localized
        /// names.
        /// </summary>
        private bool MatchesFilters(CreatureEntry entry)
        {
            if (entry == null) return false;
            if (_categoryFilter == 1 && entry.Category == CreatureCategory.Boss) return false;
            if (_categoryFilter == 2 && entry.Category != CreatureCategory.Boss) return false;
            if (_biomeFilter > 0 && _biomeFilter < _biomeOptions.Length)
            {
                string biome = _biomeOptions[_biomeFilter];
                if (entry.Biomes == null || !entry.Biomes.Any(b => string.Equals((b ?? string.Empty).Trim(), biome, StringComparison.OrdinalIgnoreCase))) return false;
            }
            if (_creatureFavoritesOnly && !_favoriteCreatures.Contains(entry.PrefabName)) return false;
            if (string.IsNullOrWhiteSpace(_search)) return true;
            return CreatureMatchesQuery(entry, _search.Trim());
        }

        /// <summary>
        /// Outside "All categories" an item must be of the tab's category and of the type chosen
        /// for that category (an empty choice is all types); the favourites filter and the item
        /// search (names, prefab and type) apply either way.
        /// </summary>
        private bool IsItemVisibleInPanel(ItemEntry entry, ItemCategory category)
        {
            if (entry == null) return false;
            if (!_searchAllItems)
            {
                if (entry.Category != category) return false;
                if (_itemTypeFilters.TryGetValue(category, out string type) && !string.IsNullOrEmpty(type) &&
                    !string.Equals(entry.ItemTypeLabel, type, StringComparison.Ordinal)) return false;
            }
            if (_itemFavoritesOnly && !_favoriteItems.Contains(entry.PrefabName)) return false;
            if (string.IsNullOrWhiteSpace(_itemSearch)) return true;
            return ItemMatchesQuery(entry, _itemSearch.Trim());
        }

        private void ToggleCreatureFavorite(string prefabName)
        {
            ToggleFavorite(_favoriteCreatures, _favoriteCreaturesConfig, prefabName);
        }

        private void ToggleItemFavorite(string prefabName)
        {
            ToggleFavorite(_favoriteItems, _favoriteItemsConfig, prefabName);
        }

        /// <summary>
        /// The set is written to its config entry and saved at once. A refused star (an invalid
        /// id or a full list) leaves both unchanged.
        /// </summary>
        private void ToggleFavorite(FavoriteIds favorites, BepInEx.Configuration.ConfigEntry<string> config, string prefabName)
        {
            bool wasFavorite = favorites.Contains(prefabName);
            bool isFavorite = favorites.Toggle(prefabName);
            if (!wasFavorite && !isFavorite)
            {
                _status = T("Could not add to favorites (invalid ID or list full).", "Не удалось добавить в избранное (неверный ID или список заполнен).");
                return;
            }
            if (config != null) config.Value = favorites.ToEncodedString();
            TrySavePreferences();
            _listDirty = true;
            _status = (isFavorite ? T("Added to favorites: ", "Добавлено в избранное: ") : T("Removed from favorites: ", "Удалено из избранного: ")) + prefabName;
        }
    }
}
