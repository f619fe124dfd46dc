/*
 * Provides a shared base for the integration tests and one start-up smoke test. Each test gets its
 * own temporary folder, builds the example host from command-line style arguments, and starts it
 * with the console redirected into Log. It then drives the host through text commands whose
 * returned texts are joined. Disposal resets the engine state and deletes the folder. Parallel
 * test runs are disabled for the whole assembly because the console writer, the engine state and
 * Harmony's patch list are process-wide, so tests running at once would see each other's host.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimSpawner.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimSpawner.Tests
{
    /// <summary>Starts the example host in-process, in a fresh folder, the way `dotnet run --project example` does.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance gives each test its own config folder, so config written by
        /// one test is not read by another.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "vs-tests-" + Guid.NewGuid().ToString("N"));
        protected ExampleHost Host;
        /// <summary>What the plug-in logged while it started.</summary>
        protected readonly StringWriter Log = new StringWriter();

        protected ExampleHost Start(params string[] args)
        {
            // Host is set before Start runs, so a test can still reach the host object if start-up
            // throws.
            Host = ExampleHost.FromArgs(args);
            TextWriter console = System.Console.Out;
            // Console output is swapped only while Start runs, and the finally block puts the old
            // writer back even if start-up throws, so later output is not swallowed into Log.
            System.Console.SetOut(Log);
            try { Host.Start(Path.Combine(Folder, "BepInEx", "config")); }
            finally { System.Console.SetOut(console); }
            return Host;
        }

        /// <summary>Starts the host with the HUD in English.</summary>
        protected ExampleHost StartEnglish(params string[] args)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            // Seeding the plug-in's config before the first start fixes the display language, so
            // the English captions that tests assert on are the ones rendered.
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "com.selnovan.valheimspawner.cfg"), "[General]\nDisplayLanguage = English\n");
            return Start(args);
        }

        /// <summary>
        /// Executes the commands in order and concatenates what each returns, so a trailing
        /// "screen" command reports the HUD as it stands after the earlier commands.
        /// </summary>
        protected string Run(params string[] commands) => string.Concat(commands.Select(c => Host.Execute(c)));

        public void Dispose()
        {
            // The engine is reset before the folder is deleted; an IOException from the delete is
            // swallowed so cleanup cannot fail a test that already passed.
            EngineHost.Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class HostTests : HostTest
    {
        [Fact]
        public void PluginLoadsInstallsItsPatchesAndF6OpensTheHud()
        {
            StartEnglish();
            // A clean start leaves no engine exceptions and no warning or error lines in the
            // captured log.
            Assert.Empty(EngineHost.Exceptions);
            Assert.DoesNotContain("[Warning", Log.ToString());
            Assert.DoesNotContain("[Error", Log.ToString());
            // Each patched method is named as declaring type plus method name, the same form as
            // the targets listed below.
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string target in new[] { "ZNet.OnNewConnection", "ZInput.GetButtonDown", "GameCamera.UpdateMouseCapture", "Player.InGhostMode",
                "BaseAI.IsEnemy", "Character.Damage", "InventoryGui.OnDropOutside", "RandEventSystem.StartRandomEvent", "ItemDrop.GetHoverText", "Skills.RaiseSkill" })
                Assert.Contains(target, patched);
            // The HUD is closed right after start; F6 opens it on the catalogue and Escape closes
            // it again.
            Assert.DoesNotContain("NEXUS ADMIN TOOLS", Run("screen"));
            string screen = Run("key F6", "screen");
            Assert.Contains("[Catalogue]", screen);
            Assert.Contains("[Close [F6]]", screen);
            Assert.Contains("Boar", screen);
            Assert.DoesNotContain("NEXUS ADMIN TOOLS", Run("key Escape", "screen"));
        }
    }
}
