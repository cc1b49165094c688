namespace EvleNo;

using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

// A bounty creature whose path failed because the NavMesh under it or under
// its target was not built yet keeps its destination and plans again sooner.
[HarmonyPatch]
internal static class BountyRouteRetry
{
    private static readonly FieldInfo Tiles =
        AccessTools.Field(typeof(Pathfinding), "m_tiles");

    private static readonly FieldInfo TileMesh =
        AccessTools.Field(AccessTools.Inner(typeof(Pathfinding), "NavMeshTile"), "m_instance");

    private static readonly MethodInfo TileId = AccessTools.Method(
        typeof(Pathfinding), "GetTile", new[] { typeof(Vector3), typeof(Pathfinding.AgentType) });

    private static readonly ConditionalWeakTable<BaseAI, object> Waiting = new ConditionalWeakTable<BaseAI, object>();
    private static readonly object Marker = new object();

    // Set from a finished FindPath for the MoveTo that follows it on the same
    // BaseAI instance.
    private static bool keepDestination;

    // True while no NavMesh tile covers a point, or covers it with nothing.
    private static bool Unbuilt(Vector3 point, Pathfinding.AgentType agent)
    {
        // Tiles are keyed by the id GetTile returns for the point and the agent type.
        object tile = ((System.Collections.IDictionary)Tiles.GetValue(Pathfinding.instance))[
            TileId.Invoke(Pathfinding.instance, new object[] { point, agent })];
        // A tile whose NavMesh instance is not valid counts as unbuilt, the same as a missing
        // tile.
        return tile == null || !((NavMeshDataInstance)TileMesh.GetValue(tile)).valid;
    }

    // A waiting creature whose last plan failed at least a second ago gets its
    // cooldown pulled forward, so it plans again sooner.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BaseAI), "FindPath")]
    private static void AskAgain(BaseAI __instance, bool ___m_lastFindPathResult, ref float ___m_lastFindPathTime)
    {
        // Only a creature marked waiting whose last plan failed at least one second ago has its
        // cooldown shortened. Moving the last plan time back 5 s lets the next FindPath plan
        // sooner.
        if (!___m_lastFindPathResult && Time.time - ___m_lastFindPathTime >= 1f && Waiting.TryGetValue(__instance, out _))
        {
            ___m_lastFindPathTime -= 5f;
        }
    }

    // After a fresh plan: a bounty creature whose plan failed over an unbuilt
    // NavMesh at either end is marked as waiting; any other plan clears it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BaseAI), "FindPath")]
    private static void NoteResult(BaseAI __instance, Vector3 target, ZNetView ___m_nview,
        float ___m_lastFindPathTime, bool __result)
    {
        // The plan time equals the current frame's time only when FindPath actually planned just
        // now. Calls still in cooldown leave the waiting mark as it is.
        if (___m_lastFindPathTime == Time.time)
        {
            Waiting.Remove(__instance);
            if (!__result && ___m_nview != null)
            {
                ZDO zdo = ___m_nview.GetZDO();
                if (zdo != null && zdo.GetString(BountyCreature.IdKey, "").Length > 0)
                {
                    Vector3 from = __instance.transform.position;
                    if (Unbuilt(from, __instance.m_pathAgentType) || Unbuilt(target, __instance.m_pathAgentType))
                    {
                        Waiting.Add(__instance, Marker);
                    }
                }
            }
        }

        // Consumed by the MoveTo that follows on this instance.
        keepDestination = !__result && Waiting.TryGetValue(__instance, out _);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    private static void BeforeMove() => keepDestination = false;

    // While the creature waits for the mesh, the move reports that it has not
    // arrived, so the destination is kept and the cooldown above retries it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    private static void AfterMove(ref bool __result)
    {
        if (keepDestination)
        {
            // Reporting "not arrived" stops the caller from treating the move as finished and
            // dropping the destination.
            __result = false;
        }
        keepDestination = false;
    }
}
