/*
 * Checks that the game's Bed methods still have the expected shape and, through the nested patch
 * classes, redirects parts of them into BedSides. GameMatches counts, in each targeted method's
 * original IL, the instructions SiteOf assigns to each site and compares those counts with the
 * Expected table. The transpiler then uses the same SiteOf to swap each site for a BedSides call,
 * so the instructions counted are the ones replaced. The other nested classes add prefixes and
 * postfixes for Awake, WearNTear.Destroy, Interact, GetSpawnPoint and GetHoverText.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EvleNo.DoubleBed {
    /// <summary>
    /// The Harmony patches of the double dragon bed, applied only through
    /// DoubleDragonBed.Enable once the game's bed code has been checked.
    /// </summary>
    internal static class Patches {

        // How many times each site is expected in each patched Bed method.
        private static readonly (string, Site, int)[] Expected = {
            ("Awake",          Site.NetView,      1),
            ("Awake",          Site.RpcName,      1),
            ("SetOwner",       Site.RpcName,      1),
            ("RPC_SetOwner",   Site.OwnerKey,     1),
            ("RPC_SetOwner",   Site.OwnerNameKey, 1),
            ("GetOwner",       Site.OwnerKey,     1),
            ("GetOwnerName",   Site.OwnerNameKey, 2),
            ("Interact",       Site.ColliderRoot, 1),
            ("Interact",       Site.AttachPoint,  1)
        };

        private static readonly Site[] Sites = {
            Site.OwnerKey, Site.OwnerNameKey, Site.RpcName,
            Site.NetView, Site.ColliderRoot, Site.AttachPoint
        };

        /// <summary>
        /// Six distinct method names; both the preflight and TargetMethods iterate this, so they
        /// inspect and patch the same set.
        /// </summary>
        private static IEnumerable<string> Methods {
            get { return Expected.Select(e => e.Item1).Distinct(); }
        }

        /// <summary>
        /// Only methods declared on Bed itself are found; an inherited or missing one yields null,
        /// which GameMatches reports.
        /// </summary>
        private static MethodInfo BedMethod(string name) {
            return AccessTools.DeclaredMethod(typeof(Bed), name);
        }

        /// <summary>
        /// The transpiler locates what it is about to patch by what that code does,
        /// never by instruction offset. A counted preflight runs before anything is
        /// applied; on any difference the mod refuses to enable rather than patching
        /// an unrecognised shape.
        /// </summary>
        public static bool GameMatches(out string why) {
            foreach (string name in Methods) {
                var original = BedMethod(name);
                // A missing method stops the check before any method has been patched.
                if (original == null) { why = "no Bed." + name; return false; }

                // Counting works on the unpatched IL, so transpilers already applied to the method
                // do not change the result.
                var originals = PatchProcessor.GetOriginalInstructions(original);

                foreach (var site in Sites) {
                    int found = originals.Count(ins => SiteOf(ins, name) == site);
                    // A site with no table entry for this method sums to zero.
                    int expected = Expected.Where(e => e.Item1 == name && e.Item2 == site).Sum(e => e.Item3);
                    if (found != expected) {
                        why = $"Bed.{name}: {site} found {found} times, {expected} expected";
                        return false;
                    }
                }
            }
            why = null;
            return true;
        }

        /// <summary>
        /// The one predicate both the gate count above and the transpiler below consult.
        /// </summary>
        private static Site SiteOf(CodeInstruction ins, string method) {
            // Only the s_owner and s_ownerName key loads from ZDOVars are recognised, in any
            // method; other ZDOVars fields fall through.
            if (ins.opcode == OpCodes.Ldsfld && ins.operand is FieldInfo f && f.DeclaringType == typeof(ZDOVars)) {
                if (f.Name == nameof(ZDOVars.s_owner)) { return Site.OwnerKey; }
                if (f.Name == nameof(ZDOVars.s_ownerName)) { return Site.OwnerNameKey; }
            }

            // Any ldstr of this exact text counts, so the literal may appear only where Expected
            // allows it.
            if (ins.opcode == OpCodes.Ldstr && (string)ins.operand == "SetOwner") { return Site.RpcName; }

            // The m_spawnPoint field read counts only inside Interact; reads in other methods stay
            // untouched.
            if (method == nameof(Bed.Interact) && ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo f2 &&
                    f2.DeclaringType == typeof(Bed) && f2.Name == nameof(Bed.m_spawnPoint)) {
                return Site.AttachPoint;
            }

            if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) {
                if (ins.operand is MethodInfo m && m.DeclaringType == typeof(Component)) {
                    // Only calls declared on Component match, with GetComponent<ZNetView> limited
                    // to Awake and the gameObject getter limited to Interact.
                    if (method == "Awake" && m.Name == "GetComponent" && m.IsGenericMethod
                            && m.GetGenericArguments()[0] == typeof(ZNetView)) { return Site.NetView; }

                    if (method == nameof(Bed.Interact) && m.Name == "get_gameObject") { return Site.ColliderRoot; }
                }
            }

            return Site.None;
        }

        private enum Site { None, OwnerKey, OwnerNameKey, RpcName, NetView, ColliderRoot, AttachPoint }

        /// <summary>
        /// The attribute names no target; TargetMethods supplies the Bed methods from Methods.
        /// </summary>
        [HarmonyPatch]
        internal static class Bed_PerSide {
            private static IEnumerable<MethodBase> TargetMethods() {
                foreach (string name in Methods) { yield return BedMethod(name); }
            }

            /// <summary>
            /// Each matched instruction is dropped; a key or name load, which takes nothing from
            /// the stack, becomes ldarg.0 plus a BedSides call on the bed, while a call or field
            /// read becomes one BedSides call in the same place, receiving whatever the original
            /// would have taken from the stack.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
                foreach (var ins in instructions) {
                    switch (SiteOf(ins, original.Name)) {
                        case Site.OwnerKey: {
                            // A field read becomes BedSides.OwnerKey(this).
                            yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0));
                            yield return Call(nameof(BedSides.OwnerKey)); break;
                        }
                        case Site.OwnerNameKey: {
                            yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0));
                            yield return Call(nameof(BedSides.OwnerNameKey)); break;
                        }
                        case Site.RpcName: {
                            yield return Moved(ins, new CodeInstruction(OpCodes.Ldarg_0));
                            yield return Call(nameof(BedSides.RpcName)); break;
                        }
                        case Site.NetView: {
                            yield return Moved(ins, Call(nameof(BedSides.NetViewOf))); break;
                        }
                        case Site.ColliderRoot: {
                            yield return Moved(ins, Call(nameof(BedSides.ColliderRoot))); break;
                        }
                        case Site.AttachPoint: {
                            yield return Moved(ins, Call(nameof(BedSides.AttachPoint))); break;
                        }
                        default: {
                            yield return ins; break;
                        }
                    }
                }
            }

            private static CodeInstruction Call(string name) {
                return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BedSides), name));
            }

            /// <summary>
            /// Carries the swallowed site's labels and exception blocks on the
            /// replacement's first instruction.
            /// </summary>
            private static CodeInstruction Moved(CodeInstruction from, CodeInstruction to) {
                // Branches that jumped to the dropped instruction now land on its replacement.
                to.labels.AddRange(from.labels);
                to.blocks.AddRange(from.blocks);
                return to;
            }
        }

        [HarmonyPatch(typeof(Bed), "Awake")]
        internal static class Bed_Awake {
            private static void Postfix(Bed __instance) {
                BedSides.Wake(__instance);
                Blankets.Wake(__instance);
            }
        }

        // When a double bed is destroyed, the spawn point of its second side is
        // removed as well.
        [HarmonyPatch(typeof(WearNTear), "Destroy", typeof(HitData), typeof(bool))]
        internal static class WearNTear_Destroy {
            /// <summary>
            /// Runs before destruction, so the second side can still be looked up; nothing happens
            /// when there is none, when the net view is missing or not owned here, or outside a
            /// game.
            /// </summary>
            private static void Prefix(WearNTear __instance) {
                var secondary = BedSides.SecondSide(__instance.gameObject);
                if (secondary != null && Access.WearView(__instance) != null &&
                        Access.WearView(__instance).IsOwner() && Game.instance != null) {
                    Game.instance.RemoveCustomSpawnPoint(secondary.GetSpawnPoint());
                }
            }
        }

        // Alt-use on one's own side of a dragon bed unclaims that side.
        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        internal static class Bed_Interact {
            private static bool Prefix(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result) {
                // Returning true lets the original Interact run for a plain use, a held repeat, or
                // a bed that is not one of the caller's own dragon sides.
                if (!alt || repeat || !BedSides.IsMyDragonSide(__instance)) { return true; }

                // Both flags are read before SetOwner below clears this side's owner.
                bool current = __instance.IsCurrent();
                var other = BedSides.OtherSide(__instance);
                bool both = current && BedSides.BothMine(__instance);

                Access.SetOwner(__instance, 0L, "");

                // If this side was the spawn and the other side is also the player's, the spawn
                // moves there; if only this side was current, the custom spawn is removed.
                if (both && Game.instance != null) {
                    Game.instance.GetPlayerProfile().SetCustomSpawnPoint(other.m_spawnPoint.position);
                }
                else if (current && Game.instance != null) {
                    Game.instance.RemoveCustomSpawnPoint(Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
                }

                human.Message(MessageHud.MessageType.Center, BedSides.UnclaimedText);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.GetSpawnPoint))]
        internal static class Bed_GetSpawnPoint {
            private static void Postfix(Bed __instance, ref Vector3 __result) {
                __result = BedSides.SpawnPoint(__instance, __result);
            }
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
        internal static class Bed_GetHoverText {
            private static void Postfix(Bed __instance, ref string __result) {
                if (BedSides.IsMyDragonSide(__instance)) {
                    // The key hint depends on whether non-classic input with an active gamepad is
                    // in use.
                    string alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
                    __result += Localization.instance.Localize("\n[<color=yellow><b>" + alt + "</b></color>] ") + BedSides.UnclaimText;
                }
            }
        }
    }
}
