using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SelnoVan.ValheimSpawner
{
    /// <summary>
    /// The kits, history and radar snapshot kept in SelnoVan.ValheimNexus.Advanced.json. Public
    /// fields are the file format. Format 1 was written by the old Unity JsonUtility model; Save
    /// always writes CurrentFormat as compact JSON, so a file holding "Format":1 is still a legacy
    /// one. Reading accepts both.
    /// </summary>
    [Serializable]
    internal sealed class NexusAdvancedData
    {
        internal const int CurrentFormat = 2, MaxHistory = 100;
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        { IncludeFields = true, WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public int Format = CurrentFormat;
        public List<NexusKit> Kits = new List<NexusKit>();
        public List<NexusHistoryRecord> History = new List<NexusHistoryRecord>();
        public List<NexusCatalogueRecord> Snapshot = new List<NexusCatalogueRecord>();
        public string SnapshotUtc;

        internal static JsonSerializerOptions JsonOptions { get { return Options; } }

        public string Save()
        {
            Format = CurrentFormat;
            return JsonSerializer.Serialize(this, Options);
        }

        /// <summary>
        /// Empty text, invalid JSON, a non-object root and an unknown Format give false with the
        /// reason. Missing lists become empty, null rows are dropped and null strings become empty,
        /// so a loaded state never holds a null the panels would trip over. Only SnapshotUtc stays
        /// null while there is no snapshot: the radar page shows "—" for it.
        /// </summary>
        public static bool TryLoad(string json, out NexusAdvancedData data, out string reason)
        {
            data = null;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(json)) { reason = "State JSON is empty."; return false; }
            NexusAdvancedData parsed;
            try { parsed = JsonSerializer.Deserialize<NexusAdvancedData>(json, Options); }
            catch (Exception ex) { reason = "Invalid state JSON: " + ex.Message; return false; }
            if (parsed == null) { reason = "State JSON holds no object."; return false; }
            // A newer format may hold data this version would drop on its next save.
            if (parsed.Format < 1 || parsed.Format > CurrentFormat) { reason = "Unsupported state format: " + parsed.Format + "."; return false; }
            parsed.Kits = parsed.Kits ?? new List<NexusKit>();
            parsed.Kits.RemoveAll(k => k == null);
            foreach (NexusKit kit in parsed.Kits)
            {
                kit.Name = kit.Name ?? string.Empty;
                kit.Items = kit.Items ?? new List<NexusKitPart>();
                kit.Items.RemoveAll(p => p == null);
                foreach (NexusKitPart part in kit.Items)
                {
                    part.PrefabId = part.PrefabId ?? string.Empty;
                    part.CustomName = part.CustomName ?? string.Empty;
                    part.CustomDescription = part.CustomDescription ?? string.Empty;
                }
            }
            parsed.History = parsed.History ?? new List<NexusHistoryRecord>();
            parsed.History.RemoveAll(r => r == null);
            foreach (NexusHistoryRecord r in parsed.History)
            {
                r.Kind = r.Kind ?? string.Empty; r.PrefabId = r.PrefabId ?? string.Empty; r.Utc = r.Utc ?? string.Empty;
                r.CustomName = r.CustomName ?? string.Empty; r.CustomDescription = r.CustomDescription ?? string.Empty;
            }
            parsed.Snapshot = parsed.Snapshot ?? new List<NexusCatalogueRecord>();
            parsed.Snapshot.RemoveAll(r => r == null);
            foreach (NexusCatalogueRecord r in parsed.Snapshot) { r.Id = r.Id ?? string.Empty; r.Signature = r.Signature ?? string.Empty; }
            parsed.SnapshotUtc = string.IsNullOrEmpty(parsed.SnapshotUtc) ? null : parsed.SnapshotUtc;
            data = parsed;
            return true;
        }

        /// <summary>
        /// Kits, history and the radar snapshot with its time, compared by value. A null string
        /// equals an empty one, because loading turns the one into the other.
        /// </summary>
        public bool SamePersistedContent(NexusAdvancedData other)
        {
            if (other == null) return false;
            return SameList(Kits, other.Kits, SameKit) && SameList(History, other.History, SameRecord) &&
                SameList(Snapshot, other.Snapshot, (a, b) => SameText(a.Id, b.Id) && SameText(a.Signature, b.Signature)) &&
                SameText(SnapshotUtc, other.SnapshotUtc);
        }

        private static bool SameKit(NexusKit a, NexusKit b) =>
            SameText(a.Name, b.Name) && SameList(a.Items, b.Items, (p, q) => SameText(p.PrefabId, q.PrefabId) && p.Count == q.Count &&
                p.Quality == q.Quality && SameText(p.CustomName, q.CustomName) && SameText(p.CustomDescription, q.CustomDescription));

        private static bool SameRecord(NexusHistoryRecord a, NexusHistoryRecord b) =>
            SameText(a.Kind, b.Kind) && SameText(a.PrefabId, b.PrefabId) && SameText(a.CustomName, b.CustomName) &&
            SameText(a.CustomDescription, b.CustomDescription) && SameText(a.Utc, b.Utc) && a.Count == b.Count && a.Quality == b.Quality && a.Level == b.Level;

        private static bool SameText(string a, string b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);

        private static bool SameList<T>(List<T> a, List<T> b, Func<T, T, bool> equal) where T : class
        {
            int countA = a == null ? 0 : a.Count, countB = b == null ? 0 : b.Count;
            if (countA != countB) return false;
            for (int i = 0; i < countA; i++)
            {
                if (a[i] == null || b[i] == null) { if (a[i] != b[i]) return false; continue; }
                if (!equal(a[i], b[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// The newest record goes first and only the latest MaxHistory are kept. kind is "item",
        /// "creature" or "kit"; prefab is the prefab id, or the kit name for a kit.
        /// </summary>
        public void AddHistory(string kind, string prefab, int count, int quality, int level, string name, string description)
        {
            History = History ?? new List<NexusHistoryRecord>();
            History.Insert(0, new NexusHistoryRecord
            {
                Kind = CleanName(kind, 16), PrefabId = CleanName(prefab, 128), Count = Math.Max(1, count),
                Quality = Math.Max(1, quality), Level = Math.Max(1, level),
                CustomName = CleanName(name, 40), CustomDescription = CleanDescription(description, 480),
                Utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)
            });
            if (History.Count > MaxHistory) History.RemoveRange(MaxHistory, History.Count - MaxHistory);
        }

        /// <summary>
        /// One line of text: every control character goes (line breaks too), the ends are trimmed
        /// and the rest is cut to max characters. Never null; empty means no usable name.
        /// </summary>
        public static string CleanName(string value, int max) => Clean(value, max, false);

        /// <summary>
        /// As CleanName, but line breaks stay, each written as a single "\n".
        /// </summary>
        public static string CleanDescription(string value, int max) => Clean(value, max, true);

        private static string Clean(string value, int max, bool keepLineBreaks)
        {
            if (string.IsNullOrEmpty(value) || max <= 0) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\r' || c == '\n')
                {
                    // "\r\n" counts as one break.
                    if (c == '\r' && i + 1 < value.Length && value[i + 1] == '\n') i++;
                    if (keepLineBreaks) sb.Append('\n');
                }
                else if (!char.IsControl(c)) sb.Append(c);
            }
            string text = sb.ToString().Trim();
            if (text.Length > max)
            {
                // Never split a surrogate pair at the cut.
                int cut = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
                text = text.Substring(0, cut).TrimEnd();
            }
            return text;
        }
    }

    /// <summary>
    /// Checks, copies, names and moves single kits as JSON. The messages are shown to the player as
    /// they are, so they carry both languages.
    /// </summary>
    internal static class NexusKitWorkshop
    {
        // The same limits the kit editors apply: ValheimSpawnerPlugin.ExtendedNonWeaponQualityCap
        // for quality, 25 kits of at most 100 rows.
        internal const int MaxNameLength = 40, MaxDescriptionLength = 480, MaxPrefabIdLength = 128,
            MaxParts = 100, MaxCount = 9999, MaxQuality = ValheimSpawnerPlugin.ExtendedNonWeaponQualityCap, MaxImportLength = 262144;

        public static bool Validate(NexusKit kit, out string error)
        {
            error = string.Empty;
            if (kit == null) { error = "Kit is missing. / Набор отсутствует."; return false; }
            int nameLength = NexusAdvancedData.CleanName(kit.Name, int.MaxValue).Length;
            if (nameLength < 1 || nameLength > MaxNameLength)
            { error = "Kit name must be 1-40 characters. / Название набора: от 1 до 40 символов."; return false; }
            if (kit.Items == null) { error = "Kit has no item list. / У набора нет списка предметов."; return false; }
            if (kit.Items.Count > MaxParts) { error = "Kit limit: 100 item rows. / Ограничение набора: 100 строк предметов."; return false; }
            for (int i = 0; i < kit.Items.Count; i++)
            {
                NexusKitPart part = kit.Items[i];
                string row = "#" + (i + 1) + ": ";
                if (part == null) { error = row + "empty row. / пустая строка."; return false; }
                if (string.IsNullOrWhiteSpace(part.PrefabId) || part.PrefabId.Length > MaxPrefabIdLength)
                { error = row + "prefab ID must be 1-128 characters. / ID префаба: от 1 до 128 символов."; return false; }
                if (part.Count < 1 || part.Count > MaxCount)
                { error = row + "count must be 1-9999. / количество: от 1 до 9999."; return false; }
                if (part.Quality < 1 || part.Quality > MaxQuality)
                { error = row + "quality must be 1-" + MaxQuality + ". / качество: от 1 до " + MaxQuality + "."; return false; }
                if (NexusAdvancedData.CleanName(part.CustomName, int.MaxValue).Length > MaxNameLength)
                { error = row + "custom name is over 40 characters. / своё имя длиннее 40 символов."; return false; }
                if (NexusAdvancedData.CleanDescription(part.CustomDescription, int.MaxValue).Length > MaxDescriptionLength)
                { error = row + "custom description is over 480 characters. / своё описание длиннее 480 символов."; return false; }
            }
            return true;
        }

        /// <summary>
        /// New kit and new rows, so edits on the copy never reach the original. A null row stays
        /// null; a null list becomes empty.
        /// </summary>
        public static NexusKit DeepCopy(NexusKit kit)
        {
            if (kit == null) return null;
            NexusKit copy = new NexusKit { Name = kit.Name ?? string.Empty, Items = new List<NexusKitPart>() };
            if (kit.Items != null)
                foreach (NexusKitPart part in kit.Items)
                    copy.Items.Add(part == null ? null : new NexusKitPart { PrefabId = part.PrefabId ?? string.Empty, Count = part.Count,
                        Quality = part.Quality, CustomName = part.CustomName ?? string.Empty, CustomDescription = part.CustomDescription ?? string.Empty });
            return copy;
        }

        /// <summary>
        /// The cleaned name when no kit has it (ignoring case), else the first free "Name (n)" from
        /// 2 up, the base shortened so the whole stays within 40 characters. A name that already
        /// ends in " (n)" is numbered from its base, so copying "Tools (2)" gives "Tools (3)".
        /// </summary>
        public static string UniqueName(string name, List<NexusKit> kits)
        {
            string clean = NexusAdvancedData.CleanName(name, MaxNameLength);
            if (clean.Length == 0) clean = "Kit";
            if (!Taken(clean, kits)) return clean;
            string stem = clean;
            int open = stem.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && stem.EndsWith(")", StringComparison.Ordinal) && int.TryParse(stem.Substring(open + 2, stem.Length - open - 3),
                NumberStyles.None, CultureInfo.InvariantCulture, out _))
                stem = stem.Substring(0, open);
            for (int n = 2; ; n++)
            {
                string suffix = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                string candidate = NexusAdvancedData.CleanName(stem, MaxNameLength - suffix.Length) + suffix;
                if (!Taken(candidate, kits)) return candidate;
            }
        }

        private static bool Taken(string name, List<NexusKit> kits)
        {
            if (kits == null) return false;
            foreach (NexusKit kit in kits)
                if (kit != null && string.Equals(NexusAdvancedData.CleanName(kit.Name, MaxNameLength), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// One kit as compact JSON, the same field names as the state file.
        /// </summary>
        public static string Export(NexusKit kit)
        {
            if (kit == null) throw new ArgumentNullException(nameof(kit));
            return JsonSerializer.Serialize(kit, NexusAdvancedData.JsonOptions);
        }

        /// <summary>
        /// Blank or oversized text, invalid JSON or a kit that fails Validate after cleaning gives
        /// false with the reason. Names and descriptions are cleaned and the prefab ids trimmed.
        /// </summary>
        public static bool TryImport(string json, out NexusKit kit, out string error)
        {
            kit = null;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(json)) { error = "The clipboard is empty. / Буфер обмена пуст."; return false; }
            if (json.Length > MaxImportLength) { error = "The text is too large for one kit. / Текст слишком велик для одного набора."; return false; }
            NexusKit parsed;
            try { parsed = JsonSerializer.Deserialize<NexusKit>(json.Trim(), NexusAdvancedData.JsonOptions); }
            catch (Exception ex) { error = "Invalid kit JSON / Неверный JSON набора: " + ex.Message; return false; }
            if (parsed == null) { error = "The text holds no kit. / В тексте нет набора."; return false; }
            parsed.Name = NexusAdvancedData.CleanName(parsed.Name, int.MaxValue);
            if (parsed.Items != null)
                foreach (NexusKitPart part in parsed.Items)
                {
                    if (part == null) continue;
                    part.PrefabId = (part.PrefabId ?? string.Empty).Trim();
                    part.CustomName = NexusAdvancedData.CleanName(part.CustomName, int.MaxValue);
                    part.CustomDescription = NexusAdvancedData.CleanDescription(part.CustomDescription, int.MaxValue);
                }
            if (!Validate(parsed, out error)) return false;
            kit = parsed;
            return true;
        }
    }

    /// <summary>
    /// Custom item text lives in the item's m_customData under two keys, the values of
    /// ValheimSpawnerPlugin.CustomItemNameKey and CustomItemDescriptionKey.
    /// </summary>
    internal static class NexusItemTextRules
    {
        /// <summary>
        /// Sets each key to its text, or removes it when the text is empty, so an item without
        /// custom text carries no leftover key.
        /// </summary>
        public static void Stamp(IDictionary<string, string> data, string name, string description)
        {
            if (data == null) return;
            Set(data, ValheimSpawnerPlugin.CustomItemNameKey, name);
            Set(data, ValheimSpawnerPlugin.CustomItemDescriptionKey, description);
        }

        private static void Set(IDictionary<string, string> data, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) data.Remove(key);
            else data[key] = value;
        }

        public static string ReadName(IDictionary<string, string> data, string fallback) => Read(data, ValheimSpawnerPlugin.CustomItemNameKey, fallback);

        public static string ReadDescription(IDictionary<string, string> data, string fallback) => Read(data, ValheimSpawnerPlugin.CustomItemDescriptionKey, fallback);

        private static string Read(IDictionary<string, string> data, string key, string fallback)
        {
            string value;
            return data != null && data.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : fallback ?? string.Empty;
        }
    }

    internal static class NexusInteractionRules
    {
        /// <summary>
        /// Whether cleanup may remove a creature: never a player, a boss only when bosses are
        /// included, a tamed one only when tamed are included, and only within the radius (both
        /// finite, the radius positive).
        /// </summary>
        public static bool CleanupTarget(bool isPlayer, bool isBoss, bool isTamed, bool includeBosses, bool includeTamed, float sqrDistance, float radius)
        {
            if (isPlayer || (isBoss && !includeBosses) || (isTamed && !includeTamed)) return false;
            if (!AdminRules.Finite(sqrDistance) || !AdminRules.Finite(radius) || radius <= 0f || sqrDistance < 0f) return false;
            return sqrDistance <= radius * radius;
        }
    }
}
