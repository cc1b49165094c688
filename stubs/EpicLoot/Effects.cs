// Stand-in for the Epic Loot mod's enchantment effects and shard sockets: the mod can't be had
// here. Each hook does its effect's plain work when called, as the mod's patch on the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot.MagicItemEffects
{
    public static partial class Spellsword
    {
        // A spellsword attack costs its stamina again in eitr.
        public static float GetAdditionalSpellswordAttackEitr(float attackStamina) => attackStamina;
    }

    public static partial class MultiShot
    {
        // Fires the extra projectiles of Triple Bow Shot (two) and Double Magic Shot (one).
        public static void Attack_OnAttackTrigger_Prefix(Attack __instance)
        {
            var weapon = __instance.GetWeapon();
            if (weapon == null || !__instance.m_attackProjectile)
                return;
            var extra = weapon.HasMagicEffect(MagicEffectType.TripleBowShot, true) ? 2 : weapon.HasMagicEffect(MagicEffectType.DoubleMagicShot, true) ? 1 : 0;
            for (var i = 0; i < extra; i++)
                UnityEngine.Object.Instantiate(__instance.m_attackProjectile);
        }
    }

    public static partial class ModifyWithLowHealth
    {
        private const float LowHealth = 0.3f;

        // Hands on the effect, and its low-health variant while the player's health is low.
        public static void Apply(Player player, string effectType, Action<string> apply)
        {
            apply(effectType);
            if (player.GetHealthPercentage() < LowHealth)
                apply(effectType + "LowHealth");
        }
    }

    // An indestructible item stops using durability; whether it used it before is kept with it.
    public static partial class Indestructible
    {
        private const string OriginalKey = "EpicLoot.UsesDurability";

        public static void Sync(ItemDrop.ItemData item)
        {
            if (!item.HasMagicEffect(MagicEffectType.Indestructible, true))
            {
                Revert(item);
                return;
            }
            item.m_customData ??= new Dictionary<string, string>();
            if (!item.m_customData.ContainsKey(OriginalKey))
                item.m_customData[OriginalKey] = item.m_shared.m_useDurability.ToString();
            item.m_shared.m_useDurability = false;
        }

        public static bool OriginallyUsesDurability(ItemDrop.ItemData item)
        {
            return item.m_customData != null && item.m_customData.TryGetValue(OriginalKey, out var used) ? bool.Parse(used) : item.m_shared.m_useDurability;
        }

        public static void Revert(ItemDrop.ItemData item)
        {
            if (item.m_customData == null || !item.m_customData.TryGetValue(OriginalKey, out var used))
                return;
            item.m_shared.m_useDurability = bool.Parse(used);
            item.m_customData.Remove(OriginalKey);
        }
    }

    // Riches adds valuables to a creature's drops, worth the local player's Riches value.
    public static partial class Riches_CharacterDrop_GenerateDropList_Patch
    {
        // Item prefab names and what each is worth.
        private static readonly Dictionary<string, int> Values = new Dictionary<string, int> { { "Coins", 1 }, { "Amber", 5 }, { "Ruby", 20 } };

        public static readonly Dictionary<GameObject, int> RichesTable = new Dictionary<GameObject, int>();
        public static KeyValuePair<GameObject, int> LowestCostEntry;

        public static void UpdateRichesOnEffectSetup()
        {
            RichesTable.Clear();
            foreach (var entry in Values)
            {
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
                if (prefab)
                    RichesTable[prefab] = entry.Value;
            }
            LowestCostEntry = RichesTable.OrderBy(entry => entry.Value).FirstOrDefault();
        }

        public static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            var player = Player.m_localPlayer;
            var riches = player ? player.GetTotalActiveMagicEffectValue(MagicEffectType.Riches) : 0;
            if (riches <= 0 || __result == null)
                return;
            if (RichesTable.Count == 0)
                UpdateRichesOnEffectSetup();
            if (LowestCostEntry.Key)
                __result.Add(new KeyValuePair<GameObject, int>(LowestCostEntry.Key, Mathf.Max(1, Mathf.RoundToInt(riches / LowestCostEntry.Value))));
        }
    }

    public static partial class ModifyAttackSpeed_ApplyAnimationHandler_Patch
    {
        public static double ModifyAttackSpeed(Character character, double speed)
        {
            return character is Player player ? speed * (1 + player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyAttackSpeed, 0.01f)) : speed;
        }
    }

    public static partial class AddSkillLevel_Skills_GetSkillFactor_Patch
    {
        // The levels the player's "Add<skill>Skill" effects give to a skill.
        public static int SkillIncrease(Player player, Skills.SkillType skillType)
        {
            return (int)player.GetTotalActiveMagicEffectValue("Add" + skillType + "Skill");
        }
    }

    public static partial class Quickdraw_Player_GetWeaponLoadingTime
    {
        // Shortens the weapon's loading time by the player's Quickdraw share, from the quicker of
        // the weapon's two attacks.
        public static void Postfix(ItemDrop.ItemData item, ref float __result)
        {
            var player = Player.m_localPlayer;
            var reduction = player ? player.GetTotalActiveMagicEffectValue(MagicEffectType.Quickdraw, 0.01f) : 0;
            if (reduction <= 0)
                return;
            __result = Mathf.Min(item.m_shared.m_attack.m_reloadTime, item.m_shared.m_secondaryAttack.m_reloadTime) * (1 - reduction);
        }
    }

    public static partial class ModifyNoise
    {
        public static partial class ModifyNoise_SEMan_ModifyNoise_Patch
        {
            // The local player's noise shrinks by their Noise share.
            public static void Postfix(SEMan __instance, ref float noise)
            {
                var player = Player.m_localPlayer;
                if (player && player.GetSEMan() == __instance)
                    noise *= 1 - Mathf.Clamp01(player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyNoise, 0.01f));
            }
        }
    }
}

namespace EpicLoot.MagicItemEffects.Shards
{
    public static partial class BountifulHarvest
    {
        public static partial class Pickable_Interact_Patch
        {
            // A pick by the local player drops one more item, by the player's Bountiful Harvest
            // chance.
            public static void Postfix(Pickable __instance, Humanoid character, bool repeat)
            {
                if (repeat || !(character is Player player) || player != Player.m_localPlayer || !__instance.m_itemPrefab)
                    return;
                if (UnityEngine.Random.value < player.GetTotalActiveMagicEffectValue(MagicEffectType.BountifulHarvest, 0.01f))
                    UnityEngine.Object.Instantiate(__instance.m_itemPrefab, __instance.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }

    // Lucky Loot multiplies a creature's drops, by the chance of the best Lucky Loot value of the
    // players near it, and leaves what it did pending for the magic item rolls.
    public static partial class LuckyLoot
    {
        private const float Range = 50;

        private static CharacterDrop _pendingOwner;
        private static int _pendingRolls;
        private static float _pendingStamp;

        private static float BestNearbyValue(Vector3 position)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(position, Range, players);
            return players.Select(player => player.GetTotalActiveMagicEffectValue(MagicEffectType.LuckyLoot)).DefaultIfEmpty(0).Max();
        }

        // Drops are doubled, and tripled from a value of 100.
        private static int Multiplier(float value) => 2 + Mathf.FloorToInt(value / 100f);

        public static partial class LuckyLoot_CharacterDrop_GenerateDropList_Patch
        {
            public static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                var value = BestNearbyValue(__instance.transform.position);
                if (value <= 0 || __result == null || UnityEngine.Random.value >= value * 0.01f)
                    return;
                var multiplier = Multiplier(value);
                __result = __result.Select(drop => new KeyValuePair<GameObject, int>(drop.Key, drop.Value * multiplier)).ToList();
                _pendingOwner = __instance;
                _pendingRolls = multiplier - 1;
                _pendingStamp = Time.time;
            }
        }
    }
}

namespace EpicLoot.Magic.MagicItemEffects
{
    public static partial class ModifyMeads
    {
        // The status effect a mead gives; Epic Loot's own mead changes are not made here, so it is
        // the mead's own.
        public static StatusEffect ModifyMead(StatusEffect original) => original;
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Shards
{
    public static partial class PotionEfficiencies
    {
        public static partial class PotionEfficacy
        {
            public static partial class Player_ConsumeItem_Patch
            {
                // A mead the player just drank lasts longer by their Potion Efficacy share.
                public static void Postfix(Player __instance, ItemDrop.ItemData item)
                {
                    var effect = item?.m_shared?.m_consumeStatusEffect;
                    var bonus = effect ? __instance.GetTotalActiveMagicEffectValue("PotionEfficacy", 0.01f) : 0;
                    var active = bonus > 0 ? __instance.GetSEMan().GetStatusEffects().Find(status => status.NameHash() == effect.NameHash()) : null;
                    if (active)
                        active.m_ttl *= 1 + bonus;
                }
            }
        }
    }
}

namespace EpicLoot.ShardStones
{
    // Whether a shard's effect may go into an item, by the effect's requirements.
    public static partial class ShardSocketManager
    {
        private static MagicItemEffectRequirements Requirements(string effectType)
        {
            return MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effectType, out var definition) ? definition.Requirements : null;
        }

        public static bool CanSocket(ItemDrop.ItemData item, string effectType)
        {
            var requirements = Requirements(effectType);
            return requirements == null || requirements.CheckRequirements(item, item.GetMagicItem(), out _, out _, effectType, false, false, false, false);
        }

        // Whether a shard of one effect may sit on the item beside a shard of another.
        public static bool CanCoexist(ItemDrop.ItemData item, string effectType, string otherEffectType)
        {
            var requirements = Requirements(effectType);
            var other = new MagicItem();
            other.Effects.Add(new MagicItemEffect { EffectType = otherEffectType });
            return requirements == null || requirements.CheckRequirements(item, other, out _, out _, effectType, false, false, false, false);
        }
    }
}
