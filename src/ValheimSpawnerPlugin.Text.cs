using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Russian names of the _biomeOptions values, keyed by the English name.
        /// </summary>
        private static readonly Dictionary<string, string> RussianBiomeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"All Biomes","Все биомы"},{"Meadows","Луга"},{"Black Forest","Чёрный лес"},{"Swamp","Болото"},{"Mountains","Горы"},
            {"Plains","Равнины"},{"Ocean","Океан"},{"Rivers","Реки"},{"Mistlands","Туманные земли"},{"Ashlands","Пепельные земли"},
            {"Deep North","Крайний север"},{"Mountain Caves","Горные пещеры"},{"Any Biome","Любой биом"},{"Unknown","Неизвестно"}
        };

        /// <summary>
        /// English and Russian labels of the game's item types (the names of its item type enum).
        /// </summary>
        private static readonly Dictionary<string, string[]> ItemTypeNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"None", new[] {"None", "Без типа"}}, {"Material", new[] {"Material", "Материал"}}, {"Consumable", new[] {"Consumable", "Расходуемое"}},
            {"OneHandedWeapon", new[] {"One-handed weapon", "Одноручное оружие"}}, {"TwoHandedWeapon", new[] {"Two-handed weapon", "Двуручное оружие"}},
            {"TwoHandedWeaponLeft", new[] {"Two-handed weapon (left hand)", "Двуручное оружие (левая рука)"}}, {"Bow", new[] {"Bow", "Лук"}},
            {"Shield", new[] {"Shield", "Щит"}}, {"Helmet", new[] {"Helmet", "Шлем"}}, {"Chest", new[] {"Chest armor", "Нагрудник"}},
            {"Legs", new[] {"Leg armor", "Поножи"}}, {"Hands", new[] {"Gloves", "Перчатки"}}, {"Shoulder", new[] {"Cape", "Плащ"}},
            {"Utility", new[] {"Utility", "Аксессуар"}}, {"Trinket", new[] {"Trinket", "Талисман"}}, {"Customization", new[] {"Customization", "Внешний вид"}},
            {"Trophy", new[] {"Trophy", "Трофей"}}, {"Torch", new[] {"Torch", "Факел"}}, {"Misc", new[] {"Miscellaneous", "Разное"}},
            {"Tool", new[] {"Tool", "Инструмент"}}, {"Attach_Atgeir", new[] {"Atgeir", "Алебарда"}}, {"Fish", new[] {"Fish", "Рыба"}},
            {"Ammo", new[] {"Ammunition", "Боеприпасы"}}, {"AmmoNonEquipable", new[] {"Ammunition (not equippable)", "Боеприпасы (без экипировки)"}}
        };

        /// <summary>
        /// The text for the current interface language. A missing Russian text falls back to the
        /// English one.
        /// </summary>
        private string T(string english, string russian)
        {
            return _isRussian && russian != null ? russian : english;
        }

        /// <summary>
        /// The game's translation of a token such as "$item_sword_iron". An empty result, or one
        /// the game left unchanged (no translation), gives the fallback instead.
        /// </summary>
        private string LocalizeName(string token, string fallback)
        {
            if (string.IsNullOrEmpty(token)) return fallback ?? string.Empty;
            string localized = null;
            try { localized = Localization.instance?.Localize(token); }
            catch (Exception ex) { Logger.LogDebug("Could not localize " + token + ": " + ex.Message); }
            return string.IsNullOrWhiteSpace(localized) || string.Equals(localized, token, StringComparison.Ordinal)
                ? fallback ?? string.Empty : localized;
        }

        /// <summary>
        /// The Russian name of one biome option; a name outside the list comes back trimmed, as is.
        /// Callers pass the result as the Russian half of T.
        /// </summary>
        private string TranslateBiome(string biome)
        {
            string name = (biome ?? string.Empty).Trim();
            if (name.Length == 0) return RussianBiomeNames["Unknown"];
            string russian;
            return RussianBiomeNames.TryGetValue(name, out russian) ? russian : name;
        }

        /// <summary>
        /// Russian names joined by ", " in the order given, as CreatureEntry.BiomeLabel joins the
        /// English ones. An empty list reads "Неизвестно".
        /// </summary>
        private string TranslateBiomeList(string[] biomes)
        {
            List<string> names = new List<string>();
            if (biomes != null)
                foreach (string biome in biomes)
                    if (!string.IsNullOrWhiteSpace(biome)) names.Add(TranslateBiome(biome));
            return names.Count == 0 ? RussianBiomeNames["Unknown"] : string.Join(", ", names);
        }

        /// <summary>
        /// A readable name from a prefab id: underscores, dashes and spaces separate words, a
        /// capital after a lower-case letter or digit starts one, and so does a digit after a
        /// letter; each word starts with a capital. "SwordIron" and "Sword_iron" both give "Sword
        /// Iron", "TrophyDeer" gives "Trophy Deer".
        /// </summary>
        private static string HumanizePrefabName(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return string.Empty;
            StringBuilder sb = new StringBuilder(prefabName.Length + 8);
            bool newWord = true;
            for (int i = 0; i < prefabName.Length; i++)
            {
                char c = prefabName[i];
                if (c == '_' || c == '-' || char.IsWhiteSpace(c)) { newWord = true; continue; }
                char previous = i > 0 ? prefabName[i - 1] : ' ';
                char next = i + 1 < prefabName.Length ? prefabName[i + 1] : ' ';
                // An upper-case run followed by a lower-case letter splits before its last capital,
                // so "DLCItem" gives "DLC Item".
                bool boundary = (char.IsUpper(c) && (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && char.IsLower(next))))
                    || (char.IsDigit(c) && char.IsLetter(previous));
                if (newWord || boundary)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(char.ToUpperInvariant(c));
                }
                else sb.Append(c);
                newWord = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null text counts as empty, and a null or empty query matches everything.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string query)
        {
            if (string.IsNullOrEmpty(query)) return true;
            return (text ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// In Russian the built-in RussianItemNames entry comes first; otherwise, and for items
        /// without one, the game's localized name, then the English name, then the prefab id.
        /// Never null.
        /// </summary>
        private string GetItemDisplayName(ItemEntry entry)
        {
            if (entry == null) return string.Empty;
            string russian;
            if (_isRussian && RussianItemNames.TryGetValue(entry.PrefabName, out russian) && !string.IsNullOrWhiteSpace(russian)) return russian;
            if (!string.IsNullOrWhiteSpace(entry.LocalizedName)) return entry.LocalizedName;
            return !string.IsNullOrWhiteSpace(entry.EnglishName) ? entry.EnglishName : entry.PrefabName ?? string.Empty;
        }

        /// <summary>
        /// The catalogue's Russian or English name for the interface language, then the game's
        /// localized name, then the prefab id. Never null.
        /// </summary>
        private string GetCreatureDisplayName(CreatureEntry entry)
        {
            if (entry == null) return string.Empty;
            string name = _isRussian ? entry.RussianName : entry.EnglishName;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return !string.IsNullOrWhiteSpace(entry.LocalizedName) ? entry.LocalizedName : entry.PrefabName ?? string.Empty;
        }

        /// <summary>
        /// The label of an item type name; a type the table does not know is humanized, and a blank
        /// one gives an empty string.
        /// </summary>
        private string GetItemTypeDisplay(string itemTypeLabel)
        {
            if (string.IsNullOrWhiteSpace(itemTypeLabel)) return string.Empty;
            string[] names;
            return ItemTypeNames.TryGetValue(itemTypeLabel.Trim(), out names) ? T(names[0], names[1]) : HumanizePrefabName(itemTypeLabel);
        }

        /// <summary>
        /// The same labels as the catalogue tabs.
        /// </summary>
        private string GetCategoryDisplay(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Weapons: return T("Weapons", "Оружие");
                case ItemCategory.Armor: return T("Armor", "Броня");
                case ItemCategory.Food: return T("Food", "Еда");
                case ItemCategory.Materials: return T("Materials", "Материалы");
                default: return T("Other", "Прочее");
            }
        }
    }
}
