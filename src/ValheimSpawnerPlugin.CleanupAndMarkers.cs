/*
 * Applies server-issued creature cleanup on the client that owns each creature, and removes
 * dropped ground items on the server. It turns the compact result codes from those actions into
 * localized status text through T(english, russian). It also keeps a throttled set of local-only
 * 3D spawn preview markers and installs Harmony hooks for the admin adrenaline and outgoing-damage
 * features. Finally, it draws the kit workshop buttons that duplicate, rename, export, import and
 * verify kits. Creature cleanup is checked twice: once against ZDO data and again against the
 * loaded Character, so only current, owned, living targets are killed. The damage hook pairs a
 * prefix that scales a hit with a finalizer that writes the saved damage back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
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
        /// <summary>
        /// Decides from networked ZDO data alone whether an object is a living non-player creature
        /// that the cleanup rules accept. The prefab lookup supplies the Character flags (player,
        /// boss), which the ZDO does not hold. Health defaults to 1 when the ZDO stores none, so
        /// only a stored value at or below zero counts as dead. The squared distance and the raw
        /// radius are both handed to NexusInteractionRules.CleanupTarget, which does the final
        /// comparison.
        /// </summary>
        private static bool CanCleanup(ZDO zdo, Vector3 origin, float radius, bool tame, bool bosses)
        {
            if (zdo == null || ZNetScene.instance == null) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Character character = prefab == null ? null : prefab.GetComponent<Character>();
            // A Player component on the prefab excludes it even before IsPlayer is consulted in
            // the rule check.
            if (character == null || prefab.GetComponent<Player>() != null || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
            return NexusInteractionRules.CleanupTarget(character.IsPlayer(), character.IsBoss(), zdo.GetBool(ZDOVars.s_tamed, false), bosses, tame, (zdo.GetPosition() - origin).sqrMagnitude, radius);
        }

        /// <summary>
        /// Client-side RPC handler. It acts only on packets that arrive over the ready connection
        /// to the server peer and drops orders from any other connection. A server instance ignores
        /// it.
        /// </summary>
        private void ReceiveOwnerCleanup(ZRpc rpc, ZPackage packet)
        {
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
            // The size cap is enforced before any read, so an oversized packet is dropped
            // unparsed.
            if (ZNet.instance == null || ZNet.instance.IsServer() || peer == null || peer.m_rpc != rpc || !peer.IsReady() || packet == null || packet.Size() > AdminRules.MaxPacketBytes) return;
            try
            {
                // Layout read in order: protocol int, origin, radius, tame flag, bosses flag, id
                // count, then that many ZDOIDs. A protocol mismatch silently drops the order, and
                // reading past the end throws into the catch below.
                if (packet.ReadInt() != AdminRules.Protocol) return;
                Vector3 origin = packet.ReadVector3();
                float radius = packet.ReadSingle(); bool tame = packet.ReadBool(); bool bosses = packet.ReadBool();
                int count = packet.ReadInt();
                // Radius must lie between 5 and 100, and count between 0 and
                // MaxStackBatchesPerAction. Count is validated before the loop, so it also bounds
                // how many ids are read.
                if (!FinitePosition(origin) || !AdminRules.Finite(radius) || radius < 5f || radius > 100f || count < 0 || count > MaxStackBatchesPerAction) return;
                // The set collapses repeated ids, so the applied count can be lower than the
                // requested count that gets logged.
                HashSet<ZDOID> ids = new HashSet<ZDOID>();
                for (int i = 0; i < count; i++) ids.Add(packet.ReadZDOID());
                int applied = ApplyOwnerCleanup(ids, origin, radius, tame, bosses);
                Logger.LogInfo("Nexus cleanup from server: applied=" + applied + ", requested=" + count);
            }
            catch (Exception ex) { Logger.LogWarning("Rejected Nexus cleanup order: " + ex.Message); }
        }

        /// <summary>
        /// Second-stage filter over live objects. The ZDO test comes first; then the instance must
        /// be loaded here, valid, owned by this client, alive and not a player. The rule check is
        /// then repeated with the instance's current position and tamed state, so a creature that
        /// has moved out of range since the order was built is skipped. Killing is done by setting
        /// health to 0, which is why only owned instances are touched.
        /// </summary>
        private int ApplyOwnerCleanup(IEnumerable<ZDOID> ids, Vector3 origin, float radius, bool tame, bool bosses)
        {
            int applied = 0;
            foreach (ZDOID id in ids)
            {
                // A null ZDOMan or an unknown id yields a null ZDO, which CanCleanup rejects.
                if (!CanCleanup(ZDOMan.instance?.GetZDO(id), origin, radius, tame, bosses)) continue;
                GameObject instance = ZNetScene.instance?.FindInstance(id);
                ZNetView view = instance == null ? null : instance.GetComponent<ZNetView>();
                Character character = instance == null ? null : instance.GetComponent<Character>();
                if (view == null || !view.IsValid() || !view.IsOwner() || character == null || character.IsPlayer() || character.IsDead()) continue;
                if (!NexusInteractionRules.CleanupTarget(character.IsPlayer(), character.IsBoss(), character.IsTamed(), bosses, tame, (character.transform.position - origin).sqrMagnitude, radius)) continue;
                character.SetHealth(0f);
                applied++;
            }
            return applied;
        }

        /// <summary>
        /// Examples: "ground-items|12|0" gives "Removal queued for dropped items: 12", and
        /// "ground-items|12|3" appends ". Failed: 3". "cleanup|0|4" reports nothing eligible with 4
        /// excluded, and "cleanup|7|2" reports 7 sent and 2 excluded. Plain codes map to fixed
        /// sentences, and anything unrecognised or malformed is returned unchanged.
        /// </summary>
        private string FormatServerMessage(string message)
        {
            if (message.StartsWith("ground-items|", StringComparison.Ordinal))
            {
                string[] parts = message.Split('|');
                if (parts.Length == 3 && int.TryParse(parts[1], out int queued) && int.TryParse(parts[2], out int failed))
                {
                    return T("Removal queued for dropped items: ", "Поставлено в очередь удаление выброшенных предметов: ") + queued +
                        (failed > 0 ? T(". Failed: ", ". Не удалось удалить: ") + failed : string.Empty);
                }
            }
            if (message == "locations-generating")
                return T("World locations are still generating. Try refreshing in a moment.", "Локации мира ещё генерируются. Попробуйте обновить список чуть позже.");
            if (message == "busy") return T("Too many commands; try again in a moment.", "Слишком частые команды; повторите через мгновение.");
            if (!message.StartsWith("cleanup|", StringComparison.Ordinal)) return message;
            string[] result = message.Split('|');
            // Only the literal "0" selects the "none found" wording; any other second field uses
            // the general sentence below.
            if (result.Length == 3 && result[1] == "0") return T("No eligible creatures found nearby. Excluded: ", "Подходящие существа рядом не найдены. Исключено: ") + result[2];
            if (result.Length != 3) return message;
            return T("Creature cleanup sent: ", "Команда убийства отправлена: ") + result[1] + T(". Excluded: ", ". Исключено: ") + result[2];
        }

        /// <summary>
        /// Runs only on the server. The message defaults are set first so that every early false
        /// return carries a reason. It builds the set of plain item-drop prefab hashes, then takes
        /// ownership of and destroys every ZDO using one of them. On success, message uses the
        /// "ground-items|queued|failed" code that FormatServerMessage parses, while detail holds
        /// readable log text.
        /// </summary>
        private bool ExecuteClearDroppedItems(out string message, out string detail)
        {
            message = "Ground item cleanup is available only on the server";
            detail = "clear all dropped ground items";
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            ZDOMan zdoManager = ZDOMan.instance; ZNetScene netScene = ZNetScene.instance;
            if (zdoManager == null || netScene == null) { message = "The server world object list is unavailable"; return false; }
            // The fields are looked up by name through reflection. A missing field leaves the
            // value null and ends in the "unavailable" message.
            FieldInfo objectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
            Dictionary<ZDOID, ZDO> objects = objectsField?.GetValue(zdoManager) as Dictionary<ZDOID, ZDO>;
            List<GameObject> prefabs = prefabsField?.GetValue(netScene) as List<GameObject>;
            if (objects == null || prefabs == null) { message = "The server world object list is unavailable"; return false; }
            HashSet<int> dropPrefabs = new HashSet<int>();
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null || prefab.GetComponent<ZNetView>() == null) continue;
                // Prefabs that are also creatures, containers or build pieces are excluded, so
                // only plain dropped items match.
                if (prefab.GetComponent<Character>() != null || prefab.GetComponent<Container>() != null || prefab.GetComponent<Piece>() != null) continue;
                // A zero hash is skipped so it can never match a ZDO.
                int hash = netScene.GetPrefabHash(prefab); if (hash != 0) dropPrefabs.Add(hash);
            }
            int queued = 0, failed = 0; long session = ZDOMan.GetSessionID();
            // Iterates over a copy so the loop is not disturbed if DestroyZDO changes the
            // dictionary.
            foreach (ZDO candidate in objects.Values.ToArray())
            {
                if (candidate == null || !dropPrefabs.Contains(candidate.GetPrefab())) continue;
                try
                {
                    // Takes ownership with this session's id before destroying. If ownership still
                    // does not hold afterwards, the item counts as failed. The per-item try lets
                    // one failure leave the rest of the scan running.
                    if (!candidate.IsOwner()) candidate.SetOwner(session);
                    if (!candidate.IsOwner()) { failed++; continue; }
                    zdoManager.DestroyZDO(candidate);
                    queued++;
                }
                catch (Exception ex) { failed++; Logger.LogDebug("Could not remove a dropped ground item ZDO: " + ex.Message); }
            }
            detail = "queue dropped ground item removal count=" + queued + (failed > 0 ? " failed=" + failed : string.Empty);
            // Invariant formatting keeps the counts readable by int.TryParse in
            // FormatServerMessage whatever the culture.
            message = "ground-items|" + queued.ToString(CultureInfo.InvariantCulture) + "|" + failed.ToString(CultureInfo.InvariantCulture);
            Logger.LogInfo("Nexus ground item cleanup: queued=" + queued + ", failed=" + failed + ".");
            return true;
        }

        private void DrawHudSectionTitle(string name)
        {
            // The style is built once from the current skin's label and cached, so later calls
            // only draw.
            if (_hudSectionHeader == null)
            {
                _hudSectionHeader = new GUIStyle(GUI.skin.label);
                _hudSectionHeader.fontStyle = FontStyle.Bold;
                _hudSectionHeader.fontSize = 14;
            }
            GUILayout.Label(name, _hudSectionHeader, GUILayout.Height(22f));
        }

        /// <summary>
        /// Crosshair mode delegates to TryGetCrosshairPosition and leaves rotation as identity.
        /// Otherwise it probes a point 3 m ahead of the player and casts 40 m down from 12 m above
        /// it, finding ground from 12 m above to 28 m below the probe. A hit is lifted 0.12 m, and
        /// a miss falls back to 0.5 m above the probe. Rotation keeps only the player's yaw.
        /// </summary>
        private bool TryGetSpawnBasePosition(bool atCrosshair, out Vector3 point, out Quaternion rotation)
        {
            point = Vector3.zero;
            rotation = Quaternion.identity;
            if (_playerComponent == null || _playerComponent.gameObject == null) return false;
            if (atCrosshair) return TryGetCrosshairPosition(out point);
            Transform playerTransform = _playerComponent.transform;
            Vector3 probeOrigin = playerTransform.position + (playerTransform.forward * 3f);
            RaycastHit hit;
            if (Physics.Raycast(new Ray(probeOrigin + Vector3.up * 12f, Vector3.down), out hit, 40f))
                point = hit.point + (Vector3.up * 0.12f);
            else point = probeOrigin + Vector3.up * 0.5f;
            rotation = Quaternion.Euler(0f, playerTransform.eulerAngles.y, 0f);
            return true;
        }

        private bool CanShowWorldSpawnMarkers()
        {
            // Every condition must hold; failing any one makes UpdateWorldSpawnMarkers tear the
            // markers down.
            return HasAdminAccess && _isOpen && !_legacyToolsOpen && _nativeMode == 0
                && (_mainTab == 0 || (_mainTab == 6 && _catalogSelectionKind == 1))
                && _spawnMarkerConfig != null && _spawnMarkerConfig.Value
                && _selected != null && _selected.Prefab != null && _playerComponent != null && _zNetSceneInstance != null;
        }

        /// <summary>
        /// Reuses the markers only when they exist and the group count already equals wanted; any
        /// other count rebuilds everything, including the material. For example, going from 3 to 4
        /// destroys all three groups and builds four new ones. Returns false, leaving no markers,
        /// when neither fallback shader exists.
        /// </summary>
        private bool EnsureWorldSpawnMarkers(int wanted)
        {
            if (_spawnMarkerRoot != null && _spawnMarkerGroups.Count == wanted) return true;
            DestroyWorldSpawnMarkers();
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) { Logger.LogWarning("3D spawn markers disabled: no compatible unlit shader found."); return false; }
            _spawnMarkerMaterial = new Material(shader);
            _spawnMarkerMaterial.name = "SelnoVan Nexus Spawn Preview (local)";
            _spawnMarkerMaterial.color = new Color(0.25f, 0.85f, 0.85f, 0.58f);
            // 3000 is Unity's transparent render queue, matching the half-transparent colour
            // above.
            _spawnMarkerMaterial.renderQueue = 3000;
            _spawnMarkerRoot = new GameObject("SelnoVan Nexus Spawn Preview (LOCAL ONLY)");
            // Layer 2 is Unity's Ignore Raycast layer, which default-mask raycasts such as the
            // ground probe in TryGetSpawnBasePosition skip.
            _spawnMarkerRoot.layer = 2;
            for (int i = 0; i < wanted; i++)
            {
                GameObject group = new GameObject("Spawn preview " + (i + 1));
                group.layer = 2;
                group.transform.SetParent(_spawnMarkerRoot.transform, false);
                CreatePreviewPrimitive(group.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.02f, 0f), new Vector3(0.75f, 0.02f, 0.75f));
                CreatePreviewPrimitive(group.transform, PrimitiveType.Sphere, new Vector3(0f, 0.44f, 0f), new Vector3(0.18f, 0.18f, 0.18f));
                _spawnMarkerGroups.Add(group);
            }
            return true;
        }

        /// <summary>
        /// Each primitive shares the single marker material through sharedMaterial, so destroying
        /// that material in DestroyWorldSpawnMarkers covers every marker.
        /// </summary>
        private void CreatePreviewPrimitive(Transform parent, PrimitiveType primitive, Vector3 localPosition, Vector3 scale)
        {
            GameObject primitiveObject = GameObject.CreatePrimitive(primitive);
            primitiveObject.name = primitive == PrimitiveType.Cylinder ? "Position disc" : "Position orb";
            primitiveObject.layer = 2;
            Collider collider = primitiveObject.GetComponent<Collider>();
            // Destroy takes effect at the end of the frame, so the collider is disabled first to
            // stop it affecting physics until then.
            if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            primitiveObject.transform.SetParent(parent, false);
            primitiveObject.transform.localPosition = localPosition;
            primitiveObject.transform.localScale = scale;
            Renderer renderer = primitiveObject.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = _spawnMarkerMaterial;
        }

        /// <summary>
        /// Called repeatedly and throttled to one refresh every 0.16 s of unscaled time, so it
        /// keeps running while game time is paused or scaled. The count is _count clamped to 1..50
        /// and then capped by MaxSpawnMarkerCount. For example, _count 0 gives 1 and 80 gives 50 or
        /// the cap. Each group i sits at the base position plus GetSpawnOffset(i).
        /// </summary>
        private void UpdateWorldSpawnMarkers()
        {
            if (!CanShowWorldSpawnMarkers()) { if (_spawnMarkerRoot != null) DestroyWorldSpawnMarkers(); return; }
            if (Time.unscaledTime < _nextMarkerRefresh) return;
            _nextMarkerRefresh = Time.unscaledTime + 0.16f;
            Vector3 origin;
            Quaternion rotation;
            bool atCrosshair = _spawnMarkerCrosshairConfig != null && _spawnMarkerCrosshairConfig.Value;
            if (!TryGetSpawnBasePosition(atCrosshair, out origin, out rotation)) { DestroyWorldSpawnMarkers(); return; }
            int wanted = Mathf.Min(MaxSpawnMarkerCount, Mathf.Clamp(_count, 1, 50));
            if (!EnsureWorldSpawnMarkers(wanted)) return;
            for (int i = 0; i < wanted; i++) _spawnMarkerGroups[i].transform.position = origin + GetSpawnOffset(i);
        }

        private void DestroyWorldSpawnMarkers()
        {
            // Clearing the list first keeps the count check in EnsureWorldSpawnMarkers from
            // matching a destroyed root. The groups themselves are destroyed together with their
            // parent root.
            _spawnMarkerGroups.Clear();
            if (_spawnMarkerRoot != null) UnityEngine.Object.Destroy(_spawnMarkerRoot);
            if (_spawnMarkerMaterial != null) UnityEngine.Object.Destroy(_spawnMarkerMaterial);
            _spawnMarkerRoot = null;
            _spawnMarkerMaterial = null;
        }

        /// <summary>
        /// Harmony prefix on Player.AddAdrenaline. It acts only for the local admin player while
        /// the toggle is on, and raises a negative amount to zero so that calls meant to drain
        /// adrenaline add nothing. Other players pass through unchanged.
        /// </summary>
        private static void AdminAdrenalinePrefix(object __instance, ref float v)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null || !plugin.HasAdminAccess || !plugin._infiniteAdrenaline || __instance != plugin._playerComponent) return;
            if (v < 0f) v = 0f;
        }

        /// <summary>
        /// Every 0.5 s it tops the local player up toward 80% of maximum, adding at most 1000 per
        /// step. For example, with a maximum of 100 and a current value of 30, it adds 50. It runs
        /// only when the prefix hook was installed.
        /// </summary>
        private void UpdateAdminAdrenaline()
        {
            if (!HasAdminAccess || !_infiniteAdrenaline || !_adrenalineHookAvailable || _playerComponent == null || Time.unscaledTime < _nextAdrenalineRefresh) return;
            _nextAdrenalineRefresh = Time.unscaledTime + 0.5f;
            float maximum = ReadFloatMethod(_playerComponent, "GetMaxAdrenaline");
            if (maximum <= 0f || float.IsNaN(maximum) || float.IsInfinity(maximum)) return;
            float current = ReadFloatMethod(_playerComponent, "GetAdrenaline");
            // A non-positive reading from GetAdrenaline falls back to the m_adrenaline member.
            if (current <= 0f) current = ReadFloatMember(_playerComponent, "m_adrenaline");
            float target = maximum * 0.8f;
            if (current < target) TryInvokeFloat(_playerComponent, "AddAdrenaline", Mathf.Min(1000f, target - current));
        }

        /// <summary>
        /// Looks up game types and methods by name and patches what it finds, recording success in
        /// the two availability flags that the hooks and UpdateAdminAdrenaline check. Each patch
        /// has its own try, so one failure does not stop the others.
        /// </summary>
        private void InstallAdvancedAdminPatches()
        {
            if (_harmony == null) return;
            Type playerType = FindType("Player");
            if (playerType != null)
            {
                MethodInfo adrenaline = playerType.GetMethod("AddAdrenaline", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(float) }, null);
                ParameterInfo parameter = adrenaline == null ? null : adrenaline.GetParameters()[0];
                // Harmony binds the prefix's "ref float v" by parameter name, so the patch is
                // attempted only when the target's parameter is actually named v.
                if (adrenaline != null && parameter.Name == "v")
                {
                    try
                    {
                        _harmony.Patch(adrenaline, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin).GetMethod("AdminAdrenalinePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                        _adrenalineHookAvailable = true;
                    }
                    catch (Exception ex) { Logger.LogWarning("Adrenaline hook could not be installed: " + ex.Message); }
                }
            }

            Type characterType = FindType("Character");
            if (characterType != null)
            {
                MethodInfo prefix = typeof(ValheimSpawnerPlugin).GetMethod("AdminOutgoingDamagePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo finalizer = typeof(ValheimSpawnerPlugin).GetMethod("RestoreOutgoingDamage", BindingFlags.Static | BindingFlags.NonPublic);
                // Every instance method named Damage that takes a HitData is patched. The flag
                // becomes true if at least one patch succeeds.
                foreach (MethodInfo method in characterType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "Damage") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    bool receivesHit = false;
                    // Matches by type name rather than by type identity.
                    for (int i = 0; i < parameters.Length; i++) if (parameters[i].ParameterType.Name == "HitData") receivesHit = true;
                    if (!receivesHit) continue;
                    try
                    {
                        _harmony.Patch(method, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                        _outgoingDamageHookAvailable = true;
                    }
                    catch (Exception ex) { Logger.LogWarning("Outgoing damage hook failed: " + ex.Message); }
                }
            }

            Logger.LogInfo("Nexus Admin hooks: adrenaline=" + _adrenalineHookAvailable + ", outgoing damage=" + _outgoingDamageHookAvailable + " (authorized local attacker, friendly targets excluded)");
        }

        /// <summary>
        /// Scales damage only when the local admin player is the hit's attacker and the target is
        /// neither that player, another player, nor tamed. The hit is found among the call
        /// arguments by its type name, and the attacker is read through reflection, with any
        /// failure leaving the hit untouched. The damage is saved into __state before scaling, and
        /// the multiplier is clamped to 1..25: 40 becomes 25, and 0.5 becomes 1.
        /// </summary>
        private static void AdminOutgoingDamagePrefix(object __instance, object[] __args, out OutgoingHitState __state)
        {
            __state = null;
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null || !plugin.HasAdminAccess || !plugin._superDamage || !plugin._outgoingDamageHookAvailable || plugin._playerComponent == null || ReferenceEquals(__instance, plugin._playerComponent) || __args == null) return;
            bool friendly;
            // The non-short-circuit | means a flag that cannot be read skips the hit just as a
            // true flag does.
            if (!TryReadBooleanMethod(__instance, "IsPlayer", out friendly) | friendly) return;
            if (!TryReadBooleanMethod(__instance, "IsTamed", out friendly) | friendly) return;
            object hit = null;
            for (int i = 0; i < __args.Length; i++) if (__args[i] != null && __args[i].GetType().Name == "HitData") { hit = __args[i]; break; }
            if (hit == null) return;
            MethodInfo getAttacker = hit.GetType().GetMethod("GetAttacker", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (getAttacker == null) return;
            object attacker;
            try { attacker = getAttacker.Invoke(hit, null); } catch { return; }
            if (!ReferenceEquals(attacker, plugin._playerComponent)) return;
            HitData typedHit = hit as HitData;
            if (typedHit == null) return;
            __state = new OutgoingHitState { Hit = typedHit, Original = typedHit.m_damage };
            typedHit.m_damage.Modify(Mathf.Clamp(plugin._superDamageMultiplier, 1f, 25f));
        }

        /// <summary>
        /// Harmony runs this finalizer after Damage, even if Damage throws. It writes back the
        /// damage saved by the prefix, so the scaled value stays on the HitData only for the
        /// duration of this call.
        /// </summary>
        private static void RestoreOutgoingDamage(OutgoingHitState __state)
        {
            if (__state != null && __state.Hit != null) __state.Hit.m_damage = __state.Original;
        }

        /// <summary>
        /// Compares by reference. Any change of selected kit resets part editing and closes the
        /// rename box, so an edit index from one kit is never applied to another. A null kit gives
        /// an empty rename text.
        /// </summary>
        private void SyncKitWorkshop(NexusKit kit)
        {
            if (ReferenceEquals(_workshopKit, kit)) return;
            _workshopKit = kit;
            _editingKitPart = -1;
            _showKitRename = false;
            _kitRenameInput = kit == null ? string.Empty : kit.Name;
        }

        /// <summary>
        /// Expects a non-null kit, because kit.Items is read after syncing. Out-of-range indexes
        /// and null parts leave editing unchanged. Numbers are written with invariant culture for
        /// the text fields.
        /// </summary>
        private void BeginEditKitPart(NexusKit kit, int index)
        {
            SyncKitWorkshop(kit);
            if (index < 0 || index >= kit.Items.Count) return;
            NexusKitPart part = kit.Items[index];
            if (part == null) return;
            _editingKitPart = index;
            _kitPartCountInput = part.Count.ToString(CultureInfo.InvariantCulture);
            _kitPartQualityInput = part.Quality.ToString(CultureInfo.InvariantCulture);
            _kitPartNameInput = part.CustomName ?? string.Empty;
            _kitPartDescriptionInput = part.CustomDescription ?? string.Empty;
        }

        /// <summary>
        /// Draws two button rows plus an optional rename row. It returns true only right after a
        /// save that changed the kit list, and every early return closes the open horizontal group
        /// first so the IMGUI layout stays balanced. Duplicate, import and rename change the
        /// in-memory list first and roll it back if SaveNexusAdvanced fails, so memory never drifts
        /// from disk. Duplicate and import are refused at 25 kits or while saving is blocked.
        /// </summary>
        private bool DrawKitWorkshopActions(NexusKit selected)
        {
            SyncKitWorkshop(selected);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Duplicate Kit", "Копировать набор"), GUILayout.Height(28f)))
            {
                if (_advancedSaveBlocked || _advanced.Kits.Count >= 25)
                    _status = T("Saving is blocked or 25 kits reached.", "Сохранение заблокировано или достигнут лимит 25 наборов.");
                else
                {
                    try
                    {
                        NexusKit copy = NexusKitWorkshop.DeepCopy(selected);
                        copy.Name = NexusKitWorkshop.UniqueName(selected.Name, _advanced.Kits);
                        _advanced.Kits.Add(copy);
                        // On success the new kit, appended last, becomes the active one.
                        if (SaveNexusAdvanced()) { _activeKitIndex = _advanced.Kits.Count - 1; _status = T("Kit duplicated.", "Набор скопирован."); GUILayout.EndHorizontal(); return true; }
                        _advanced.Kits.Remove(copy);
                    }
                    catch (Exception ex) { _status = T("Could not duplicate kit: ", "Не удалось скопировать набор: ") + ex.Message; }
                }
            }
            if (GUILayout.Button(T("Rename", "Переименовать"), GUILayout.Height(28f)))
            {
                _showKitRename = !_showKitRename;
                _kitRenameInput = selected.Name;
            }
            if (GUILayout.Button(T("Copy Kit JSON", "Копировать JSON"), GUILayout.Height(28f)))
            {
                // Exports only the selected kit; the status text notes that History and Radar are
                // left out.
                try { GUIUtility.systemCopyBuffer = NexusKitWorkshop.Export(selected); _status = T("One kit copied as JSON. History/Radar not included.", "JSON одного набора скопирован. История и Радар не включены."); }
                catch (Exception ex) { _status = T("Kit export failed: ", "Ошибка экспорта: ") + ex.Message; }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Import Kit JSON", "Импорт JSON"), GUILayout.Height(28f)))
            {
                if (_advancedSaveBlocked || _advanced.Kits.Count >= 25)
                    _status = T("Saving is blocked or 25 kits reached.", "Сохранение заблокировано или достигнут лимит 25 наборов.");
                else
                {
                    try
                    {
                        NexusKit imported; string error;
                        // Reads the candidate kit from the clipboard. A rejected import reports
                        // its error and adds nothing.
                        if (!NexusKitWorkshop.TryImport(GUIUtility.systemCopyBuffer, out imported, out error)) _status = T("Kit import rejected: ", "Импорт набора отклонён: ") + error;
                        else
                        {
                            imported.Name = NexusKitWorkshop.UniqueName(imported.Name, _advanced.Kits);
                            _advanced.Kits.Add(imported);
                            if (SaveNexusAdvanced()) { _activeKitIndex = _advanced.Kits.Count - 1; _status = T("Imported one kit. Verify its Prefab IDs before applying.", "Набор импортирован. Проверь Prefab ID перед добавлением."); GUILayout.EndHorizontal(); return true; }
                            _advanced.Kits.Remove(imported);
                        }
                    }
                    catch (Exception ex) { _status = T("Kit import failed: ", "Ошибка импорта: ") + ex.Message; }
                }
            }
            if (GUILayout.Button(T("Verify Saved Data", "Проверить сохранение"), GUILayout.Height(28f)))
            {
                NexusAdvancedData disk; string error;
                // Reloads the advanced data file and compares its persisted content with what is
                // held in memory. A read failure and a content mismatch report the same message.
                if (TryLoadAdvancedFile(_advancedDataPath, out disk, out error) && _advanced.SamePersistedContent(disk))
                    _status = T("Kits, History and Radar match the file on disk.", "Наборы, История и Радар совпадают с файлом на диске.");
                else _status = T("Stored state differs or cannot be read. Check the BepInEx log.", "Данные на диске отличаются или не читаются. Проверь журнал BepInEx.");
            }
            GUILayout.EndHorizontal();

            if (_showKitRename)
            {
                GUILayout.BeginHorizontal("box");
                GUILayout.Label(T("Kit name:", "Имя набора:"), GUILayout.Width(110f));
                GUI.SetNextControlName("ValheimNexus.KitRename");
                _kitRenameInput = GUILayout.TextField(_kitRenameInput, NexusKitWorkshop.MaxNameLength, GUILayout.ExpandWidth(true));
                // The control name lets this frame's focus be detected. The |= keeps a focus
                // already recorded by another field this frame.
                _nameHasFocus |= GUI.GetNameOfFocusedControl() == "ValheimNexus.KitRename";
                if (GUILayout.Button(T("Save", "Сохранить"), GUILayout.Width(100f)))
                {
                    string cleaned = NexusAdvancedData.CleanName(_kitRenameInput, NexusKitWorkshop.MaxNameLength);
                    if (string.IsNullOrEmpty(cleaned)) _status = T("Enter a valid kit name.", "Введи корректное имя набора.");
                    else if (_advancedSaveBlocked) _status = T("Saving is blocked.", "Сохранение заблокировано.");
                    else
                    {
                        // Works on a deep copy, so a failed validation leaves the selected kit
                        // untouched. The copy replaces the entry at _activeKitIndex, which is
                        // assumed to hold the selected kit, and the original is put back if saving
                        // fails.
                        NexusKit updated = NexusKitWorkshop.DeepCopy(selected);
                        updated.Name = cleaned;
                        string error;
                        if (!NexusKitWorkshop.Validate(updated, out error)) _status = error;
                        else
                        {
                            int index = _activeKitIndex;
                            _advanced.Kits[index] = updated;
                            if (!SaveNexusAdvanced()) _advanced.Kits[index] = selected;
                            else { _showKitRename = false; _status = T("Kit renamed.", "Набор переименован."); GUILayout.EndHorizontal(); return true; }
                        }
                    }
                }
                if (GUILayout.Button(T("Cancel", "Отмена"), GUILayout.Width(80f))) _showKitRename = false;
                GUILayout.EndHorizontal();
            }
            return false;
        }
    }
}
