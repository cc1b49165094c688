/*
 * Extends EpicLoot's skill increase so that Bows and Crossbows also gain the summed
 * IncreaseRangedSkills value, truncated to whole levels, so 2.7 adds 2.
 */
using HarmonyLib;

namespace EvleNo;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch), nameof(EpicLoot.MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease))]
internal static class RangedSkills
{
    private static void Postfix(Player player, Skills.SkillType skillType, ref int __result)
    {
        if (player != null && (skillType == Skills.SkillType.Bows || skillType == Skills.SkillType.Crossbows))
        {
            __result += (int)player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.IncreaseRangedSkills, 1f);
        }
    }
}
