/*
 * Host-mode tests drive the spawner panel through the HostTest runner's text commands (key, click,
 * type, wait, screen, world), then check the rendered screen, the world dump, the live Character
 * list and the saved config file. Each test first starts the host, either with StartEnglish or by
 * writing a config and calling Start, and then opens the panel with F6. The helpers read back
 * spawned creatures and spawn-marker positions. Request calls the plugin's non-public world-action
 * entry point by reflection, so the server's own checks can be fed payloads the HUD would refuse
 * to build.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using SelnoVan.ValheimSpawner;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>The creature catalogue, favourites, spawning, spawn markers and kill nearby, in host mode.</summary>
    public class CreatureTests : HostTest
    {
        /// <summary>
        /// The plugin's config file under the test folder. Tests read it to confirm that a setting
        /// was saved, and some write it before Start so the plugin loads preset values.
        /// </summary>
        private string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg");

        /// <summary>
        /// Players are dropped and the remaining characters are matched by prefab name, so the
        /// result holds only spawned creatures of that prefab.
        /// </summary>
        private static Character[] Creatures(string prefab) =>
            Character.GetAllCharacters().Where(c => !c.IsPlayer() && ZNetScene.GetPrefabName(c.gameObject) == prefab).ToArray();

        /// <summary>
        /// Markers are found by their object-name prefix, in AllGameObjects order. One test
        /// compares them index by index with spawned creatures.
        /// </summary>
        private static Vector3[] Markers() => EngineHost.AllGameObjects.Where(g => g.name.StartsWith("Spawn preview ")).Select(g => g.transform.position).ToArray();

        /// <summary>
        /// Passes when the squared distance is below 1e-6, that is within 0.001 m; the failure
        /// message shows both vectors.
        /// </summary>
        private static void AssertAt(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).sqrMagnitude < 1e-6f, expected + " != " + actual);

        /// <summary>Sends a world action on the host as the HUD does, with a payload a player's HUD would never write.</summary>
        private void Request(string action, Action<ZPackage> write)
        {
            // The action string is parsed into the non-public nested enum, so a name that is not a
            // member throws instead of sending anything.
            Type kind = typeof(ValheimSpawnerPlugin).GetNestedType("AdminAction", BindingFlags.NonPublic);
            // The writer fills the request payload and the third argument is passed as null. The
            // 0.3 s wait lets the request be handled before the caller asserts.
            typeof(ValheimSpawnerPlugin).GetMethod("RequestWorldAction", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Host.Plugin, new object[] { Enum.Parse(kind, action), write, null });
            Run("wait 0.3");
        }

        [Fact]
        public void CatalogueListsSearchesFiltersAndPages()
        {
            StartEnglish();
            // Four prefabs on one page: each row shows its biomes, with "Unknown" where none is
            // given.
            string screen = Run("key F6", "wait 0.3", "screen");
            foreach (string row in new[] { "Boar · Meadows, Black Forest", "Eikthyr · Meadows", "Greyling · Meadows", "Stoneling · Unknown" }) Assert.Contains(row, screen);
            Assert.Contains("Found: 4  ·  1/1", screen);
            screen = Run("type Search grey", "wait 0.3", "screen");
            Assert.Contains("Greyling · Meadows", screen);
            Assert.DoesNotContain("Boar · ", screen);
            Assert.Contains("Found: 1  ·  1/1", screen);
            // A Cyrillic search term still finds Boar, so matching is not limited to the English
            // display name.
            Assert.Contains("Boar · ", Run("type Search Кабан", "screen"));
            Assert.DoesNotContain("Greyling · ", Run("screen"));
            // Clearing the search and clicking the type filter moves it to Regular, which leaves
            // the 3 non-boss rows.
            screen = Run("type Search ", "click All creatures", "wait 0.3", "screen");
            Assert.Contains("[Regular]", screen);
            Assert.DoesNotContain("Eikthyr · ", screen);
            Assert.Contains("Found: 3", screen);
            // The next click moves the filter to Bosses: only Eikthyr, 1 found.
            screen = Run("click Regular", "wait 0.3", "screen");
            Assert.Contains("Eikthyr · ", screen);
            Assert.Contains("Found: 1", screen);
            // After Bosses and two ▶ steps only Boar is left, the one row listing Black Forest.
            screen = Run("click Bosses", "click ▶", "click ▶", "wait 0.3", "screen");
            Assert.Contains("Black Forest", screen);
            Assert.Contains("Boar · ", screen);
            Assert.DoesNotContain("Greyling · ", screen);
            Assert.Contains("Found: 1", screen);
            // 40 rows a page: more prefabs show after "Refresh catalogues", on two pages.
            Run("click ◀", "click ◀");
            // Forty bare prefabs with ZNetView and Character are parented beside Greyling and
            // added to the scene. The catalogue still shows 4 until it is refreshed; then it shows
            // 4 + 40 = 44 over two 40-row pages, with Zz39 on page 2.
            for (int i = 0; i < 40; i++)
            {
                var go = new GameObject("Zz" + i.ToString("00"));
                go.transform.SetParent(ZNetScene.instance.GetPrefab("Greyling").transform.parent, false);
                go.AddComponent<ZNetView>();
                go.AddComponent<Character>();
                ZNetScene.instance.m_prefabs.Add(go);
            }
            Assert.Contains("Found: 4  ·  1/1", Run("wait 0.3", "screen"));
            screen = Run("click Refresh catalogues", "wait 0.3", "screen");
            Assert.Contains("Found: 44  ·  1/2", screen);
            Assert.Contains("Catalogue: 44 creatures, 5 items.", screen);
            Assert.DoesNotContain("Zz39", screen);
            screen = Run("click ▶ 2", "wait 0.3", "screen");
            Assert.Contains("Found: 44  ·  2/2", screen);
            Assert.Contains("Zz39", screen);
            Assert.DoesNotContain("Boar · ", screen);
            // On tab All a creature row selects it and shows its detail with the spawn actions.
            screen = Run("click All", "click Creature · Boar", "screen");
            Assert.Contains("Prefab ID: Boar", screen);
            Assert.Contains("[In front [F7]]", screen);
            Assert.Contains("[[ ]  Spawn tamed]", screen);
            Assert.DoesNotContain("[Add to inventory]", screen);
        }

        [Fact]
        public void CatalogueIsRetriedEveryFourSecondsUntilReady()
        {
            StartEnglish();
            // A new world whose scene holds no creature yet: the catalogue empties and is not ready.
            var scene = new GameObject("Next world").AddComponent<ZNetScene>();
            Assert.Contains("Nothing found", Run("wait 0.3", "key F6", "screen"));
            // Boar is added after the failed build. It is still missing 3 s later and appears by
            // 4.2 s, which matches a four-second retry.
            scene.m_prefabs.Add(Host.Network.GetComponent<ZNetScene>().GetPrefab("Boar"));
            Assert.DoesNotContain("Boar · ", Run("wait 3", "screen"));
            Assert.Contains("Boar · ", Run("wait 1.2", "screen"));
        }

        [Fact]
        public void FavouritesToggleFilterAndComeBackAfterARestart()
        {
            StartEnglish();
            // The third row's star belongs to Eikthyr, the third row in the list.
            Run("key F6", "click ☆ 3");
            Assert.Contains("Added to favorites: Eikthyr", Run("wait 0.3", "screen"));
            Assert.Contains("[★]", Run("screen"));
            string screen = Run("click Favorites ☆", "wait 0.3", "screen");
            Assert.Contains("Eikthyr · ", screen);
            Assert.DoesNotContain("Boar · ", screen);
            Assert.Contains("Found: 1", screen);
            // The favourite is saved under the FavoriteCreatures key, and this exact value is
            // checked.
            Assert.Contains("FavoriteCreatures = RWlrdGh5cg==", File.ReadAllText(ConfigFile));
            // After a restart exactly one row is starred, so favourites are loaded from the
            // config.
            Start();
            screen = Run("key F6", "screen");
            Assert.Equal(1, screen.Split('\n').Count(l => l == "[★]"));
            // Unstarring the only favourite empties both the filtered list and the config value.
            screen = Run("click ★", "click Favorites ☆", "wait 0.3", "screen");
            Assert.Contains("Nothing found", screen);
            Assert.Contains("FavoriteCreatures = \n", File.ReadAllText(ConfigFile).Replace("\r", ""));
        }

        [Fact]
        public void SpawnsInFrontAndAtTheCrosshairWithLevelTameAndName()
        {
            StartEnglish();
            string screen = Run("key F6", "screen");
            // Defaults shown: count 1, stars 0.
            Assert.Contains("Count\n<1>\nStars\n<0>", screen.Replace("\r", ""));
            // Count 3 and stars 1 give level 2, since level is stars + 1. The name field is set to
            // "Bob" and "Spawn tamed" is checked before spawning in front.
            screen = Run("click Boar", "type 1 3", "type 0 1", "type Custom Bob", "click Spawn tamed", "click In front", "wait 0.3", "screen");
            Assert.Contains("Spawned: Boar ×3 ★ (tamed)", screen);
            string world = Run("world");
            Assert.Contains("creature Boar level 2 tamed True name \"Bob\" health 20 at (0.0, 0.1, 3.0)", world);
            // All three boars carry level 2, tamed and the name, not only the first one.
            Assert.Equal(3, world.Split('\n').Count(l => l.StartsWith("creature Boar level 2 tamed True name \"Bob\"")));
            Assert.All(Creatures("Boar"), c => Assert.Equal("Bob", c.GetHoverName()));
            // The spawn is also recorded in a JSON history file with its kind, prefab and custom
            // name.
            string history = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.Advanced.json"));
            Assert.Contains("\"Kind\":\"creature\",\"PrefabId\":\"Boar\",\"CustomName\":\"Bob\"", history);
            // F8 spawns at the crosshair: the camera looks onto the ground 10 m ahead.
            Run("click Greyling", "type 1 2", "type 3 1", "type Bob ", "key F8");
            world = Run("world");
            Assert.Contains("creature Greyling level 3 tamed False health 60 at (0.0, 0.1, 10.0)", world);
            Assert.Equal(Localization.instance.Localize("$enemy_greyling"), Creatures("Greyling")[0].GetHoverName());
            Assert.Contains("Spawned: Greyling ×1 ★★", Run("wait 0.3", "screen"));
        }

        [Fact]
        public void SpawnInputsAreClampedAndTheKeysOnlyWorkOnTheCreaturesTabWithoutFocus()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Preset defaults out of range: count 99 is shown as 50 and level 3 as 2 stars.
            File.WriteAllText(ConfigFile, "[General]\nDisplayLanguage = English\n[Spawner]\nDefaultCreatureCount = 99\nDefaultCreatureLevel = 3\n");
            Start();
            Assert.Contains("Count\n<50>\nStars\n<2>", Run("key F6", "click Greyling", "screen").Replace("\r", ""));
            Run("type 2 3");
            // A stars value of 3 is refused; the allowed range is 0–2.
            Assert.Contains("Enter a value in 0–2", Run("wait 0.3", "screen"));
            Run("type 50 0", "click In front");
            Assert.Single(Creatures("Greyling"));
            // Count 50 plus the single Greyling already spawned gives 51, all at level 3. The
            // 60-character name is cut to 48.
            Run("type 0 99", "type Custom " + new string('x', 60), "key F7");
            Assert.Equal(51, Creatures("Greyling").Length);
            Assert.All(Creatures("Greyling"), c => Assert.Equal(3, c.GetLevel()));
            Assert.Equal(48, Creatures("Greyling").Last().GetHoverName().Length);
            // Asking for 50 of the boss Eikthyr yields only one.
            Run("click Eikthyr", "type 50 1", "click In front");
            Assert.Single(Creatures("Eikthyr"));
            // A focused text field or another tab: F7 and F8 do nothing.
            InputField search = GUIManager.CustomGUIBack.GetComponentsInChildren<InputField>(false).First(f => ((Text)f.placeholder).text.StartsWith("Search"));
            EventSystem.current.SetSelectedGameObject(search.gameObject);
            Run("key F7", "key F8");
            Assert.Single(Creatures("Eikthyr"));
            EventSystem.current.SetSelectedGameObject(null);
            Run("click Weapons", "key F7", "key F8");
            Assert.Single(Creatures("Eikthyr"));
            Assert.Contains("Select a creature first.", Run("click Creatures", "key F7", "wait 0.3", "screen"));
            // Looking at the horizon: nothing under the crosshair.
            GameCamera.instance.transform.localRotation = Quaternion.identity;
            // F8 needs ground within 30 m of the crosshair; the level camera sees none, so nothing
            // spawns.
            Assert.Contains("Nothing under the crosshair within 30 m.", Run("click Eikthyr", "key F8", "wait 0.3", "screen"));
            Assert.Single(Creatures("Eikthyr"));
        }

        [Fact]
        public void TheServerRefusesBadSpawnRequests()
        {
            StartEnglish();
            Run("key F6");
            // Payload order: prefab, count, level, name, a bool, position, a float.
            void Spawn(string prefab, int count, int level, string name, Vector3 at) =>
                Request("Spawn", p => { p.Write(prefab); p.Write(count); p.Write(level); p.Write(name); p.Write(false); p.Write(at); p.Write(0f); });
            Vector3 near = new Vector3(0f, 0f, 5f);
            // Each case is one step past a limit: count 0 or 51, level 0 or 4, a 49-character
            // name, 30.5 m away, an item prefab, an unknown prefab. Each must be refused and must
            // leave no creature.
            foreach (Action bad in new Action[] {
                () => Spawn("Boar", 0, 1, "", near), () => Spawn("Boar", 51, 1, "", near), () => Spawn("Boar", 1, 0, "", near),
                () => Spawn("Boar", 1, 4, "", near), () => Spawn("Boar", 1, 1, new string('n', 49), near),
                () => Spawn("Boar", 1, 1, "", new Vector3(0f, 0f, 30.5f)), () => Spawn("SwordIron", 1, 1, "", near), () => Spawn("Nothing", 1, 1, "", near) })
            {
                bad();
                Assert.Contains("Invalid action parameters", Run("screen"));
                Assert.DoesNotContain("creature ", Run("world"));
            }
            // The boundary values are accepted: count 2, level 3, a 48-character name, 29.5 m
            // away.
            Spawn("Boar", 2, 3, new string('n', 48), new Vector3(0f, 0f, 29.5f));
            Assert.Equal(2, Creatures("Boar").Length);
            Assert.Equal(48, Creatures("Boar")[0].GetHoverName().Length);
        }

        [Fact]
        public void SpawnMarkersStandWhereTheSpawnLandsOnlyWhileTheCreaturesTabIsOpen()
        {
            StartEnglish();
            // Markers are off by default, so none exist even with count 20.
            Run("key F6", "click Boar", "type 1 20");
            Assert.Empty(Markers());
            Run("click 3D spawn markers", "wait 0.3");
            Vector3[] markers = Markers();
            // With count 20 only 12 markers appear. The first sits 3 m ahead at the spawn height.
            Assert.Equal(12, markers.Length);
            AssertAt(new Vector3(0f, 0.12f, 3f), markers[0]);
            Assert.Contains("WorldMarkersEnabled = true", File.ReadAllText(ConfigFile));
            // With count 3 the markers are read before spawning, and each spawned boar lands on
            // its marker.
            Run("type 20 3", "wait 0.3");
            markers = Markers();
            Run("click In front");
            Character[] boars = Creatures("Boar");
            Assert.Equal(3, markers.Length);
            for (int i = 0; i < 3; i++) AssertAt(markers[i], boars[i].transform.position);
            // Crosshair mode moves the markers 10 m ahead, where the camera meets the ground, and
            // the choice is saved.
            Run("click Markers at crosshair", "wait 0.3");
            Assert.Contains("MarkersAtCrosshair = true", File.ReadAllText(ConfigFile));
            AssertAt(new Vector3(0f, 0.12f, 10f), Markers()[0]);
            // Markers disappear on another tab, come back when a creature is selected on the
            // Creatures tab again, and go away when F6 closes the panel.
            Run("click Weapons", "wait 0.3");
            Assert.Empty(Markers());
            Run("click Creatures", "click Boar", "wait 0.3");
            Assert.Equal(3, Markers().Length);
            Run("key F6", "wait 0.3");
            Assert.Empty(Markers());
        }

        [Fact]
        public void KillNearbyCountsSentAndExcludedAndSparesPlayersTamedAndBosses()
        {
            StartEnglish();
            // Spawns a tamed Boar, two Greylings (in front and by F8) and Eikthyr.
            Run("key F6", "click Boar", "click Spawn tamed", "click In front", "click Greyling", "click In front", "key F8",
                "click Eikthyr", "click In front", "click Admin", "click Inventory");
            Assert.Contains("Radius: 30 m. Players are excluded.", Run("screen"));
            // 2 Greylings are sent. The 3 excluded are the tamed Boar, Eikthyr and the host
            // player.
            Assert.Contains("Creature cleanup sent: 2. Excluded: 3", Run("click Kill nearby", "wait 0.3", "screen"));
            Assert.Empty(Creatures("Greyling"));
            Assert.Single(Creatures("Boar"));
            Assert.Single(Creatures("Eikthyr"));
            // Including tamed creatures sends the Boar: 1 sent, 2 excluded.
            Assert.Contains("Creature cleanup sent: 1. Excluded: 2", Run("click Include tamed", "click Kill nearby", "wait 0.3", "screen"));
            Assert.Empty(Creatures("Boar"));
            Assert.Contains("CleanupTamed = true", File.ReadAllText(ConfigFile));
            // Including bosses sends Eikthyr: 1 sent, 1 excluded, and only the player remains.
            Assert.Contains("Creature cleanup sent: 1. Excluded: 1", Run("click Include bosses", "click Kill nearby", "wait 0.3", "screen"));
            Assert.Empty(Creatures("Eikthyr"));
            Assert.Contains("No eligible creatures found nearby. Excluded: 1", Run("click Kill nearby", "wait 0.3", "screen"));
            Assert.False(Host.Player.IsDead());
            // Both cleanup toggles come back checked after a restart.
            Start();
            string screen = Run("key F6", "click Admin", "click Inventory", "screen");
            Assert.Contains("[[+]  Include tamed creatures]", screen);
            Assert.Contains("[[+]  Include bosses]", screen);
        }

        [Fact]
        public void KillNearbyRadiusIsClampedToFiveToAHundredMetres()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // A radius of 1 in the config is raised to 5.
            File.WriteAllText(ConfigFile, "[General]\nDisplayLanguage = English\n[Safety]\nKillNearbyRadius = 1\n");
            Start();
            // Creatures 3 m and 10 m ahead: only the near one is within 5 m.
            Run("key F6", "click Greyling", "click In front", "key F8", "click Admin", "click Inventory");
            Assert.Contains("Radius: 5 m.", Run("screen"));
            // One Greyling is sent and one remains, the one 10 m away.
            Assert.Contains("Creature cleanup sent: 1. Excluded: 1", Run("click Kill nearby", "wait 0.3", "screen"));
            Assert.Single(Creatures("Greyling"));
            // After a reset, a radius of 500 is lowered to 100.
            EngineHost.Reset();
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("KillNearbyRadius = 1", "KillNearbyRadius = 500"));
            Start();
            Assert.Contains("Radius: 100 m.", Run("key F6", "click Admin", "click Inventory", "screen"));
        }
    }
}
