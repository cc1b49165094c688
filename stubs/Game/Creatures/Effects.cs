// Stand-in for the game's effects and looks: effect lists (EffectList), worn equipment looks (VisEquipment),
// the glow of upgraded items (ParticleIntensityScaler), the wisp's light (Demister), terrain tools
// (TerrainOp), the ground (Heightmap) and small creature parts (Floating, MovementDamage, GrapplingPoint,
// ZSyncAnimation, RandomFlyingBird). The game itself can't be had here; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Prefabs played together for one event: each is spawned where the event happens.
public partial class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

// The items a character shows, each slot remembered by the hash of the item attached last.
public partial class VisEquipment
{
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;
    private GameObject m_helmetItemInstance;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentRightBackItemHash;
}

// Makes an item's particles glow more for each quality level above maxQuality.
public partial class ParticleIntensityScaler
{
    private struct OriginalData
    {
        public ParticleSystem m_system;
        public float m_rate;
    }

    public int maxQuality = 1;
    public float itemDropLevelMultiplier = 0.5f;
    public float intensity;
    private int lastItemDropLevel;
    private OriginalData[] originalData;

    private void OnEnable()
    {
        originalData = GetComponentsInChildren<ParticleSystem>(true)
            .Select(system => new OriginalData { m_system = system, m_rate = system.emission.rateOverTimeMultiplier }).ToArray();
        ApplyIntensity();
    }

    public void SetQuality(int quality)
    {
        lastItemDropLevel = quality;
        intensity = quality <= maxQuality ? 0f : 1f + (quality - maxQuality) * itemDropLevelMultiplier;
        ApplyIntensity();
    }

    public void ApplyIntensity()
    {
        if (originalData == null) return;
        foreach (OriginalData data in originalData)
        {
            if (!data.m_system) continue;
            ParticleSystem.EmissionModule emission = data.m_system.emission;
            emission.rateOverTimeMultiplier = data.m_rate * intensity;
        }
    }
}

// Clears mist within the range of its force field.
public partial class Demister
{
    public ParticleSystemForceField m_forceField;

    public void Awake()
    {
        if (!m_forceField) m_forceField = GetComponentInChildren<ParticleSystemForceField>();
    }
}

// A terrain tool's change to the ground (digging, levelling), found in ObjectDB by its name's hash.
public partial class TerrainOp
{
    public float m_radius = 1f;
}

// The ground of one zone, square around its position; cultivated where the cultivator has worked it.
public partial class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, Ocean = 32 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    public Biome m_biome = Biome.Meadows;
    private HashSet<(int, int)> m_cultivated;

    public void Awake()
    {
        m_cultivated = new HashSet<(int, int)>();
        s_heightmaps.Add(this);
    }
    public void OnDestroy() => s_heightmaps.Remove(this);

    private bool Covers(Vector3 point) =>
        Mathf.Abs(point.x - transform.position.x) <= m_width / 2f && Mathf.Abs(point.z - transform.position.z) <= m_width / 2f;

    public Biome GetBiome(Vector3 point) => m_biome;

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h && h.Covers(point));

    private static (int, int) Cell(Vector3 point) => (Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.z));

    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Contains(Cell(worldPos));
    public void Cultivate(Vector3 worldPos) => m_cultivated.Add(Cell(worldPos));
}

// Keeps an object afloat on water.
public partial class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
}

// Damage a creature does by running into things, through its own area object.
public partial class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
}

// The grappling hook's point; the one the local player hangs from, if any.
public partial class GrapplingPoint : MonoBehaviour
{
    public static GrapplingPoint m_localGrappler;
}

// Keeps a character's animation in step over the network; animation states are known by name hash.
public partial class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => name.GetStableHashCode();
}

// A bird flying about at random.
public partial class RandomFlyingBird : MonoBehaviour { }
