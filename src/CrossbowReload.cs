/*
 * Transpiles EpicLoot's Quickdraw postfix so that its reload arithmetic starts from the loading
 * time it was handed, not from the attack's raw m_reloadTime. On entry, the float behind the
 * by-reference second argument is copied into a new local. The two reads of the first argument's
 * m_shared.m_attack or m_secondaryAttack m_reloadTime are then replaced with loads of that local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EvleNo;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.Quickdraw_Player_GetWeaponLoadingTime), nameof(EpicLoot.MagicItemEffects.Quickdraw_Player_GetWeaponLoadingTime.Postfix))]
internal static class CrossbowReload
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        List<CodeInstruction> code = instructions.ToList();
        LocalBuilder loadingTime = generator.DeclareLocal(typeof(float));
        FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        FieldInfo attack = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack));
        FieldInfo secondary = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_secondaryAttack));
        FieldInfo reload = AccessTools.Field(typeof(Attack), nameof(Attack.m_reloadTime));
        int found = 0;
        // The loop starts at 3 because each match looks back over three instructions: ldarg.0,
        // ldfld m_shared, ldfld of either attack, then ldfld m_reloadTime.
        for (int i = 3; i < code.Count; i++)
        {
            if (!code[i].LoadsField(reload) || code[i - 3].opcode != OpCodes.Ldarg_0 || !code[i - 2].LoadsField(shared) || !code[i - 1].LoadsField(attack) && !code[i - 1].LoadsField(secondary))
            {
                continue;
            }

            // The ldarg.0 is rebuilt as ldloc and keeps its labels and blocks, and the three field
            // loads are dropped. Stepping i back by three makes the loop continue at the
            // instruction that followed the removed load.
            code[i - 3] = new CodeInstruction(code[i - 3]) { opcode = OpCodes.Ldloc, operand = loadingTime };
            code.RemoveRange(i - 2, 3);
            i -= 3;
            found++;
        }

        if (found != 2)
        {
            throw new InvalidOperationException("Epic Loot's crossbow reload calculation changed.");
        }

        // The copy is inserted after the scan, so the scan never sees it, and the local is filled
        // before any of the postfix's own code runs.
        code.InsertRange(0, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldind_R4),
            new CodeInstruction(OpCodes.Stloc, loadingTime),
        });
        return code;
    }
}
