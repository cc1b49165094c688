/*
 * Parses BepInEx .cfg text into a flat dictionary keyed by section and key, then pushes chosen
 * values into this mod's ConfigEntry objects through BepInEx's TOML converter. Each Import method
 * reads one other mod's file, stops when that yields nothing, copies setting by setting, and then
 * overrides some results where a master switch in that file was off. CarryOver and DropMoved work
 * on this mod's own ConfigFile instead. They reach its OrphanedEntries by reflection so that a
 * moved key is no longer kept, then save. Every value goes through Set, which logs and skips text
 * the target type can't parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EvleNo
{
    // Other mods were pulled into this one, and each of them kept its settings in a .cfg of its own
    // in BepInEx's config folder. The players picked those settings, so each known setting is
    // copied across from the old file into this mod's own setting. The old files are only read.
    static class ConfigText
    {
        // Every setting in a .cfg file, keyed as "section|key".
        internal static Dictionary<string, string> Read(string path)
        {
            // Returned even when reading fails, so a missing or unreadable file gives an empty
            // dictionary and callers treat Count == 0 as nothing to import.
            Dictionary<string, string> all = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(path)) return all;
                // Keys above any section header are stored under an empty section, as "|Key".
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // BepInEx writes descriptions, types and defaults as lines starting with "#",
                    // so skipping them leaves only headers and settings.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // "[2 - Strength]" becomes section "2 - Strength"; a header stays in effect
                    // until the next one.
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines starting with '=', which would give an
                    // empty key.
                    if (eq <= 0) continue;
                    // Only the first '=' splits, so a value may contain '='. "Opacity = 0.5" under
                    // [2 - Strength] becomes "2 - Strength|Opacity" → "0.5". A repeated key keeps
                    // the later value.
                    all[section + "|" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't read {Path.GetFileName(path)}: {ex.Message}"); }
            return all;
        }

        /// <summary>
        /// Lets other classes use the same logged, exception-free conversion as the imports here.
        /// </summary>
        internal static void SetValue(ConfigEntryBase entry, string value) => Set(entry, value);

        // Copied in the text it was read in, so a Color or an enum is whatever that means in the
        // new mod's own type.
        static void Set(ConfigEntryBase entry, string value)
        {
            // The text is parsed for the entry's own setting type. Text that type can't parse
            // throws, is logged, and leaves the entry unchanged.
            try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.SettingType); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't copy '{value}' into {entry.Definition.Key}: {ex.Message}"); }
        }

        // A setting that moved within the same file: the old value is copied to the new place when
        // the new place is not in the file yet, and the old one is dropped from the orphans.
        internal static void CarryOver(ConfigFile config, Dictionary<string, string> before, string oldSection, string oldKey, ConfigEntryBase entry)
        {
            // The "section|key" of the setting's new place, in the same form Read produces.
            string key = entry.Definition.Section + "|" + entry.Definition.Key, value;
            // When the new place already had a value in the file, the player's value there wins
            // and nothing is copied. Nothing happens either when the old key was never written.
            if (before.ContainsKey(key) || !before.TryGetValue(oldSection + "|" + oldKey, out value)) return;
            Set(entry, value);
            // OrphanedEntries is ConfigFile's non-public store of keys read from disk that no Bind
            // claimed, and it is written back on save. A null result just skips the removal.
            Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;
            if (orphans != null) orphans.Remove(new ConfigDefinition(oldSection, oldKey));
            // Saving writes the copied value to disk and, once the orphan is removed, leaves the
            // old key out of the file.
            config.Save();
        }

        // A setting that moved to another file: once that file has its section, the old one is
        // dropped from the orphans of this one.
        internal static void DropMoved(ConfigFile config, string otherFile, string otherSection, string oldSection, string oldKey)
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, otherFile);
                // A plain substring test over the whole file, so the section name appearing
                // anywhere in the text counts as present.
                if (!File.Exists(path) || !File.ReadAllText(path).Contains(otherSection)) return;
                Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;
                // Saves only when an orphan was actually removed.
                if (orphans != null && orphans.Remove(new ConfigDefinition(oldSection, oldKey))) config.Save();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't tidy the moved setting {oldSection} / {oldKey}: {ex.Message}"); }
        }

        // Brought across when the other file has the setting.
        internal static void CopyBool(ConfigFile config, string otherFile, string section, string key, ConfigEntry<bool> entry)
        {
            // Reads the other file afresh on every call; a missing file or key leaves the entry as
            // it was.
            if (Read(Path.Combine(Paths.ConfigPath, otherFile)).TryGetValue(section + "|" + key, out string value))
                Set(entry, value);
        }

        // Brought across when the old file has the setting.
        static void Copy(Dictionary<string, string> other, string section, string key, ConfigEntryBase entry)
        {
            // A key the old file lacks leaves the entry at its current value.
            if (other.TryGetValue(section + "|" + key, out string value)) Set(entry, value);
        }

        internal static void ImportDimmer(ConfigFile config)
        {
            Dictionary<string, string> old = Read(Path.Combine(Paths.ConfigPath, "wheeze.valheim.dimmercombatparticleeffects.cfg"));
            // An empty result means no file, an unreadable one or no settings. After this the
            // success line is logged even if none of the listed keys matched.
            if (old.Count == 0) return;
            Copy(old, "1 - General", "Enabled", Plugin.DimEnabled);
            Copy(old, "2 - Strength", "Opacity", Plugin.DimOpacity);
            Copy(old, "2 - Strength", "Brightness", Plugin.DimBrightness);
            Copy(old, "2 - Strength", "Size", Plugin.DimSize);
            Copy(old, "3 - Sources", "Character hit effects", Plugin.DimCreatureHits);
            Copy(old, "3 - Sources", "Weapon hit effects", Plugin.DimWeapons);
            Copy(old, "3 - Sources", "Projectile hit effects", Plugin.DimImpacts);
            Copy(old, "3 - Sources", "Status effect visuals on creatures", Plugin.DimStatus);
            Copy(old, "3 - Sources", "Include hits on players", Plugin.DimOnPlayers);
            Plugin.Log.LogInfo("Copied the combat effects dimmer settings from Dimmer Combat Particle Effects.");
        }

        internal static void ImportSpearfishing(ConfigFile config)
        {
            Dictionary<string, string> old = Read(Path.Combine(Paths.ConfigPath, "org.bepinex.plugins.spearfishing.cfg"));
            if (old.Count == 0) return;
            Copy(old, "General", "EnableSpears", Plugin.FishSpears);
            Copy(old, "General", "EnableHarpoons", Plugin.FishHarpoons);
            Copy(old, "General", "EnableBows", Plugin.FishBows);
            Copy(old, "General", "EnableCrossbows", Plugin.FishCrossbows);
            Plugin.Log.LogInfo("Copied the spearfishing settings from Spearfishing.");
        }

        // Disable Loot Settings in the other mod switches its loot multipliers off, and with it on
        // there is nothing of those to bring across.
        internal static void ImportDropMoreLoot(ConfigFile config)
        {
            Dictionary<string, string> other = Read(Path.Combine(Paths.ConfigPath, "TastyChickenLegs.DropMoreLoot.cfg"));
            // Whether one of that mod's switches is on: its default where the setting is not there.
            bool Is(string key, bool fallback) => other.TryGetValue(key, out string value) ? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) : fallback;
            if (other.Count == 0) return;
            // Disable Loot Settings counts as off when absent, so loot values are carried unless
            // that mod switched them off.
            if (!Is("Pickup|Disable Loot Settings", false))
            {
                Copy(other, "Loot", "Multiplier for monster drops", Plugin.LootCreatures);
                Copy(other, "Loot", "Multiplier for resources", Plugin.LootResources);
                Copy(other, "Loot", "Multiplier for pickable objects", Plugin.LootPickables);
                // Set to true whenever loot values are carried, whatever the other file says.
                Plugin.LootTrophies.Value = true;
                // The whitelist is carried only when that mod's filter was enabled, since
                // otherwise its list had no effect there.
                if (Is("Whitelist|Enable whitelist filter", false))
                    Copy(other, "Whitelist", "White List Itmes", Plugin.LootOnly);
            }
            // These switches default to true when absent. A file without "Stacking|Enable
            // Stacking" still has its stack multiplier copied.
            if (Is("Loot|useWeightReduction", true))
                Copy(other, "Loot", "percentofweight", Plugin.ItemWeight);
            if (Is("Stacking|Enable Stacking", true))
                Copy(other, "Stacking", "Item Stack Multiplier", Plugin.ItemStackSize);
            if (Is("Pickup|Enable Pickup Range", true))
                Copy(other, "Pickup", "Pickup Range", Plugin.PickupRangeSetting);
            // Carried without checking any switch.
            Copy(other, "Pickup", "Items Float in Water", Plugin.ItemsFloat);
            Plugin.Log.LogInfo("Copied the loot and item settings from DropMoreLoot.");
        }

        // Its "0 - Sub-mods" tab switches each part off, and a part switched off there is off here
        // as well.
        internal static void ImportEpicLootAddons(ConfigFile config)
        {
            Dictionary<string, string> other = Read(Path.Combine(Paths.ConfigPath, "fentetor.valheim.epiclootaddons.cfg"));
            // A part counts as on unless its value is exactly "false", ignoring case; a missing
            // key or any other text counts as on.
            bool On(string part) => !other.TryGetValue("0 - Sub-mods|" + part, out string value) || !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
            if (other.Count == 0) return;
            Copy(other, "Epic Loot Storage Materials - General", "Enabled", Plugin.ChestMaterialsEnabled);
            Copy(other, "Epic Loot Storage Materials - General", "Range (m)", Plugin.ChestMaterialsRange);
            Copy(other, "Epic Loot Storage Materials - General", "Chest trophies in Sacrifice", Plugin.ChestTrophies);
            Copy(other, "Epic Loot Storage Materials - General", "Chest shardstones in Sacrifice", Plugin.ChestShardstones);
            Copy(other, "Epic Loot Storage Materials - Sacrifice", "Roll double output per item", Plugin.SacrificePerItem);
            // Runs after the copies, so a part switched off ends false whatever values were copied
            // for it.
            if (!On("Epic Loot Storage Materials")) Plugin.ChestMaterialsEnabled.Value = Plugin.SacrificePerItem.Value = false;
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
                // One chained assignment clears all seven switches of the fixes part;
                // LuckyLootPosition is not among them and keeps the copied value.
                Plugin.DamageStacking.Value = Plugin.ShotNormalCost.Value = Plugin.ShotSummonLimit.Value
                    = Plugin.LuckyLootMessage.Value = Plugin.LuckyLootBirds.Value
                    = Plugin.FasterChestLoading.Value = Plugin.EitrTooltip.Value = false;
            }
            // Unlike the other parts, when this part is off nothing is forced, and the glow
            // settings stay at this mod's current values.
            if (On("Enchant Glow Toggle"))
            {
                Copy(other, "Enchant Glow Toggle - Always", "Hide Glowing aura", Plugin.HideGlowing);
                Copy(other, "Enchant Glow Toggle - Always", "Hide all enchantment effects", Plugin.HideEnchantEffects);
                Copy(other, "Enchant Glow Toggle - Always", "Hide legendary textures", Plugin.HideLegendaryLooks);
            }
            Copy(other, "Shard Exclusivity - General", "Ignore effect exclusions for shards", Plugin.ShardsIgnoreClashes);
            // Applied after the copy, as with the other parts.
            if (!On("Shard Exclusivity")) Plugin.ShardsIgnoreClashes.Value = false;
            Plugin.Log.LogInfo("Copied the settings from Epic Loot Add-ons.");
        }

        internal static void ImportTrophyAssister(ConfigFile config)
        {
            Dictionary<string, string> otherConfig = Read(Path.Combine(Paths.ConfigPath, "com.koendertjh.trophyassister.cfg"));
            if (otherConfig.Count == 0) return;
            // Nothing below depends on Enabled; each pity setting is copied on its own.
            Copy(otherConfig, "3 - Pity", "Enabled", Plugin.TrophyPity);
            // The mode is read without regard to case, so "flat" counts as Flat too.
            if (otherConfig.TryGetValue("3 - Pity|Mode", out string mode)) Plugin.TrophyFlatMode.Value = string.Equals(mode, "Flat", StringComparison.OrdinalIgnoreCase);
            Copy(otherConfig, "3 - Pity", "GrowthPerKill", Plugin.TrophyGrowth);
            Copy(otherConfig, "3 - Pity", "RareThreshold", Plugin.TrophyRareThreshold);
            Copy(otherConfig, "3 - Pity", "RareGrowthPerKill", Plugin.TrophyRareGrowth);
            Copy(otherConfig, "3 - Pity", "FlatBonusPerKill", Plugin.TrophyFlatBonus);
            Copy(otherConfig, "3 - Pity", "GuaranteeAfterKills", Plugin.TrophyGuarantee);
            Copy(otherConfig, "3 - Pity", "OnlyCountMyKills", Plugin.TrophyOnlyMine);
            Copy(otherConfig, "3 - Pity", "ExtraKillsPerStar", Plugin.TrophyExtraKillsPerStar);
            // Must follow the copy of ExtraKillsPerStar: when the star bonus was switched off, the
            // copied count is overwritten with 0.
            if (otherConfig.TryGetValue("3 - Pity|StarKillBonus", out string starBonus) && string.Equals(starBonus, "false", StringComparison.OrdinalIgnoreCase))
                Plugin.TrophyExtraKillsPerStar.Value = 0;
            // The remaining sections are copied as they stand, each key independently, with no
            // switch checked.
            Copy(otherConfig, "2 - Base boost", "ChanceMultiplier", Plugin.TrophyChanceMultiplier);
            Copy(otherConfig, "2 - Base boost", "OnlyUncollected", Plugin.TrophyOnlyUncollected);
            Copy(otherConfig, "4 - Trophy list", "ShowChances", Plugin.TrophyShowChances);
            Copy(otherConfig, "4 - Trophy list", "ShowMissing", Plugin.TrophyShowMissing);
            Copy(otherConfig, "4 - Trophy list", "SpoilerFree", Plugin.TrophySpoilerFree);
            Copy(otherConfig, "4 - Trophy list", "HiddenTrophies", Plugin.TrophyHidden);
            Copy(otherConfig, "1 - General", "NotifyOnDrop", Plugin.TrophyNotify);
            Copy(otherConfig, "1 - General", "ShowPityProgress", Plugin.TrophyShowProgress);
            Plugin.Log.LogInfo("Copied the trophy settings from TrophyAssister.");
        }
    }
}
