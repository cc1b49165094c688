using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    // Scales the glow of upgraded items by the configured strength.
    [HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.SetQuality))]
    internal static class UpgradeGlow
    {
        /// <summary>
        /// Read by reflection because the level last applied is not exposed; RefreshAll needs it to
        /// recompute without a new level change.
        /// </summary>
        private static readonly AccessTools.FieldRef<ParticleIntensityScaler, int> LastLevel =
            AccessTools.FieldRefAccess<ParticleIntensityScaler, int>("lastItemDropLevel");

        /// <summary>
        /// With the glow off the factor is 1, so the game's own intensity stands unchanged.
        /// </summary>
        private static float Factor => Plugin.GlowEnabled.Value ? Plugin.GlowStrength.Value : 1f;

        private static float GameIntensity(ParticleIntensityScaler scaler, int level)
        {
            // Mirrors the game's curve: nothing at or below maxQuality, then 1 plus the multiplier
            // per level above it. With maxQuality 3 and multiplier 0.5, level 5 gives 2.
            return level <= scaler.maxQuality
                ? 0f
                : 1f + (level - scaler.maxQuality) * scaler.itemDropLevelMultiplier;
        }

        // The game sets the intensity itself whenever the level changes. This
        // runs after it and only restates the result with our strength.
        private static void Postfix(ParticleIntensityScaler __instance, int quality)
        {
            // Levels with no glow and a factor of 1 leave the game's value alone, so nothing is
            // recomputed needlessly.
            if (quality <= __instance.maxQuality || Mathf.Approximately(Factor, 1f))
            {
                return;
            }

            __instance.intensity = GameIntensity(__instance, quality) * Factor;
            __instance.ApplyIntensity();
        }

        // Settings change while you stand there, so refresh effects already in view.
        internal static void RefreshAll()
        {
            // Inactive effects are included so hidden items pick up the new strength when shown
            // again.
            foreach (ParticleIntensityScaler scaler in Object.FindObjectsByType<ParticleIntensityScaler>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (scaler != null)
                {
                    // Levels at or below maxQuality have no glow to scale, so they are left as the
                    // game set them.
                    int level = LastLevel(scaler);
                    if (level > scaler.maxQuality)
                    {
                        scaler.intensity = GameIntensity(scaler, level) * Factor;
                        scaler.ApplyIntensity();
                    }
                }
            }
        }

        // Once the original particle values are stored, re-enabling only
        // reapplies the intensity instead of capturing them again.
        [HarmonyPatch(typeof(ParticleIntensityScaler), "OnEnable")]
        internal static class KeepOriginals
        {
            private static readonly AccessTools.FieldRef<ParticleIntensityScaler, System.Array> Originals =
                AccessTools.FieldRefAccess<ParticleIntensityScaler, System.Array>("originalData");

            /// <summary>
            /// An empty or null store means first enable, so the game must still capture the
            /// originals; returning false skips its capture later.
            /// </summary>
            private static bool Prefix(ParticleIntensityScaler __instance)
            {
                System.Array originals = Originals(__instance);
                if (originals == null || originals.Length == 0)
                {
                    return true;
                }

                __instance.ApplyIntensity();
                return false;
            }
        }
    }
}
