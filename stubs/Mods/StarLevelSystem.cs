// Stand-in for the StarLevelSystem mod (creature levels, modifiers, per-level stats and its own
// loot tables): the mod can't be had here. Each creature's rolled state is kept in a cache entry;
// bosses are never levelled, modified or scaled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using StarLevelSystem.common;
using StarLevelSystem.modules.CreatureSetup;
using StarLevelSystem.modules.LevelSystem;
using StarLevelSystem.modules.Modifiers;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.9.0")]
    public partial class StarLevelSystemPlugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new Harmony("MidnightsFX.StarLevelSystem");

        // Its own loot tables replace what the game rolls for the creatures they list.
        private void Awake() => harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
            postfix: new HarmonyMethod(typeof(StarLevelSystemPlugin), nameof(RollOwnLoot)));

        private void OnDestroy() => harmony.UnpatchSelf();

        private static void RollOwnLoot(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (!Data.LootSystemData.SLS_Drop_Settings.CharacterSpecificLoot.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var drops))
                return;
            __result = new List<KeyValuePair<GameObject, int>>();
            foreach (var drop in drops)
                if (Random.value < drop.Drop.Chance && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(drop.Drop.Prefab) is GameObject item && item)
                    __result.Add(new KeyValuePair<GameObject, int>(item, 1));
        }
    }
}

namespace StarLevelSystem.common
{
    public static partial class DataObjects
    {
        public enum CreatureBaseAttribute { BaseHealth }

        public partial class Drop
        {
            public string Prefab { get; set; }
            public float Chance { get; set; }
        }

        public partial class ExtendedCharacterDrop
        {
            public Drop Drop { get; set; }
        }

        public partial class LootSettings
        {
            // Each creature prefab's drops, by its name.
            public Dictionary<string, List<ExtendedCharacterDrop>> CharacterSpecificLoot { get; set; } = new Dictionary<string, List<ExtendedCharacterDrop>>();
        }
    }
}

namespace StarLevelSystem.Data
{
    public static partial class LootSystemData
    {
        public static DataObjects.LootSettings SLS_Drop_Settings { get; set; } = new DataObjects.LootSettings();
    }

    public partial class CreatureCacheEntry
    {
        public int Level = 1;
        public List<string> Modifiers = new List<string>();
        // Multipliers of the creature's base values.
        public Dictionary<DataObjects.CreatureBaseAttribute, float> CreatureBaseValueModifiers { get; } = new Dictionary<DataObjects.CreatureBaseAttribute, float>();
    }

    public static partial class CompositeLazyCache
    {
        private static readonly ConditionalWeakTable<Character, CreatureCacheEntry> Entries = new ConditionalWeakTable<Character, CreatureCacheEntry>();

        public static CreatureCacheEntry GetCacheEntry(Character character) => Entries.TryGetValue(character, out var entry) ? entry : null;

        // Rolls the creature's level, modifiers and stats once; what its ZDO holds overrides them.
        public static CreatureCacheEntry GetAndSetLocalCache(Character character)
        {
            var entry = GetCacheEntry(character);
            if (entry != null)
                return entry;
            entry = new CreatureCacheEntry { Level = Random.Range(1, LevelSelection.GetMaxCreatureLevel(character) + 1) };
            CreatureModifiers.SelectModifiersForCreature(character, entry);
            CreatureStatOverrides.Apply(character, entry);
            var view = character.GetComponent<ZNetView>();
            if (view && view.IsValid())
                ApplyPersistedStatOverrides(view.GetZDO(), entry);
            Entries.Add(character, entry);
            return entry;
        }

        internal static int Key(DataObjects.CreatureBaseAttribute attribute) => ("SLS_" + attribute).GetStableHashCode();

        public static void ApplyPersistedStatOverrides(ZDO zdo, CreatureCacheEntry entry)
        {
            foreach (DataObjects.CreatureBaseAttribute attribute in System.Enum.GetValues(typeof(DataObjects.CreatureBaseAttribute)))
                if (zdo.GetFloat(Key(attribute), out var value))
                    entry.CreatureBaseValueModifiers[attribute] = value;
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public static partial class LevelSelection
    {
        private const int MaxLevel = 6;

        public static int GetMaxCreatureLevel(Character character) => character.m_boss ? 1 : MaxLevel;
    }
}

namespace StarLevelSystem.modules.Modifiers
{
    public static partial class CreatureModifiers
    {
        private const float ModifierChance = 0.25f;
        private static readonly string[] Names = { "Fast", "Tough", "Fiery" };

        // One modifier by chance for each star.
        public static void SelectModifiersForCreature(Character character, Data.CreatureCacheEntry entry)
        {
            for (var star = 1; !character.m_boss && star < entry.Level; star++)
                if (Random.value < ModifierChance)
                    entry.Modifiers.Add(Names[Random.Range(0, Names.Length)]);
        }

        public static bool TryRollEvolutionModifier(Character character, Data.CreatureCacheEntry entry)
        {
            if (character.m_boss || Random.value >= ModifierChance)
                return false;
            entry.Modifiers.Add("Evolved");
            return true;
        }
    }
}

namespace StarLevelSystem.modules.CreatureSetup
{
    public static partial class CreatureStatOverrides
    {
        private const float HealthPerStar = 0.5f;

        public static void Apply(Character character, Data.CreatureCacheEntry entry)
        {
            SetInEntry(character, entry, DataObjects.CreatureBaseAttribute.BaseHealth, character.m_boss ? 1 : 1 + HealthPerStar * (entry.Level - 1));
        }

        // Sets the value in the entry and keeps it on the creature's ZDO.
        public static void SetInEntry(Character character, Data.CreatureCacheEntry entry, DataObjects.CreatureBaseAttribute attribute, float value)
        {
            entry.CreatureBaseValueModifiers[attribute] = value;
            var view = character.GetComponent<ZNetView>();
            if (view && view.IsValid())
                view.GetZDO().Set(Data.CompositeLazyCache.Key(attribute), value);
        }
    }
}

namespace StarLevelSystem.modules.Damage
{
    public static partial class DamagePatches
    {
        public static partial class ModifyDamagePerLevel
        {
            private const float DamagePerStar = 0.1f;

            public static float DetermineDamageFactor(Character character)
            {
                return character.m_boss ? 1 : 1 + DamagePerStar * (character.GetLevel() - 1);
            }
        }
    }
}
