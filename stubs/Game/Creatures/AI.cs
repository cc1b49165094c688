// Stand-in for the game's creature minds (BaseAI, MonsterAI, AnimalAI), taming (Tameable) and the
// navigation mesh (Pathfinding). The game itself can't be had here: no AI runs on its own; a path exists
// where the mesh tiles under both ends are built, and a move steps straight toward its point.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public partial class BaseAI
{
    public Pathfinding.AgentType m_pathAgentType;
    public float m_moveSpeed = 4f;
    protected ZNetView m_nview;
    protected Character m_character;
    protected bool m_alerted;
    protected bool m_sleeping;
    protected ZDOID m_targetID;
    private bool m_lastFindPathResult;
    private float m_lastFindPathTime = -999f;
    private readonly List<Vector3> m_path = new List<Vector3>();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsSleeping() => m_sleeping;

    // Players and creatures are enemies, unless the creature is tamed.
    public static bool IsEnemy(Character a, Character b) =>
        a != b && a.IsPlayer() != b.IsPlayer() && !a.IsTamed() && !b.IsTamed();

    protected void SetTargetInfo(ZDOID targetID) => m_targetID = targetID;

    // Plans a path at most once a second; in between the last result stands.
    private bool FindPath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime < 1f) return m_lastFindPathResult;
        m_lastFindPathTime = Time.time;
        m_lastFindPathResult = Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        return m_lastFindPathResult;
    }

    // One step toward the point; true once there, or when no path leads there (the move is given up).
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Vector3.Distance(transform.position, point) <= dist) return true;
        if (!FindPath(point)) return true;
        transform.position = Vector3.MoveTowards(transform.position, point, m_moveSpeed * dt);
        return Vector3.Distance(transform.position, point) <= dist;
    }
}

public partial class MonsterAI
{
    private GameObject m_follow;
    private Character m_targetCreature;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        SetTargetInfo(target ? target.GetZDOID() : ZDOID.None);
    }
}

public partial class AnimalAI { }

// Taming: time left counts down while the creature is fed; a creature is tame once none is left.
public partial class Tameable
{
    public float m_tamingTime = 1800f;
    private ZNetView m_nview;
    private Character m_character;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsTamed() => m_character.IsTamed();
    public string GetName() => m_character.m_name;
    private float GetRemainingTime() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;
    private int GetTameness() => (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
    public string GetStatusString() => IsTamed() ? "$hud_tame" : GetRemainingTime() < m_tamingTime ? "$hud_tameness_inprogress" : "$hud_wild";
    public string GetHoverText() => GetName() + " ( " + GetStatusString() + " )";
}

// The navigation mesh, in square tiles per agent type; a tile counts once its mesh is loaded.
public partial class Pathfinding
{
    public enum AgentType { Humanoid, TrollSize, HugeSize, Fish }

    private class NavMeshTile
    {
        public NavMeshDataInstance m_instance;
    }

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    private readonly Dictionary<(int, int, AgentType), NavMeshTile> m_tiles = new Dictionary<(int, int, AgentType), NavMeshTile>();

    public void Awake() => instance = this;

    private (int, int, AgentType) GetTile(Vector3 point, AgentType agentType) =>
        (Mathf.FloorToInt(point.x / m_tileSize), Mathf.FloorToInt(point.z / m_tileSize), agentType);

    private bool Built(Vector3 point, AgentType agentType) =>
        m_tiles.TryGetValue(GetTile(point, agentType), out NavMeshTile tile) && tile.m_instance.valid;

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType)
    {
        path.Clear();
        if (!Built(from, agentType) || !Built(to, agentType)) return false;
        path.Add(from);
        path.Add(to);
        return true;
    }

    // Loads the tile's mesh under the point, as the game does around the players.
    public void BuildTile(Vector3 point, AgentType agentType, NavMeshDataInstance mesh)
    {
        m_tiles[GetTile(point, agentType)] = new NavMeshTile { m_instance = mesh };
    }
}
