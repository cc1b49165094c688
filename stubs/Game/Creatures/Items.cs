// Stand-in for the game's items: ItemDrop (an item lying in the world) with its ItemData and SharedData,
// the Inventory grid, the item database ObjectDB and crafting Recipes. The game itself can't be had here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();
    public GameObject m_pieceEnableObj;
    public GameObject m_pieceDisabledObj;
    public bool m_autoPickup = true;
    private ZNetView m_nview;
    private bool m_piece;
    private System.DateTime m_spawnTime;

    public void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        if (ZNet.instance) m_spawnTime = ZNet.instance.GetTime();
        if (!m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        foreach (ParticleIntensityScaler scaler in GetComponentsInChildren<ParticleIntensityScaler>(true)) scaler.SetQuality(m_itemData.m_quality);
        InvokeRepeating("TimedDestruction", 60f, 60f);
    }

    /// <summary>
    /// This stub ignores the autoPickupDelay argument, and only an item made into a piece refuses
    /// pickup. In the game, a freshly dropped item can't be auto-picked up for a short delay.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => !m_piece;
    public bool IsPiece() => m_piece;

    // An item placed as a piece (a dish on a table) shows its piece look and can't be picked up.
    public void MakePiece(bool destroyPieceObjs = false)
    {
        m_piece = true;
        if (m_pieceEnableObj) m_pieceEnableObj.SetActive(true);
        if (m_pieceDisabledObj) m_pieceDisabledObj.SetActive(false);
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    // An item that has lain on the ground longer than an hour of world time goes away.
    public void TimedDestruction()
    {
        if (!ZNet.instance || IsPiece() || (ZNet.instance.GetTime() - m_spawnTime).TotalSeconds <= 3600.0) return;
        Object.Destroy(gameObject);
    }

    // Spawns the item's prefab in the world with the given stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>
        /// This stub's tooltip holds only the description, quality, durability and weight. It
        /// ignores the crafting flag, world level, stack override and upgrade flag, whereas the
        /// game's tooltip also lists stats such as damage and armour.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool isUpgrade = false)
        {
            string text = item.m_shared.m_description;
            if (item.m_shared.m_maxQuality > 1) text += "\n$item_quality: " + qualityLevel;
            if (item.m_shared.m_useDurability) text += "\n$item_durability: " + Mathf.CeilToInt(item.m_durability);
            return text + "\n$item_weight: " + item.m_shared.m_weight;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Trophy, Tool, Shoulder, Utility }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public StatusEffect m_attackStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_questItem;
            public Vector2i m_trophyPos;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public HitData.DamageTypes m_damages;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_isDrink;
        }
    }
}

// The items a character, chest or grave holds, each in its own cell of a width × height grid.
public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public System.Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    // Each item by its prefab name, with its own state; Load rebuilds them from ObjectDB.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    /// <summary>
    /// This stub ignores matchWorldLevel and matches stacks by shared name and, when quality is not
    /// negative, by quality. In the game, the flag can also restrict the count to items of the
    /// current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private int FreeStackSpace(ItemDrop.ItemData item) => m_inventory
        .Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
        .Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        (stack < 0 ? item.m_stack : stack) <= FreeStackSpace(item) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;

    // Fills partial stacks of the same item first, then free cells; false when it doesn't all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData held in m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int moved = Mathf.Min(held.m_shared.m_maxStackSize - held.m_stack, item.m_stack);
            held.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData part = item;
            if (item.m_stack > item.m_shared.m_maxStackSize)
            {
                part = item.Clone();
                part.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= part.m_stack;
            }
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return true;
    }

    // Puts the item into the given cell, stacking on the same item or swapping is left to the caller.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    // Makes a new stack of the named item from the database; null when it is unknown or doesn't fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool worldLevelBased)
    {
        ItemDrop prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes the amount of the named item from the smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            bool moved = GetItemAt(item.m_gridPos.x, item.m_gridPos.y) == null && AddItem(item, item.m_gridPos) || AddItem(item);
            if (moved) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
    }

    private void Changed(bool items = true, bool layout = true) => m_onChanged?.Invoke();
}

// The database of every item, recipe and status effect, found by name or hash.
public partial class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_terrainOpsByHash.Clear();
        foreach (TerrainOp op in m_terrainOps) m_terrainOpsByHash[op.name.GetStableHashCode()] = op;
    }

    // Takes over the items and recipes of another database (the main menu's copy into the world's).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_recipes = other.m_recipes.ToList();
        m_StatusEffects = other.m_StatusEffects.ToList();
        m_terrainOps = other.m_terrainOps.ToList();
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public bool TryGetTerrainOp(int hash, out TerrainOp prefab) => m_terrainOpsByHash.TryGetValue(hash, out prefab);
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    // Each quality above the first needs one more station level.
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}
