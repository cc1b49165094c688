/*
 * Harmony patches that change several game rules, each switched or tuned through Plugin settings.
 * Each transpiler first checks that the IL still has the shape it expects and throws otherwise. It
 * then replaces a field read or a constant with a call, inserts a call, or rewrites a branch. The
 * rules covered are Ctrl-removal of ships and container carts, dropped item lifetime, melee hits
 * on the deck underfoot, the goblin shaman shield, plant growth timing, the ore support loop, and
 * regrowth of picked pickables across ownership changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class ShipAndCartRemoval
{
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
        x => x.LoadsField(AccessTools.Field(typeof(Piece), nameof(Piece.m_canBeRemoved))),
        AccessTools.Method(typeof(ShipAndCartRemoval), nameof(CanBeRemoved)),
        expected: 1, "The game's piece removal check changed.");

    private static bool CanBeRemoved(Piece piece)
    {
        // Pieces the game already allows pass unchanged. The rest are allowed only when the
        // setting is on, the piece is a ship or a cart with a container, and either Ctrl key is
        // held.
        if (piece.m_canBeRemoved) return true;
        if (!Plugin.ShipRemovalEnabled.Value) return false;

        var carriage = piece.GetComponent<Vagon>();
        return (piece.GetComponent<Ship>() != null ||
                carriage != null && carriage.m_container != null) &&
               (ZInput.GetKey(KeyCode.LeftControl, true) ||
                ZInput.GetKey(KeyCode.RightControl, true));
    }
}

[HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
internal static class DroppedItemLifetime
{
    internal const double NativeSeconds = 60.0 * 60.0;

    /// <summary>
    /// Example: 2 hours with the setting on gives 7200 seconds; with it off the value stays 3600.
    /// </summary>
    private static double Seconds() => Plugin.DroppedItemsEnabled.Value
        ? Plugin.DroppedItemLifetimeHours.Value * NativeSeconds
        : NativeSeconds;

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
        x => x.opcode == System.Reflection.Emit.OpCodes.Ldc_R8 &&
             Equals(x.operand, NativeSeconds),
        AccessTools.Method(typeof(DroppedItemLifetime), nameof(Seconds)),
        expected: 1, "Valheim's dropped item lifetime changed; expected one 3600 s limit.");
}

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class ShipDeckMelee
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var sort = AccessTools.Method(typeof(List<RaycastHit>), "Sort",
            new[] { typeof(Comparison<RaycastHit>) });
        // The single Sort call on the hit list marks where hits are final; zero or several Sort
        // calls abort the patch.
        var end = code.FindIndex(instruction => instruction.Calls(sort));
        if (end < 0 || code.FindLastIndex(instruction => instruction.Calls(sort)) != end)
            throw new InvalidOperationException("Valheim's melee hit sorting changed.");

        // Sort returns nothing, so the stack is empty here. The inserted code pushes the static
        // hit list and the Attack and consumes both.
        code.InsertRange(end + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(Attack), "s_hitList")),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ShipDeckMelee), nameof(SkipDeckUnderfoot))),
        });
        return code;
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts an unvisited entry. Unity casts report distance 0
    /// and point zero for colliders already overlapping at the start, so only such hits on the
    /// attacker's own ship are removed.
    /// </summary>
    private static void SkipDeckUnderfoot(List<RaycastHit> hits, Attack attack)
    {
        var source = Attacker(attack);
        var ship = source ? source.GetStandingOnShip() : null;
        if (!ship) return;

        for (var index = hits.Count - 1; index >= 0; --index)
        {
            var hit = hits[index];
            if (hit.distance == 0f && hit.point == Vector3.zero &&
                Projectile.FindHitObject(hit.collider) == ship.gameObject)
                hits.RemoveAt(index);
        }
    }
}

[HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
internal static class ShamanShield
{
    private static readonly int Shield = "GoblinShaman_shield".GetStableHashCode();
    /// <summary>
    /// Returning false skips OnDamaged. That happens only for the shaman shield, and only once its
    /// damage exceeds its absorb total; every other shield runs as usual.
    /// </summary>
    private static bool Prefix(SE_Shield __instance, float ___m_damage,
        float ___m_totalAbsorbDamage) =>
        ___m_damage <= ___m_totalAbsorbDamage || __instance.NameHash() != Shield;
}

[HarmonyPatch(typeof(Plant), "SUpdate")]
internal static class PlantGrowthChecks
{
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var nextCheck = AccessTools.Field(typeof(Plant), "m_updateTime");
        var index = code.FindIndex(x => x.LoadsField(nextCheck));
        // Expected shape, found once: ldarg.1, ldarg.0, ldfld m_updateTime, then an unordered
        // branch-if-less-or-equal.
        if (index < 2 || code.FindLastIndex(x => x.LoadsField(nextCheck)) != index ||
            index + 1 >= code.Count || !code[index - 2].IsLdarg(1) ||
            !code[index - 1].IsLdarg(0) ||
            (code[index + 1].opcode != OpCodes.Ble_Un &&
             code[index + 1].opcode != OpCodes.Ble_Un_S))
            throw new InvalidOperationException(
                "Valheim's plant growth checks changed; expected one check time comparison.");

        // Only the comparison flips, in the same short or long form. With argument 10 and
        // m_updateTime 5 the code used to fall through and now branches; equal values branch
        // either way.
        code[index + 1].opcode = code[index + 1].opcode == OpCodes.Ble_Un
            ? OpCodes.Bge_Un
            : OpCodes.Bge_Un_S;
        return code;
    }
}

[HarmonyPatch(typeof(Plant), "Start")]
internal static class FirstPlantGrowthCheck
{
    private static readonly AccessTools.FieldRef<Plant, float> NextCheck =
        AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

    /// <summary>
    /// Runs after Start, so whatever Start stored is replaced by 0.
    /// </summary>
    private static void Postfix(Plant __instance) => NextCheck(__instance) = 0f;
}

[HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
internal static class OreSupport
{
    private static readonly FieldInfo Areas =
        AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly FieldInfo SupportedArea =
        AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_supported");

    /// <summary>
    /// Counts supported hit areas through reflection and reports whether the count moved since the
    /// previous pass.
    /// </summary>
    private static bool Continue(MineRock5 rock, ref int previous)
    {
        var supported = 0;
        foreach (var area in (IEnumerable)Areas.GetValue(rock))
            if ((bool)SupportedArea.GetValue(area)) ++supported;
        var changed = supported != previous;
        previous = supported;
        return changed;
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = instructions.ToList();
        var limit = code.FindIndex(x => x.LoadsConstant(3L));
        // The loop test is expected as ldloc counter, constant 3, blt, with the constant appearing
        // once.
        if (limit < 1 || code.FindLastIndex(x => x.LoadsConstant(3L)) != limit ||
            !code[limit - 1].IsLdloc() || code[limit + 1].opcode != OpCodes.Blt &&
            code[limit + 1].opcode != OpCodes.Blt_S)
            throw new InvalidOperationException(
                "Valheim's ore support loop changed; expected the three-pass limit.");

        var previous = generator.DeclareLocal(typeof(int));
        // The test becomes ldarg.0, ldloca previous, call Continue, brtrue, so the loop repeats
        // while the supported count changes instead of running a fixed three passes. Example:
        // counts 5, 7, 7 run three passes and stop once the third matches the second.
        code[limit - 1].opcode = OpCodes.Ldarg_0;
        code[limit - 1].operand = null;
        code[limit].opcode = OpCodes.Ldloca;
        code[limit].operand = previous;
        code[limit + 1].opcode = OpCodes.Brtrue;
        code.Insert(limit + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(OreSupport), nameof(Continue))));
        // Seeding previous with -1 makes the first Continue always report a change, since a count
        // is never negative.
        code.InsertRange(0, new[]
        {
            new CodeInstruction(OpCodes.Ldc_I4_M1),
            new CodeInstruction(OpCodes.Stloc, previous),
        });
        return code;
    }
}

[HarmonyPatch]
internal static class PickableRegrowth
{
    private const string CheckRpc = "EvleNo_CheckRegrowth";
    private static readonly Action<Pickable> UpdateRespawn =
        AccessTools.MethodDelegate<Action<Pickable>>(
            AccessTools.Method(typeof(Pickable), "UpdateRespawn"));
    /// <summary>
    /// ZDOs this session is taking over, filled by OnOwnerChange and emptied after the next ZDO
    /// data packet is applied.
    /// </summary>
    private static readonly List<ZDO> Acquired = new();

    private sealed class RegrowthRequest
    {
        internal float NextRequest;
    }
    /// <summary>
    /// Per-pickable time of the next allowed RPC; weak keys let an entry go with its pickable.
    /// </summary>
    private static readonly ConditionalWeakTable<Pickable, RegrowthRequest> Requests = new();

    [HarmonyPostfix, HarmonyPatch(typeof(Pickable), "Awake")]
    private static void OnLoad(Pickable __instance, ZNetView ___m_nview)
    {
        if (__instance.m_respawnTimeMinutes <= 0f || !___m_nview || !___m_nview.IsValid()) return;

        // Registered on every client, so whichever one owns the object can run UpdateRespawn when
        // asked.
        ___m_nview.Register(CheckRpc, _ => UpdateRespawn(__instance));
        UpdateRespawn(__instance);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
    private static void OnOwnerChange(ZDO __instance, long uid)
    {
        // Only a move from another owner to this session is recorded; the rest of the work waits
        // for OnDataApplied, after the received data is applied.
        if (uid != 0L && uid == ZDOMan.GetSessionID() && !__instance.IsOwner())
            Acquired.Add(__instance);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    private static void OnDataApplied()
    {
        if (Acquired.Count == 0) return;
        foreach (var zdo in Acquired)
        {
            if (!zdo.IsOwner()) continue;
            var view = ZNetScene.instance?.FindInstance(zdo);
            if (view == null) continue;
            var pickable = view.GetComponent<Pickable>();
            if (pickable != null && pickable.m_respawnTimeMinutes > 0f && pickable.GetPicked())
                UpdateRespawn(pickable);
        }
        Acquired.Clear();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
    private static void KeepHarvestTime(ZNetView ___m_nview, ref long ___m_pickedTime)
    {
        // On the owner only, fills a zero m_pickedTime from the synced ZDO before UpdateRespawn
        // reads it.
        if (___m_pickedTime == 0L && ___m_nview && ___m_nview.IsValid() &&
            ___m_nview.IsOwner())
            ___m_pickedTime = ___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static void OnHover(Pickable __instance, ZNetView ___m_nview, bool ___m_picked) =>
        CheckOnUse(__instance, ___m_nview, ___m_picked);

    [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static void OnInteract(Pickable __instance, ZNetView ___m_nview, bool ___m_picked) =>
        CheckOnUse(__instance, ___m_nview, ___m_picked);

    private static void CheckOnUse(Pickable pickable, ZNetView view, bool picked)
    {
        if (!picked || pickable.m_respawnTimeMinutes <= 0f ||
            pickable.GetEnabled == 0 || view == null || !view.IsValid()) return;

        var pickedTime = view.GetZDO().GetLong(ZDOVars.s_pickedTime);
        // Still growing: picked 100 minutes ago with a 120-minute respawn time returns here, while
        // 130 minutes goes on.
        if (pickedTime > 1L &&
            (ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes <=
            pickable.m_respawnTimeMinutes)
            return;

        if (view.IsOwner())
        {
            UpdateRespawn(pickable);
            return;
        }

        // Non-owners ask the owner through the registered RPC, at most once per second per
        // pickable.
        const float retryAfter = 1f;
        var state = Requests.GetValue(pickable, _ => new RegrowthRequest());
        if (Time.time < state.NextRequest) return;
        state.NextRequest = Time.time + retryAfter;
        view.InvokeRPC(CheckRpc);
    }
}
