/*
 * Replaces the camera's maximum zoom distance on land and on boats with configured values when the
 * camera setting is on. The transpiler swaps the single read of each limit field in UpdateCamera
 * for a call with the same stack effect. It also inserts a clamp of m_distance ahead of the player
 * death check. Every path goes through MaximumDistance, which uses the ship distance while sailing
 * and otherwise scales the land limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class CameraZoom
{
    private static readonly AccessTools.FieldRef<GameCamera, float> Distance =
        AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var landLimit = AccessTools.Field(typeof(GameCamera), "m_maxDistance");
        var boatLimit = AccessTools.Field(typeof(GameCamera), "m_maxDistanceBoat");

        var code = instructions.ToList();
        var landReads = code.Where(x => x.LoadsField(landLimit)).ToList();
        var boatReads = code.Where(x => x.LoadsField(boatLimit)).ToList();
        // Exactly one read of each field is required; any other count means the method changed
        // shape, and patching stops.
        if (landReads.Count != 1 || boatReads.Count != 1)
            throw new InvalidOperationException("Valheim's camera zoom limits changed.");

        // ldfld pops the camera reference and pushes a float, so a static call taking a GameCamera
        // and returning a float fits in its place.
        landReads[0].opcode = OpCodes.Call;
        landReads[0].operand = AccessTools.Method(typeof(CameraZoom), nameof(LandLimit));
        boatReads[0].opcode = OpCodes.Call;
        boatReads[0].operand = AccessTools.Method(typeof(CameraZoom), nameof(BoatLimit));

        var killCheck = code.FindIndex(x =>
            x.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsDead))));
        // Insertion goes before the instruction just ahead of IsDead; a missing call gives -2 and
        // a call at the first instruction gives -1, and both are rejected.
        var insertAt = killCheck - 1;
        if (insertAt < 0)
            throw new InvalidOperationException("Valheim's camera update after zoom input changed.");

        // Labels move onto the new first instruction so branches aimed at this spot now run the
        // clamp too.
        var camera = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[insertAt]);
        code.InsertRange(insertAt, new[]
        {
            camera,
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(CameraZoom), nameof(ClampMaximumDistance))),
        });
        return code;
    }

    private static float LandLimit(GameCamera camera) => Plugin.CameraEnabled.Value
        ? MaximumDistance(camera)
        : camera.m_maxDistance;

    private static float BoatLimit(GameCamera camera) => Plugin.CameraEnabled.Value
        ? MaximumDistance(camera)
        : camera.m_maxDistanceBoat;

    private static void ClampMaximumDistance(GameCamera camera)
    {
        if (!Plugin.CameraEnabled.Value) return;

        var limit = MaximumDistance(camera);
        // Only shrinks a distance left beyond the limit, such as after leaving a ship; it never
        // raises it.
        Distance(camera) = Mathf.Min(Distance(camera), limit);
    }

    private static float MaximumDistance(GameCamera camera)
    {
        var player = Player.m_localPlayer;
        var sailing = Ship.GetLocalShip() ||
                      player != null && player.GetControlledShip() != null;
        // Example: a land limit of 6 with multiplier 1.5 gives 9.
        return sailing
            ? Plugin.ShipZoomDistance.Value
            : camera.m_maxDistance * Plugin.LandZoomMultiplier.Value;
    }
}
