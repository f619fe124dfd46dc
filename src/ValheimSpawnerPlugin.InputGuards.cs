/*
 * Harmony patches that hold game input back while the spawner window is open, and for a short time
 * after it closes. A postfix shows a custom creature name stored on the creature's network object.
 * OnDestroy handles teardown, and the rest declares the partial class's state and nested record
 * types. The static patches reach the plugin only through _activeInstance, reading its _isOpen and
 * _suppressInputUntil. Once OnDestroy clears that reference, every prefix lets the game's own
 * method run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        private int _timeHour = 12;
        /// <summary>
        /// Puts BlockBooleanInputPrefix on every method of the type with this name that returns
        /// bool: static or instance, public or not, any overload. A null type is ignored. If one
        /// overload fails to patch, a debug message is logged and the loop goes on with the rest.
        /// </summary>
        private void PatchBooleanInputMethod(Type type, string name)
        {
            if (type == null) return;
            MethodInfo prefix = typeof(ValheimSpawnerPlugin).GetMethod(nameof(BlockBooleanInputPrefix), BindingFlags.Static | BindingFlags.NonPublic);
            var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                // Only bool-returning methods qualify, because the prefix writes a bool __result
                // that stands in for the original's return value.
                if (method.Name != name || method.ReturnType != typeof(bool)) continue;
                try { _harmony.Patch(method, prefix: new HarmonyMethod(prefix)); }
                catch (Exception ex) { Logger.LogDebug("Could not block " + type.Name + "." + name + ": " + ex.Message); }
            }
        }
        /// <summary>
        /// Uses unscaled time so the grace period after closing is not stretched or frozen by game
        /// time scale. For example, with _suppressInputUntil at 10.5 and unscaledTime at 10.2,
        /// input stays blocked even though the window is closed.
        /// </summary>
        private static bool ShouldBlockGameInput()
        {
            return _activeInstance != null && (_activeInstance._isOpen || Time.unscaledTime < _activeInstance._suppressInputUntil);
        }
        /// <summary>
        /// Follows Harmony's prefix rule: returning true runs the original method, and returning
        /// false skips it so the caller receives __result. The checks run in order and the first
        /// match wins. The inventory-close shortcut is swallowed, a closed window past its grace
        /// period passes input through, and allowed HUD inventory input passes only while open.
        /// Everything else reads as false.
        /// </summary>
        private static bool BlockBooleanInputPrefix(ref bool __result, MethodBase __originalMethod, object[] __args)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null) return true;
            // While the window is open the inventory close shortcut is swallowed whenever the
            // native inventory shows; Escape closes the inventory instead.
            if (plugin._isOpen && plugin.NativeInventoryIsVisible() && IsInventoryCloseShortcut(__originalMethod, __args))
            {
                __result = false;
                return false;
            }
            // Reaching here with the window closed means the grace period is still running. The
            // HUD exception below applies only while open, so during the grace period every
            // patched input is blocked.
            if (!plugin._isOpen && Time.unscaledTime >= plugin._suppressInputUntil) return true;
            if (plugin._isOpen && plugin.ShouldAllowHudInventoryInput(__originalMethod, __args)) return true;
            // Reports false, as if the key or button were not pressed.
            __result = false;
            return false;
        }
        /// <summary>
        /// Skipping the original keeps the camera from grabbing the mouse while the window is open
        /// or during the grace period.
        /// </summary>
        private static bool BlockCameraMouseCapturePrefix()
        {
            return !ShouldBlockGameInput();
        }
        /// <summary>
        /// Returns a wheel delta of 0 while input is blocked. The exception is an open window with
        /// the native inventory visible, where real scrolling passes through. During the grace
        /// period after closing, the wheel is always zeroed.
        /// </summary>
        private static bool BlockMouseScrollWheelPrefix(ref float __result)
        {
            if (!ShouldBlockGameInput()) return true;
            if (_activeInstance != null && _activeInstance._isOpen && _activeInstance.NativeInventoryIsVisible()) return true;
            __result = 0f; return false;
        }
        /// <summary>
        /// Postfix on a name getter. It finds the component of type _zNetViewType on the creature
        /// and gets its ZDO through GetZDO by reflection. It then reads the "VCS_CustomName"
        /// string. The first non-blank value replaces __result; otherwise the game's name is kept,
        /// and any error is only logged at debug level.
        /// </summary>
        private static void OverrideCustomNamePostfix(object __instance, ref string __result)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            Component creature = __instance as Component;
            if (plugin == null || creature == null || plugin._zNetViewType == null) return;
            try
            {
                Component view = creature.GetComponent(plugin._zNetViewType);
                if (view == null) return;
                MethodInfo zdoGetter = view.GetType().GetMethod("GetZDO", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                object zdo = zdoGetter == null ? null : zdoGetter.Invoke(view, null);
                if (zdo == null) return;
                MethodInfo[] methods = zdo.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Every GetString overload is tried. A one-string form gets only the key, and a
                // two-string form gets the key plus an empty default. Other shapes leave value
                // null and are skipped.
                foreach (MethodInfo method in methods)
                {
                    if (method.Name != "GetString") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    object value = null;
                    try
                    {
                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string)) value = method.Invoke(zdo, new object[] { "VCS_CustomName" });
                        else if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string)) value = method.Invoke(zdo, new object[] { "VCS_CustomName", string.Empty });
                    }
                    catch { }
                    string custom = value as string;
                    if (!string.IsNullOrWhiteSpace(custom)) { __result = custom; return; }
                }
            }
            catch (Exception ex) { if (plugin != null) plugin.Logger.LogDebug("Could not read custom creature name: " + ex.Message); }
        }

        /// <summary>
        /// Tears down HUD, network state and spawn markers first, then saves config and removes
        /// every Harmony patch. After that it clears the static instance and restores the cursor.
        /// </summary>
        private void OnDestroy()
        {
            DisposeNativeHud();
            ResetNetwork();
            DestroyWorldSpawnMarkers();
            try
            {
                // A failed save is only logged as a warning so the rest of teardown still runs.
                if (Config != null) Config.Save();
            }
            catch (Exception ex) { Logger.LogWarning("BepInEx preferences save failed: " + ex.Message); }
            if (_harmony != null) { try { _harmony.UnpatchSelf(); } catch { } _harmony = null; }
            // Cleared only if it still points here, so a different live instance keeps working.
            if (_activeInstance == this) _activeInstance = null;
            if (_cursorStateStored)
            {
                // If another GUI still needs input, the cursor stays visible and unlocked instead
                // of returning to the state stored before the window opened.
                Cursor.visible = OtherGuiInputBlocked() || _oldCursorVisible;
                Cursor.lockState = OtherGuiInputBlocked() ? CursorLockMode.None : _oldCursorLockState;
                _cursorStateStored = false;
            }
        }
        private Skills.SkillType _skillChoice = Skills.SkillType.Swords;
        private int _skillTarget = 100;
        /// <summary>
        /// Numeric settings are paired with a string field for text entry, starting at the same
        /// value, such as 300f and "300".
        /// </summary>
        private float _carryWeightTarget = 300f, _priorCarryWeight = 300f;
        private string _carryWeightInput = "300";
        /// <summary>
        /// These start at -1 and NaN. NaN is unequal to every float, itself included, so an
        /// equality test against the starting damage or XP value is always false.
        /// </summary>
        private int _lastLocalAuditedModes = -1;
        private float _lastLocalAuditedDamage = float.NaN;
        private float _lastLocalAuditedXp = float.NaN;
        private NexusAdvancedData _advanced = new NexusAdvancedData();
        private string _itemCustomName = string.Empty;
        private string _itemCustomDescription = string.Empty;
        private string _newKitName = string.Empty;
        private string _doctorSearch = string.Empty;
        private string _doctorReport = string.Empty;
        private string _radarReport = string.Empty;
        private readonly List<GameObject> _spawnMarkerGroups = new List<GameObject>();
        /// <summary>
        /// Starts at -1, which is not a valid list index.
        /// </summary>
        private int _editingKitPart = -1;
        private string _kitRenameInput = string.Empty;
        private string _kitPartCountInput = "1", _kitPartQualityInput = "1";
        private string _kitPartNameInput = string.Empty, _kitPartDescriptionInput = string.Empty;
        private string _historyFilter = string.Empty;
        private readonly List<Action> _hudDynamic = new List<Action>();
        private bool _hudDirty = true;
        private bool _listDirty = true;
        private int _toolsSection = 1;
        private string _globalSearch = string.Empty;
        private float _catalogScrollPosition = 1f;
        /// <summary>
        /// Page trackers start at -1, a value no non-negative page number equals.
        /// </summary>
        private int _loadedLocationPage = -1;
        private string _newLocationName = string.Empty, _locationRenameInput = string.Empty;
        private int _loadedAuditPage = -1;
        private List<NexusWorldLocation> _adminLocations = new List<NexusWorldLocation>();
        private List<string> _adminAuditPage = new List<string>();
        private sealed class OutgoingHitState { internal HitData Hit; internal HitData.DamageTypes Original; }
        /// <summary>
        /// One per connection in _peerStates. Its AdminRequestGate is created with the state and,
        /// being readonly, is never swapped.
        /// </summary>
        private sealed class PeerState { internal int Modes; internal float Damage, Xp, LastSeen; internal readonly AdminRequestGate Gate = new AdminRequestGate(); }
        /// <summary>
        /// Values are implicit and follow declaration order from 0, so Poll is 0 and
        /// PlayerReturnDismiss is 23. Inserting a member shifts every later value.
        /// </summary>
        private enum AdminAction { Poll, Local, Time, Spawn, Cleanup, Weather, Raids, Locations, Teleport, Return, Audit, AddLocation, RenameLocation, DeleteLocation, PlayerRoster, TeleportToPlayer, TeleportPlayerHere, KickPlayer, BanPlayer, UnbanPlayer, FreezePlayer, ClearDroppedItems, PlayerReturn, PlayerReturnDismiss }
        private enum ItemCategory { Weapons, Armor, Food, Materials, Other }
        /// <summary>
        /// Stored in _pendingActions under an int key. Until is a time limit, and Callback receives
        /// the reply package.
        /// </summary>
        private sealed class PendingAction { internal ZRpc Rpc; internal float Until; internal AdminAction Kind; internal Action<ZPackage> Callback; }
        private sealed class AdminOnlinePlayer { internal long Uid; internal string Name; internal bool Frozen; }
        private sealed class AdminBanEntry { internal string Identifier; internal long ExpiresAt; }
        private sealed class SavedTeleportPoint { internal string Id, Name; internal Vector3 Position; }
        private sealed class NexusWorldLocation { internal string Key, Name, NameOverride, Prefab; internal Vector3 Position; internal bool IsCustom; }
        private readonly Dictionary<ZRpc, PeerState> _peerStates = new Dictionary<ZRpc, PeerState>();
        private readonly Dictionary<int, PendingAction> _pendingActions = new Dictionary<int, PendingAction>();
        private readonly HashSet<ZDOID> _networkGhosts = new HashSet<ZDOID>();
        private readonly HashSet<ZDOID> _networkFrozenCharacters = new HashSet<ZDOID>();
        private readonly HashSet<long> _serverFrozenPlayers = new HashSet<long>();
        /// <summary>
        /// Ordinal comparison makes ban identifiers, like location override keys below, exact and
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, long> _timedBans = new Dictionary<string, long>(StringComparer.Ordinal);
        private int _timedBanHours = 24;
        private int _loadedOnlinePlayerPage = -1, _loadedBannedPlayerPage = -1;
        private string _selectedAdminPlayerName = string.Empty;
        private string _selectedBannedIdentifier = string.Empty;
        private List<AdminOnlinePlayer> _adminOnlinePlayers = new List<AdminOnlinePlayer>();
        private List<AdminBanEntry> _adminBannedPlayers = new List<AdminBanEntry>();
        private readonly List<string> _serverAuditEntries = new List<string>();
        private readonly Dictionary<long, Vector3> _adminReturnPositions = new Dictionary<long, Vector3>();
        private string _serverForcedWeather = string.Empty;
        private readonly List<SavedTeleportPoint> _customTeleportPoints = new List<SavedTeleportPoint>();
        private readonly Dictionary<string, string> _locationNameOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        private sealed class InventoryAddResult
        {
            public int Added;
            public string Reason = string.Empty;
        }

        private FavoriteIds _favoriteItems = new FavoriteIds();
        private FavoriteIds _favoriteCreatures = new FavoriteIds();
        private sealed class ItemEntry
        {
            public readonly GameObject Prefab; public readonly string PrefabName, DisplayName, EnglishName, LocalizedName, ItemTypeLabel;
            public readonly ItemCategory Category; public readonly int MaxQuality, MaxStack; public readonly bool UsesDurability;
            // Item prefabs have stable icons; cache them rather than instantiating one per row per GUI pass.
            public readonly Texture2D IconTexture; public readonly Rect IconUv;
            /// <summary>
            /// Blank names fall back step by step: English to the humanized prefab name, localized
            /// to English. DisplayName is always the English name. MaxQuality is clamped to
            /// 1..ExtendedNonWeaponQualityCap and MaxStack to 1..9999, so a stack of 0 becomes 1
            /// and 50000 becomes 9999.
            /// </summary>
            public ItemEntry(GameObject prefab, string prefabName, string englishName, string localizedName, string itemTypeLabel, ItemCategory category, int maxQuality, int maxStack, bool usesDurability, Sprite icon)
            {
                Prefab = prefab; PrefabName = prefabName ?? string.Empty; EnglishName = string.IsNullOrWhiteSpace(englishName) ? HumanizePrefabName(PrefabName) : englishName; LocalizedName = string.IsNullOrWhiteSpace(localizedName) ? EnglishName : localizedName; DisplayName = EnglishName; ItemTypeLabel = itemTypeLabel ?? string.Empty; Category = category; MaxQuality = Mathf.Clamp(maxQuality, 1, ExtendedNonWeaponQualityCap); MaxStack = Mathf.Clamp(maxStack, 1, 9999); UsesDurability = usesDurability;
                if (icon != null)
                {
                    try
                    {
                        Texture2D tex = icon.texture;
                        if (tex != null && tex.width > 0 && tex.height > 0)
                        {
                            Rect r = icon.textureRect;
                            IconTexture = tex;
                            // Dividing the sprite's pixel rect by the texture size gives
                            // normalized UVs. A 64×64 sprite at (128, 0) in a 512×256 texture
                            // yields (0.25, 0, 0.125, 0.25).
                            IconUv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
        private sealed class CreatureEntry
        {
            public readonly GameObject Prefab; public readonly string PrefabName, EnglishName, RussianName, LocalizedName;
            public readonly CreatureCategory Category; public readonly string[] Biomes;
            public string CategoryLabel { get { return Category == CreatureCategory.Boss ? "Boss" : "Regular"; } }
            /// <summary>
            /// The constructor replaces a null array with {"Unknown"}, but an empty array is kept.
            /// This label covers both cases with "Unknown".
            /// </summary>
            public string BiomeLabel { get { return Biomes != null && Biomes.Length > 0 ? string.Join(", ", Biomes) : "Unknown"; } }
            public CreatureEntry(GameObject prefab, string prefabName, string englishName, string russianName, string localizedName, CreatureCategory category, string[] biomes)
            {
                // Blank English and Russian names fall back to the prefab name, while a null
                // localized name becomes empty.
                Prefab = prefab; PrefabName = prefabName ?? string.Empty; EnglishName = string.IsNullOrWhiteSpace(englishName) ? PrefabName : englishName; RussianName = string.IsNullOrWhiteSpace(russianName) ? PrefabName : russianName; LocalizedName = localizedName ?? string.Empty; Category = category; Biomes = biomes ?? new string[] { "Unknown" };
            }
        }
        private readonly List<CreatureEntry> _entries = new List<CreatureEntry>(), _filtered = new List<CreatureEntry>();
        private readonly List<ItemEntry> _itemEntries = new List<ItemEntry>(), _filteredItems = new List<ItemEntry>();
        private readonly string[] _biomeOptions = new string[] { "All Biomes", "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Ocean", "Rivers", "Mistlands", "Ashlands", "Deep North", "Mountain Caves", "Any Biome", "Unknown" };
        private static readonly Vector2 HudTopLeft = new Vector2(0f, 1f);
        private static readonly Color HudGold = new Color(1f, 0.78f, 0.36f);
        /// <summary>
        /// Keys are prefab names matched ignoring case, so "axestone" finds the same entry as
        /// "AxeStone".
        /// </summary>
        private static readonly Dictionary<string, string> RussianItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"AxeStone","Каменный топор"},{"AxeFlint","Кремнёвый топор"},{"AxeBronze","Бронзовый топор"},{"AxeIron","Железный топор"},{"AxeBlackMetal","Чернометаллический топор"},{"AxeJotunBane","Топор йотунов"},{"AxeBer","Бер"},
            {"AtgeirBronze","Бронзовая алебарда"},{"AtgeirIron","Железная алебарда"},{"AtgeirBlackmetal","Чернометаллическая алебарда"},{"AtgeirHimminAfl","Химмин-Афль"},
            {"Battleaxe","Боевой топор"},{"BattleaxeCrystal","Кристальный боевой топор"},{"BattleaxeBloodthirst","Жажда крови"},
            {"Bow","Лук"},{"BowFineWood","Лук из ценной древесины"},{"BowHuntsman","Лук охотника"},{"BowDraugrFang","Клык драугра"},{"BowSpineSnap","Хребтолом"},
            {"CrossbowArbalest","Арбалет"},{"KnifeFlint","Кремнёвый нож"},{"KnifeCopper","Медный нож"},{"KnifeSilver","Серебряный нож"},{"KnifeBlackMetal","Чернометаллический нож"},{"KnifeSkollAndHati","Сколль и Хати"},{"KnifeButcher","Нож мясника"},
            {"MaceBronze","Бронзовая булава"},{"MaceIron","Железная булава"},{"MaceSilver","Серебряная булава"},{"MaceNeedle","Игла"},{"MacePorcupine","Дикобраз"},{"MaceDemolisher","Разрушитель"},
            {"SledgeStagbreaker","Оленебой"},{"SledgeIron","Железная кувалда"},
            {"SpearFlint","Кремнёвое копьё"},{"SpearBronze","Бронзовое копьё"},{"SpearElderbark","Древеснокорое копьё"},{"SpearWolfFang","Копьё с волчьим клыком"},{"SpearCarapace","Карапасное копьё"},{"SpearChitin","Гарпун бездны"},
            {"SwordBronze","Бронзовый меч"},{"SwordIron","Железный меч"},{"SwordSilver","Серебряный меч"},{"SwordBlackmetal","Чернометаллический меч"},{"SwordMistwalker","Туманоход"},{"SwordNiedhogg","Нидхёгг"},{"SwordKrom","Кром"},{"SwordDyrnwyn","Дюрнвин"},
            {"StaffFireball","Посох огненного шара"},{"StaffIceShards","Посох ледяных осколков"},{"StaffShield","Посох защиты"},{"StaffSkeleton","Посох скелетов"},{"StaffGreenRoots","Посох зелёных корней"},{"StaffLightning","Посох молнии"},
            {"Torch","Факел"},{"ArrowWood","Деревянная стрела"},{"ArrowFire","Огненная стрела"},{"ArrowFlint","Кремнёвая стрела"},{"ArrowBronze","Бронзовая стрела"},{"ArrowIron","Железная стрела"},{"ArrowSilver","Серебряная стрела"},{"ArrowObsidian","Обсидиановая стрела"},{"ArrowNeedle","Игла"},{"ArrowCarapace","Карапасная стрела"},{"ArrowCharred","Обугленная стрела"},{"ArrowFrost","Морозная стрела"},{"ArrowPoison","Отравленная стрела"},
            {"BoltWood","Деревянный болт"},{"BoltBone","Костяной болт"},{"BoltIron","Железный болт"},{"BoltBlackmetal","Чернометаллический болт"},{"BoltCarapace","Карапасный болт"},{"BoltCharred","Обугленный болт"},
            {"ShieldWood","Деревянный щит"},{"ShieldWoodTower","Деревянный башенный щит"},{"ShieldBoneTower","Костяной башенный щит"},{"ShieldBronzeBuckler","Бронзовый круглый щит"},{"ShieldIronSquare","Железный щит"},{"ShieldBanded","Полосатый щит"},{"ShieldSerpentscale","Щит из чешуи змея"},{"ShieldBlackmetal","Чернометаллический щит"},{"ShieldBlackmetalTower","Чернометаллический башенный щит"},{"ShieldCarapace","Карапасный щит"},{"ShieldCarapaceBuckler","Карапасный круглый щит"},{"ShieldFlametal","Пламеннометаллический щит"}
        };
        /// <summary>
        /// The window starts at (30, 35), sized 980×820.
        /// </summary>
        private Rect _windowRect = new Rect(30f, 35f, 980f, 820f);
        private string _search = string.Empty, _customName = string.Empty, _status = "Enter a world to load the catalogue.";
        private int _count = 1, _level = 1, _itemCount = 1;
        private string _itemCountInput = "1";
        private int _itemQuality = 1;
        private float _superDamageMultiplier = 5.0f;
        private bool _showItemCustomFields = true;
        private float _skillXpMultiplier = 1f; private string _skillXpInput = "1";
        private string _adminToast = string.Empty;
        private string _itemSearch = string.Empty;
        private readonly Dictionary<ItemCategory, string> _itemTypeFilters = new Dictionary<ItemCategory, string>();
    }
}
