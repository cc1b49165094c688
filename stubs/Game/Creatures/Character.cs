// Stand-in for the game's characters (Character, Humanoid, Player) and their hits (HitData): health,
// damage, movement speeds, attacks, equipment, the local player. The game itself can't be had here;
// no animation, physics or AI runs, the state is plain fields that the calls read and write.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Character : Hoverable
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundRayMask = 1;

    public string m_name = "";
    public bool m_boss;
    public bool m_hideHud;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    // Where the character wants to go, and whether it crouches or swims: set by the controls or a test.
    public Vector3 m_moveDir;
    public bool m_crouchToggled;
    public bool m_swimming;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Animator m_animator;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected HitData m_lastHit;
    protected int m_level = 1;
    protected bool m_dead;
    protected float m_currentHealth = -1f;
    protected float m_lastGroundTouch;
    protected float m_jumpTimer;
    protected bool m_groundContact = true;
    protected bool m_blocking;
    protected bool m_attackHold;
    protected bool m_secondaryAttackHold;
    protected Vector3 m_currentVel;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
        if (m_currentHealth < 0f) m_currentHealth = m_health;
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c).ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        characters.AddRange(GetAllCharacters().Where(c => Vector3.Distance(c.transform.position, point) < radius));
    }

    public virtual bool IsPlayer() => false;
    // A creature's hover text is its taming state; others have none.
    public string GetHoverText() => GetComponent<Tameable>() is Tameable tameable && tameable ? tameable.GetHoverText() : "";
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Min(health, GetMaxHealth());
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_currentHealth / GetMaxHealth();

    /// <summary>
    /// The centre and top points are fixed offsets of one and two units above the feet here. The
    /// game takes them from the collider's size, so they don't follow a creature's height.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public virtual Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public float GetHoverOffset() => m_collider ? m_collider.radius : 0.5f;
    public Vector3 GetVelocity() => m_currentVel;

    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public bool IsSwimming() => m_swimming;
    public virtual bool IsEncumbered() => false;
    public virtual bool InAttack() => false;
    /// <summary>
    /// InDodge, IsStaggering and InMinorAction are fixed at false in this stub. The game reads them
    /// from the animation state, so a dodge, stagger or minor action never blocks anything that
    /// checks these.
    /// </summary>
    public bool InDodge() => false;
    public bool IsStaggering() => false;
    public bool InMinorAction() => false;

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    // A jump leaves the ground only while the character touched it a moment ago.
    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround()) return;
        m_jumpTimer = 0f;
        m_currentVel.y = 8f;
    }

    private void UpdateSwimming(float dt)
    {
        if (!IsSwimming()) return;
        m_currentVel = m_moveDir * m_swimSpeed;
    }

    private void UpdateWalking(float dt)
    {
        if (IsSwimming()) return;
        float speed = m_speed;
        if (m_crouchToggled) speed = m_crouchSpeed;
        m_currentVel = m_moveDir * speed;
    }

    // One movement step: walking or swimming, and the time since the last jump and ground touch.
    public void UpdateMotion(float dt)
    {
        m_jumpTimer += dt;
        m_lastGroundTouch = m_groundContact ? 0f : m_lastGroundTouch + dt;
        UpdateWalking(dt);
        UpdateSwimming(dt);
    }

    // A hit reaches the character, which applies it (one process here: no owner to route to).
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        ApplyDamage(hit, true);
    }

    private void ApplyDamage(HitData hit, bool showDamageText)
    {
        // The full total of every damage type comes off health here. No blocking, resistances or
        // armor reduce it first, unlike the game, and the m_blocking flag set by SetControls is
        // never consulted.
        float damage = hit.GetTotalDamage();
        (hit.m_backstabBonus > 1f ? m_backstabHitEffects : m_hitEffects).Create(hit.m_point, Quaternion.identity, transform);
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
    }
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected float m_attackDrawTime;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public Ship m_standingOnShip;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem }.Contains(item);

    /// <summary>
    /// Here an item already in the slot is simply overwritten and keeps m_equipped set to true,
    /// while the game unequips it first. triggerEquipEffects is ignored, so no equip effects or
    /// visual equipment change.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            default: m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored; no unequip effects play and the visual equipment is not
    /// updated, unlike the game.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    // Picks an item up into the inventory; equips it when asked and nothing holds its slot.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        m_inventory.AddItem(item);
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == null) EquipItem(item);
        Object.Destroy(go);
        return true;
    }

    // Starts an attack with the weapon in hand; a running attack blocks a new one.
    protected virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon)) return false;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        return true;
    }
}

public partial class Player
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_autoPickupRange = 2f;
    public GameObject m_tombstone;
    protected float m_maxInteractDistance = 5f;
    protected int m_interactMask = 1;
    protected float m_queuedAttackTimer;
    protected float m_queuedSecondAttackTimer;
    protected long m_playerID;
    protected string m_playerName = "";
    protected GameObject m_hovering;
    protected Character m_hoveringCreature;
    protected Skills m_skills;
    protected CraftingStation m_currentStation;
    private Transform m_attachPoint;
    private bool m_attachedToBed;
    private Vector3 m_detachOffset;
    protected bool m_inShelter;
    protected bool m_placeMode;
    protected IDoodadController m_doodadController;
    protected Ship m_controlledShip;
    protected HashSet<string> m_trophies;
    protected HashSet<string> m_knownRecipes;

    public override void Awake()
    {
        base.Awake();
        m_trophies = new HashSet<string>();
        m_knownRecipes = new HashSet<string>();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        players.AddRange(GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) < range));
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool InBed() => m_attachPoint != null && m_attachedToBed;
    // Lies down (or sits) at the attach point, which it follows until AttachStop.
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        // Only the position, rotation, bed flag and detach offset are kept in this stub.
        // colliderRoot, hideWeapons, onShip and attachAnimation are ignored, so no animation plays
        // and weapons stay shown, unlike the game.
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        m_detachOffset = detachOffset;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }
    public bool IsAttached() => m_attachPoint != null;
    public void AttachStop()
    {
        if (m_attachPoint == null) return;
        transform.position = m_attachPoint.position + m_detachOffset;
        m_attachPoint = null;
        m_attachedToBed = false;
    }
    public bool InShelter() => m_inShelter;
    // Holding a build tool puts the player in place mode.
    public bool InPlaceMode() => m_placeMode || m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_controlledShip;
    public GameObject GetHoverObject() => m_hovering;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    /// <summary>
    /// The carry limit is a fixed 300 here. The game raises it through status effects such as
    /// carry-weight bonuses, which this stub never applies.
    /// </summary>
    public float GetMaxCarryWeight() => 300f;
    /// <summary>
    /// Always false in this stub, while the game reports true for the duration of a teleport.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public List<string> GetTrophies() => m_trophies.ToList();

    public void AddTrophy(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab) m_trophies.Add(item.m_dropPrefab.name);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public virtual void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
    }

    public Character GetHoverCreature() => m_hoveringCreature;

    // Finds what the player looks at: the nearest character or interactable within reach, in front.
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Vector3 eye = GetEyePoint();
        float best = m_maxInteractDistance;
        foreach (Character character in GetAllCharacters())
        {
            float distance = Vector3.Distance(eye, character.GetCenterPoint());
            if (character == this || distance > best || Vector3.Dot(transform.forward, character.transform.position - transform.position) <= 0f) continue;
            best = distance;
            hover = character.gameObject;
            hoverCreature = character;
        }
        foreach (MonoBehaviour thing in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(thing is Hoverable) || thing is Character || Vector3.Distance(eye, thing.transform.position) > best
                || Vector3.Dot(transform.forward, thing.transform.position - transform.position) <= 0f) continue;
            best = Vector3.Distance(eye, thing.transform.position);
            hover = thing.gameObject;
            hoverCreature = null;
        }
    }

    // Nothing is hovered while placing pieces.
    public void UpdateHover()
    {
        if (InPlaceMode())
        {
            m_hovering = null;
            m_hoveringCreature = null;
            return;
        }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    // The controls of one frame: blocking and holding the attack buttons.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block)
    {
        m_moveDir = movedir;
        m_blocking = block;
        m_attackHold = attackHold;
        m_secondaryAttackHold = secondaryAttackHold;
        if (attack) m_queuedAttackTimer = 0.5f;
        if (secondaryAttack) m_queuedSecondAttackTimer = 0.5f;
    }

    // A bow draws while the attack is held and shoots when it is let go.
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw) return;
        if (m_attackHold)
        {
            m_attackDrawTime += dt;
            return;
        }
        if (m_attackDrawTime > 0f)
        {
            StartAttack(null, false);
            m_attackDrawTime = 0f;
        }
    }

    // A pressed attack waits its queue time for the weapon to be ready; a bow draws instead.
    public void UpdateAttacks(float dt)
    {
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        if (m_queuedAttackTimer > 0f && GetCurrentWeapon() is { m_shared.m_attack.m_bowDraw: false })
        {
            m_queuedAttackTimer -= dt;
            if (StartAttack(null, false)) m_queuedAttackTimer = 0f;
        }
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; }
        }
    }

    public virtual void Update()
    {
        if (this != m_localPlayer) return;
        UpdateHover();
        UpdateAttacks(Time.deltaTime);
        UpdateEnvStatusEffects(Time.deltaTime);
    }

    // Resting comes from shelter: something solid over the player's head.
    private void UpdateEnvStatusEffects(float dt)
    {
        // Resting follows from a roof alone in this stub. The game also requires the warmth of a
        // nearby fire before it grants resting.
        m_inShelter = Physics.Raycast(GetTopPoint() + Vector3.up * 0.1f, Vector3.up, out RaycastHit _, 30f, Physics.DefaultRaycastLayers);
        if (InShelter()) m_seman.AddStatusEffect(SEMan.s_statusEffectResting);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
    }

    // Wear on the armor that took a hit.
    public void DamageArmorDurability(HitData hit)
    {
        // This always wears the first equipped piece in the order chest, legs, helmet, shoulder.
        // The game picks one of the equipped armor pieces at random.
        ItemDrop.ItemData armor = new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.FirstOrDefault(i => i != null);
        if (armor == null) return;
        armor.m_durability = Mathf.Max(0f, armor.m_durability - hit.GetTotalDamage() * 0.1f);
    }

    protected override void OnDeath()
    {
        base.OnDeath();
        if (m_skills) m_skills.OnDeath();
        CreateTombStone();
    }

    // Puts the whole inventory into a grave where the player died.
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        UnequipAllItems();
        GameObject grave = Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        grave.GetComponent<TombStone>().Setup(m_playerName, m_playerID);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    // Places the chosen piece where the player aims, as built by this player; an item placed as
    // a piece becomes one.
    private bool PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, position, rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        ItemDrop item = placed.GetComponent<ItemDrop>();
        if (item) item.MakePiece();
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear) wear.OnPlaced();
        return true;
    }

    // Removes the piece the player aims at, if it may be removed.
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved) return false;
        Object.Destroy(piece.gameObject);
        return true;
    }
}

public interface IDoodadController { }

public partial class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_backstabBonus = 1f;
    public Skills.SkillType m_skill;
    private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public Character GetAttacker() => m_attackerCharacter;
    public void SetAttacker(Character attacker) => m_attackerCharacter = attacker;

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}
