/*
 * A group of independent Harmony patches for game behaviour, collected in GameFixes.Patches. They
 * register dig terrain operations reachable from items and projectiles but missing from ObjectDB,
 * and drop melee hits on the ship the attacker stands on. They skip the goblin shaman shield's
 * damage handling in one case, flip the plant growth check comparison and zero its first check
 * time, and repeat ore support passes until the supported count settles. They also make picked
 * resources check regrowth when loaded, taken over, hovered or used. Each transpiler checks the
 * exact IL shape it expects and throws when it differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    static partial class GameFixes
    {
        internal static readonly Type[] Patches =
        {
            typeof(ShipDeckMelee),
            typeof(ShamanShield),
            typeof(ModDigEffects),
            typeof(PlantGrowthChecks),
            typeof(FirstPlantGrowthCheck),
            typeof(OreSupport),
            typeof(PickableRegrowth),
            typeof(BowRelease),
            typeof(QueuedBowRelease)
        };
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.TryGetTerrainOp),
        new[] { typeof(int), typeof(TerrainOp) },
        new[] { ArgumentType.Normal, ArgumentType.Out })]
    static class ModDigEffects
    {
        // Item and prefab counts at the last scan; -1 forces a scan on the first failed lookup,
        // since real counts are never negative.
        private static int scannedItems = -1;
        private static int scannedPrefabs = -1;

        static void Postfix(ObjectDB __instance, int hash, ref TerrainOp prefab, ref bool __result)
        {
            // Successful lookups are left alone; only a miss can trigger the scan and retry.
            if (__result)
            {
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            // Scan again only when the item or prefab lists change.
            int itemCount = __instance.m_items.Count;
            // Without a scene the prefab count is 0 and only items are scanned.
            int prefabCount = scene ? scene.m_prefabs.Count : 0;
            // A miss with unchanged counts returns false without scanning.
            if (itemCount == scannedItems && prefabCount == scannedPrefabs)
            {
                return;
            }
            scannedItems = itemCount;
            scannedPrefabs = prefabCount;
            List<string> found = new List<string>();
            foreach (GameObject go in __instance.m_items)
            {
                // Items without an ItemDrop or item data are skipped; the others contribute their
                // primary and secondary attack hit spawns and projectiles.
                ItemDrop.ItemData.SharedData shared = go ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared is null)
                {
                    continue;
                }
                Add(__instance, shared.m_attack?.m_spawnOnHit, found);
                Add(__instance, shared.m_secondaryAttack?.m_spawnOnHit, found);
                FromProjectile(__instance, shared.m_attack?.m_attackProjectile, found);
                FromProjectile(__instance, shared.m_secondaryAttack?.m_attackProjectile, found);
            }
            if (scene)
            {
                foreach (GameObject go in scene.m_prefabs)
                {
                    FromProjectile(__instance, go, found);
                }
            }
            if (found.Count > 0)
            {
                Plugin.Log.LogInfo("Listed dig effects other mods left out, so they dig: " +
                    string.Join(", ", found));
            }
            // Retrying after the scan lets an op registered just now be returned from this same
            // call.
            __result = __instance.m_terrainOpsByHash.TryGetValue(hash, out prefab);
        }

        // Checks one prefab's Projectile: its own hit spawn and every prefab of its hit effects
        // are tested for a TerrainOp.
        private static void FromProjectile(ObjectDB db, GameObject go, List<string> found)
        {
            Projectile projectile = go ? go.GetComponent<Projectile>() : null;
            if (!projectile)
            {
                return;
            }
            Add(db, projectile.m_spawnOnHit, found);
            if (projectile.m_spawnOnHitEffects?.m_effectPrefabs is not null)
            {
                foreach (var effect in projectile.m_spawnOnHitEffects.m_effectPrefabs)
                {
                    Add(db, effect?.m_prefab, found);
                }
            }
        }

        private static void Add(ObjectDB db, GameObject go, List<string> found)
        {
            TerrainOp op = go ? go.GetComponent<TerrainOp>() : null;
            if (!op)
            {
                return;
            }
            // Keyed by the stable hash of the prefab name, so a lookup with that hash finds it; an
            // existing entry is not replaced.
            int hash = go.name.GetStableHashCode();
            if (db.m_terrainOpsByHash.ContainsKey(hash))
            {
                return;
            }
            // The op goes into both the list and the hash table.
            db.m_terrainOps.Add(op);
            db.m_terrainOpsByHash[hash] = op;
            found.Add(go.name);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    static class ShipDeckMelee
    {
        /// <summary>
        /// Reads Attack's private m_character, the attacker.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var sort = AccessTools.Method(typeof(List<RaycastHit>), nameof(List<RaycastHit>.Sort),
                new[] { typeof(Comparison<RaycastHit>) });
            int start = code.FindIndex(instruction => instruction.Calls(sort));
            // Exactly one Sort call must exist; the filter goes right after it, so it runs on the
            // freshly sorted list.
            if (start < 0 || code.FindLastIndex(instruction => instruction.Calls(sort)) != start)
            {
                throw new System.InvalidOperationException("Valheim's melee hit sorting changed.");
            }
            // The inserted code pushes the static s_hitList and the Attack instance to match
            // SkipDeckUnderfoot's two parameters; the call returns nothing, so the stack is
            // unchanged afterwards.
            code.InsertRange(start + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(Attack), "s_hitList")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShipDeckMelee), nameof(SkipDeckUnderfoot)))
            });
            return code;
        }

        private static void SkipDeckUnderfoot(List<RaycastHit> hits, Attack attack)
        {
            Humanoid attacker = Attacker(attack);
            Ship ship = attacker ? attacker.GetStandingOnShip() : null;
            // Attackers not standing on a ship keep every hit.
            if (!ship)
            {
                return;
            }
            // Keep ordinary ray hits. Only remove zero-distance hits that resolve to the ship underfoot.
            for (int index = hits.Count - 1; index >= 0; index--)
            {
                // Walking from the end keeps unvisited indices valid when RemoveAt shifts later
                // entries.
                RaycastHit hit = hits[index];
                // Unity sweep and overlap queries report a collider that already overlaps the
                // start with distance 0 and point zero; requiring both plus the ship match keeps
                // real hits on the same ship.
                if (hit.distance == 0f && hit.point == Vector3.zero &&
                    Projectile.FindHitObject(hit.collider) == ship.gameObject)
                {
                    hits.RemoveAt(index);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
    static class ShamanShield
    {
        /// <summary>
        /// Stable hash of the shield's status effect name, compared with NameHash.
        /// </summary>
        private static readonly int Shield = "GoblinShaman_shield".GetStableHashCode();

        /// <summary>
        /// Returning false skips the original OnDamaged, which happens only for the goblin shaman
        /// shield once m_damage exceeds m_totalAbsorbDamage: 50 against 30 is skipped, 30 against
        /// 30 runs normally, as do all other shields.
        /// </summary>
        static bool Prefix(SE_Shield __instance, float ___m_damage, float ___m_totalAbsorbDamage) =>
            ___m_damage <= ___m_totalAbsorbDamage || __instance.NameHash() != Shield;
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.SUpdate))]
    static class PlantGrowthChecks
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var nextCheck = AccessTools.Field(typeof(Plant), nameof(Plant.m_updateTime));
            int index = code.FindIndex(x => x.LoadsField(nextCheck));
            // The single m_updateTime load must follow ldarg.1 and ldarg.0 and be followed by a
            // ble.un branch; anything else throws.
            if (index < 2 || code.FindLastIndex(x => x.LoadsField(nextCheck)) != index ||
                index + 1 >= code.Count ||
                !code[index - 2].IsLdarg(1) || !code[index - 1].IsLdarg(0) ||
                code[index + 1].opcode != OpCodes.Ble_Un && code[index + 1].opcode != OpCodes.Ble_Un_S)
            {
                throw new System.InvalidOperationException("Valheim's plant growth checks changed; expected one check time comparison.");
            }
            // ble.un branches when the first argument is at most m_updateTime or either is NaN,
            // bge.un when it is at least m_updateTime or either is NaN; the short or long form is
            // kept.
            code[index + 1].opcode = code[index + 1].opcode == OpCodes.Ble_Un ? OpCodes.Bge_Un : OpCodes.Bge_Un_S;
            return code;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.Start))]
    static class FirstPlantGrowthCheck
    {
        private static readonly AccessTools.FieldRef<Plant, float> NextCheck =
            AccessTools.FieldRefAccess<Plant, float>(nameof(Plant.m_updateTime));

        static void Postfix(Plant __instance)
        {
            // Zeroes m_updateTime after Start, so the first SUpdate comparison is against 0.
            NextCheck(__instance) = 0f;
        }
    }

    [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
    static class OreSupport
    {
        /// <summary>
        /// Private hit area list and the per-area supported flag, read by reflection because
        /// HitArea is a nested type.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Areas =
            AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly System.Reflection.FieldInfo Supported =
            AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_supported");

        /// <summary>
        /// Counts supported areas, stores the count in previous and reports whether it changed;
        /// from -1, counts 10, 8, 8 give true, true, false, so the loop stops after a pass that
        /// changes nothing.
        /// </summary>
        private static bool Continue(MineRock5 rock, ref int previous)
        {
            int count = 0;
            foreach (object area in (System.Collections.IEnumerable)Areas.GetValue(rock))
            {
                if ((bool)Supported.GetValue(area))
                {
                    count++;
                }
            }
            bool changed = count != previous;
            previous = count;
            return changed;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            var code = instructions.ToList();
            int pass = code.FindIndex(instruction => instruction.LoadsConstant(3L));
            // Expects one constant 3, loaded right after a local and compared with blt; that
            // three-pass limit is what gets replaced.
            if (pass < 1 || code.FindLastIndex(instruction => instruction.LoadsConstant(3L)) != pass ||
                !code[pass - 1].IsLdloc(null) ||
                code[pass + 1].opcode != OpCodes.Blt && code[pass + 1].opcode != OpCodes.Blt_S)
            {
                throw new System.InvalidOperationException("Valheim's ore support loop changed; expected the three-pass limit.");
            }

            LocalBuilder previous = generator.DeclareLocal(typeof(int));
            // Editing in place keeps these instructions' labels, so jumps to the loop condition
            // still land on it; the condition becomes ldarg.0, ldloca previous, call Continue,
            // brtrue with the blt's old target.
            code[pass - 1].opcode = OpCodes.Ldarg_0;
            code[pass - 1].operand = null;
            code[pass].opcode = OpCodes.Ldloca;
            code[pass].operand = previous;
            code[pass + 1].opcode = OpCodes.Brtrue;
            code.Insert(pass + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(OreSupport), nameof(Continue))));

            // previous starts at -1 on entry, so the first Continue call always reports a change.
            code.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldc_I4_M1),
                new CodeInstruction(OpCodes.Stloc, previous)
            });
            return code;
        }
    }

    [HarmonyPatch]
    static class PickableRegrowth
    {
        /// <summary>
        /// Delegate to Pickable's private UpdateRespawn, used by every path here.
        /// </summary>
        private static readonly System.Action<Pickable> UpdateRespawn =
            AccessTools.MethodDelegate<System.Action<Pickable>>(
                AccessTools.Method(typeof(Pickable), "UpdateRespawn"));
        /// <summary>
        /// ZDOs this session is taking over, held until their data has been applied.
        /// </summary>
        private static readonly List<ZDO> Acquired = new List<ZDO>();
        /// <summary>
        /// Per-pickable request throttle; the weak table lets entries vanish with their Pickable.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Pickable, RegrowthRequest>
            Requests = new System.Runtime.CompilerServices.ConditionalWeakTable<Pickable, RegrowthRequest>();
        private const string CheckRpc = "EvleNo_CheckRegrowth";

        private sealed class RegrowthRequest
        {
            internal float NextRequest;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
        private static void OnLoad(Pickable __instance, ZNetView ___m_nview)
        {
            if (__instance.m_respawnTimeMinutes <= 0f || ___m_nview == null || !___m_nview.IsValid())
            {
                return;
            }
            // The RPC lets another peer make this instance run UpdateRespawn, and the direct call
            // checks regrowth as soon as the object loads.
            ___m_nview.Register(CheckRpc, (long sender) => UpdateRespawn(__instance));
            UpdateRespawn(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal))]
        private static void OnOwnerChange(ZDO __instance, long uid)
        {
            // Records only a switch to this session from another owner; uid 0, which clears
            // ownership, is ignored.
            if (uid != 0L && uid == ZDOMan.GetSessionID() && !__instance.IsOwner())
            {
                Acquired.Add(__instance);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
        private static void OnDataApplied()
        {
            if (Acquired.Count == 0)
            {
                return;
            }
            // Each taken-over object still owned, loaded and picked runs UpdateRespawn once; the
            // list is cleared afterwards, so entries that don't match are dropped.
            foreach (ZDO zdo in Acquired)
            {
                if (zdo.IsOwner() && ZNetScene.instance?.FindInstance(zdo) is ZNetView view &&
                    view != null && view.GetComponent<Pickable>() is Pickable pickable && pickable != null &&
                    pickable.m_respawnTimeMinutes > 0f && pickable.GetPicked())
                {
                    UpdateRespawn(pickable);
                }
            }
            Acquired.Clear();
        }

        // Restore a missing timestamp only on the owner.
        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
        private static void KeepHarvestTime(ZNetView ___m_nview, ref long ___m_pickedTime)
        {
            if (___m_pickedTime == 0L && ___m_nview != null && ___m_nview.IsValid() &&
                ___m_nview.IsOwner())
            {
                // The ZDO's stored picked time replaces the 0, with 0 as its default.
                ___m_pickedTime = ___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        private static void OnHover(Pickable __instance, ZNetView ___m_nview, bool ___m_picked)
        { CheckOnUse(__instance, ___m_nview, ___m_picked); }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void OnInteract(Pickable __instance, ZNetView ___m_nview, bool ___m_picked)
        { CheckOnUse(__instance, ___m_nview, ___m_picked); }

        /// <summary>
        /// Runs when a picked pickable with a respawn time is hovered or used.
        /// </summary>
        private static void CheckOnUse(Pickable pickable, ZNetView view, bool picked)
        {
            if (!picked || pickable.m_respawnTimeMinutes <= 0f || pickable.GetEnabled == 0 ||
                view == null || !view.IsValid())
            {
                return;
            }
            long pickedTime = view.GetZDO().GetLong(ZDOVars.s_pickedTime);
            // pickedTime holds DateTime ticks; 0 or 1 skips the elapsed test, otherwise nothing
            // happens while regrowth isn't due, e.g. 100 minutes elapsed against a 300-minute
            // respawn returns here.
            if (pickedTime > 1L && (ZNet.instance.GetTime() - new System.DateTime(pickedTime)).TotalMinutes <=
                pickable.m_respawnTimeMinutes)
            {
                return;
            }
            // The owner checks directly; other peers ask through the RPC registered in OnLoad.
            if (view.IsOwner())
            {
                UpdateRespawn(pickable);
                return;
            }
            RegrowthRequest request = Requests.GetValue(pickable, _ => new RegrowthRequest());
            // At most one request per second per pickable, so hover calls made every frame don't
            // send an RPC each time.
            if (Time.time < request.NextRequest)
            {
                return;
            }
            request.NextRequest = Time.time + 1f;
            view.InvokeRPC(CheckRpc);
        }
    }
}
