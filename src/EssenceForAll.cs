/*
 * Makes configured essence drops from creatures drop once for each player. Initialize parses the
 * item list, re-parses it whenever the setting changes, and sets active; the patches also require
 * EssenceForEveryone. When a non-player carrier spawns, its owner stores the player count in its
 * ZDO. At drop generation, essence chances are forced to 1 and later restored. Essence stacks not
 * flagged one-per-player are multiplied by the stored count, or by a fresh count when none was
 * stored. On scene load, carriers and their essence drops are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

internal static class EssenceForAll
{
    internal const string OriginalModId = "com.example.essenceforall";
    private const string PlayersKey = "EvleNo.EssencePlayers";

    internal static readonly Type[] Patches = { typeof(Spawned), typeof(Drops), typeof(ListCarriers) };
    internal static void Initialize()
    {
        ReadItems();
        Plugin.EssenceItems.SettingChanged += (_, _) => ReadItems();
        active = true;
    }

    /// <summary>
    /// The set is replaced rather than edited. Names are trimmed, blanks are dropped and matching
    /// ignores case, so " Foo ,,bar" gives Foo and bar.
    /// </summary>
    private static void ReadItems() => items = new HashSet<string>(Plugin.EssenceItems.Value.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);
    private static bool On => active && Plugin.EssenceForEveryone.Value;
    /// <summary>
    /// Unity's bool conversion of prefab also rejects destroyed objects.
    /// </summary>
    internal static bool IsEssence(this GameObject prefab) => On && prefab && items.Contains(prefab.name);
    private static bool IsEssence(CharacterDrop.Drop drop) => drop != null && IsEssence(drop.m_prefab);

    private static bool CarriesEssence(CharacterDrop drops)
    {
        foreach (CharacterDrop.Drop drop in drops.m_drops)
        {
            if (IsEssence(drop))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A range of zero or less, with ZNet present, counts every connected player. Otherwise players
    /// are compared by squared distance, so a range of 50 admits up to 2500. The result is never
    /// below 1, so a count can never zero out drops.
    /// </summary>
    private static int CountPlayers(Vector3 position)
    {
        float range = Plugin.EssencePlayerRange.Value;
        if (range <= 0 && ZNet.instance)
        {
            return Mathf.Max(1, ZNet.instance.GetNrOfPlayers());
        }

        int near = 0;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && (player.transform.position - position).sqrMagnitude <= range * range)
            {
                near++;
            }
        }

        return Mathf.Max(1, near);
    }

    private static HashSet<string> items = new(StringComparer.OrdinalIgnoreCase);
    private static bool active;

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    internal static class Spawned
    {
        private static void Postfix(Character __instance)
        {
            if (!On || __instance.IsPlayer())
            {
                return;
            }

            CharacterDrop drops = __instance.GetComponent<CharacterDrop>();
            if (!drops || !CarriesEssence(drops))
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            // Only the owner writes the count, and only once. A stored count above zero is kept
            // when the creature is loaded again.
            if (zdo == null || !view.IsOwner() || zdo.GetInt(PlayersKey) > 0)
            {
                return;
            }

            zdo.Set(PlayersKey, CountPlayers(__instance.transform.position));
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class Drops
    {
        /// <summary>
        /// Each essence drop is saved with its original chance, and its chance is then set to 1 so
        /// it always rolls in. __state stays null when nothing was changed, which tells Finalizer
        /// and Postfix to do nothing.
        /// </summary>
        private static void Prefix(CharacterDrop __instance, out List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            __state = null;
            if (!On)
            {
                return;
            }

            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                if (IsEssence(drop))
                {
                    (__state ??= new List<KeyValuePair<CharacterDrop.Drop, float>>()).Add(new KeyValuePair<CharacterDrop.Drop, float>(drop, drop.m_chance));
                    drop.m_chance = 1;
                }
            }
        }

        /// <summary>
        /// The finalizer also runs when GenerateDropList throws, so the shared drop definitions
        /// always get their chances back.
        /// </summary>
        private static void Finalizer(List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            if (__state == null)
            {
                return;
            }

            foreach (KeyValuePair<CharacterDrop.Drop, float> saved in __state)
            {
                saved.Key.m_chance = saved.Value;
            }
        }

        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result, List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            if (__state == null || __result == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            // A count stored at spawn is preferred, and a creature without one is counted now
            // around its position. With one player nothing is multiplied.
            int stored = view && view.IsValid() ? view.GetZDO().GetInt(PlayersKey) : 0;
            int players = stored > 0 ? stored : CountPlayers(__instance.transform.position);
            if (players <= 1)
            {
                return;
            }

            for (int result = 0; result < __result.Count; result++)
            {
                GameObject prefab = __result[result].Key;
                // Result entries are matched back to saved essence drops by prefab, so other items
                // are left alone. With 3 players, a stack of 2 becomes 6.
                CharacterDrop.Drop drop = __state.FirstOrDefault(saved => saved.Key.m_prefab == prefab).Key;
                if (drop != null && !drop.m_onePerPlayer)
                {
                    __result[result] = new KeyValuePair<GameObject, int>(prefab, __result[result].Value * players);
                }
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ListCarriers
    {
        private static void Postfix(ZNetScene __instance)
        {
            if (!On)
            {
                return;
            }

            System.Text.StringBuilder lines = new();
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                CharacterDrop drops = prefab ? prefab.GetComponent<CharacterDrop>() : null;
                if (!drops)
                {
                    continue;
                }

                // The listed chances are the configured values, because only the drop patch forces
                // them to 1.
                string names = string.Join(", ", drops.m_drops.Where(IsEssence).Select(drop => $"{drop.m_prefab.name} {drop.m_amountMin}-{drop.m_amountMax} at {drop.m_chance:P0}"));
                if (names.Length > 0)
                {
                    lines.Append("\n  " + prefab.name + ": " + names);
                }
            }

            Plugin.Log.LogInfo(lines.Length > 0 ? "Essence for everyone, creatures that carry essences:" + lines : "Essence for everyone: no creature carries the listed essences.");
        }
    }
}
