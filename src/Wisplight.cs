/*
 * Makes the wisp-light item upgradeable and widens each wisp's forcefield by its level. Apply runs
 * after ObjectDB.Awake, ObjectDB.CopyOtherDB and Game.Start, and on any cost setting change. It
 * raises the item's max quality and rewrites recipe costs from a stored copy of the original
 * requirements. StationLevel caps the station level a higher quality asks for at what the
 * station's extensions can reach. The owner writes the equipped item's quality into the wisp's
 * ZDO, and WispRange on each wisp copy reads it back twice a second to size the forcefield.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    // Better Wisps (digitalroot.mods.betterWisps) as one config file: the wisp light
    // gets upgrade levels, each costing wisps, silver and eitr, and each level extends
    // the wisp's range.
    //
    // The range grows from the wisp prefab's own forcefield radius. Only the forcefield
    // is scaled, not the collider.
    //
    // The owner's wisp carries its level in its ZDO, and every copy re-reads it every
    // half a second.
    internal static class Wisplight
    {
        internal const string OriginalModId = "digitalroot.mods.betterWisps";

        private const string ItemName = "Demister";
        private const string WispName = "Wisp";
        private const string SilverName = "Silver";
        private const string EitrName = "Eitr";

        /// <summary>
        /// Stable hash, so every client reads and writes the same ZDO key.
        /// </summary>
        private static readonly int LevelKey = "EvleNo.WispLevel".GetStableHashCode();

        internal static readonly Type[] Patches =
        {
            typeof(Definitions),
            typeof(Definitions.MenuCopy),
            typeof(Definitions.WorldStart),
            typeof(StationLevel),
            typeof(OwnWisp),
            typeof(WispCreated),
        };

        private static readonly AccessTools.FieldRef<SE_Demister, GameObject> Ball =
            AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        // Keeping the original per recipe lets the ladder re-anchor without compounding.
        private static readonly ConditionalWeakTable<Recipe, Piece.Requirement[]> OriginalResources = new();
        /// <summary>
        /// Names of ball prefabs found on demister status effects; WispCreated attaches range
        /// control only to objects from these. Entries are only ever added.
        /// </summary>
        private static readonly HashSet<string> WispPrefabs = new();

        /// <summary>
        /// Stays -1 until the first Apply records the item's unmodified max quality, which is put
        /// back whenever levels is 1.
        /// </summary>
        private static int originalMaxQuality = -1;

        internal static void Reapply() => Apply(ObjectDB.instance);
        internal static void Initialize()
        {

            // Range per level is not listed because Range reads it live on every check.
            Plugin.WispLevels.SettingChanged += (_, __) => Reapply();
            Plugin.WispWispsPerLevel.SettingChanged += (_, __) => Reapply();
            Plugin.WispSilverPerLevel.SettingChanged += (_, __) => Reapply();
            Plugin.WispEitrPerLevel.SettingChanged += (_, __) => Reapply();
        }

        // Each level past the first adds the configured range to the base range.
        internal static float Range(float baseRange, int level)
            => baseRange + Mathf.Max(0, level - 1) * Mathf.Max(0f, Plugin.WispRangePerLevel.Value);

        private static void Apply(ObjectDB db)
        {
            // Called before the database has items, Apply does nothing.
            if (!db || db.m_items == null)
            {
                return;
            }

            foreach (StatusEffect status in db.m_StatusEffects)
            {
                if (status is SE_Demister demister && demister.m_ballPrefab)
                {
                    WispPrefabs.Add(demister.m_ballPrefab.name);
                }
            }

            GameObject staff = db.GetItemPrefab(ItemName);
            ItemDrop.ItemData.SharedData shared = staff ? staff.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null)
            {
                return;
            }

            // Recorded only once, so a later call never takes an already raised value for the
            // original.
            if (originalMaxQuality < 0)
            {
                originalMaxQuality = shared.m_maxQuality;
            }

            // Clamped to 1..10; a setting of 4 gives max quality 4, while 1 restores the stored
            // original.
            int levels = Mathf.Clamp(Plugin.WispLevels.Value, 1, 10);
            shared.m_maxQuality = levels > 1 ? levels : originalMaxQuality;

            ItemDrop wisp = db.GetItemPrefab(WispName)?.GetComponent<ItemDrop>();
            ItemDrop silver = db.GetItemPrefab(SilverName)?.GetComponent<ItemDrop>();
            ItemDrop eitr = db.GetItemPrefab(EitrName)?.GetComponent<ItemDrop>();

            foreach (Recipe recipe in db.m_recipes)
            {
                // Only recipes producing the wisp-light item are rewritten.
                if (!recipe || !recipe.m_item || recipe.m_item.gameObject.name != ItemName)
                {
                    continue;
                }

                // The first visit stores a copy of the recipe's resources keyed by the recipe.
                // Every call then starts from a fresh copy of that snapshot, so per-level amounts
                // never build on an earlier rewrite.
                List<Piece.Requirement> requirements =
                    OriginalResources.GetValue(recipe, r => r.m_resources.Select(Copy).ToArray()).Select(Copy).ToList();

                if (levels > 1)
                {
                    // Only per-level amounts change; base amounts stay as in the original, and
                    // negative settings count as 0.
                    foreach (Piece.Requirement requirement in requirements)
                    {
                        if (requirement.m_resItem == wisp)
                        {
                            requirement.m_amountPerLevel = Mathf.Max(0, Plugin.WispWispsPerLevel.Value);
                        }
                        else if (requirement.m_resItem == silver)
                        {
                            requirement.m_amountPerLevel = Mathf.Max(0, Plugin.WispSilverPerLevel.Value);
                        }
                        else if (requirement.m_resItem == eitr)
                        {
                            requirement.m_amountPerLevel = Mathf.Max(0, Plugin.WispEitrPerLevel.Value);
                        }
                    }

                    // Eitr is added as an upgrade-only cost, with 0 to craft, when the original
                    // lacks it and a positive per-level amount is set.
                    if (eitr && Plugin.WispEitrPerLevel.Value > 0 && requirements.All(r => r.m_resItem != eitr))
                    {
                        requirements.Add(new Piece.Requirement
                        {
                            m_resItem = eitr,
                            m_amount = 0,
                            m_amountPerLevel = Plugin.WispEitrPerLevel.Value,
                            m_recover = true,
                        });
                    }
                }

                // Assigned on every call, so with one level the recipe gets back a copy of the
                // original.
                recipe.m_resources = requirements.ToArray();
            }
        }

        /// <summary>
        /// A field-by-field copy, so edits to working lists never reach the stored originals.
        /// </summary>
        private static Piece.Requirement Copy(Piece.Requirement r) => new()
        {
            m_resItem = r.m_resItem,
            m_amount = r.m_amount,
            m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
            m_amountPerLevel = r.m_amountPerLevel,
            m_upgraderResource = r.m_upgraderResource,
            m_recover = r.m_recover,
        };

        /// <summary>
        /// Keyed by station name and cleared on Game.Start so each world start counts afresh.
        /// </summary>
        private static readonly Dictionary<string, int> StationMax = new();

        // The highest station level reachable: 1 + its extensions, counted off the
        // prefab list. Stackable extensions leave it uncapped.
        private static int MaxLevel(CraftingStation station)
        {
            if (StationMax.TryGetValue(station.m_name, out int cached))
            {
                return cached;
            }

            if (!ZNetScene.instance)
            {
                return 0; // not cached - the scene isn't built yet
            }

            int count = 0;
            bool stack = false;
            // Counts extension prefabs tied to this station by name; with 2 such extensions and
            // none stacking, the result is 3.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                StationExtension extension = prefab ? prefab.GetComponent<StationExtension>() : null;
                if (extension && extension.m_craftingStation && extension.m_craftingStation.m_name == station.m_name)
                {
                    count++;
                    stack |= extension.m_stack;
                }
            }

            // A result of 0 means no cap, which StationLevel ignores.
            int result = stack ? 0 : 1 + count;
            StationMax[station.m_name] = result;
            return result;
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        internal static class Definitions
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) => Apply(__instance);

            // The database is copied again when you load in, which would
            // restore the original values.
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            internal static class MenuCopy
            {
                [HarmonyPriority(Priority.Last)]
                private static void Postfix(ObjectDB __instance) => Apply(__instance);
            }

            // Re-apply once the world has started.
            [HarmonyPatch(typeof(Game), nameof(Game.Start))]
            internal static class WorldStart
            {
                private static void Postfix()
                {
                    // Extension counts from an earlier scene are dropped before recomputing.
                    StationMax.Clear();
                    Apply(ObjectDB.instance);
                }
            }
        }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        internal static class StationLevel
        {
            private static void Postfix(Recipe __instance, ref int __result)
            {
                // Leaves levels of 1 or less, other items and recipes without a station untouched.
                if (__result <= 1 || !__instance.m_item || __instance.m_item.gameObject.name != ItemName
                    || !__instance.m_craftingStation)
                {
                    return;
                }

                // Example: the game asks for level 5 while the station can reach 3, so 3 is
                // returned.
                int cap = MaxLevel(__instance.m_craftingStation);
                if (cap > 0 && __result > cap)
                {
                    __result = cap;
                }
            }
        }

        [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
        internal static class OwnWisp
        {
            private static void Postfix(SE_Demister __instance)
            {
                GameObject ball = Ball(__instance);
                Humanoid human;
                // Needs both the ball instance and a humanoid wearer.
                if (!ball || (human = __instance.m_character as Humanoid) == null)
                {
                    return;
                }

                ZNetView view = ball.GetComponent<ZNetView>();
                // Only the wisp's network owner writes the level; copies on other clients only
                // read it.
                if (!view || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                ItemDrop.ItemData utility = Utility(human);
                // The level is the equipped utility item's quality when it is the wisp-light item,
                // at least 1; any other utility item, or none, gives 1.
                int level = utility != null && utility.m_dropPrefab && utility.m_dropPrefab.name == ItemName
                    ? Mathf.Max(1, utility.m_quality)
                    : 1;

                ZDO zdo = view.GetZDO();
                // Set only when the stored value differs, so an unchanged level leaves the ZDO
                // alone each update.
                if (zdo.GetInt(LevelKey, 1) != level)
                {
                    zdo.Set(LevelKey, level);
                }
            }
        }

        // Keeps the wisp's forcefield range in line with its level.
        internal sealed class WispRange : MonoBehaviour
        {
            /// <summary>
            /// Read from the same ZDO as an extra fractional range bonus; negative values count as
            /// 0.
            /// </summary>
            private static readonly int EpicLootBonus = "el-demist".GetStableHashCode();

            private Demister demister;
            private ZNetView view;
            private float baseRange;
            private float nextCheck;

            internal void Setup(Demister owner, ZNetView network)
            {
                demister = owner;
                view = network;
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(network.gameObject)) : null;
                ParticleSystemForceField field = prefab ? prefab.GetComponentInChildren<ParticleSystemForceField>(true) : null;
                // The base comes from the prefab's forcefield, so a range already widened on this
                // instance is never taken as the base. The live forcefield is used only when no
                // prefab field is found.
                baseRange = field ? field.endRange : demister.m_forceField ? demister.m_forceField.endRange : 0f;
            }

            private void Update()
            {
                // Throttles the check to twice a second.
                if (Time.time < nextCheck)
                {
                    return;
                }

                nextCheck = Time.time + 0.5f;
                if (!demister || !demister.m_forceField || !view || !view.IsValid() || baseRange <= 0f)
                {
                    return;
                }

                ZDO zdo = view.GetZDO();
                // With levels turned off, any stored level is ignored.
                int level = Plugin.WispLevels.Value > 1 ? zdo.GetInt(LevelKey, 1) : 1;
                float bonus = Mathf.Max(0f, zdo.GetFloat(EpicLootBonus));
                // Example: base 6, level 3, 2 per level and bonus 0.5 give (6 + 2 * 2) * 1.5 = 15.
                float range = Range(baseRange, level) * (1f + bonus);
                if (!Mathf.Approximately(demister.m_forceField.endRange, range))
                {
                    demister.m_forceField.endRange = range;
                }
            }
        }

        [HarmonyPatch(typeof(Demister), nameof(Demister.Awake))]
        internal static class WispCreated
        {
            private static void Postfix(Demister __instance)
            {
                ZNetView view = __instance.GetComponentInParent<ZNetView>();
                // The view may sit on a parent, so the prefab name comes from the view's object,
                // and the component is added only once.
                if (view && WispPrefabs.Contains(Utils.GetPrefabName(view.gameObject))
                    && !__instance.GetComponent<WispRange>())
                {
                    __instance.gameObject.AddComponent<WispRange>().Setup(__instance, view);
                }
            }
        }
    }
}
