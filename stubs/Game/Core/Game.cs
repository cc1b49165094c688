// Stand-in for the game's core (Game, the player profile and its stats, achievements, the camera, the
// minimap, key bindings, helpers in Utils): the game can't be had here. Plain state that the plugin reads
// and patches; no rendering, no input devices: keys come from UnityEngine.Input's settable state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class Utils
{
    // A copy is named after its prefab with "(Clone)" or another suffix in brackets.
    public static string GetPrefabName(string name)
    {
        int bracket = name.IndexOf('(');
        return (bracket >= 0 ? name.Substring(0, bracket) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // A point in the world on the screen, in the interface's own scale.
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);

    public static Camera GetMainCamera() => Camera.main;
}

public enum PlayerStatType
{
    HighestComfort,
}

public partial class PlayerProfile
{
    private readonly string m_filename;
    private readonly long m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
    private Vector3? m_customSpawnPoint;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public PlayerProfile(string filename)
    {
        m_filename = filename;
    }

    public partial class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    }

    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
}

public partial class Achievement
{
    public string m_id = "";
    public int m_difficultyRequirement;
}

public partial class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public partial class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    private PlayerProfile m_playerProfile;
    private bool m_sleeping;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile("player");
    }

    // The world has started.
    public void Start() { }

    private void Update() => UpdateSleeping();

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void RemoveCustomSpawnPoint(Vector3 point)
    {
        if (m_playerProfile.HaveCustomSpawnPoint() && m_playerProfile.GetCustomSpawnPoint() == point)
        {
            m_playerProfile.ClearCustomSpawnPoint();
        }
    }

    // Every character in the world lies in bed.
    public bool EverybodyIsTryingToSleep()
    {
        List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();
        return characters.Count > 0 && characters.All(zdo => zdo.GetBool(ZDOVars.s_inBed));
    }

    // On the server: when everybody lies in bed the night ends and everybody is told to sleep; once
    // that no longer holds, to wake up.
    public void UpdateSleeping()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            return;
        }
        if (m_sleeping)
        {
            if (!EverybodyIsTryingToSleep())
            {
                m_sleeping = false;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "SleepStop", new object[0]);
            }
            return;
        }
        // The game also requires that sleeping be allowed at this hour, and it skips time to
        // morning before sending SleepStart. Here only the RPCs are sent, and SleepStop follows as
        // soon as someone leaves bed rather than when the time skip ends.
        if (EverybodyIsTryingToSleep())
        {
            m_sleeping = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "SleepStart", new object[0]);
        }
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_minDistance;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    private float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Keeps the zoom within the limit (on a ship the ship's) and follows the living player from that
    // distance.
    public void UpdateCamera(float dt)
    {
        // The game's camera also handles zooming by input, rotation and collision. This stub only
        // clamps the distance and follows the player.
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        float limit = Ship.GetLocalShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, limit);
        if (!player.IsDead())
        {
            transform.position = player.transform.position - transform.forward * m_distance;
        }
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }
    public GameObject m_largeRoot;
    public Image m_selectedIconDeath;
    public float m_exploreRadius = 100f;
    // The side of one explored cell, in metres.
    public float m_pixelSize = 8f;
    private List<PinData> m_pins = new List<PinData>();
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    public enum PinType
    {
        Icon0,
        Death,
    }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private void Awake() => instance = this;

    private void Update() => UpdateExplore(Time.deltaTime, Player.m_localPlayer);

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen() => instance && instance.m_largeRoot && instance.m_largeRoot.activeSelf;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // Reveals the map around the player within the explore radius.
    private void UpdateExplore(float dt, Player player)
    {
        if (!player)
        {
            return;
        }
        // Exploring runs every frame here, unlike the game, which explores only once its explore
        // timer has passed an interval.
        Explore(player.transform.position, m_exploreRadius);
    }

    private Vector2i Cell(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x / m_pixelSize), Mathf.FloorToInt(p.z / m_pixelSize));

    private void Explore(Vector3 p, float radius)
    {
        Vector2i center = Cell(p);
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        for (int x = center.x - cells; x <= center.x + cells; x++)
        {
            for (int y = center.y - cells; y <= center.y + cells; y++)
            {
                Vector3 middle = new Vector3((x + 0.5f) * m_pixelSize, p.y, (y + 0.5f) * m_pixelSize);
                if (Utils.DistanceXZ(middle, p) <= radius)
                {
                    m_explored.Add(new Vector2i(x, y));
                }
            }
        }
    }

    public bool IsExplored(Vector3 worldPos) => m_explored.Contains(Cell(worldPos));
}

public partial class ZInput
{
    public static ZInput instance { get; private set; }
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    // One named action and the key path it is bound to.
    public partial class ButtonDef
    {
        public string m_name;
        private readonly string m_defaultPath;
        private string m_path;

        public ButtonDef(string name, string path)
        {
            m_name = name;
            m_defaultPath = m_path = path;
        }

        /// <summary>
        /// prioritizeKeyboard is ignored, and the one bound path is returned. The game can choose
        /// between a keyboard and a gamepad binding.
        /// </summary>
        public string GetActionPath(bool prioritizeKeyboard) => m_path;
        public void Rebind(string newPath) => m_path = newPath;
        internal void ResetToDefault() => m_path = m_defaultPath;
    }

    public static void Initialize()
    {
        instance = new ZInput();
        instance.Reset();
        instance.Load();
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    /// <summary>
    /// This is always false here, so code under test always takes its keyboard-and-mouse branch.
    /// The game reports whether a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;

    // The bindings this stand-in knows: the game's defaults.
    private void Reset()
    {
        m_buttons.Clear();
        m_buttons["AutoPickup"] = new ButtonDef("AutoPickup", "<Keyboard>/v");
    }

    private void ResetToDefault()
    {
        foreach (ButtonDef def in m_buttons.Values)
        {
            def.ResetToDefault();
        }
    }

    // Saved bindings would be read here; this stand-in keeps none between runs.
    private void Load() { }

    private void OnRebindComplete() { }
}
