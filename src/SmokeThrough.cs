using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Lets smoke and flames pass through the building pieces listed in the settings, and keeps those
/// pieces from counting as cover for fireplaces and smoke spawners.
/// </summary>
internal static class SmokeThrough
{
    internal const string OriginalModId = "smoke_collision";

    private static HashSet<string> ids = new();
    private static string? parsed;

    /// <summary>
    /// The listed piece names, parsed again whenever the setting changes.
    /// </summary>
    private static HashSet<string> Ids()
    {
        var value = Plugin.SmokeThroughPieces.Value ?? "";
        if (value != parsed)
        {
            parsed = value;
            // Names are trimmed and lowercased, and empty entries are dropped: " Wood_Wall , ,X"
            // gives {"wood_wall", "x"}.
            ids = new HashSet<string>(value.Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0));
        }

        return ids;
    }

    internal static bool Ignored(Collider collider)
    {
        // A null or destroyed collider is never ignored. The root object's prefab name is used so
        // that colliders on a piece's child objects match too.
        return collider && Ids().Count > 0 &&
               Ids().Contains(Utils.GetPrefabName(collider.transform.root.gameObject).ToLowerInvariant());
    }

    internal static readonly System.Type[] Patches = new[] { typeof(SmokeSpawned), typeof(FireCover), typeof(SpawnerCover) };

    /// <summary>
    /// Gives every smoke puff a component that stops it colliding with the listed pieces.
    /// </summary>
    [HarmonyPatch(typeof(Smoke), nameof(Smoke.Awake))]
    private static class SmokeSpawned
    {
        private static void Postfix(Smoke __instance)
        {
            __instance.gameObject.AddComponent<PassThrough>();
        }
    }

    private sealed class PassThrough : MonoBehaviour
    {
        private Collider own = null!;

        private void Awake()
        {
            // When own is null, this puff never ignores any collision.
            own = GetComponent<Collider>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (own && Ignored(collision.collider))
            {
                // Takes effect for this pair from then on. The contact that raised the event has
                // already happened.
                Physics.IgnoreCollision(own, collision.collider);
            }
        }
    }

    /// <summary>
    /// The fireplace looks for cover with a raycast; here the ray passes the listed pieces and stops
    /// at anything else.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckUnderTerrain))]
    private static class FireCover
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions,
                x => x.Calls(AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) })),
                AccessTools.Method(typeof(FireCover), nameof(Raycast)),
                1, "Valheim's fireplace cover check changed.");
        }

        private static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            // Returns true with the first hit in the array that is not a listed piece. When there
            // is none, hit stays default and the fireplace sees no cover.
            hit = default;
            foreach (var candidate in Physics.RaycastAll(origin, direction, distance, mask))
            {
                if (!Ignored(candidate.collider))
                {
                    hit = candidate;
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The smoke spawner's blocked check ignores the listed pieces and counts every other collider.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.TestBlocked))]
    private static class SpawnerCover
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions,
                x => x.Calls(AccessTools.Method(typeof(Physics), nameof(Physics.CheckSphere),
                    new[] { typeof(Vector3), typeof(float), typeof(int) })),
                AccessTools.Method(typeof(SpawnerCover), nameof(CheckSphere)),
                1, "Valheim's smoke spawner check changed.");
        }

        private static bool CheckSphere(Vector3 position, float radius, int mask)
        {
            foreach (var candidate in Physics.OverlapSphere(position, radius, mask))
            {
                // Any collider other than a listed piece counts as blocking. With only listed
                // pieces or no colliders, the spawner is not blocked.
                if (!Ignored(candidate))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
