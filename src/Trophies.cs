/*
 * Raises monster trophy drop chances from per-character counts of kills that gave no trophy, and
 * keeps those counts in a text file in the BepInEx config folder. The Roll patch raises the trophy
 * chances in a creature's CharacterDrop table, and in Star Level System's table when it is found,
 * before GenerateDropList rolls. It puts the old values back afterwards, then records the outcome
 * here or sends it by routed RPC to the killer's game. Each game writes its counts and collected
 * trophies as a string on its player's ZDO, so another game that rolls its kills can read them.
 * Load must run before the maps are read, and it is followed each time by the TrophyAssister
 * import. The trophy tab patch adds a chance line to each card and adds cards for trophies not yet
 * collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo;

// Monster trophies drop rarely. Each kill that misses a trophy raises the creature's drop
// chance, both in its drop table and in Star Level System's loot table: multiplicatively, or by
// a flat bonus for each dry kill if set that way. The counts are per character and kept in a
// file.
//
// When the creature of another player is killed, that player's counts are read from the string
// their game publishes on their player's ZDO, and the result is sent back for them to record.

internal static class Trophies
{
    // The mod this one copies into its own files.
    internal const string OriginalModId = "com.koendertjh.trophyassister";
    /// <summary>
    /// One line per entry, either "character|dry|prefab=count" or "character|killed|prefab".
    /// </summary>
    private static readonly string FilePath = Path.Combine(BepInEx.Paths.ConfigPath, "potato.tweaks.trophies.txt");

    /// <summary>
    /// Character key (profile filename) to creature prefab name to dry kills in a row; an entry is
    /// removed when a trophy drops.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> Dry = new Dictionary<string, Dictionary<string, int>>();
    /// <summary>
    /// Character key to every creature prefab this character has killed, or that was imported;
    /// spoiler-free mode reads it to decide which cards to reveal.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Killed = new Dictionary<string, HashSet<string>>();
    /// <summary>
    /// Set before the read is tried, so a missing or unreadable file is never read again this
    /// session.
    /// </summary>
    private static bool loaded;

    // Which creatures drop each trophy, read from their drop tables.
    private static Dictionary<string, List<KeyValuePair<string, float>>> sourcesByTrophy;

    // Who killed a character.
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

    /// <summary>
    /// The five Harmony patch classes declared in this class.
    /// </summary>
    internal static readonly Type[] Patches = { typeof(Roll), typeof(TrophyTab), typeof(PublishOnSpawn), typeof(PublishOnTrophy), typeof(RegisterRpc) };

    /// <summary>
    /// Local means the counts live in this game's Dry map and the other fields stay null; otherwise
    /// Peer, Dry and Collected come from Parse of the killer's published string.
    /// </summary>
    internal sealed class Killer
    {
        internal bool Local;
        internal long Peer;
        internal Dictionary<string, int> Dry;
        internal HashSet<string> Collected;
    }

    /// <summary>
    /// The profile filename is the character key for both maps; it is null outside a game, and
    /// every caller gives up on null.
    /// </summary>
    private static string CharacterKey()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile == null ? null : profile.GetFilename();
    }

    /// <summary>
    /// A player attacker is returned directly; a creature attacker counts only when its MonsterAI
    /// follows a player, as a tame does; anything else gives null.
    /// </summary>
    internal static Player KillerOf(Character dead)
    {
        Character attacker = LastHit(dead)?.GetAttacker();
        // Unity's bool conversion treats a destroyed attacker as missing too.
        if (!attacker)
        {
            return null;
        }
        if (attacker is Player player)
        {
            return player;
        }
        GameObject target = attacker.GetBaseAI() is MonsterAI ai ? ai.GetFollowTarget() : null;
        return target ? target.GetComponent<Player>() : null;
    }

    private static void Load()
    {
        if (loaded)
        {
            return;
        }
        // The flag is set before the try so that an exception does not leave loading to be retried
        // on every call.
        loaded = true;
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Lines without exactly three fields, or of an unknown kind, are skipped; a
                // repeated dry entry keeps the last count.
                string[] bits = line.Split('|');
                if (bits.Length != 3)
                {
                    continue;
                }
                if (bits[1] == "killed")
                {
                    GetOrAdd(Killed, bits[0]).Add(bits[2]);
                    continue;
                }
                if (bits[1] != "dry")
                {
                    continue;
                }
                // "Boar=3" gives the key Boar and the count 3; an unparsable count drops the line.
                string[] kv = bits[2].Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int count))
                {
                    GetOrAdd(Dry, bits[0])[kv[0]] = count;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't read the trophy counts: {e.Message}");
        }
    }

    /// <summary>
    /// Rewrites the whole file from both maps, dry lines first; a failure is only logged, so the
    /// counts in memory stay as they are.
    /// </summary>
    private static void Save()
    {
        try
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, int>> character in Dry)
            {
                foreach (KeyValuePair<string, int> entry in character.Value)
                {
                    lines.Add($"{character.Key}|dry|{entry.Key}={entry.Value}");
                }
            }
            foreach (KeyValuePair<string, HashSet<string>> character in Killed)
            {
                foreach (string trophy in character.Value)
                {
                    lines.Add(character.Key + "|killed|" + trophy);
                }
            }
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't save the trophy counts: {e.Message}");
        }
    }

    /// <summary>
    /// The new value is stored before it is returned, so changes made through the returned
    /// reference persist in the map.
    /// </summary>
    private static T GetOrAdd<T>(Dictionary<string, T> map, string key) where T : new()
    {
        if (!map.TryGetValue(key, out T value))
        {
            map[key] = value = new T();
        }
        return value;
    }

    // TrophyAssister keeps the same pity counts. Copy them for a character that has none yet,
    // then leave that mod alone.
    internal static void ImportFromTrophyAssister(string character)
    {
        string source = Path.Combine(BepInEx.Paths.ConfigPath, "TrophyAssister_pity.txt");
        string done = source + ".imported";
        // Runs only once: the marker file blocks later imports for every character, and any
        // character that already has a Dry entry is skipped. Publish creates that entry right
        // after this call.
        if (!File.Exists(source) || File.Exists(done) || Dry.ContainsKey(character))
        {
            return;
        }
        try
        {
            Dictionary<string, Dictionary<string, int>> theirs = new Dictionary<string, Dictionary<string, int>>();
            foreach (string line in File.ReadAllLines(source))
            {
                // That file's lines are "key|prefab=count"; counts are grouped under the first
                // field.
                string[] kv = line.Split('|');
                if (kv.Length != 2)
                {
                    continue;
                }
                string[] bits = kv[1].Split('=');
                if (bits.Length == 2 && int.TryParse(bits[1], out int count))
                {
                    GetOrAdd(theirs, kv[0])[bits[0]] = count;
                }
            }
            // The entry in that file with the most counts.
            var guess = theirs.OrderByDescending(entry => entry.Value.Count).FirstOrDefault();
            // Nothing usable: no marker is written, so the import is tried again later.
            if (guess.Value == null)
            {
                return;
            }
            // The parsed dictionary becomes this character's map as it is, with no copy made.
            Dry[character] = guess.Value;
            foreach (string prefab in guess.Value.Keys)
            {
                // Every imported creature also counts as killed, so spoiler-free cards for its
                // trophies are shown.
                GetOrAdd(Killed, character).Add(prefab);
            }
            File.WriteAllText(done, "Copied into " + Path.GetFileName(FilePath) + " for " + character);
            Save();
            Plugin.Log.LogInfo($"Copied {guess.Value.Count} trophy pity counts from TrophyAssister to {character}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't copy TrophyAssister's counts: {e.Message}");
        }
    }

    /// <summary>
    /// The multiplier applies even with pity off. Example: base 0.1, multiplier 1, rate 0.2, dry 5
    /// gives 0.1 × 1.2^5 ≈ 0.249. In flat mode with a bonus of 0.02, it gives 0.1 + 0.1 = 0.2. The
    /// result never goes above 1.
    /// </summary>
    private static float Boosted(float baseChance, int dry)
    {
        float chance = baseChance * Mathf.Max(0f, Plugin.TrophyChanceMultiplier.Value);
        int guarantee = Plugin.TrophyGuarantee.Value;
        // The guarantee is checked before the pity switch, so it applies even when pity is off; 0
        // or less turns it off.
        if (guarantee > 0 && dry >= guarantee)
        {
            return 1f;
        }
        if (!Plugin.TrophyPity.Value || dry <= 0)
        {
            return Mathf.Min(1f, chance);
        }
        if (Plugin.TrophyFlatMode.Value)
        {
            return Mathf.Min(1f, chance + Plugin.TrophyFlatBonus.Value * dry);
        }
        // A trophy at or under the threshold grows at the rare rate; over it, at the common one.
        float rate = baseChance <= Plugin.TrophyRareThreshold.Value ? Plugin.TrophyRareGrowth.Value : Plugin.TrophyGrowth.Value;
        return Mathf.Min(1f, chance * Mathf.Pow(1f + Mathf.Max(0f, rate), dry));
    }

    private static bool IsTrophy(GameObject prefab)
    {
        // A null or destroyed prefab, or one without an ItemDrop, is not a trophy.
        return prefab && prefab.TryGetComponent(out ItemDrop drop) && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
    }

    private static bool Collected(string trophy)
    {
        // Compared by prefab name against the local player's list; with no local player nothing
        // counts as collected.
        return Player.m_localPlayer && Player.m_localPlayer.GetTrophies().Contains(trophy);
    }

    // Published on the local player's ZDO, so that whoever rolls a kill of theirs reads their counts.
    private const string PublishKey = "EvleNo.TrophyPity";
    /// <summary>
    /// Registered at Game.Start; the Roll postfix invokes it with the kill result.
    /// </summary>
    private const string ResultRpc = "EvleNo_TrophyKill";

    // The last string published.
    private static string published;

    // Who killed this creature. With no killer found, it is the local player unless only their
    // own kills are set to count.
    private static Killer Find(Character dead)
    {
        Player killer = KillerOf(dead);
        Player local = Player.m_localPlayer;
        // The local player's own kill, or a kill by a creature that follows them, is counted
        // against the local maps.
        if (killer && killer == local)
        {
            return new Killer { Local = true };
        }
        if (!killer)
        {
            // Deaths with no player found, such as from the environment, go to the local character
            // when they are allowed to.
            return Plugin.TrophyOnlyMine.Value || !local ? null : new Killer { Local = true };
        }
        // Someone else's kill: their counts come from what their game published.
        ZDO zdo = killer.GetComponent<ZNetView>()?.GetZDO();
        string data = zdo?.GetString(PublishKey, "") ?? "";
        // Nothing published, because the player has no such data or has not published yet, or a
        // ZDO with no owner: the roll is left as it is. The owner is the peer the result is sent
        // to.
        return data.Length == 0 || zdo.GetOwner() == 0 ? null : Parse(data, zdo.GetOwner());
    }

    /// <summary>
    /// Expects "1|Boar=2,Neck=1|TrophyDeer"; the first field is ignored. Bad pairs and empty names
    /// are skipped, so "1|Boar=2|" gives {Boar: 2} and an empty set.
    /// </summary>
    internal static Killer Parse(string data, long peer)
    {
        Killer got = new Killer { Peer = peer, Dry = new Dictionary<string, int>(), Collected = new HashSet<string>() };
        string[] bits = data.Split('|');
        if (bits.Length > 1)
        {
            foreach (string entry in bits[1].Split(','))
            {
                string[] kv = entry.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int count))
                {
                    got.Dry[kv[0]] = count;
                }
            }
        }
        if (bits.Length > 2)
        {
            foreach (string trophy in bits[2].Split(','))
            {
                if (trophy.Length > 0)
                {
                    got.Collected.Add(trophy);
                }
            }
        }
        return got;
    }

    internal static string Format(Dictionary<string, int> dry, IEnumerable<string> collected)
    {
        // Zero counts are left out, so {Boar: 2, Neck: 0} with ["TrophyDeer"] gives
        // "1|Boar=2|TrophyDeer", which Parse reads back.
        return "1|" + string.Join(",", dry.Where(entry => entry.Value > 0).Select(entry => entry.Key + "=" + entry.Value)) + "|" + string.Join(",", collected);
    }

    // Puts the local character's dry counts, and their trophies if only uncollected ones count,
    // on their player's ZDO.
    internal static void Publish()
    {
        Player player = Player.m_localPlayer;
        // Needs a spawned local player with a network view; otherwise there is nothing to write
        // on.
        ZDO zdo = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
        string character = CharacterKey();
        if (zdo == null || character == null)
        {
            return;
        }
        // Can run on spawn before any roll has loaded the file, so it loads and imports here
        // itself.
        Load();
        ImportFromTrophyAssister(character);
        // Trophies are sent only when only uncollected ones count, because other games read this
        // list only then.
        string data = Format(GetOrAdd(Dry, character), Plugin.TrophyOnlyUncollected.Value ? player.GetTrophies() : new List<string>());
        // The string is written again if the ZDO no longer holds it, even when the cache matches.
        if (data == published && zdo.GetString(PublishKey, "") == data)
        {
            return;
        }
        published = data;
        zdo.Set(PublishKey, data);
    }

    // A kill of the local player's that was rolled on another game.
    private static void OnResult(long sender, ZPackage package)
    {
        try
        {
            // Read in the order the Roll postfix writes: name, stars, pity, dropped, base chance.
            string creature = package.ReadString();
            int stars = package.ReadInt();
            bool pity = package.ReadBool();
            bool dropped = package.ReadBool();
            float baseChance = package.ReadSingle();
            // The result is kept under whichever character is loaded in this game now; the sender
            // is not checked.
            string character = CharacterKey();
            if (character == null || string.IsNullOrEmpty(creature))
            {
                return;
            }
            Load();
            ImportFromTrophyAssister(character);
            Record(character, creature, stars, pity, dropped, baseChance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Trophy kill from another player's game: {e.Message}");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PublishOnSpawn
    {
        private static void Postfix(Player __instance)
        {
            // Runs for each spawned Player; only the local one publishes.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // Clearing the cache forces the write onto the newly spawned player's ZDO.
            published = null;
            Publish();
        }
    }

    // A newly collected trophy changes what is published.
    [HarmonyPatch(typeof(Player), nameof(Player.AddTrophy))]
    internal static class PublishOnTrophy
    {
        private static void Postfix(Player __instance)
        {
            // Without the uncollected-only option the trophy part is always empty, so there is
            // nothing to change.
            if (__instance == Player.m_localPlayer && Plugin.TrophyOnlyUncollected.Value)
            {
                Trophies.Publish();
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class RegisterRpc
    {
        private static void Postfix()
        {
            // ZRoutedRpc may not exist yet, in which case results from other games are never
            // received.
            ZRoutedRpc.instance?.Register<ZPackage>(ResultRpc, OnResult);
        }
    }

    // Raises the trophy chances for the roll and puts them back after it.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class Roll
    {
        /// <summary>
        /// Passed from Prefix to Finalizer and Postfix through Harmony's __state. Changed holds
        /// each boosted drop entry with its original chance, and SlsChanged holds each Star Level
        /// System Drop object with its original chance.
        /// </summary>
        private sealed class State
        {
            internal string Creature;
            internal string Character;
            internal long Peer;
            internal List<KeyValuePair<CharacterDrop.Drop, float>> Changed;
            internal List<KeyValuePair<object, float>> SlsChanged;
        }

        private static void Prefix(CharacterDrop __instance, out State __state)
        {
            // A null state means nothing was changed, and the other two patch methods then do
            // nothing.
            __state = null;
            Character character = __instance.GetComponent<Character>();
            // Players' own deaths are never boosted or counted.
            if (!character || character.IsPlayer())
            {
                return;
            }
            Killer killer = Trophies.Find(character);
            if (killer == null)
            {
                return;
            }
            // The killer's dry counts: known directly on the killer's game, read off the
            // killer's ZDO anywhere else.
            string characterKey = null;
            // For a remote killer these are the counts parsed from their ZDO; they are never saved
            // here.
            Dictionary<string, int> dry = killer.Dry;
            if (killer.Local)
            {
                characterKey = Trophies.CharacterKey();
                if (characterKey == null)
                {
                    // No loaded profile means no place to record the outcome, so the roll is left
                    // as it is.
                    return;
                }
                Load();
                ImportFromTrophyAssister(characterKey);
                dry = GetOrAdd(Dry, characterKey);
            }
            string creature = Utils.GetPrefabName(character.gameObject);
            // One count per creature, shared by every trophy entry in its table.
            int pity = dry.TryGetValue(creature, out int n) ? n : 0;
            __state = new State { Creature = creature, Character = characterKey, Peer = killer.Peer, Changed = new List<KeyValuePair<CharacterDrop.Drop, float>>() };
            foreach (CharacterDrop.Drop entry in __instance.m_drops)
            {
                if (entry == null || !IsTrophy(entry.m_prefab))
                {
                    continue;
                }
                // The local killer is checked against the live trophy list, a remote one against
                // the list they published.
                if (Plugin.TrophyOnlyUncollected.Value && (killer.Local ? Collected(entry.m_prefab.name) : killer.Collected.Contains(entry.m_prefab.name)))
                {
                    continue;
                }
                // The original is saved before it is overwritten so that the Finalizer can restore
                // it.
                __state.Changed.Add(new KeyValuePair<CharacterDrop.Drop, float>(entry, entry.m_chance));
                entry.m_chance = Boosted(entry.m_chance, pity);
            }
            // Star Level System keeps the same loot in its own tables and over-writes what is
            // rolled, so the same chance has to go up there or it just does its own thing.
            var sls = StarLevelLoot.Entries(creature);
            // Star Level System is missing or has no table for this creature; SlsChanged stays
            // null.
            if (sls == null)
            {
                return;
            }
            __state.SlsChanged = new List<KeyValuePair<object, float>>();
            foreach (object entry in sls)
            {
                // Entries give only a prefab name, so it is looked up to test whether it is a
                // trophy.
                if (!StarLevelLoot.Read(entry, out object drop, out string prefab, out float chance) || !IsTrophy(Trophies.TrophyPrefab(prefab)))
                {
                    continue;
                }
                if (Plugin.TrophyOnlyUncollected.Value && (killer.Local ? Collected(prefab) : killer.Collected.Contains(prefab)))
                {
                    continue;
                }
                __state.SlsChanged.Add(new KeyValuePair<object, float>(drop, chance));
                StarLevelLoot.SetChance(drop, Boosted(chance, pity));
            }
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws, so the raised chances
        /// never stay in the shared tables for the next roll.
        /// </summary>
        private static void Finalizer(State __state)
        {
            if (__state?.Changed == null)
            {
                return;
            }
            foreach (KeyValuePair<CharacterDrop.Drop, float> entry in __state.Changed)
            {
                entry.Key.m_chance = entry.Value;
            }
            if (__state.SlsChanged != null)
            {
                foreach (KeyValuePair<object, float> entry in __state.SlsChanged)
                {
                    StarLevelLoot.SetChance(entry.Key, entry.Value);
                }
            }
        }

        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result, State __state)
        {
            if (__state?.Changed == null)
            {
                return;
            }
            Character character = __instance.GetComponent<Character>();
            // Level 1 is zero stars, so a level-3 creature counts 2.
            int stars = character ? Mathf.Max(0, character.GetLevel() - 1) : 0;
            int boosted = __state.SlsChanged?.Count ?? 0;
            // When every trophy was skipped as collected, the kill adds no dry count, though
            // Record still marks the creature as killed.
            bool counted = __state.Changed.Count + boosted > 0;
            // Any trophy in the result counts as a drop, not only the boosted ones.
            bool dropped = counted && __result != null && __result.Any(entry => IsTrophy(entry.Key));
            // Whichever rate went up: the drop table's, or Star Level System's, which is
            // what decides for those.
            float baseChance = boosted > 0 ? __state.SlsChanged[0].Value : __state.Changed.Count > 0 ? __state.Changed[0].Value : 0f;
            // The character key is set only for a local killer.
            if (__state.Character != null)
            {
                Record(__state.Character, __state.Creature, stars, counted, dropped, baseChance);
                return;
            }
            // Another player's kill: their game keeps the counts, so the result goes to them.
            if (ZRoutedRpc.instance == null || __state.Peer == 0)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(__state.Creature);
            package.Write(stars);
            package.Write(counted);
            package.Write(dropped);
            package.Write(baseChance);
            // Routed only to the killer's peer, whose OnResult records it.
            ZRoutedRpc.instance.InvokeRoutedRPC(__state.Peer, ResultRpc, new object[] { package });
        }
    }

    // Star Level System's own loot tables, found by reflection when that mod is installed.
    internal static class StarLevelLoot
    {
        /// <summary>
        /// Set after the first lookup, so the reflection runs only once; a null settings property
        /// then means the tables are unavailable.
        /// </summary>
        private static bool looked;
        private static PropertyInfo settings;
        private static PropertyInfo characterLoot;
        private static PropertyInfo dropOf;
        private static PropertyInfo prefabOf;
        private static PropertyInfo chanceOf;

        private static bool Ready()
        {
            if (looked)
            {
                return settings != null;
            }
            looked = true;
            try
            {
                // Plugin GUID of Star Level System in BepInEx's loaded plugin list.
                if (!Chainloader.PluginInfos.ContainsKey("MidnightsFX.StarLevelSystem"))
                {
                    return false;
                }
                Type data = AccessTools.TypeByName("StarLevelSystem.Data.LootSystemData");
                Type lootSettings = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+LootSettings");
                Type extended = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+ExtendedCharacterDrop");
                Type drop = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+Drop");
                PropertyInfo[] found =
                {
                    AccessTools.Property(data, "SLS_Drop_Settings"),
                    AccessTools.Property(lootSettings, "CharacterSpecificLoot"),
                    AccessTools.Property(extended, "Drop"),
                    AccessTools.Property(drop, "Prefab"),
                    AccessTools.Property(drop, "Chance"),
                };
                // If any property is missing, that mod's tables are left alone, with one warning.
                if (found.Any(property => property == null))
                {
                    Plugin.Log.LogWarning("Star Level System's loot tables changed; trophy pity leaves the creatures it lists alone.");
                    return false;
                }
                // The order matches the array above.
                settings = found[0];
                characterLoot = found[1];
                dropOf = found[2];
                prefabOf = found[3];
                chanceOf = found[4];
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't read Star Level System's loot tables: {e.Message}");
                return false;
            }
        }

        internal static IEnumerable<object> Entries(string creature)
        {
            if (!Ready())
            {
                return null;
            }
            try
            {
                // Static property, so it is read with no instance.
                object loot = settings.GetValue(null, null);
                // Expected to be a dictionary keyed by creature prefab name.
                IDictionary byCreature = loot == null ? null : characterLoot.GetValue(loot, null) as IDictionary;
                if (byCreature == null || !byCreature.Contains(creature))
                {
                    return null;
                }
                IEnumerable entries = byCreature[creature] as IEnumerable;
                // Copied to a list, so the boosting loop works on a snapshot of the entries.
                return entries == null ? null : entries.Cast<object>().ToList();
            }
            catch
            {
                // Any reflection error reads as no table, and the roll goes on without it.
                return null;
            }
        }

        /// <summary>
        /// Gets the entry's Drop object, its Prefab name and its Chance; false when the drop or the
        /// prefab is missing. The chance is cast to float.
        /// </summary>
        internal static bool Read(object entry, out object drop, out string prefab, out float chance)
        {
            drop = entry != null ? dropOf.GetValue(entry, null) : null;
            prefab = drop != null ? prefabOf.GetValue(drop, null) as string : null;
            chance = drop != null ? (float)chanceOf.GetValue(drop, null) : 0f;
            return drop != null && prefab != null;
        }

        /// <summary>
        /// Writes onto the shared Drop object, so every later roll sees the value until it is set
        /// back.
        /// </summary>
        internal static void SetChance(object drop, float chance)
        {
            chanceOf.SetValue(drop, chance, null);
        }
    }

    /// <summary>
    /// Runs on the killer's game, both for local rolls and for results received by RPC; it saves
    /// and republishes after every kill.
    /// </summary>
    private static void Record(string character, string creature, int stars, bool pity, bool dropped, float baseChance)
    {
        // The creature is marked killed even when no pity was counted.
        GetOrAdd(Killed, character).Add(creature);
        if (pity)
        {
            Dictionary<string, int> count = GetOrAdd(Dry, character);
            if (dropped)
            {
                // A drop clears the count, so the next kill starts again from the base chance.
                count.Remove(creature);
                if (Plugin.TrophyNotify.Value)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Trophy dropped!");
                }
            }
            else
            {
                // Each star adds the per-star extra. Example: 2 stars with 1 extra per star adds
                // 3, so a count of 4 becomes 7.
                int adding = 1 + Mathf.Max(0, stars) * Mathf.Max(0, Plugin.TrophyExtraKillsPerStar.Value);
                count.TryGetValue(creature, out int had);
                count[creature] = had + adding;
                if (Plugin.TrophyShowProgress.Value)
                {
                    // The chance the next kill would have, from the new count and the base chance
                    // of this roll.
                    float next = Boosted(baseChance, had + adding);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"No trophy: {had + adding} dry kills, next {next * 100f:0.#}%");
                }
            }
        }
        Save();
        Publish();
    }

    private static GameObject TrophyPrefab(string name)
    {
        // ObjectDB is tried first, and ZNetScene only when there is no ObjectDB; an empty name
        // gives null.
        return string.IsNullOrEmpty(name) ? null : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    // Which creatures drop each trophy, read from their drop tables.
    private static Dictionary<string, List<KeyValuePair<string, float>>> Sources()
    {
        // Built once, on the first call after ZNetScene exists, and kept from then on; before that
        // it returns null.
        if (sourcesByTrophy != null || ZNetScene.instance == null)
        {
            return sourcesByTrophy;
        }
        sourcesByTrophy = new Dictionary<string, List<KeyValuePair<string, float>>>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            // Only prefabs with both a Character and a CharacterDrop count as creatures.
            if (!prefab || !prefab.TryGetComponent(out CharacterDrop drops) || !prefab.GetComponent<Character>())
            {
                continue;
            }
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                if (drop != null && IsTrophy(drop.m_prefab))
                {
                    // Trophy prefab name to (creature prefab, unboosted table chance).
                    GetOrAdd(sourcesByTrophy, drop.m_prefab.name).Add(new KeyValuePair<string, float>(prefab.name, drop.m_chance));
                }
            }
        }
        return sourcesByTrophy;
    }

    // The best current chance among the creatures that drop this trophy, with the character's
    // dry kills for each. The creature is named only when there is more than one.
    private static string ChanceLine(string trophy, string character)
    {
        var sources = Sources();
        // No known creature drops this trophy: null, which AddLine ignores.
        if (sources == null || !sources.TryGetValue(trophy, out var drops) || drops.Count == 0)
        {
            return null;
        }
        // Creates an empty map for the character if there is none yet.
        Dictionary<string, int> dry = GetOrAdd(Dry, character);
        string creature = null;
        float chance = -1f;
        int pity = 0;
        foreach (KeyValuePair<string, float> drop in drops)
        {
            dry.TryGetValue(drop.Key, out int n);
            float value = Boosted(drop.Value, n);
            // The highest boosted chance wins; a tie keeps the creature listed first.
            if (value > chance)
            {
                chance = value;
                creature = drop.Key;
                pity = n;
            }
        }
        // 50% and over is green, 20% and over is gold, anything lower is orange.
        string tier = chance >= 0.5f ? "#7CFC00" : chance >= 0.2f ? "#FFD700" : "#FFA500";
        string by = drops.Count > 1 ? " (" + CreatureName(creature) + ")" : "";
        return $"<color={tier}>Next drop: {chance * 100f:0.#}% - {pity} dry kill{(pity == 1 ? "" : "s")}{by}</color>";
    }

    private static string CreatureName(string prefab)
    {
        Character model = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>();
        // Falls back to the prefab name when the prefab has no Character.
        return model ? Localization.instance.Localize(model.m_name) : prefab;
    }

    private static void Decorate(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        string character = CharacterKey();
        if (!player || character == null || ObjectDB.instance == null)
        {
            return;
        }
        Load();
        ImportFromTrophyAssister(character);
        // The private list of trophy cards the game has just built.
        List<GameObject> list = TrophyList(gui);
        List<string> have = player.GetTrophies();
        if (Plugin.TrophyShowChances.Value)
        {
            int i = 0;
            // Cards are matched to the player's trophies in order, skipping names not in ObjectDB,
            // and stop when the cards run out.
            foreach (string trophy in have)
            {
                if (!ObjectDB.instance.GetItemPrefab(trophy))
                {
                    continue;
                }
                if (i >= list.Count)
                {
                    break;
                }
                AddLine(list[i++], ChanceLine(trophy, character));
            }
        }
        if (!Plugin.TrophyShowMissing.Value)
        {
            return;
        }
        // Comma-separated config names, trimmed and compared without case.
        HashSet<string> hidden = new HashSet<string>(Plugin.TrophyHidden.Value.Split(',').Select(name => name.Trim()), StringComparer.OrdinalIgnoreCase);
        HashSet<string> killed = GetOrAdd(Killed, character);
        var sources = Sources();
        // The lowest card's top edge minus one spacing step; positions go down from 0, so this
        // grows more negative.
        float bottom = 0f;
        foreach (GameObject element in list)
        {
            if (element)
            {
                bottom = Mathf.Min(bottom, element.GetComponent<RectTransform>().anchoredPosition.y - gui.m_trophieListSpace);
            }
        }
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            if (!IsTrophy(item) || have.Contains(item.name) || hidden.Contains(item.name))
            {
                continue;
            }
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
            GameObject go = UnityEngine.Object.Instantiate(gui.m_trophieElementPrefab, gui.m_trophieListRoot);
            go.SetActive(true);
            RectTransform rect = go.GetComponent<RectTransform>();
            // The trophy's grid position is scaled by the spacing, with y pointing down.
            rect.anchoredPosition = new Vector2(data.m_shared.m_trophyPos.x * gui.m_trophieListSpace, data.m_shared.m_trophyPos.y * -gui.m_trophieListSpace);
            bottom = Mathf.Min(bottom, rect.anchoredPosition.y - gui.m_trophieListSpace);
            // Which trophy a card holds stays hidden until one of the creatures that drop it
            // has been killed.
            bool seen = !Plugin.TrophySpoilerFree.Value || sources != null && sources.TryGetValue(item.name, out var from) && from.Any(source => killed.Contains(source.Key));
            Image icon = go.transform.Find("icon_bkg/icon")?.GetComponent<Image>();
            if (icon)
            {
                icon.sprite = data.GetIcon();
                // A dim grey icon when the trophy is known, a near-black silhouette when it is
                // not.
                icon.color = seen ? new Color(0.35f, 0.35f, 0.35f, 0.8f) : new Color(0f, 0f, 0f, 0.85f);
            }
            string name = Localization.instance.Localize(data.m_shared.m_name);
            if (name.EndsWith(" trophy", StringComparison.OrdinalIgnoreCase))
            {
                // "Boar trophy" shows as "Boar".
                name = name.Remove(name.Length - " trophy".Length);
            }
            TMP_Text label = go.transform.Find("name")?.GetComponent<TMP_Text>();
            if (label)
            {
                label.text = seen ? "<color=#888888>" + name + "</color>" : "<color=#888888>??????</color>";
            }
            TMP_Text text = go.transform.Find("description")?.GetComponent<TMP_Text>();
            if (text)
            {
                text.text = seen ? "<color=#888888>Not collected yet.</color>" : "<color=#888888>Not found yet.</color>";
            }
            if (seen && Plugin.TrophyShowChances.Value)
            {
                AddLine(go, ChanceLine(item.name, character));
            }
            // The new card joins the game's card list.
            list.Add(go);
        }
        // The list root gets at least its base height, or deeper if a card reaches below it.
        gui.m_trophieListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(ListBaseSize(gui), -bottom));
    }

    // The chance is the important line on this page, so it goes above the description.
    private static void AddLine(GameObject element, string line)
    {
        if (!element || line == null)
        {
            return;
        }
        TMP_Text text = element.transform.Find("description")?.GetComponent<TMP_Text>();
        if (text)
        {
            // The line goes in front of the existing description.
            text.text = line + "\n" + text.text;
        }
    }

    /// <summary>
    /// Private InventoryGui fields, read through Harmony field references.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, List<GameObject>> TrophyList = AccessTools.FieldRefAccess<InventoryGui, List<GameObject>>("m_trophyList");
    private static readonly AccessTools.FieldRef<InventoryGui, float> ListBaseSize = AccessTools.FieldRefAccess<InventoryGui, float>("m_trophieListBaseSize");

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateTrophyList))]
    internal static class TrophyTab
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                // Errors are logged rather than thrown, so the trophy page still opens.
                Decorate(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Trophy list: {e.Message}");
            }
        }
    }
}
