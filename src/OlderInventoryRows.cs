/*
 * Adjusts the inventory row upgrades offered by the trader named $npc_haldor each time its
 * available items are listed. The first two row items can move to earlier boss keys or go back to
 * their remembered original keys. A third row item is added, then priced and gated by settings, or
 * removed when that setting is off.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EvleNo;

[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class InventoryRows
{
    private const string RowsKey = "invrows";
    internal const string ThirdRowKey = "valheim.epiclootprogressionfix.invslot3";
    private static readonly ConditionalWeakTable<Trader.TradeItem, string> OriginalRequirement =
        new();

    private static void Prefix(Trader __instance)
    {
        if (__instance.m_name != "$npc_haldor" || __instance.m_items == null) return;

        Trader.TradeItem secondRow = null, thirdRow = null;
        foreach (var item in __instance.m_items)
        {
            // Row items are recognised by their increment key, and the third row by its own buy
            // key.
            if (item == null || item.m_incrementKey != RowsKey) continue;
            if (item.m_buyKey == ThirdRowKey)
            {
                thirdRow = item;
                continue;
            }

            // GetValue runs the factory only the first time for an item, so the stored key is the
            // one from before any change here; a null key is kept and later restored as an empty
            // string.
            var original = OriginalRequirement.GetValue(item, value => value.m_requiredGlobalKey ?? "");
            if (item.m_buyKey == "invslot1")
                item.m_requiredGlobalKey = Plugin.RowsEarlier.Value
                    ? "defeated_gdking"
                    : original;
            else if (item.m_buyKey == "invslot2")
            {
                item.m_requiredGlobalKey = Plugin.RowsEarlier.Value
                    ? "defeated_bonemass"
                    : original;
                secondRow = item;
            }
        }

        if (!Plugin.RowsThird.Value)
        {
            if (thirdRow != null) __instance.m_items.Remove(thirdRow);
            return;
        }

        // A new third row copies its effects and icon from the second row; without a second row,
        // no third row is added.
        if (thirdRow == null && secondRow != null)
        {
            thirdRow = new Trader.TradeItem
            {
                m_levelUpEffect = secondRow.m_levelUpEffect,
                m_buyPlayerEffects = secondRow.m_buyPlayerEffects,
                m_icon = secondRow.m_icon,
                m_name = "Roomier pockets",
                m_tooltip = "Permanently adds one inventory row (8 slots).",
                m_buyKey = ThirdRowKey,
                m_incrementKey = RowsKey,
                m_incrementAmount = 1,
            };
            __instance.m_items.Add(thirdRow);
        }

        if (thirdRow != null)
        {
            // Price and boss key are reapplied on every call, so a changed setting shows the next
            // time the list is built.
            thirdRow.m_price = Plugin.RowsThirdPrice.Value;
            thirdRow.m_requiredGlobalKey = Plugin.RowsThirdBoss.Value;
        }
    }
}
