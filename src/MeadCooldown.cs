/*
 * Adjusts EpicLoot's mead effects for meads that heal or restore stamina or eitr over time.
 * Initialize adds a postfix to ModifyMead that shortens the duration of such meads. It also adds a
 * prefix to the PotionEfficiencies consume postfix that lets that postfix run only for meads that
 * restore nothing over time.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

internal static class MeadCooldown
{
    internal static void Initialize()
    {
        MethodInfo consumed = AccessTools.Method(typeof(EpicLoot.Magic.MagicItemEffects.ModifyMeads), nameof(EpicLoot.Magic.MagicItemEffects.ModifyMeads.ModifyMead));
        MethodInfo restores = AccessTools.Method(AccessTools.Inner(AccessTools.Inner(AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Shards.PotionEfficiencies"), "PotionEfficacy"), "Player_ConsumeItem_Patch"), "Postfix");
        if (consumed == null || restores == null)
        {
            throw new System.InvalidOperationException("Epic Loot's mead effects moved.");
        }

        Harmony harmony = Plugin.HarmonyInstance;
        harmony.Patch(consumed, postfix: new HarmonyMethod(typeof(MeadCooldown), nameof(ShortenCooldown)));
        harmony.Patch(restores, prefix: new HarmonyMethod(typeof(MeadCooldown), nameof(LastingEffectsOnly)));
    }

    /// <summary>
    /// Looks up the ObjectDB prefab by name hash so that checks use the unmodified effect, falling
    /// back to the effect it was given.
    /// </summary>
    private static StatusEffect Prefab(StatusEffect effect) => ObjectDB.instance.GetStatusEffect(effect.NameHash()) ?? effect;
    private static bool Restores(StatusEffect effect) => effect is SE_Stats stats && (stats.m_healthOverTime > 0 || stats.m_staminaOverTime > 0 || stats.m_eitrOverTime > 0);

    private static void ShortenCooldown(StatusEffect original, ref StatusEffect __result)
    {
        Player player = Player.m_localPlayer;
        if (player == null || original == null || __result is not SE_Stats stats)
        {
            return;
        }

        StatusEffect default_effect = Prefab(original);
        if (!Restores(default_effect) || !player.HasActiveMagicEffect(EpicLoot.MagicEffectType.DecreaseMeadCooldown, out float reduction, 0.01f))
        {
            return;
        }

        // The duration comes from the prefab's ttl rather than the current one, so reductions do
        // not compound. A 120 s prefab with a reduction of 0.25 gives 90 s, and the clamp keeps
        // the result between 0 and the prefab value.
        float ttl = default_effect.m_ttl * Mathf.Clamp01(1 - reduction);
        if (Mathf.Approximately(stats.m_ttl, ttl))
        {
            return;
        }

        // The result is cloned before editing when it is the prefab or the caller's effect, so the
        // shorter ttl stays on this copy alone.
        if (stats == default_effect || stats == original)
        {
            __result = stats = (SE_Stats)stats.Clone();
        }

        stats.m_ttl = ttl;
    }

    private static bool LastingEffectsOnly(ItemDrop.ItemData item) => item?.m_shared?.m_consumeStatusEffect == null || !Restores(Prefab(item.m_shared.m_consumeStatusEffect));
}
