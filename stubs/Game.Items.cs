// Stand-in for the game's own item classes (Valheim's assembly is not available here): ItemDrop (ItemData, SharedData), Inventory, InventoryGui, InventoryGrid, UITooltip, UIDragHandler, ObjectDB, Vector2i, Version.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class Version
{
    /// <summary>Item data layouts; the values only need to order.</summary>
    public enum Item { Initial = 100, CustomData = 105, Current = 110 }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>An item lying in the world (and, as a prefab, the template of an item type).</summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        /// <summary>What every item of one type shares (the prefab's template holds it).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public int m_worldLevel;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing m_shared, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared?.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>Writes the per-item state (not m_shared, not the prefab).</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped);
            pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? string.Empty);
            pkg.Write(m_worldLevel); pkg.Write(m_pickedUp);
            pkg.Write(m_customData == null ? 0 : m_customData.Count);
            if (m_customData != null) foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? string.Empty); }
        }

        /// <summary>Reads what Save wrote into an item cloned from the prefab's template.</summary>
        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            if (pkg == null || item == null) throw new ArgumentNullException(pkg == null ? nameof(pkg) : nameof(item));
            if (version < Version.Item.Initial) throw new ArgumentOutOfRangeException(nameof(version));
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt(); item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = pkg.ReadBool(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt(); item.m_pickedUp = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            if (version < Version.Item.CustomData) return;
            int count = pkg.ReadInt();
            if (count < 0 || count > 1024) throw new System.IO.InvalidDataException("custom data count");
            for (int i = 0; i < count; i++) { string key = pkg.ReadString(); item.m_customData[key] = pkg.ReadString(); }
        }

        /// <summary>The tooltip body: description, then the item's numbers (localized).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            if (item == null) return string.Empty;
            var text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n\n$item_weight: ").Append(item.GetWeight().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability)
                text.Append("\n$item_durability: ").Append(((int)item.m_durability).ToString()).Append('/').Append(((int)item.GetMaxDurability(qualityLevel)).ToString());
            return Localization.instance.Localize(text.ToString());
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // An instance gets its own item data (a clone shares the prefab's template otherwise).
        m_itemData = m_itemData == null ? new ItemData() : m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.GetPrefabName(gameObject));
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Every item lying in the world.</summary>
    public static List<ItemDrop> GetAllItemDrops() => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "] ";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[E] $inventory_pickup");
    }

    /// <summary>Puts a copy of the item (amount of it) into the world as an instance of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return drop;
    }
}

/// <summary>A width × height grid of item stacks.</summary>
public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background sprite are ignored and never stored in this stub, unlike the game's
    /// Inventory, which keeps them; width and height are also raised to at least 1 here.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = Math.Max(1, w); m_height = Math.Max(1, h); }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && CustomDataEqual(a, b);

    private static bool CustomDataEqual(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        int ca = a.m_customData?.Count ?? 0, cb = b.m_customData?.Count ?? 0;
        if (ca != cb) return false;
        if (ca == 0) return true;
        foreach (KeyValuePair<string, string> pair in a.m_customData) if (!b.m_customData.TryGetValue(pair.Key, out string v) || v != pair.Value) return false;
        return true;
    }

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int space = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other != item && SameKind(other, item)) space += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return space;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || item.m_shared == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int perSlot = Math.Max(1, item.m_shared.m_maxStackSize);
        return stack <= FreeStackSpace(item) + GetEmptySlots() * perSlot;
    }

    /// <summary>Tops up matching stacks, then puts the rest (the item itself) in the first free slot; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int perSlot = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!SameKind(other, item)) continue;
            int moved = Math.Min(item.m_stack, Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack));
            other.m_stack += moved; item.m_stack -= moved;
        }
        while (item.m_stack > perSlot && FindEmptySlot(out Vector2i extraSlot))
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = perSlot; part.m_gridPos = extraSlot; part.m_equipped = false;
            m_inventory.Add(part);
            item.m_stack -= perSlot;
        }
        if (item.m_stack > 0 && FindEmptySlot(out Vector2i slot)) { item.m_gridPos = slot; m_inventory.Add(item); }
        return true;
    }

    /// <summary>
    /// Moves amount of the item to (x, y): the item itself when the cell is empty and the whole
    /// stack goes, a split-off copy otherwise; into a matching stack there only when allowMerge.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        if (item == null || amount < 1 || amount > item.m_stack || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            if (amount > item.m_shared.m_maxStackSize && item.m_shared.m_maxStackSize > 0) return false;
            if (amount == item.m_stack && !m_inventory.Contains(item)) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount; part.m_gridPos = new Vector2i(x, y); part.m_equipped = false;
                m_inventory.Add(part);
                item.m_stack -= amount;
            }
                return true;
        }
        if (!allowMerge || there == item || !SameKind(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
        there.m_stack += amount;
        item.m_stack -= amount;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount < 1 || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

/// <summary>The game's inventory window: shown and hidden with the inventory button, and the item drag.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake() { instance = this; m_visible = false; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("Use")
                || player == null || player.IsDead())
                Hide();
            return;
        }
        if (player != null && !player.IsDead() && !Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus())
            && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory")))
            Show(null);
    }

    /// <summary>
    /// The container and activeGroup arguments are ignored in this stub, so it only marks the
    /// window visible; the game's InventoryGui also opens the given container beside the player's
    /// own inventory.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_visible = true;
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
    }

    /// <summary>Starts a drag of amount of the item from the inventory; a null item ends the drag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { UnityEngine.Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) { m_dragGo = new GameObject("drag_item"); m_dragGo.transform.SetParent(transform, false); }
    }

    /// <summary>The drag was released outside every inventory window: the player drops it on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem == null || m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
        Player player = Player.m_localPlayer;
        if (player != null) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Empty in this stub, whereas the game's version rebuilds the crafting panel's recipe list.
    /// </summary>
    public void UpdateCraftingPanel(bool focusView = false) { }
}

/// <summary>An inventory's grid in the window; its item tooltip.</summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null || tooltip == null) return;
        tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false), m_tooltipAnchor, Vector2.zero);
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = string.Empty;
    public string m_text = string.Empty;

    /// <summary>
    /// The anchor and anchorOffset arguments are ignored in this stub, which only stores topic and
    /// text; the game's UITooltip uses them to place the tooltip on screen.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic ?? string.Empty;
        m_text = text ?? string.Empty;
    }
}

/// <summary>A UI element that reports a drag released on it.</summary>
public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onReleasedOn;
    /// <summary>Host (stand-in for the pointer): a drag is released on this element.</summary>
    public void OnDrop() => m_onReleasedOn?.Invoke(this);
}

/// <summary>The item prefabs, each carrying an ItemDrop with its m_itemData template.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items) if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items) if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
}
