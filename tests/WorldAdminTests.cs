/*
 * Drives a host through text commands and checks the Admin → World, Locations and Audit log pages
 * from the outside. Each test starts the host, clicks through the HUD, and matches substrings of
 * the screen text and of the "world" dump. It then checks the result in the config file and the
 * audit log that the host writes under Folder. Several tests call Start() again to prove that
 * saved choices are loaded at the next start. Two tests write one of these files before starting,
 * so that the host reads prepared contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>Admin → World, Locations and Audit log, as the host's admin runs them.</summary>
    public class WorldAdminTests : HostTest
    {
        /// <summary>
        /// Per-world admin settings land here; tests read it to check persisted keys, and one test
        /// writes it before Start to seed teleport points.
        /// </summary>
        private string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg");
        /// <summary>
        /// Audit log read line by line; one test fills it past 1 MiB beforehand to force rotation.
        /// </summary>
        private string AuditFile => Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.AdminAudit.log");

        /// <summary>Opens the HUD on an Admin page; dynamic labels refresh four times a second, hence the wait.</summary>
        private string Page(string page) => Run("key F6", "click Admin", "click " + page, "wait 0.3", "screen");

        /// <summary>
        /// Joins the commands' own output with a fresh screen after the refresh wait, so an
        /// assertion can match either a command reply (such as "No button") or the updated page.
        /// </summary>
        private string Do(params string[] commands) => Run(commands) + Run("wait 0.3", "screen");

        private string[] AuditLines() => File.ReadAllLines(AuditFile);

        [Fact]
        public void PresetsFillTheClockAndSetTimeMovesTheWorldToTheNextOccurrence()
        {
            StartEnglish();
            Page("World");
            // The preset fills the hour and minute fields, which the screen shows as "<18>", ":"
            // and "<0>"; the minute is not zero-padded.
            string screen = Do("click 18:00");
            Assert.Contains("<18>\n:\n<0>", screen);
            // 18:00 is still ahead on day 0, so the day does not advance.
            Assert.Contains("Day 0  ·  18:00", Do("click Set time"));
            // 06:00 has passed today, so the day advances.
            Assert.Contains("Day 1  ·  06:00", Do("click 06:00", "click Set time"));
            // The "world" dump starts with the day and time, followed by ";".
            Assert.StartsWith("day 1 06:00;", Run("world"));
            Assert.Contains("TimeHour = 6", File.ReadAllText(ConfigFile));
            Assert.Empty(EngineHost.Exceptions);
            // The choice comes back at the next start.
            Start();
            Assert.Contains("<6>\n:\n<0>", Page("World"));
        }

        [Fact]
        public void TimeInputsRefuseOutOfRangeValuesAndATimeSkipMustFinishFirst()
        {
            StartEnglish();
            Page("World");
            // The first word after "type" picks the field by its current text: here the hour field
            // showing 12 gets 25, which is refused and leaves 12 in place.
            string screen = Do("type 12 25");
            Assert.Contains("Enter a value in 0–23", screen);
            Assert.Contains("<12>", screen);
            Assert.Contains("Enter a value in 0–59", Do("type 0 60"));
            // The upper bounds 23 and 59 are accepted.
            Assert.Contains("<23>\n:\n<59>", Do("type 12 23", "type 0 59"));
            // Starts a sleep-style skip, during which Set time must be refused.
            EnvMan.instance.SkipToMorning();
            Assert.Contains("Wait for the current sleep/time skip to finish", Do("click Set time"));
            // The skip itself goes on to the morning.
            Run("wait 5");
            Assert.False(EnvMan.instance.IsTimeSkipping());
            // Only the prefix is matched, because the skip can land a few minutes past 06:00.
            Assert.Contains("Day 0  ·  06:0", Run("screen"));
        }

        [Fact]
        public void WeatherArrowsCycleTheForcedWeatherWhichIsSavedPerWorldAndAppliedAtTheNextStart()
        {
            StartEnglish();
            Page("World");
            // From dynamic weather, ▶ steps to Clear, the first name in the list.
            Assert.Contains("\nClear\n", Do("click ▶"));
            Assert.Contains("weather Clear (forced)", Run("world"));
            Assert.Contains("\nMisty\n", Do("click ▶"));
            Assert.Contains("ForcedWeather = Misty", File.ReadAllText(ConfigFile));
            // The forced weather is stored under a ServerAdmin section, not under [General].
            Assert.Contains("[ServerAdmin.000000005EED5EED]", File.ReadAllText(ConfigFile));

            Start();
            Assert.Contains("weather Misty (forced)", Run("world"));
            Page("World");
            // Two steps back from Misty pass Clear and land on dynamic weather, which clears the
            // forced flag.
            Do("click ◀", "click ◀");
            Assert.DoesNotContain("(forced)", Run("world"));
            Assert.Contains("Dynamic weather", Run("screen"));
            // From dynamic weather, ◀ wraps round to the last environment.
            Do("click ◀");
            Assert.Contains("weather ThunderStorm (forced)", Run("world"));
        }

        [Fact]
        public void AWeatherTheServerDoesNotHaveIsRefused()
        {
            StartEnglish();
            Page("World");
            // The arrows cycle the names the page was built with; the server no longer has Clear.
            EnvMan.instance.m_environments.RemoveAll(e => e.m_name == "Clear");
            Assert.Contains("Weather is unavailable on the server", Do("click ▶"));
            Assert.DoesNotContain("(forced)", Run("world"));
            // A refused action is still audited, with the error text where "OK" would be.
            Assert.Contains("weather | Weather is unavailable on the server", AuditLines().Last());
        }

        [Fact]
        public void StoppingRaidsEndsTheRunningRaidAndKeepsNewOnesFromStartingUntilEnabled()
        {
            StartEnglish();
            Page("World");
            // In this host a random event starts army_eikthyr.
            RandEventSystem.instance.StartRandomEvent();
            Assert.Contains("raid army_eikthyr", Run("world"));
            // After stopping, the same button changes its caption to re-enable raids.
            Assert.Contains("[Enable future raids]", Do("click Stop raid"));
            Assert.Contains("raid none", Run("world"));
            Assert.Contains("RaidsDisabled = true", File.ReadAllText(ConfigFile));

            // Neither a random start nor a forced event may start a raid while raids are disabled;
            // the wait gives the host a moment to act on them.
            RandEventSystem.instance.StartRandomEvent();
            RandEventSystem.instance.SetForcedEvent("army_eikthyr");
            Run("wait 0.2");
            Assert.Empty(RandEventSystem.instance.GetPossibleRandomEvents());
            Assert.Contains("raid none", Run("world"));

            // Saved per world: the next start keeps raids off.
            Start();
            RandEventSystem.instance.StartRandomEvent();
            Assert.Contains("raid none", Run("world"));
            Assert.Contains("[Enable future raids]", Page("World"));
            // Enabling brings back the original stop caption.
            Assert.Contains("[Stop raid and disable raids]", Do("click Enable future raids"));
            RandEventSystem.instance.StartRandomEvent();
            Assert.Contains("raid army_eikthyr", Run("world"));
            Assert.Contains("RaidsDisabled = false", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void ClearingDroppedItemsRemovesEveryGroundItemAndKeepsCreaturesContainersAndPieces()
        {
            StartEnglish();
            // Spawning near the player leaves two ground stacks (Wood x10, Coins x25) next to a
            // chest and a wall.
            Run("key F6", "click Boar", "click In front");
            string before = Run("world");
            Assert.Contains("ground Wood x10", before);
            Assert.Contains("ground Coins x25", before);
            Run("click Admin", "click World");
            // The count is of item drops, 2 here, not of item amounts (10 + 25).
            Assert.Contains("Removal queued for dropped items: 2", Do("click Clear all dropped items"));
            string after = Run("world");
            Assert.DoesNotContain("ground ", after);
            Assert.Contains("creature Boar", after);
            Assert.Contains("piece piece_chest_wood (container)", after);
            Assert.Contains("piece woodwall", after);
            // The audit entry repeats the queued count.
            Assert.Contains("queue dropped ground item removal count=2 | OK", AuditLines().Last());
            // A second click finds nothing left, and reports 0 rather than an error.
            Assert.Contains("Removal queued for dropped items: 0", Do("click Clear all dropped items"));
        }

        [Fact]
        public void LocationsListSaveRenameTeleportReturnAndDeleteAndComeBackAfterARestart()
        {
            StartEnglish();
            string screen = Page("Locations");
            Assert.Contains("Unique locations: 2", screen);
            // World locations are listed as "name · prefab"; saved points show "Nexus point" in
            // place of the prefab.
            Assert.Contains("[Eikthyr's altar  ·  Eikthyrnir]\n[Trader  ·  Vendor_BlackForest]", screen);
            Assert.Contains("[Camp  ·  Nexus point]", Do("type Point Camp", "click Save current position"));
            // Points are stored as "v1" followed by ";C,"-prefixed records.
            Assert.Contains("TeleportLocations = v1;C,", File.ReadAllText(ConfigFile));

            screen = Do("click Eikthyr", "click Teleport to location");
            Assert.Contains("player Host at (-346.7, 32.0, -613.3)", Run("world"));
            Assert.Contains("Return point saved", screen);
            screen = Do("click Return to saved point");
            Assert.Contains("player Host at (0.0, 1.0, 0.0)", Run("world"));
            // Once used, the return point is gone: the caption is shown in parentheses, and
            // clicking it reports that no such button exists.
            Assert.Contains("(Return to saved point)", screen);
            Assert.Contains("No button", Run("click Return to saved point"));

            // Renaming types into the name field, which is picked by its current text: "Nexus" for
            // a world location, "Camp" for a point.
            Do("click Eikthyr", "type Nexus Altar", "click Save name");
            Do("click Camp", "type Camp Home", "click Save name");
            Start();
            screen = Page("Locations");
            Assert.Contains("[Altar  ·  Nexus point]", screen);
            Assert.Contains("[Home  ·  Nexus point]", screen);

            // An empty name on a world location removes the override; world locations cannot be deleted.
            screen = Do("click Altar", "type Altar  ", "click Save name");
            Assert.Contains("[Eikthyr's altar  ·  Eikthyrnir]", screen);
            Assert.DoesNotContain("Delete Nexus point", screen);
            screen = Do("click Home", "click Delete Nexus point");
            Assert.DoesNotContain("Home", screen);
            Assert.Contains("Unique locations: 2", screen);
            // With the last point deleted, only "v1" remains; "\r" is removed so the match holds
            // for either line ending.
            Assert.Contains("TeleportLocations = v1\n", File.ReadAllText(ConfigFile).Replace("\r", ""));
        }

        [Fact]
        public void PointNamesAreCheckedPointsAreCappedAtAHundredAndTheListPagesByNine()
        {
            // 99 saved points: one more fits (its name cut to 48 characters by the field), the next is refused.
            string points = string.Concat(Enumerable.Range(0, 99).Select(i => ";C," + Guid.NewGuid().ToString("N") + ",UA==," + i + ",0,0"));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Writing the config before Start loads the points and sets English without
            // StartEnglish.
            File.WriteAllText(ConfigFile, "[General]\nDisplayLanguage = English\n[ServerAdmin.000000005EED5EED]\nTeleportLocations = v1" + points + "\n");
            Start();
            // 99 points plus the 2 world locations.
            Assert.Contains("Unique locations: 101", Page("Locations"));
            // The Point field is empty here, so an empty name is refused.
            Assert.Contains("Invalid teleport point name", Do("click Save current position"));
            Assert.Contains("Invalid teleport point name", Do("type Point bad\u0001name", "click Save current position"));
            // This becomes the 100th point; its 60 characters are cut to 48 by the field.
            Do("type Point " + new string('x', 60), "click Save current position");
            Assert.Contains("Invalid location name", Do("click xxx", "type xxx a\u0002b", "click Save name"));
            // A 101st point is refused.
            Assert.Contains("Teleport point limit reached", Do("type Point extra", "click Save current position"));
            string screen = Do("click Refresh");
            Assert.Contains("Unique locations: 102", screen);
            // 102 entries at 9 per page: 11 full pages hold 99, so a 12th page holds the last 3.
            Assert.Contains("12 / 12", screen);
            Assert.Contains("[" + new string('x', 48) + "  ·  Nexus point]", screen);
            screen = Do("click ◀");
            Assert.Contains("11 / 12", screen);
            Assert.Equal(9, screen.Split('\n').Count(l => l.EndsWith("·  Nexus point]")));
            // Ten more steps from page 11 reach page 1, where the world locations come first.
            Assert.Contains("[Eikthyr's altar", Do(Enumerable.Repeat("click ◀", 10).ToArray()));

            // While the world's locations are still generating, the list says so.
            typeof(ZoneSystem).GetField("m_locationsGenerated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ZoneSystem.instance, false);
            Assert.Contains("World locations are still generating. Try refreshing in a moment.", Do("click Refresh"));
        }

        [Fact]
        public void StateChangingActionsAreAuditedAndTheAuditLogPagesNewestFirst()
        {
            StartEnglish();
            Run("key F6", "click Boar", "click In front", "click Admin", "click World");
            Do("click 18:00", "click Set time", "click ▶", "click Stop raid");
            Do("click Enable future raids");
            string[] lines = AuditLines();
            // Each line holds a UTC timestamp, the world day, the admin name with a numeric id,
            // the action and the result, separated by " | ".
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ \| day=0 \| admin=Host \(\d+\) \| spawn Boar ×1 level=1 \| OK$", lines[0]);
            Assert.EndsWith("| time 18:00 | OK", lines[1]);
            Assert.EndsWith("| weather Clear | OK", lines[2]);
            Assert.EndsWith("| stop current raid and disable future raids | OK", lines[3]);
            Assert.EndsWith("| enable raids | OK", lines[4]);
            // Setting 18:00 on day 0 does not advance the day, so later entries still read day=0.
            Assert.Contains("day=0 |", lines[4]);
            Do("click 06:00", "click Set time");
            // 1 time entry, 4 raid toggles and 1 health entry after the first five lines make 11.
            foreach (string caption in new[] { "Stop raid", "Enable future raids", "Stop raid", "Enable future raids" }) Do("click " + caption);
            Do("click Player", "click ∞ Health");
            Assert.EndsWith("| infinite health enabled | OK", AuditLines().Last());
            Assert.Equal(11, AuditLines().Length);

            string screen = Do("click Audit log");
            Assert.Contains("Entries: 11", screen);
            Assert.Contains("1 / 2", screen);
            // Entries are buttons that start with the timestamp's year, 8 per page, so 11 entries
            // need 2 pages.
            Assert.Equal(8, screen.Split('\n').Count(l => l.StartsWith("[20")));
            Assert.Contains("| infinite health enabled | OK]\n[", screen);
            screen = Do("click ▶");
            Assert.Contains("2 / 2", screen);
            Assert.Contains("| weather Clear | OK]\n[", screen);
            // Newest first, so page 2 holds the three oldest entries, with spawn last, followed by
            // a "(—)" line.
            Assert.Contains("| spawn Boar ×1 level=1 | OK]\n(—)", screen);
            // A click shows the whole line below the list.
            screen = Do("click spawn Boar");
            // The detail line is the one that mentions the spawn but is not a button; it ends with
            // the full log line.
            Assert.EndsWith(lines[0], screen.Split('\n').First(l => l.Contains("spawn Boar") && !l.StartsWith("[")));
            Do("click ◀", "click Refresh");
            // Page queries are not audited.
            Assert.Equal(11, AuditLines().Length);
            // The page shown stays as loaded until Refresh.
            Do("click World", "click Set time");
            Assert.Contains("Entries: 11", Do("click Audit log"));
            screen = Do("click Refresh");
            Assert.Contains("Entries: 12", screen);
            Assert.Contains("| time 06:00 | OK]", screen);
        }

        [Fact]
        public void TheAuditLogRotatesPastOneMebibyte()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AuditFile));
            // One byte over 1 MiB, plus a newline.
            File.WriteAllText(AuditFile, new string('o', 1024 * 1024 + 1) + "\n");
            StartEnglish();
            Page("World");
            Do("click Set time");
            // The first audited write moves the old contents to ".1" and starts a new log.
            Assert.True(new FileInfo(AuditFile + ".1").Length > 1024 * 1024);
            Assert.Single(AuditLines());
            // On a fresh start the time fields hold 12:00.
            Assert.Contains("| time 12:00 | OK", AuditLines()[0]);
        }
    }
}
