/*
 * Makes the dropped item lifetime configurable by turning the 3600-second constant in
 * ItemDrop.TimedDestruction into a call to Seconds.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace EvleNo
{
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
    static class DroppedItemLifetime
    {
        internal const double NativeSeconds = 3600d;

        /// <summary>
        /// Configured hours times 3600, so 2.5 hours gives 9000 seconds; with the option off it
        /// stays 3600.
        /// </summary>
        private static double Seconds() =>
            Plugin.DroppedItemsEnabled.Value
                ? Plugin.DroppedItemLifetimeHours.Value * NativeSeconds
                : NativeSeconds;

        /// <summary>
        /// The matcher selects loads of the double constant 3600, each replaced by a call to
        /// Seconds.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                x => x.opcode == OpCodes.Ldc_R8 && Equals(x.operand, NativeSeconds),
                AccessTools.Method(typeof(DroppedItemLifetime), nameof(Seconds)),
                1, "Valheim's dropped item lifetime changed; expected one 3600 s limit.");
    }
}
