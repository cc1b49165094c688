// Stand-in for the game's growing and harvestable world: Plant (a sapling that grows), Pickable
// (picked, then respawns), MineRock5 (a rock of hit areas held up by the ground), TreeBase and
// TreeLog, and what can be destroyed (IDestructible). The game itself can't be had here.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
}

// Grows into one of m_grownPrefabs once m_growTime seconds have passed since it was planted.
public partial class Plant
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 10f;
    public float m_updateTime;
    private ZNetView m_nview;
    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_plantTime, 0L) == 0L) m_nview.GetZDO().Set(s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating("SlowUpdate", 1f, 1f);
    }

    public void Start() => m_updateTime = Time.time + 10f;

    private void SlowUpdate() => SUpdate(Time.time);

    // The game's growth check, every 10 s; as in the game, its time comparison is the wrong way
    // round, so the check runs on every call (the plugin turns it).
    public void SUpdate(float time)
    {
        if (time > m_updateTime && m_nview.IsValid()) return;
        m_updateTime = time + 10f;
        if (m_nview.IsValid() && m_nview.IsOwner() && TimeSincePlanted() > m_growTime) Grow();
    }

    private double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(s_plantTime, 0L))).TotalSeconds;

    // Replaces the plant with what it grows into.
    private GameObject Grow()
    {
        GameObject grown = Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
        return grown;
    }
}

// Drops m_amount of its item when picked, and comes back m_respawnTimeMinutes after.
public partial class Pickable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    private ZNetView m_nview;
    private bool m_picked;
    private long m_pickedTime;
    private static readonly int s_picked = "picked".GetStableHashCode();

    public int GetEnabled => enabled ? 1 : 0;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool(s_picked, false);
        InvokeRepeating("UpdateRespawn", 60f, 60f);
    }

    public bool GetPicked() => m_picked;

    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(
        (m_itemPrefab ? m_itemPrefab.name : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Drop(m_itemPrefab, 0, m_amount + bonus);
        m_nview.InvokeRPC("RPC_SetPicked", true);
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        Vector3 position = transform.position + Vector3.up * (0.2f + 0.1f * offset);
        Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    // The owner records when it was picked.
    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner())
        {
            if (picked)
            {
                m_pickedTime = ZNet.instance.GetTime().Ticks;
                m_nview.GetZDO().Set(ZDOVars.s_pickedTime, m_pickedTime);
            }
            m_nview.GetZDO().Set(s_picked, picked);
        }
        m_picked = picked;
    }

    // On the owner, brings a picked one back once its respawn time has passed since m_pickedTime.
    public void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f) return;
        if ((ZNet.instance.GetTime() - new DateTime(m_pickedTime)).TotalMinutes > m_respawnTimeMinutes) m_nview.InvokeRPC("RPC_SetPicked", false);
    }
}

// A rock made of hit areas. Areas resting on the ground are supported, and support spreads to the
// areas that touch them, one step a pass, for three passes; what is left unsupported breaks off.
public partial class MineRock5
{
    private class HitArea
    {
        public Collider m_collider;
        public Bounds m_bound;
        public float m_health;
        public bool m_supported;
    }

    public float m_health = 100f;
    private List<HitArea> m_hitAreas = new List<HitArea>();

    private void Start()
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = collider, m_bound = collider.bounds, m_health = m_health });
        UpdateSupport();
    }

    private void UpdateSupport()
    {
        foreach (HitArea area in m_hitAreas) area.m_supported = area.m_health > 0f && area.m_bound.min.y <= transform.position.y;
        int pass = 0;
        bool spread;
        do
        {
            List<HitArea> reached = m_hitAreas.FindAll(area => !area.m_supported && area.m_health > 0f
                && m_hitAreas.Exists(other => other.m_supported && other.m_bound.Intersects(area.m_bound)));
            reached.ForEach(area => area.m_supported = true);
            spread = reached.Count > 0;
            pass++;
        }
        while (pass < 3 ? spread : false);
        foreach (HitArea area in m_hitAreas)
        {
            if (area.m_supported || area.m_health <= 0f) continue;
            area.m_health = 0f;
            area.m_collider.enabled = false;
        }
    }
}

// A standing tree: each hit shows m_hitEffect; at no health it falls.
public partial class TreeBase : IDestructible
{
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (TakeHit(this, m_hitEffect, ref m_health, hit)) ZNetScene.instance.Destroy(gameObject);
    }

    // Shows the hit on the tree or log and takes its damage; true once no health is left.
    internal static bool TakeHit(Component tree, EffectList hitEffect, ref float health, HitData hit)
    {
        hitEffect.Create(tree.transform.position, tree.transform.rotation);
        return (health -= hit.GetTotalDamage()) <= 0f;
    }
}

// A felled log: the same, and at no health it breaks up with m_destroyedEffect.
public partial class TreeLog : IDestructible
{
    public float m_health = 60f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (TreeBase.TakeHit(this, m_hitEffect, ref m_health, hit)) Destroy(hit);
    }

    private void Destroy(HitData hit)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
