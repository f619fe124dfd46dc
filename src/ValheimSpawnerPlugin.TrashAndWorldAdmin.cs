/*
 * Keeps a one-slot undo trash for whole inventory stacks, tied to one world and character, and
 * applies server-side world settings for raids and forced weather. A dragged stack is written to a
 * save file keyed by the admin scope before it leaves the inventory. TickTrashContext reloads that
 * file when the scope changes, and RestoreTrashedItem puts the item back into a free slot and
 * deletes the file. The inventory GUI drag state and the inventory dimensions are reached through
 * reflection. Harmony patches on the random event system read _serverRaidsDisabled on the server,
 * and EnsureServerAdminState binds per-world config entries and loads the audit log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Data version passed to ItemData.Load when the saved item bytes are read back into a
        /// cloned item.
        /// </summary>
        private const Version.Item TrashItemDataVersion = (Version.Item)110;

        /// <summary>
        /// Moves a whole dragged stack from the local player's inventory into the trash slot and
        /// returns true only once the item is both saved and removed. The steps run in a fixed
        /// order so that each failure can be rolled back: unequip, clear the GUI drag, save the
        /// file, then remove. A failed removal restores the previous save and equips the item
        /// again.
        /// </summary>
        private bool MoveDraggedItemToTrash(object gui, Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i originalPosition)
        {
            // Refuses the drop unless the GUI drag state still names this exact item, inventory
            // and amount, and that amount is the whole stack. For example, dragging 20 of a 50
            // stack fails here because m_stack (50) differs from amount (20).
            if (!HasAdminAccess || item == null || inventory == null || inventory != GetPlayerInventory() ||
                !inventory.GetAllItems().Contains(item) || item.m_stack != amount ||
                ReadMember(gui, "m_dragItem") != item || ReadMember(gui, "m_dragInventory") != inventory ||
                ReadIntMember(gui, "m_dragAmount", 0) != amount)
            {
                _status = T("Inventory changed before the item could be moved.", "Инвентарь изменился до переноса предмета.");
                return false;
            }

            // The trash persists across sessions, so never accept the drop for a
            // character/world that could differ from the one being recorded.
            string scope;
            // If AdminScope throws, the scope is unknown; nothing has been changed yet, so the
            // item simply stays where it is.
            try { scope = AdminScope(); }
            catch { _status = T("Could not verify the current character and world.", "Не удалось проверить текущий мир и персонажа."); return false; }


            Player player = Player.m_localPlayer;
            bool equipped = false;
            try
            {
                // Equipped items are unequipped before removal, and equipped records this so that
                // every later failure path can equip the item again.
                equipped = player != null && player.IsItemEquiped(item);
                if (equipped)
                {
                    player.RemoveEquipAction(item);
                    player.UnequipItem(item, false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not unequip the item before trashing it: " + ex.Message);
                _status = T("The item stayed in your inventory.", "Предмет остался в инвентаре.");
                return false;
            }

            // The drag is cleared before any save or removal, so a failure here only has to undo
            // the unequip.
            if (!ClearInventoryGuiDrag(gui))
            {
                if (equipped && player != null)
                {
                    player.EquipItem(item, false);
                }
                _status = T("Could not safely finish the inventory drag.", "Не удалось безопасно завершить перетаскивание.");
                return false;
            }

            // The slot holds one item per scope file and the save below overwrites it, so the
            // earlier item and its scope are kept to rewind the file if removal fails.
            ItemDrop.ItemData previousTrash = _trashedItem;
            string previousScope = _trashScope;
            // Saving comes before removal, so a failed write leaves the item in the inventory and
            // nothing is lost.
            if (!TrySaveTrashItem(item, scope))
            {
                if (equipped && player != null)
                {
                    player.EquipItem(item, false);
                }
                _status = T("Could not save the undo item. It stayed in your inventory.", "Не удалось сохранить предмет для возврата. Он остался в инвентаре.");
                return false;
            }

            bool removed;
            try
            {
                removed = inventory.RemoveItem(item);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Inventory.RemoveItem raised while moving an item to trash: " + ex.Message);
                // RemoveItem may throw after the item has already been taken out, so success is
                // judged by whether the inventory still lists it.
                removed = !inventory.GetAllItems().Contains(item);
            }

            if (!removed)
            {
                // Rewinds the save file. With no earlier trash item, the new save is deleted;
                // otherwise the earlier item is written back under its own scope, or under the
                // current scope when that was null.
                if (previousTrash == null
                    ? !TryDeleteTrashSave(scope)
                    : !TrySaveTrashItem(previousTrash, previousScope ?? scope))
                {
                    Logger.LogWarning("Could not restore the previous trash save after an inventory removal failure.");
                }
                if (equipped && player != null)
                {
                    player.EquipItem(item, false);
                }
                _status = T("The item stayed in your inventory.", "Предмет остался в инвентаре.");
                return false;
            }

            // The in-memory slot switches to the new item only after removal succeeds, and the
            // earlier item is dropped from the slot.
            _trashedItem = item;
            _trashOriginalPosition = originalPosition;
            _trashScope = scope;
            // Marking the scope as loaded stops TickTrashContext from reading back the file that
            // was just written.
            _trashLoadedScope = scope;
            _status = T("Moved to trash. It can be returned until the next item replaces it.", "Предмет перемещён в корзину. Его можно вернуть, пока следующий стак не заменит его.");
            RefreshTrashControls();
            return true;
        }

        /// <summary>
        /// Handles the restore button. An empty slot only sets a status; otherwise the restore goes
        /// through AuthorizeLocal with a label naming the prefab and the stack size, e.g. "restore
        /// item from trash Wood x50". The item and position are captured now, and the core method
        /// checks again that the item is still the one in the slot.
        /// </summary>
        private void RestoreTrashedItem()
        {
            ItemDrop.ItemData item = _trashedItem;
            if (item == null)
            {
                _status = T("The trash slot is empty.", "Корзина пуста.");
                return;
            }
            // m_dropPrefab can be null, so the audit label falls back to a generic word.
            string name = item.m_dropPrefab == null ? "item" : item.m_dropPrefab.name;
            if (!AuthorizeLocal(() => RestoreTrashedItemCore(item, _trashOriginalPosition), "restore item from trash " + name + " x" + item.m_stack))
            {
                return;
            }
            // The core runs here only when AuthorizeLocal returns true.
            RestoreTrashedItemCore(item, _trashOriginalPosition);
        }

        /// <summary>
        /// Puts the trash item back into the player's inventory, then clears the slot and its save
        /// file. It refuses unless the caller has admin access and either runs on the server or is
        /// inside an approved local execution. The item must still be the current trash item, so a
        /// stale captured item cannot be restored after the slot has changed.
        /// </summary>
        private void RestoreTrashedItemCore(ItemDrop.ItemData item, Vector2i originalPosition)
        {
            Inventory inventory = GetPlayerInventory() as Inventory;
            if (!HasAdminAccess || ((!IsServer() && !_executingApprovedLocal) || item == null || item != _trashedItem ||
                inventory == null || item.m_stack < 1))
            {
                _status = T("The trash item is no longer available.", "Предмет из корзины больше недоступен.");
                return;
            }

            // Prefers the cell the stack came from. (-1,-1) means the grid has no empty cell or
            // its size could not be read.
            Vector2i targetPosition = FindEmptyInventoryPosition(inventory, originalPosition);
            bool added = false;
            if (targetPosition.x >= 0 && targetPosition.y >= 0)
            {
                int originalStack = item.m_stack;
                added = AddItemAtEmptyPosition(inventory, item, originalStack, targetPosition);
            }
            else if (!(ReadMember(item, "m_customData") is IDictionary<string, string> customData && customData.Count > 0))
            {
                int originalStack = item.m_stack;
                if (inventory.CanAddItem(item, originalStack))
                {
                    added = inventory.AddItem(item);
                }
            }

            if (!added)
            {
                _status = T("No free inventory slot. The item remains in the trash.", "В инвентаре нет свободного места. Предмет остался в корзине.");
                return;
            }

            _trashedItem = null;
            // The scope is read again rather than taken from _trashScope, so the file deleted
            // belongs to the world and character loaded now.
            _trashScope = AdminScope();
            _trashLoadedScope = _trashScope;
            // If the delete fails, the player is pointed to the log. _trashLoadedScope already
            // equals this scope, so TickTrashContext does not reload the file while the scope
            // stays current.
            if (TryDeleteTrashSave(_trashScope))
            {
                _status = T("Item returned to your inventory.", "Предмет возвращён в инвентарь.");
            }
            else
            {
                _status = T("Item returned, but its saved undo copy could not be cleared. Check the game log.", "Предмет возвращён, но сохранённую копию корзины удалить не удалось. Проверьте игровой журнал.");
            }
            RefreshTrashControls();
        }

        /// <summary>
        /// Matches the trash widgets to _trashedItem. It does nothing until the drop target, label
        /// and icon exist; the restore button is optional and is enabled only while an item is
        /// held.
        /// </summary>
        private void RefreshTrashControls()
        {
            if (_trashDropTarget == null || _trashItemLabel == null || _trashItemIcon == null)
            {
                return;
            }

            ItemDrop.ItemData item = _trashedItem;
            if (item == null)
            {
                _trashItemIcon.enabled = false;
                _trashItemIcon.sprite = null;
                _trashItemLabel.alignment = TextAnchor.MiddleCenter;
                _trashItemLabel.text = T("Drop a full stack here", "Перетащите сюда весь стак");
            }
            else
            {
                _trashItemIcon.enabled = true;
                _trashItemIcon.sprite = item.GetIcon();
                _trashItemLabel.alignment = TextAnchor.MiddleLeft;
                // Shows the name on the first line and the count on the second, e.g. a 50 stack
                // reads "Wood", then "×50  ·  Return until replaced".
                _trashItemLabel.text = TrashItemDisplayName(item) + "\n×" + item.m_stack + "  ·  " + T("Return until replaced", "Можно вернуть до замены");
            }
            if (_trashRestoreButton != null)
            {
                _trashRestoreButton.interactable = item != null;
            }
        }

        /// <summary>
        /// Picks the display name in this order: the custom name, the shared name token, the prefab
        /// name, then "Item". The localized text is used only when it is non-blank and differs from
        /// its input, so a token that comes back unchanged is shown as it is.
        /// </summary>
        private string TrashItemDisplayName(ItemDrop.ItemData item)
        {
            string custom = ReadCustomItemName(item);
            if (!string.IsNullOrWhiteSpace(custom))
            {
                return custom;
            }

            string name = item == null ? null : item.m_shared?.m_name;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = item == null || item.m_dropPrefab == null ? "Item" : item.m_dropPrefab.name;
            }
            string localized = Localization.instance == null ? null : Localization.instance.Localize(name);
            return string.IsNullOrWhiteSpace(localized) || localized == name ? name : localized;
        }

        /// <summary>
        /// Ties the trash to the current admin scope. A scope change drops the in-memory item, and
        /// each scope's save file is loaded at most once. _trashLoadedScope marks a scope as
        /// handled: it stays unset while ObjectDB is missing so that a later call retries, but it
        /// is set after a failed load so that a bad file is not read again on every call.
        /// </summary>
        private void TickTrashContext()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null)
            {
                return;
            }

            string scope;
            try
            {
                scope = AdminScope();
            }
            catch
            {
                return;
            }

            if (_trashScope != null && !string.Equals(_trashScope, scope, StringComparison.Ordinal))
            {
                // Never carry one character/world's pending undo item into another.
                _trashedItem = null;
            }
            _trashScope = scope;

            if (string.Equals(_trashLoadedScope, scope, StringComparison.Ordinal))
            {
                return;
            }
            // A scope that does not parse can have no file, so it is marked as handled with
            // nothing loaded.
            if (!TryGetTrashSavePath(scope, out string path, out string worldId, out string playerId))
            {
                _trashLoadedScope = scope;
                return;
            }
            if (!File.Exists(path))
            {
                _trashLoadedScope = scope;
                RefreshTrashControls();
                return;
            }
            // The prefab lookup needs ObjectDB; the scope is left unmarked so the load is retried
            // once ObjectDB exists.
            if (ObjectDB.instance == null)
            {
                return;
            }
            if (TryLoadTrashItem(path, worldId, playerId, out ItemDrop.ItemData item, out Vector2i origin))
            {
                _trashedItem = item;
                _trashOriginalPosition = origin;
                Logger.LogInfo("Restored the saved trash undo item for the current world and character.");
            }
            _trashLoadedScope = scope;
            RefreshTrashControls();
        }

        /// <summary>
        /// Writes the item as five newline-separated lines: the header, the world id, the player
        /// id, the Base64 prefab name and the Base64 item bytes. The text goes to a .tmp file first
        /// and is then swapped onto the real path, so an interrupted write does not replace a good
        /// save; the temp file is removed on failure. Returns false without throwing, so the caller
        /// can keep the item.
        /// </summary>
        private bool TrySaveTrashItem(ItemDrop.ItemData item, string scope)
        {
                        if (item == null || item.m_dropPrefab == null)
            {
                Logger.LogWarning("Trash persistence requires an item prefab; the item was not removed.");
                return false;
            }
            if (!TryGetTrashSavePath(scope, out string path, out string worldId, out string playerId))
            {
                return false;
            }

            string temp = path + ".tmp";
            try
            {
                var package = new ZPackage();
                item.Save(package);
                byte[] data = package.GetArray();
                // Empty or oversized raw item bytes are refused before any encoding.
                if (data == null || data.Length < 1 || data.Length > MaxTrashSaveBytes)
                {
                    return false;
                }

                string[] lines =
                {
                    TrashSaveHeader,
                    worldId,
                    playerId,
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.m_dropPrefab.name)),
                    Convert.ToBase64String(data)
                };
                // The load limits the whole file, so Base64 growth past the limit fails here,
                // before the item is removed.
                string text = string.Join("\n", lines);
                if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxTrashSaveBytes)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save for a scope uses
                // Move instead.
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not persist the trash undo item: " + ex.Message);
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Reads a file written by TrySaveTrashItem and rebuilds the item. Any size, header, owner,
        /// Base64, prefab or rebuild problem throws, and the catch turns that into false while
        /// leaving the file on disk. originalPosition stays (-1,-1) unless loading succeeds.
        /// </summary>
        private bool TryLoadTrashItem(string path, string expectedWorldId, string expectedPlayerId,
            out ItemDrop.ItemData item, out Vector2i originalPosition)
        {
            item = null;
            originalPosition = new Vector2i(-1, -1);
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < 32 || info.Length > MaxTrashSaveBytes)
                {
                    throw new InvalidDataException("Trash save has an invalid size.");
                }
                // Splitting on both CR and LF with empty entries dropped also accepts CRLF line
                // endings; the exact count of five then rejects a file with a missing or extra
                // field.
                string[] lines = File.ReadAllText(path, System.Text.Encoding.UTF8)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The ids in the file must equal those parsed from the current scope, so a file
                // from another world or character is refused.
                if (lines.Length != 5 || lines[0] != TrashSaveHeader || lines[1] != expectedWorldId ||
                    lines[2] != expectedPlayerId)
                {
                    throw new InvalidDataException("Trash save header or owner scope does not match.");
                }

                string prefabName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[3]));
                byte[] data = Convert.FromBase64String(lines[4]);
                if (string.IsNullOrWhiteSpace(prefabName) || data.Length < 1 || data.Length > MaxTrashSaveBytes)
                {
                    throw new InvalidDataException("Trash save item data is invalid.");
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    throw new InvalidDataException("The saved item prefab is not available in this game profile.");
                }

                ItemDrop.ItemData reconstructed = drop.m_itemData.Clone();
                // Deserialize into the already cloned and initialized ItemData,
                // matching the game's own item load path.
                var package = new ZPackage(data);
                ItemDrop.ItemData.Load(package, reconstructed, TrashItemDataVersion);
                // The prefab is set after Load so that the item refers to the prefab found by its
                // saved name.
                reconstructed.m_dropPrefab = prefab;
                if (reconstructed.m_shared == null || reconstructed.m_stack < 1)
                {
                    throw new InvalidDataException("The saved item could not be reconstructed.");
                }
                item = reconstructed;
                // The restore position comes from the grid position stored inside the item bytes.
                originalPosition = reconstructed.m_gridPos;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not load the saved trash undo item; the save file was kept: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the scope's save and any leftover temp file. Returns true only if the main file
        /// is gone afterwards, and false for a scope that does not parse or when a delete throws.
        /// </summary>
        private bool TryDeleteTrashSave(string scope)
        {
                        if (!TryGetTrashSavePath(scope, out string path, out _, out _))
            {
                return false;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                string temp = path + ".tmp";
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not clear the saved trash undo item: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses a scope of the form Admin.&lt;16 hex&gt;.&lt;16 hex&gt; into the world id, the
        /// player id and the save path under the config folder. Any other shape, including null,
        /// returns false with all three outputs null. For example,
        /// "Admin.00000000000000AB.FFFFFFFFFFFFFFFF" yields a file named
        /// Trash-00000000000000AB-FFFFFFFFFFFFFFFF.dat.
        /// </summary>
        private static bool TryGetTrashSavePath(string scope, out string path, out string worldId, out string playerId)
        {
            path = null;
            worldId = null;
            playerId = null;
            string[] parts = (scope ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.None);

            if (parts.Length != 3 || parts[0] != "Admin" || parts[1].Length != 16 || parts[2].Length != 16)
            {
                return false;
            }
            // Both parts have length 16, so one loop checks both of them; hex-only ids keep path
            // characters out of the file name.
            for (int i = 0; i < parts[1].Length; i++)
            {
                if (!Uri.IsHexDigit(parts[1][i]) || !Uri.IsHexDigit(parts[2][i]))
                {
                    return false;
                }
            }

            worldId = parts[1];
            playerId = parts[2];
            path = Path.Combine(Paths.ConfigPath, "NexusAdminTrash", "Trash-" + worldId + "-" + playerId + ".dat");
            return true;
        }

        // The single inventory GUI instance, or null before it is created or
        // while it is shut down.
        private static object GetInventoryGuiInstance()
        {
            Type type = FindType("InventoryGui");
            if (type == null)
            {
                return null;
            }
            try
            {
                // Looks for a static field named instance first, then a static property; any
                // reflection error gives null.
                FieldInfo field = type.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(null);
                }
                PropertyInfo property = type.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                return property == null ? null : property.GetValue(null, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ends the GUI drag by calling SetupDragItem with no item and no inventory, then refreshes
        /// the crafting panel if that method exists. Returns false when the GUI is null,
        /// SetupDragItem is not found, or either call throws, so the caller can undo its unequip.
        /// </summary>
        private static bool ClearInventoryGuiDrag(object gui)
        {
            if (gui == null)
            {
                return false;
            }
            MethodInfo setup = AccessTools.Method(gui.GetType(), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
            if (setup == null)
            {
                return false;
            }
            try
            {
                setup.Invoke(gui, new object[] { null, null, 1 });
                MethodInfo update = AccessTools.Method(gui.GetType(), "UpdateCraftingPanel", new[] { typeof(bool) });
                if (update != null)
                {
                    update.Invoke(gui, new object[] { false });
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the preferred cell when it lies inside the grid and is empty. Otherwise it
        /// returns the first empty cell, scanning row by row from the top-left, and (-1,-1) if
        /// there is none. For example, on an 8x4 grid where (2,1) is taken and (0,0) is free, a
        /// preferred (2,1) yields (0,0).
        /// </summary>
        private static Vector2i FindEmptyInventoryPosition(Inventory inventory, Vector2i preferred)
        {
            int width = ReadInventoryDimension(inventory, "GetWidth");
            int height = ReadInventoryDimension(inventory, "GetHeight");
            if (width <= 0 || height <= 0)
            {
                return new Vector2i(-1, -1);
            }
            if (preferred.x >= 0 && preferred.y >= 0 && preferred.x < width && preferred.y < height &&
                inventory.GetItemAt(preferred.x, preferred.y) == null)
            {
                return preferred;
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Calls a parameterless size getter by name. A missing method or any failure returns 0,
        /// which FindEmptyInventoryPosition treats as having no free cell.
        /// </summary>
        private static int ReadInventoryDimension(Inventory inventory, string methodName)
        {
            MethodInfo method = AccessTools.Method(inventory.GetType(), methodName, Type.EmptyTypes);
            if (method == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt32(method.Invoke(inventory, null));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Calls the five-argument AddItem overload that places the stack at a given cell. Returns
        /// false when that overload is not found.
        /// </summary>
        private static bool AddItemAtEmptyPosition(Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i position)
        {
            MethodInfo method = AccessTools.Method(inventory.GetType(), "AddItem", new[]
                { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
            if (method == null)
            {
                return false;
            }
            try
            {
                return Convert.ToBoolean(method.Invoke(inventory, new object[] { item, amount, position.x, position.y, false }));
            }
            catch
            {
                // Treat a fully consumed source stack as handled rather than doubling.
                return item.m_stack <= 0;
            }
        }

        /// <summary>
        /// Hooks three RandEventSystem methods found by name; a method that cannot be found is
        /// skipped, and the other patches still apply.
        /// </summary>
        private void InstallWorldAdminPatches()
        {
            MethodInfo getPossibleEvents = AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents");
            MethodInfo updateForcedEvents = AccessTools.Method(typeof(RandEventSystem), "UpdateForcedEvents");
            MethodInfo startRandomEvent = AccessTools.Method(typeof(RandEventSystem), "StartRandomEvent");
            if (getPossibleEvents != null)
            {
                _harmony.Patch(getPossibleEvents, postfix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(FilterSuppressedRaidChoices)));
            }
            if (updateForcedEvents != null)
            {
                _harmony.Patch(updateForcedEvents, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(SuppressForcedRaidUpdate)));
            }
            if (startRandomEvent != null)
            {
                _harmony.Patch(startRandomEvent, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(SuppressRandomRaidStart)));
            }
        }

        /// <summary>
        /// Postfix that empties the candidate list for random events on the server while raids are
        /// disabled, so none of them can be chosen.
        /// </summary>
        private static void FilterSuppressedRaidChoices(ref List<KeyValuePair<RandomEvent, Vector3>> __result)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (__result != null && plugin != null && plugin._serverRaidsDisabled &&
                ZNet.instance != null && ZNet.instance.IsServer())
            {
                __result.Clear();
            }
        }

        /// <summary>
        /// Prefix that returns false, skipping the original, only when raids are disabled on the
        /// server and the current forced event matches an entry in m_events that has m_random set.
        /// In every other case, including a reflection error, the original runs.
        /// </summary>
        private static bool SuppressForcedRaidUpdate(RandEventSystem __instance)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            if (plugin == null || !plugin._serverRaidsDisabled ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return true;
            }

            try
            {
                string forcedName = AccessTools.Method(typeof(RandEventSystem), "GetForcedEvent")?.Invoke(__instance, null) as string;
                var events = AccessTools.Field(typeof(RandEventSystem), "m_events")?.GetValue(__instance) as List<RandomEvent>;
                return string.IsNullOrEmpty(forcedName) || events == null || !events.Any(e => e != null && e.m_name == forcedName && e.m_random);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Prefix that skips StartRandomEvent on the server while raids are disabled; on clients,
        /// or with raids enabled, the original runs.
        /// </summary>
        private static bool SuppressRandomRaidStart(RandEventSystem __instance)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            return plugin == null || !plugin._serverRaidsDisabled ||
                ZNet.instance == null || !ZNet.instance.IsServer();
        }

        /// <summary>
        /// Runs only on the server. When the world UID changes, it binds the per-world config
        /// entries, loads their values and resets the per-session admin state. The audit log is
        /// read at most once for this plugin instance, and the weather is then pushed.
        /// </summary>
        private void EnsureServerAdminState()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // X16 writes the UID as 16 uppercase hex digits, e.g. a UID of 255 gives the section
            // ServerAdmin.00000000000000FF.
            string scope = "ServerAdmin." + ZNet.instance.GetWorldUID().ToString("X16");
            if (scope != _serverStateScope)
            {
                _serverStateScope = scope;
                _savedRaidSuppression = Config.Bind(scope, "RaidsDisabled", false,
                    "Stops the active raid and suppresses future raids for this world.");
                _savedForcedWeather = Config.Bind(scope, "ForcedWeather", string.Empty,
                    "Empty means dynamic weather; otherwise the selected Valheim environment name.");
                _savedTeleportLocations = Config.Bind(scope, "TeleportLocations", "v1",
                    "Shared Nexus teleport points and display-name overrides for this world.");
                _serverRaidsDisabled = _savedRaidSuppression.Value;
                _serverForcedWeather = _savedForcedWeather.Value ?? string.Empty;
                LoadTeleportLocations(_savedTeleportLocations.Value);
                // Clearing the last applied weather makes ApplyServerWeather push the loaded
                // setting, even if it equals the previous world's setting.
                _lastAppliedWeather = null;
                _adminReturnPositions.Clear();
                _serverFrozenPlayers.Clear();
                _targetLocalFrozen = false;
                _playerReturnAvailable = _returnAvailable = false;
                DestroyPlayerReturnPrompt();
                ApplyRaidSuppression();
            }

            if (!_auditLoaded)
            {
                _auditLoaded = true;
                _auditFilePath = Path.Combine(Paths.ConfigPath, "SelnoVan.ValheimNexus.AdminAudit.log");
                try
                {
                    if (File.Exists(_auditFilePath))
                    {
                        // Keeps only the last AuditMaxEntries non-blank lines in memory.
                        _serverAuditEntries.AddRange(File.ReadAllLines(_auditFilePath).Where(line => !string.IsNullOrWhiteSpace(line)).TakeLast(AuditMaxEntries));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not load Nexus admin audit log: " + ex.Message);
                }
            }

            ApplyServerWeather();
        }

        /// <summary>
        /// Stores the given weather and raid flag. Only non-server peers apply the weather here;
        /// the server applies its own through EnsureServerAdminState and ExecuteWeatherAction.
        /// </summary>
        private void ApplySyncedWorldAdminState(string weather, bool raidsDisabled)
        {
            _serverForcedWeather = weather ?? string.Empty;
            _serverRaidsDisabled = raidsDisabled;
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                ApplyServerWeather();
            }
        }

        /// <summary>
        /// _lastAppliedWeather skips repeated calls. It is updated only when the setting is empty
        /// (dynamic) or names a known environment, so an unknown name is tried again on the next
        /// call.
        /// </summary>
        private void ApplyServerWeather()
        {
            if (EnvMan.instance == null || _lastAppliedWeather == _serverForcedWeather)
            {
                return;
            }
            try
            {
                if (_serverForcedWeather.Length == 0 || EnvMan.instance.m_environments.Any(e => e != null && e.m_name == _serverForcedWeather))
                {
                    EnvMan.instance.SetForceEnvironment(_serverForcedWeather);
                    _lastAppliedWeather = _serverForcedWeather;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not apply Nexus weather setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Environment names with duplicates removed case-sensitively, sorted ignoring case, with
        /// an empty entry first. When EnvMan is not ready, the list still holds that one empty
        /// entry.
        /// </summary>
        private IEnumerable<string> WeatherChoices()
        {
            List<string> list = EnvMan.instance?.m_environments?
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.m_name))
                .Select(e => e.m_name)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            list.Insert(0, string.Empty); // Valheim's dynamic weather option.
            return list;
        }

        /// <summary>
        /// Reads one string from the packet and sets it as the forced weather. It is refused when
        /// null, longer than 128 characters or not an environment name on this server, while an
        /// empty string selects dynamic weather. On success, message is empty and detail describes
        /// the choice, e.g. "weather dynamic".
        /// </summary>
        private bool ExecuteWeatherAction(ZPackage packet, out string message, out string detail)
        {
            message = "Invalid weather";
            detail = "weather";
            string weather = packet.ReadString();
            if (weather == null || weather.Length > 128 || EnvMan.instance == null)
            {
                return false;
            }
            if (weather.Length > 0 && !EnvMan.instance.m_environments.Any(e => e != null && e.m_name == weather))
            {
                message = "Weather is unavailable on the server";
                return false;
            }
            _serverForcedWeather = weather;
            if (_savedForcedWeather != null)
            {
                _savedForcedWeather.Value = weather;
            }
            ApplyServerWeather();
            TrySavePreferences();
            detail = "weather " + (weather.Length == 0 ? "dynamic" : weather);
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads one bool. True stops the current raid at once through ApplyRaidSuppression; false
        /// only clears the flag, and the patched hooks then let raids run again. The method returns
        /// true once the bool has been read.
        /// </summary>
        private bool ExecuteRaidAction(ZPackage packet, out string message, out string detail)
        {
            message = "Invalid raid setting";
            detail = "raids";
            bool disabled = packet.ReadBool();
            _serverRaidsDisabled = disabled;
            if (_savedRaidSuppression != null)
            {
                _savedRaidSuppression.Value = disabled;
            }
            if (disabled)
            {
                ApplyRaidSuppression();
            }
            TrySavePreferences();
            detail = disabled ? "stop current raid and disable future raids" : "enable raids";
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs only on the server while raids are disabled. It clears any forced event by setting
        /// an empty name, then resets the running random event; a failure is logged and leaves the
        /// event state as it was.
        /// </summary>
        private void ApplyRaidSuppression()
        {
            if (!_serverRaidsDisabled || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            RandEventSystem eventSystem = RandEventSystem.instance;
            if (eventSystem == null)
            {
                return;
            }
            try
            {
                // Revoke the current forced raid, not just the random scheduler.
                AccessTools.Method(typeof(RandEventSystem), "SetForcedEvent", new[] { typeof(string) })?.Invoke(eventSystem, new object[] { string.Empty });
                eventSystem.ResetRandomEvent();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not stop the active Valheim raid: " + ex.Message);
            }
        }
    }
}
