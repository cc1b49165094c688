/*
 * Checks the plugin's settings file and its handling of other mods' files. It verifies that the
 * file is written in nine numbered sections, that values from older section layouts and from other
 * mods' config files move into the new keys, and that two YAML files of other mods are tidied.
 * Each test uses With or WithSettings to write files into the config folder before the plugin
 * starts. It then reads the static Plugin entries, the rewritten file text and the log lines.
 * Because the entries are static, assertions on them must run inside the using block of the start
 * they describe.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Utils;
using Xunit;

namespace EvleNo.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Passed as an installed-mod id; starts without it leave out the "[9 - Epic Loot]"
        /// section, as the last check of the first test shows.
        /// </summary>
        private const string EpicLootId = "randyknapp.mods.epicloot";
        /// <summary>
        /// Default file name for Text and WithSettings.
        /// </summary>
        private const string Settings = "potato.tweaks.cfg";

        // Starts the plugin with the given files (name, text) already in its config folder.
        private static Started With((string Name, string Text)[] files, params string[] guids) => new Started(folder =>
        {
            // Names may carry a subfolder, such as "StarLevelSystem/LocationResetSettings.yaml",
            // so the parent directory is created before each write.
            foreach (var (name, text) in files)
            {
                string path = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
        }, guids);

        /// <summary>
        /// Starts with only the settings file present, holding the given text.
        /// </summary>
        private static Started WithSettings(string text, params string[] guids) => With(new[] { (Settings, text) }, guids);

        /// <summary>
        /// Reads the file as it stands after the start, so it shows what the plugin rewrote or left
        /// alone.
        /// </summary>
        private static string Text(Started started, string name = Settings) => File.ReadAllText(Path.Combine(started.Folder, name));

        // The keys of one section of the settings file, in order.
        private static string[] Keys(string text, string section) => text.Split('\n').Select(l => l.Trim())
            .SkipWhile(l => l != "[" + section + "]").Skip(1).TakeWhile(l => !l.StartsWith("["))
            .Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Substring(0, l.IndexOf('=')).Trim()).ToArray();

        /// <summary>
        /// The first start has no settings file, so every entry is written with its default; the
        /// second start must read hand edits without rewriting them.
        /// </summary>
        [Fact]
        public void FirstStartWritesEveryEntryInNineSectionsAndTheNextStartReadsAnEditedValue()
        {
            string first;
            using (var started = new Started(EpicLootId))
            {
                first = Text(started);
                // Only lines that begin with "[" are kept, so this checks both the names and the
                // order of the section headers.
                Assert.Equal(new[] { "[1 - General]", "[2 - Visual effects]", "[3 - Interface]", "[4 - Items and loot]", "[5 - Trophies]",
                    "[6 - Skill loss on death]", "[7 - Skill XP]", "[8 - Stations and building]", "[9 - Epic Loot]" },
                    first.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[")));
                Assert.Contains("Bounty spacing = 300", first);
                Assert.Contains("Sleep share of players needed = 50", first);
                // Server-synced entries get a description suffix and an admin-only
                // ConfigurationManagerAttributes tag, while the local camera entry has neither the
                // suffix nor any tag.
                Assert.EndsWith(" [Synced with Server]", Plugin.SleepShare.Description.Description);
                Assert.True(Plugin.SleepShare.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
                Assert.DoesNotContain("[Synced", Plugin.CameraEnabled.Description.Description);
                Assert.Empty(Plugin.CameraEnabled.Description.Tags);
            }

            // Started again on the file with two values changed by hand: every value reads back as written.
            string edited = first.Replace("Camera zoom = true", "Camera zoom = false").Replace("Smelter speed = 1\n", "Smelter speed = 2.5\n");
            // The file must come back byte for byte, and no "Settings regrouped" log may appear,
            // since the new layout needs no migration. The smelter replacement includes "\n" so
            // that only the exact value 1 changes and not a longer number starting with 1.
            using (var again = WithSettings(edited, EpicLootId))
            {
                Assert.False(Plugin.CameraEnabled.Value);
                Assert.Equal(2.5f, Plugin.SmelterSpeed.Value);
                Assert.Equal(edited, Text(again));
                Assert.DoesNotContain(again.Start.Log.Lines, l => l.Text.StartsWith("Settings regrouped"));
            }
            // A start without EpicLootId leaves out the Epic Loot section.
            using (var bare = new Started())
                Assert.DoesNotContain("[9 - Epic Loot]", Text(bare));
        }

        /// <summary>
        /// Four old sections, each holding one value, must land in new keys, and the old headers
        /// and keys must disappear.
        /// </summary>
        [Fact]
        public void OldLayoutValuesMoveToTheirNewKeysAndTheOldLinesGo()
        {
            using var started = WithSettings("[1 - Camera]\nEnabled = false\n\n[12 - Smelters and kilns]\nSpeed = 3\n\n" +
                "[18 - Trophies]\nPity = false\n\n[24 - Sleeping]\nShare of players needed = 75\n");
            Assert.False(Plugin.CameraEnabled.Value);
            Assert.Equal(3f, Plugin.SmelterSpeed.Value);
            Assert.False(Plugin.TrophyPity.Value);
            Assert.Equal(75, Plugin.SleepShare.Value);
            // The log counts four values carried over and four old lines removed.
            Assert.Contains("Settings regrouped into 9 sections: 4 values carried over to their new places, 4 old lines tidied away.", started.Lines(LogLevel.Info));
            string text = Text(started);
            Assert.Contains("Camera zoom = false", text);
            Assert.Contains("Sleep share of players needed = 75", text);
            // The check is ordinal and case-sensitive, so "Share of players needed =" does not
            // match the new key "Sleep share of players needed =" with its lowercase "share".
            foreach (string old in new[] { "[1 - Camera]", "[12 - Smelters and kilns]", "[18 - Trophies]", "[24 - Sleeping]", "Share of players needed =" })
                Assert.DoesNotContain(old, text);
        }

        /// <summary>
        /// A second, older layout with different section numbers must also carry its values over,
        /// including a key that was renamed on the way.
        /// </summary>
        [Fact]
        public void OlderSectionsCarryTheirValuesOver()
        {
            using var started = WithSettings("[7 - Upgrade glow]\nEnabled = false\nGlow strength = 0.5\n\n" +
                "[12 - Stations, vehicles and map]\nSmelter capacity = 2\nCrafting station range = 1.5\n\n" +
                "[13 - Double dragon bed]\nBlankets = false\n\n[14 - Trophies]\nGrowth per dry kill = 0.4\n");
            Assert.False(Plugin.GlowEnabled.Value);
            Assert.Equal(0.5f, Plugin.GlowStrength.Value);
            Assert.Equal(2f, Plugin.SmelterOreCapacity.Value);
            Assert.Equal(1.5f, Plugin.StationRange.Value);
            Assert.False(Plugin.BedBlankets.Value);
            Assert.Equal(0.4f, Plugin.TrophyGrowth.Value);
            string text = Text(started);
            foreach (string old in new[] { "[7 - Upgrade glow]", "[12 - Stations, vehicles and map]", "[13 - Double dragon bed]", "[14 - Trophies]" })
                Assert.DoesNotContain(old, text);
            // "Crafting station range" from the old section ends up under the longer key name.
            Assert.Contains("Crafting station build range = 1.5", text);
        }

        /// <summary>
        /// When a key already has a value in its new place, the old value is dropped instead of
        /// copied.
        /// </summary>
        [Fact]
        public void AValueAlreadyAtItsNewPlaceWinsOverTheOldOne()
        {
            using var started = WithSettings("[1 - General]\nCamera zoom = true\n\n[1 - Camera]\nEnabled = false\n\n" +
                "[8 - Stations and building]\nSmelter speed = 4\n\n[12 - Stations, vehicles and map]\nSmelter speed = 2\n");
            // The camera keeps true from "[1 - General]" even though the old section says false.
            Assert.True(Plugin.CameraEnabled.Value);
            Assert.Equal(4f, Plugin.SmelterSpeed.Value);
            // The log reports zero values carried over and one old line removed.
            Assert.Contains("Settings regrouped into 9 sections: 0 values carried over to their new places, 1 old lines tidied away.", started.Lines(LogLevel.Info));
            Assert.DoesNotContain("[1 - Camera]", Text(started));
        }

        /// <summary>
        /// The old attack-cancel section is removed only when potato.fighter.cfg has an "Attack
        /// cancel" key under "[2 - Combat]"; a fighter file without it leaves the old line in
        /// place.
        /// </summary>
        [Fact]
        public void OldAttackCancelLineGoesOnlyOnceTheFighterModHasItsSection()
        {
            const string old = "[8 - Attack cancel]\nEnabled = false\n";
            using (var started = With(new[] { (Settings, old), ("potato.fighter.cfg", "[2 - Combat]\n\nAttack cancel = true\n") }))
                Assert.DoesNotContain("[8 - Attack cancel]", Text(started));
            using (var started = With(new[] { (Settings, old), ("potato.fighter.cfg", "[1 - General]\n\nEnabled = true\n") }))
                Assert.Contains("[8 - Attack cancel]", Text(started));
        }

        /// <summary>
        /// Seven config files of other mods, each holding values that map onto Plugin entries or
        /// onto lines of the skill sections.
        /// </summary>
        private static readonly (string, string)[] OtherMods =
        {
            ("wheeze.valheim.dimmercombatparticleeffects.cfg", "[2 - Strength]\nOpacity = 0.35\n\n[3 - Sources]\nInclude hits on players = true\n"),
            ("hansenbansen.doublebed.cfg", "[Blankets]\nEnabled = false\n"),
            ("com.koendertjh.trophyassister.cfg", "[3 - Pity]\nGrowthPerKill = 0.3\nMode = Flat\n\n[1 - General]\nNotifyOnDrop = true\n"),
            ("org.bepinex.plugins.spearfishing.cfg", "[General]\nEnableBows = false\n"),
            ("TastyChickenLegs.DropMoreLoot.cfg", "[Loot]\nMultiplier for monster drops = 3\n\n[Stacking]\nItem Stack Multiplier = 2\n"),
            ("fentetor.valheim.epiclootaddons.cfg", "[Epic Loot Storage Materials - General]\nRange (m) = 20\n\n[Epic Loot Fixes - Lucky Loot]\nMessage position = TopLeft\n"),
            ("Mirfin.SkillLoss.cfg", "[Loss on death]\nSwords = 0.5\n\n[XP multipliers]\nWood Cutting = 3\n"),
        };

        /// <summary>
        /// The first start copies the values and logs each import; the second start must leave hand
        /// edits alone.
        /// </summary>
        [Fact]
        public void SettingsOfTheReplacedModsAreImportedOnceOnly()
        {
            string imported;
            using (var started = With(OtherMods, EpicLootId))
            {
                Assert.Equal(0.35f, Plugin.DimOpacity.Value);
                Assert.True(Plugin.DimOnPlayers.Value);
                Assert.False(Plugin.BedBlankets.Value);
                Assert.Equal(0.3f, Plugin.TrophyGrowth.Value);
                // "Mode = Flat" turns the flat-mode boolean on.
                Assert.True(Plugin.TrophyFlatMode.Value);
                Assert.True(Plugin.TrophyNotify.Value);
                Assert.False(Plugin.FishBows.Value);
                Assert.Equal(3f, Plugin.LootCreatures.Value);
                Assert.Equal(2, Plugin.ItemStackSize.Value);
                Assert.Equal(20f, Plugin.ChestMaterialsRange.Value);
                // The text "TopLeft" is parsed into the MessageHud enum value.
                Assert.Equal(MessageHud.MessageType.TopLeft, Plugin.LuckyLootPosition.Value);
                imported = Text(started);
                // Skill values are checked as lines in the settings file because they are not
                // Plugin properties.
                Assert.Contains("Swords = 0.5", imported);
                Assert.Contains("Wood Cutting = 3", imported);
                // The skill-loss file reports two copied values, one from each of its sections.
                Assert.Contains("Copied 2 skill settings from Mirfin.SkillLoss.cfg into this config.", started.Lines(LogLevel.Info));
                // Seven files are present, yet exactly six "Copied" lines must appear.
                Assert.Equal(6, started.Lines(LogLevel.Info).Count(l => l.StartsWith("Copied")));
            }

            // The next start, with the same files beside it and two imported values changed back by hand.
            using (var again = With(OtherMods.Append((Settings, imported.Replace("Combat effects opacity = 0.35", "Combat effects opacity = 1")
                .Replace("Double dragon bed blankets = false", "Double dragon bed blankets = true"))).ToArray(), EpicLootId))
            {
                // The source files are still present, but the values edited back by hand hold, and
                // no "Copied" line appears, so the import does not run a second time.
                Assert.Equal(1f, Plugin.DimOpacity.Value);
                Assert.True(Plugin.BedBlankets.Value);
                Assert.DoesNotContain(again.Start.Log.Lines, l => l.Text.StartsWith("Copied"));
            }
        }

        /// <summary>
        /// When the dimmer's own id is passed as installed, its file is not imported and opacity
        /// keeps its default of 1.
        /// </summary>
        [Fact]
        public void DimmerSettingsStayWithTheDimmerWhileItIsInstalled()
        {
            using var started = With(OtherMods.Take(1).ToArray(), Plugin.DimmerModId);
            Assert.Equal(1f, Plugin.DimOpacity.Value);
            Assert.DoesNotContain(started.Start.Log.Lines, l => l.Text.StartsWith("Copied"));
        }

        /// <summary>
        /// "faint" cannot be parsed as a number, so opacity stays at 1 and a warning names the key.
        /// Size from the same section is still copied as 0.5.
        /// </summary>
        [Fact]
        public void AnImportedValueThatDoesNotFitKeepsTheDefaultWithAWarning()
        {
            using var started = With(new[] { ("wheeze.valheim.dimmercombatparticleeffects.cfg", "[2 - Strength]\nOpacity = faint\nSize = 0.5\n") });
            Assert.Equal(1f, Plugin.DimOpacity.Value);
            Assert.Equal(0.5f, Plugin.DimSize.Value);
            Assert.Contains(started.Lines(LogLevel.Warning), l => l.StartsWith("Couldn't copy 'faint' into Combat effects opacity"));
        }

        /// <summary>
        /// The switches in the DropMoreLoot file decide which of its values are copied.
        /// </summary>
        [Fact]
        public void DropMoreLootSwitchesDecideWhatIsCopied()
        {
            // With "Disable Loot Settings = true", the monster multiplier of 3 is not copied (it
            // stays 1) and trophies turn off. With "Enable Pickup Range = false", range 5 is
            // ignored and the default of 2 stays. With "useWeightReduction = true", the weight
            // share of 0.5 is copied.
            using (With(new[] { ("TastyChickenLegs.DropMoreLoot.cfg", "[Pickup]\nDisable Loot Settings = true\nEnable Pickup Range = false\nPickup Range = 5\n\n" +
                "[Loot]\nMultiplier for monster drops = 3\nuseWeightReduction = true\npercentofweight = 0.5\n") }))
            {
                Assert.Equal(1f, Plugin.LootCreatures.Value);
                Assert.False(Plugin.LootTrophies.Value);
                Assert.Equal(2f, Plugin.PickupRangeSetting.Value);
                Assert.Equal(0.5f, Plugin.ItemWeight.Value);
            }
            // With no disable switch, the resource multiplier of 2 is copied and trophies stay on,
            // while the whitelist line still leaves LootOnly empty.
            using (With(new[] { ("TastyChickenLegs.DropMoreLoot.cfg", "[Loot]\nMultiplier for resources = 2\n\n[Whitelist]\nWhite List Itmes = Wood\n") }))
            {
                Assert.Equal(2f, Plugin.LootResources.Value);
                Assert.True(Plugin.LootTrophies.Value);
                Assert.Equal("", Plugin.LootOnly.Value);
            }
        }

        /// <summary>
        /// A sub-mod switched off in the add-ons file keeps its features off here, even where its
        /// own section says true.
        /// </summary>
        [Fact]
        public void EpicLootAddOnsSwitchedOffThereStayOffHere()
        {
            using var started = With(new[] { ("fentetor.valheim.epiclootaddons.cfg", "[0 - Sub-mods]\nEpic Loot Fixes = false\nEnchant Glow Toggle = False\nShard Exclusivity = true\n\n" +
                "[Epic Loot Fixes - Damage stacking]\nDamage effects stack = true\n\n[Enchant Glow Toggle - Always]\nHide Glowing aura = true\n\n" +
                "[Shard Exclusivity - General]\nIgnore effect exclusions for shards = false\n") }, EpicLootId);
            // Damage stacking stays off despite "Damage effects stack = true", because "Epic Loot
            // Fixes = false"; the eitr tooltip, which also belongs to the fixes, is off as well.
            Assert.False(Plugin.DamageStacking.Value);
            Assert.False(Plugin.EitrTooltip.Value);
            Assert.False(Plugin.HideGlowing.Value);
            // Shard Exclusivity is on, so its false value is copied as written.
            Assert.False(Plugin.ShardsIgnoreClashes.Value);
            // Chest materials have no switch in this file, so that entry stays true.
            Assert.True(Plugin.ChestMaterialsEnabled.Value);
        }

        /// <summary>
        /// "StarKillBonus = false" sets extra kills per star to 0 even though the file says 3. The
        /// lowercase "flat" still selects flat mode.
        /// </summary>
        [Fact]
        public void TrophyAssisterStarBonusOffMeansNoExtraKillsPerStar()
        {
            using var started = With(new[] { ("com.koendertjh.trophyassister.cfg", "[3 - Pity]\nExtraKillsPerStar = 3\nStarKillBonus = false\nMode = flat\n") });
            Assert.Equal(0, Plugin.TrophyExtraKillsPerStar.Value);
            Assert.True(Plugin.TrophyFlatMode.Value);
        }

        /// <summary>
        /// Only values inside the skill-loss file's loss and XP sections count. The line before any
        /// header, the "[General]" line, the commented Jump and the unreadable "lots" for Axes all
        /// keep 1, so only Blood Magic changes.
        /// </summary>
        [Fact]
        public void SkillLossImportReadsOnlyItsLossAndXpSections()
        {
            using var started = With(new[] { ("Mirfin.SkillLoss.cfg", "Swords = 0.1\n[General]\nRun = 0.2\n[Loss]\n# Jump = 0.3\nBlood Magic = 0.4\nAxes = lots\n") });
            string text = Text(started);
            // Each key is looked up as the first line starting with it, which pairs every expected
            // line with its own skill.
            Assert.Equal(new[] { "Blood Magic = 0.4", "Swords = 1", "Run = 1", "Jump = 1", "Axes = 1" },
                new[] { "Blood Magic =", "Swords =", "Run =", "Jump =", "Axes =" }.Select(k => text.Split('\n').First(l => l.StartsWith(k)).Trim()));
            Assert.Contains("Copied 1 skill settings from Mirfin.SkillLoss.cfg into this config.", started.Lines(LogLevel.Info));
        }

        /// <summary>
        /// Contains tabs inside a comment line and a tab indenting a normal YAML line.
        /// </summary>
        private const string TameList = "# Tame list\n\t# indented\twith tabs\nBoar:\n\tfood: Raspberry\n";
        /// <summary>
        /// The Foraging group holds $Pickable, and the Berries group lists two berry bushes next to
        /// Mushroom.
        /// </summary>
        private const string Resets = "Groups:\n  Foraging:\n    - $Pickable\n  Berries:\n    - RaspberryBush\n    - Mushroom\n    - BlueberryBush\n  Ores:\n    - MineRock_Copper\n";
        /// <summary>
        /// The second path lies in a subfolder, which With creates.
        /// </summary>
        private static readonly (string, string)[] TidyFiles = { ("LetMeTameYou_DefaultTameList.yml", TameList), ("StarLevelSystem/LocationResetSettings.yaml", Resets) };

        [Fact]
        public void TidyTakesTabsOutOfTameListCommentsAndBerryBushesListedTwice()
        {
            using var started = With(TidyFiles);
            // Only the comment line loses its tabs, each replaced by two spaces, and "\tfood"
            // keeps its tab.
            Assert.Equal("# Tame list\n  # indented  with tabs\nBoar:\n\tfood: Raspberry\n", Text(started, "LetMeTameYou_DefaultTameList.yml"));
            // Both bush entries leave Berries because Foraging already lists $Pickable, and
            // Mushroom stays. Line endings are converted to "\n" before comparing.
            Assert.Equal("Groups:\n  Foraging:\n    - $Pickable\n  Berries:\n    - Mushroom\n  Ores:\n    - MineRock_Copper\n",
                Text(started, "StarLevelSystem/LocationResetSettings.yaml").Replace("\r\n", "\n"));
        }

        [Fact]
        public void TidyOffLeavesOtherModsFilesAlone()
        {
            // The switch turns tidying off both under its current section and under the older "[10
            // - Bug fixes]" header, and both files stay byte for byte as written.
            foreach (string off in new[] { "[1 - General]\nTidy other mods config files = false\n", "[10 - Bug fixes]\nTidy other mods config files = false\n" })
            {
                using var started = With(TidyFiles.Append((Settings, off)).ToArray());
                Assert.False(Plugin.TidyConfigs.Value);
                Assert.Equal(TameList, Text(started, "LetMeTameYou_DefaultTameList.yml"));
                Assert.Equal(Resets, Text(started, "StarLevelSystem/LocationResetSettings.yaml"));
            }
        }

        /// <summary>
        /// Once $Pickable is replaced by Mushroom in Foraging, the berry bushes are no longer
        /// covered, so the file is left unchanged.
        /// </summary>
        [Fact]
        public void BerryBushesStayWhenForagingDoesNotCoverThem()
        {
            string resets = Resets.Replace("- $Pickable", "- Mushroom");
            using var started = With(new[] { ("StarLevelSystem/LocationResetSettings.yaml", resets) });
            Assert.Equal(resets, Text(started, "StarLevelSystem/LocationResetSettings.yaml"));
        }

        /// <summary>
        /// Both skill sections must hold one key per skill type except "None" and "All", plus
        /// "Enabled" first and "Other skills" last.
        /// </summary>
        [Fact]
        public void SkillSettingsHaveAnEntryForEverySkillInBothSections()
        {
            using var started = new Started();
            string text = Text(started);
            string[] skills = Enum.GetNames(typeof(Skills.SkillType)).Where(n => n != "None" && n != "All").ToArray();
            foreach (string section in new[] { "6 - Skill loss on death", "7 - Skill XP" })
            {
                string[] keys = Keys(text, section);
                // Two more keys than skill names: "Enabled" at the start and "Other skills" at the
                // end.
                Assert.Equal(skills.Length + 2, keys.Length);
                Assert.Equal("Enabled", keys.First());
                Assert.Equal("Other skills", keys.Last());
                Assert.Contains("Blood Magic", keys);
                Assert.Contains("Wood Cutting", keys);
                Assert.Contains("Ride", keys);
                Assert.DoesNotContain("None", keys);
            }
            // The catch-all XP entry is one of the server-synced settings.
            Assert.EndsWith(" [Synced with Server]", SkillSettings.OtherXp.Description.Description);
        }
    }
}
