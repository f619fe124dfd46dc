/*
 * Pure validation and conversion helpers for admin requests, a per-instance gate that orders and
 * throttles those requests, a read-only creature catalog parsed from embedded text, and a bounded
 * favorites set that round-trips through a comma-separated string. AdminRules keeps no state, so
 * its checks can run in any order. The clock helpers convert between wall-clock time and a warped
 * day fraction, and NextTime builds on RawFraction to schedule the next occurrence of a given hour
 * and minute. The catalog dictionary is built once when CreatureCatalog is first used, and TryGet
 * only reads it afterwards.
 */
using System;
using System.Linq;

namespace SelnoVan.ValheimSpawner
{
    internal static class AdminRules
    {
        /// <summary>
        /// AllModeBits is 1023, the ten lowest bits, and is the mask Modes uses to reject any
        /// higher bit.
        /// </summary>
        internal const int Protocol = 185, MaxPacketBytes = 16384, AllModeBits = 1023;
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Accepts only mode bits inside AllModeBits, a damage factor from 1 to 25 and an
        /// experience factor from 1 to 1000, with NaN and infinity refused outright.
        /// </summary>
        internal static bool Modes(int bits, float damage, float xp) =>
            bits >= 0 && (bits & ~AllModeBits) == 0 &&
            Finite(damage) && damage >= 1f && damage <= 25f && Finite(xp) && xp >= 1f && xp <= 1000f;
        /// <summary>
        /// Prefab must be non-blank and at most 128 characters; count runs 1–50 and level 1–3; the
        /// name may be empty but not null, and at most 48 characters.
        /// </summary>
        internal static bool Spawn(string prefab, int count, int level, string name) =>
            !string.IsNullOrWhiteSpace(prefab) && prefab.Length <= 128 &&
            count >= 1 && count <= 50 && level >= 1 && level <= 3 &&
            name != null && name.Length <= 48;
        internal static bool Clock(int hour, int minute) =>
            hour >= 0 && hour < 24 && minute >= 0 && minute < 60;
        internal static bool Skill(float level) => Finite(level) && level >= 0f && level <= 100f;
        /// <summary>
        /// Moves a selection by delta through count items, wrapping at both ends; for example index
        /// 0, delta -1, count 5 gives (0 + -1 + 5) % 5 = 4.
        /// </summary>
        internal static int CycleIndex(int currentIndex, int delta, int count)
        {
            // An empty list has no valid index, so -1 is returned instead of dividing by zero.
            if (count <= 0) return -1;
            // An out-of-range current index is treated as 0, so a stale selection restarts from
            // the first item.
            long index = currentIndex >= 0 && currentIndex < count ? currentIndex : 0;
            // Reducing delta by count first and adding count keeps the sum non-negative even for
            // large negative deltas, and the long arithmetic cannot overflow before the final
            // modulo.
            return (int)((index + delta % count + count) % count);
        }
        /// <summary>
        /// A blank name falls back to the prefab, and a null prefab yields an empty string, so the
        /// result is never null.
        /// </summary>
        internal static string LocationName(string name, string prefab) =>
            string.IsNullOrWhiteSpace(name) ? (prefab ?? string.Empty) : name;
        internal static bool LocationNameInput(string value, bool allowEmpty)
        {
            // The length limit is checked on the untrimmed text, so padding counts against the 48
            // characters.
            if (value == null || value.Length > 48) return false;
            string trimmed = value.Trim();
            // Whitespace-only input is accepted only when the caller allows an empty name.
            if (trimmed.Length == 0) return allowEmpty;
            return trimmed.Length <= 48 && !trimmed.Any(char.IsControl);
        }
        /// <summary>
        /// X and z share a square bound (default ±10500), while height has its own fixed range of
        /// -1000 to 10000.
        /// </summary>
        internal static bool WorldPosition(float x, float y, float z, float maxCoordinate = 10500f) =>
            Finite(x) && Finite(y) && Finite(z) &&
            Math.Abs(x) <= maxCoordinate && Math.Abs(z) <= maxCoordinate &&
            y >= -1000f && y <= 10000f;
        /// <summary>
        /// An empty detail string passes; only null or text over 512 characters fails.
        /// </summary>
        internal static bool AdminDetail(string value) => value != null && value.Length <= 512;
        /// <summary>
        /// Inverse of RawFraction: raw values below .15 map onto the first quarter of the day,
        /// .15–.85 onto the middle half, and the rest onto the last quarter; for example .075 gives
        /// .125, which is 03:00.
        /// </summary>
        internal static double SolarFraction(double raw) =>
            raw < .15 ? raw / .15 * .25 : raw <= .85 ? .25 + (raw - .15) / .7 * .5 : .75 + (raw - .85) / .15 * .25;
        internal static double RawFraction(int hour, int minute)
        {
            // The exception names "hour" even when only the minute is out of range.
            if (!Clock(hour, minute)) throw new ArgumentOutOfRangeException("hour");
            // Clock time as a fraction of a 1440-minute day, so 12:00 gives .5.
            double c = (hour * 60 + minute) / 1440.0;
            // Widens the daytime half of the clock to 70% of the raw cycle; 06:00 (.25) maps to
            // .15, 12:00 to .15 + .25/.5*.7 = .5, and 18:00 to .85.
            return c < .25 ? c / .25 * .15 : c <= .75 ? .15 + (c - .25) / .5 * .7 : .85 + (c - .75) / .25 * .15;
        }
        /// <summary>
        /// Returns the earliest time at or after now when the cycle reaches the given hour and
        /// minute; dayLength must be at least 1 and now finite and non-negative.
        /// </summary>
        internal static double NextTime(double now, long dayLength, int hour, int minute)
        {
            if (!Finite(now) || now < 0 || dayLength < 1) throw new ArgumentOutOfRangeException("now");
            // Start of the current day plus the target offset; with dayLength 1800, now 2000 and
            // 12:00, this is 1800 + .5*1800 = 2700.
            double candidate = Math.Floor(now / dayLength) * dayLength + RawFraction(hour, minute) * dayLength;
            // A target already passed today moves to the next day: 00:00 in that example gives
            // 1800, which is below 2000, so 3600 is returned.
            return candidate < now ? candidate + dayLength : candidate;
        }
    }
    /// <summary>
    /// Enforces strictly increasing request ids, with separate cooldowns for polls (0.5) and
    /// actions (0.25) measured in the same units as now.
    /// </summary>
    internal sealed class AdminRequestGate
    {
        /// <summary>
        /// All fields start at zero, so the first accepted id must be at least 1 and the first
        /// request at any non-negative time passes the cooldown.
        /// </summary>
        private int _lastId; private double _nextPoll, _nextAction;
        internal bool TryAccept(int id, bool poll, double now)
        {
            // Duplicate or older ids are refused, which blocks replayed or reordered requests.
            if (!AdminRules.Finite(now) || now < 0 || id <= _lastId) return false;
            // The id is recorded before the cooldown check, so a request rejected for arriving too
            // soon still uses up its id.
            _lastId = id;
            // Polls and actions keep independent deadlines, so frequent polling never delays an
            // action.
            if (poll) { if (now < _nextPoll) return false; _nextPoll = now + .5; }
            else { if (now < _nextAction) return false; _nextAction = now + .25; }
            return true;
        }
    }
    internal sealed class CreatureMetadata
    {
        public string English, Russian;
        public CreatureCategory Category;
        public string[] Biomes;
        /// <summary>
        /// The English and Russian display names are stored as given; only the biome list is
        /// parsed.
        /// </summary>
        public CreatureMetadata(string english, string russian, CreatureCategory category, string biomeList)
        {
            English = english; Russian = russian; Category = category;
            // Biomes are split on ';' with empty entries dropped but not trimmed; a blank list
            // gives an empty array rather than null.
            Biomes = string.IsNullOrWhiteSpace(biomeList)
                ? new string[0]
                : biomeList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
    internal static class CreatureCatalog
    {
        /// <summary>
        /// The dictionary is built by Build on first use of the class. This works even though
        /// CatalogData is declared later, because a const is a compile-time value and does not
        /// depend on field initialization order.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CreatureMetadata> Metadata = Build();

        /// <summary>
        /// Each line reads prefab|English name|Russian name|category|biome list, and multiple
        /// biomes are separated by semicolons.
        /// </summary>
        private const string CatalogData = @"
Eikthyr|Eikthyr|Эйктюр|Boss|Meadows
gd_king|The Elder|Древний|Boss|Black Forest
Bonemass|Bonemass|Масса костей|Boss|Swamp
Dragon|Moder|Модер|Boss|Mountains
GoblinKing|Yagluth|Яглут|Boss|Plains
SeekerQueen|The Queen|Королева|Boss|Mistlands
Fader|Fader|Прародитель|Boss|Ashlands
FrozenKing|Kall Fimbulbringer|Калль Фимбульбрингер|Boss|Deep North
FrozenKing_p2|Kall Fimbulbringer (phase 2)|Калль Фимбульбрингер (фаза 2)|Boss|Deep North
FrozenKing_p3|Kall Fimbulbringer (phase 3)|Калль Фимбульбрингер (фаза 3)|Boss|Deep North
KallFimbulbringer|Kall Fimbulbringer|Калль Фимбульбрингер|Boss|Deep North
Brenna|Brenna|Бренна|Boss|Black Forest
Geirrhafa|Geirrhafa|Гейрафа|Boss|Mountains
Zil|Zil|Зил|Boss|Mistlands
Thungr|Thungr|Тангр|Boss|Mistlands
Charred_Melee_Dyrnwyn|Lord Reto|Владыка Рето|Boss|Ashlands
Boar|Boar|Кабан|Regular|Meadows;Black Forest
Boar_piggy|Boar piglet|Поросёнок кабана|Regular|Meadows;Black Forest
Deer|Deer|Олень|Regular|Meadows;Black Forest
Deer_White|White deer|Белый олень|Regular|Deep North
Neck|Neck|Никс|Regular|Meadows
Greyling|Greyling|Грейлинг|Regular|Meadows
Greydwarf|Greydwarf|Грейдворф|Regular|Black Forest
Greydwarf_Elite|Greydwarf Brute|Грейдворф-берсерк|Regular|Black Forest
Greydwarf_Shaman|Greydwarf Shaman|Грейдворф-шаман|Regular|Black Forest
Greydwarf_Spawn|Greydwarf nest spawn|Порождение грейдворфов|Regular|Black Forest
Greydwarf_Frozen|Frozen greydwarf|Ледяной грейдворф|Regular|Deep North
Greydwarf_Shaman_Frozen|Frozen greydwarf shaman|Ледяной грейдворф-шаман|Regular|Deep North
Troll|Troll|Тролль|Regular|Black Forest
TrollFrost|Gammeltroll|Гаммельтролль|Regular|Deep North
Troll_sleeping|Sleeping troll|Спящий тролль|Regular|Deep North
Skeleton|Skeleton|Скелет|Regular|Black Forest;Swamp;Mountains
Skeleton_NoArcher|Skeleton|Скелет|Regular|Black Forest;Swamp;Mountains
Skeleton_Poison|Poison skeleton|Ядовитый скелет|Regular|Swamp
Skeleton_Meadows|Meadows skeleton|Скелет лугов|Regular|Deep North
Skeleton_Meadows_noarcher|Meadows skeleton|Скелет лугов|Regular|Deep North
Skeleton_Mountains|Mountain skeleton|Горный скелет|Regular|Deep North
Skeleton_Mountains_noarcher|Mountain skeleton|Горный скелет|Regular|Deep North
Skeleton_Swamps|Swamp skeleton|Болотный скелет|Regular|Deep North
Skeleton_Swamps_noarcher|Swamp skeleton|Болотный скелет|Regular|Deep North
Skeleton_aspect|Skeleton aspect|Аспект скелета|Regular|Deep North
Draugr|Draugr|Драугр|Regular|Swamp
Draugr_Elite|Draugr Elite|Драугр-элита|Regular|Swamp
Draugr_Ranged|Draugr Archer|Драугр-лучник|Regular|Swamp
Draugr_Ranged_down|Draugr Archer (down)|Драугр-лучник (лежит)|Regular|Swamp
Draugr_Elite_sleeping|Sleeping draugr elite|Спящий драугр-элита|Regular|Deep North
Draugr_Ranged_sleeping|Sleeping draugr archer|Спящий драугр-лучник|Regular|Deep North
Draugr_sleeping|Sleeping draugr|Спящий драугр|Regular|Deep North
Blob|Blob|Сгустень|Regular|Swamp
BlobElite|Blob elite|Большой сгустень|Regular|Swamp
BlobTar|Tar blob|Дегтевой сгустень|Regular|Plains
BlobMork|Shapeless Pulp|Бесформенная слизь|Regular|Deep North
BlobMorkMini|Tiny Pulp|Крошечная слизь|Regular|Deep North
BlobAspect|Blob aspect|Аспект сгустня|Regular|Deep North
Leech|Leech|Пиявка|Regular|Swamp
Wraith|Wraith|Призрак|Regular|Swamp
Ghost|Ghost|Призрак|Regular|Black Forest
Ghost_old|Old ghost|Старый призрак|Regular|Deep North
Ghost_sleeping|Sleeping ghost|Спящий призрак|Regular|Deep North
Ghost_Void|Void ghost|Пустотный призрак|Regular|Deep North
Abomination|Abomination|Мерзость|Regular|Swamp
Surtling|Surtling|Суртлинг|Regular|Swamp;Ashlands
Wolf|Wolf|Волк|Regular|Mountains
Wolf_cub|Wolf cub|Волчонок|Regular|Mountains
Wolf_spiritcaller|Spirit-caller wolf|Волк призывателя духов|Regular|Deep North
Fenring|Fenring|Фенринг|Regular|Mountains
Fenring_Cultist|Fenring Cultist|Фенринг-культист|Regular|Mountains
Hatchling|Drake|Дракончик|Regular|Mountains
StoneGolem|Stone Golem|Каменный голем|Regular|Mountains
Ulv|Ulv|Ульв|Regular|Mountains
Bat|Bat|Летучая мышь|Regular|Mountains
Bear|Bear|Медведь|Regular|Deep North
Cultist|Cultist|Культист|Regular|Mountains
Serpent|Serpent|Морской змей|Regular|Ocean
Deathsquito|Deathsquito|Смертожал|Regular|Plains
Lox|Lox|Локс|Regular|Plains
Goblin|Fuling|Фулинг|Regular|Plains
GoblinArcher|Fuling Archer|Фулинг-лучник|Regular|Plains
GoblinShaman|Fuling Shaman|Фулинг-шаман|Regular|Plains
GoblinBrute|Fuling Berserker|Фулинг-берсерк|Regular|Plains
Asksvin|Asksvin|Асксвин|Regular|Ashlands
Asksvin_cub|Asksvin calf|Детёныш асксвина|Regular|Ashlands
Morgen|Morgen|Морген|Regular|Ashlands
Morgen_Naked|Morgen (unarmored)|Морген без брони|Regular|Ashlands
FallenValkyrie|Charred Valkyrie|Обугленная валькирия|Regular|Ashlands
Charred_Twitcher|Charred Twitcher|Обугленный прыгун|Regular|Ashlands
Charred_Melee|Charred Warrior|Обугленный воин|Regular|Ashlands
Charred_Archer|Charred Marksman|Обугленный стрелок|Regular|Ashlands
Charred_Mage|Charred Mage|Обугленный маг|Regular|Ashlands
Volture|Volture|Вольтур|Regular|Ashlands
Tick|Tick|Клещ|Regular|Mistlands
Seeker|Seeker|Искатель|Regular|Mistlands
SeekerBrood|Seeker Brood|Выводок искателя|Regular|Mistlands
SeekerBrute|Seeker Soldier|Искатель-солдат|Regular|Mistlands
Gjall|Gjall|Гьялль|Regular|Mistlands
Hare|Hare|Заяц|Regular|Mistlands
Dverger|Dvergr|Дверг|Regular|Mistlands
DvergerMage|Dvergr Mage|Дверг-маг|Regular|Mistlands
DvergerMageFire|Dvergr Fire Mage|Дверг-маг огня|Regular|Mistlands
DvergerMageIce|Dvergr Frost Mage|Дверг-маг льда|Regular|Mistlands
DvergerMageSupport|Dvergr Support Mage|Дверг-маг поддержки|Regular|Mistlands
DvergerRogue|Dvergr Rogue|Дверг-разведчик|Regular|Mistlands
Chicken|Chicken|Курица|Regular|Any Biome
Hen|Hen|Курица-несушка|Regular|Any Biome
Fish1|Fish|Рыба|Regular|Rivers;Ocean
Fish2|Fish|Рыба|Regular|Rivers;Ocean
Fish3|Fish|Рыба|Regular|Ocean
Fish4_cave|Cave fish|Пещерная рыба|Regular|Mountain Caves
Crow|Crow|Ворон|Regular|Any Biome
AshCrow|Ash crow|Пепельный ворон|Regular|Ashlands
Gull|Gull|Чайка|Regular|Ocean;Meadows;Black Forest;Plains
Leviathan|Leviathan|Левиафан|Regular|Ocean
Hugin|Hugin|Хугин|Regular|Any Biome
Munin|Munin|Мунин|Regular|Mistlands;Ashlands
Odin|Odin|Один|Regular|Any Biome
Valkyrie|Valkyrie|Валькирия|Regular|Any Biome
Haldor|Haldor|Хальдор|Regular|Black Forest
Hildir|Hildir|Хильдир|Regular|Meadows
BogWitch|The Bog Witch|Болотная ведьма|Regular|Swamp
Halstein|Halstein|Хальштейн|Regular|Meadows
Blub|Blåbær|Блубэр|Regular|Meadows
Hallon|Hallon|Халлон|Regular|Meadows
Boar_spiritcaller|Spirit-caller boar|Кабан призывателя духов|Regular|Deep North
Moose|Moose|Лось|Regular|Deep North
Moose_calf|Moose calf|Лосёнок|Regular|Deep North
Moose_spiritcaller|Spirit-caller moose|Лось призывателя духов|Regular|Deep North
Seal|Seal|Тюлень|Regular|Deep North
Seal_Pup|Seal pup|Детёныш тюленя|Regular|Deep North
Frysling|Frysling|Фризлинг|Regular|Deep North
FrostWisp|Frost Wisp|Ледяной дух|Regular|Deep North
Bat_Swamp|Swamp bat|Болотная летучая мышь|Regular|Swamp
Barka|Barka|Барка|Regular|Deep North
Elaking|Elaking|Элакинг|Regular|Deep North
ElakingLantern|Elaking Lantern|Элакинг с фонарём|Regular|Deep North
ElakingMole|Eyeless One|Безглазый|Regular|Deep North
FallenWarrior|Fallen Warrior|Павший воин|Regular|Deep North
JotunWarrior|Krigen|Криген|Regular|Deep North
JotunWarriorDualWield|Krigen (dual wield)|Криген с двумя оружиями|Regular|Deep North
JotunWitch|Hexen|Хексен|Regular|Deep North
ShadowPerson|Shadow|Тень|Regular|Deep North
Tendril|Tendril|Усик|Regular|Deep North
Tendril_back|Back tendril|Задний усик|Regular|Deep North
TentaRoot_wild|Wild tentaroot|Дикая тентакорень|Regular|Deep North
Writhan|Writhan|Ритхан|Regular|Deep North
GoblinDeepNorth|Deep North goblin|Гоблин Дальнего севера|Regular|Deep North
DvergerDeepNorth|Imprisoned Dvergr|Пленённый дверг|Regular|Deep North
Bjorn_sleeping|Sleeping Bjorn|Спящий Бьёрн|Regular|Deep North
Bjorn_spiritcaller|Spirit-caller Bjorn|Бьёрн призывателя духов|Regular|Deep North
Aspect_Eikthyr|Aspect of the Lightning Stag|Аспект Эйктюра|Boss|Any Biome
Aspect_Elder|Aspect of the Living Forest|Аспект Древнего|Boss|Any Biome
Aspect_Bonemass|Aspect of the Twisted Soul|Аспект Массы костей|Boss|Any Biome
Aspect_Moder|Aspect of the Dragon Mother|Аспект Модер|Boss|Any Biome
Aspect_Yagluth|Aspect of the Writhing Dead|Аспект Яглута|Boss|Any Biome
Aspect_SeekerQueen|Aspect of the Crawling Matriarch|Аспект Королевы|Boss|Any Biome
Aspect_Fader|Aspect of the Emerald Flame|Аспект Прародителя|Boss|Any Biome
Aspect_TentaRoot|Aspect of the Tentaroot|Аспект тентакорня|Boss|Any Biome
";

        private static System.Collections.Generic.Dictionary<string, CreatureMetadata> Build()
        {
            // Prefab keys ignore case, so "boar" and "Boar" find the same entry.
            var map = new System.Collections.Generic.Dictionary<string, CreatureMetadata>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (string line in CatalogData.Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string clean = line.Trim();
                // Lines starting with '#' are skipped as comments.
                if (clean.Length == 0 || clean.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = clean.Split('|');
                // A line with fewer than five fields is skipped silently; any fields after the
                // fifth are ignored.
                if (fields.Length < 5) continue;
                // Only the text "Boss", in any case, marks a boss; any other category value
                // becomes Regular.
                CreatureCategory category = fields[3].Equals("Boss", StringComparison.OrdinalIgnoreCase)
                    ? CreatureCategory.Boss : CreatureCategory.Regular;
                // Indexer assignment means a later line with the same prefab replaces the earlier
                // one instead of throwing.
                map[fields[0].Trim()] = new CreatureMetadata(fields[1].Trim(), fields[2].Trim(), category, fields[4].Trim());
            }
            return map;
        }

        public static bool TryGet(string prefabName, out CreatureMetadata metadata)
        {
            // Null is replaced with an empty string because Dictionary throws on a null key;
            // callers get false instead of an exception.
            return Metadata.TryGetValue(prefabName ?? string.Empty, out metadata);
        }
    }

    /// <summary>
    /// A set of favorite ids that ignores case, holds at most 1000 entries, and persists through
    /// ToEncodedString and FromEncodedString.
    /// </summary>
    internal sealed class FavoriteIds
    {
        private const int MaxEntries = 1000;
        private const int MaxIdLength = 256;
        private readonly System.Collections.Generic.HashSet<string> _ids =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public int Count { get { return _ids.Count; } }

        /// <summary>
        /// Blank ids are answered with false before the set is touched.
        /// </summary>
        public bool Contains(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && _ids.Contains(id);
        }

        /// <summary>Toggles favorite state; returns true when the ID is now starred.</summary>
        public bool Toggle(string id)
        {
            // Invalid ids return false without changing the set, so false can mean removed,
            // invalid or full.
            if (!IsValidId(id))
                return false;
            // An id that is already present is removed, which makes Toggle un-star it.
            if (_ids.Remove(id))
                return false;
            // A full set refuses new ids but still allows removals, because removal is checked
            // first.
            if (_ids.Count >= MaxEntries)
                return false;
            _ids.Add(id);
            return true;
        }

        /// <summary>
        /// Produces a stable string regardless of insertion order. Each id is Base64-encoded UTF-8,
        /// whose alphabet has no comma, so ids containing commas survive; for example "b" and "a"
        /// become "YQ==,Yg==". An empty set gives an empty string.
        /// </summary>
        public string ToEncodedString()
        {
            var ids = new System.Collections.Generic.List<string>(_ids);
            ids.Sort(System.StringComparer.OrdinalIgnoreCase);
            var encoded = new System.Collections.Generic.List<string>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
                encoded.Add(System.Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(ids[i])));
            return string.Join(",", encoded.ToArray());
        }

        /// <summary>
        /// Rebuilds a set from ToEncodedString output. Tokens that fail IsValidId are dropped, and
        /// ids that differ only in case collapse to the first one read.
        /// </summary>
        public static FavoriteIds FromEncodedString(string data)
        {
            var result = new FavoriteIds();
            if (string.IsNullOrWhiteSpace(data))
                return result;
            string[] tokens = data.Split(',');
            // Reading stops once 1000 ids are held, so oversized input cannot grow the set past
            // MaxEntries.
            for (int i = 0; i < tokens.Length && result._ids.Count < MaxEntries; i++)
            {
                try
                {
                    // Bytes that are not valid UTF-8 do not throw here by default; they decode to
                    // replacement characters and then face the same IsValidId check.
                    string id = System.Text.Encoding.UTF8.GetString(
                        System.Convert.FromBase64String(tokens[i]));
                    if (IsValidId(id))
                        result._ids.Add(id);
                }
                catch (System.FormatException)
                {
                    // One bad token must not discard the rest of the user's favorites.
                }
            }
            return result;
        }

        /// <summary>
        /// Shared by Toggle and FromEncodedString: an id must be non-blank, at most 256 characters,
        /// and contain no control characters anywhere.
        /// </summary>
        private static bool IsValidId(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaxIdLength)
                return false;
            for (int i = 0; i < id.Length; i++)
            {
                if (char.IsControl(id[i]))
                    return false;
            }
            return true;
        }
    }
}
