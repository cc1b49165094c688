/*
 * Changes three durability behaviours around EpicLoot's Indestructible effect. The transpiler
 * sends the single durability store in Player.DamageArmorDurability through WriteDurability, so an
 * item whose shared data has m_useDurability off keeps its value. A postfix on Indestructible.Sync
 * reverts the effect on items that originally used durability and are at zero or below. A postfix
 * on repairing one item re-runs Sync for every inventory item carrying the effect.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EvleNo;

[HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
internal static class ArmorDurabilityProtection
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo durability = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
        int writes = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!instruction.StoresField(durability))
            {
                yield return instruction;
                continue;
            }

            // The item and the new value are already on the stack for the stfld, so they become
            // WriteDurability's two arguments. Labels and exception blocks move to the call so
            // that jumps still land on it.
            writes++;
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ArmorDurabilityProtection), nameof(WriteDurability))).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
        }

        // Exactly one write is expected. Zero or several means the method body no longer matches,
        // and patching fails instead of silently doing nothing.
        if (writes != 1)
        {
            throw new System.InvalidOperationException("The game's armor durability write moved.");
        }
    }

    private static void WriteDurability(ItemDrop.ItemData item, float durability)
    {
        if (item.m_shared.m_useDurability)
        {
            item.m_durability = durability;
        }
    }
}

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.Indestructible), nameof(EpicLoot.MagicItemEffects.Indestructible.Sync))]
internal static class BrokenIndestructibleItems
{
    private static void Postfix(ItemDrop.ItemData item)
    {
        if (item != null && item.m_durability <= 0 && EpicLoot.MagicItemEffects.Indestructible.OriginallyUsesDurability(item))
        {
            EpicLoot.MagicItemEffects.Indestructible.Revert(item);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
internal static class RepairedIndestructibleItems
{
    private static void Postfix()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.HasMagicEffect(EpicLoot.MagicEffectType.Indestructible, true))
            {
                EpicLoot.MagicItemEffects.Indestructible.Sync(item);
            }
        }
    }
}
