/*
 * Moves settings saved under old section and key names onto the current 9-section layout. The
 * section-wide moves and the individually moved keys are both resolved through New, which the two
 * entry points share. WithAliases returns a widened copy of a section|key text map, while Apply
 * writes old values into the bound entries of a live ConfigFile, strips the old lines from its
 * orphaned entries and saves. Apply only reaches entries already bound on the config, so binding
 * has to come first, and a value already written under the new name is always kept.
 */
namespace EvleNo;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

/// <summary>
/// Regrouping the settings into 9 sections reshuffled plenty of them away from where they were, and the config
/// file keeps whatever values it last ended up with under a name that no longer exists. Everything still written
/// under an old name is copied over to its new spot, and the old lines are tidied away afterwards.
/// </summary>
internal static class ConfigLayout
{
    // Every section from before the 9-section layout, with the section it moved to and the settings in it
    // that got a new name there.
    private static readonly Dictionary<string, (string, Dictionary<string, string>)> Sections = new()
    {
        ["1 - Camera"]                    = ("1 - General",               new() { ["Enabled"] = "Camera zoom", ["Land zoom multiplier"] = "Camera zoom multiplier on land", ["Ship zoom distance"] = "Camera zoom distance on ships" }),
        ["15 - Carts and boats"]          = ("1 - General",               new()),
        ["16 - Map"]                      = ("1 - General",               new() { ["Reveal radius"] = "Map reveal radius", ["Reveal radius while sailing"] = "Map reveal radius while sailing", ["Remove death markers button"] = "Map button to remove death markers" }),
        ["3 - Ship and cart removal"]     = ("1 - General",               new() { ["Enabled"] = "Ship and cart removal" }),
        ["4 - Tombstone retrieval"]       = ("1 - General",               new() { ["Enabled"] = "Tombstone retrieval", ["Cooldown seconds"] = "Tombstone retrieval cooldown seconds" }),
        ["24 - Sleeping"]                 = ("1 - General",               new() { ["Share of players needed"] = "Sleep share of players needed", ["Emotes count"] = "Sleep emotes count", ["Players in bed needed"] = "Sleep players in bed needed" }),
        ["7 - Visual effects"]            = ("2 - Visual effects",        new()),
        ["30 - Chests"]                   = ("3 - Interface",             new() { ["Name key"] = "Chest name key", ["Show contents"] = "Chest contents", ["Icon size"] = "Chest icon size", ["Most icons"] = "Chest most icons" }),
        ["32 - Station timers"]           = ("3 - Interface",             new() { ["Show timers"] = "Station timers" }),
        ["27 - Comfort"]                  = ("3 - Interface",             new() { ["Tab name"] = "Comfort tab name", ["Check marks in every tab"] = "Comfort check marks in every tab", ["Message when resting"] = "Comfort message when resting", ["Message cooldown"] = "Comfort message cooldown", ["Pieces in the message"] = "Comfort message pieces" }),
        ["22 - Loot and items"]           = ("4 - Items and loot",        new()),
        ["2 - Dropped items"]             = ("4 - Items and loot",        new() { ["Enabled"] = "Dropped items last longer", ["Lifetime hours"] = "Dropped item lifetime hours" }),
        ["28 - Recycling"]                = ("4 - Items and loot",        new() { ["Materials returned"] = "Recycling materials returned", ["Count upgrades"] = "Recycling counts upgrades", ["Confirm hotbar items"] = "Recycling confirms hotbar items" }),
        ["23 - Inventory rows"]           = ("4 - Items and loot",        new()),
        ["19 - Spearfishing"]             = ("4 - Items and loot",        new() { ["Spears"] = "Spearfishing with spears", ["Harpoons"] = "Spearfishing with harpoons", ["Bows"] = "Spearfishing with bows", ["Crossbows"] = "Spearfishing with crossbows" }),
        ["18 - Trophies"]                 = ("5 - Trophies",              new()),
        ["5 - Skill loss on death"]       = ("6 - Skill loss on death",   new()),
        ["6 - Skill XP"]                  = ("7 - Skill XP",              new()),
        ["12 - Smelters and kilns"]       = ("8 - Stations and building", new() { ["Ore capacity"] = "Smelter ore capacity", ["Fuel capacity"] = "Smelter fuel capacity", ["Speed"] = "Smelter speed", ["Fuel per product"] = "Smelter fuel per product", ["Output"] = "Smelter output", ["Excluded stations"] = "Smelter excluded stations" }),
        ["13 - Fermenters"]               = ("8 - Stations and building", new() { ["Speed"] = "Fermenter speed", ["Output"] = "Fermenter output" }),
        ["14 - Crafting stations"]        = ("8 - Stations and building", new() { ["Build range"] = "Crafting station build range" }),
        ["29 - Serving tray"]             = ("8 - Stations and building", new() { ["Every crafted food"] = "Serving tray takes every crafted food" }),
        ["26 - Wisplight"]                = ("8 - Stations and building", new() { ["Upgrade levels"] = "Wisplight upgrade levels", ["Clearing per level"] = "Wisplight clearing per level", ["Wisps per level"] = "Wisplight wisps per level", ["Silver per level"] = "Wisplight silver per level", ["Eitr per level"] = "Wisplight eitr per level" }),
        ["31 - Doors"]                    = ("8 - Stations and building", new() { ["Seconds open"] = "Door seconds open" }),
        ["33 - Smoke"]                    = ("8 - Stations and building", new() { ["Passes through"] = "Smoke passes through" }),
        ["17 - Double dragon bed"]        = ("8 - Stations and building", new() { ["Enabled"] = "Double dragon bed", ["Blankets"] = "Double dragon bed blankets" }),
        ["25 - Item stands"]              = ("8 - Stations and building", new() { ["Items allowed"] = "Item stand items allowed", ["Stands"] = "Item stand pieces", ["Adjustments"] = "Item stand adjustments", ["Largest offset"] = "Item stand largest offset", ["Largest size"] = "Item stand largest size", ["Default adjustments"] = "Item stand default adjustments", ["Simple models"] = "Item stand simple models", ["Hide stands holding an item"] = "Item stand hidden when holding an item", ["Items closer to the wall"] = "Item stand items closer to the wall" }),
        ["9 - Epic Loot bounties"]        = ("9 - Epic Loot",             new() { ["Complete on main target"] = "Bounty complete on main target", ["Spread out new bounties"] = "Bounties spread out", ["Spacing"] = "Bounty spacing", ["Extra enchanted copies"] = "Bounty extra enchanted copies", ["Guaranteed enchanted item"] = "Bounty guaranteed enchanted item", ["Normal star scaling"] = "Bounty normal star scaling", ["Overhead health bar"] = "Bounty overhead health bar" }),
        ["20 - Epic Loot enchanting table"] = ("9 - Epic Loot",           new() { ["Materials from nearby chests"] = "Enchanting materials from nearby chests", ["Chest range"] = "Enchanting chest range", ["Double output per item"] = "Sacrifice double output per item" }),
        ["21 - Epic Loot enchantments"]   = ("9 - Epic Loot",             new()),
    };

    // Settings that came up with names of their own under a different old section.
    private static readonly Dictionary<(string Section, string Key), (string Section, string Key)> Keys = new()
    {
        [("10 - Bug fixes", "Game bug fixes")]                         = ("1 - General", "Game bug fixes"),
        [("10 - Bug fixes", "Tidy other mods config files")]           = ("1 - General", "Tidy other mods config files"),
        [("10 - Bug fixes", "Epic Loot enchantment fixes")]            = ("9 - Epic Loot", "Enchantment fixes"),
        [("10 - Bug fixes", "Epic Loot faster chest loading")]         = ("9 - Epic Loot", "Faster chest loading"),
        [("11 - Quality of life", "Swim skill raises swim speed")]     = ("1 - General", "Swim skill raises swim speed"),
        [("11 - Quality of life", "Sneak skill raises sneak speed")]   = ("1 - General", "Sneak skill raises sneak speed"),
        [("11 - Quality of life", "Tamed animals spare crops")]        = ("1 - General", "Tamed animals spare crops"),
        [("11 - Quality of life", "Live hammer menu")]                 = ("3 - Interface", "Live hammer menu"),
        [("11 - Quality of life", "Health bars with build tools")]     = ("3 - Interface", "Health bars with build tools"),
        [("11 - Quality of life", "Combat health bars")]               = ("3 - Interface", "Combat health bars"),
        [("11 - Quality of life", "Attacker health bar range")]        = ("3 - Interface", "Attacker health bar range"),
        [("11 - Quality of life", "Taming info at range")]             = ("3 - Interface", "Taming info at range"),
        [("11 - Quality of life", "Inventory Slots Visibility")]       = ("3 - Interface", "Inventory slot visibility"),
        [("11 - Quality of life", "Hide status effect names")]         = ("3 - Interface", "Hide status effect names"),
        [("11 - Quality of life", "No auto-equip on pickup")]          = ("4 - Items and loot", "No auto-equip on pickup"),
        [("11 - Quality of life", "Auto-pickup key with Equipment & Quick Slots")] = ("4 - Items and loot", "Auto-pickup key with Equipment & Quick Slots"),
        [("11 - Quality of life", "Tombstone items back in their slots")] = ("1 - General", "Tombstone items back in their slots"),
    };

    /// <summary>
    /// Resolves an old section and key to their current names, checking the single-key table before
    /// the section table so a key listed there wins. Example: ("13 - Fermenters", "Speed") has no
    /// Keys entry, so the section maps to "8 - Stations and building" and its rename table turns
    /// "Speed" into "Fermenter speed"; ("7 - Visual effects", any key) keeps its key under "2 -
    /// Visual effects".
    /// </summary>
    private static bool New(string oldSection, string oldKey, out string newSection, out string newKey)
    {
        if (Keys.TryGetValue((oldSection, oldKey), out var moved)) { newSection = moved.Section; newKey = moved.Key; return true; }
        // A key missing from the section's rename table keeps its name. "10 - Bug fixes" and "11 -
        // Quality of life" are not in Sections, so their unlisted keys fall through and return
        // false.
        if (Sections.TryGetValue(oldSection, out var here)) { newSection = here.Item1; newKey = here.Item2.TryGetValue(oldKey, out var name) ? name : oldKey; return true; }
        // The out values are null on false; callers only read them after a true result.
        newSection = newKey = null!;
        return false;
    }

    // Adds a copy of every setting written under an old name, pointed at the name it has now, without ever
    // overwriting a setting that still has an entry of its own.
    internal static Dictionary<string, string> WithAliases(Dictionary<string, string> before)
    {
        // The copy starts with every original entry, so aliases only add keys and never drop or
        // change one.
        var layout = new Dictionary<string, string>(before);
        foreach (var entry in before)
        {
            var keyField = entry.Key;
            // Keys are expected as section|key and split at the first bar, so a bar inside the key
            // stays in the key; an entry without a bar is passed over unchanged.
            var split = keyField.IndexOf('|');
            // Checking layout rather than before means a new name already present, or already
            // filled by an earlier alias in this loop, is left alone; if two old names mapped to
            // the same new one, the first enumerated would win.
            if (split >= 0 && New(keyField.Substring(0, split), keyField.Substring(split + 1), out var newSection, out var newKey)
                && !layout.ContainsKey(newSection + "|" + newKey))
                layout[newSection + "|" + newKey] = entry.Value;
        }
        // Callers get a new dictionary; before itself is not modified.
        return layout;
    }

    /// <summary>
    /// Copies old values into the live config and removes the old lines, saving only when something
    /// changed. Any exception, including reflection failures, is caught and logged as a warning, so
    /// loading goes on; changes made before the failure are not saved here.
    /// </summary>
    internal static void Apply(ConfigFile config, Dictionary<string, string> before)
    {
        try
        {
            // OrphanedEntries is not public on ConfigFile, so it is read through reflection; if
            // the property can't be found the result is null and only the carry-over step runs. It
            // holds the lines in the file that no bound setting claimed, keyed by section and key.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;

            // A setting written under its old name gets copied over to its new one (from the settings this
            // install actually carries, not from a table of what they were worth).
            int carried = 0;
            foreach (var entry in before)
            {
                var keyField = entry.Key;
                var split = keyField.IndexOf('|');
                if (split < 0) continue;
                // Three gates: the name must resolve, the file must not already hold a line under
                // the new name (that value wins), and the new setting must already be bound on
                // config, since ContainsKey looks at bound entries only. Unlike WithAliases, the
                // check is against before, so every qualifying old entry is written in turn.
                if (New(keyField.Substring(0, split), keyField.Substring(split + 1), out var newSection, out var newKey)
                    && !before.ContainsKey(newSection + "|" + newKey)
                    && config.ContainsKey(new ConfigDefinition(newSection, newKey)))
                { ConfigText.SetValue(config[new ConfigDefinition(newSection, newKey)], entry.Value); carried++; }
            }

            // Everything written under an old name is also tidied away, so one setting doesn't show up twice.
            int tidied = 0;
            // Removal is decided by old section or listed key, not by whether a value was carried:
            // every line left in an old Sections entry is dropped, in "11 - Quality of life" that
            // includes keys with no mapping, and "10 - Bug fixes" loses only its four listed keys.
            // ToList takes a snapshot so the dictionary can be changed while looping.
            if (orphaned != null)
                foreach (var definition in orphaned.Keys.ToList())
                    if (Sections.ContainsKey(definition.Section) || Keys.ContainsKey((definition.Section, definition.Key))
                        || definition.Section == "11 - Quality of life")
                    { orphaned.Remove(definition); tidied++; }
            // Skipping the save when nothing was carried or tidied leaves the file untouched once
            // no old lines remain.
            if (carried > 0 || tidied > 0)
            {
                // Saving writes the bound values and the orphaned entries that remain, so the
                // removed old lines are gone from the file.
                config.Save();
                Plugin.Log.LogInfo($"Settings regrouped into 9 sections: {carried} values carried over to their new places, {tidied} old lines tidied away.");
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning($"Couldn't carry the old settings over to the new layout: {error.Message}"); }
    }
}
