/*
 * Replaces the game camera's land and boat zoom limits with configurable ones, and pulls the
 * stored zoom distance back under the active limit on each update. The transpiler rewrites
 * UpdateCamera so that both limit reads call LandLimit and BoatLimit. It also inserts a call to
 * ClampMaximumDistance just ahead of the character IsDead check. All three use MaximumDistance,
 * which gives the ship distance while the local player is on or steering a ship and otherwise
 * scales the land limit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    static class CameraZoom
    {
        /// <summary>
        /// Writable reference to the private m_distance field, the current zoom distance that the
        /// clamp lowers.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> Distance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo landLimit = AccessTools.Field(typeof(GameCamera), nameof(GameCamera.m_maxDistance));
            FieldInfo boatLimit = AccessTools.Field(typeof(GameCamera), nameof(GameCamera.m_maxDistanceBoat));
            var code = instructions.ToList();
            var landLoads = code.Where(x => x.LoadsField(landLimit)).ToList();
            var boatLoads = code.Where(x => x.LoadsField(boatLimit)).ToList();
            // Exactly one read of each limit is expected; any other count throws instead of
            // rewriting the wrong load.
            if (landLoads.Count != 1 || boatLoads.Count != 1)
            {
                throw new System.InvalidOperationException("Valheim's camera zoom limits changed.");
            }
            // ldfld pops the camera and pushes a float, and a static call that takes the camera
            // and returns a float uses the stack the same way, so only the opcode and operand
            // change.
            landLoads[0].opcode = OpCodes.Call;
            landLoads[0].operand = AccessTools.Method(typeof(CameraZoom), nameof(LandLimit));
            boatLoads[0].opcode = OpCodes.Call;
            boatLoads[0].operand = AccessTools.Method(typeof(CameraZoom), nameof(BoatLimit));

            int death = code.FindIndex(x => x.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsDead))));
            // -1 means no IsDead call was found, and 0 would leave no earlier instruction to
            // insert before.
            if (death < 1)
            {
                throw new System.InvalidOperationException("Valheim's camera update after zoom input changed.");
            }
            // Moving the labels onto the inserted ldarg.0 makes branches that targeted the
            // instruction before IsDead run the clamp first.
            CodeInstruction branch = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[death - 1]);
            code.InsertRange(death - 1, new[]
            {
                branch,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CameraZoom), nameof(ClampMaximumDistance)))
            });
            return code;
        }

        private static float LandLimit(GameCamera camera) =>
            Plugin.CameraEnabled.Value ? MaximumDistance(camera) : camera.m_maxDistance;

        private static float BoatLimit(GameCamera camera) =>
            Plugin.CameraEnabled.Value ? MaximumDistance(camera) : camera.m_maxDistanceBoat;

        // Only clamp while our option is active.
        private static void ClampMaximumDistance(GameCamera camera)
        {
            if (Plugin.CameraEnabled.Value)
            {
                // MaximumDistance can drop below the stored distance, for example after leaving a
                // ship: a land limit of 6 with multiplier 2 gives 12, so a distance of 15 becomes
                // 12.
                Distance(camera) = Mathf.Min(Distance(camera), MaximumDistance(camera));
            }
        }

        private static float MaximumDistance(GameCamera camera)
        {
            Player player = Player.m_localPlayer;
            bool onBoat = Ship.GetLocalShip() != null || player != null && player.GetControlledShip() != null;
            return onBoat
                ? Plugin.ShipZoomDistance.Value
                : camera.m_maxDistance * Plugin.LandZoomMultiplier.Value;
        }
    }
}
