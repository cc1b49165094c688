// Stand-in for the Epic Loot mod's adventures: bounties, treasure maps, the player's adventure save
// data and the world's biome index used to place bounties. The mod can't be had here. The index
// asks the loaded heightmaps which biome lies where; saved data is kept per player id in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot.Adventure
{
    /// <summary>
    /// Bounty acceptance runs as a coroutine that builds the biome index for the current world, or
    /// reuses it if already built. It walks the bounty biome's cells nearest the centre first,
    /// yielding every 64 cells, skips any cell an in-progress bounty already holds, and takes the
    /// first cell where both the point and its rounded zone centre read as that biome. The accepted
    /// bounty goes into the player's save data, which is cached per Player object and rebuilt from
    /// the base64 text kept under the player id, then written back there. Spawned creatures carry
    /// the serialized bounty on their ZDOs; the first serialized target is the main one and later
    /// ones are adds. Kills count adds down and mark the target slain, and once no add is left the
    /// bounty completes and its pin is removed.
    /// </summary>
    public enum BountyState { InProgress, Complete }

    public partial class BountyTargetInfo
    {
        public string MonsterID;
        // How many are still alive.
        public int Count = 1;
    }

    public partial class BountyInfo
    {
        public string ID;
        public long PlayerID;
        public BountyState State;
        public Heightmap.Biome Biome;
        public BountyTargetInfo Target = new BountyTargetInfo();
        public List<BountyTargetInfo> Adds = new List<BountyTargetInfo>();
        public Vector3 Position;
        public Vector3 MinimapCircleOffset;
        public bool Slain;

        public void ToPackage(ZPackage package)
        {
            package.Write(ID);
            package.Write(PlayerID);
            package.Write((int)State);
            package.Write((int)Biome);
            package.Write(Adds.Count + 1);
            foreach (var target in Adds.Prepend(Target))
            {
                package.Write(target.MonsterID);
                package.Write(target.Count);
            }
            package.Write(Position);
            package.Write(MinimapCircleOffset);
            package.Write(Slain);
        }

        public static BountyInfo FromPackage(ZPackage package)
        {
            var bounty = new BountyInfo { ID = package.ReadString(), PlayerID = package.ReadLong(), State = (BountyState)package.ReadInt(), Biome = (Heightmap.Biome)package.ReadInt() };
            var targets = package.ReadInt();
            for (var i = 0; i < targets; i++)
            {
                var target = new BountyTargetInfo { MonsterID = package.ReadString(), Count = package.ReadInt() };
                if (i == 0)
                    bounty.Target = target;
                else
                    bounty.Adds.Add(target);
            }
            bounty.Position = package.ReadVector3();
            bounty.MinimapCircleOffset = package.ReadVector3();
            bounty.Slain = package.ReadBool();
            return bounty;
        }
    }

    public enum TreasureMapState { Pending, Found }

    public partial class TreasureMapChestInfo
    {
        public TreasureMapState State;
        public Vector3 Position;
        public Vector3 MinimapCircleOffset;
    }

    public partial class AdventureSaveData
    {
        public List<BountyInfo> Bounties = new List<BountyInfo>();
        public List<TreasureMapChestInfo> TreasureMaps = new List<TreasureMapChestInfo>();
        public int NumberOfTreasureMapsOrBountiesStarted;

        // A bounty already taken is refused.
        public bool AcceptedBounty(BountyInfo bounty, Vector3 spawnPoint, Vector3 offset)
        {
            if (Bounties.Any(taken => taken.ID == bounty.ID))
                return false;
            bounty.State = BountyState.InProgress;
            bounty.Position = spawnPoint;
            bounty.MinimapCircleOffset = offset;
            Bounties.Add(bounty);
            return true;
        }

        internal void Write(ZPackage package)
        {
            package.Write(NumberOfTreasureMapsOrBountiesStarted);
            package.Write(Bounties.Count);
            foreach (var bounty in Bounties)
                bounty.ToPackage(package);
            package.Write(TreasureMaps.Count);
            foreach (var map in TreasureMaps)
            {
                package.Write((int)map.State);
                package.Write(map.Position);
                package.Write(map.MinimapCircleOffset);
            }
        }

        internal static AdventureSaveData Read(ZPackage package)
        {
            var data = new AdventureSaveData { NumberOfTreasureMapsOrBountiesStarted = package.ReadInt() };
            for (var count = package.ReadInt(); count > 0; count--)
                data.Bounties.Add(BountyInfo.FromPackage(package));
            for (var count = package.ReadInt(); count > 0; count--)
                data.TreasureMaps.Add(new TreasureMapChestInfo { State = (TreasureMapState)package.ReadInt(), Position = package.ReadVector3(), MinimapCircleOffset = package.ReadVector3() });
            return data;
        }
    }

    public static partial class PlayerExtensions_Adventure
    {
        private static readonly ConditionalWeakTable<Player, AdventureSaveData> Loaded = new ConditionalWeakTable<Player, AdventureSaveData>();
        // What each player saved, by player id.
        public static readonly Dictionary<long, string> Saved = new Dictionary<long, string>();

        public static AdventureSaveData GetAdventureSaveData(this Player player)
        {
            if (!Loaded.TryGetValue(player, out var data))
            {
                data = Saved.TryGetValue(player.GetPlayerID(), out var text) ? AdventureSaveData.Read(new ZPackage(text)) : new AdventureSaveData();
                Loaded.Add(player, data);
            }
            return data;
        }

        public static void SaveAdventureSaveData(this Player player)
        {
            var package = new ZPackage();
            player.GetAdventureSaveData().Write(package);
            Saved[player.GetPlayerID()] = package.GetBase64();
        }
    }

    // A spawned bounty creature: its bounty is on its ZDO; the main target is a boss.
    public partial class BountyTarget : MonoBehaviour
    {
        public void Reinitialize()
        {
            var view = GetComponent<ZNetView>();
            var character = GetComponent<Character>();
            if (view && view.IsValid() && character && view.GetZDO().GetString(Feature.BountiesAdventureFeature.BountyIdKey, "").Length > 0)
                character.m_boss = !view.GetZDO().GetBool(Feature.BountiesAdventureFeature.IsAddKey, false);
        }

        // Main targets have triple health; adds keep theirs.
        public static float GetMaxHealthModifier(BountyInfo bountyInfo, bool isAdd) => isAdd ? 1f : 3f;
    }

    public partial class BountyListElement : MonoBehaviour
    {
        public BountyInfo Bounty;

        // What the bounty asks: its target alone, or its target and adds.
        public string GetTooltip()
        {
            var key = Bounty.Adds.Count > 0 ? "$mod_epicloot_bounties_tooltip_slaymultiple" : "$mod_epicloot_bounties_tooltip_slay";
            return key + " " + Bounty.Target.MonsterID;
        }
    }

    // The world in zone-sized cells, each cell's biome read from the heightmaps, grouped by biome and sorted
    // by distance from the world's centre.
    internal static class WorldBiomeIndex
    {
        internal enum IndexState { NotBuilt, Building, Ready }

        internal sealed class BiomeBucket
        {
            internal float[] Radius;
            internal float[] X;
            internal float[] Z;
        }

        private const float WorldRadius = 10000;
        private const float ZoneSize = 64;
        // The world the index was built for.
        private static long world;

        internal static IndexState State { get; private set; }
        internal static float CellSize { get; } = ZoneSize;
        internal static readonly Dictionary<Heightmap.Biome, BiomeBucket> Buckets = new Dictionary<Heightmap.Biome, BiomeBucket>();

        internal static void EnsureBuilt()
        {
            var current = ZNet.instance ? ZNet.instance.GetWorldUID() : 0;
            if (State != IndexState.NotBuilt && world == current)
                return;
            world = current;
            State = IndexState.Building;
            Buckets.Clear();
            var cells = new List<Tuple<Heightmap.Biome, Vector2>>();
            var edge = Mathf.Floor(WorldRadius / CellSize) * CellSize;
            for (var x = -edge; x <= edge; x += CellSize)
                for (var z = -edge; z <= edge; z += CellSize)
                {
                    var cell = new Vector2(x, z);
                    var biome = cell.magnitude <= WorldRadius ? BiomeAt(cell) : null;
                    if (biome.HasValue)
                        cells.Add(Tuple.Create(biome.Value, cell));
                }
            foreach (var group in cells.GroupBy(cell => cell.Item1))
            {
                var sorted = group.Select(cell => cell.Item2).OrderBy(cell => cell.magnitude).ToList();
                Buckets[group.Key] = new BiomeBucket { Radius = sorted.Select(cell => cell.magnitude).ToArray(), X = sorted.Select(cell => cell.x).ToArray(), Z = sorted.Select(cell => cell.y).ToArray() };
            }
            State = IndexState.Ready;
        }

        private static Heightmap.Biome? BiomeAt(Vector2 point)
        {
            var position = new Vector3(point.x, 0, point.y);
            var heightmap = Heightmap.FindHeightmap(position);
            return heightmap ? heightmap.GetBiome(position) : null;
        }

        // A point of the biome, in the band when asked, and in a zone whose centre is of the same
        // biome when asked.
        internal static bool TryCandidate(Heightmap.Biome biome, Vector2 candidate, float minRadius, float maxRadius,
            bool requireBand, bool requireZoneAgreement, ref int candidatesTried, out Vector3 point)
        {
            candidatesTried++;
            point = new Vector3(candidate.x, 0, candidate.y);
            if (requireBand && (candidate.magnitude < minRadius || candidate.magnitude > maxRadius) || BiomeAt(candidate) != biome)
                return false;
            var zone = new Vector2(Mathf.Round(candidate.x / ZoneSize) * ZoneSize, Mathf.Round(candidate.y / ZoneSize) * ZoneSize);
            return !requireZoneAgreement || BiomeAt(zone) == biome;
        }
    }
}

namespace EpicLoot.Adventure.Feature
{
    // Epic Loot's own bounty placement: the biome's band is where its cells lie, and the first
    // suitable cell not already one of the player's bounties is taken.
    internal static class BountyLocationEarlyCache
    {
        internal static void GetRadiusBand(Heightmap.Biome biome, out float min, out float max)
        {
            WorldBiomeIndex.EnsureBuilt();
            var found = WorldBiomeIndex.Buckets.TryGetValue(biome, out var bucket) && bucket.Radius.Length > 0;
            min = found ? bucket.Radius[0] : 0;
            max = found ? bucket.Radius[bucket.Radius.Length - 1] : 0;
        }

        internal static IEnumerator TryGetBiomePoint(Heightmap.Biome biome, AdventureSaveData saveData, Action<bool, Vector3> onComplete)
        {
            WorldBiomeIndex.EnsureBuilt();
            GetRadiusBand(biome, out var min, out var max);
            if (WorldBiomeIndex.Buckets.TryGetValue(biome, out var bucket))
            {
                var tried = 0;
                for (var i = 0; i < bucket.Radius.Length; i++)
                {
                    if (i > 0 && i % 64 == 0)
                        yield return null;
                    var candidate = new Vector2(bucket.X[i], bucket.Z[i]);
                    if (saveData.Bounties.Any(bounty => bounty.State == BountyState.InProgress && bounty.Position.x == candidate.x && bounty.Position.z == candidate.y))
                        continue;
                    if (WorldBiomeIndex.TryCandidate(biome, candidate, min, max, true, true, ref tried, out var point))
                    {
                        onComplete(true, point);
                        yield break;
                    }
                }
            }
            onComplete(false, Vector3.zero);
        }
    }

    public partial class BountiesAdventureFeature
    {
        public static readonly int BountyIdKey = "BountyID".GetStableHashCode();
        public static readonly int BountyDataKey = "BountyData".GetStableHashCode();
        public static readonly int IsAddKey = "IsAdd".GetStableHashCode();
        private static readonly Dictionary<string, Minimap.PinData> BountyPins = new Dictionary<string, Minimap.PinData>();

        public IEnumerator AcceptBounty(Player player, BountyInfo bounty, Action<bool, Vector3> callback)
        {
            player.Message(MessageHud.MessageType.Center, "$mod_epicloot_bounties_locatingmsg");
            var saveData = player.GetAdventureSaveData();
            var found = false;
            var point = Vector3.zero;
            yield return BountyLocationEarlyCache.TryGetBiomePoint(bounty.Biome, saveData, (success, chosen) => { found = success; point = chosen; });
            if (found)
            {
                if (!saveData.AcceptedBounty(bounty, point, Vector3.zero))
                {
                    callback?.Invoke(false, point);
                    yield break;
                }
                saveData.NumberOfTreasureMapsOrBountiesStarted++;
                player.SaveAdventureSaveData();
                SpawnBountyInitilizer(bounty, point, Vector3.zero);
            }
            callback?.Invoke(found, point);
        }

        // Spawns the bounty's target and adds at the point, each carrying the bounty on its ZDO,
        // and pins the bounty on the map.
        public static void SpawnBountyInitilizer(BountyInfo bounty, Vector3 spawnPoint, Vector3 offset)
        {
            var package = new ZPackage();
            bounty.ToPackage(package);
            var data = package.GetBase64();
            foreach (var target in bounty.Adds.Prepend(bounty.Target))
            {
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(target.MonsterID) : null;
                for (var i = 0; prefab && i < target.Count; i++)
                {
                    var creature = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
                    var zdo = creature.GetComponent<ZNetView>()?.GetZDO();
                    zdo?.Set(BountyIdKey, bounty.ID);
                    zdo?.Set(BountyDataKey, data);
                    zdo?.Set(IsAddKey, target != bounty.Target);
                    creature.AddComponent<BountyTarget>().Reinitialize();
                }
            }
            if (Minimap.instance)
                BountyPins[bounty.ID] = Minimap.instance.AddPin(spawnPoint + offset, Minimap.PinType.Icon0, bounty.ID, false, false);
        }

        public static void RemoveMinimapPin(BountyInfo bounty)
        {
            if (BountyPins.TryGetValue(bounty.ID, out var pin) && Minimap.instance)
                Minimap.instance.RemovePin(pin);
            BountyPins.Remove(bounty.ID);
        }

        // An add's death counts it off; the target's marks the bounty slain. The bounty is
        // complete once its target is slain and no add is left.
        public void OnBountyTargetSlain(AdventureSaveData saveData, string bountyID, string monsterID, bool isAdd)
        {
            var bounty = saveData.Bounties.Find(candidate => candidate.ID == bountyID);
            if (bounty == null || bounty.State != BountyState.InProgress)
                return;
            var add = isAdd ? bounty.Adds.Find(candidate => candidate.MonsterID == monsterID && candidate.Count > 0) : null;
            if (add != null)
                add.Count--;
            if (!isAdd)
                bounty.Slain = true;
            var targets = bounty.Adds;
            bool complete = bounty.Slain && targets.Sum(target => target.Count) == 0;
            if (complete)
            {
                bounty.State = BountyState.Complete;
                RemoveMinimapPin(bounty);
            }
        }
    }
}
