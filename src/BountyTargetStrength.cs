/*
 * Makes StarLevelSystem treat bounty creatures as ordinary creatures while keeping Epic Loot's
 * bounty health. Setup finds StarLevelSystem's cache, attribute enum and creature methods by
 * reflection and stops with an error if any shape differs. While the wrapped methods run, m_boss
 * is cleared on characters whose ZDO holds a bounty id, and a finalizer sets it back. After
 * StarLevelSystem writes persisted or per-entry stat overrides into a cache entry, that entry's
 * base health modifier is overwritten with the bounty's own.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using EpicLoot.Adventure;
using HarmonyLib;

namespace EvleNo;

static class BountyTargetStrength
{
    /// <summary>
    /// Delegate to Epic Loot's bounty health multiplier, given whether the creature is an add.
    /// </summary>
    static readonly Func<BountyInfo, bool, float> HealthModifier = AccessTools.MethodDelegate<Func<BountyInfo, bool, float>>(
        AccessTools.Method(typeof(BountyTarget), "GetMaxHealthModifier"), null, true);
    static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    /// <summary>
    /// Cache-entry property holding a dictionary keyed by creature base attribute; baseHealth is
    /// the BaseHealth key in it.
    /// </summary>
    static PropertyInfo baseValueModifiers;
    static object baseHealth;

    internal static void Initialize()
    {
        var assembly = Chainloader.PluginInfos[EpicLootFeatures.StarLevelSystemId].Instance.GetType().Assembly;
        var composite = assembly.GetType("StarLevelSystem.Data.CompositeLazyCache", true);
        var cacheEntry = AccessTools.Method(composite, "GetCacheEntry", new[] { typeof(Character) })?.ReturnType;
        baseValueModifiers = AccessTools.Property(cacheEntry, "CreatureBaseValueModifiers");
        var attribute = assembly.GetType("StarLevelSystem.common.DataObjects+CreatureBaseAttribute");
        baseHealth = attribute != null && Enum.IsDefined(attribute, "BaseHealth") ? Enum.Parse(attribute, "BaseHealth") : null;
        var healthFactor = AccessTools.Method(assembly.GetType("StarLevelSystem.modules.Damage.DamagePatches+ModifyDamagePerLevel"), "DetermineDamageFactor", new[] { typeof(Character) });
        if (cacheEntry == null || baseValueModifiers == null || baseHealth == null || healthFactor?.ReturnType != typeof(float))
            throw new InvalidOperationException("StarLevelSystem's creature cache or damage factor changed.");

        var overrides = assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureStatOverrides", true);
        var modifiers = assembly.GetType("StarLevelSystem.modules.Modifiers.CreatureModifiers");
        var persist = AccessTools.Method(composite, "ApplyPersistedStatOverrides", new[] { typeof(ZDO), cacheEntry });
        var wrappedEntries = new[]
        {
            AccessTools.Method(composite, "GetAndSetLocalCache"), healthFactor,
            AccessTools.Method(modifiers, "SelectModifiersForCreature"), AccessTools.Method(modifiers, "TryRollEvolutionModifier"),
            AccessTools.Method(assembly.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection"), "GetMaxCreatureLevel"),
            AccessTools.Method(overrides, "Apply")
        };
        // SetInEntry may be overloaded; only the four-parameter one starting with a Character is
        // taken, and more than one match throws.
        var overrideEntry = AccessTools.GetDeclaredMethods(overrides)
            .SingleOrDefault(method => method.Name == "SetInEntry" && method.GetParameters().Length == 4
                && method.GetParameters()[0].ParameterType == typeof(Character));
        // Every wrapped method must take the Character first, because AsOrdinary and AsBoss bind
        // it as __0.
        if (persist == null || overrideEntry == null || wrappedEntries.Any(method => method == null
            || method.GetParameters().FirstOrDefault()?.ParameterType != typeof(Character)))
            throw new InvalidOperationException("StarLevelSystem's creature stats changed.");

        var harmony = Plugin.HarmonyInstance;
        var self = typeof(BountyTargetStrength);
        harmony.Patch(persist, postfix: new HarmonyMethod(self, nameof(RestoreBonus)));
        harmony.Patch(overrideEntry, postfix: new HarmonyMethod(self, nameof(RestoreStatBonus)));
        foreach (var entry in wrappedEntries)
            harmony.Patch(entry, prefix: new HarmonyMethod(self, nameof(AsOrdinary)),
                finalizer: new HarmonyMethod(self, nameof(AsBoss)));
    }

    static void RestoreStatBonus(Character __0, object __1)
    {
        RestoreBonus(__0 ? CharacterView(__0)?.GetZDO() : null, __1);
    }

    /// <summary>
    /// Acts only with BountyNormalScaling on and for a ZDO with readable bounty info; a modifier
    /// value that is not a dictionary is left alone.
    /// </summary>
    static void RestoreBonus(ZDO __0, object __1)
    {
        BountyInfo info;
        if (!Plugin.BountyNormalScaling.Value || __0 == null || __1 == null || !BountyCreature.TryRead(__0, out info)) return;
        if (baseValueModifiers.GetValue(__1) is System.Collections.IDictionary values)
            values[baseHealth] = HealthModifier(info, __0.GetBool(BountyCreature.IsAddKey));
    }

    /// <summary>
    /// __state is true only when this call cleared m_boss, so AsBoss never sets it on creatures
    /// that were not bosses or had no bounty id.
    /// </summary>
    static void AsOrdinary(Character __0, out bool __state)
    {
        __state = false;
        if (!Plugin.BountyNormalScaling.Value || __0 == null || !__0.m_boss) return;
        var view = CharacterView(__0);
        var zdo = view != null ? view.GetZDO() : null;
        __state = zdo?.GetString(BountyCreature.IdKey)?.Length > 0;
        if (__state) __0.m_boss = false;
    }

    static void AsBoss(Character __0, bool __state)
    {
        if (__state) __0.m_boss = true;
    }
}
