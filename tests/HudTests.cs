/*
 * Exercises the admin HUD end to end through the host's command strings: opening and closing, the
 * language switch, panel dragging, the personal player modes, the input guard and the skills page.
 * Most tests start in English and drive clicks, keys, typed values and waits. They then read the
 * rendered screen, the world summary, engine objects or the saved config file. Persistence is
 * checked with Restart, which resets the engine and starts a new host in the same Folder,
 * optionally rewriting the config text in between.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ValheimSpawner.Tests
{
    /// <summary>The HUD, its language and position, the personal admin modes, the skills page and the input guard.</summary>
    public class HudTests : HostTest
    {
        /// <summary>
        /// This is the same file StartEnglish seeds; ConfigText rereads it on every access, so
        /// assertions see whatever the plug-in last wrote.
        /// </summary>
        private string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg");
        private string ConfigText => File.ReadAllText(ConfigPath);

        /// <summary>Runs commands with the console captured, for what the stand-ins print (OpenURL).</summary>
        private string RunPrinted(params string[] commands)
        {
            var printed = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(printed);
            // Unlike Run, the HUD text returned by the commands is discarded; only what they print
            // to the console is returned, which is where an opened URL appears.
            try { Run(commands); }
            finally { System.Console.SetOut(console); }
            return printed.ToString();
        }

        /// <summary>The game quits (the plug-in saves its config) and starts again in the same Folder, the config edited in between.</summary>
        private void Restart(Func<string, string> edit = null)
        {
            // The edit is applied between the reset and the new Start, so the new host loads the
            // edited text; with no edit the file is left as it was.
            EngineHost.Reset();
            if (edit != null) File.WriteAllText(ConfigPath, edit(File.ReadAllText(ConfigPath)));
            Start();
        }

        [Fact]
        public void F6OpensTheHudWithItsModesClockStatusAndWikiAndClosesIt()
        {
            StartEnglish();
            string screen = Run("key F6", "screen");
            Assert.Contains("NEXUS ADMIN TOOLS", screen);
            // No game time has passed, so the clock reads day 0 at midnight; the status line
            // counts four creature and five item prefabs.
            Assert.Contains("Day 0  ·  00:00", screen);
            Assert.Contains("Catalogue: 4 creatures, 5 items.", screen);
            Assert.Contains("[Close [F6]]", screen);
            // The Admin tab shows every section asserted below at once; Skills and Tools are
            // separate tabs checked afterwards.
            screen = Run("click Admin", "screen");
            foreach (string section in new[] { "[World]", "[Player]", "[Skills]", "[Inventory]", "[Locations]", "[Players]", "[Audit log]" })
                Assert.Contains(section, screen);
            Assert.Contains("SKILL LEVELS", Run("click Skills", "screen"));
            Assert.Contains("[Diagnostics]", Run("click Tools", "screen"));
            Assert.Contains("OpenURL: https://valheim.fandom.com/wiki/Valheim_Wiki", RunPrinted("click Wiki"));
            // Both the Close button and a second F6 must remove the title, so both paths close the
            // panel.
            Assert.DoesNotContain("NEXUS", Run("click Close [F6]", "screen"));
            Assert.Contains("NEXUS", Run("key F6", "screen"));
            Assert.DoesNotContain("NEXUS", Run("key F6", "screen"));
            // Exceptions gathers engine errors over the whole sequence and must still be empty at
            // the end.
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void TheHudClosesOnDeathRefusesToOpenForTheDeadAndAHotkeyOfNoneIsOff()
        {
            StartEnglish();
            Run("key F6");
            // Setting health to 0 kills the player; after a short wait the open HUD has closed on
            // its own.
            Host.Player.SetHealth(0f);
            Assert.DoesNotContain("NEXUS", Run("wait 0.1", "screen"));
            // While the player is dead, F6 shows a refusal message instead of opening the panel.
            string screen = Run("key F6", "screen");
            Assert.DoesNotContain("NEXUS", screen);
            Assert.Contains("Enter a world with a living character first.", screen);

            // The hotkey name None in the config disables the toggle at the next start, so F6 then
            // opens nothing.
            Restart(config => config.Replace("ToggleHUD = F6", "ToggleHUD = None"));
            Assert.DoesNotContain("NEXUS", Run("key F6", "screen"));
        }

        [Fact]
        public void TheInputGuardKeepsGameInputWhileOpenButLetsTheInventoryKeyThroughAndEscapeClosesTheInventoryFirst()
        {
            StartEnglish();
            // The cursor starts locked for play; opening the HUD unlocks and shows it.
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Run("key F6");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // While the panel is open, game buttons and keys read as not pressed, and a pending
            // scroll of 1 reads as 0.
            Assert.False(ZInput.GetButtonDown("Jump") || ZInput.GetKey(KeyCode.W));
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());

            // On the Inventory page, Tab opens the game inventory, and from then on the scroll
            // wheel passes through with its value of 1.
            Run("click Admin", "click Inventory", "key Tab");
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
            // A second Tab on this page does not close the inventory.
            Run("key Tab");
            Assert.True(InventoryGui.IsVisible());
            // The first Escape closes only the inventory and leaves the HUD open; the second
            // closes the HUD and locks the cursor again.
            Assert.Contains("NEXUS", Run("key Escape", "screen"));
            Assert.False(InventoryGui.IsVisible());
            Assert.DoesNotContain("NEXUS", Run("key Escape", "screen"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            // Right after the HUD closes, Tab and the scroll wheel are still held back; once 0.3
            // seconds have passed, both reach the game again.
            Run("key Tab");
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());

            Run("wait 0.3");
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
            Run("key Tab");
            Assert.True(InventoryGui.IsVisible());
            Run("key Tab");
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void EnRuSwitchesEveryCaptionAndIsUsedAtTheNextStart()
        {
            StartEnglish();
            // EN / RU switches every caption at once, and the config records Russian.
            string screen = Run("key F6", "click EN / RU", "screen");
            Assert.Contains("[RU / EN]", screen);
            Assert.Contains("[Каталог]", screen);
            Assert.Contains("[Закрыть [F6]]", screen);
            Assert.Contains("День 0", screen);
            // The status text beginning "Catalogue:" is cut out first, so the check only fails if
            // some other caption is still in English.
            Assert.DoesNotContain("Catalogue", screen.Replace("Catalogue:", ""));
            Assert.Contains("DisplayLanguage = Russian", ConfigText);

            // After a restart the saved Russian is used; RU / EN switches back to English.
            Restart();
            Assert.Contains("[Админ]", Run("key F6", "screen"));
            Assert.Contains("[Catalogue]", Run("click RU / EN", "screen"));
            // An unsupported language name such as German falls back to English captions.
            Restart(config => config.Replace("DisplayLanguage = English", "DisplayLanguage = German"));
            Assert.Contains("[Catalogue]", Run("key F6", "screen"));
        }

        [Fact]
        public void DraggingTheTitleStripMovesThePanelInsideTheScreenAndTheNextStartRestoresIt()
        {
            StartEnglish();
            Run("key F6");
            // The panel moves by the drag delta, and the offset is written to the config straight
            // away.
            Drag(120f, -40f);
            Assert.Equal(new Vector2(120f, -40f), Panel().anchoredPosition);
            Assert.Contains("HudOffsetX = 120", ConfigText);
            Assert.Contains("HudOffsetY = -40", ConfigText);

            // A huge drag is clamped to keep the panel on screen: (1920 − 1100) / 2 = 410 and
            // (1080 − 860) / 2 = 110.
            Drag(5000f, 5000f);
            // A 1100 x 860 panel on the 1920 x 1080 screen moves at most 410 and 110 from the centre.
            Assert.Equal(new Vector2(410f, 110f), Panel().anchoredPosition);
            // The clamped offset, not the requested one, is what the next start restores.
            Restart();
            Run("key F6");
            Assert.Equal(new Vector2(410f, 110f), Panel().anchoredPosition);
        }

        /// <summary>
        /// Looks up the panel by object name among the direct children of the Jotunn GUI root;
        /// First throws if the HUD has not been built.
        /// </summary>
        private static RectTransform Panel() =>
            (RectTransform)Jotunn.Managers.GUIManager.CustomGUIBack.transform.Cast<Transform>().First(t => t.name == "SN_Nexus_WorkspaceHUD");

        /// <summary>The pointer's drag on the HUD's title strip, as the event system hands it on.</summary>
        private static void Drag(float dx, float dy)
        {
            // The drag surface is looked up among the panel's direct children.
            GameObject strip = Panel().Cast<Transform>().First(t => t.name == "Nexus_DragSurface").gameObject;
            // One event object carrying the full delta is passed through begin, drag and end in
            // that order, as a one-step drag.
            var data = new PointerEventData(EventSystem.current) { delta = new Vector2(dx, dy) };
            strip.GetComponent<IBeginDragHandler>().OnBeginDrag(data);
            strip.GetComponent<IDragHandler>().OnDrag(data);
            strip.GetComponent<IEndDragHandler>().OnEndDrag(data);
        }

        [Fact]
        public void PlayerModesKeepVitalsUpFlyBuildAndGhostAndAreRestoredAtTheNextStart()
        {
            StartEnglish();
            // Every mode on the Player page is switched on by clicking its caption.
            Run("key F6", "click Admin", "click Player");
            foreach (string mode in new[] { "∞ Health", "∞ Stamina", "∞ Eitr", "∞ Adrenaline", "∞ Forsaken", "Flight [Z]", "Free building", "Mobs ignore me" })
                Run("click " + mode);
            Player player = Host.Player;
            // Health, stamina and eitr are drained and a guardian power cooldown is set; after 0.6
            // seconds the modes have refilled them to 10, 50 and 40, cleared the cooldown and held
            // adrenaline at 80.
            player.SetHealth(2f);
            player.UseStamina(30f);
            player.UseEitr(25f);
            player.SetGuardianPowerCooldown(600f);
            Run("wait 0.6");
            Assert.Contains("health 10/10; stamina 50/50; eitr 40/40; carry 300; fly True; ghost True", Run("world"));
            Assert.Equal(80f, player.GetAdrenaline());
            Assert.Equal(0f, player.GetGuardianPowerCooldown());
            // Free building shows up as the game's no-cost cheat being on.
            Assert.True(player.NoCostCheat());
            // Spawns a boar in front of the player; with "Mobs ignore me" on, IsEnemy reports it
            // as no enemy of the player.
            Run("click Boar", "click Catalogue", "click Boar", "click In front");
            Character boar = Character.GetAllCharacters().First(c => !c.IsPlayer());
            Assert.False(BaseAI.IsEnemy(boar, player));
            // The modes are saved under a config section whose name begins with Admin and the hex
            // value shown, and enabling a mode appends a line to the audit log.
            Assert.Contains("[Admin.000000005EED5EED.", ConfigText);
            Assert.Contains("infinite health enabled", File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.AdminAudit.log")));

            // After the restart, flight and ghost are active again before the HUD is ever opened.
            Restart();
            Run("wait 0.3");
            Assert.Contains("fly True; ghost True", Run("world"));
            string screen = Run("key F6", "click Admin", "click Player", "screen");
            // Active modes are marked [+] and inactive ones [ ]; the Z/B option was never clicked,
            // so it stays off.
            Assert.Contains("[[+]  ∞ Health]", screen);
            Assert.Contains("[[+]  Free building [B]]", screen);
            Assert.Contains("[[ ]  Z/B while panel is closed]", screen);
        }

        [Fact]
        public void HandEditedModesAndFactorsLoadMaskedAndClampedWithoutAuditLines()
        {
            StartEnglish();
            // 1057 is 1024 + 33: the stray bit is dropped, leaving ∞ Health and Flight.
            Restart(config => config.Replace("Modes = 0", "Modes = 1057").Replace("DamageMultiplier = 5", "DamageMultiplier = 40")
                .Replace("SkillXpMultiplier = 1\n", "SkillXpMultiplier = 5000\n"));
            // Hand-edited values load clamped: DamageMultiplier 40 shows as ×25, and
            // SkillXpMultiplier 5000 as 1000.
            string screen = Run("key F6", "click Admin", "click Player", "screen");
            Assert.Contains("[[+]  ∞ Health]", screen);
            Assert.Contains("[[+]  Flight [Z]]", screen);
            // Splitting on "[+]" yields one more piece than there are marks, so exactly two modes
            // are on.
            Assert.Equal(2, screen.Split("[+]").Length - 1);
            Assert.Contains("Damage ×25", screen);
            Assert.Contains("<1000>", Run("click Skills", "screen"));
            // Values loaded from a hand-edited config write no audit lines, so the audit file is
            // never created.
            Assert.False(File.Exists(Path.Combine(Folder, "BepInEx", "config", "SelnoVan.ValheimNexus.AdminAudit.log")));
        }

        [Fact]
        public void DeathStopsTheModesAndBringsBackThePlayersOwnState()
        {
            StartEnglish();
            // Flight, free building and ∞ Health are on when the player dies; death switches them
            // off, so fly reads False, no-cost is off and health stays 0.
            Run("key F6", "click Admin", "click Player", "click Flight [Z]", "click Free building", "click ∞ Health", "wait 0.3");
            Player player = Host.Player;
            player.SetHealth(0f);
            Assert.Contains("health 0/10; stamina 50/50; eitr 40/40; carry 300; fly False", Run("wait 0.3", "world"));
            Assert.False(player.NoCostCheat());
            // The player's own flight, taken up while dead, is what comes back after the next death.
            player.ToggleDebugFly();
            // Reviving reapplies the modes, turning no-cost on again. The next death then restores
            // the player's own flight, taken up while dead, so fly reads True.
            player.SetHealth(10f);
            Run("wait 0.3");
            Assert.True(player.NoCostCheat());
            player.SetHealth(0f);
            Assert.Contains("health 0/10; stamina 50/50; eitr 40/40; carry 300; fly True", Run("wait 0.3", "world"));
            Assert.False(player.NoCostCheat());
        }

        [Fact]
        public void ZAndBToggleFlightAndBuildingWithThePanelClosedButNotWhileTyping()
        {
            StartEnglish();
            // With "Z/B while panel is closed" enabled, a Z press while the panel is still open
            // leaves flight off.
            Run("key F6", "click Admin", "click Player", "click Z/B while panel is closed", "key Z");
            Assert.Contains("fly False", Run("world"));
            // With the panel closed, Z and B turn on flight and free building, and the status line
            // names the B toggle.
            string screen = Run("key F6", "key Z", "key B", "wait 0.3", "screen");
            Assert.Contains("Free building enabled [B]", screen);
            Assert.Contains("fly True", Run("world"));
            Assert.True(Host.Player.NoCostCheat());

            // A focused Chat counts as typing, so Z is ignored; once chat loses focus, Z works
            // again and turns flight off.
            var chat = new GameObject("Chat").AddComponent<Chat>();
            chat.m_focused = true;
            Run("key Z", "wait 0.3");
            Assert.Contains("fly True", Run("world"));
            chat.m_focused = false;
            Assert.Contains("Flight disabled [Z]", Run("key Z", "screen"));
            Assert.Contains("fly False", Run("wait 0.3", "world"));
        }

        [Fact]
        public void SuperDamageScalesThePlayersHitsOnMobsOnlyAndIgnoresInvalidFactors()
        {
            StartEnglish();
            // Spawns a boar and opens Super damage. The factor field, addressed by its current
            // text, gets 3, then abc, 30 and 0; those three are refused, so ×3 remains.
            Run("key F6", "click Boar", "click In front", "click Admin", "click Player", "click Super damage");
            Assert.Contains("Damage ×3", Run("type 5 3", "type 3 abc", "type 3 30", "type 3 0", "screen"));
            Character boar = Character.GetAllCharacters().First(c => !c.IsPlayer());
            Player player = Host.Player;
            var hit = new HitData();
            hit.m_damage.m_slash = 2f;
            hit.SetAttacker(player);
            // A slash hit of 2 from the player deals 2 × 3 = 6 to the boar, leaving it at 4, while
            // the HitData's own slash value stays 2.
            boar.Damage(hit);
            Assert.Equal(4f, boar.GetHealth());
            Assert.Equal(2f, hit.m_damage.m_slash);
            // The same hit on the player is not scaled: 10 − 2 = 8.
            player.Damage(hit);
            Assert.Equal(8f, player.GetHealth());
            Assert.Contains("DamageMultiplier = 3", ConfigText);
        }

        [Fact]
        public void SkillsCanBeSetOneOrAllAndTheirXpMultipliedWithTheChoicesSaved()
        {
            StartEnglish();
            // Selects Axes, replaces the level field's 100 with 40 and sets only the selected
            // skill, so Swords stays at 0.
            Run("key F6", "click Admin", "click Skills", "click Axes", "type 100 40", "click Set selected skill");
            Skills skills = Host.Player.GetSkills();
            Assert.Equal(40f, skills.GetSkillLevel(Skills.SkillType.Axes));
            Assert.Equal(0f, skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.Contains("Skill levels set: 1 → 40", Run("screen"));
            // 101 is outside 0–100 and is refused; setting again keeps Axes at 40.
            Assert.Contains("Enter a value in 0–100", Run("type 40 101", "wait 0.3", "screen"));
            Run("click Set selected skill");
            Assert.Equal(40f, skills.GetSkillLevel(Skills.SkillType.Axes));

            // An XP factor of 1001 is refused; 10 is then accepted and applied.
            Assert.Contains("XP multiplier must be 1–1000.", Run("type 1 1001", "click Apply XP", "wait 0.3", "screen"));
            Run("type 1001 10", "click Apply XP");
            // Ten times the experience of one level's worth lifts Run to level 3, where one would reach level 1.
            skills.RaiseSkill(Skills.SkillType.Run, 1f);
            Assert.Equal(3f, skills.GetSkillLevel(Skills.SkillType.Run));
            // All skills puts each of the four listed skills at 100.
            Run("click All skills");
            Assert.All(new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Run, Skills.SkillType.Jump },
                s => Assert.Equal(100f, skills.GetSkillLevel(s)));

            // After a restart the skill levels read 0 again, but the selected skill, the level 40
            // and the XP factor 10 come back from the config.
            Restart();
            Run("wait 0.1");
            string screen = Run("key F6", "click Admin", "wait 0.3", "screen");
            Assert.Contains("Axes · 0", screen);
            Assert.Contains("<40>", screen);
            Assert.Contains("<10>", screen);
        }
    }
}
