/*
 * Adjusts the inventory row upgrades sold by the trader named $npc_haldor each time his item list
 * is built. The first two rows can require earlier boss keys. A third row is created from the
 * second row's effects and icon and priced from settings, or removed when that option is off.
 * Original key requirements are kept per item, so turning an option off restores them.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EvleNo
{
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    static class InventoryRows
    {
        private const string RowsKey = "invrows";
        internal const string ThirdRowKey = "valheim.epiclootprogressionfix.invslot3";
        /// <summary>
        /// Weakly keyed by item; holds each row item's required key as first seen, with null stored
        /// as empty.
        /// </summary>
        private static readonly ConditionalWeakTable<Trader.TradeItem, string> OriginalRequirement =
            new ConditionalWeakTable<Trader.TradeItem, string>();

        static void Prefix(Trader __instance)
        {
            if (__instance.m_name != "$npc_haldor" || __instance.m_items == null) return;
            Trader.TradeItem secondRow = null, thirdRow = null;
            foreach (var item in __instance.m_items)
            {
                if (item is null || item.m_incrementKey != RowsKey) continue;
                if (item.m_buyKey == ThirdRowKey)
                {
                    thirdRow = item;
                    continue;
                }

                // The value is created only on first sight, so this method's own later rewrites
                // never replace the stored original.
                string native = OriginalRequirement.GetValue(
                    item, static i => i.m_requiredGlobalKey ?? "");
                if (item.m_buyKey == "invslot1")
                {
                    item.m_requiredGlobalKey = Plugin.RowsEarlier.Value
                        ? "defeated_gdking" : native;
                }
                else if (item.m_buyKey == "invslot2")
                {
                    item.m_requiredGlobalKey = Plugin.RowsEarlier.Value
                        ? "defeated_bonemass" : native;
                    secondRow = item;
                }
            }

            if (!Plugin.RowsThird.Value)
            {
                // With the third row off, an existing third row entry is removed and nothing more
                // changes.
                if (thirdRow != null) __instance.m_items.Remove(thirdRow);
                return;
            }

            // A third row is created only when a second row item exists to copy from.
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
                    m_incrementAmount = 1
                };
                __instance.m_items.Add(thirdRow);
            }
            // Price and required key are reapplied on every call, so changed settings apply the
            // next time the list is built.
            if (thirdRow != null)
            {
                thirdRow.m_price = Plugin.RowsThirdPrice.Value;
                thirdRow.m_requiredGlobalKey = Plugin.RowsThirdBoss.Value;
            }
        }
    }
}
