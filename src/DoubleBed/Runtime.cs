/*
 * Enable first runs the preflight in Patches.GameMatches; on failure it logs the reason and
 * returns with nothing patched. Otherwise it passes each nested Patches class marked HarmonyPatch
 * to the supplied callback, then installs BedSides and Blankets, which Uninstall removes in
 * reverse order.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace EvleNo.DoubleBed {
    /// <summary>
    /// Installs and removes the double bed's runtime parts.
    /// </summary>
    internal static class Runtime {
        /// <summary>
        /// Called once the Bed patches have applied.
        /// </summary>
        public static void Install() {
            BedSides.Install();
            Blankets.Install();
        }

        public static void Uninstall() {
            Blankets.Uninstall();
            BedSides.Uninstall();
        }

    }

    internal static class DoubleDragonBed {
        internal const string OriginalModId = "examplemodder.doublebed";

        internal static void Enable(Action<Type> patch) {
            if (!Patches.GameMatches(out string why)) {
                Plugin.Log.LogError($"Double dragon bed is disabled: the game's bed code changed ({why}).");
                return;
            }

            foreach (var type in typeof(Patches).GetNestedTypes(AccessTools.all)) {
                // The attribute check skips the private Site enum.
                if (type.IsDefined(typeof(HarmonyPatch), false)) { patch(type); }
            }

            Runtime.Install();
        }
    }
}
