// Stand-in for the Epic Loot mod's core (its plugin, API, magic items and effect definitions):
// the mod can't be had here. A magic item is kept in its item's custom data, as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(PluginId, "Epic Loot", Version)]
    public partial class EpicLoot : BaseUnityPlugin
    {
        public const string PluginId = "randyknapp.mods.epicloot";
        // Older than 0.15.0, which has none of the enchantment fixes of its own, so every fix of
        // the plugin's applies. A test may replace PluginInfos' metadata to report another version.
        public const string Version = "0.14.9";

        // Items that wear down (weapons, armor, tools) can be enchanted, indestructible ones too.
        public static bool IsAllowedMagicItemType(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && MagicItemEffects.Indestructible.OriginallyUsesDurability(item);
        }
    }

    public static partial class API
    {
        internal sealed class InventoryProvider
        {
            internal Func<List<ItemDrop.ItemData>> Items;
            internal Func<string, int> Count;
            internal Func<string, int, int> Remove;
            internal Func<ItemDrop.ItemData, int, int> RemoveExact;
        }

        // Other places that hold items the enchanting table may use, by id.
        internal static readonly Dictionary<string, InventoryProvider> InventoryProviders = new Dictionary<string, InventoryProvider>();

        // A provider registered again under its id replaces the earlier one; one with a missing
        // part is refused.
        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> countItem,
            Func<string, int, int> removeItem, Func<ItemDrop.ItemData, int, int> removeExactItem)
        {
            if (string.IsNullOrEmpty(id) || items == null || countItem == null || removeItem == null || removeExactItem == null)
                return false;
            InventoryProviders[id] = new InventoryProvider { Items = items, Count = countItem, Remove = removeItem, RemoveExact = removeExactItem };
            return true;
        }
    }

    public static class MagicEffectType
    {
        public const string Riches = "Riches";
        public const string ModifyFireRate = "ModifyFireRate";
        public const string ModifyMagicFireRate = "ModifyMagicFireRate";
        public const string ModifyAttackSpeed = "ModifyAttackSpeed";
        public const string IncreaseRangedSkills = "IncreaseRangedSkills";
        public const string ModifyNoise = "ModifyNoise";
        public const string DecreaseMeadCooldown = "DecreaseMeadCooldown";
        public const string BountifulHarvest = "BountifulHarvest";
        public const string DoubleJump = "DoubleJump";
        public const string Indestructible = "Indestructible";
        public const string DoubleMagicShot = "DoubleMagicShot";
        public const string TripleBowShot = "TripleBowShot";
        public const string SpellSword = "SpellSword";
        public const string ModifyAttackEitrUse = "ModifyAttackEitrUse";
        public const string Quickdraw = "Quickdraw";
        public const string LuckyLoot = "LuckyLoot";
        public const string Luck = "Luck";
        public const string Glowing = "Glowing";
    }

    public partial class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    public partial class MagicItem
    {
        public readonly List<MagicItemEffect> Effects = new List<MagicItemEffect>();

        public bool HasEffect(string effectType) => Effects.Any(effect => Matches(effect, effectType, true));

        // exact false also counts the effect's variants, whose names start with it.
        public float GetTotalEffectValue(string effectType, float scale = 1.0f, bool exact = true)
        {
            return Effects.Where(effect => Matches(effect, effectType, exact)).Sum(effect => effect.EffectValue) * scale;
        }

        internal static bool Matches(MagicItemEffect effect, string effectType, bool exact)
        {
            return exact ? effect.EffectType == effectType : effect.EffectType.StartsWith(effectType, StringComparison.Ordinal);
        }

        // Text form kept in the item's custom data: "Type=Value;Type=Value".
        internal string Save() => string.Join(";", Effects.Select(effect => effect.EffectType + "=" + effect.EffectValue.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// The text read here is this stub's own "Type=Value" list. The mod stores a magic item in
        /// its own serialized form, so data saved by the mod cannot be read by this method.
        /// </summary>
        internal static MagicItem Load(string text)
        {
            var magicItem = new MagicItem();
            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=');
                magicItem.Effects.Add(new MagicItemEffect { EffectType = pair[0], EffectValue = float.Parse(pair[1], CultureInfo.InvariantCulture) });
            }
            return magicItem;
        }
    }

    public static partial class ItemDataExtensions
    {
        internal const string MagicItemKey = "EpicLoot.MagicItem";
        // Shard stones are the items whose name starts with this.
        public const string ShardStonePrefix = "$mod_epicloot_shardstone";

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(MagicItemKey, out var text) ? MagicItem.Load(text) : null;
        }

        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magicItem)
        {
            item.m_customData ??= new Dictionary<string, string>();
            item.m_customData[MagicItemKey] = magicItem.Save();
        }

        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagicItem() != null;

        public static bool HasMagicEffect(this ItemDrop.ItemData item, string effectType, bool exact)
        {
            var magicItem = item.GetMagicItem();
            return magicItem != null && magicItem.Effects.Any(effect => MagicItem.Matches(effect, effectType, exact));
        }

        public static bool IsShardStone(this ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_name != null && item.m_shared.m_name.StartsWith(ShardStonePrefix, StringComparison.Ordinal);
        }
    }

    // A player's active effects are those of the magic items they have equipped.
    public static partial class PlayerExtensions
    {
        public static float GetTotalActiveMagicEffectValue(this Player player, string effectType, float scale = 1.0f)
        {
            return player.GetInventory().GetEquippedItems().Select(item => item.GetMagicItem())
                .Where(magicItem => magicItem != null).Sum(magicItem => magicItem.GetTotalEffectValue(effectType, scale));
        }

        public static bool HasActiveMagicEffect(this Player player, string effectType)
        {
            return player.GetInventory().GetEquippedItems().Any(item => item.HasMagicEffect(effectType, true));
        }

        public static bool HasActiveMagicEffect(this Player player, string effectType, out float effectValue, float scale = 1.0f)
        {
            effectValue = player.GetTotalActiveMagicEffectValue(effectType, scale);
            return player.HasActiveMagicEffect(effectType);
        }
    }

    public partial class MagicItemEffectDefinition
    {
        public string Type;
        public MagicItemEffectRequirements Requirements;
        public Dictionary<string, float> Config;
        public float SelectionWeight = 1;
    }

    public static partial class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();

        // Epic Loot's definitions are read anew on load.
        public static void Initialize(List<MagicItemEffectDefinition> definitions)
        {
            AllDefinitions.Clear();
            foreach (var definition in definitions)
                AllDefinitions[definition.Type] = definition;
        }
    }

    public enum RequirementFailure { None, ItemType, ExclusiveSelf, ExclusiveEffectType }

    public partial class MagicItemEffectRequirements
    {
        public List<string> ExclusiveEffectTypes = new List<string>();
        public bool ExclusiveSelf;

        // Which roll asks (loot, augment, rune) is not told apart here; with item-type gating the
        // item must also be one that can be enchanted.
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, out RequirementFailure failure, out string conflict,
            string magicEffectType = null, bool lootRoll = false, bool augmentRoll = false, bool runeRoll = false, bool itemTypeGating = false)
        {
            failure = RequirementFailure.None;
            conflict = null;
            if (itemTypeGating && !EpicLoot.IsAllowedMagicItemType(itemData))
            {
                failure = RequirementFailure.ItemType;
                return false;
            }
            if (magicItem == null)
                return true;
            if (ExclusiveSelf && magicEffectType != null && magicItem.HasEffect(magicEffectType))
            {
                failure = RequirementFailure.ExclusiveSelf;
                conflict = magicEffectType;
                return false;
            }
            foreach (var type in ExclusiveEffectTypes ?? new List<string>())
            {
                if (magicItem.HasEffect(type))
                {
                    failure = RequirementFailure.ExclusiveEffectType;
                    conflict = type;
                    return false;
                }
            }
            return true;
        }
    }

    // The magic part of an item's tooltip.
    public partial class MagicTooltip(ItemDrop.ItemData item, MagicItem magicItem)
    {
        private static readonly StringBuilder text = new StringBuilder();
        private string magicColor = "#4DA6FF";

        /// <summary>
        /// Only the eitr-use line is built here. The mod's magic tooltip also lists the item's
        /// rarity, its effects and more.
        /// </summary>
        public string GetTooltip()
        {
            text.Clear();
            AddEitrUse();
            return text.ToString();
        }

        private void AddEitrUse()
        {
            var attack = item.m_shared.m_attack;
            if (attack.m_attackEitr <= 0)
                return;
            var eitr = (1 - magicItem.GetTotalEffectValue(MagicEffectType.ModifyAttackEitrUse, 0.01f, true)) * attack.m_attackEitr;
            text.Append($"\n$item_eitruse: <color={magicColor}>{eitr:0.#}</color>");
        }
    }

    // Picks items at random by their weights.
    public partial class WeightedRandomCollection<T>
    {
        private readonly List<T> items = new List<T>();
        private Func<T, float> weight;
        private bool removeOnSelect;

        public void Setup(List<T> list, Func<T, float> weightSelector, bool removeOnSelect)
        {
            items.Clear();
            items.AddRange(list);
            weight = weightSelector;
            this.removeOnSelect = removeOnSelect;
        }

        public T Roll()
        {
            var total = items.Sum(weight);
            if (items.Count == 0 || total <= 0)
                return default;
            var roll = UnityEngine.Random.value * total;
            var index = 0;
            for (; index < items.Count - 1; index++)
            {
                roll -= weight(items[index]);
                if (roll < 0)
                    break;
            }
            var chosen = items[index];
            if (removeOnSelect)
                items.RemoveAt(index);
            return chosen;
        }
    }
}
