// Stand-in for the Epic Loot mod's enchanting table and its sacrifice panel: the mod can't be had
// here. No interface is drawn: the panel holds its lists, and a test picks what is selected.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;

namespace EpicLoot.CraftingV2
{
    public partial class EnchantingUIController : MonoBehaviour
    {
        // What a sacrifice gives, one for each item given.
        public const string SacrificeProduct = "EnchantingDust";

        // Magic items, trophies and shard stones of the local player and of the other
        // inventories registered with Epic Loot.
        public static List<InventoryItemListElement> GetSacrificeItems()
        {
            var player = Player.m_localPlayer;
            var items = player ? player.GetInventory().GetAllItems().ToList() : new List<ItemDrop.ItemData>();
            foreach (var provider in API.InventoryProviders.Values)
                items.AddRange(provider.Items());
            return items.Where(item => item.IsMagic() || item.IsShardStone() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                .Select(item => new InventoryItemListElement { Item = item, Amount = item.m_stack }).ToList();
        }

        public static List<InventoryItemListElement> GetSacrificeProducts(List<Tuple<ItemDrop.ItemData, int>> items)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(SacrificeProduct) : null;
            var products = new List<InventoryItemListElement>();
            if (!prefab)
                return products;
            foreach (var entry in items)
                products.Add(new InventoryItemListElement { Item = prefab.GetComponent<ItemDrop>().m_itemData, Amount = entry.Item2 });
            return products;
        }

        // Pays a cost (enchanting, augmenting, upgrading) of the named material: from the local
        // player's inventory first, then from the other registered inventories. Nothing is taken
        // when they don't hold enough together.
        public static bool TakeCost(string itemName, int amount)
        {
            var inventory = Player.m_localPlayer.GetInventory();
            var own = inventory.CountItems(itemName);
            if (own + API.InventoryProviders.Values.Sum(provider => provider.Count(itemName)) < amount)
                return false;
            inventory.RemoveItem(itemName, Mathf.Min(own, amount));
            amount -= Mathf.Min(own, amount);
            foreach (var provider in API.InventoryProviders.Values)
                amount -= amount > 0 ? provider.Remove(itemName, amount) : 0;
            return true;
        }
    }
}

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature { Sacrifice }

    public partial class InventoryItemListElement
    {
        public ItemDrop.ItemData Item;
        public int Amount;
    }

    public partial class MultiSelectItemList : MonoBehaviour
    {
        public UnityEngine.UI.Toggle SelectAllToggle;
        public List<InventoryItemListElement> Items = new List<InventoryItemListElement>();
        public List<InventoryItemListElement> Selected = new List<InventoryItemListElement>();
    }

    public partial class EnchantBonus : MonoBehaviour
    {
        public void Show() => gameObject.SetActive(true);
    }

    public partial class EnchantingTable : MonoBehaviour
    {
        // Each feature's values at the table's current upgrade.
        public readonly Dictionary<EnchantingFeature, Tuple<float, float>> FeatureValues = new Dictionary<EnchantingFeature, Tuple<float, float>>();

        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature)
        {
            return FeatureValues.TryGetValue(feature, out var value) ? value : Tuple.Create(float.NaN, float.NaN);
        }
    }

    public partial class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;
        public EnchantingTable SourceTable;

        private void Awake() => instance = this;

        // Plays the bonus sound: there is no audio here.
        public void PlayEnchantBonusSFX() { }
    }

    public partial class SacrificeUI : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems;
        public EnchantBonus BonusPanel;

        public void OnEnable() => RefreshAvailableItems();

        private void RefreshAvailableItems()
        {
            if (!AvailableItems)
                return;
            AvailableItems.Items = EnchantingUIController.GetSacrificeItems();
            AvailableItems.Selected.Clear();
        }

        // Gives the selected items up for the products; by the table's Sacrifice chance (a
        // percentage) the products are doubled.
        public void SacrificeItems()
        {
            var selected = AvailableItems.Selected.Select(element => Tuple.Create(element.Item, element.Amount)).ToList();
            var products = EnchantingUIController.GetSacrificeProducts(selected);
            var chance = EnchantingTableUI.instance.SourceTable.GetFeatureCurrentValue(EnchantingFeature.Sacrifice);
            if (UnityEngine.Random.Range(0f, 100f) < chance.Item1)
            {
                foreach (var product in products)
                    product.Amount *= 2;
                EnchantingTableUI.instance.PlayEnchantBonusSFX();
                if (BonusPanel)
                    BonusPanel.Show();
            }
            var inventory = Player.m_localPlayer.GetInventory();
            foreach (var entry in selected)
            {
                if (inventory.ContainsItem(entry.Item1))
                    inventory.RemoveItem(entry.Item1, entry.Item2);
                else
                    API.InventoryProviders.Values.Any(provider => provider.RemoveExact(entry.Item1, entry.Item2) > 0);
            }
            foreach (var product in products)
            {
                var item = product.Item.Clone();
                item.m_stack = product.Amount;
                inventory.AddItem(item);
            }
            RefreshAvailableItems();
        }
    }
}
