using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sends one Spawn request for the selected creature. The fields are written in exactly the
        /// order ExecuteServerAction reads them: prefab, count, level, name, tamed, position, yaw.
        /// </summary>
        private void SpawnSelected(bool atCrosshair)
        {
            if (_selected == null || string.IsNullOrEmpty(_selected.PrefabName)) { _status = T("Select a creature first.", "Сначала выбери существо."); return; }
            if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return; }
            if (!TryGetSpawnBasePosition(atCrosshair, out Vector3 position, out Quaternion rotation))
            {
                _status = atCrosshair
                    ? T("Nothing under the crosshair within 30 m.", "Под прицелом ничего нет в пределах 30 м.")
                    : T("The player is not available.", "Игрок недоступен.");
                return;
            }
            // Everything is captured now, so a later change in the panel does not alter what the
            // completion records.
            CreatureEntry entry = _selected;
            string prefab = entry.PrefabName;
            int count = Mathf.Clamp(_count, 1, 50);
            int level = Mathf.Clamp(_level, 1, 3);
            string name = NexusAdvancedData.CleanName(_customName, MaxLocationNameLength);
            bool tamed = _spawnTamed;
            // Only the player's yaw is sent, so spawned creatures stand upright and face the way
            // the player faces.
            float yaw = _playerComponent.transform.eulerAngles.y;
            RequestWorldAction(AdminAction.Spawn, p =>
            {
                p.Write(prefab); p.Write(count); p.Write(level); p.Write(name); p.Write(tamed);
                p.Write(position); p.Write(yaw);
            }, _ =>
            {
                RecordNexusHistory("creature", prefab, count, 1, level, name);
                _status = T("Spawned: ", "Создано: ") + GetCreatureDisplayName(entry) + " ×" + count +
                          (level > 1 ? " " + new string('★', level - 1) : string.Empty) +
                          (tamed ? T(" (tamed)", " (приручены)") : string.Empty);
            });
        }

        /// <summary>
        /// A ray from the centre of the game camera (the camera's own forward) to the first hit.
        /// The point must lie within 28 m of the player: the server accepts 30 m from the position
        /// it last saw, and the margin covers a player who moved since.
        /// </summary>
        private bool TryGetCrosshairPosition(out Vector3 point)
        {
            const float range = 28f;
            point = Vector3.zero;
            if (_playerComponent == null || GameCamera.instance == null) return false;
            Transform player = _playerComponent.transform;
            Transform camera = GameCamera.instance.transform;
            RaycastHit hit;
            // The camera may sit a few metres behind the player, so the ray reaches past the range
            // and the hit is then measured from the player.
            if (!Physics.Raycast(new Ray(camera.position, camera.forward), out hit, range + 30f)) return false;
            if ((hit.point - player.position).sqrMagnitude > range * range) return false;
            // Lifted like the ground probe, so markers and spawns sit just above the surface.
            point = hit.point + Vector3.up * 0.12f;
            return true;
        }

        /// <summary>
        /// Where the spawn with this index stands relative to the base point: index 0 on the point
        /// itself, the rest on a sunflower spiral (golden-angle steps, radius growing with the
        /// square root of the index), so any count keeps about 1.6 m between neighbours. Markers
        /// and the server's spawns use the same offsets.
        /// </summary>
        private static Vector3 GetSpawnOffset(int index)
        {
            if (index <= 0) return Vector3.zero;
            const double goldenAngle = 2.39996322972865332;
            double angle = index * goldenAngle;
            float radius = 1.6f * (float)Math.Sqrt(index);
            return new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius);
        }

        /// <summary>
        /// Server side, right after Instantiate: the game's Character.SetLevel, which also stores
        /// the level in the creature's world data.
        /// </summary>
        private void ApplyLevel(GameObject creature, int level)
        {
            Character character = creature == null ? null : creature.GetComponent<Character>();
            if (character != null) character.SetLevel(Mathf.Clamp(level, 1, 3));
        }

        /// <summary>
        /// Tames only creatures that can be tamed (those with a Tameable component). The tamed flag
        /// goes to the creature's world data (ZDOVars.s_tamed), which the cleanup rules read.
        /// </summary>
        private void TryTameCreature(GameObject creature)
        {
            Character character = creature == null ? null : creature.GetComponent<Character>();
            if (character == null || creature.GetComponent<Tameable>() == null) return;
            character.SetTamed(true);
        }

        /// <summary>
        /// Writes the name to the creature's world data as the string "VCS_CustomName", the key the
        /// hover-name patch reads, so every peer sees it.
        /// </summary>
        private void ApplyCustomName(GameObject creature, string name)
        {
            string clean = NexusAdvancedData.CleanName(name, MaxLocationNameLength);
            ZNetView view = creature == null ? null : creature.GetComponent<ZNetView>();
            if (clean.Length > 0 && view != null && view.IsValid()) view.GetZDO().Set("VCS_CustomName", clean);
        }

        /// <summary>
        /// The configured radius, kept to the 5-100 m the server accepts.
        /// </summary>
        private float GetKillRadius()
        {
            return Mathf.Clamp(_killRadius.Value, 5f, 100f);
        }

        /// <summary>
        /// Sends one Cleanup request: radius, the tamed flag, the boss flag, then the ids of up to
        /// MaxStackBatchesPerAction creatures this client sees in range (the order ExecuteCleanup
        /// reads). The server adds the creatures it sees near the player and filters every id
        /// again.
        /// </summary>
        private void KillNearbyCreatures()
        {
            if (!HasAdminAccess) { _status = T("Administrator access required.", "Нужны права администратора сервера."); return; }
            if (_playerComponent == null) { _status = T("The player is not available.", "Игрок недоступен."); return; }
            float radius = GetKillRadius();
            bool includeTamed = _killIncludeTamed, includeBosses = _killIncludeBosses;
            Vector3 origin = _playerComponent.transform.position;
            List<ZDOID> ids = new List<ZDOID>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (ids.Count >= MaxStackBatchesPerAction) break;
                if (character == null || character.IsDead()) continue;
                if (!NexusInteractionRules.CleanupTarget(character.IsPlayer(), character.IsBoss(), character.IsTamed(), includeBosses, includeTamed, (character.transform.position - origin).sqrMagnitude, radius)) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && !ids.Contains(zdo.m_uid)) ids.Add(zdo.m_uid);
            }
            RequestWorldAction(AdminAction.Cleanup, p =>
            {
                p.Write(radius); p.Write(includeTamed); p.Write(includeBosses);
                p.Write(ids.Count);
                foreach (ZDOID id in ids) p.Write(id);
            });
        }
    }
}
