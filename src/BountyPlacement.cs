/*
 * Replaces Epic Loot's bounty acceptance, when the spread-out setting is on, with a coroutine that
 * places each new bounty away from spots already in use. Initialize binds Epic Loot's private
 * biome index and placement methods by reflection and installs two Harmony patches, so it must run
 * before a bounty is accepted. Place gathers open spots through CollectSpots, and Pick then walks
 * the index cells of the bounty's biome inside its radius band. A client gets the world's spots
 * from the server by a request and reply, matched by a request id. If Pick finds nothing, Epic
 * Loot's own search places the bounty; in both cases the result is then saved and spawned.
 */
namespace EvleNo;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

// Where a new bounty may be placed: clear of every spot still open, its own
// when it is the server or the server's when it is a client.
internal static class BountyPlacement
{
    // How long a client waits for the server's list, and for Epic Loot's index.
    private const float ReplySeconds = 10f;
    private const float IndexSeconds = 30f;
    /// <summary>
    /// Candidate checks allowed between yields; one counter spans both passes in Pick.
    /// </summary>
    private const int ChecksPerFrame = 64;

    // Cells measured per frame before yielding.
    private const int CellsPerFrame = 512;

    /// <summary>
    /// The request carries only an int id; the reply echoes that id with a package of points.
    /// </summary>
    private const string RequestRpc = "EvleNo_BountySpots";
    private const string ReplyRpc = "EvleNo_BountySpotsReply";

    /// <summary>
    /// Stable hashes compared with each ZDO's prefab in WorldSpots; a chest counts only when the
    /// string under the biome key is non-empty.
    /// </summary>
    private static readonly int SpawnerPrefab = "EL_SpawnController".GetStableHashCode();
    private static readonly int ChestPrefab = "loot_chest_stone".GetStableHashCode();
    private static readonly int ChestBiomeKey = "TreasureMapChest.Biome".GetStableHashCode();
    /// <summary>
    /// Gives access to ZDOMan's private map of every object it holds, which WorldSpots scans in
    /// full.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    /// <summary>
    /// Pre-incremented before use, so the first request gets id 1 and each later request a new id.
    /// </summary>
    private static int lastRequest;

    /// <summary>
    /// Client requests by id: a null value means still waiting, a list means the reply has arrived.
    /// </summary>
    private static readonly Dictionary<int, List<Vector2>> replies = new Dictionary<int, List<Vector2>>();

    // Prefab hashes of every creature, built once.
    private static HashSet<int> creatures;

    /// <summary>
    /// Minimum distance a cell must keep from every open spot to count as clear; read from the
    /// config on each use, so a change applies to the next placement.
    /// </summary>
    private static float Spacing => Plugin.BountySpacing.Value;

    // Private in Epic Loot; called through delegates with their exact signatures.
    private delegate void BandLookup(Heightmap.Biome biome, out float min, out float max);
    private delegate bool CandidateCheck(Heightmap.Biome biome, Vector2 candidate, float minRadius, float maxRadius,
        bool requireBand, bool requireZoneAgreement, ref int candidatesTried, out Vector3 point);

    /// <summary>
    /// Each delegate reads a reflected static member of the index on every call, so Pick always
    /// sees the current state and buckets.
    /// </summary>
    private static Action ensureBuilt;
    private static Func<object> indexState;
    private static Func<float> cellSize;

    // Fields of Epic Loot's private BiomeBucket class.
    private static Func<IDictionary> buckets;
    /// <summary>
    /// Parallel arrays: index i in all three gives one cell's radius and its X and Z coordinates.
    /// </summary>
    private static AccessTools.FieldRef<object, float[]> radii;
    private static AccessTools.FieldRef<object, float[]> eastings;
    private static AccessTools.FieldRef<object, float[]> northings;

    private static CandidateCheck check;
    private static BandLookup band;
    /// <summary>
    /// Epic Loot's own point search, used by Place only when Pick finds nothing.
    /// </summary>
    private static Func<Heightmap.Biome, AdventureSaveData, Action<bool, Vector3>, IEnumerator> epicLootSearch;
    /// <summary>
    /// Epic Loot's spawn step, called only after the save data has accepted the bounty.
    /// </summary>
    private static Action<BountyInfo, Vector3, Vector3> spawn;

    internal static void Initialize()
    {
        // Passing true makes a missing Epic Loot type throw here instead of returning null.
        Assembly loot = typeof(BountyInfo).Assembly;
        Type index = loot.GetType("EpicLoot.Adventure.WorldBiomeIndex", true);
        Type earlyCache = loot.GetType("EpicLoot.Adventure.Feature.BountyLocationEarlyCache", true);
        Type bucket = AccessTools.Inner(index, "BiomeBucket");

        MethodInfo state = AccessTools.PropertyGetter(index, "State");
        MethodInfo size = AccessTools.PropertyGetter(index, "CellSize");
        FieldInfo all = AccessTools.Field(index, "Buckets");

        // The index members are tested together, so a changed index stops loading with one clear
        // error before any delegate is built.
        if (state == null || size == null || all == null || bucket == null)
        {
            throw new InvalidOperationException("Epic Loot's world biome index changed.");
        }

        // State and buckets are read on every call rather than cached, because Pick polls the
        // state while the index builds.
        indexState = () => state.Invoke(null, null);
        cellSize = () => (float)size.Invoke(null, null);
        buckets = () => (IDictionary)all.GetValue(null);
        radii = AccessTools.FieldRefAccess<float[]>(bucket, "Radius");
        eastings = AccessTools.FieldRefAccess<float[]>(bucket, "X");
        northings = AccessTools.FieldRefAccess<float[]>(bucket, "Z");

        ensureBuilt = AccessTools.MethodDelegate<Action>(AccessTools.Method(index, "EnsureBuilt"));
        check = AccessTools.MethodDelegate<CandidateCheck>(AccessTools.Method(index, "TryCandidate"));
        band = AccessTools.MethodDelegate<BandLookup>(AccessTools.Method(earlyCache, "GetRadiusBand"));

        epicLootSearch = AccessTools.MethodDelegate<Func<Heightmap.Biome, AdventureSaveData, Action<bool, Vector3>, IEnumerator>>(
            AccessTools.Method(earlyCache, "TryGetBiomePoint"));
        spawn = AccessTools.MethodDelegate<Action<BountyInfo, Vector3, Vector3>>(
            AccessTools.Method(typeof(BountiesAdventureFeature), "SpawnBountyInitilizer"));

        Harmony harmony = Plugin.HarmonyInstance;
        // Accept decides on each call whether Epic Loot's own coroutine runs.
        harmony.Patch(AccessTools.Method(typeof(BountiesAdventureFeature), "AcceptBounty"),
            prefix: new HarmonyMethod(typeof(BountyPlacement), nameof(Accept)));

        // Every new connection registers the spot request or its reply.
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(BountyPlacement), nameof(Register)));
    }

    /// <summary>
    /// Harmony prefix: returning true lets Epic Loot's AcceptBounty run unchanged; returning false
    /// skips it and hands the caller Place's coroutine through __result.
    /// </summary>
    private static bool Accept(Player player, BountyInfo bounty, Action<bool, Vector3> callback,
        ref IEnumerator __result)
    {
        if (!Plugin.BountySpreadOut.Value)
        {
            return true;
        }

        __result = Place(player, bounty, callback);
        return false;
    }

    /// <summary>
    /// Spots are collected first because Pick measures every cell against them; both searches
    /// report through lambdas that set found and point, which are read only after each yield.
    /// </summary>
    private static IEnumerator Place(Player player, BountyInfo bounty, Action<bool, Vector3> callback)
    {
        player.Message(MessageHud.MessageType.Center, "$mod_epicloot_bounties_locatingmsg");

        AdventureSaveData saveData = player.GetAdventureSaveData();
        List<Vector2> spots = new List<Vector2>();
        yield return CollectSpots(saveData, spots);

        bool found = false;
        Vector3 point = Vector3.zero;
        yield return Pick(bounty.Biome, spots, (success, chosen) => { found = success; point = chosen; });

        if (!found)
        {
            EpicLootFeatures.Log.LogWarning($"No suitable {bounty.Biome} spot in its band; Epic Loot places this bounty without keeping it clear of others.");
            yield return epicLootSearch(bounty.Biome, saveData, (success, chosen) => { found = success; point = chosen; });
        }

        if (found)
        {
            // A refused bounty stops here with a false callback, and nothing is counted, saved or
            // spawned.
            if (!saveData.AcceptedBounty(bounty, point, Vector3.zero))
            {
                EpicLootFeatures.Log.LogWarning($"Save data refused bounty {bounty.ID} ({bounty.Biome}, state={bounty.State}); nothing was spawned.");
                callback?.Invoke(false, point);
                yield break;
            }

            // Counting, saving and spawning happen only after the save data has accepted the
            // bounty.
            saveData.NumberOfTreasureMapsOrBountiesStarted++;
            player.SaveAdventureSaveData();

            spawn(bounty, point, Vector3.zero);
        }

        // When both searches fail, the callback gets false with whatever point the last search
        // reported.
        callback?.Invoke(found, point);
    }

    // Every spot still open: this player's bounties in progress and pending
    // maps, then the world's, asked of the server when this is a client.
    private static IEnumerator CollectSpots(AdventureSaveData saveData, List<Vector2> spots)
    {
        // Each of the player's own spots is the centre of its map circle: position plus circle
        // offset, reduced to X and Z.
        foreach (BountyInfo item in saveData.Bounties)
        {
            if (item.State == BountyState.InProgress)
            {
                spots.Add(Flat(item.Position + item.MinimapCircleOffset));
            }
        }

        foreach (TreasureMapChestInfo item in saveData.TreasureMaps)
        {
            if (item.State == TreasureMapState.Pending)
            {
                spots.Add(Flat(item.Position + item.MinimapCircleOffset));
            }
        }

        // The server reads the world directly and needs no round trip.
        if (ZNet.instance.IsServer())
        {
            spots.AddRange(WorldSpots());
            yield break;
        }

        ZNetPeer host = ZNet.instance.GetServerPeer();
        // With no server peer the bounty keeps clear of the player's own spots only, and no
        // warning is logged.
        if (host == null)
        {
            yield break;
        }

        // Storing null before sending marks the request as pending; Receive fills only such
        // entries.
        int id = ++lastRequest;
        replies[id] = null;
        host.m_rpc.Invoke(RequestRpc, id);

        // Polls once per frame on real time, so the wait keeps its length even when game time is
        // scaled.
        float deadline = Time.realtimeSinceStartup + ReplySeconds;
        while (replies[id] == null && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        // The entry is removed in both outcomes, so a reply that arrives after the deadline finds
        // no entry and is ignored.
        List<Vector2> found = replies[id];
        replies.Remove(id);

        if (found == null)
        {
            EpicLootFeatures.Log.LogWarning($"The server did not report open bounties within {ReplySeconds:0} seconds; this bounty keeps clear of the player's own only.");
        }
        else
        {
            spots.AddRange(found);
        }
    }

    private static IEnumerator Pick(Heightmap.Biome biome, List<Vector2> spots, Action<bool, Vector3> onComplete)
    {
        // The index may still be building after this call; the loop below waits up to IndexSeconds
        // for it.
        ensureBuilt();

        // Wait for Epic Loot's biome index to finish building.
        float deadline = Time.unscaledTime + IndexSeconds;
        while (indexState().ToString() == "Building" && Time.unscaledTime < deadline)
        {
            yield return null;
        }

        // State is compared by name: any state other than Ready after the wait, or a biome with no
        // bucket, fails, and Place then falls back to Epic Loot's search.
        IDictionary all = indexState().ToString() == "Ready" ? buckets() : null;
        object bucket = all != null && all.Contains(biome) ? all[biome] : null;

        if (bucket == null)
        {
            onComplete(false, Vector3.zero);
            yield break;
        }

        band(biome, out float min, out float max);
        float[] radius = radii(bucket);
        float[] x = eastings(bucket);
        float[] z = northings(bucket);

        // Sorted by radius: the band is one contiguous run of this slice.
        int first = LowerBound(radius, min);
        // LowerBound finds the first radius at or above min and UpperBound the first above max, so
        // both ends are inclusive; with radii 100, 200, 300, 400 and a band of 150 to 300, first
        // is 1 and count is 2, covering 200 and 300.
        int count = UpperBound(radius, max) - first;

        // If max is below min the count is negative; Math.Max keeps the array empty, and the loop
        // below does not run.
        float[] clearance = new float[Math.Max(count, 0)];
        List<int> clear = new List<int>();

        for (int i = 0; i < count; ++i)
        {
            if (i > 0 && i % CellsPerFrame == 0)
            {
                yield return null;
            }

            // Every band cell's clearance is kept for the third pass; with no open spots every
            // cell has infinite clearance and counts as clear.
            clearance[i] = Clearance(new Vector2(x[first + i], z[first + i]), spots);
            if (clearance[i] >= Spacing)
            {
                clear.Add(i);
            }
        }

        // Shuffle the clear cells so the choice is not always the same.
        for (int i = clear.Count - 1; i > 0; --i)
        {
            // Integer Random.Range excludes its upper bound, hence i + 1, which lets element i
            // stay where it is.
            int other = UnityEngine.Random.Range(0, i + 1);
            (clear[i], clear[other]) = (clear[other], clear[i]);
        }

        // One counter for both passes keeps the yields at one per ChecksPerFrame checks across
        // them.
        int checks = 0;
        // Index of the first clear cell that passed without zone agreement, or -1 while there is
        // none.
        int mixed = -1;

        foreach (int i in clear)
        {
            if (++checks % ChecksPerFrame == 0)
            {
                yield return null;
            }

            Vector2 cell = new Vector2(x[first + i], z[first + i]);
            // First choice: a clear cell that passes with zone agreement, then moved about by
            // Refine.
            if (Suitable(biome, cell, min, max, true, out Vector3 center))
            {
                Vector3 best = Refine(biome, cell, center, min, max, true, spots);
                EpicLootFeatures.Log.LogInfo($"Placed a {biome} bounty at ({best.x:0}, {best.z:0}), {Describe(Clearance(Flat(best), spots))} from the nearest of {spots.Count} open spots.");
                onComplete(true, best);
                yield break;
            }

            // Tested only on cells that failed the strict check, and only until one is found.
            if (mixed < 0 && Suitable(biome, cell, min, max, false, out _))
            {
                mixed = i;
            }
        }

        // Second choice: a clear cell that passes without zone agreement.
        if (mixed >= 0)
        {
            Vector2 cell = new Vector2(x[first + mixed], z[first + mixed]);
            // The check is repeated only to get the cell's point, which Refine returns if none of
            // its tries passes.
            Suitable(biome, cell, min, max, false, out Vector3 center);
            onComplete(true, Refine(biome, cell, center, min, max, false, spots));
            yield break;
        }

        // Third: the cell farthest from every open spot that passes at all.
        int[] order = Enumerable.Range(0, clearance.Length).ToArray();
        // Sorting the negated clearances with the index array as items orders cells from farthest
        // to nearest, and infinite clearance comes first; this pass covers every band cell, clear
        // or not.
        Array.Sort(clearance.Select(value => -value).ToArray(), order);

        foreach (int i in order)
        {
            if (++checks % ChecksPerFrame == 0)
            {
                yield return null;
            }

            if (Suitable(biome, new Vector2(x[first + i], z[first + i]), min, max, false, out Vector3 center))
            {
                EpicLootFeatures.Log.LogWarning($"No {biome} spot is {Spacing:0} m from all {spots.Count} open bounty and treasure spots; used the farthest, {clearance[i]:0} m away.");
                onComplete(true, center);
                yield break;
            }
        }

        // Reached when no band cell passes even the relaxed check.
        onComplete(false, Vector3.zero);
    }

    /// <summary>
    /// Tries up to six random points within half a cell size of the cell's stored point and returns
    /// the first that is both clear and suitable; otherwise it returns center, the point the cell
    /// itself gave.
    /// </summary>
    private static Vector3 Refine(Heightmap.Biome biome, Vector2 cell, Vector3 center, float min, float max, bool ownZone, List<Vector2> spots)
    {
        float half = cellSize() * 0.5f;

        for (int tries = 0; tries < 6; ++tries)
        {
            Vector2 candidate = cell + UnityEngine.Random.insideUnitCircle * half;

            if (Clearance(candidate, spots) >= Spacing && Suitable(biome, candidate, min, max, ownZone, out Vector3 point))
            {
                return point;
            }
        }

        return center;
    }

    /// <summary>
    /// Always asks for the band to be checked, while ownZone decides whether zone agreement is
    /// required; Epic Loot's tried counter is thrown away.
    /// </summary>
    private static bool Suitable(Heightmap.Biome biome, Vector2 candidate, float min, float max, bool ownZone, out Vector3 point)
    {
        int ignored = 0;
        return check(biome, candidate, min, max, true, ownZone, ref ignored, out point);
    }

    /// <summary>
    /// Compares squared distances and takes one square root at the end; for spots (0,0) and (30,40)
    /// and point (60,80) the distances are 100 and 50, so the clearance is 50. An empty list gives
    /// positive infinity.
    /// </summary>
    private static float Clearance(Vector2 point, List<Vector2> spots)
    {
        float best = float.PositiveInfinity;

        foreach (Vector2 spot in spots)
        {
            best = Math.Min(best, (spot - point).sqrMagnitude);
        }

        return Mathf.Sqrt(best);
    }

    /// <summary>
    /// Infinite clearance, which comes from an empty spot list, is shown as "any distance".
    /// </summary>
    private static string Describe(float clearance) =>
        float.IsPositiveInfinity(clearance) ? "any distance" : $"{clearance:0} m";

    private static Vector2 Flat(Vector3 position) => new Vector2(position.x, position.z);

    /// <summary>
    /// Returns the first index whose value is not below value, or the array length if there is
    /// none; the array must be sorted ascending.
    /// </summary>
    private static int LowerBound(float[] sorted, float value)
    {
        int low = 0;
        int high = sorted.Length;

        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (sorted[mid] < value)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Returns the first index whose value is greater than value, or the array length if there is
    /// none.
    /// </summary>
    private static int UpperBound(float[] sorted, float value)
    {
        int low = 0;
        int high = sorted.Length;

        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (sorted[mid] <= value)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Harmony postfix on each new connection: the server registers the request handler, which
    /// answers with a fresh world scan and echoes the id; a client registers only the reply
    /// handler.
    /// </summary>
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
        {
            peer.m_rpc.Register<int>(RequestRpc, (rpc, id) => rpc.Invoke(ReplyRpc, id, Pack(WorldSpots())));
            return;
        }

        peer.m_rpc.Register<int, ZPackage>(ReplyRpc, Receive);
    }

    /// <summary>
    /// Reads the count and then that many pairs in the order Pack wrote them; arguments are
    /// evaluated left to right, so the first float read is X.
    /// </summary>
    private static void Receive(ZRpc rpc, int id, ZPackage package)
    {
        // Ids that are unknown, already answered or dropped after the timeout are ignored.
        if (!replies.TryGetValue(id, out List<Vector2> pending) || pending != null)
        {
            return;
        }

        int count = package.ReadInt();
        List<Vector2> spots = new List<Vector2>(count);
        for (int i = 0; i < count; ++i)
        {
            spots.Add(new Vector2(package.ReadSingle(), package.ReadSingle()));
        }

        replies[id] = spots;
    }

    // Every spawner, treasure chest and bounty creature in the world, with
    // each bounty's map circle once.
    private static List<Vector2> WorldSpots()
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Built on the first scan and then kept: every prefab with a Character component counts as
        // a creature.
        creatures ??= new HashSet<int>(ZNetScene.instance.m_prefabs
            .Where(prefab => prefab.GetComponent<Character>())
            .Select(prefab => prefab.name.GetStableHashCode()));

        List<Vector2> result = new List<Vector2>();
        HashSet<string> counted = new HashSet<string>();

        foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
        {
            int prefab = zdo.GetPrefab();
            if (prefab == SpawnerPrefab || (prefab == ChestPrefab && zdo.GetString(ChestBiomeKey, "").Length > 0))
            {
                result.Add(Flat(zdo.GetPosition()));
            }
            else if (creatures.Contains(prefab))
            {
                // Creatures that carry no bounty id are not counted.
                string bounty = zdo.GetString(BountyCreature.IdKey, "");
                if (bounty.Length == 0)
                {
                    continue;
                }

                result.Add(Flat(zdo.GetPosition()));
                // counted.Add runs first, so each bounty id tries to read its info at most once,
                // even when TryRead fails; every creature of that bounty still adds its own
                // position.
                if (counted.Add(bounty) && BountyCreature.TryRead(zdo, out BountyInfo info))
                {
                    result.Add(Flat(info.Position + info.MinimapCircleOffset));
                }
            }
        }
        EpicLootFeatures.Log.LogInfo($"Reported {result.Count} open bounty and treasure spots in {stopwatch.ElapsedMilliseconds} ms.");

        return result;
    }

    /// <summary>
    /// Writes the count, then X and Y for each point; Receive must read them back in the same
    /// order.
    /// </summary>
    private static ZPackage Pack(List<Vector2> spots)
    {
        ZPackage package = new ZPackage();
        package.Write(spots.Count);
        foreach (Vector2 spot in spots)
        {
            package.Write(spot.x);
            package.Write(spot.y);
        }

        return package;
    }
}
