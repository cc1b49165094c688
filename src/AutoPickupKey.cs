/*
 * When the Equipment & Quick Slots plugin is loaded and the option is on, Initialize reads that
 * plugin's six quick slot hotkey entries into a shared array. It then adds one postfix to ZInput's
 * Load, Reset, ResetToDefault and OnRebindComplete, and runs the same check once at once. The
 * check rebinds AutoPickup from keyboard V to the right bracket key only when some quick slot's
 * main key is V.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    // Moves the game's AutoPickup button off V when one of Equipment & Quick Slots' quick slot hotkeys
    // is bound to V, so the two don't fire together.
    static class AutoPickupKey
    {
        internal static void Initialize()
        {
            // With the option off or the companion absent, no entries are read and no patches are
            // installed.
            if (!Plugin.QolAutoPickupKey.Value || !Chainloader.PluginInfos.TryGetValue("randyknapp.mods.equipmentandquickslots", out var companion))
            {
                return;
            }
            var bindings = companion.Instance.Config;
            for (int i = 0; i < quickSlotKeys.Length; i++)
            {
                // Entry names count from 1, so i = 0 looks up "Quick slot hotkey 1".
                if (!bindings.TryGetEntry("Hotkeys", $"Quick slot hotkey {i + 1}", out quickSlotKeys[i]))
                {
                    // Throwing here stops Initialize before any patch is installed.
                    throw new InvalidOperationException("Equipment & Quick Slots' hotkey settings moved.");
                }
            }
            // a binding loaded or reset later gets settled again
            foreach (string method in new[] { "Load", "Reset", "ResetToDefault", "OnRebindComplete" })
            {
                MethodInfo original = AccessTools.Method(typeof(ZInput), method);
                if (original == null)
                {
                    throw new MissingMethodException(typeof(ZInput).FullName, method);
                }
                Plugin.HarmonyInstance.Patch(original, postfix: new HarmonyMethod(typeof(AutoPickupKey), nameof(SeparateFromQuickSlot)));
            }
            // Settles an already created ZInput now instead of waiting for one of the patched
            // calls.
            if (ZInput.instance != null)
            {
                SeparateFromQuickSlot(ZInput.instance);
            }
        }

        static void SeparateFromQuickSlot(ZInput __instance)
        {
            // Only MainKey is compared, so a V with modifiers also counts, and unread null entries
            // are passed over.
            if (__instance == null || !quickSlotKeys.Any(key => key != null && key.Value.MainKey == KeyCode.V))
            {
                return;
            }
            ZInput.ButtonDef autoPickup = __instance.GetButtonDef("AutoPickup");
            // Only a binding that is still V, in any letter case, is moved, so a key the player
            // chose themselves is kept.
            if (autoPickup != null && autoPickup.GetActionPath(true).Equals("<Keyboard>/v", StringComparison.OrdinalIgnoreCase))
            {
                autoPickup.Rebind("<Keyboard>/rightBracket");
            }
        }

        static readonly ConfigEntry<KeyboardShortcut>[] quickSlotKeys = new ConfigEntry<KeyboardShortcut>[6];
    }
}
