/*
 * Starts the plugin alongside different sets of other installed mod ids and checks what it logs
 * and writes. AssertLoadedWhole is the shared check for a clean start, and the other tests read
 * the settings file or the warnings that explain why a feature stays off.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace EvleNo.Tests
{
    public class StartTests
    {
        private static void AssertLoadedWhole(Started started)
        {
            // The loader's lines and the plugin's own error lines are checked separately, so an
            // error from either side fails the load; no line may report a feature as disabled.
            Assert.Empty(started.Start.Loader.Lines.FindAll(l => l.Level == LogLevel.Error));
            Assert.Empty(started.Lines(LogLevel.Error));
            Assert.DoesNotContain(started.Start.Log.Lines, l => l.Text.Contains("is disabled"));
        }

        [Fact]
        public void LoadsBareAndWritesItsSettings()
        {
            using var started = new Started();
            started.Frames(3);
            AssertLoadedWhole(started);
            // potato.tweaks.cfg in the test folder holds the settings; the ninth section appears
            // only when the matching mod ids were passed to Started.
            string settings = File.ReadAllText(Path.Combine(started.Folder, "potato.tweaks.cfg"));
            Assert.Contains("[1 - General]", settings);
            Assert.DoesNotContain("[9 - Epic Loot]", settings);
        }

        [Fact]
        public void LoadsWithTheStandInModsAndEnablesEveryEpicLootFeature()
        {
            using var started = new Started("randyknapp.mods.epicloot", "MidnightsFX.StarLevelSystem",
                "randyknapp.mods.equipmentandquickslots", "goldenrevolver.quick_stack_store", "ishid4.mods.betterarchery");
            started.Frames(3);
            AssertLoadedWhole(started);
            Assert.Contains("[9 - Epic Loot]", File.ReadAllText(Path.Combine(started.Folder, "potato.tweaks.cfg")));
        }

        [Fact]
        public void DoubleBedModKeepsTheDoubleDragonBedOff()
        {
            using var started = new Started("hansenbansen.doublebed");
            Assert.Contains("Double Dragon Bed is installed, so EvleNo' double dragon bed stays off. Remove Double Dragon Bed to use it.",
                started.Lines(LogLevel.Warning));
        }

        [Fact]
        public void ModsWhoseNamesSortAfterItStillKeepTheirFeaturesOff()
        {
            using var started = new Started("smoke_collision", "tastychickenlegs.BlastFurnaceTakesAll");
            // Each warning is cut at " is installed" to leave the feature name, and the names are
            // sorted so the check does not depend on log order.
            Assert.Equal(new[] { "Blast Furnace Takes All", "Smoke Collision" },
                started.Lines(LogLevel.Warning).Select(l => l.Substring(0, l.IndexOf(" is installed"))).OrderBy(n => n));
        }
    }
}
