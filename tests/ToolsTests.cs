/*
 * Tests the kits, history, radar, diagnostics, saved data file and legacy tools window by typing
 * host commands and checking the screen text, the clipboard (GUIUtility.systemCopyBuffer) and the
 * JSON data file. Kit and Part build kit JSON by string concatenation, and Import puts it on the
 * clipboard and clicks Import JSON. Several tests write the data file or config before starting,
 * so start-up loading, recovery and migration are what gets checked. EngineHost.Reset between two
 * starts keeps the files on disk, so a restart reads what the first run saved.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>Tools: kits, history, radar, diagnostics, the saved data file and the legacy tools window.</summary>
    public class ToolsTests : HostTest
    {
        private string Config => Path.Combine(Folder, "BepInEx", "config");
        /// <summary>
        /// The plug-in's saved data file; its sibling .bak, .corrupt and .legacy-format1.json files
        /// are checked next to it.
        /// </summary>
        private string DataFile => Path.Combine(Config, "SelnoVan.ValheimNexus.Advanced.json");

        /// <summary>Runs the commands, then shows the screen once the status line has refreshed.</summary>
        private string Screen(params string[] commands) => Run(commands.Concat(new[] { "wait 0.3", "screen" }).ToArray());

        /// <summary>
        /// Opens the HUD, then Tools, then Equipment kits before running the caller's commands.
        /// </summary>
        private string Kits(params string[] commands) => Screen(new[] { "key F6", "click Tools", "click Equipment kits" }.Concat(commands).ToArray());

        /// <summary>
        /// Values are inserted without escaping, so a caller can pass a JSON escape as the name
        /// text, as the control-character kit name test does.
        /// </summary>
        private static string Part(string prefab, int count, int quality = 1, string name = "") =>
            "{\"PrefabId\":\"" + prefab + "\",\"Count\":" + count + ",\"Quality\":" + quality + ",\"CustomName\":\"" + name + "\"}";

        private static string Kit(string name, params string[] parts) => "{\"Name\":\"" + name + "\",\"Items\":[" + string.Join(",", parts) + "]}";

        private string Import(string json)
        {
            // Import reads the kit from the clipboard, so the JSON is placed there first.
            GUIUtility.systemCopyBuffer = json;
            return Screen("click Import JSON");
        }

        [Fact]
        public void KitsAreCreatedSelectedDuplicatedRenamedAndDeleted()
        {
            StartEnglish();
            Assert.Contains("Enter a kit name.", Kits("click Create kit"));
            // Create Starter, then duplicate it to get Starter (2); the next duplicate makes
            // Starter (3) and selects it.
            Screen("type New Starter", "click Create kit", "click Duplicate kit");
            string screen = Screen("click Duplicate kit");
            Assert.Contains("Starter (3) · 0/100", screen);
            Assert.Contains("<Starter (3)>", screen);
            // ◀ moves back to Starter (2), which the rename then turns into Tools and the delete
            // removes.
            Assert.Contains("Starter (2) · 0/100", Screen("click ◀"));
            screen = Screen("type Starter Tools", "click Rename");
            Assert.Contains("Kit renamed.", screen);
            Assert.Contains("Tools · 0/100", screen);
            screen = Screen("click Delete kit");
            Assert.DoesNotContain("Tools ·", screen);
            Assert.Contains("Starter (3) · 0/100", screen);
            Assert.Contains("\"Name\":\"Starter (3)\"", File.ReadAllText(DataFile));
            Assert.DoesNotContain("Tools", File.ReadAllText(DataFile));
            // Starter and Starter (3) remain; 23 more make 25 kits, and the next create is
            // refused.
            for (int i = 0; i < 23; i++) Run("type New K" + i, "click Create kit");
            Assert.Contains("Kit limit reached or saving is blocked.", Screen("type New Last", "click Create kit"));
            Assert.Contains("K22 · 0/100", Screen("click Duplicate kit"));
        }

        [Fact]
        public void AddToKitFromTheCatalogueGivesItsErrors()
        {
            StartEnglish();
            Assert.Contains("Select an item and create a kit first.", Screen("key F6", "click Weapons", "click Sword Iron", "click Add to kit"));
            Run("click Tools", "click Equipment kits", "type New Starter", "click Create kit");
            // "type 1 2" sets the count to 2 and "type Custom Blade" sets the custom name shown in
            // the row as [Blade].
            Assert.Contains("Item added to kit: Starter", Screen("click Catalogue", "click Weapons", "click Sword Iron", "type 1 2", "type Custom Blade", "click Add to kit"));
            // Cooked Meat stacks, so a custom name is refused.
            Assert.Contains("Custom names require max stack 1.", Screen("click Food", "click Cooked Meat", "type Custom Yum", "click Add to kit"));
            Assert.Contains("Enter a valid count first.", Screen("type Yum", "type 1 abc", "click Add to kit"));
            Assert.Contains("[Sword Iron ×2 · Q1 [Blade]]", Screen("click Tools"));
            // Importing a kit with 100 rows selects it, so adding one more row hits the row limit.
            Import(Kit("Full", Enumerable.Repeat(Part("Wood", 1), 100).ToArray()));
            Assert.Contains("Kit limit: 100 item rows.", Screen("click Catalogue", "click Food", "click Cooked Meat", "type abc 5", "click Add to kit"));
        }

        [Fact]
        public void KitPartsAreEditedSavedAndRemoved()
        {
            StartEnglish();
            Kits();
            Import(Kit("Starter", Part("SwordIron", 2), Part("CookedMeat", 30)));
            string screen = Screen("click Sword Iron");
            Assert.Contains("[Save item]", screen);
            // The quality field shows a limit of 4 for Sword Iron, so 5 is rejected while counts
            // take 1–9999.
            Assert.Contains("1 of 4", screen);
            Assert.Contains("Enter a value in 1–9999", Screen("type 2 0"));
            Assert.Contains("Enter a value in 1–4", Screen("type 1 5"));
            screen = Screen("type 2 3", "type 1 4", "type Custom Blade", "type description Sharp", "click Save item");
            Assert.Contains("Kit item updated.", screen);
            Assert.Contains("[Sword Iron ×3 · Q4 [Blade]]", screen);
            Assert.Contains("\"CustomDescription\":\"Sharp\"", File.ReadAllText(DataFile));
            screen = Screen("click Cooked Meat", "type Custom Yum", "click Save item");
            Assert.Contains("Custom names and descriptions require max stack 1.", screen);
            // Removes the Cooked Meat row, leaving one row in Starter.
            screen = Screen("click × 4");
            Assert.DoesNotContain("Cooked Meat", screen);
            Assert.Contains("Starter · 1/100", screen);
        }

        [Fact]
        public void CaptureReplacesTheKitWithWhatThePlayerCarries()
        {
            StartEnglish();
            Kits();
            Import(Kit("Starter", Part("Coins", 5)));
            // Adds one sword and 120 wood, so capture counts 1 + 120 = 121 and drops the imported
            // Coins row.
            Run("click Catalogue", "click Weapons", "click Sword Iron", "click Add to inventory", "click Materials", "click Wood", "type 1 120", "click Add to inventory");
            // Equipped items are still captured.
            Host.Player.EquipItem(Host.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron"));
            string screen = Screen("click Tools", "click Capture inventory");
            Assert.Contains("Captured 121", screen);
            Assert.Contains("[Sword Iron ×1 · Q1]", screen);
            Assert.Contains("[Wood ×120 · Q1]", screen);
            Assert.DoesNotContain("Coins", screen);
        }

        [Fact]
        public void ApplyKitFillsTheInventoryAndRecordsItOrGivesItsMessage()
        {
            StartEnglish();
            Kits();
            Import(Kit("Starter", Part("SwordIron", 2, 3, "Blade"), Part("CookedMeat", 30)));
            // 2 swords + 30 meat = 32 items; the swords become two separate entries at quality 3,
            // and the meat splits into a stack of 20 and one of 10.
            Assert.Contains("Kit applied: Starter ×32", Screen("click Apply kit"));
            string world = Run("world");
            Assert.Contains("item SwordIron x1 q3", world);
            Assert.Contains("itemname.v1=Blade", world);
            Assert.Contains("item CookedMeat x20", world);
            string screen = Screen("click History");
            Assert.Contains("kit · Starter ×32", screen);

            Run("click Equipment kits");
            Import(Kit("Ghost", Part("Wood", 1), Part("Mjolnir", 1)));
            Assert.Contains("Missing prefab: Mjolnir", Screen("click Apply kit"));
            Import(Kit("Named", Part("Wood", 5, 1, "Logs")));
            Assert.Contains("Named stack is unsupported: Wood", Screen("click Apply kit"));
            // 600 + 401 = 1001, over the 1,000 items per action.
            Import(Kit("Heavy", Part("Wood", 600), Part("Coins", 401)));
            Assert.Contains("Kit exceeds 1,000 items per action.", Screen("click Apply kit"));
            Import(Kit("Armoury", Part("SwordIron", 40)));
            screen = Screen("click Apply kit");
            // Starter left 4 slots used, so 28 more swords fill the 32-slot inventory, and 12 of
            // the 40 are not added.
            Assert.Contains("Kit partially applied: 28/40. Inventory is full.", screen);
            Assert.Equal(32, Host.Player.GetInventory().GetAllItems().Count);
            Assert.Contains("kit · Armoury ×28", Screen("click History"));
        }

        [Fact]
        public void KitJsonIsCopiedImportedUnderAUniqueNameAndRejectedWithItsReason()
        {
            StartEnglish();
            Kits("type New Starter", "click Create kit", "click Catalogue", "click Weapons", "click Sword Iron", "click Add to kit", "click Tools");
            Run("click Copy JSON");
            Assert.Contains("\"Name\":\"Starter\"", GUIUtility.systemCopyBuffer);
            // Importing the copied JSON clashes with Starter, so it is saved as Starter (2).
            string screen = Screen("click Import JSON");
            Assert.Contains("Starter (2) · 1/100", screen);
            Assert.Contains("Saved data matches.", Screen("click Verify save"));

            Assert.Contains("Kit import rejected: Invalid kit JSON", Import("{\"Name\":\"Broken\",\"Items\":["));
            Assert.Contains("Kit import rejected: The clipboard is empty.", Import("  "));
            Assert.Contains("Kit import rejected: The text holds no kit.", Import("null"));
            Assert.Contains("Kit name must be 1-40 characters.", Import(Kit(new string('a', 41))));
            Assert.Contains("Kit name must be 1-40 characters.", Import(Kit("\\u0001")));
            Assert.Contains("Kit limit: 100 item rows.", Import(Kit("Big", Enumerable.Repeat(Part("Wood", 1), 101).ToArray())));
            Assert.Contains("#2: prefab ID must be 1-128 characters.", Import(Kit("Bad", Part("Wood", 1), Part(" ", 1))));
            Assert.Contains("#1: count must be 1-9999.", Import(Kit("Bad", Part("Wood", 10000))));
            Assert.Contains("#1: quality must be 1-10.", Import(Kit("Bad", Part("Wood", 1, 11))));
            Assert.Contains("#1: custom name is over 40 characters.", Import(Kit("Bad", Part("SwordIron", 1, 1, new string('n', 41)))));
            // The 262145 extra spaces push the text over the size limit for one kit.
            Assert.Contains("Kit import rejected: The text is too large for one kit.", Import(Kit("Big") + new string(' ', 262145)));
            // Only Starter and Starter (2) are in the file, so none of the rejected imports was
            // saved.
            Assert.Equal(2, File.ReadAllText(DataFile).Split("\"Name\"").Length - 1);

            // The last valid values pass; names are unique ignoring case, numbered from their base.
            Assert.Contains("starter (3) · 1/100", Import(Kit("starter (2)", Part(new string('p', 128), 9999, 10, new string('n', 40)))));
            Import(Kit(new string('x', 40)));
            // A second 40-character name is cut to 36 characters so that " (2)" keeps it at 40.
            Assert.Contains(new string('x', 36) + " (2) · 0/100", Import(Kit(new string('x', 40))));

            // Editing the file behind the plug-in's back makes verification fail.
            File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace("\"Starter\"", "\"Changed\""));
            Assert.Contains("Save verification failed: ", Screen("click Verify save"));
        }

        [Fact]
        public void HistoryListsNewestFirstFiltersPagesAndReusesWithoutSpawning()
        {
            Directory.CreateDirectory(Config);
            // 100 stored coin entries with counts 1–100; once two new actions are added, the
            // history still holds 100 entries, shown 8 per page over 13 pages.
            string old = string.Join(",", Enumerable.Range(0, 100).Select(i =>
                "{\"Kind\":\"item\",\"PrefabId\":\"Coins\",\"Count\":" + (i + 1) + ",\"Utc\":\"2020-01-01 00:00:00 UTC\"}"));
            File.WriteAllText(DataFile, "{\"Format\":2,\"History\":[" + old + "]}");
            StartEnglish();
            Run("key F6", "click Materials", "click Wood", "type 1 7", "click Add to inventory", "click Creatures", "click Boar", "type 1 2", "click In front");
            string screen = Screen("click Tools", "click History");
            Assert.Contains("Entries: 100 · 1/13", screen);
            Assert.True(screen.IndexOf("creature · Boar ×2") < screen.IndexOf("item · Wood ×7"));
            Assert.True(screen.IndexOf("item · Wood ×7") < screen.IndexOf("item · Coins ×1\n"));
            // The entries with counts 99 and 100 were dropped to make room, so paging to the end
            // never shows Coins ×99.
            Assert.DoesNotContain("Coins ×99", Screen(Enumerable.Repeat("click ▶ 2", 12).ToArray()));
            Assert.Contains("Entries: 1 · 1/1", Screen("type Filter Wood", "click Find"));
            screen = Screen("type Wood", "click Find", "click ▶");
            Assert.Contains("Items", screen);
            // 98 remaining coin entries plus the Wood entry give 99 items; the next ▶ shows the
            // single creature entry.
            Assert.Contains("Entries: 99 · 1/13", screen);
            screen = Screen("click ▶");
            Assert.Contains("Entries: 1 · 1/1", screen);
            Assert.Contains("creature · Boar ×2", screen);

            // Reuse only restores settings, so the boar count must be the same afterwards.
            int creatures = Run("world").Split("creature Boar").Length;
            screen = Screen("click Reuse");
            Assert.Contains("Settings restored. Review them before spawning.", screen);
            Assert.Contains("[In front [F7]]", screen);
            Assert.Contains("Prefab ID: Boar", screen);
            Assert.Contains("<2>", screen);
            Assert.Equal(creatures, Run("world").Split("creature Boar").Length);
            screen = Screen("click Tools", "click History", "click ◀", "click Reuse");
            Assert.Contains("Prefab ID: Wood", screen);
            Assert.Contains("<7>", screen);
            Assert.Contains("[Add to kit]", screen);

            // Removing Wood from ObjectDB and refreshing makes a reuse of the Wood entry fail.
            ObjectDB.instance.m_items.RemoveAll(go => go.name == "Wood");
            Run("click Refresh catalogues");
            Assert.Contains("Item is no longer registered.", Screen("click Tools", "click History", "click Reuse"));
        }

        [Fact]
        public void RadarComparesTheCataloguesWithTheSavedSnapshot()
        {
            StartEnglish();
            string screen = Screen("key F6", "click Tools", "click Radar", "click Compare catalogues");
            Assert.Contains("Baseline: —", screen);
            Assert.Contains("No baseline. Save a snapshot first.", screen);
            screen = Screen("click Save snapshot");
            Assert.Contains("Snapshot saved.", screen);
            Assert.Matches(@"Baseline: \d{4}-\d\d-\d\d \d\d:\d\d:\d\d UTC", screen);

            // Removing Coins, changing CookedMeat's max stack and adding 20 copies named
            // Resin0–Resin19 give +20 / -1 / changed 1 against the snapshot.
            ObjectDB.instance.m_items.RemoveAll(go => go.name == "Coins");
            ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 40;
            for (int i = 0; i < 20; i++)
            {
                GameObject copy = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"));
                copy.name = "Resin" + i;
                ObjectDB.instance.m_items.Add(copy);
            }
            screen = Screen("click Catalogue", "click Refresh catalogues", "click Tools", "click Radar", "click Compare catalogues");
            Assert.Contains("Nexus Radar: +20 / -1 / changed 1", screen);
            Assert.Contains("- item:Coins", Screen("click ▶"));
            Assert.Contains("2/2", Run("screen"));
            Assert.Contains("~ item:CookedMeat", Screen("click ◀"));
            Assert.Contains("+ item:Resin0", Run("screen"));
            Run("click Copy comparison");
            Assert.StartsWith("Nexus Radar: +20 / -1 / changed 1", GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void DiagnosticsReportsTheChosenItemPrefab()
        {
            StartEnglish();
            string screen = Screen("key F6", "click Tools", "click Diagnostics", "type Filter oo", "click Find");
            // Only the list part before the Run button is checked; the filter "oo" leaves
            // SwordIron out.
            Assert.DoesNotContain("SwordIron", screen.Split("[Run diagnostics]")[0]);
            screen = Screen("click ▶", "click Run diagnostics");
            Assert.Contains("Prefab ID: Wood", screen);
            Assert.Contains("Max stack: 50 | UI quality limit: 1", screen);
            Run("click Copy report");
            Assert.StartsWith("SelnoVan Nexus Doctor", GUIUtility.systemCopyBuffer);
            Assert.Contains("Prefab ID: Wood", GUIUtility.systemCopyBuffer);
            Assert.Contains("Nothing found.", Screen("type oo zzz", "click Find", "click Run diagnostics"));
        }
        [Fact]
        public void SavedDataComesBackAfterARestartAndEachSaveKeepsABackup()
        {
            StartEnglish();
            Kits("type New Starter", "click Create kit");
            string first = File.ReadAllText(DataFile);
            Screen("click Catalogue", "click Materials", "click Wood", "click Add to inventory", "click Tools", "click Radar", "click Save snapshot");
            // The .bak holds the state saved before the snapshot, which already had the item
            // history entry.
            Assert.Contains("\"History\":[{\"Kind\":\"item\"", File.ReadAllText(DataFile + ".bak"));
            EngineHost.Reset();
            StartEnglish();
            Assert.Contains("Starter · 0/100", Kits());
            Assert.Contains("item · Wood ×1", Screen("click History"));
            Assert.Matches(@"Baseline: \d{4}-", Screen("click Radar"));
            Assert.Contains("Nexus Radar: +0 / -0 / changed 0", Screen("click Compare catalogues"));
            // The history and snapshot saves changed the file after the first kit save.
            Assert.NotEqual(first, File.ReadAllText(DataFile));
        }

        [Fact]
        public void AnUnreadableFileBlocksSavingAndIsKeptAsItIs()
        {
            Directory.CreateDirectory(Config);
            // Truncated JSON makes the file unreadable; every save is blocked, the file stays
            // untouched and no .bak is made.
            File.WriteAllText(DataFile, "{\"Format\":2,\"Kits\":[");
            StartEnglish();
            Assert.Contains("Nexus Advanced primary state is unreadable: Invalid state JSON", Log.ToString());
            Assert.Contains("Kit limit reached or saving is blocked.", Kits("type New Starter", "click Create kit"));
            string screen = Screen("click Radar", "click Save snapshot");
            Assert.Contains("Nexus data could not be read; saving is disabled to protect your old data.", screen);
            Assert.DoesNotContain("Baseline: 2", screen);
            Assert.Contains("WARNING: Nexus data was not saved.", Screen("click Legacy tools window"));
            Assert.Equal("{\"Format\":2,\"Kits\":[", File.ReadAllText(DataFile));
            Assert.False(File.Exists(DataFile + ".bak"));

            // Other formats and a blank file are unreadable too; a readable .bak takes the primary's place.
            foreach (string text in new[] { "{\"Format\":3}", " ", "[]" })
            {
                EngineHost.Reset();
                File.WriteAllText(DataFile, text);
                // A readable .bak replaces each unreadable primary, and the unreadable text is
                // kept as .corrupt.
                File.WriteAllText(DataFile + ".bak", "{\"Format\":2,\"Kits\":[{\"Name\":\"Saved\"}]}");
                StartEnglish();
                Assert.Contains("Restored Nexus Advanced state from .bak", Log.ToString());
                Assert.Equal(text, File.ReadAllText(DataFile + ".corrupt"));
                Assert.Contains("Saved · 0/100", Kits());
            }
        }

        [Fact]
        public void ALegacyConfigValueIsMigratedAndAFormatOneFileIsArchived()
        {
            Directory.CreateDirectory(Config);
            // The legacy Data config value holds a format-1 state; start-up migrates it into the
            // data file as format 2 and makes a matching .bak.
            File.WriteAllText(Path.Combine(Config, "com.selnovan.valheimspawner.cfg"), "[General]\nDisplayLanguage = English\n[NexusAdvanced]\n" +
                "Data = {\"Format\":1,\"Kits\":[{\"Name\":\"Old\",\"Items\":[" + Part("Wood", 5) + "]}],\"History\":[],\"Snapshot\":[]}\n");
            Start();
            Assert.Contains("Migrating legacy Nexus Advanced configuration: 1 kits.", Log.ToString());
            Assert.StartsWith("{\"Format\":2,\"Kits\":[{\"Name\":\"Old\"", File.ReadAllText(DataFile));
            Assert.Equal(File.ReadAllText(DataFile), File.ReadAllText(DataFile + ".bak"));
            Assert.Contains("Old · 1/100", Kits());

            EngineHost.Reset();
            // A format-1 data file is archived unchanged as .legacy-format1.json on the first
            // save, and the saved file is then format 2.
            string legacy = "{\"Format\":1,\"Kits\":[{\"Name\":\"Old\",\"Items\":[]}],\"History\":[],\"Snapshot\":[]}";
            File.WriteAllText(DataFile, legacy);
            StartEnglish();
            Kits("type New Next", "click Create kit");
            Assert.Equal(legacy, File.ReadAllText(DataFile + ".legacy-format1.json"));
            Assert.StartsWith("{\"Format\":2,\"Kits\":[{\"Name\":\"Old\",\"Items\":[]},{\"Name\":\"Next\"", File.ReadAllText(DataFile));
            Assert.Equal(File.ReadAllText(DataFile), File.ReadAllText(DataFile + ".bak"));
        }

        [Fact]
        public void TheLegacyToolsWindowOpensOverTheHudWithItsTabs()
        {
            StartEnglish();
            Run("key F6", "click Weapons", "click Sword Iron", "type Count 2", "click Add to inventory");
            string screen = Screen("click Tools", "click Legacy tools window");
            Assert.DoesNotContain("[Catalogue]", screen);
            Assert.Contains("SELNOVAN  /  Tools", screen);
            Assert.Contains("[Back]", screen);
            Assert.Contains("[[ Doctor ]]", screen);
            Assert.Contains("Prefab ID: ArmorBronzeChest", Screen("click Run Diagnostics"));

            // Copy and import of Gear makes Gear (2), which the legacy window shows as (0/100).
            screen = Screen("click Kits", "type ValheimSpawner.KitName Gear", "click New Kit", "click Copy Kit JSON", "click Import Kit JSON");
            Assert.Contains("Gear (2) (0/100)", screen);
            Assert.Contains("Imported one kit. Verify its Prefab IDs before applying.", screen);
            Assert.Contains("Kits, History and Radar match the file on disk.", Screen("click Verify Saved Data"));
            GUIUtility.systemCopyBuffer = "{";
            Assert.Contains("Kit import rejected: Invalid kit JSON", Screen("click Import Kit JSON"));

            Assert.Contains("item | SwordIron ×2", Screen("click History"));
            // Reuse ends in the HUD catalogue with the item and its count, ready to add.
            screen = Screen("click Reuse");
            Assert.DoesNotContain("SELNOVAN  /", screen);
            Assert.Contains("Prefab ID: SwordIron\nCount\n<2>", screen);
            // 2 swords from the start plus 2 from the reused count give 4 item lines.
            Assert.Equal(4, Run("click Add to inventory", "world").Split("item SwordIron").Length - 1);
            // Back after typing in the History search leaves the spawn keys working.
            Run("click Creatures", "click Boar", "click Tools", "click Legacy tools window", "click History",
                "type ValheimNexus.HistorySearch Boar", "click Back", "click Catalogue", "key F7", "wait 0.3");
            Assert.Contains("creature Boar", Run("world"));
            Run("click Tools", "click Legacy tools window", "click History");
            screen = Screen("click Clear History");
            Assert.Contains("Matching entries: 0", screen);
            Assert.Contains("\"History\":[]", File.ReadAllText(DataFile));
            Assert.Contains("Snapshot saved.", Screen("click Radar", "click Save Snapshot"));
            Assert.Contains("Nexus Radar: +0 / -0 / changed 0", Screen("click Compare Catalogues"));

            // The language toggle switches the window's labels to Russian, and Назад then returns
            // to the HUD in that language.
            screen = Screen("click EN / RU");
            Assert.Contains("[Назад]", screen);
            Assert.Contains("[[ Радар ]]", screen);
            screen = Screen("click Назад");
            Assert.DoesNotContain("SELNOVAN  /", screen);
            Assert.Contains("[Старое окно инструментов]", screen);
        }
    }
}
