/*
 * Changes tree particle effects, smelter, windmill and fermenter settings, crafting station build
 * range and the map's explore radius, all from Plugin settings. TreeDust keeps a counter raised
 * while tree damage, log destruction or a log's impact is running, and EffectList.Create's postfix
 * shrinks particle systems only while that counter is positive. Smelters and fermenters are scaled
 * in a prefix to Awake, and smelter output is scaled each time Spawn runs. Station range and
 * explore radius are changed by transpilers that replace one field read with a call to a method
 * here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    [HarmonyPatch]
    static class TreeDust
    {
        // Effects are only scaled while one of these calls is running, so other effects stay as they are.
        [ThreadStatic] static int scope;

        /// <summary>
        /// Harmony patches each of these three methods with the Prefix and Finalizer below.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            yield return AccessTools.Method(typeof(TreeLog), "RPC_Damage");
            yield return AccessTools.Method(typeof(TreeLog), "Destroy");
        }

        static void Prefix() => scope++;
        /// <summary>
        /// A Finalizer runs even when the original throws, so the counter always drops back; a
        /// Postfix would leave it raised after an exception.
        /// </summary>
        static void Finalizer() => scope--;

        /// <summary>
        /// Factors at or below 0.001 switch emission off and clear the particles already shown;
        /// otherwise particle cap, rates and bursts are multiplied, with the cap kept at least 1: a
        /// cap of 100 at 0.3 becomes 30, a cap of 2 becomes 1.
        /// </summary>
        static void Scale(ParticleSystem system, float factor)
        {
            if (factor <= 0.001f)
            {
                var emissionOff = system.emission;
                emissionOff.enabled = false;
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                return;
            }
            var main = system.main;
            main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * factor));
            var emission = system.emission;
            emission.rateOverTimeMultiplier *= factor;
            emission.rateOverDistanceMultiplier *= factor;
            for (int i = 0; i < emission.burstCount; i++)
            {
                ParticleSystem.Burst burst = emission.GetBurst(i);
                // Each burst is rebuilt as a two-constant range from its constant bounds and must
                // be written back with SetBurst, because GetBurst returns a copy.
                burst.count = new ParticleSystem.MinMaxCurve(burst.count.constantMin * factor, burst.count.constantMax * factor);
                emission.SetBurst(i, burst);
            }
        }

        // A falling log hitting something spawns its impact effect here
        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        internal static class Impact
        {
            static void Prefix(ImpactEffect __instance, out bool __state)
            {
                // __state keeps the Finalizer from lowering the counter when this Prefix didn't
                // raise it.
                __state = __instance && __instance.GetComponent<TreeLog>();
                if (__state)
                {
                    scope++;
                }
            }

            static void Finalizer(bool __state)
            {
                if (__state)
                {
                    scope--;
                }
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        internal static class Created
        {
            static void Postfix(GameObject[] __result)
            {
                if (scope <= 0 || __result == null)
                {
                    return;
                }
                // Clamp01 means a setting above 1 never enlarges effects; 0.999 and above leave
                // them untouched.
                float factor = Mathf.Clamp01(Plugin.QolTreeDust.Value);
                if (factor >= 0.999f)
                {
                    return;
                }
                foreach (GameObject instance in __result)
                {
                    if (!instance)
                    {
                        continue;
                    }
                    // The true argument includes inactive child objects.
                    foreach (ParticleSystem system in instance.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        Scale(system, factor);
                    }
                }
            }
        }
    }

    // Scales capacity, fuel use and speed of smelters and windmills as they wake, unless excluded by prefab name.
    [HarmonyPatch(typeof(Smelter), "Awake")]
    static class SmelterSettings
    {
        /// <summary>
        /// The setting is a comma-separated list of prefab names, trimmed and compared without
        /// case, so " smelter , x" excludes a prefab named Smelter; empty or blank excludes
        /// nothing.
        /// </summary>
        internal static bool Excluded(Component smelter)
        {
            string listed = Plugin.SmelterExcluded.Value;
            if (string.IsNullOrWhiteSpace(listed))
            {
                return false;
            }
            string prefab = Utils.GetPrefabName(smelter.gameObject);
            foreach (string wanted in listed.Split(','))
            {
                if (string.Equals(wanted.Trim(), prefab, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Positive values are multiplied by the factor, which is kept at least 0.01, and stay at
        /// least 1: 10 at 1.5 gives 15, 10 at 0.04 gives 1. Zero or negative values are returned
        /// unchanged.
        /// </summary>
        static int Scale(int value, float factor) => value > 0 ? Mathf.Max(1, Mathf.RoundToInt(value * Mathf.Max(0.01f, factor))) : value;

        /// <summary>
        /// Speed divides seconds per product, with speed kept at least 0.1: speed 2 halves the
        /// time, and speed 0 makes it ten times as long.
        /// </summary>
        static void Prefix(Smelter __instance)
        {
            if (Excluded(__instance))
            {
                return;
            }
            if (__instance.m_windmill)
            {
                __instance.m_maxOre = Scale(__instance.m_maxOre, Plugin.WindmillCapacity.Value);
                __instance.m_secPerProduct /= Mathf.Max(0.1f, Plugin.WindmillSpeed.Value);
            }
            else
            {
                __instance.m_maxOre = Scale(__instance.m_maxOre, Plugin.SmelterOreCapacity.Value);
                __instance.m_maxFuel = Scale(__instance.m_maxFuel, Plugin.SmelterFuelCapacity.Value);
                __instance.m_fuelPerProduct = Scale(__instance.m_fuelPerProduct, Plugin.SmelterFuelPerProduct.Value);
                __instance.m_secPerProduct /= Mathf.Max(0.1f, Plugin.SmelterSpeed.Value);
            }
        }

        // Multiplies the produced stack; a fractional part becomes one more item by chance, and
        // anything over the product's stack size is spawned in further stacks.
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        internal static class Output
        {
            // set while the extra stacks are spawned, so they aren't scaled again
            static bool extra;

            /// <summary>
            /// Calling Spawn through this delegate runs this same patch again, which the extra flag
            /// lets through unchanged.
            /// </summary>
            static readonly Action<Smelter, string, int> SpawnMore =
                AccessTools.MethodDelegate<Action<Smelter, string, int>>(AccessTools.Method(typeof(Smelter), "Spawn"));

            static void Prefix(Smelter __instance, string ore, ref int stack)
            {
                float output = __instance.m_windmill ? Plugin.WindmillOutput.Value : Plugin.SmelterOutput.Value;
                if (extra || stack <= 0 || Mathf.Approximately(output, 1f) || Excluded(__instance))
                {
                    return;
                }
                // Output below 1 is treated as 1, so the stack never shrinks. Stack 1 at output
                // 2.5 gives 2, plus 1 more half of the time.
                float scaled = stack * Mathf.Max(1f, output);
                int total = Mathf.FloorToInt(scaled) + (UnityEngine.Random.value < scaled - Mathf.Floor(scaled) ? 1 : 0);
                // The stack limit comes from the conversion whose source object name equals ore;
                // with no match the limit is int.MaxValue and everything stays in one stack.
                ItemDrop to = __instance.m_conversion?.FirstOrDefault(c => c != null && c.m_from && c.m_from.gameObject.name == ore)?.m_to;
                int maxStack = to ? Mathf.Max(1, to.m_itemData.m_shared.m_maxStackSize) : int.MaxValue;
                // With total 120 and limit 50, this call keeps 50, and the loop spawns 50 and then
                // 20.
                stack = Mathf.Min(total, maxStack);
                extra = true;
                try
                {
                    for (int remaining = total - stack; remaining > 0; remaining -= maxStack)
                    {
                        SpawnMore(__instance, ore, Mathf.Min(remaining, maxStack));
                    }
                }
                finally
                {
                    // Reset in finally so an exception from Spawn doesn't leave later spawns
                    // unscaled.
                    extra = false;
                }
            }
        }

        [HarmonyPatch(typeof(Windmill), "GetPowerOutput")]
        internal static class WindPower
        {
            /// <summary>
            /// m_cover is read through a field reference.
            /// </summary>
            static readonly AccessTools.FieldRef<Windmill, float> Cover = AccessTools.FieldRefAccess<Windmill, float>("m_cover");
            static void Postfix(Windmill __instance, ref float __result)
            {
                // a minimum power output, reduced by cover
                float fraction = Mathf.Clamp01(Plugin.WindmillMinWind.Value);
                if (fraction <= 0f || Excluded(__instance))
                {
                    return;
                }
                // With cover 0.4 and a setting of 0.5, the floor is 0.3; the result is only ever
                // raised to it.
                float floor = (1f - Cover(__instance)) * fraction;
                if (__result < floor)
                {
                    __result = floor;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    static class FermenterSettings
    {
        static void Prefix(Fermenter __instance)
        {
            // Duration is divided by speed kept at least 0.1; produced items are multiplied and
            // rounded, at least 1, so 6 at 1.5 gives 9 and 1 at 0.3 gives 1.
            __instance.m_fermentationDuration /= Mathf.Max(0.1f, Plugin.FermenterSpeed.Value);
            float output = Mathf.Max(0.1f, Plugin.FermenterOutput.Value);
            if (Mathf.Approximately(output, 1f) || __instance.m_conversion == null)
            {
                return;
            }
            foreach (Fermenter.ItemConversion conversion in __instance.m_conversion)
            {
                if (conversion != null)
                {
                    conversion.m_producedItems = Mathf.Max(1, Mathf.RoundToInt(conversion.m_producedItems * output));
                }
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
    static class StationRange
    {
        /// <summary>
        /// Each read of m_rangeBuild is swapped for a call to Range, which takes the same station
        /// object the read would have taken off the stack and returns the float in its place.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(instructions, x => x.LoadsField(AccessTools.Field(typeof(CraftingStation), nameof(CraftingStation.m_rangeBuild))),
                AccessTools.Method(typeof(StationRange), nameof(Range)), 1, "Valheim's crafting station range changed.");

        /// <summary>
        /// The multiplier is kept at least 0.1.
        /// </summary>
        static float Range(CraftingStation station) => station.m_rangeBuild * Mathf.Max(0.1f, Plugin.StationRange.Value);
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    static class MapReveal
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(instructions, x => x.LoadsField(AccessTools.Field(typeof(Minimap), nameof(Minimap.m_exploreRadius))),
                AccessTools.Method(typeof(MapReveal), nameof(Radius)), 1, "Valheim's map explore radius changed.");

        /// <summary>
        /// While sailing with a positive sailing radius, that value replaces the radius outright
        /// instead of scaling it.
        /// </summary>
        static float Radius(Minimap map) => Plugin.MapSailingRadius.Value > 0f && Sailing()
            ? Plugin.MapSailingRadius.Value : map.m_exploreRadius * Mathf.Max(0.1f, Plugin.MapRevealRadius.Value);

        // The local player, or a player within 20 m of them, steers a ship.
        static bool Sailing()
        {
            // Without a local player the list stays empty and this reports not sailing.
            var near = new List<Player>();
            if (Player.m_localPlayer)
            {
                Player.GetPlayersInRange(Player.m_localPlayer.transform.position, 20f, near);
            }
            return near.Any(p => p.GetControlledShip() != null);
        }
    }
}
