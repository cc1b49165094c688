/*
 * Replaces EpicLoot's Bountiful Harvest postfix with a change to the pick request itself.
 * Initialize needs Plugin.HarmonyInstance to be set. It disables the inner postfix with a prefix
 * that returns false. It then transpiles Pickable.Interact so that the int bonus boxed for the
 * RPC_Pick call passes through Bonus first.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

internal static class BountifulHarvestPicks
{
    internal static void Initialize()
    {
        System.Reflection.MethodInfo original = AccessTools.Method(AccessTools.Inner(typeof(EpicLoot.MagicItemEffects.Shards.BountifulHarvest), "Pickable_Interact_Patch"), "Postfix");
        if (original == null)
        {
            throw new System.InvalidOperationException("Epic Loot's Bountiful Harvest moved.");
        }

        Harmony harmony = Plugin.HarmonyInstance;
        harmony.Patch(original, prefix: new HarmonyMethod(typeof(BountifulHarvestPicks), nameof(SkipEpicLoot)));
        harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact)), transpiler: new HarmonyMethod(typeof(BountifulHarvestPicks), nameof(AddToPick)));
    }

    private static bool SkipEpicLoot() => false;

    internal static IEnumerable<CodeInstruction> AddToPick(IEnumerable<CodeInstruction> instructions)
    {
        CodeMatcher matcher = new CodeMatcher(instructions)
            .MatchStartForward(new CodeMatch(OpCodes.Ldstr, "RPC_Pick"))
            .MatchStartForward(new CodeMatch(OpCodes.Box, typeof(int)));
        if (matcher.IsInvalid)
        {
            throw new System.InvalidOperationException("The game's pick request changed.");
        }

        // This is inserted just before the box, so the bonus int is on the stack. Ldarg_0 to
        // Ldarg_2 push the pickable, the character and the repeat flag in Bonus's parameter order,
        // and Bonus's return value is what gets boxed.
        return matcher.InsertAndAdvance(
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BountifulHarvestPicks), nameof(Bonus)))).InstructionEnumeration();
    }

    private static int Bonus(int bonus, Pickable pickable, Humanoid character, bool repeat)
    {
        Player player = Player.m_localPlayer;
        // An extra item is possible only on the local player's own non-repeat pick of an unpicked
        // pickable that has an item prefab. Every other case returns the game's bonus unchanged.
        if (repeat || player == null || character != player || pickable.GetPicked() || pickable.m_itemPrefab == null)
        {
            return bonus;
        }

        // With the 0.01 scale, a summed value of 25 gives a chance of 0.25. A Random.value below
        // that adds one to the bonus.
        float chance = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.BountifulHarvest, 0.01f);
        return chance > 0 && Random.value < chance ? bonus + 1 : bonus;
    }
}
