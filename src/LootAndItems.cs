/*
 * Scales loot and item data through Harmony patches driven by Plugin settings: creature, resource
 * and pickable drop counts, item weight and max stack size in the item database, floating for
 * dropped items, and the player's auto-pickup range. The three drop patches and the ground-item
 * patch share the Multiplies filter, which reads the only and never name sets, and the Scale
 * rounding rule. Initialize has to run so that those sets are filled and so that setting changes
 * are pushed to the live database and the local player.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace EvleNo
{
    internal static class LootAndItems
    {
        internal const string OriginalModId = "IxriNor.DropMoreLoot";

        /// <summary>
        /// Every patch class declared here, nested ones included.
        /// </summary>
        internal static readonly Type[] Patches = new[]
        {
            typeof(CreatureDrops), typeof(ResourceDrops), typeof(PickableDrops), typeof(PickableDrops.Scope),
            typeof(GroundItems), typeof(ItemDefinitions), typeof(ItemDefinitions.MenuCopy),
            typeof(ItemDefinitions.WorldStart), typeof(FloatingItems), typeof(PickupRange)
        };

        /// <summary>
        /// Case-insensitive prefab names. An empty only set allows every name, and never is checked
        /// first.
        /// </summary>
        private static HashSet<string> only = new HashSet<string>();
        private static HashSet<string> never = new HashSet<string>();

        /// <summary>
        /// ObjectDB.instance and Player.m_localPlayer may be null when a setting changes, and both
        /// Apply methods return early in that case.
        /// </summary>
        internal static void Initialize()
        {
            ReadLists();
            Plugin.LootOnly.SettingChanged += (_, __) => ReadLists();
            Plugin.LootNever.SettingChanged += (_, __) => ReadLists();
            Plugin.ItemWeight.SettingChanged += (_, __) => ItemDefinitions.Apply(ObjectDB.instance);
            Plugin.ItemStackSize.SettingChanged += (_, __) => ItemDefinitions.Apply(ObjectDB.instance);
            Plugin.PickupRangeSetting.SettingChanged += (_, __) => PickupRange.Apply(Player.m_localPlayer);
        }

        /// <summary>
        /// Splits on commas, trims each part and drops empty ones, so "Wood, , stone" gives {Wood,
        /// stone}, and that set also matches "wood".
        /// </summary>
        private static HashSet<string> Names(string text) => new HashSet<string>(
            text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).Where(name => name.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        private static void ReadLists()
        {
            only = Names(Plugin.LootOnly.Value);
            never = Names(Plugin.LootNever.Value);
        }

        /// <summary>
        /// Filter shared by the drop patches. A prefab qualifies only if it is present, IsEssence
        /// is false, it has an ItemDrop, it passes the name lists, and it is either not a trophy or
        /// trophies are enabled.
        /// </summary>
        internal static bool Multiplies(GameObject prefab)
        {
            if (!prefab || prefab.IsEssence()) { return false; }
            var drop = prefab.GetComponent<ItemDrop>();
            if (!drop) { return false; }
            var name = prefab.name;
            if (never.Contains(name) || only.Count > 0 && !only.Contains(name)) { return false; }
            // If the item type can't be read, the comparison is true and the prefab is allowed.
            return Plugin.LootTrophies.Value || drop.m_itemData?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// Multiplies with random rounding so the expected result equals amount times multiplier: 3
        /// × 1.5 = 4.5 gives 4, plus 1 with probability 0.5. A multiplier of 1.0001 or less, or an
        /// amount of 0 or below, is returned unchanged, so this can never reduce drops.
        /// </summary>
        internal static int Scale(int amount, float multiplier)
        {
            if (amount <= 0 || multiplier <= 1.0001f) { return amount; }
            var exact = amount * multiplier;
            var whole = Mathf.FloorToInt(exact);
            return whole + (UnityEngine.Random.value < exact - whole ? 1 : 0);
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        internal static class CreatureDrops
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(CharacterDrop __instance,
                                        List<KeyValuePair<GameObject, int>> __result)
            {
                var multiplier = Plugin.LootCreatures.Value;
                if (multiplier <= 1.0001f || __result is null) { return; }
                // Prefabs named by any one-per-player drop entry are left unscaled, even where
                // another entry for the same prefab is not one-per-player.
                HashSet<GameObject> perPlayer = null;
                foreach (var drop in __instance.m_drops)
                {
                    if (!(drop is null) && drop.m_onePerPlayer && drop.m_prefab)
                    {
                        (perPlayer ??= new HashSet<GameObject>()).Add(drop.m_prefab);
                    }
                }
                for (var index = 0; index < __result.Count; ++index)
                {
                    var prefab = __result[index].Key;
                    if (perPlayer != null && perPlayer.Contains(prefab)) { continue; }
                    if (Multiplies(prefab))
                    {
                        __result[index] = new KeyValuePair<GameObject, int>(prefab,
                            Scale(__result[index].Value, multiplier));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0])]
        internal static class ResourceDrops
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(List<GameObject> __result)
            {
                var multiplier = Plugin.LootResources.Value;
                if (multiplier <= 1.0001f || __result is null || __result.Count == 0) { return; }
                // count is taken before the loop, so the copies appended below are not scaled
                // again.
                for (int count = __result.Count, index = 0; index < count; ++index)
                {
                    var prefab = __result[index];
                    if (Multiplies(prefab))
                    {
                        // Each entry stands for one item. With a multiplier of 2.5, Scale(1)
                        // returns 2 or 3, so 1 or 2 copies are appended.
                        for (var extra = Scale(1, multiplier) - 1; extra > 0; --extra) { __result.Add(prefab); }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
        internal static class PickableDrops
        {
            /// <summary>
            /// Holds the Pickable whose RPC_Pick is running on this thread, so Drop calls from
            /// elsewhere are not scaled.
            /// </summary>
            [ThreadStatic] private static Pickable picking;

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
            internal static class Scope
            {
                /// <summary>
                /// The previous value goes into __state so that nested picks restore correctly.
                /// </summary>
                private static void Prefix(Pickable __instance, out Pickable __state)
                {
                    __state = picking;
                    picking = __instance;
                }

                /// <summary>
                /// As a finalizer this runs even when RPC_Pick throws, so picking can't stay set.
                /// </summary>
                private static void Finalizer(Pickable __state) { picking = __state; }
            }

            private static void Prefix(Pickable __instance, GameObject prefab, ref int stack)
            {
                // Only the main item prefab is scaled, and only during a pick of this same
                // instance.
                if (picking != __instance ||
                    prefab != __instance.m_itemPrefab ||
                    !Multiplies(prefab)) { return; }
                stack = Scale(stack, Plugin.LootPickables.Value);
            }
        }

        [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.GetStackSize))]
        internal static class GroundItems
        {
            private static readonly AccessTools.FieldRef<PickableItem, int> Saved =
                AccessTools.FieldRefAccess<PickableItem, int>("m_stack");
            /// <summary>
            /// Keeps one rolled stack per item, so repeated GetStackSize calls return the same
            /// value and don't re-roll. The entry goes away with the item.
            /// </summary>
            private static readonly ConditionalWeakTable<PickableItem, StrongBox<int>> Rolled =
                new ConditionalWeakTable<PickableItem, StrongBox<int>>();

            private static void Postfix(PickableItem __instance, ref int __result)
            {
                var multiplier = Plugin.LootPickables.Value;
                if (multiplier <= 1.0001f || !__instance.m_itemPrefab ||
                    !Multiplies(__instance.m_itemPrefab.gameObject)) { return; }
                var box = Rolled.GetValue(__instance, _ => new StrongBox<int>(-1));
                // -1 means not rolled yet.
                if (box.Value < 0) { box.Value = Scale(__result, multiplier); }
                // Kept between 1 and the item's max stack size.
                __result = Mathf.Clamp(box.Value, 1, __instance.m_itemPrefab.m_itemData.m_shared.m_maxStackSize);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        internal static class ItemDefinitions
        {
            /// <summary>
            /// Per shared item definition, the base values and the values last written by Apply.
            /// </summary>
            private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Base> Bases =
                new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Base>();

            private sealed class Base
            {
                internal float Weight;
                internal int Stack;
                internal float SetWeight = float.NaN;
                internal int SetStack = -1;
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) { Apply(__instance); }

            /// <summary>
            /// Runs on ObjectDB.Awake, CopyOtherDB, Game.Start and setting changes, so it has to be
            /// repeatable without compounding. Multipliers apply to the stored base, not to the
            /// current value.
            /// </summary>
            internal static void Apply(ObjectDB db)
            {
                if (!db || db.m_items is null) { return; }
                var weight = Mathf.Clamp01(Plugin.ItemWeight.Value);
                // Weight is clamped to 0..1, so it can only lighten. The stack factor is an
                // integer from 1 to 10.
                var stack = Mathf.Clamp(Plugin.ItemStackSize.Value, 1, 10);
                foreach (var prefab in db.m_items)
                {
                    var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared is null) { continue; }
                    var definition = Bases.GetValue(shared, item => new Base
                    {
                        Weight = item.m_weight,
                        Stack = item.m_maxStackSize
                    });
                    // A value that no longer matches what was last written was changed elsewhere,
                    // so it becomes the new base. Example: base 10, factor 0.5 writes 5, and a
                    // later Apply sees 5 and keeps base 10. If something set the weight to 8, the
                    // base becomes 8 and 4 is written.
                    if (!float.IsNaN(definition.SetWeight) &&
                        !Mathf.Approximately(shared.m_weight, definition.SetWeight)) { definition.Weight = shared.m_weight; }
                    if (definition.SetStack >= 0 && shared.m_maxStackSize != definition.SetStack) { definition.Stack = shared.m_maxStackSize; }
                    shared.m_weight = definition.SetWeight = definition.Weight * weight;
                    // Only stackable items are scaled: 50 × 3 = 150, while a max stack of 1 stays
                    // 1.
                    shared.m_maxStackSize = definition.SetStack =
                        definition.Stack > 1 ? definition.Stack * stack : definition.Stack;
                }
            }

            /// <summary>
            /// Also rescales the database copied by CopyOtherDB.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            internal static class MenuCopy
            {
                [HarmonyPriority(Priority.Last)]
                private static void Postfix(ObjectDB __instance) { Apply(__instance); }
            }

            /// <summary>
            /// Rescales again once the game starts.
            /// </summary>
            [HarmonyPatch(typeof(Game), nameof(Game.Start))]
            internal static class WorldStart
            {
                private static void Postfix() { Apply(ObjectDB.instance); }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        internal static class FloatingItems
        {
            /// <summary>
            /// Acts only as items awake, so turning the setting on affects only items that awake
            /// afterwards.
            /// </summary>
            private static void Prefix(ItemDrop __instance)
            {
                if (!Plugin.ItemsFloat.Value) { return; }
                if (ZNetView.m_forceDisableInit) { return; }
                // Skips items that already float or have no Rigidbody.
                if (__instance.GetComponent<Floating>() || !__instance.GetComponent<Rigidbody>()) { return; }
                if (__instance.m_itemData?.m_shared?.m_name == "fireballattack") { return; }
                // Raises the water level used by the added Floating component by 0.5.
                __instance.gameObject.AddComponent<Floating>().m_waterLevelOffset = 0.5f;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        internal static class PickupRange
        {
            private static void Postfix(Player __instance) { Apply(__instance); }

            internal static void Apply(Player player)
            {
                // The setting is clamped to 1..10. This runs at Player.Awake and again for the
                // local player whenever the setting changes.
                if (player) { player.m_autoPickupRange = Mathf.Clamp(Plugin.PickupRangeSetting.Value, 1f, 10f); }
            }
        }
    }
}
