// Stand-in for the game's own character classes (Valheim's assembly is not available here): Character, Humanoid, Player, BaseAI, Tameable, Skills, HitData, Container, Piece.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A creature or player. Health, max health, level and the tame flag live in the ZDO when the
/// object is networked (fields otherwise); a non-player owned here whose health reaches 0 dies on
/// its next Update and is removed with its ZDO.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    /// <summary>Base max health at level 1.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public float m_jumpForce = 8f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected bool m_run;
    protected bool m_running;
    protected Vector3 m_moveDir;
    protected int m_level = 1;
    private bool m_tamed;
    private float m_localHealth = -1f;
    private float m_localMaxHealth = -1f;
    private bool m_dead;
    private GameFrameClock m_clock;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_dead = false;
        m_localHealth = m_localMaxHealth = -1f;
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_clock.Tick();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        float dt = m_clock.Tick();
        if (Zdo != null && !m_nview.IsOwner()) return;
        if (!m_dead && GetHealth() <= 0f) { OnDeath(); return; }
        if (!m_dead) UpdateWalking(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;

    private ZDO Zdo
    {
        get
        {
            if (m_nview == null) m_nview = GetComponent<ZNetView>();
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        }
    }

    public bool IsTamed() { ZDO zdo = Zdo; return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; Zdo?.Set(ZDOVars.s_tamed, tamed); }

    public int GetLevel() { ZDO zdo = Zdo; return zdo != null ? zdo.GetInt(ZDOVars.s_level, m_level) : m_level; }

    /// <summary>Level 1-n: max health becomes base health × level and health is filled.</summary>
    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
        Zdo?.Set(ZDOVars.s_level, m_level);
        SetMaxHealth(m_health * m_level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        ZDO zdo = Zdo;
        float fallback = m_localMaxHealth > 0f ? m_localMaxHealth : m_health * Math.Max(1, m_level);
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, fallback) : fallback;
    }

    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        Zdo?.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        ZDO zdo = Zdo;
        float fallback = m_localHealth >= 0f ? m_localHealth : GetMaxHealth();
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, fallback) : fallback;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        Zdo?.Set(ZDOVars.s_health, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored in this stub; Valheim's Heal shows the healed amount as floating
        // text when it is true.
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
    }

    public bool IsDead() => m_dead || GetHealth() <= 0f;

    /// <summary>
    /// Only marks the character dead and destroys it; Valheim's OnDeath also plays the death
    /// effects.
    /// </summary>
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Applies the hit's total damage to health (owner only).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The hit's total is taken off health at once; Valheim's Damage sends the hit by RPC to
        // the owner, which applies resistances, blocking and hit effects first.
        if (hit == null || IsDead()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        bool moving = m_moveDir.sqrMagnitude > 0.0001f;
        m_running = m_run && moving;
        if (!moving) return;
        // Moves the transform directly by speed times frame time; Valheim moves characters through
        // their Rigidbody.
        transform.position = transform.position + m_moveDir * ((m_running ? m_runSpeed : m_walkSpeed) * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        // Jumps whenever alive, even in the air and at no stamina cost; Valheim's Jump needs the
        // character on the ground and takes stamina from a player.
        if (IsDead()) return;
        if (m_body != null)
        {
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(v.x, m_jumpForce, v.z);
        }
        else transform.position = transform.position + Vector3.up * (m_jumpForce * 0.1f);
    }
}

/// <summary>A character with an inventory and equipment slots.</summary>
public class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_rightItem = m_leftItem = m_ammoItem = m_helmetItem = m_chestItem = m_legItem = m_shoulderItem = m_utilityItem = m_trinketItem = null;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts an inventory item in the slot of its type (replacing what was there).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here; Valheim's EquipItem plays the item's equip effects
        // and updates the visible gear.
        if (item == null || item.m_shared == null || m_inventory == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                Replace(ref m_rightItem, item); break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Replace(ref m_leftItem, null); Replace(ref m_rightItem, item); break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Replace(ref m_rightItem, null); Replace(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: Replace(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Replace(ref m_ammoItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Replace(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Replace(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Replace(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Replace(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Replace(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Replace(ref m_trinketItem, item); break;
            default: return false;
        }
        return true;
    }

    private static void Replace(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>Takes amount of the item out of the inventory and drops it in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount < 1 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack) UnequipItem(item, false);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        dropped.m_equipped = false;
        if (!inventory.RemoveItem(item, amount)) return false;
        ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

/// <summary>The player: name and id, admin-tool fields, stamina, eitr, adrenaline, teleport.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_maxStamina = 50f;
    public float m_maxEitr = 0f;
    public float m_maxAdrenaline = 100f;
    /// <summary>Adrenaline lost per second (through AddAdrenaline).</summary>
    public float m_adrenalineDecay = 1f;
    public float m_dodgeStaminaUsage = 10f;

    private string m_playerName = string.Empty;
    private long m_playerID;
    private Skills m_skills;
    private bool m_debugFly;
    private bool m_noPlacementCost;
    private bool m_ghostMode;
    private float m_guardianPowerCooldown;
    private float m_teleportCooldown;
    private float m_adrenaline;
    private float m_stamina;
    private float m_eitr;
    private List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    private GameFrameClock m_playerClock;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        m_equipQueue = new List<ItemDrop.ItemData>();
        if (!s_players.Contains(this)) s_players.Add(this);
        m_playerClock.Tick();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        float dt = m_playerClock.Tick();
        m_teleportCooldown += dt;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (m_adrenaline > 0f && m_adrenalineDecay > 0f && dt > 0f) AddAdrenaline(-m_adrenalineDecay * dt);
    }

    /// <summary>Players stay (dead) rather than being removed.</summary>
    protected override void OnDeath() { }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>Host: this is the player of this process (its id defaults to ZNet.GetUID()).</summary>
    public void SetLocalPlayer() { m_localPlayer = this; if (m_playerID == 0L) m_playerID = ZNet.GetUID(); }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? string.Empty; }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID != 0L ? m_playerID : (this == m_localPlayer ? ZNet.GetUID() : 0L);
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public Skills GetSkills() => m_skills != null ? m_skills : (m_skills = GetComponent<Skills>());
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public float GetGuardianPowerCooldown() => m_guardianPowerCooldown;
    public void SetGuardianPowerCooldown(float seconds) => m_guardianPowerCooldown = Mathf.Max(0f, seconds);

    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFly;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool NoCostCheat() => m_noPlacementCost;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float v) => AddStamina(-Math.Max(0f, v));
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public void UseEitr(float v) => AddEitr(-Math.Max(0f, v));
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, m_maxAdrenaline);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);

    /// <summary>Fails while the teleport cooldown (2 s) runs; otherwise moves the player there now.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The move happens at once; in Valheim TeleportTo starts a teleport that moves the player
        // only after the destination area has loaded.
        if (IsDead() || m_teleportCooldown < 2f) return false;
        m_teleportCooldown = 0f;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Dodge(Vector3 dodgeDir)
    {
        if (IsDead() || !HaveStamina(m_dodgeStaminaUsage) || dodgeDir.sqrMagnitude < 0.0001f) return;
        UseStamina(m_dodgeStaminaUsage);
        float length = (float)Math.Sqrt(dodgeDir.sqrMagnitude);
        // Shifts the player 3 units along dodgeDir at once; Valheim's dodge is an animated roll
        // with a brief invulnerability.
        transform.position = transform.position + dodgeDir * (3f / length);
    }

    /// <summary>Host: a dodge as the dodge key would start it.</summary>
    public void StartDodge(Vector3 dodgeDir) => Dodge(dodgeDir);
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Players and tamed creatures are friends; otherwise different factions are enemies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aFriendly = a.IsPlayer() || a.IsTamed();
        bool bFriendly = b.IsPlayer() || b.IsTamed();
        if (aFriendly || bFriendly) return aFriendly != bFriendly;
        return a.GetFaction() != b.GetFaction();
    }
}

/// <summary>Marks a creature that can be tamed.</summary>
public class Tameable : MonoBehaviour
{
    public bool IsTamed() { Character character = GetComponent<Character>(); return character != null && character.IsTamed(); }
}

/// <summary>A player's skills: levels 0-100 that rise as RaiseSkill accumulates experience.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public string m_description = string.Empty;
        /// <summary>Experience per RaiseSkill at factor 1.</summary>
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds experience; true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increaseStep * factor;
            bool leveled = false;
            // This loop can gain several levels in one call and keeps leftover experience;
            // Valheim's Raise gains at most one level per call and then sets the accumulator back
            // to 0.
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, (float)Math.Floor(m_level) + 1f);
                leveled = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return leveled;
        }

        public float GetNextLevelRequirement() => (float)Math.Pow(Math.Floor(m_level) + 1.0, 1.5) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() => m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The skill's data (created on first use); null for a type without a SkillDef.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d != null && d.m_skill == skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None || skill == SkillType.All) return;
        Skill data = GetSkill(skill);
        if (data != null && data.Raise(factor) && MessageHud.instance != null && GetComponent<Player>() == Player.m_localPlayer)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)data.m_level);
    }
}

/// <summary>The damage a hit carries, by type.</summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Damage to health (chop and pickaxe only hurt trees and rocks).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        GameObject go = ZNetScene.instance != null && m_attacker != ZDOID.None ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>A chest: an inventory placed in the world.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private void Awake() { m_inventory = new Inventory(m_name, null, m_width, m_height); }
    public Inventory GetInventory() => m_inventory;
}

/// <summary>A buildable piece.</summary>
public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
}
