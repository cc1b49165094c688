/*
 * Doubles and guarantees enchanted equipment from bounty main targets by hooking Epic Loot's loot
 * code. Prefixes on Epic Loot's death and corpse loot postfixes open a thread-static Reward for a
 * main target, and finalizers restore the previous one, so the other hooks act only while such a
 * call is running. Each SpawnNormalItem call that adds an enchanted item marks the Reward and
 * spawns extra copies. The creature loot roll inside OnCharacterDeath is rerouted to wrappers that
 * pick and spawn one equipment entry when nothing enchanted dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

static class BountyLoot
{
    /// <summary>
    /// ZDO key on a ragdoll that records whether it came from a main target, so loot spawned from
    /// the corpse later can still be recognised.
    /// </summary>
    static readonly int CorpseKey = "EvleNo.BountyLoot".GetStableHashCode();
    /// <summary>
    /// Reward of the death or corpse currently dropping loot, or null; it is per thread because the
    /// hooks save and restore it around nested calls.
    /// </summary>
    [ThreadStatic] static Reward current;

    static readonly MethodInfo SpawnNormalItem = AccessTools.Method(typeof(LootRoller), "SpawnNormalItem");
    /// <summary>
    /// SpawnNormalItem is handled in two shapes: five parameters whose last is an output object
    /// with an Objects list built by ForObjects, or six parameters with a bool before a
    /// List&lt;GameObject&gt; output.
    /// </summary>
    static readonly bool OutputObject = SpawnNormalItem != null && SpawnNormalItem.GetParameters().Length == 5;
    static readonly Type OutputType = OutputObject ? SpawnNormalItem.GetParameters()[4].ParameterType : null;
    static readonly FieldInfo OutputObjects = OutputType != null ? AccessTools.Field(OutputType, "Objects") : null;
    static readonly MethodInfo NewObjectOutput = OutputType != null ? AccessTools.Method(OutputType, "ForObjects") : null;
    static readonly MethodInfo RollLoot = AccessTools.Method(typeof(LootRoller), "RollLootTableAndSpawnObjects",
        new[] { typeof(List<LootTable>), typeof(int), typeof(string), typeof(Vector3) });
    static readonly MethodInfo RollLootWithBonus = AccessTools.Method(typeof(LootRoller), "RollLootTableAndSpawnObjects",
        new[] { typeof(List<LootTable>), typeof(int), typeof(string), typeof(Vector3), typeof(bool) });

    /// <summary>
    /// Set once any spawn for the current death yields an enchanted item; EnsureEquipment reads it
    /// to skip the guarantee.
    /// </summary>
    sealed class Reward { internal bool HasEquipment; }

    /// <summary>
    /// Reads the spawned-object list from either output shape; null when the Objects field or the
    /// cast yields nothing.
    /// </summary>
    static List<GameObject> Spawned(object output)
    {
        return OutputObject ? OutputObjects?.GetValue(output) as List<GameObject> : output as List<GameObject>;
    }

    /// <summary>
    /// Uses the argument layout of whichever shape was found, passing true for the extra bool of
    /// the six-parameter form.
    /// </summary>
    static void SpawnEquipment(LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor, object output)
    {
        SpawnNormalItem.Invoke(null, OutputObject
            ? new[] { lootDrop, objectName, dropPoint, luckFactor, output }
            : new object[] { lootDrop, objectName, dropPoint, luckFactor, true, output });
    }

    internal static void Initialize()
    {
        var harmony = Plugin.HarmonyInstance;
        var self = typeof(BountyLoot);
        HarmonyMethod Hook(string name) => new HarmonyMethod(AccessTools.Method(self, name));

        // The finalizer restores the previous Reward even if Epic Loot's postfix throws.
        harmony.Patch(
            AccessTools.Method(typeof(EpicLoot.CharacterDrop_OnDeath_Patch), "Postfix"),
            prefix: Hook(nameof(BeginDeath)), postfix: null, finalizer: Hook(nameof(EndDeath)));
        harmony.Patch(
            AccessTools.Method(typeof(EpicLoot.Ragdoll_Setup_Patch), "Postfix"),
            postfix: Hook(nameof(RememberCorpse)));
        harmony.Patch(
            AccessTools.Method(typeof(EpicLoot.Ragdoll_SpawnLoot_Patch), "Postfix"),
            prefix: Hook(nameof(BeginCorpse)), postfix: null, finalizer: Hook(nameof(EndDeath)));

        // The spawn and guarantee hooks below need these members, so a changed signature stops
        // setup with an error.
        if (SpawnNormalItem == null || OutputObject && (OutputObjects == null || NewObjectOutput == null))
            throw new InvalidOperationException("Epic Loot's equipment spawning changed.");
        harmony.Patch(SpawnNormalItem, prefix: Hook(nameof(BeforeEquipment)), postfix: Hook(nameof(DoubleEquipment)));
        var helper = typeof(LootRoller).Assembly.GetType("EpicLoot.EpicLootDropsHelper", true);
        // Prefers the four-parameter OnCharacterDeath and falls back to the three-parameter one.
        var onDeath = AccessTools.Method(helper, "OnCharacterDeath",
            new[] { typeof(string), typeof(int), typeof(Vector3), typeof(bool) })
            ?? AccessTools.Method(helper, "OnCharacterDeath", new[] { typeof(string), typeof(int), typeof(Vector3) });
        harmony.Patch(onDeath, transpiler: Hook(nameof(GuaranteeTranspiler)));
    }

    /// <summary>
    /// True only for a non-player, untamed character with a valid network view whose ZDO
    /// BountyCreature marks as the main target.
    /// </summary>
    static bool MainTarget(CharacterDrop drop)
    {
        var character = drop ? drop.GetComponent<Character>() : null;
        var view = character && !character.IsPlayer() && !character.IsTamed() ? character.GetComponent<ZNetView>() : null;
        var zdo = view && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && BountyCreature.IsMainTarget(zdo);
    }

    /// <summary>
    /// Saves the outer Reward in __state for EndDeath, then opens a fresh one only for a main
    /// target; otherwise null, so nested ordinary deaths get no bonus.
    /// </summary>
    static void BeginDeath(CharacterDrop __0, out Reward __state)
    {
        __state = current;
        current = MainTarget(__0) ? new Reward() : null;
    }

    /// <summary>
    /// Copies the main-target test onto the ragdoll's ZDO at corpse setup, since the drop component
    /// is passed here but not to the corpse loot hook.
    /// </summary>
    static void RememberCorpse(Ragdoll __0, CharacterDrop __1)
    {
        var view = __0 ? __0.GetComponent<ZNetView>() : null;
        if (view && view.IsValid())
            view.GetZDO().Set(CorpseKey, MainTarget(__1));
    }

    static void BeginCorpse(Ragdoll __0, out Reward __state)
    {
        __state = current;
        var view = __0 ? __0.GetComponent<ZNetView>() : null;
        current = view && view.IsValid() && view.GetZDO().GetBool(CorpseKey, false) ? new Reward() : null;
    }

    static void EndDeath(Reward __state) { current = __state; }

    static bool Enchanted(GameObject item)
    {
        return item && item.TryGetComponent(out ItemDrop drop)
            && EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData) && drop.m_itemData.IsMagic();
    }

    /// <summary>
    /// Counts the output list before spawning so DoubleEquipment looks only at items this call
    /// added.
    /// </summary>
    static void BeforeEquipment(object[] __args, out int __state)
    {
        __state = Spawned(__args[__args.Length - 1])?.Count ?? 0;
    }

    /// <summary>
    /// Set while extra copies spawn, so the nested SpawnNormalItem calls they make do not copy
    /// again.
    /// </summary>
    [ThreadStatic] static bool bonus;

    /// <summary>
    /// Example: with BountyExtraCopies at 2, a call that adds one enchanted item runs
    /// SpawnNormalItem twice more into the same output, and each nested call stops early because
    /// bonus is set.
    /// </summary>
    static void DoubleEquipment(LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor, object[] __args, int __state)
    {
        var output = __args[__args.Length - 1];
        var spawned = Spawned(output);
        if (current == null || bonus || spawned == null || !spawned.Skip(__state).Any(Enchanted))
            return;
        current.HasEquipment = true;
        // The guaranteed item only marks the Reward; it gets no extra copies.
        if (guaranteeing) return;
        bonus = true;
        try
        {
            for (var count = 0; count < Plugin.BountyExtraCopies.Value; count++)
                SpawnEquipment(lootDrop, objectName, dropPoint, luckFactor, output);
        }
        finally { bonus = false; }
    }

    /// <summary>
    /// Requires exactly one call to the chosen roll overload and swaps it for the wrapper with the
    /// same parameters, so the wrapper takes the original arguments from the stack.
    /// </summary>
    static IEnumerable<CodeInstruction> GuaranteeTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var roll = RollLootWithBonus ?? RollLoot;
        var calls = code.Where(x => x.Calls(roll)).ToList();
        if (calls.Count != 1)
            throw new InvalidOperationException("Epic Loot's creature loot entry point changed; expected one loot roll.");
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.Method(typeof(BountyLoot), RollLootWithBonus != null ? nameof(RollCreatureLootWithBonus) : nameof(RollCreatureLoot));
        return code;
    }

    /// <summary>
    /// Runs the real roll first; a failure in the guarantee is only logged, so the rolled loot is
    /// still returned.
    /// </summary>
    static List<GameObject> RollCreatureLootWithBonus(List<LootTable> tables, int level, string creatureName, Vector3 dropPoint, bool allowBonusRolls)
    {
        var results = (List<GameObject>)RollLootWithBonus.Invoke(null, new object[] { tables, level, creatureName, dropPoint, allowBonusRolls });
        try { EnsureEquipment(tables, level, creatureName, dropPoint, results); }
        catch (Exception e) { EpicLootFeatures.Log.LogError($"Bounty creature {creatureName}'s guaranteed enchanted item failed: {e.Message}"); }
        return results;
    }

    static List<GameObject> RollCreatureLoot(List<LootTable> tables, int level, string creatureName, Vector3 dropPoint)
    {
        var results = LootRoller.RollLootTableAndSpawnObjects(tables, level, creatureName, dropPoint);
        try { EnsureEquipment(tables, level, creatureName, dropPoint, results); }
        catch (Exception e) { EpicLootFeatures.Log.LogError($"Bounty creature {creatureName}'s guaranteed enchanted item failed: {e.Message}"); }
        return results;
    }

    /// <summary>
    /// An item prefab qualifies if it is an allowed magic item type, an item set qualifies if any
    /// of its entries does, recursively, and any other name must have the table.level form.
    /// </summary>
    static bool EquipmentBranch(LootDrop source)
    {
        if (source == null || string.IsNullOrEmpty(source.Item)) return false;
        var prefab = ObjectDB.instance.GetItemPrefab(source.Item);
        if (prefab && prefab.TryGetComponent(out ItemDrop drop))
            return EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData);
        if (LootRoller.ItemSets.TryGetValue(source.Item, out var set))
            return set.Loot.Any(EquipmentBranch);
        // For example a name such as X.3 looks up table X and checks its entries for level 3;
        // names without exactly one dot and a number return false.
        var parts = source.Item.Split('.');
        return parts.Length == 2 && int.TryParse(parts[1], out var level)
            && LootRoller.GetLootTable(parts[0]).SelectMany(table => LootRoller.GetLootForLevel(table, level, true)).Any(EquipmentBranch);
    }

    /// <summary>
    /// Set while EnsureEquipment spawns its item, so DoubleEquipment records it without copying it.
    /// </summary>
    [ThreadStatic] static bool guaranteeing;

    /// <summary>
    /// When not skipped, gathers the level's entries that can give equipment, rolls one by Weight,
    /// resolves it with the drop point's luck and spawns it once.
    /// </summary>
    static void EnsureEquipment(List<LootTable> tables, int level, string creatureName, Vector3 dropPoint, List<GameObject> results)
    {
        if (current == null || current.HasEquipment || !Plugin.BountyGuaranteedItem.Value || tables == null || results == null) return;
        var luckFactor = LootRoller.GetLuckFactor(dropPoint);
        var branches = tables.SelectMany(table => LootRoller.GetLootForLevel(table, level, true)).Where(EquipmentBranch).ToList();
        if (branches.Count == 0)
        {
            EpicLootFeatures.Log.LogWarning($"Bounty creature {creatureName} has no equipment loot; its guaranteed enchanted item was skipped.");
            return;
        }
        var pool = new WeightedRandomCollection<LootDrop>();
        pool.Setup(branches, source => source.Weight, false);
        var chosen = LootRoller.ResolveLootDrop(pool.Roll(), luckFactor, false);
        guaranteeing = true;
        try
        {
            // The object-output shape gets a fresh output whose objects are copied into results
            // afterwards; the list shape writes into results directly.
            var output = OutputObject ? NewObjectOutput.Invoke(null, null) : results;
            SpawnEquipment(chosen, creatureName, dropPoint, luckFactor, output);
            if (OutputObject)
            {
                var objects = Spawned(output);
                if (objects != null)
                    results.AddRange(objects);
            }
            // HasEquipment is set by DoubleEquipment only if the spawned item came out enchanted.
            if (!current.HasEquipment)
                EpicLootFeatures.Log.LogWarning($"Bounty creature {creatureName} did not produce its guaranteed enchanted item.");
        }
        finally { guaranteeing = false; }
    }
}
