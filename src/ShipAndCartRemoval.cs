/*
 * Lets ships and carts with a container be removed while Ctrl is held, by turning the read of
 * Piece.m_canBeRemoved in Player.RemovePiece into a call to CanBeRemoved.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    static class ShipAndCartRemoval
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                x => x.LoadsField(AccessTools.Field(typeof(Piece), nameof(Piece.m_canBeRemoved))),
                AccessTools.Method(typeof(ShipAndCartRemoval), nameof(CanBeRemoved)),
                1, "The game's piece removal check changed.");

        /// <summary>
        /// Takes the Piece the field read would have popped and returns a bool in its place;
        /// removable pieces pass, otherwise a ship or cart with a container needs the option on and
        /// either Control key held.
        /// </summary>
        private static bool CanBeRemoved(Piece piece)
        {
            if (piece.m_canBeRemoved)
            {
                return true;
            }
            if (!Plugin.ShipRemovalEnabled.Value)
            {
                return false;
            }
            Vagon cart = piece.GetComponent<Vagon>();
            bool shipOrCart = piece.GetComponent<Ship>() != null || cart != null && cart.m_container != null;
            return shipOrCart && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl));
        }
    }
}
