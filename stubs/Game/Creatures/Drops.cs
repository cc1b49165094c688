// Stand-in for the game's loot: creature drops (CharacterDrop), drop tables (DropTable, DropOnDestroyed),
// items lying ready to pick (PickableItem), corpses (Ragdoll) and the trader's wares. The game itself can't
// be had here; rolls use the stand-in Random.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CharacterDrop
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    // Rolls each drop by its chance; the amount grows with the creature's level where the drop says so.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = drop.m_onePerPlayer ? Player.GetAllPlayers().Count : Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_onePerPlayer) amount *= level;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public void OnDeath() => DropItems(GenerateDropList(), m_character ? m_character.GetCenterPoint() : transform.position, 0.5f);

    // Spawns the drops around the point, in stacks as large as each item allows.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int max = item ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = drop.Value; left > 0; left -= max)
            {
                GameObject spawned = Object.Instantiate(drop.Key, centerPos + Random.insideUnitSphere * dropArea, Quaternion.identity);
                ItemDrop spawnedItem = spawned.GetComponent<ItemDrop>();
                if (spawnedItem) spawnedItem.m_itemData.m_stack = Mathf.Min(left, max);
            }
        }
    }
}

// A table of weighted drops: how many rolls, and which item each roll gives.
public partial class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        if (Random.value > m_dropChance) return result;
        List<DropData> pool = m_drops.Where(d => d.m_item).ToList();
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float pick = Random.Range(0f, pool.Sum(d => d.m_weight));
            DropData chosen = pool.Last();
            foreach (DropData data in pool)
            {
                if (pick < data.m_weight) { chosen = data; break; }
                pick -= data.m_weight;
            }
            int stack = Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(chosen.m_item);
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return result;
    }
}

// Drops its table's loot where the object is destroyed (a felled tree, a shot bird).
public partial class DropOnDestroyed
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed()
    {
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
            Object.Instantiate(item, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

// An item lying ready to be picked, such as a stone or a piece of flint.
public partial class PickableItem
{
    public ItemDrop m_itemPrefab;
    private int m_stack = 1;

    public int GetStackSize() => Mathf.Max(1, m_stack);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_itemPrefab) return false;
        ItemDrop.ItemData item = m_itemPrefab.m_itemData.Clone();
        item.m_stack = GetStackSize();
        item.m_dropPrefab = m_itemPrefab.gameObject;
        if (!character.GetInventory().AddItem(item)) return false;
        Object.Destroy(gameObject);
        return true;
    }
}

// A creature's body after death: it holds the creature's drops and lets them fall when it goes.
public partial class Ragdoll
{
    private List<KeyValuePair<GameObject, int>> m_drops;

    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        if (characterDrop) m_drops = characterDrop.GenerateDropList();
    }

    public void SpawnLoot(Vector3 center)
    {
        if (m_drops != null) CharacterDrop.DropItems(m_drops, center, 0.75f);
        m_drops = null;
    }
}

// A trader and the wares it offers; a ware needing a world key shows once the world has it.
public partial class Trader
{
    public class TradeItem
    {
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public int m_price;
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public string m_requiredGlobalKey = "";
        public EffectList m_levelUpEffect = new EffectList();
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    // The keys this world has reached (bosses defeated): the world's state, set by the game or a test.
    public static readonly HashSet<string> s_globalKeys = new HashSet<string>();

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || s_globalKeys.Contains(i.m_requiredGlobalKey)).ToList();
}
