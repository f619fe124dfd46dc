/*
 * Keeps per-world, per-character administrator choices and applies them to the local player.
 * TickAdminPreferences binds config entries under a scope built from the world UID and player ID,
 * loads the saved mode bits and numbers with clamping, and then reapplies flight, creative
 * placement, ghost mode, carry weight and guardian cooldown every quarter second. Before the first
 * apply it captures the player's own values, and SuspendAdminEffects writes those back when access
 * ends, the player dies or the scope changes. SaveAdminPreferences writes the toggles back and, on
 * the server, records each changed mode in the audit log. The skill, heal and carry-weight actions
 * each pass AuthorizeLocal a closure that repeats the same call, and they stop when it returns
 * false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Patch)]
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.selnovan.valheimspawner";
        public const string PluginName = "Nexus Admin Tools";
        public const string PluginVersion = "1.8.7";
        internal const int ExtendedNonWeaponQualityCap = 10;
        private const int MaxUnstackableItemsPerAction = 100;
        private const int MaxStackBatchesPerAction = 200;

        private ConfigEntry<KeyCode> _toggleKey;
        private ConfigEntry<KeyCode> _spawnFrontKey;
        private ConfigEntry<KeyCode> _spawnAimKey;
        private ConfigEntry<int> _defaultCount;
        private ConfigEntry<int> _defaultLevel;
        private ConfigEntry<string> _languageSetting;
        private ConfigEntry<float> _killRadius;
        private ConfigEntry<bool> _spawnMarkerConfig;
        private ConfigEntry<bool> _spawnMarkerCrosshairConfig;
        private ConfigEntry<string> _favoriteItemsConfig;
        private ConfigEntry<string> _favoriteCreaturesConfig;
        private ConfigEntry<float> _hudPositionXConfig;
        private ConfigEntry<float> _hudPositionYConfig;
        private bool _itemFavoritesOnly;
        private bool _creatureFavoritesOnly;
        private bool _searchAllItems;
        private Harmony _harmony;
        private static ValheimSpawnerPlugin _activeInstance;
        private float _suppressInputUntil;
        private Vector2 _listScroll;
        private Vector2 _itemListScroll;
        private int _mainTab;
        private bool _spawnTamed;
        private bool _infiniteHealth;
        private bool _infiniteStamina;
        private bool _infiniteEitr;
        private bool _infiniteGuardianPower;
        private bool _adminFly;
        private bool _adminCreative;
        private bool _adminGhost;
        private bool _adminHotkeys;
        private bool _infiniteAdrenaline;
        private bool _superDamage;
        private float _nextAdrenalineRefresh;
        private bool _showCreatureSafety;
        private bool _showItemTechnicalDetails;
        private bool _outgoingDamageHookAvailable;
        private bool _adrenalineHookAvailable;
        private float _nextAdminRefresh;
        private float _adminToastUntil;
        private bool _isRussian;
        private bool _itemCatalogReady;
        private object _objectDbInstance;
        private object _lastObjectDb;
        private bool _isOpen;
        private bool _inventoryVisibleLastFrame;
        private bool _searchHasFocus;
        private bool _nameHasFocus;
        private bool _killIncludeTamed;
        private bool _killIncludeBosses;
        private bool _cursorStateStored;
        private bool _oldCursorVisible;
        private CursorLockMode _oldCursorLockState;
        private bool _catalogReady;
        private float _nextRefresh;
        private int _categoryFilter;
        private int _biomeFilter;
        private CreatureEntry _selected;
        private ItemEntry _selectedItem;
        private Type _objectDbType;
        private Type _itemDropType;
        private Type _characterType;
        private Type _zNetSceneType;
        private Type _zNetType;
        private Type _playerType;
        private Type _zNetViewType;
        private Component _playerComponent;
        private object _zNetSceneInstance;
        private object _lastCatalogScene;
        private object _zNetInstance;
        private int _timeMinute;
        private float _nextEffectsApply;
        private bool _carryWeightEnabled;
        /// <summary>
        /// The Player object and scope string that the current config bindings were made for.
        /// TickAdminPreferences rebinds every entry when either of them changes.
        /// </summary>
        private Player _preferencesPlayer;
        /// <summary>
        /// The player whose prior state is held in _priorFly, _priorCreative, _priorGhost and
        /// _priorCarryWeight. SuspendAdminEffects restores those values onto this object, even if
        /// the local player has changed since.
        /// </summary>
        private Player _effectsPlayer;
        private string _preferencesScope;
        /// <summary>
        /// Bit field in the DesiredModeBits layout. It is null until the first bind and again after
        /// ResetAdminContext, and SaveAdminPreferences relies on that to skip saving.
        /// </summary>
        private ConfigEntry<int> _savedModes;
        private ConfigEntry<float> _savedDamage;
        private ConfigEntry<float> _savedXp;
        private ConfigEntry<float> _savedCarryWeight;
        private ConfigEntry<bool> _savedCarryWeightEnabled;
        private ConfigEntry<string> _savedSkill;
        private ConfigEntry<int> _savedSkillLevel;
        private ConfigEntry<int> _savedHour;
        private ConfigEntry<int> _savedMinute;
        private bool _effectsActive;
        /// <summary>
        /// The player's own flag values from before any admin override. They are OR'd with the
        /// admin toggles, so switching a toggle off never clears a state the player already had.
        /// </summary>
        private bool _priorFly;
        private bool _priorCreative;
        private bool _priorGhost;
        private ConfigEntry<int> _savedTimedBanHours;
        private ConfigEntry<bool> _savedCleanupTamed;
        private ConfigEntry<bool> _savedCleanupBosses;
        private ConfigEntry<int> _savedAdminSection;
        internal const string CustomItemNameKey = "com.selnovan.valheimnexus.itemname.v1";
        internal const string CustomItemDescriptionKey = "com.selnovan.valheimnexus.itemdescription.v1";
        private ConfigEntry<string> _advancedDataConfig;
        private string _advancedDataPath;
        private bool _advancedSaveBlocked;
        private bool _advancedSaveError;
        private int _activeKitIndex;
        private int _doctorItemIndex;
        private Vector2 _advancedScroll;
        private bool _showSpawnPreview;
        private const string CleanupOwnerRpc = "SN_Nexus_CleanupOwner185";
        private const int MaxSpawnMarkerCount = 12;
        private GameObject _spawnMarkerRoot;
        private Material _spawnMarkerMaterial;
        private float _nextMarkerRefresh;
        private Vector2 _adminScroll;
        private GUIStyle _hudSectionHeader;
        private NexusKit _workshopKit;
        private bool _showKitRename;
        private int _historyKindFilter;
        private static AudioClip _nativeClickClip;
        private GameObject _nativeHud;
        private GameObject _nativeBody;
        private Canvas _nativeCanvas;
        private Text _nativeStatus;
        private Text _nativeClock;
        private RectTransform _nativeRect;
        private ScrollRect _nativeList;
        private bool _legacyToolsOpen;
        private bool _nativeInputBlocked;
        private int _nativeMode;
        private int _adminSection;
        private int _catalogPage;
        private int _catalogTotal;
        private int _catalogSelectionKind;
        private bool _globalFavoritesOnly;
        private float _nextHudRefresh;
        private string _nativeListKey;
        private int _skillPage;
        private int _locationPage;
        private int _locationTotal;
        private int _locationSelection;
        private bool _playerReturnAvailable;
        private int _auditPage;
        private int _auditTotal;
        private int _auditSelection;
        private bool _returnAvailable;
        private const float HudWidth = 1100f;
        private const float HudHeight = 860f;
        /// <summary>
        /// 1100 − 1052 leaves 48 units of horizontal space between the HUD frame and its body.
        /// </summary>
        private const float BodyWidth = 1052f;
        private int _historyPage;
        private int _reportPage;
        private const string RequestRpc = "SN_Nexus_Request185";
        private const string ReplyRpc = "SN_Nexus_Reply185";
        private const string TargetCommandRpc = "SN_Nexus_Target185";
        /// <summary>
        /// One-byte command codes carried by the target command RPC. Sender and receiver must agree
        /// on each value.
        /// </summary>
        private const byte TargetCommandTeleport = 1;
        private const byte TargetCommandFreeze = 2;
        private const byte TargetCommandUnfreeze = 3;
        private ZNet _networkSession;
        private ZRpc _serverConnection;
        private float _nextNetworkPoll;
        private float _accessUntil;
        private float _ghostSnapshotUntil;
        private int _nextRequestId;
        private bool _executingApprovedLocal;

        private const int AdminPlayerPageSize = 6;
        /// <summary>
        /// 8760 hours is 365 × 24, so a timed ban can last at most one year; TickAdminPreferences
        /// clamps the saved value to 1..8760.
        /// </summary>
        private const int MaxTimedBanHours = 8760;
        private ConfigEntry<string> _savedTimedBanEntries;
        private string _moderationScope;
        private float _nextTimedBanCheck;
        private int _onlinePlayerPage;
        private int _bannedPlayerPage;
        private int _onlinePlayerTotal;
        private int _bannedPlayerTotal;
        private long _selectedAdminPlayerUid;
        private bool _targetLocalFrozen;
        private bool _selectedAdminPlayerFrozen;
        private GameObject _playerReturnPrompt;
        private const string TrashSaveHeader = "NEXUS-ADMIN-TRASH-1";
        /// <summary>
        /// 512 × 1024 = 524,288 bytes is the size limit for trash save data.
        /// </summary>
        private const int MaxTrashSaveBytes = 512 * 1024;
        private ItemDrop.ItemData _trashedItem;
        private Vector2i _trashOriginalPosition;
        private string _trashScope;
        private string _trashLoadedScope;
        private Button _trashDropTarget;
        private Button _trashRestoreButton;
        private Image _trashItemIcon;
        private Text _trashItemLabel;

        private const int LocationPageSize = 9;
        private const int AuditPageSize = 8;
        private const int AuditMaxEntries = 1000;
        /// <summary>
        /// 1024 × 1024 = 1,048,576 bytes, one mebibyte.
        /// </summary>
        private const long AuditMaxBytes = 1024L * 1024L;
        private const int MaxSavedTeleportPoints = 100;
        private const int MaxLocationNameLength = 48;
        private ConfigEntry<bool> _savedRaidSuppression;
        private ConfigEntry<string> _savedForcedWeather;
        private ConfigEntry<string> _savedTeleportLocations;
        private string _serverStateScope;
        private string _auditFilePath;
        private string _lastAppliedWeather;
        private bool _serverRaidsDisabled;
        private bool _auditLoaded;

        /// <summary>
        /// True only when a local player and network session exist, and the bindings belong to this
        /// same Player object and to the current world/character scope.
        /// </summary>
        private bool AdminContextMatches => Player.m_localPlayer != null &&
            ZNet.instance != null && ReferenceEquals(Player.m_localPlayer, _preferencesPlayer) &&
            _preferencesScope == AdminScope();

        /// <summary>
        /// Builds a section name such as "Admin.00000000000000FF.0000000000000010" from a world UID
        /// of 255 and a player ID of 16, padding each to 16 hex digits. Both ZNet.instance and
        /// Player.m_localPlayer are dereferenced without a check, so callers must make sure both
        /// exist.
        /// </summary>
        private string AdminScope() =>
            "Admin." + ZNet.instance.GetWorldUID().ToString("X16") + "." + Player.m_localPlayer.GetPlayerID().ToString("X16");

        /// <summary>
        /// Drops the bindings so the next tick rebinds from config, and returns the toggles and
        /// multipliers to their defaults of 5 and 1. The audited-modes baseline of -1 makes
        /// AuditLocalModeChanges record only a new baseline on its next call.
        /// </summary>
        private void ResetAdminContext()
        {
            _preferencesPlayer = null;
            _preferencesScope = null;
            _savedModes = null;
            _infiniteHealth = _infiniteStamina = _infiniteEitr = _infiniteAdrenaline =
                _superDamage = false;
            _adminFly = _adminCreative = _adminGhost = _adminHotkeys = false;
            _infiniteGuardianPower = false;
            _superDamageMultiplier = 5f;
            _skillXpMultiplier = 1f;
            _lastLocalAuditedModes = -1;
        }

        /// <summary>
        /// Packs the ten toggles into bits 0–9, for example infinite health plus ghost gives 1 |
        /// 128 = 129. The same order is decoded in TickAdminPreferences and named through
        /// AdminModeName(i) in AuditLocalModeChanges, so all three must stay aligned.
        /// </summary>
        private int DesiredModeBits
        {
            get
            {
                return (_infiniteHealth ? 1 : 0) | (_infiniteStamina ? 2 : 0) |
                    (_infiniteEitr ? 4 : 0) | (_infiniteAdrenaline ? 8 : 0) |
                    (_superDamage ? 16 : 0) | (_adminFly ? 32 : 0) |
                    (_adminCreative ? 64 : 0) | (_adminGhost ? 128 : 0) |
                    (_adminHotkeys ? 256 : 0) | (_infiniteGuardianPower ? 512 : 0);
            }
        }

        /// <summary>
        /// Runs in three phases. It first suspends effects when access, the player or life is
        /// missing. It then rebinds and reloads settings when the scope or player changes. Last, it
        /// captures the prior state once per player and reapplies the overrides on a 0.25 s timer.
        /// </summary>
        private void TickAdminPreferences()
        {
            Player player = Player.m_localPlayer;
            // Returning after a suspend means no override stays on a dead player or on a session
            // without access; the prior values are written back first.
            if (!HasAdminAccess || player == null || player.IsDead())
            {
                SuspendAdminEffects();
                return;
            }

            string scope = AdminScope();
            // A change of world, character or Player object restores the old player's state before
            // new prior values are captured, so one player's state never leaks onto another.
            if (scope != _preferencesScope || !ReferenceEquals(player, _preferencesPlayer))
            {
                SuspendAdminEffects();
                _preferencesPlayer = player;
                _preferencesScope = scope;
                // Each world/character pair gets its own config section. Config.Bind returns the
                // entry already stored in the file when one exists, so the defaults apply only the
                // first time.
                _savedModes = Config.Bind(scope, "Modes", 0,
                    "Remembered admin choices for this world and character. Permissions are rechecked on every connection.");
                _savedDamage = Config.Bind(scope, "DamageMultiplier", 5f);
                _savedXp = Config.Bind(scope, "SkillXpMultiplier", 1f);
                _savedCarryWeight = Config.Bind(scope, "CarryWeight", 300f,
                    "Personal base carry weight configured by Nexus.");
                _savedCarryWeightEnabled = Config.Bind(scope, "CarryWeightEnabled", false,
                    "Apply the personal carry weight override while administrator access is available.");
                _savedSkill = Config.Bind(scope, "SelectedSkill", "Swords");
                _savedSkillLevel = Config.Bind(scope, "SkillTarget", 100);
                _savedHour = Config.Bind(scope, "TimeHour", 12);
                _savedMinute = Config.Bind(scope, "TimeMinute", 0);
                _savedCleanupTamed = Config.Bind(scope, "CleanupTamed", false);
                _savedCleanupBosses = Config.Bind(scope, "CleanupBosses", false);
                _savedTimedBanHours = Config.Bind(scope, "TimedBanHours", 24);
                _savedAdminSection = Config.Bind(scope, "Section", 0);
                _killIncludeTamed = _savedCleanupTamed.Value;
                _killIncludeBosses = _savedCleanupBosses.Value;
                // The stored section index is clamped to 0..6, so an edited config value cannot
                // select a section outside that range.
                _adminSection = Mathf.Clamp(_savedAdminSection.Value, 0, 6);

                // Masking with AdminRules.AllModeBits drops any unknown bits a hand-edited config
                // might contain.
                int bits = _savedModes.Value & AdminRules.AllModeBits;
                _infiniteHealth = (bits & 1) != 0;
                _infiniteStamina = (bits & 2) != 0;
                _infiniteEitr = (bits & 4) != 0;
                _infiniteAdrenaline = (bits & 8) != 0;
                _superDamage = (bits & 16) != 0;
                _adminFly = (bits & 32) != 0;
                _adminCreative = (bits & 64) != 0;
                _adminGhost = (bits & 128) != 0;
                _adminHotkeys = (bits & 256) != 0;
                _infiniteGuardianPower = (bits & 512) != 0;
                // NaN or infinite values fall back to the defaults. Finite values are clamped, so
                // a saved damage of 40 becomes 25 and a saved carry weight of 0 becomes 1.
                _superDamageMultiplier = AdminRules.Finite(_savedDamage.Value)
                    ? Mathf.Clamp(_savedDamage.Value, 1f, 25f) : 5f;
                _skillXpMultiplier = AdminRules.Finite(_savedXp.Value)
                    ? Mathf.Clamp(_savedXp.Value, 1f, 1000f) : 1f;
                _carryWeightTarget = AdminRules.Finite(_savedCarryWeight.Value)
                    ? Mathf.Clamp(_savedCarryWeight.Value, 1f, 10000f) : 300f;
                // Invariant culture keeps "." as the decimal separator whatever the system locale;
                // "0.##" prints 300 as "300" and 12.5 as "12.5".
                _carryWeightInput = _carryWeightTarget.ToString("0.##", CultureInfo.InvariantCulture);
                _carryWeightEnabled = _savedCarryWeightEnabled.Value;
                _skillXpInput = _skillXpMultiplier.ToString(CultureInfo.InvariantCulture);
                _skillTarget = Mathf.Clamp(_savedSkillLevel.Value, 0, 100);
                _timeHour = Mathf.Clamp(_savedHour.Value, 0, 23);
                _timeMinute = Mathf.Clamp(_savedMinute.Value, 0, 59);
                _timedBanHours = Mathf.Clamp(_savedTimedBanHours.Value, 1, MaxTimedBanHours);
                // A saved skill is used only if it parses and the current character has it;
                // otherwise the existing _skillChoice stays.
                if (Enum.TryParse(_savedSkill.Value, out Skills.SkillType choice) && SkillChoices().Contains(choice))
                    _skillChoice = choice;

                // Taking the loaded values as the audit baseline stops the reload itself from
                // being logged as mode changes.
                _lastLocalAuditedModes = DesiredModeBits;
                _lastLocalAuditedDamage = _superDamageMultiplier;
                _lastLocalAuditedXp = _skillXpMultiplier;
                _hudDirty = true;
            }

            // Prior values are read once per player activation. A member that is missing or of the
            // wrong type reads as false, and a missing or non-finite carry weight falls back to
            // 300.
            if (!_effectsActive || !ReferenceEquals(_effectsPlayer, player))
            {
                _effectsPlayer = player;
                _priorFly = ReadMember(player, "m_debugFly") is bool priorFly && priorFly;
                _priorCreative = ReadMember(player, "m_noPlacementCost") is bool priorCreative && priorCreative;
                _priorGhost = ReadMember(player, "m_ghostMode") is bool priorGhost && priorGhost;
                _priorCarryWeight = ReadMember(player, "m_maxCarryWeight") is float priorCarry &&
                    AdminRules.Finite(priorCarry) ? priorCarry : 300f;
                _effectsActive = true;
                // Zeroing the timer makes the apply block below run on this same tick instead of
                // up to 0.25 s later.
                _nextEffectsApply = 0f;
            }

            // Unscaled time keeps the reapply cadence independent of Time.timeScale. Each pass
            // writes every override again, which also covers game code that changes these members
            // in between.
            if (Time.unscaledTime >= _nextEffectsApply)
            {
                _nextEffectsApply = Time.unscaledTime + 0.25f;
                ApplyFlightState(player, _adminFly || _priorFly);
                TrySetBoolMember(player, "m_noPlacementCost", _adminCreative || _priorCreative);
                player.SetGhostMode(_adminGhost || _priorGhost);
                // When the personal override is off, the captured prior weight is written back, so
                // switching it off takes effect on the next pass.
                TrySetFloatMember(player, "m_maxCarryWeight", _carryWeightEnabled
                    ? _carryWeightTarget : _priorCarryWeight);
                // The cooldown is zeroed on every pass while the toggle is on. SuspendAdminEffects
                // does not write this member back.
                if (_infiniteGuardianPower)
                    TrySetFloatMember(player, "m_guardianPowerCooldown", 0f);
            }
        }

        /// <summary>
        /// Writes the four captured values back only when effects are active, then marks them
        /// inactive. The next tick therefore captures fresh prior values, and calling this again
        /// does nothing.
        /// </summary>
        private void SuspendAdminEffects()
        {
            if (_effectsActive && _effectsPlayer != null)
            {
                ApplyFlightState(_effectsPlayer, _priorFly);
                TrySetBoolMember(_effectsPlayer, "m_noPlacementCost", _priorCreative);
                _effectsPlayer.SetGhostMode(_priorGhost);
                TrySetFloatMember(_effectsPlayer, "m_maxCarryWeight", _priorCarryWeight);
            }
            _effectsActive = false;
            _effectsPlayer = null;
        }

        /// <summary>
        /// Saves only while access is held, bindings exist, and they belong to the current Player
        /// object. Otherwise one character's settings could be written under another's section.
        /// </summary>
        private void SaveAdminPreferences()
        {
            if (!HasAdminAccess || _savedModes == null || !ReferenceEquals(Player.m_localPlayer, _preferencesPlayer))
                return;
            _savedModes.Value = DesiredModeBits;
            _savedDamage.Value = _superDamageMultiplier;
            _savedXp.Value = _skillXpMultiplier;
            _savedCarryWeight.Value = _carryWeightTarget;
            _savedCarryWeightEnabled.Value = _carryWeightEnabled;
            _savedSkill.Value = _skillChoice.ToString();
            _savedSkillLevel.Value = _skillTarget;
            _savedHour.Value = _timeHour;
            _savedMinute.Value = _timeMinute;
            _savedCleanupTamed.Value = _killIncludeTamed;
            _savedCleanupBosses.Value = _killIncludeBosses;
            _savedTimedBanHours.Value = _timedBanHours;
            _savedAdminSection.Value = _adminSection;

            // Mode changes are audited only when this instance is the server.
            if (ZNet.instance.IsServer())
                AuditLocalModeChanges();
            // Resetting the timer makes the next TickAdminPreferences apply the saved choices at
            // once.
            _nextEffectsApply = 0f;
            TrySavePreferences();
        }

        /// <summary>
        /// XOR marks the bits that differ from the last audited set. For example, last 1 and
        /// desired 129 give 128, which is bit 7 and is logged as enabled. The loop covers exactly
        /// the ten bits of DesiredModeBits. A baseline of -1 skips logging and only records the new
        /// baseline.
        /// </summary>
        private void AuditLocalModeChanges()
        {
            int desired = DesiredModeBits;
            if (_lastLocalAuditedModes >= 0)
            {
                for (int i = 0; i < 10; i++)
                {
                    int mask = 1 << i;
                    if (((desired ^ _lastLocalAuditedModes) & mask) != 0)
                        AppendAdminAudit(Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.GetPlayerID(),
                            AdminModeName(i) + ((desired & mask) != 0 ? " enabled" : " disabled"), "OK");
                }
                // The 0.001 tolerance stops float noise from producing audit entries when the
                // multiplier has not really changed.
                if (Math.Abs(_superDamageMultiplier - _lastLocalAuditedDamage) > 0.001f)
                    AppendAdminAudit(Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.GetPlayerID(),
                        "damage multiplier ×" + _superDamageMultiplier.ToString("0.##", CultureInfo.InvariantCulture), "OK");
                if (Math.Abs(_skillXpMultiplier - _lastLocalAuditedXp) > 0.001f)
                    AppendAdminAudit(Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.GetPlayerID(),
                        "skill XP multiplier ×" + _skillXpMultiplier.ToString("0.##", CultureInfo.InvariantCulture), "OK");
            }
            _lastLocalAuditedModes = desired;
            _lastLocalAuditedDamage = _superDamageMultiplier;
            _lastLocalAuditedXp = _skillXpMultiplier;
        }

        /// <summary>
        /// Only the owner of the player's network view changes flight, so an invalid or remote view
        /// is left alone. ToggleDebugFly flips the state, so the current mode is compared first to
        /// make repeated calls idempotent.
        /// </summary>
        private static void ApplyFlightState(Player player, bool enabled)
        {
            ZNetView view = player == null ? null : player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (player.InDebugFlyMode() != enabled) player.ToggleDebugFly();
        }

        private string WorldClock()
        {
            // A day length below one second returns a dash instead of dividing by zero in the
            // fraction below.
            if (ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec < 1L) return "—";
            double seconds = ZNet.instance.GetTimeSeconds();
            // The position within the current day, from 0 to under 1. For example, 2700 s into an
            // 1800 s day gives 900 / 1800 = 0.5.
            double fraction = seconds % EnvMan.instance.m_dayLengthSec / EnvMan.instance.m_dayLengthSec;
            // A solar fraction of 0.5 maps to minute 720 and shows "12:00". The Min keeps a
            // fraction of exactly 1.0 at 1439 (23:59) instead of 1440.
            int minute = Math.Min(1439, (int)(AdminRules.SolarFraction(fraction) * 1440));
            return T("Day ", "День ") + EnvMan.instance.GetDay() + "  ·  " + (minute / 60).ToString("00") +
                ":" + (minute % 60).ToString("00");
        }

        /// <summary>
        /// Lists the skills the local character has, once each, without None and All. Returns an
        /// empty array when there is no player or skill set.
        /// </summary>
        private Skills.SkillType[] SkillChoices() =>
            Player.m_localPlayer?.GetSkills()?.m_skills?.Select(s => s.m_skill).Distinct()
                .Where(s => s != Skills.SkillType.None && s != Skills.SkillType.All).ToArray()
            ?? Array.Empty<Skills.SkillType>();

        private string SkillName(Skills.SkillType skill)
        {
            // Swords becomes "$skill_swords". When localization is missing or returns the token
            // unchanged, the enum name is shown instead.
            string token = "$skill_" + skill.ToString().ToLowerInvariant();
            string localized = Localization.instance?.Localize(token);
            return string.IsNullOrEmpty(localized) || localized == token ? skill.ToString() : localized;
        }

        private void SetSkillLevels(bool all, Skills.SkillType choice, int target)
        {
            // The target is checked with AdminRules.Skill before authorization, so an invalid
            // level never reaches AuthorizeLocal.
            if (!AdminRules.Skill(target)) return;
            if (!AuthorizeLocal(() => SetSkillLevels(all, choice, target),
                (all ? "set all skills to " : "set " + choice + " to ") +
                target.ToString(CultureInfo.InvariantCulture))) return;

            var skills = Player.m_localPlayer?.GetSkills();
            if (skills == null) return;
            Skills.SkillType[] choices = SkillChoices();
            // A single skill must be one the character has; setting all skills iterates only those
            // from SkillChoices.
            if (!all && !choices.Contains(choice))
            {
                _status = T("Skill unavailable.", "Навык недоступен.");
                return;
            }

            // GetSkill is found and called through reflection with the skill type as its only
            // parameter. Its result is then changed through the reflective member setters.
            MethodInfo getSkill = AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) });
            int changed = 0;
            foreach (var skill in all ? choices : new[] { choice })
            {
                // Skills already within 0.01 of the target are skipped and left out of the changed
                // count.
                if (Mathf.Abs(skills.GetSkillLevel(skill) - target) < 0.01f) continue;
                object data = getSkill.Invoke(skills, new object[] { skill });
                if (TrySetFloatMember(data, "m_level", target))
                {
                    // The accumulator is zeroed only when the level write succeeded, and only
                    // those skills are counted.
                    TrySetFloatMember(data, "m_accumulator", 0f);
                    changed++;
                }
            }

            ShowAdminToast(T("Skill levels set: ", "Установлено навыков: ") + changed + " → " + target);
        }


        private void HealSelf()
        {
            if (!AuthorizeLocal(HealSelf, "restore player health")) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Healing by the full maximum fills health from any current value.
            player.Heal(player.GetMaxHealth(), true);
            _status = T("Health restored.", "Здоровье восстановлено.");
        }

        private void SetMaxCarryWeight(float weight)
        {
            // The range check runs before authorization, and its 1..10,000 bounds match the clamp
            // applied when preferences load.
            if (!AdminRules.Finite(weight) || weight < 1f || weight > 10000f)
            {
                _status = T("Carry weight must be between 1 and 10,000.",
                    "Вес должен быть от 1 до 10 000.");
                return;
            }
            if (!AuthorizeLocal(() => SetMaxCarryWeight(weight),
                "set personal carry weight to " +
                weight.ToString("0.##", CultureInfo.InvariantCulture))) return;

            _carryWeightTarget = weight;
            _carryWeightEnabled = true;
            _carryWeightInput = weight.ToString("0.##", CultureInfo.InvariantCulture);
            // Saving resets the apply timer, so the following TickAdminPreferences writes the new
            // weight to the player at once.
            SaveAdminPreferences();
            TickAdminPreferences();
            Player player = Player.m_localPlayer;
            // Reads the limit computed by the game, which can differ from the base value written
            // to m_maxCarryWeight. It falls back to the requested weight when there is no player.
            float effective = player == null ? weight : player.GetMaxCarryWeight();
            ShowAdminToast(T("Base carry weight set to ", "Базовый переносимый вес установлен: ") +
                weight.ToString("0.##", CultureInfo.InvariantCulture) +
                T(" kg. Effective limit: ", " кг. Текущий лимит: ") +
                effective.ToString("0.##", CultureInfo.InvariantCulture) + " kg.");
        }

        private void ResetMaxCarryWeight()
        {
            if (!AuthorizeLocal(ResetMaxCarryWeight,
                "restore vanilla personal carry weight")) return;
            // Only the enable flag is cleared, and _carryWeightTarget is kept. The following tick
            // writes the captured prior weight back to the player.
            _carryWeightEnabled = false;
            SaveAdminPreferences();
            TickAdminPreferences();
            ShowAdminToast(T("Vanilla carry weight restored.",
                "Обычный переносимый вес восстановлен."));
        }
    }
}
