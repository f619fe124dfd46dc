/*
 * Tests the item side of the HUD. It covers browsing the catalogue by tab, type, search, page and
 * favourites, and adding items with an optional custom name and description. It also covers the
 * inventory tools, the carry-weight limit and the trash slot. Helpers read the config file, the
 * trash folder and the player's inventory, add extra item prefabs to both ObjectDB and ZNetScene,
 * and replay click-and-type sequences. Persistence is checked by calling Start again on the same
 * Folder, which builds a new host that reads the files the previous one wrote.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>Item catalogue, adding items, custom item text, inventory tools, carry weight and the trash.</summary>
    public class ItemsTests : HostTest
    {
        /// <summary>
        /// Lets 0.3 seconds of game time pass before reading the HUD.
        /// </summary>
        private string Screen() => Run("wait 0.3", "screen");
        private string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg");
        private string TrashFolder => Path.Combine(Folder, "BepInEx", "config", "NexusAdminTrash");
        private Inventory Inventory => Host.Player.GetInventory();
        /// <summary>
        /// Finds the first inventory item whose drop prefab has the given name, or null when none
        /// is left; tests use the null to show an item has gone.
        /// </summary>
        private ItemDrop.ItemData Item(string prefab) => Inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

        /// <summary>A further item prefab in the game's database, as a mod or a game update would bring.</summary>
        private static void AddItemPrefab(string prefab, ItemDrop.ItemData.ItemType type)
        {
            // The new prefab is parented beside the first existing item prefab and gets a network
            // view and an ItemDrop with a lowercase $item_ name and the chosen type. It is then
            // registered in both ZNetScene and ObjectDB; the test still clicks Refresh catalogues
            // before it shows up.
            var go = new GameObject(prefab);
            go.transform.SetParent(ObjectDB.instance.m_items[0].transform.parent, false);
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            // The drop prefab points back at the object itself, which is what Item matches on by
            // name.
            drop.m_itemData.m_dropPrefab = go;
            ZNetScene.instance.m_prefabs.Add(go);
            ObjectDB.instance.m_items.Add(go);
        }

        private void AddToInventory(string tab, string item, string count)
        {
            // Requires the HUD to be open on the catalogue; the count is typed into the Count
            // field before adding.
            Run("click " + tab, "click " + item, "type Count " + count, "click Add to inventory");
        }

        /// <summary>
        /// Assumes the HUD is closed, since F6 toggles it; it ends on the Inventory page with the
        /// game inventory shown beside the trash slot.
        /// </summary>
        private void OpenTrashPage() => Run("key F6", "click Admin", "click Inventory", "key Tab");

        /// <summary>
        /// Single throws unless exactly one handler named Nexus_TrashDropTarget exists under the
        /// GUI root.
        /// </summary>
        private static UIDragHandler TrashSlot() =>
            GUIManager.CustomGUIBack.GetComponentsInChildren<UIDragHandler>().Single(h => h.gameObject.name == "Nexus_TrashDropTarget");

        [Fact]
        public void CatalogueTabsSearchTypeAndFavouritesComeBackAfterARestart()
        {
            StartEnglish();
            Run("key F6");
            // Each tab holds exactly one of the five base items, shown alone on page 1 of 1.
            foreach (var (tab, shown) in new[] { ("Weapons", "Sword Iron"), ("Armor", "Armor Bronze Chest"), ("Food", "Cooked Meat"), ("Materials", "Wood"), ("Other", "Coins") })
            {
                string screen = Run("click " + tab, "wait 0.3", "screen");
                Assert.Contains(shown + "\n", screen);
                Assert.Contains("Found: 1  ·  1/1", screen);
            }
            // All mixes creatures and items, each row prefixed with its kind.
            string all = Run("click All", "wait 0.3", "screen");
            Assert.Contains("Creature · Boar", all);
            Assert.Contains("Weapons · Sword Iron", all);

            // Searching "wood" within Weapons finds nothing; All categories lifts the tab
            // restriction, so Wood appears.
            Assert.Contains("Nothing found", Run("click Weapons", "type Search wood", "wait 0.3", "screen"));
            string everywhere = Run("click All categories", "wait 0.3", "screen");
            Assert.Contains("[[+]  All categories]", everywhere);
            Assert.Contains("Wood\nWood]", everywhere);

            // Turns All categories back off, clears the search text and steps the type filter with
            // ▶ to One-handed weapon, where Sword Iron shows.
            string typed = Run("click All categories", "type wood ", "click ▶", "wait 0.3", "screen");
            Assert.Contains("One-handed weapon", typed);
            Assert.Contains("Sword Iron\nSwordIron]", typed);

            // Starring the sword stores an encoded entry under FavoriteItems; with Favorites on,
            // the Materials tab lists nothing.
            Run("click ☆ 2");
            Assert.Contains("FavoriteItems = U3dvcmRJcm9u", File.ReadAllText(ConfigFile));
            string favourites = Run("click Materials", "click Favorites", "wait 0.3", "screen");
            Assert.Contains("[Favorites ★]", favourites);
            Assert.Contains("Nothing found", favourites);

            // A new start reads the favourite back, so the sword shows a filled star; clicking it
            // removes the entry from the config.
            Start();
            string restarted = Run("key F6", "click Weapons", "wait 0.3", "screen");
            Assert.Contains("Sword Iron\nSwordIron]\n[★]", restarted);
            Run("click ★");
            Assert.DoesNotContain("U3dvcmRJcm9u", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void CataloguePagesHoldFortyAndTheTypeFilterKeepsToItsCategory()
        {
            StartEnglish();
            // Forty-four extra stones plus Wood make 45 materials; with the shield the catalogue
            // holds 50 items.
            for (int i = 0; i < 44; i++) AddItemPrefab("Stone" + i.ToString("00"), ItemDrop.ItemData.ItemType.Material);
            AddItemPrefab("ShieldWood", ItemDrop.ItemData.ItemType.Shield);
            Run("key F6", "click Refresh catalogues");
            Assert.Contains("Catalogue: 4 creatures, 50 items.", Screen());

            // Pages hold 40 rows: page 1 ends at Stone39, and page 2 holds the remaining 45 − 40 =
            // 5, Stone40 to Stone43 and Wood.
            string first = Run("click Materials", "wait 0.3", "screen");
            Assert.Contains("Found: 45  ·  1/2", first);
            Assert.Contains("\nStone39]", first);
            Assert.DoesNotContain("\nStone40]", first);
            string second = Run("click ▶ 2", "wait 0.3", "screen");
            Assert.Contains("Found: 45  ·  2/2", second);
            Assert.Contains("\nStone40]", second);
            Assert.Contains("\nWood]", second);
            // ▶ on the last page stays at 2/2, and ◀ goes back to 1/2.
            Assert.Contains("2/2", Run("click ▶ 2", "wait 0.3", "screen"));
            Assert.Contains("1/2", Run("click ◀ 2", "wait 0.3", "screen"));

            // Weapons now have two types: the chosen one hides the other, All categories ignores the choice.
            string shields = Run("click Weapons", "click ▶", "wait 0.3", "screen");
            // With the type set to One-handed weapon, the new shield is hidden.
            Assert.Contains("One-handed weapon", shields);
            Assert.DoesNotContain("\nShieldWood]", shields);
            // All categories ignores both tab and type, so all 44 stones match the search.
            Assert.Contains("Found: 44", Run("click All categories", "type Search Stone", "wait 0.3", "screen"));
        }

        [Fact]
        public void AddToInventorySplitsStacksStampsCustomTextRecordsHistoryAndResetsTheCount()
        {
            StartEnglish();
            Run("key F6");
            // 120 Wood splits into stacks of at most 50: 50, 50 and 20; after success the count
            // field goes back to 1.
            AddToInventory("Materials", "Wood", "120");
            string screen = Screen();
            Assert.Contains("Added to inventory: Wood ×120", screen);
            Assert.Contains("Count\n<1>", screen);
            Assert.Equal(new[] { 50, 50, 20 }, Inventory.GetAllItems().Select(i => i.m_stack));

            // The sword carries its quality, custom name and description into the item's data, as
            // the world summary shows.
            Run("click Weapons", "click Sword Iron", "type Quality 3", "type Custom Gram", "type description Old blade", "click Add to inventory");
            string world = Run("world");
            Assert.Contains("item SwordIron x1 q3 durability 300 at 3,0 com.selnovan.valheimnexus.itemname.v1=Gram com.selnovan.valheimnexus.itemdescription.v1=Old blade", world);
            // Each addition is recorded in the JSON history file with its kind, prefab, custom
            // text and count.
            string history = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.Advanced.json"));
            Assert.Contains("{\"Kind\":\"item\",\"PrefabId\":\"SwordIron\",\"CustomName\":\"Gram\",\"CustomDescription\":\"Old blade\"", history);
            Assert.Contains("\"Kind\":\"item\",\"PrefabId\":\"Wood\"", history);
            Assert.Contains("\"Count\":120", history);
        }

        [Fact]
        public void AddToInventoryRefusesBadCountsAndCustomTextOnStacksAndStopsAtAFullInventory()
        {
            StartEnglish();
            Run("key F6", "click Materials", "click Wood");
            // Empty, zero, non-numeric and negative counts all get the same refusal.
            foreach (string count in new[] { "", "0", "abc", "-5" })
            {
                Run("type Count " + count, "click Add to inventory");
                Assert.Contains("Enter a count from 1 to 9999.", Screen());
            }
            // A custom name on a stackable item is refused before anything is added, so the
            // inventory stays empty.
            Run("type Count 5", "type Custom Log", "click Add to inventory");
            Assert.Contains("Custom names require max stack 1.", Screen());
            Assert.Empty(Inventory.GetAllItems());

            // With the custom text cleared, 40 swords stop at 32 because each takes its own slot;
            // the count field keeps 40, and the history records 32.
            Run("type Custom ", "click Weapons", "click Sword Iron", "type Count 40", "click Add to inventory");
            string screen = Screen();
            Assert.Contains("Added 32/40. Inventory is full.", screen);
            Assert.Contains("Count\n<40>", screen);
            Assert.Equal(32, Inventory.GetAllItems().Count);
            Assert.Contains("\"Count\":32,", File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.Advanced.json")));
        }

        [Fact]
        public void CustomNameAndDescriptionShowInHoverTextAndInventoryTooltip()
        {
            StartEnglish();
            // The first sword gets a custom name and description; the second is added after both
            // fields are cleared.
            Run("key F6", "click Weapons", "click Sword Iron", "type Quality 2", "type Custom Gram", "type description Old blade", "click Add to inventory",
                "type Custom ", "type description ", "click Add to inventory");
            ItemDrop.ItemData named = Inventory.GetAllItems()[0], plain = Inventory.GetAllItems()[1];

            // Dropped on the ground, the custom name replaces the item name in both hover name and
            // hover text, with the quality in brackets.
            ItemDrop onGround = ItemDrop.DropItem(named, 1, Vector3.zero, Quaternion.identity);
            Assert.Equal("Gram", onGround.GetHoverName());
            Assert.StartsWith("Gram[2] \n[E]", onGround.GetHoverText());
            var tooltip = new GameObject("Tooltip").AddComponent<UITooltip>();
            // A tooltip built by an inventory grid uses the custom name as its topic and starts
            // with the custom description.
            new GameObject("Grid").AddComponent<InventoryGrid>().CreateItemTooltip(named, tooltip);
            Assert.Equal("Gram", tooltip.m_topic);
            Assert.StartsWith("Old blade\n", tooltip.m_text);

            // The plain sword keeps its localisation token and shows no custom description.
            ItemDrop plainDrop = ItemDrop.DropItem(plain, 1, Vector3.zero, Quaternion.identity);
            Assert.Equal("$item_sword_iron", plainDrop.GetHoverName());
            new GameObject("Grid").AddComponent<InventoryGrid>().CreateItemTooltip(plain, tooltip);
            Assert.Equal("$item_sword_iron", tooltip.m_topic);
            Assert.DoesNotContain("Old blade", tooltip.m_text);
        }

        [Fact]
        public void HealRepairAndFillStacks()
        {
            StartEnglish();
            Run("key F6");
            AddToInventory("Materials", "Wood", "70");
            AddToInventory("Weapons", "Sword Iron", "1");
            // The sword is worn down to 12 and health is lowered to 3, so each tool has something
            // to fix.
            Item("SwordIron").m_durability = 12f;
            Host.Player.SetHealth(3f);

            Run("click Admin", "click Inventory", "click Heal myself");
            Assert.Contains("Health restored.", Screen());
            Assert.Contains("health 10/10", Run("world"));
            // Repair restores the one damaged item to a durability of 200.
            Run("click Repair inventory");
            Assert.Contains("Items repaired: 1", Screen());
            Assert.Equal(200f, Item("SwordIron").m_durability);
            // Fill stacks tops up the one partial stack, turning 20 Wood into 50; the single sword
            // is left as it is.
            Run("click Fill stacks");
            Assert.Contains("Stacks filled: 1", Screen());
            Assert.Equal(new[] { 50, 50, 1 }, Inventory.GetAllItems().Select(i => i.m_stack));
        }

        [Fact]
        public void CarryWeightIsSetRefusedRestoredAfterARestartAndReset()
        {
            StartEnglish();
            // Setting 500 changes the effective limit at once.
            Run("key F6", "click Admin", "click Player", "type carry 500", "click Set");
            Assert.Contains("carry 500", Run("world"));
            Assert.Contains("Current effective limit: 500 kg", Screen());
            // 0, 10001 and non-numeric input are refused, and the limit stays 500.
            foreach (var (input, message) in new[] { ("0", "Carry weight must be between 1 and 10,000."), ("10001", "Carry weight must be between 1 and 10,000."), ("abc", "Enter a valid carry weight.") })
            {
                Run("type carry " + input, "click Set");
                Assert.Contains(message, Screen());
                Assert.Contains("carry 500", Run("world"));
            }

            // A new start keeps 500; Restore default sets 300, which also survives a new start.
            Start();
            Assert.Contains("carry 500", Run("world"));
            Run("key F6", "click Admin", "click Player", "click Restore default");
            Assert.Contains("carry 300", Run("world"));
            Start();
            Assert.Contains("carry 300", Run("world"));
        }

        [Fact]
        public void TabClosesTheInventoryWithTheHudClosedAndNotOnTheTrashPageUntilEscape()
        {
            StartEnglish();
            // With the HUD closed, Tab opens and closes the inventory.
            Assert.Contains("inventory window open", Run("key Tab", "world"));
            Assert.DoesNotContain("inventory window open", Run("key Tab", "world"));
            // On the trash page Tab does not close the inventory; Escape does, and the HUD stays
            // open.
            OpenTrashPage();
            Assert.True(InventoryGui.IsVisible());
            Assert.Contains("inventory window open", Run("key Tab", "world"));
            Assert.DoesNotContain("inventory window open", Run("key Escape", "world"));
            Assert.Contains("NEXUS ADMIN TOOLS", Run("screen"));
        }

        [Fact]
        public void TrashTakesAWholeStackReplacesItReturnsItAndKeepsItOverARestart()
        {
            StartEnglish();
            Run("key F6");
            AddToInventory("Materials", "Wood", "30");
            AddToInventory("Weapons", "Sword Iron", "1");
            // The sword is equipped so the test can check that trashing unequips it.
            Host.Player.EquipItem(Item("SwordIron"));
            Run("key F6");
            OpenTrashPage();
            // The trash file name joins the fixed hex part shown with the stable hash of "Host",
            // masked to 31 bits and written as 16 hex digits.
            string file = Path.Combine(TrashFolder, "Trash-000000005EED5EED-" + ("Host".GetStableHashCode() & 0x7fffffffL).ToString("X16") + ".dat");

            ItemDrop.ItemData trashed = Item("SwordIron");
            Assert.True(trashed.m_equipped);
            // Dropping the whole stack on the slot removes and unequips the item and writes the
            // trash file.
            Run("drag SwordIron Nexus_TrashDropTarget");
            Assert.Null(Item("SwordIron"));
            Assert.False(Host.Player.IsItemEquiped(trashed));
            Assert.True(File.Exists(file));
            Assert.Contains("$item_sword_iron\n×1  ·  Return until replaced]\n[Return from trash]", Screen());

            // On the trash page, dragging Wood outside trashes it instead of dropping it on the
            // ground; it replaces the sword, and the file now holds the wood.
            Run("drag Wood outside");
            Assert.Empty(Inventory.GetAllItems());
            Assert.DoesNotContain("ground Wood x30", Run("world"));
            Assert.Contains("$item_wood\n×30", Screen());
            Assert.Contains("V29vZA==", File.ReadAllText(file));

            // Return puts all 30 Wood back and deletes the file; the button caption then shows in
            // parentheses, as it does with an empty trash.
            Run("click Return from trash");
            Assert.Contains("Item returned to your inventory.", Screen());
            Assert.Contains("item Wood x30 q1 durability 100 at 0,0", Run("world"));
            Assert.False(File.Exists(file));
            Assert.Contains("(Return from trash)", Screen());

            // The trashed wood survives a new start and can still be returned.
            Run("drag Wood Nexus_TrashDropTarget");
            Start();
            OpenTrashPage();
            Assert.Contains("$item_wood\n×30", Screen());
            Run("click Return from trash");
            Assert.Contains("item Wood x30", Run("world"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void TrashRefusesPartStacksNoDragOtherInventoriesAndAReturnIntoAFullInventory()
        {
            StartEnglish();
            Run("key F6");
            AddToInventory("Materials", "Wood", "30");
            Run("key F6");
            OpenTrashPage();
            InventoryGui gui = InventoryGui.instance;

            // Dragging 10 of a 30-stack is refused.
            gui.SetupDragItem(Item("Wood"), Inventory, 10);
            TrashSlot().OnDrop();
            Assert.Contains("Drag the whole stack into the trash slot.", Screen());
            // With nothing being dragged, the drop is refused.
            gui.SetupDragItem(null, null, 1);
            TrashSlot().OnDrop();
            Assert.Contains("No item is being dragged.", Screen());
            // A stack from another inventory is refused as well; after all three refusals the 30
            // Wood is intact and no trash file exists.
            var chest = new Inventory("Chest", null, 2, 2);
            var chestWood = Item("Wood").Clone();
            chest.AddItem(chestWood);
            gui.SetupDragItem(chestWood, chest, chestWood.m_stack);
            TrashSlot().OnDrop();
            Assert.Contains("Only items from your own inventory can go into this trash slot.", Screen());
            Assert.Equal(30, Item("Wood").m_stack);
            Assert.False(Directory.Exists(TrashFolder) && Directory.GetFiles(TrashFolder).Length > 0);
            Assert.Contains("(Return from trash)", Screen());

            // Trashes the wood, closes the inventory and fills all 32 slots with swords, so the
            // return fails and the wood stays in its single trash file.
            Run("drag Wood Nexus_TrashDropTarget", "key Escape", "click Catalogue");
            AddToInventory("Weapons", "Sword Iron", "32");
            Run("click Admin", "click Inventory", "click Return from trash");
            Assert.Contains("No free inventory slot. The item remains in the trash.", Screen());
            Assert.Null(Item("Wood"));
            Assert.Single(Directory.GetFiles(TrashFolder));
        }
    }
}
