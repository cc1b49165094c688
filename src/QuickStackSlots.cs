/*
 * When both plugins named by the ids are loaded, a position at or below the row count reported by
 * one plugin also counts as an equipment or quick slot for the other. Wanted gates the feature,
 * and Enable resolves the needed members by reflection and then patches the target method. Postfix
 * reads the cached delegate and reflection fields on each call.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace EvleNo;

internal static class QuickStackSlots
{
    internal const string QuickStackId = "goldenrevolver.quick_stack_store";

    private const string SlotsId = "randyknapp.mods.equipmentandquickslots";
    private static Func<int> visibleRows;
    private static MethodInfo slotAt;
    private static PropertyInfo isQuickSlot;

    internal static bool Wanted() => Chainloader.PluginInfos.ContainsKey(QuickStackId) && Chainloader.PluginInfos.ContainsKey(SlotsId);

    internal static void Enable(Harmony harmony)
    {
        Type api = AccessTools.TypeByName("EquipmentAndQuickSlots.API");
        MethodInfo rows = api != null ? AccessTools.Method(api, "GetVisibleRows") : null;
        MethodInfo target = AccessTools.Method(AccessTools.TypeByName("QuickStackStore.CompatibilitySupport"), "InternalIsEquipOrQuickSlot");
        // Setup throws before anything is patched if the row method or the target is missing. If
        // the slot lookup below is missing, only the quick-slot exception is disabled.
        if (rows == null || target == null) throw new MissingMemberException("Quick Stack Store or Equipment and Quick Slots changed.");
        visibleRows = AccessTools.MethodDelegate<Func<int>>(rows);
        Type slots = AccessTools.TypeByName("EquipmentAndQuickSlots.Slots");
        slotAt = slots != null ? AccessTools.Method(slots, "GetSlotInGrid", new Type[] { typeof(Vector2i) }) : null;
        isQuickSlot = slotAt != null ? AccessTools.Property(slotAt.ReturnType, "IsQuickSlot") : null;
        harmony.Patch(target, postfix: new HarmonyMethod(typeof(QuickStackSlots), nameof(Postfix)));
    }

    private static void Postfix(Vector2i itemPos, bool includeRestockableSlots, ref bool __result)
    {
        // Only a false result is widened. With 5 visible rows, y = 4 returns unchanged, and y = 5
        // goes on to the checks below.
        if (__result || visibleRows == null || itemPos.y < visibleRows()) return;
        // When restockable slots are excluded, quick slots keep the false result.
        if (!includeRestockableSlots && IsQuickSlot(itemPos)) return;
        __result = true;
    }

    private static bool IsQuickSlot(Vector2i position)
    {
        if (slotAt == null || isQuickSlot == null) return false;
        try
        {
            // A failing invoke, a null slot or a missing property all count as not a quick slot.
            object slot = slotAt.Invoke(null, new object[] { position });
            return slot != null && (bool)isQuickSlot.GetValue(slot);
        }
        catch
        {
            return false;
        }
    }
}
