/*
 * Keeps the server's list of teleport destinations, saves it to a config string, answers admin
 * location requests and keeps an admin audit log. Destinations combine one entry per unique
 * generated world location with user-created points in `_customTeleportPoints`, and optional
 * display names come from `_locationNameOverrides`. Each request handler reads fields from a
 * `ZPackage` and validates them. Handlers that change a point or a name call
 * `SaveTeleportLocations`; the paging and teleport handlers instead return a reply delegate that
 * writes the response. Audit entries go both to `_serverAuditEntries` and to a rotating file, and
 * `Awake` binds settings, resolves game types and installs patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns null, not an empty list, when the zone system is missing, its locations are not
        /// generated yet, or reading them throws. Callers use that null to tell "not ready" apart
        /// from "none". Only unique locations with a prefab name and a position accepted by
        /// `AdminRules.WorldPosition` are kept. Grouping by prefab name (ordinal) keeps the first
        /// instance of each prefab, so each key "world:&lt;prefab&gt;" is distinct. `Name` uses the
        /// stored override when there is one, while `NameOverride` holds only the override or empty
        /// text, so a client can tell a custom name from a derived one.
        /// </summary>
        private List<NexusWorldLocation> GetUniqueWorldLocations()
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null || !zoneSystem.LocationsGenerated) return null;
            try
            {
                return zoneSystem.GetLocationList()
                    .Where(location => location.m_location != null && location.m_location.m_unique && !string.IsNullOrWhiteSpace(location.m_location.m_prefabName) && AdminRules.WorldPosition(location.m_position.x, location.m_position.y, location.m_position.z, 10500f))
                    .GroupBy(location => location.m_location.m_prefabName, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .Select(location => new NexusWorldLocation
                    {
                        Key = "world:" + location.m_location.m_prefabName,
                        Name = _locationNameOverrides.TryGetValue(location.m_location.m_prefabName, out var name) ? name : AdminRules.LocationName(location.m_location.m_name, location.m_location.m_prefabName),
                        NameOverride = _locationNameOverrides.TryGetValue(location.m_location.m_prefabName, out var storedName) ? storedName : string.Empty,
                        Prefab = location.m_location.m_prefabName,
                        Position = location.m_position
                    })
                    .OrderBy(location => location.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(location => location.Prefab, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception exception)
            {
                // An exception becomes null, so callers report the list as unavailable instead of
                // failing the request.
                Logger.LogWarning("Could not read unique world locations: " + exception.Message);
                return null;
            }
        }
        /// <summary>
        /// A null world list passes through as null, so custom points are never listed on their own
        /// while world locations are unavailable.
        /// </summary>
        private List<NexusWorldLocation> GetAllNexusLocations()
        {
            var worldLocations = GetUniqueWorldLocations();
            if (worldLocations == null) return null;
            var all = new List<NexusWorldLocation>(worldLocations);
            all.AddRange(_customTeleportPoints.Select(point => new NexusWorldLocation
            {
                Key = "custom:" + point.Id,
                Name = point.Name,
                NameOverride = point.Name,
                Prefab = "Nexus teleport point",
                Position = point.Position,
                IsCustom = true
            }));
            // World locations sort first and custom points after them. Every custom point gets the
            // same empty name key, and LINQ `OrderBy` is stable, so custom points keep their
            // insertion order instead of being sorted alphabetically.
            return all.OrderBy(location => location.IsCustom ? 1 : 0).ThenBy(location => location.IsCustom ? string.Empty : location.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Base64 over UTF-8 keeps names that contain ';' or ',' from breaking the record and field
        /// separators of the saved string; a null value encodes as empty text.
        /// </summary>
        private static string EncodeLocationText(string value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
        /// <summary>
        /// The encoded length is checked before decoding, which bounds the work done on oversized
        /// input. Invalid Base64 throws and is turned into false. The decoded limit counts UTF-16
        /// characters. When only that limit fails, `decoded` still holds the text, so callers must
        /// rely on the return value.
        /// </summary>
        private static bool TryDecodeLocationText(string value, int maxEncodedLength, int maxDecodedLength, out string decoded)
        {
            decoded = string.Empty;
            if (string.IsNullOrEmpty(value) || value.Length > maxEncodedLength) return false;
            try
            {
                decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
                return decoded.Length <= maxDecodedLength;
            }
            catch { return false; }
        }
        /// <summary>
        /// The stored format uses ';' between records and ',' between fields. "C,&lt;guid
        /// N&gt;,&lt;base64 name&gt;,x,y,z" is a custom point and "N,&lt;base64
        /// prefab&gt;,&lt;base64 name&gt;" is a name override. Both collections are cleared first,
        /// so a load replaces state instead of merging into it. Records that match neither shape,
        /// including the "v1" marker written by `SaveTeleportLocations`, are skipped silently.
        /// </summary>
        private void LoadTeleportLocations(string value)
        {
            _customTeleportPoints.Clear();
            _locationNameOverrides.Clear();
            if (string.IsNullOrWhiteSpace(value)) return;
            var entries = value.Split(';');
            // Only the first 512 records are examined. Custom points are further capped by
            // `MaxSavedTeleportPoints`.
            if (entries.Length > 512) Logger.LogWarning("Nexus teleport settings contain too many records; excess entries were ignored.");
            foreach (var entry in entries.Take(512))
            {
                var parts = entry.Split(',');
                // Each condition must pass or the record is dropped. Coordinates parse with
                // invariant culture to match the "R" format used when saving, and the final check
                // drops a second record with an id already loaded.
                if (parts.Length == 6 && parts[0] == "C" && _customTeleportPoints.Count < MaxSavedTeleportPoints && Guid.TryParseExact(parts[1], "N", out var id) && TryDecodeLocationText(parts[2], 256, MaxLocationNameLength, out var savedName) && AdminRules.LocationNameInput(savedName, false) &&
                    float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) && float.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) && float.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z) && AdminRules.WorldPosition(x, y, z, 10500f) && _customTeleportPoints.All(point => point.Id != id.ToString("N")))
                {
                    _customTeleportPoints.Add(new SavedTeleportPoint { Id = id.ToString("N"), Name = savedName.Trim(), Position = new Vector3(x, y, z) });
                }
                else if (parts.Length == 3 && parts[0] == "N" && TryDecodeLocationText(parts[1], 684, 128, out var overrideKey) && !string.IsNullOrWhiteSpace(overrideKey) && overrideKey.Length <= 128 && TryDecodeLocationText(parts[2], 256, MaxLocationNameLength, out var overrideName) && AdminRules.LocationNameInput(overrideName, false))
                {
                    // For a repeated override key the later record wins, because the indexer
                    // overwrites.
                    _locationNameOverrides[overrideKey] = overrideName.Trim();
                }
            }
        }
        /// <summary>
        /// Nothing is written if the settings entry was never bound. Points and overrides are
        /// validated again here, so a bad in-memory entry is dropped instead of being saved in a
        /// form `LoadTeleportLocations` would reject.
        /// </summary>
        private void SaveTeleportLocations()
        {
            if (_savedTeleportLocations == null) return;
            var entries = new List<string> { "v1" };
            entries.AddRange(_customTeleportPoints.Take(MaxSavedTeleportPoints)
                .Where(point => point != null && Guid.TryParseExact(point.Id, "N", out _) && AdminRules.LocationNameInput(point.Name, false) && AdminRules.WorldPosition(point.Position.x, point.Position.y, point.Position.z, 10500f))
                .Select(point => "C," + point.Id + "," + EncodeLocationText(point.Name.Trim()) + "," + point.Position.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + point.Position.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + point.Position.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            // Overrides are written in ordinal key order, so the saved string is the same for the
            // same contents.
            entries.AddRange(_locationNameOverrides
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Key.Length <= 128 && AdminRules.LocationNameInput(pair.Value, false))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => "N," + EncodeLocationText(pair.Key) + "," + EncodeLocationText(pair.Value.Trim())));
            // The whole list is rewritten on every change, and `TrySavePreferences` is called
            // afterwards.
            _savedTeleportLocations.Value = string.Join(";", entries);
            TrySavePreferences();
        }
        /// <summary>
        /// Follows the handler contract used in this file: `message` starts as the failure text and
        /// `detail` as a generic audit phrase, and success is signalled by an empty message. The
        /// new point takes the `origin` passed by the caller and a fresh GUID in "N" form (32 hex
        /// digits, no hyphens), which `LoadTeleportLocations` requires.
        /// </summary>
        private bool ExecuteAddTeleportPoint(Vector3 origin, ZPackage request, out string message, out string detail)
        {
            message = "Invalid teleport point name";
            detail = "add teleport point";
            var name = request.ReadString();
            if (!AdminRules.LocationNameInput(name, false) || !AdminRules.WorldPosition(origin.x, origin.y, origin.z, 10500f)) return false;
            if (_customTeleportPoints.Count >= MaxSavedTeleportPoints) { message = "Teleport point limit reached"; return false; }
            var cleanName = name.Trim();
            _customTeleportPoints.Add(new SavedTeleportPoint { Id = Guid.NewGuid().ToString("N"), Name = cleanName, Position = origin });
            SaveTeleportLocations();
            detail = "add teleport point " + cleanName + " at " + FormatPosition(origin);
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// The key prefix chooses the target. "world:&lt;prefab&gt;" sets or clears an override for
        /// a generated location that exists now. "custom:&lt;guid&gt;" renames a user point. Any
        /// other key, or a world lookup made while locations are unavailable, fails with "Location
        /// not found".
        /// </summary>
        private bool ExecuteRenameTeleportPoint(ZPackage request, out string message, out string detail)
        {
            message = "Location not found";
            detail = "rename teleport location";
            var key = request.ReadString();
            var name = request.ReadString();
            if (string.IsNullOrWhiteSpace(key) || key.Length > 256 || name == null || name.Length > MaxLocationNameLength) return false;
            // Trimming first means a whitespace-only name becomes empty, which in the world branch
            // clears the override.
            name = name.Trim();
            if (key.StartsWith("world:", StringComparison.Ordinal))
            {
                var prefab = key.Substring("world:".Length);
                var world = GetUniqueWorldLocations();
                if (string.IsNullOrWhiteSpace(prefab) || prefab.Length > 128 || world == null || world.All(location => location.Prefab != prefab)) return false;
                // Removing the override makes the location show its derived name again, as
                // `GetUniqueWorldLocations` shows.
                if (name.Length == 0) _locationNameOverrides.Remove(prefab);
                else
                {
                    if (!AdminRules.LocationNameInput(name, false)) { message = "Invalid location name"; return false; }
                    _locationNameOverrides[prefab] = name;
                }
                SaveTeleportLocations();
                detail = "rename generated location " + prefab + " to " + (name.Length == 0 ? "default" : name);
                message = string.Empty;
                return true;
            }
            // The GUID is parsed and formatted again as "N", so a key written with uppercase hex
            // still matches the lowercase id that is stored.
            if (!key.StartsWith("custom:", StringComparison.Ordinal) || !Guid.TryParseExact(key.Substring("custom:".Length), "N", out var id)) return false;
            var point = _customTeleportPoints.FirstOrDefault(entry => entry.Id == id.ToString("N"));
            if (point == null) return false;
            if (!AdminRules.LocationNameInput(name, false)) { message = "Invalid location name"; return false; }
            point.Name = name;
            SaveTeleportLocations();
            detail = "rename teleport point " + id.ToString("N") + " to " + name;
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// Only "custom:" keys are accepted, so generated world locations can be renamed but never
        /// deleted.
        /// </summary>
        private bool ExecuteDeleteTeleportPoint(ZPackage request, out string message, out string detail)
        {
            message = "User-created teleport point not found";
            detail = "delete teleport point";
            var key = request.ReadString();
            if (string.IsNullOrWhiteSpace(key) || key.Length > 256 || !key.StartsWith("custom:", StringComparison.Ordinal) || !Guid.TryParseExact(key.Substring("custom:".Length), "N", out var id)) return false;
            var point = _customTeleportPoints.FirstOrDefault(entry => entry.Id == id.ToString("N"));
            if (point == null) return false;
            // The audit detail is built before removal, while the point's name is still at hand.
            detail = "delete teleport point " + point.Name;
            _customTeleportPoints.Remove(point);
            SaveTeleportLocations();
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// One decimal place with invariant culture, so (12.345, 30, -7.06) gives "12.3,30.0,-7.1"
        /// on any locale.
        /// </summary>
        private static string FormatPosition(Vector3 position)
        {
            return position.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "," + position.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "," + position.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A negative page, or one above `AuditMaxEntries`, is rejected. A page past the end is
        /// clamped to the last page instead of failing. With 25 locations and a page size of 10,
        /// pageCount = (25 + 9) / 10 = 3, so a request for page 7 returns page 2 with entries
        /// 20–24. An empty list still gives one page, holding zero entries.
        /// </summary>
        private bool WriteLocationPage(ZPackage request, out string message, out Action<ZPackage> reply)
        {
            var page = request.ReadInt();
            message = "Invalid location page";
            reply = null;
            if (page < 0 || page > AuditMaxEntries) return false;
            var locations = GetAllNexusLocations();
            // "locations-generating" is a message code, not display text, so a client can tell
            // "try later" apart from a real error.
            if (locations == null) { message = "locations-generating"; return false; }
            var pageCount = Math.Max(1, (locations.Count + LocationPageSize - 1) / LocationPageSize);
            if (page >= pageCount) page = pageCount - 1;
            var entries = locations.Skip(page * LocationPageSize).Take(LocationPageSize).ToArray();
            Logger.LogInfo("Nexus locations page prepared: page=" + page + ", total=" + locations.Count + ", returned=" + entries.Length + ".");
            // The reply writes page, total and count, then six fields for each entry, in an order
            // the reader must follow exactly. The lambda captures the page and entries computed
            // now.
            reply = response =>
            {
                response.Write(page);
                response.Write(locations.Count);
                response.Write(entries.Length);
                foreach (var location in entries)
                {
                    response.Write(location.Key);
                    response.Write(location.Name);
                    response.Write(location.Prefab);
                    response.Write(location.Position);
                    response.Write(location.IsCustom);
                    response.Write(location.NameOverride ?? string.Empty);
                }
            };
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// The client sends both the key and the position it expects. The match needs the same key
        /// and a position within 0.5 units (squared distance ≤ 0.25), so a stale entry or a changed
        /// list is refused. Both the target and the caller's origin must pass the world-position
        /// check.
        /// </summary>
        private bool ExecuteLocationTeleport(ZPackage request, Vector3 origin, long adminUid, out string message, out string detail, out Action<ZPackage> reply)
        {
            message = "Location not found";
            detail = "teleport to unique location";
            reply = null;
            var key = request.ReadString();
            var target = request.ReadVector3();
            if (string.IsNullOrWhiteSpace(key) || key.Length > 256 || !AdminRules.WorldPosition(target.x, target.y, target.z, 10500f) || !AdminRules.WorldPosition(origin.x, origin.y, origin.z, 10500f)) return false;
            var locations = GetAllNexusLocations();
            var location = locations == null ? null : locations.FirstOrDefault(entry => entry.Key == key && (entry.Position - target).sqrMagnitude <= 0.25f);
            if (location == null) return false;
            // The return point is stored only when none exists. After several teleports in a row,
            // Return goes back to where the first teleport started.
            if (!_adminReturnPositions.ContainsKey(adminUid)) _adminReturnPositions[adminUid] = origin;
            // The destination is raised two units above the stored location position.
            var destination = location.Position + Vector3.up * 2f;
            reply = response => response.Write(destination);
            detail = "teleport " + location.Name + " [" + location.Prefab + "]";
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// The saved position is used once: it is removed here, so a second Return fails until
        /// another location teleport stores a new one. The reply captures a copy of the `Vector3`,
        /// so the removal does not affect it, and the target is one unit above the saved point.
        /// </summary>
        private bool ExecuteReturnTeleport(long adminUid, out string message, out string detail, out Action<ZPackage> reply)
        {
            message = "No saved return point";
            detail = "return teleport";
            reply = null;
            Vector3 returnPosition;
            if (!_adminReturnPositions.TryGetValue(adminUid, out returnPosition) || !AdminRules.WorldPosition(returnPosition.x, returnPosition.y, returnPosition.z, 10500f)) return false;
            reply = response => response.Write(returnPosition + Vector3.up * 1f);
            _adminReturnPositions.Remove(adminUid);
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// Uses the same page validation and clamping as `WriteLocationPage`, but reverses the list
        /// first, so page 0 holds the newest entries. Each entry is cut to 700 characters in the
        /// reply, while the stored entry stays as it is.
        /// </summary>
        private bool WriteAuditPage(ZPackage request, out string message, out Action<ZPackage> reply)
        {
            var page = request.ReadInt();
            message = "Invalid audit page";
            reply = null;
            if (page < 0 || page > AuditMaxEntries) return false;
            var total = _serverAuditEntries.Count;
            var pageCount = Math.Max(1, (total + AuditPageSize - 1) / AuditPageSize);
            if (page >= pageCount) page = pageCount - 1;
            var entries = _serverAuditEntries.AsEnumerable().Reverse().Skip(page * AuditPageSize).Take(AuditPageSize).ToArray();
            reply = response =>
            {
                response.Write(page);
                response.Write(total);
                response.Write(entries.Length);
                foreach (var entry in entries) response.Write(entry.Length > 700 ? entry.Substring(0, 700) : entry);
            };
            message = string.Empty;
            return true;
        }
        /// <summary>
        /// Builds one line of the form "UTC time | day=N | admin=name (uid) | action | result",
        /// with every part cleaned by `CleanAuditPart`. The day is 0 when `EnvMan` is absent. The
        /// in-memory list drops its oldest entries beyond `AuditMaxEntries`.
        /// </summary>
        private void AppendAdminAudit(string adminName, long uid, string action, string result)
        {
            // Prepares the file path the first time it is needed, in case this runs before server
            // admin state exists.
            if (_auditFilePath == null) EnsureServerAdminState();
            var safeAdmin = CleanAuditPart(adminName, 40);
            var safeAction = CleanAuditPart(action, 220);
            var safeResult = CleanAuditPart(result, 90);
            var day = EnvMan.instance == null ? 0 : EnvMan.instance.GetDay();
            var entry = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)
                + " | day=" + day
                + " | admin=" + safeAdmin
                + " (" + uid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
                + " | " + safeAction
                + " | " + safeResult;
            _serverAuditEntries.Add(entry);
            while (_serverAuditEntries.Count > AuditMaxEntries) _serverAuditEntries.RemoveAt(0);
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                var auditFile = new FileInfo(_auditFilePath);
                // Rotation: once the file passes `AuditMaxBytes`, it is copied over the single
                // ".1" backup and truncated. The disk therefore holds at most the current file
                // plus one older one.
                if (auditFile.Exists && auditFile.Length > AuditMaxBytes)
                {
                    File.Copy(_auditFilePath, _auditFilePath + ".1", true);
                    File.WriteAllText(_auditFilePath, string.Empty);
                }
                File.AppendAllText(_auditFilePath, entry + Environment.NewLine);
            }
            catch (Exception exception)
            {
                // A write failure is only logged. The entry stays in memory and the admin action
                // is not undone.
                Logger.LogWarning("Could not write Nexus admin audit log: " + exception.Message);
            }
        }
        /// <summary>
        /// Whitespace-only or null input becomes "unknown". CR and LF become spaces, so each entry
        /// stays on one file line, and '|' becomes '/', so the field separator stays unambiguous.
        /// Trimming happens before truncation, so "Bob|x\n" becomes "Bob/x".
        /// </summary>
        private static string CleanAuditPart(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            var clean = value.Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/').Trim();
            return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
        }
        private void AuditPeerChanges(ZNetPeer peer, int before, int after, float oldDamage, float damage, float oldXp, float xp)
        {
            // Each of the ten mode bits is compared, and every flipped bit
            // produces its own audit entry.
            for (var bit = 0; bit < 10; bit++)
            {
                // Bit n of the mode mask maps to the name returned by `AdminModeName(n)`. Going
                // from before=1 to after=2 writes "infinite health disabled" and then "infinite
                // stamina enabled".
                var mask = 1 << bit;
                if ((before & mask) != (after & mask)) AppendAdminAudit(peer.m_playerName, peer.m_uid, AdminModeName(bit) + ((after & mask) != 0 ? " enabled" : " disabled"), "OK");
            }
            // A tolerance of 0.001 skips float noise. The new value is written with up to two
            // decimals, so 2.5 appears as "×2.5".
            if (Math.Abs(oldDamage - damage) > 0.001f) AppendAdminAudit(peer.m_playerName, peer.m_uid, "damage multiplier ×" + damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), "OK");
            if (Math.Abs(oldXp - xp) > 0.001f) AppendAdminAudit(peer.m_playerName, peer.m_uid, "skill XP multiplier ×" + xp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), "OK");
        }
        /// <summary>
        /// Bit positions outside 0–9 fall back to the generic "admin mode".
        /// </summary>
        private static string AdminModeName(int bit)
        {
            switch (bit)
            {
                case 0: return "infinite health";
                case 1: return "infinite stamina";
                case 2: return "infinite eitr";
                case 3: return "infinite adrenaline";
                case 4: return "super damage";
                case 5: return "flight";
                case 6: return "free building";
                case 7: return "creature stealth";
                case 8: return "admin hotkeys";
                case 9: return "infinite guardian power";
                default: return "admin mode";
            }
        }
        /// <summary>
        /// Acts only on the local player and reports the outcome through `_status` in the current
        /// HUD language. A missing player, or a position the world check refuses, fails before any
        /// teleport is tried.
        /// </summary>
        private bool TeleportLocalPlayer(Vector3 position)
        {
            var player = Player.m_localPlayer;
            if (player == null || !AdminRules.WorldPosition(position.x, position.y, position.z, 10500f)) { _status = T("Teleport target is unavailable.", "Точка телепорта недоступна."); return false; }
            // Sets the player's `m_teleportCooldown` member to 2 by name before `TeleportTo` is
            // called.
            TrySetFloatMember(player, "m_teleportCooldown", 2f);
            var started = player.TeleportTo(position, player.transform.rotation, true);
            _status = started
                ? T("Teleport started. Use Return to go back.", "Телепорт запущен. Кнопка «Вернуться» перенесёт обратно.")
                : T("Teleport could not start; try again shortly.", "Не удалось начать телепорт; повторите через секунду.");
            return started;
        }
        /// <summary>
        /// Binds every setting before reading any value, loads favourites from their encoded
        /// strings, and then resolves game types by name. `_activeInstance` and the Harmony
        /// instance are set before any patch is installed.
        /// </summary>
        private void Awake()
        {
            _toggleKey = Config.Bind(
                "Hotkeys",
                "ToggleHUD",
                KeyCode.F6,
                "Open or close the ValheimSpawner HUD.");
            _spawnFrontKey = Config.Bind(
                "Hotkeys",
                "SpawnInFront",
                KeyCode.F7,
                "Spawn the selected creature in front of the player.");
            _spawnAimKey = Config.Bind(
                "Hotkeys",
                "SpawnAtCrosshair",
                KeyCode.F8,
                "Spawn the selected creature at the crosshair target.");
            _defaultCount = Config.Bind(
                "Spawner",
                "DefaultCreatureCount",
                1,
                "Initial creature count (1-50; default 1).");
            _defaultLevel = Config.Bind(
                "Spawner",
                "DefaultCreatureLevel",
                1,
                "Creature level: 1 = no stars, 2 = one star, 3 = two stars.");
            _languageSetting = Config.Bind(
                "General",
                "DisplayLanguage",
                "Russian",
                "HUD language: Russian (default) or English; the selection is saved.");

            _killRadius = Config.Bind(
                "Safety",
                "KillNearbyRadius",
                30f,
                "Kill nearby radius in metres; clamped to 5-100. Players are never targeted; tamed creatures and bosses are excluded by default.");
            _spawnMarkerConfig = Config.Bind(
                "Preview",
                "WorldMarkersEnabled",
                false,
                "Show local-only 3D creature spawn markers while the HUD's Creatures tab is open.");
            _spawnMarkerCrosshairConfig = Config.Bind(
                "Preview",
                "MarkersAtCrosshair",
                false,
                "Preview 3D spawn markers at the crosshair rather than in front of the player.");
            _favoriteItemsConfig = Config.Bind("Catalogue", "FavoriteItems", string.Empty, "Saved item prefab IDs (encoded, managed by the HUD).");
            _favoriteCreaturesConfig = Config.Bind("Catalogue", "FavoriteCreatures", string.Empty, "Saved creature prefab IDs (encoded, managed by the HUD).");
            _hudPositionXConfig = Config.Bind("Interface", "HudOffsetX", 0f, "Saved horizontal offset for the movable Nexus workspace.");
            _hudPositionYConfig = Config.Bind("Interface", "HudOffsetY", 0f, "Saved vertical offset for the movable Nexus workspace.");
            _favoriteItems = FavoriteIds.FromEncodedString(_favoriteItemsConfig.Value);
            _favoriteCreatures = FavoriteIds.FromEncodedString(_favoriteCreaturesConfig.Value);
            InitializeNexusAdvanced();
            // The comparison ignores case. Any value other than "Russian" selects English.
            _isRussian = string.Equals(_languageSetting.Value, "Russian", StringComparison.OrdinalIgnoreCase);
            // Stored defaults are clamped, so an out-of-range config value such as 80 creatures or
            // level 5 becomes 50 or 3.
            _count = Mathf.Clamp(_defaultCount.Value, 1, 50);
            _level = Mathf.Clamp(_defaultLevel.Value, 1, 3);
            _itemCount = 1;
            _itemCountInput = "1";
            _itemQuality = 1;

            _characterType = FindType("Character");
            _zNetSceneType = FindType("ZNetScene");
            _objectDbType = FindType("ObjectDB");
            _itemDropType = FindType("ItemDrop");
            _zNetType = FindType("ZNet");
            _playerType = FindType("Player");
            _zNetViewType = FindType("ZNetView");
            _activeInstance = this;
            _harmony = new Harmony(PluginGuid);
            // Each installer uses the Harmony instance created just above, and they run in this
            // fixed order.
            InstallInputGuards();
            InstallInventoryTrashPatch();
            InstallNetworkPatches();
            InstallWorldAdminPatches();
            InstallAdminPatches();
            InstallAdvancedAdminPatches();
            InstallCustomItemTooltipPatch();

            Logger.LogInfo(
                "ValheimSpawner loaded. Press " + _toggleKey.Value + " to open HUD."
            );
            Logger.LogInfo("Creature and item prefabs are discovered from the active game database at runtime.");
        }
    }
}
