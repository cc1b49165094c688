/*
 * Replaces EpicLoot's noise postfix on SEMan.ModifyNoise. Initialize disables the original with a
 * prefix that returns false, then adds Reduce as a postfix on SEMan.ModifyNoise.
 */
using HarmonyLib;

namespace EvleNo;

internal static class NoiseReduction
{
    internal static void Initialize()
    {
        System.Reflection.MethodInfo original = AccessTools.Method(typeof(EpicLoot.MagicItemEffects.ModifyNoise.ModifyNoise_SEMan_ModifyNoise_Patch), "Postfix");
        if (original == null)
        {
            throw new System.InvalidOperationException("Epic Loot's Noise effect moved.");
        }

        Harmony harmony = Plugin.HarmonyInstance;
        harmony.Patch(original, prefix: new HarmonyMethod(typeof(NoiseReduction), nameof(SkipEpicLoot)));
        harmony.Patch(AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyNoise)), postfix: new HarmonyMethod(typeof(NoiseReduction), nameof(Reduce)));
    }

    private static bool SkipEpicLoot() => false;

    private static void Reduce(SEMan __instance, float baseNoise, ref float noise)
    {
        Character character = EpicLootFixes.StatusCharacter(__instance);
        if (character is not Player player)
        {
            return;
        }

        float reduction = 0;
        EpicLoot.MagicItemEffects.ModifyWithLowHealth.Apply(player, EpicLoot.MagicEffectType.ModifyNoise, effect => reduction += player.GetTotalActiveMagicEffectValue(effect, 0.01f));
        if (reduction > 0)
        {
            // Values are summed over each effect that ModifyWithLowHealth.Apply passes to the
            // callback, scaled by 0.01 and clamped to 1. That share of the base noise is removed,
            // never going below 0: base 10, noise 12 and reduction 0.3 give 9.
            noise = UnityEngine.Mathf.Max(0, noise - baseNoise * UnityEngine.Mathf.Clamp01(reduction));
        }
    }
}
