// Stand-in for the game's combat: attacks (Attack), projectiles, area hits (Aoe), summoning (SpawnAbility),
// impact effects, status effects (SEMan, StatusEffect, SE_*) and skills. The game itself can't be had here;
// hits are found by the stand-in physics queries, the rest is plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Attack
{
    private static readonly List<RaycastHit> s_hitList = new List<RaycastHit>();

    public enum AttackType { Horizontal, Area, Projectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 2f;
    public float m_attackRayWidth = 0.3f;
    public int m_hitMask = -1;
    public float m_triggerTime = 0.3f;
    public float m_duration = 1f;
    public bool m_bowDraw;
    public float m_reloadTime = 2f;
    public float m_attackStamina;
    public float m_attackEitr;
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnHit;
    public float m_projectileVel = 20f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_triggered;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool IsDone() => m_done;

    /// <summary>
    /// In this stub, starting an attack always succeeds and only records the attacker and weapon.
    /// Stamina and eitr are never checked. In the game, an attack the character can't pay for does
    /// not start.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        return true;
    }

    // Time runs on; the hit lands at the trigger time and the attack ends after its duration.
    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_time >= m_duration) Stop();
    }

    public void Stop() => m_done = true;

    public void Abort()
    {
        m_triggered = true;
        Stop();
    }

    private void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
        }
    }

    private HitData Hit(Vector3 point)
    {
        HitData hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = point, m_skill = m_weapon.m_shared.m_skillType };
        hit.SetAttacker(m_character);
        return hit;
    }

    // Everything the swing's sphere sweeps through, nearest first; each object is hit once.
    public void DoMeleeAttack()
    {
        Transform self = m_character.transform;
        s_hitList.Clear();
        s_hitList.AddRange(Physics.SphereCastAll(m_character.GetCenterPoint(), m_attackRayWidth, self.forward, m_attackRange, m_hitMask));
        s_hitList.Sort((a, b) => a.distance.CompareTo(b.distance));
        HashSet<GameObject> done = new HashSet<GameObject>();
        foreach (RaycastHit hit in s_hitList)
        {
            GameObject target = Projectile.FindHitObject(hit.collider);
            if (!target || target == m_character.gameObject || !done.Add(target)) continue;
            m_hitEffect.Create(hit.point, Quaternion.identity);
            m_weapon.m_shared.m_hitEffect.Create(hit.point, Quaternion.identity);
            target.GetComponent<Character>()?.Damage(Hit(hit.point));
        }
    }

    // Every character around the attacker within range.
    private void DoAreaAttack()
    {
        List<Character> hit = new List<Character>();
        Character.GetCharactersInRange(m_character.transform.position, m_attackRange, hit);
        foreach (Character character in hit.Where(c => c != m_character))
        {
            m_hitEffect.Create(character.GetCenterPoint(), Quaternion.identity);
            character.Damage(Hit(character.GetCenterPoint()));
        }
    }

    private void ProjectileAttackTriggered()
    {
        if (!m_attackProjectile) return;
        Transform self = m_character.transform;
        GameObject shot = Object.Instantiate(m_attackProjectile, m_character.GetEyePoint(), self.rotation);
        Vector3 velocity = self.forward * m_projectileVel;
        HitData hit = Hit(shot.transform.position);
        shot.GetComponent<Projectile>()?.Setup(m_character, velocity, hit, m_weapon);
        shot.GetComponent<SpawnAbility>()?.Setup(m_character, velocity, 0f, hit, m_weapon, null);
    }
}

public partial class Projectile
{
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public EffectList m_spawnOnHitEffects = new EffectList();
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
    }

    // The object a collider belongs to: the nearest parent with a network view, else the collider's own.
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }

    // The projectile lands: it damages what it hit, plays its effects and spawns what it carries.
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        GameObject target = FindHitObject(collider);
        Character character = target ? target.GetComponent<Character>() : null;
        if (character && character != m_owner && m_originalHitData != null)
        {
            m_originalHitData.m_point = hitPoint;
            character.Damage(m_originalHitData);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        m_spawnOnHitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit) Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Object.Destroy(gameObject);
    }
}

// Damage over an area: each collider it touches is hit once.
public partial class Aoe
{
    public EffectList m_hitEffects = new EffectList();
    public HitData.DamageTypes m_damage;
    private Character m_owner;
    private List<GameObject> m_hitList;

    public void Awake() => m_hitList = new List<GameObject>();
    public void Setup(Character owner) => m_owner = owner;

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject target = Projectile.FindHitObject(collider);
        if (!target || m_hitList.Contains(target)) return false;
        m_hitList.Add(target);
        Character character = target.GetComponent<Character>();
        if (character == m_owner) return false;
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (character)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint };
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        return true;
    }

    public void OnTriggerEnter(Collider collider) => OnHit(collider, collider.transform.position);
}

// A summoning staff's ability, made anew for each cast: spawns its creature, while fewer than
// m_maxSpawned of that creature are in the world.
public partial class SpawnAbility
{
    public GameObject m_spawnPrefab;
    public int m_maxSpawned;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (!m_spawnPrefab || m_maxSpawned > 0 && GetSpawnedCount() >= m_maxSpawned) return;
        Object.Instantiate(m_spawnPrefab, transform.position, Quaternion.identity);
    }

    public int GetSpawnedCount() => Object.FindObjectsOfType<Transform>().Count(t => t.parent == null && Utils.GetPrefabName(t.gameObject) == m_spawnPrefab.name);
}

// Plays its effect where something hits the object it sits on.
public partial class ImpactEffect
{
    public EffectList m_hitEffect = new EffectList();

    private void OnCollisionEnter(Collision collision) => m_hitEffect.Create(transform.position, Quaternion.identity);
}

// The status effects a character carries.
public partial class SEMan
{
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash)
    {
        StatusEffect prefab = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab ? AddStatusEffect(prefab) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        StatusEffect held = m_statusEffects.FirstOrDefault(s => s.NameHash() == statusEffect.NameHash());
        if (held)
        {
            held.ResetTime();
            return held;
        }
        StatusEffect effect = statusEffect.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public void RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList()) effect.OnDamaged(hit, attacker);
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyNoise(baseNoise, ref noise);
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySkillLevel(skill, ref level);
    }
}

public partial class StatusEffect
{
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public void ResetTime() => m_time = 0f;
    protected bool m_stopped;

    public bool IsDone() => m_stopped || m_ttl > 0f && m_time > m_ttl;
    public void Stop() => m_stopped = true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    protected void TriggerStartEffects()
    {
        if (m_character) m_startEffects.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
}

// Effects that change stats over time (meads, food) and tick an effect while they do.
public partial class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_staminaOverTime;
    public float m_eitrOverTime;
    public float m_tickInterval = 1f;
    public EffectList m_tickEffect = new EffectList();
    protected float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_healthOverTime > 0f && m_character) m_character.SetHealth(m_character.GetHealth() + m_healthOverTime / Mathf.Max(1f, m_ttl) * m_tickInterval);
        m_tickEffect.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
    }
}

// Damage over time from fire or poison: a share every second, each with its tick effect.
public partial class SE_Burning : StatusEffect
{
    public float m_damagePerTick = 1f;
    public EffectList m_tickEffect = new EffectList();
    private float m_timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < 1f) return;
        m_timer = 0f;
        m_tickEffect.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
        m_character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = m_damagePerTick }, m_point = m_character.GetCenterPoint() });
    }
}

// The harpoon's effect: pulls the one it hits towards the thrower.
public partial class SE_Harpooned : StatusEffect { }

public partial class SE_Poison : StatusEffect
{
    public float m_damagePerTick = 1f;
    public EffectList m_tickEffect = new EffectList();
    private float m_timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < 1f) return;
        m_timer = 0f;
        m_tickEffect.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
        m_character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_poison = m_damagePerTick }, m_point = m_character.GetCenterPoint() });
    }
}

// Rest: its comfort comes from the best comfort piece of each group near the player, plus one.
public partial class SE_Rested : SE_Stats
{
    public static int CalculateComfortLevel(Player player)
    {
        int comfort = 1 + (player.InShelter() ? 1 : 0);
        IEnumerable<Piece> near = Object.FindObjectsOfType<Piece>().Where(p => p.m_comfort > 0 && Vector3.Distance(p.transform.position, player.transform.position) < 10f);
        return comfort + near.GroupBy(p => p.m_comfortGroup == Piece.ComfortGroup.None ? (object)p.m_name : p.m_comfortGroup).Sum(g => g.Max(p => p.m_comfort));
    }
}

// The wisp: while worn it keeps a light ball following the character.
public partial class SE_Demister
{
    public GameObject m_ballPrefab;
    private GameObject m_ballInstance;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_ballInstance && m_ballPrefab && m_character) m_ballInstance = Object.Instantiate(m_ballPrefab, m_character.GetCenterPoint(), Quaternion.identity);
    }
}

// A shield that absorbs damage until its total is used up.
public partial class SE_Shield
{
    public float m_absorbDamage = 100f;
    private float m_totalAbsorbDamage;
    private float m_damage;

    public override void Setup(Character character)
    {
        m_totalAbsorbDamage = m_absorbDamage;
        base.Setup(character);
    }

    public EffectList m_breakEffects = new EffectList();

    // Takes what is left of its absorb total out of the hit; once used up the shield breaks (its
    // break effect shows) and ends at the next status effect update.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float left = Mathf.Max(0f, m_totalAbsorbDamage - m_damage);
        float damage = hit.GetTotalDamage();
        m_damage += damage;
        if (damage > 0f) hit.ApplyModifier(1f - Mathf.Min(left, damage) / damage);
        if (m_damage <= m_totalAbsorbDamage) return;
        m_breakEffects.Create(m_character.GetCenterPoint(), Quaternion.identity, m_character.transform);
        Stop();
    }
}

// The skills of a player: levels from 0 to 100 that rise with use.
public partial class Skills
{
    // The game's skills.
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        // Adds experience; each full step raises the level by one.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    private Dictionary<SkillType, Skill> m_skillData;
    private Player m_player;

    public void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        m_player = GetComponent<Player>();
    }

    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkill(skillType).m_level / 100f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        if (GetSkill(skillType).Raise(factor) && m_player) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        if (m_player) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }

    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);
}
