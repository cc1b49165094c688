/*
 * Reads other plugins' cfg files as plain text and copies their values into this plugin's config
 * entries. Read turns a cfg into a "section|key" dictionary. Set converts a string with the
 * BepInEx TOML converter and logs a warning instead of throwing. Copy and CopyBool look up one key
 * and pass it to Set. CarryOver moves a renamed setting within this plugin's own file, and each
 * Import method maps one other plugin's keys onto Plugin's entries, returning early when that file
 * gives no keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EvleNo
{
    internal static class ConfigText
    {
        // Reads a cfg: "[Section]" headers and "Key = value" lines, indexed by
        // "section|key".
        internal static Dictionary<string, string> Read(string path)
        {
            var result = new Dictionary<string, string>();
            try
            {
                // A missing file gives an empty dictionary, which the Import methods treat as
                // nothing to copy.
                if (!File.Exists(path))
                {
                    return result;
                }
                // Keys that appear before any header are stored under the empty section, e.g.
                // "|Key".
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // A header such as "[2 - Strength]" sets the section to "2 - Strength" for the
                    // lines that follow it.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    // The line is split at the first '=', so "A = b=c" stores "b=c" under
                    // "section|A". A line starting with '=' or containing none is ignored.
                    int equals = line.IndexOf('=');
                    if (equals > 0)
                    {
                        // A repeated key keeps the last value read.
                        result[section + "|" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            catch (Exception exception)
            {
                // The whole file is read before parsing starts, so a read failure usually returns
                // an empty dictionary.
                Plugin.Log.LogWarning($"Couldn't read {Path.GetFileName(path)}: {exception.Message}");
            }
            return result;
        }

        private static void Set(ConfigEntryBase entry, string value)
        {
            try
            {
                // If the text can't be parsed for the entry's type, the exception is caught before
                // the assignment and the entry keeps its current value.
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Couldn't copy '{value}' into {entry.Definition.Key}: {exception.Message}");
            }
        }

        // Carries a setting over from an old key of the same file: if the new key isn't
        // in the file yet but the old one is, the entry takes the old value and the old
        // key is dropped from the file.
        internal static void CarryOver(
            ConfigFile config,
            Dictionary<string, string> before,
            string oldSection,
            string oldKey,
            ConfigEntryBase entry)
        {
            // Built in the same "section|key" form that Read produces, so it can be looked up in
            // before. This only works if before was read before the new entry was saved; otherwise
            // the new key is already present and nothing is carried over.
            string next = entry.Definition.Section + "|" + entry.Definition.Key;
            // A value already stored under the new key wins, and nothing happens when the old key
            // is absent.
            if (before.ContainsKey(next) || !before.TryGetValue(oldSection + "|" + oldKey, out string value))
            {
                return;
            }
            Set(entry, value);
            // OrphanedEntries is ConfigFile's non-public store of lines that have no bound entry,
            // and removing the old key there keeps Save from writing it back. If the property
            // isn't found, the old key stays in the file.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as Dictionary<ConfigDefinition, string>;
            orphaned?.Remove(new ConfigDefinition(oldSection, oldKey));
            // Saving writes the carried value under the new key.
            config.Save();
        }

        internal static void CopyBool(ConfigFile config, string otherFile, string section, string key, ConfigEntry<bool> entry)
        {
            // Each call reads the other file again, unlike the Import methods, which read once and
            // Copy many keys.
            var other = Read(Path.Combine(Paths.ConfigPath, otherFile));
            if (other.TryGetValue(section + "|" + key, out string value))
            {
                Set(entry, value);
            }
        }

        private static void Copy(Dictionary<string, string> other, string section, string key, ConfigEntryBase entry)
        {
            // A key missing from the other file leaves the entry at its current value.
            if (other.TryGetValue(section + "|" + key, out string value))
            {
                Set(entry, value);
            }
        }

        internal static void ImportDimmer(ConfigFile config)
        {
            // The other file is looked up by its fixed name in BepInEx's config folder.
            var other = Read(Path.Combine(Paths.ConfigPath, "wheeze.valheim.dimmercombatparticleeffects.cfg"));
            // An empty result means the file is missing, unreadable or has no keys; nothing is
            // copied and no success line is logged.
            if (other.Count == 0)
            {
                return;
            }
            // Section names include the other file's numbering and must match it exactly, spaces
            // around the dash included.
            Copy(other, "1 - General", "Enabled", Plugin.DimEnabled);
            Copy(other, "2 - Strength", "Opacity", Plugin.DimOpacity);
            Copy(other, "2 - Strength", "Brightness", Plugin.DimBrightness);
            Copy(other, "2 - Strength", "Size", Plugin.DimSize);
            Copy(other, "3 - Sources", "Character hit effects", Plugin.DimCreatureHits);
            Copy(other, "3 - Sources", "Weapon hit effects", Plugin.DimWeapons);
            Copy(other, "3 - Sources", "Projectile hit effects", Plugin.DimImpacts);
            Copy(other, "3 - Sources", "Status effect visuals on creatures", Plugin.DimStatus);
            Copy(other, "3 - Sources", "Include hits on players", Plugin.DimOnPlayers);
            Plugin.Log.LogInfo("Copied the combat effects dimmer settings from Dimmer Combat Particle Effects.");
        }

        internal static void ImportSpearfishing(ConfigFile config)
        {
            var other = Read(Path.Combine(Paths.ConfigPath, "org.bepinex.plugins.spearfishing.cfg"));
            if (other.Count == 0)
            {
                return;
            }
            // Four switches map one-to-one onto this plugin's fishing entries.
            Copy(other, "General", "EnableSpears", Plugin.FishSpears);
            Copy(other, "General", "EnableHarpoons", Plugin.FishHarpoons);
            Copy(other, "General", "EnableBows", Plugin.FishBows);
            Copy(other, "General", "EnableCrossbows", Plugin.FishCrossbows);
            Plugin.Log.LogInfo("Copied the spearfishing settings from Spearfishing.");
        }

        internal static void ImportDropMoreLoot(ConfigFile config)
        {
            var other = Read(Path.Combine(Paths.ConfigPath, "TastyChickenLegs.DropMoreLoot.cfg"));
            // Is reads a full "section|key". Any value other than "true" in any case counts as
            // false, and a missing key returns the fallback.
            bool Is(string key, bool fallback)
            {
                return other.TryGetValue(key, out string value ) ? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) : fallback;
            }
            if (other.Count == 0)
            {
                return;
            }
            // Loot multipliers are copied only when the other file doesn't disable its loot
            // settings. In that case trophies are switched on, and the whitelist is copied only if
            // its filter was enabled.
            if (!Is("Pickup|Disable Loot Settings", false))
            {
                Copy(other, "Loot", "Multiplier for monster drops", Plugin.LootCreatures);
                Copy(other, "Loot", "Multiplier for resources", Plugin.LootResources);
                Copy(other, "Loot", "Multiplier for pickable objects", Plugin.LootPickables);
                Plugin.LootTrophies.Value = true;
                if (Is("Whitelist|Enable whitelist filter", false))
                {
                    Copy(other, "Whitelist", "White List Itmes", Plugin.LootOnly);
                }
            }
            // Weight, stacking and pickup range use true as their fallback, so a file without the
            // switch still has its value copied.
            if (Is("Loot|useWeightReduction", true))
            {
                Copy(other, "Loot", "percentofweight", Plugin.ItemWeight);
            }
            if (Is("Stacking|Enable Stacking", true))
            {
                Copy(other, "Stacking", "Item Stack Multiplier", Plugin.ItemStackSize);
            }
            if (Is("Pickup|Enable Pickup Range", true))
            {
                Copy(other, "Pickup", "Pickup Range", Plugin.PickupRangeSetting);
            }
            // Floating in water is copied with no switch check.
            Copy(other, "Pickup", "Items Float in Water", Plugin.ItemsFloat);
            Plugin.Log.LogInfo("Copied the loot and item settings from DropMoreLoot.");
        }

        // A sub-mod switched off in the other mod's file turns the matching settings off.
        internal static void ImportEpicLootAddons(ConfigFile config)
        {
            var other = Read(Path.Combine(Paths.ConfigPath, "digi.valheim.epiclootaddons.cfg"));
            // On counts a sub-mod as on unless its "0 - Sub-mods" key says "false" in any case:
            // "False" turns it off, while "no" or a missing key leaves it on.
            bool On(string part)
            {
                return !other.TryGetValue("0 - Sub-mods|" + part, out string value ) || !string.Equals(value , "false", StringComparison.OrdinalIgnoreCase);
            }
            if (other.Count == 0)
            {
                return;
            }
            // Values are copied first and then overridden: when the sub-mod is off, its settings
            // are forced to false whatever was copied.
            Copy(other, "Epic Loot Storage Materials - General", "Enabled", Plugin.ChestMaterialsEnabled);
            Copy(other, "Epic Loot Storage Materials - General", "Range (m)", Plugin.ChestMaterialsRange);
            Copy(other, "Epic Loot Storage Materials - General", "Chest trophies in Sacrifice", Plugin.ChestTrophies);
            Copy(other, "Epic Loot Storage Materials - General", "Chest shardstones in Sacrifice", Plugin.ChestShardstones);
            Copy(other, "Epic Loot Storage Materials - Sacrifice", "Roll double output per item", Plugin.SacrificePerItem);

            if (!On("Epic Loot Storage Materials"))
            {
                Plugin.ChestMaterialsEnabled.Value = Plugin.SacrificePerItem.Value = false;
            }
            Copy(other, "Epic Loot Fixes - Damage stacking", "Damage effects stack", Plugin.DamageStacking);
            Copy(other, "Epic Loot Fixes - Double and Triple Shot", "Normal cost", Plugin.ShotNormalCost);
            Copy(other, "Epic Loot Fixes - Double and Triple Shot", "Double Magic Shot doubles the summon limit", Plugin.ShotSummonLimit);
            Copy(other, "Epic Loot Fixes - Lucky Loot", "Show Lucky Loot message", Plugin.LuckyLootMessage);
            Copy(other, "Epic Loot Fixes - Lucky Loot", "Message position", Plugin.LuckyLootPosition);
            Copy(other, "Epic Loot Fixes - Lucky Loot", "Lucky Loot on birds", Plugin.LuckyLootBirds);
            Copy(other, "Epic Loot Fixes - Performance", "Faster chest loading", Plugin.FasterChestLoading);
            Copy(other, "Epic Loot Fixes - Tooltips", "Show eitr cost on enchanted items", Plugin.EitrTooltip);
            if (!On("Epic Loot Fixes"))
            {
                Plugin.DamageStacking.Value = Plugin.ShotNormalCost.Value =
                    Plugin.ShotSummonLimit.Value = Plugin.LuckyLootMessage.Value =
                    Plugin.LuckyLootBirds.Value = Plugin.FasterChestLoading.Value =
                    Plugin.EitrTooltip.Value = false;
            }

            // Glow settings are copied only while that sub-mod is on; when it is off they keep
            // their current values instead of being forced off.
            if (On("Enchant Glow Toggle"))
            {
                Copy(other, "Enchant Glow Toggle - Always", "Hide Glowing aura", Plugin.HideGlowing);
                Copy(other, "Enchant Glow Toggle - Always", "Hide all enchantment effects", Plugin.HideEnchantEffects);
                Copy(other, "Enchant Glow Toggle - Always", "Hide legendary textures", Plugin.HideLegendaryLooks);
            }
            // Copied first and then forced false when the sub-mod is off, the same pattern as
            // above.
            Copy(other, "Shard Exclusivity - General", "Ignore effect exclusions for shards", Plugin.ShardsIgnoreClashes);
            if (!On("Shard Exclusivity"))
            {
                Plugin.ShardsIgnoreClashes.Value = false;
            }
            Plugin.Log.LogInfo("Copied the settings from Epic Loot Add-ons.");
        }

        internal static void ImportTrophyAssister(ConfigFile config)
        {
            var other = Read(Path.Combine(Paths.ConfigPath, "com.koendertjh.trophyassister.cfg"));
            if (other.Count == 0)
            {
                return;
            }
            Copy(other, "3 - Pity", "Enabled", Plugin.TrophyPity);
            // Mode is free text: only "Flat" in any case turns flat mode on, and any other value
            // turns it off.
            if (other.TryGetValue("3 - Pity|Mode", out string mode))
            {
                Plugin.TrophyFlatMode.Value = string.Equals(mode, "Flat", StringComparison.OrdinalIgnoreCase);
            }
            Copy(other, "3 - Pity", "GrowthPerKill", Plugin.TrophyGrowth);
            Copy(other, "3 - Pity", "RareThreshold", Plugin.TrophyRareThreshold);
            Copy(other, "3 - Pity", "RareGrowthPerKill", Plugin.TrophyRareGrowth);
            Copy(other, "3 - Pity", "FlatBonusPerKill", Plugin.TrophyFlatBonus);
            Copy(other, "3 - Pity", "GuaranteeAfterKills", Plugin.TrophyGuarantee);
            Copy(other, "3 - Pity", "OnlyCountMyKills", Plugin.TrophyOnlyMine);
            Copy(other, "3 - Pity", "ExtraKillsPerStar", Plugin.TrophyExtraKillsPerStar);
            // A "false" StarKillBonus zeroes the extra kills per star after they were copied; any
            // other value keeps the copied number.
            if (other.TryGetValue("3 - Pity|StarKillBonus", out string starBonus)
                && string.Equals(starBonus, "false", StringComparison.OrdinalIgnoreCase))
            {
                Plugin.TrophyExtraKillsPerStar.Value = 0;
            }
            Copy(other, "2 - Base boost", "ChanceMultiplier", Plugin.TrophyChanceMultiplier);
            Copy(other, "2 - Base boost", "OnlyUncollected", Plugin.TrophyOnlyUncollected);
            Copy(other, "4 - Trophy list", "ShowChances", Plugin.TrophyShowChances);
            Copy(other, "4 - Trophy list", "ShowMissing", Plugin.TrophyShowMissing);
            Copy(other, "4 - Trophy list", "SpoilerFree", Plugin.TrophySpoilerFree);
            Copy(other, "4 - Trophy list", "HiddenTrophies", Plugin.TrophyHidden);
            Copy(other, "1 - General", "NotifyOnDrop", Plugin.TrophyNotify);
            Copy(other, "1 - General", "ShowPityProgress", Plugin.TrophyShowProgress);
            Plugin.Log.LogInfo("Copied the trophy settings from TrophyAssister.");
        }
    }
}
