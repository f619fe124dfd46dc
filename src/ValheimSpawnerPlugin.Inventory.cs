using System;
using System.Collections;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The local player's Inventory; null without a player.
        /// </summary>
        private object GetPlayerInventory() => Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;

        /// <summary>
        /// The inventory's live item list (GetAllItems); an empty list without an inventory.
        /// </summary>
        private IEnumerable GetInventoryItems(object inventory) =>
            inventory is Inventory typed ? typed.GetAllItems() : (IEnumerable)Array.Empty<object>();

        /// <summary>
        /// Adds count units of the entry's item, as fresh copies of the prefab's item data, in
        /// stacks of up to MaxStack, with the quality and full durability. At most
        /// MaxStackBatchesPerAction stacks, or MaxUnstackableItemsPerAction single items, go in
        /// per call; adding stops at the first stack that does not fit. Custom text is stamped on
        /// every copy and needs a max stack of 1. Added counts the units really added; Reason says
        /// why it stopped short.
        /// </summary>
        private InventoryAddResult AddItemBatches(object inventory, ItemEntry entry, int count, int quality, string name, string description)
        {
            InventoryAddResult result = new InventoryAddResult();
            Inventory target = inventory as Inventory;
            ItemDrop drop = entry == null || entry.Prefab == null ? null : entry.Prefab.GetComponent<ItemDrop>();
            if (target == null) { result.Reason = T("Inventory unavailable.", "Инвентарь недоступен."); return result; }
            if (drop == null || drop.m_itemData == null) { result.Reason = T("The item prefab is unavailable.", "Префаб предмета недоступен."); return result; }
            if (count < 1 || count > 9999) { result.Reason = T("Invalid item amount.", "Недопустимое количество."); return result; }
            name = NexusAdvancedData.CleanName(name, 40);
            description = NexusAdvancedData.CleanDescription(description, 480);
            bool stamped = name.Length > 0 || description.Length > 0;
            int maxStack = Mathf.Max(1, entry.MaxStack);
            if (stamped && maxStack > 1) { result.Reason = T("Custom names require max stack 1.", "Своё имя требует размера стака 1."); return result; }
            quality = Mathf.Clamp(quality, 1, entry.MaxQuality);
            int batchLimit = maxStack > 1 ? MaxStackBatchesPerAction : MaxUnstackableItemsPerAction;
            for (int batch = 0; result.Added < count; batch++)
            {
                if (batch >= batchLimit)
                {
                    result.Reason = maxStack > 1
                        ? T("Limit: ", "Лимит: ") + batchLimit + T(" stacks per action.", " стаков за действие.")
                        : T("Limit: ", "Лимит: ") + batchLimit + T(" single items per action.", " штучных предметов за действие.");
                    break;
                }
                int amount = Mathf.Min(maxStack, count - result.Added);
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = amount;
                item.m_quality = quality;
                item.m_dropPrefab = entry.Prefab;
                // The maximum depends on the quality, so it is read after the quality is set.
                if (entry.UsesDurability) item.m_durability = item.GetMaxDurability();
                if (stamped && !TryStampCustomItemName(item, name, description)) { result.Reason = T("Could not write the custom name.", "Не удалось записать своё имя."); break; }
                if (!target.CanAddItem(item, amount) || !target.AddItem(item)) { result.Reason = T("Inventory is full.", "Инвентарь заполнен."); break; }
                result.Added += amount;
            }
            return result;
        }

        /// <summary>
        /// Adds the selected item with the panel's amount, quality, name and description. Inputs
        /// are checked and captured before authorization, so a client's approved retry adds what
        /// was asked for.
        /// </summary>
        private void AddSelectedItemToInventory()
        {
            ItemEntry entry = _selectedItem;
            if (entry == null) { _status = T("Select an item first.", "Сначала выбери предмет."); return; }
            if (!TryParseItemAmount(_itemCountInput, out int amount)) { _status = T("Enter a count from 1 to 9999.", "Введи количество от 1 до 9999."); return; }
            string name = NexusAdvancedData.CleanName(_itemCustomName, 40);
            string description = NexusAdvancedData.CleanDescription(_itemCustomDescription, 480);
            if ((name.Length > 0 || description.Length > 0) && entry.MaxStack > 1) { _status = T("Custom names require max stack 1.", "Своё имя требует размера стака 1."); return; }
            int quality = Mathf.Clamp(_itemQuality, 1, entry.MaxQuality);
            Action add = () =>
            {
                object inventory = GetPlayerInventory();
                if (inventory == null) { _status = T("Inventory unavailable.", "Инвентарь недоступен."); return; }
                InventoryAddResult result = AddItemBatches(inventory, entry, amount, quality, name, description);
                if (result.Added > 0) RecordNexusHistory("item", entry.PrefabName, result.Added, quality, 1, name, description);
                if (result.Added == amount)
                {
                    ResetItemAmountAfterSuccessfulAdd();
                    RebuildNativeHud();
                    _status = T("Added to inventory: ", "Добавлено в инвентарь: ") + GetItemDisplayName(entry) + " ×" + amount;
                }
                else
                    _status = T("Added ", "Добавлено ") + result.Added + "/" + amount + ". " + result.Reason;
            };
            if (!AuthorizeLocal(add, "add item " + entry.PrefabName + " x" + amount + " quality=" + quality +
                                     (name.Length > 0 ? " name=" + name : string.Empty))) return;
            add();
        }

        /// <summary>
        /// A whole number from 1 to 9999, in invariant digits; surrounding spaces are allowed.
        /// </summary>
        private static bool TryParseItemAmount(string text, out int amount)
        {
            if (int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && amount >= 1 && amount <= 9999) return true;
            amount = 0;
            return false;
        }

        /// <summary>
        /// Sets every item that uses durability to its maximum; the count is of items changed.
        /// </summary>
        private void RepairInventory()
        {
            if (!AuthorizeLocal(RepairInventory, "repair inventory items")) return;
            object inventory = GetPlayerInventory();
            if (inventory == null) { _status = T("Inventory unavailable.", "Инвентарь недоступен."); return; }
            int repaired = 0;
            foreach (ItemDrop.ItemData item in GetInventoryItems(inventory))
            {
                if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            _status = T("Items repaired: ", "Починено предметов: ") + repaired;
        }

        /// <summary>
        /// Raises every stackable item to its max stack size; the count is of stacks changed.
        /// </summary>
        private void MaximizeInventoryStacks()
        {
            if (!AuthorizeLocal(MaximizeInventoryStacks, "fill inventory stacks")) return;
            object inventory = GetPlayerInventory();
            if (inventory == null) { _status = T("Inventory unavailable.", "Инвентарь недоступен."); return; }
            int filled = 0;
            foreach (ItemDrop.ItemData item in GetInventoryItems(inventory))
            {
                int maximum = item.m_shared.m_maxStackSize;
                if (maximum > 1 && item.m_stack < maximum) { item.m_stack = maximum; filled++; }
            }
            _status = T("Stacks filled: ", "Заполнено стаков: ") + filled;
        }
    }
}
