// Stand-in for the Epic Loot mod's loot: its loot tables and roller, and its hooks on the game's
// deaths, corpses, chests and equipment looks. The mod can't be had here; the hooks are reached
// by calling them, as the mod's patches would be.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public partial class LootDrop
    {
        // An item prefab, an item set's name, or "table.level" for another table's loot.
        public string Item;
        public float Weight = 1;
    }

    public partial class LootItemSet
    {
        public string Name;
        public List<LootDrop> Loot = new List<LootDrop>();
    }

    public partial class LootTable
    {
        public string Object;
        // How many drops one roll gives.
        public int Drops = 1;
        public List<LootDrop> Loot = new List<LootDrop>();
        public Dictionary<int, List<LootDrop>> LeveledLoot = new Dictionary<int, List<LootDrop>>();
    }

    public static partial class LootRoller
    {
        private const float LuckRange = 25;

        public static readonly Dictionary<string, List<LootTable>> LootTables = new Dictionary<string, List<LootTable>>();
        public static readonly Dictionary<string, LootItemSet> ItemSets = new Dictionary<string, LootItemSet>();

        public static List<LootTable> GetLootTable(string objectName)
        {
            return LootTables.TryGetValue(objectName, out var tables) ? tables : new List<LootTable>();
        }

        // A level without loot of its own falls back to the nearest level below it, then to the
        // table's plain loot.
        public static List<LootDrop> GetLootForLevel(LootTable lootTable, int level, bool useNearestLowerLevel)
        {
            if (lootTable.LeveledLoot.TryGetValue(level, out var loot))
                return loot;
            if (useNearestLowerLevel)
            {
                var lower = lootTable.LeveledLoot.Keys.Where(key => key < level).DefaultIfEmpty(int.MinValue).Max();
                if (lower != int.MinValue)
                    return lootTable.LeveledLoot[lower];
            }
            return lootTable.Loot;
        }

        // The best Luck value among the players near the point, as a fraction.
        public static float GetLuckFactor(Vector3 fromPoint)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(fromPoint, LuckRange, players);
            return players.Select(player => player.GetTotalActiveMagicEffectValue(MagicEffectType.Luck, 0.01f)).DefaultIfEmpty(0).Max();
        }

        // Item sets and table references are rolled until an item is reached, or only once with
        // oneStep. Luck acts later, on the item's enchantment.
        public static LootDrop ResolveLootDrop(LootDrop lootDrop, float luckFactor, bool oneStep)
        {
            while (lootDrop != null)
            {
                List<LootDrop> choices;
                var parts = lootDrop.Item.Split('.');
                if (ItemSets.TryGetValue(lootDrop.Item, out var set))
                    choices = set.Loot;
                else if (parts.Length == 2 && int.TryParse(parts[1], out var level))
                    choices = GetLootTable(parts[0]).SelectMany(table => GetLootForLevel(table, level, true)).ToList();
                else
                    return lootDrop;
                var pool = new WeightedRandomCollection<LootDrop>();
                pool.Setup(choices, drop => drop.Weight, false);
                lootDrop = pool.Roll();
                if (oneStep)
                    break;
            }
            return lootDrop;
        }

        public static List<GameObject> RollLootTableAndSpawnObjects(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint)
        {
            var results = new List<GameObject>();
            var luckFactor = GetLuckFactor(dropPoint);
            foreach (var table in lootTables)
            {
                var pool = new WeightedRandomCollection<LootDrop>();
                pool.Setup(GetLootForLevel(table, level, true), drop => drop.Weight, false);
                for (var i = 0; i < table.Drops; i++)
                {
                    var drop = ResolveLootDrop(pool.Roll(), luckFactor, false);
                    if (drop != null)
                        SpawnNormalItem(drop, objectName, dropPoint, luckFactor, true, results);
                }
            }
            return results;
        }

        // Spawns the drop's item; with rollMagic, an item that can be enchanted gets one effect,
        // and a second one by luck, each worth its definition's "Value" (1 without one).
        public static void SpawnNormalItem(LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor, bool rollMagic, List<GameObject> output)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(lootDrop.Item) : null;
            if (!prefab)
                return;
            var spawned = Object.Instantiate(prefab, dropPoint, Quaternion.identity);
            var itemDrop = spawned.GetComponent<ItemDrop>();
            if (rollMagic && itemDrop && EpicLoot.IsAllowedMagicItemType(itemDrop.m_itemData))
            {
                itemDrop.m_itemData = itemDrop.m_itemData.Clone();
                var magicItem = new MagicItem();
                var count = Random.value < luckFactor ? 2 : 1;
                var pool = new WeightedRandomCollection<MagicItemEffectDefinition>();
                pool.Setup(MagicItemEffectDefinitions.AllDefinitions.Values.ToList(), definition => definition.SelectionWeight, true);
                for (var i = 0; i < count; i++)
                {
                    var definition = pool.Roll();
                    if (definition != null && (definition.Requirements == null
                        || definition.Requirements.CheckRequirements(itemDrop.m_itemData, magicItem, out _, out _, definition.Type, true)))
                        magicItem.Effects.Add(new MagicItemEffect { EffectType = definition.Type, EffectValue = definition.Config != null && definition.Config.TryGetValue("Value", out var value) ? value : 1 });
                }
                itemDrop.m_itemData.SaveMagicItem(magicItem);
            }
            output.Add(spawned);
        }
    }

    // Rolls a dead creature's Epic Loot tables where it fell.
    public static partial class EpicLootDropsHelper
    {
        public static List<GameObject> OnCharacterDeath(string characterName, int level, Vector3 dropPoint)
        {
            var lootTables = LootRoller.GetLootTable(characterName);
            if (lootTables.Count == 0)
                return new List<GameObject>();
            return LootRoller.RollLootTableAndSpawnObjects(lootTables, level, characterName, dropPoint);
        }
    }

    // A creature without a corpse drops its loot as it dies.
    public static partial class CharacterDrop_OnDeath_Patch
    {
        public static void Postfix(CharacterDrop __instance)
        {
            var character = __instance.GetComponent<Character>();
            if (character)
                EpicLootDropsHelper.OnCharacterDeath(Utils.GetPrefabName(character.gameObject), character.GetLevel(), character.transform.position);
        }
    }

    // A creature with a corpse leaves its name and level on it, and the corpse drops the loot.
    public static partial class Ragdoll_Setup_Patch
    {
        internal static readonly int CreatureKey = "EpicLoot.Creature".GetStableHashCode();
        internal static readonly int LevelKey = "EpicLoot.Level".GetStableHashCode();

        public static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            var view = __instance.GetComponent<ZNetView>();
            var character = characterDrop ? characterDrop.GetComponent<Character>() : null;
            if (!view || !view.IsValid() || !character)
                return;
            view.GetZDO().Set(CreatureKey, Utils.GetPrefabName(character.gameObject));
            view.GetZDO().Set(LevelKey, character.GetLevel());
        }
    }

    public static partial class Ragdoll_SpawnLoot_Patch
    {
        public static void Postfix(Ragdoll __instance, Vector3 center)
        {
            var view = __instance.GetComponent<ZNetView>();
            var creature = view && view.IsValid() ? view.GetZDO().GetString(Ragdoll_Setup_Patch.CreatureKey, "") : "";
            if (creature.Length > 0)
                EpicLootDropsHelper.OnCharacterDeath(creature, view.GetZDO().GetInt(Ragdoll_Setup_Patch.LevelKey, 1), center);
        }
    }

    // After a chest loads, its magic items are brought up to date.
    public static partial class Container_Load_Patch
    {
        public static void Postfix(Container __instance)
        {
            foreach (var item in __instance.GetInventory().GetAllItems())
                if (item.IsMagic())
                    MagicItemEffects.Indestructible.Sync(item);
        }
    }

    // The effects shown on equipped magic items. No rendering here: an effect is a child object
    // of the player named after it, and a texture override is a child of the item's instance.
    public static partial class VisEquipment_Patch
    {
        private const string LegendaryLook = "Legendary texture";

        public static string GetEquipFxName(ItemDrop.ItemData itemData)
        {
            var magicItem = itemData.GetMagicItem();
            return magicItem == null ? null : magicItem.HasEffect(MagicEffectType.Glowing) ? "GlowingAura" : "EnchantedAura";
        }

        public static void RefreshPlayerFx(Player player)
        {
            foreach (var child in player.transform.Cast<Transform>().ToList())
                if (child.name.StartsWith("Fx ", System.StringComparison.Ordinal))
                    Object.DestroyImmediate(child.gameObject);
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                var fx = GetEquipFxName(item);
                if (fx != null)
                    new GameObject("Fx " + fx).transform.SetParent(player.transform, false);
            }
        }

        // Legendary items, those with more than one effect here, get their own look.
        public static void SetTextureOverrides(GameObject itemInstance, ItemDrop.ItemData itemData)
        {
            if (itemInstance && itemData.GetMagicItem()?.Effects.Count > 1 && !itemInstance.transform.Find(LegendaryLook))
                new GameObject(LegendaryLook).transform.SetParent(itemInstance.transform, false);
        }
    }
}
