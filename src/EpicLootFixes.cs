/*
 * Installs Harmony fixes for Epic Loot features, skipping those Epic Loot already handles. Enable
 * takes the caller's patch and run callbacks and picks the feature set from EpicLootHasFixes.
 * Riches works in two steps: the local player publishes its Riches total to its ZDO once a second,
 * and the drop-list hook sums those totals for players near the dead creature to size one extra
 * drop. Fire rate scales attack speed by the weapon's fire-rate effect.
 */
using EpicLoot;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvleNo
{
    static class EpicLootFixes
    {
        internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        internal static readonly AccessTools.FieldRef<SEMan, Character> StatusCharacter =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// The three item and jump features are patched either way; the other six classes and the
        /// Noise and Bountiful Harvest setup run only without Epic Loot's own fixes, while the mead
        /// cooldown fix always runs.
        /// </summary>
        internal static void Enable(Action<Type> patch, Action<string, Action> run)
        {
            var handled = EpicLootFeatures.EpicLootHasFixes;
            if (handled) Plugin.Log.LogInfo("Epic Loot fixes Riches, Fire Rate, +Ranged Skills, Noise, Indestructible armor, Bountiful Harvest and Quick Draw itself; EvleNo leaves those to it.");
            foreach (var feature in (handled
                ? new[] { typeof(BrokenIndestructibleItems), typeof(RepairedIndestructibleItems), typeof(NearGroundJumps) }
                : new[] { typeof(BrokenIndestructibleItems), typeof(RepairedIndestructibleItems), typeof(NearGroundJumps),
                    typeof(RichesRoll), typeof(RichesTotal), typeof(FireRate), typeof(RangedSkills), typeof(ArmorDurabilityProtection), typeof(CrossbowReload) }))
                patch(feature);
            if (!handled) run("Noise fix", NoiseReduction.Initialize);
            run("Meads Cooldown fix", MeadCooldown.Initialize);
            if (!handled) run("Bountiful Harvest fix", BountifulHarvestPicks.Initialize);
        }
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.Riches_CharacterDrop_GenerateDropList_Patch), "Postfix")]
    static class RichesRoll
    {
        internal static readonly int TotalKey = "EvleNo.Riches".GetStableHashCode();
        const float Radius = 100f;

        /// <summary>
        /// Returning false always skips Epic Loot's own Riches postfix, so this replaces it.
        /// </summary>
        static bool Prefix(CharacterDrop __0, ref List<KeyValuePair<GameObject, int>> __1)
        {
            if (__0 == null || __1 == null) return false;
            var players = new List<Player>();
            Player.GetPlayersInRange(__0.transform.position, Radius, players);
            var total = 0f;
            foreach (var player in players)
            {
                var view = EpicLootFixes.CharacterView(player);
                if (view != null && view.IsValid()) total += view.GetZDO().GetFloat(TotalKey, 0f);
            }
            // The summed total divided by 100 sets both chance and scale: a total of 50 drops with
            // 50% chance, while 250 always drops with a target up to 250.
            var average = total / 100f;
            if (average <= 0f || (average < 1f && UnityEngine.Random.value >= average)) return false;
            var table = EpicLoot.MagicItemEffects.Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
            // An empty table is rebuilt once; if it is still empty nothing drops.
            if (table.Count == 0)
            {
                EpicLoot.MagicItemEffects.Riches_CharacterDrop_GenerateDropList_Patch.UpdateRichesOnEffectSetup();
                table = EpicLoot.MagicItemEffects.Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
                if (table.Count == 0) return false;
            }
            // A random entry's value divides the target into a count. Example: target 120 on an
            // entry worth 50 gives 2.4, rounded to 2; on an entry worth 200 it gives 0.6, so the
            // cheapest entry is used instead, and one worth 10 gives 12.
            var target = UnityEngine.Random.value * 100f * Mathf.Max(1f, average);
            var roll = table.ElementAt(UnityEngine.Random.Range(0, table.Count));
            var fractional = target / roll.Value;
            var amount = fractional < 1f ? 0 : Mathf.RoundToInt(fractional);
            var item = roll.Key;
            var lowest = EpicLoot.MagicItemEffects.Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry;
            if (amount == 0 && lowest.Key != null)
            {
                amount = Mathf.RoundToInt(target / lowest.Value);
                item = lowest.Key;
            }
            if (amount >= 1) __1.Add(new KeyValuePair<GameObject, int>(item, amount));
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class RichesTotal
    {
        /// <summary>
        /// Shared across instances, but only the local player gets past the check.
        /// </summary>
        static float nextCheck;

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            var view = EpicLootFixes.CharacterView(__instance);
            if (view == null || !view.IsValid()) return;
            var value = __instance.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.Riches);
            var zdo = view.GetZDO();
            // Writes only on change, avoiding a ZDO update every second.
            if (zdo.GetFloat(RichesRoll.TotalKey, 0f) != value) zdo.Set(RichesRoll.TotalKey, value);
        }
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.ModifyAttackSpeed_ApplyAnimationHandler_Patch), "ModifyAttackSpeed")]
    static class FireRate
    {
        static string EffectFor(ItemDrop.ItemData weapon)
        {
            if (weapon == null) return null;
            // Bows use the ranged fire-rate effect and Elemental or Blood Magic weapons the magic
            // one; any other weapon leaves the result unchanged.
            if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return EpicLoot.MagicEffectType.ModifyFireRate;
            var skill = weapon.m_shared.m_skillType;
            return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic ? EpicLoot.MagicEffectType.ModifyMagicFireRate : null;
        }

        static void Postfix(Character character, ref double __result)
        {
            if (!(character is Player player) || !player.InAttack()) return;
            var effect = EffectFor(EpicLootFixes.CurrentAttack(player)?.GetWeapon());
            // If the effect total with the 0.01 scale comes back as 0.2, the attack speed result
            // is multiplied by 1.2.
            if (effect != null) __result *= 1.0 + player.GetTotalActiveMagicEffectValue(effect, 0.01f);
        }
    }
}
