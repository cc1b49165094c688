/*
 * Adds an optional forge recipe that makes one Chain from two Iron, and lets the blast furnace
 * accept every conversion the ordinary smelter has. The recipe is registered once through Jotunn.
 * Its enabled flag follows the CraftableChain setting, applied when items are registered and
 * whenever the setting changes.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace EvleNo
{
    static class Forging
    {
        internal const string BlastFurnaceModId = "tastychickenlegs.BlastFurnaceTakesAll";
        internal const string ChainModId = "digitalroot.mods.chainmanager";
        /// <summary>
        /// Null until AddChainRecipe runs; kept so ApplyChain can reach the game recipe behind it.
        /// </summary>
        private static CustomRecipe chain;

        internal static void AddChainRecipe()
        {
            RecipeConfig config = new RecipeConfig
            {
                Name = "Recipe_EvleNo_Chain", Item = "Chain", Amount = 1,
                CraftingStation = "forge", MinStationLevel = 1,
                Requirements = new[] { new RequirementConfig { Item = "Iron", Amount = 2 } }
            };
            chain = new CustomRecipe(config);
            ItemManager.Instance.AddRecipe(chain);
            ItemManager.OnItemsRegistered += ApplyChain;
            Plugin.CraftableChain.SettingChanged += (_, __) => ApplyChain();
        }

        private static void ApplyChain()
        {
            // The null checks make calls before the recipe object exists do nothing; the
            // OnItemsRegistered call then applies the setting.
            if (chain?.Recipe) chain.Recipe.m_enabled = Plugin.CraftableChain.Value;
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
        internal static class BlastFurnaceTakesAll
        {
            /// <summary>
            /// As a prefix it edits the furnace's conversion list before Awake's own code runs, and
            /// only for the blastfurnace prefab with the option on.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Smelter __instance)
            {
                if (!Plugin.BlastFurnaceTakesAll.Value ||
                    Utils.GetPrefabName(__instance.gameObject) != "blastfurnace")
                {
                    return;
                }
                // The smelter prefab from ZNetScene is the template; without a scene, that prefab
                // or its conversions, nothing is copied.
                Smelter refiningSmelter = ZNetScene.instance
                    ? ZNetScene.instance.GetPrefab("smelter")?.GetComponent<Smelter>()
                    : null;
                if (!refiningSmelter || refiningSmelter.m_conversion == null)
                {
                    return;
                }
                foreach (Smelter.ItemConversion conversion in refiningSmelter.m_conversion)
                {
                    // Entries missing either item are skipped, as are inputs whose name the
                    // furnace already lists, so repeated calls add no duplicates.
                    if (conversion?.m_from == null || conversion.m_to == null ||
                        __instance.m_conversion.Any(c => c?.m_from != null &&
                            c.m_from.gameObject.name == conversion.m_from.gameObject.name))
                    {
                        continue;
                    }
                    // A new ItemConversion is added per input, sharing item references while
                    // keeping the furnace list separate from the smelter's.
                    __instance.m_conversion.Add(new Smelter.ItemConversion
                    {
                        m_from = conversion.m_from,
                        m_to = conversion.m_to
                    });
                }
            }
        }
    }
}
