/*
 * Harmony patches for Valheim that add quality-of-life tweaks, each gated by a Plugin config value
 * that is read every time the patch runs. Several patches share state. CreatureHover stores the
 * creature the camera sits inside in BodyHover, which the CombatHealthBars postfix reads.
 * CombatTargets mirrors each AI's target into a ZDO key that CombatHealthBars compares against the
 * player. GrownPlantCreator copies creator IDs onto grown plants so TamedCropTrampling can treat
 * them as owned. The crafting skill recorded at vehicle placement is read back by a later
 * WearNTear Awake. The transpilers swap field reads or calls for static methods with the same
 * stack shape.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

internal static class QualityOfLife
{
    internal const string EquipmentAndQuickSlotsId = "randyknapp.mods.equipmentandquickslots";

    /// <summary>
    /// CraftedVehicleHealth.Placement carries its own HarmonyPatch attribute targeting
    /// Player.PlacePiece, so it is listed as a patch class next to its outer class.
    /// </summary>
    internal static readonly Type[] Patches =
    {
        typeof(NoAutoEquip),
        typeof(LiveBuildMenu),
        typeof(BuildToolHealthBars),
        typeof(TamedCropTrampling),
        typeof(GrownPlantCreator),
        typeof(CombatHealthBars),
        typeof(CombatTargets),
        typeof(CreatureHover),
        typeof(TamingHoverText),
        typeof(DistantTamingHover),
        typeof(SwimSpeed),
        typeof(SneakSpeed),
        typeof(CraftedVehicleHealth),
        typeof(CraftedVehicleHealth.Placement)
    };

    internal static readonly Type[] GravePatches =
    {
        typeof(GraveSlotRecovery.RecordRows),
        typeof(GraveSlotRecovery.AutomaticPickup),
        typeof(GraveSlotRecovery.TakeAll),
        typeof(GraveSlotRecovery.RememberQuiver)
    };

    /// <summary>
    /// These delegates read and write private fields. CharacterView is used by CombatHealthBars,
    /// InteractMask by CreatureHover, and AoeOwner by TamedCropTrampling.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Player, int> InteractMask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    internal static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
}

[HarmonyPatch(typeof(Humanoid), "Pickup")]
internal static class NoAutoEquip
{
    /// <summary>
    /// Runs before Pickup and clears its autoequip argument, but only for players, so other
    /// humanoids keep vanilla behaviour.
    /// </summary>
    private static void Prefix(Humanoid __instance, ref bool autoequip)
    {
        if (__instance is Player && Plugin.QolNoAutoEquip.Value) autoequip = false;
    }
}

[HarmonyPatch(typeof(BuildUi), "Update")]
internal static class LiveBuildMenu
{
    /// <summary>
    /// Throttles refreshes against unscaled time, so they continue when the time scale is zero. A
    /// refresh at 10.0 s schedules the next one at 10.2 s, and frames in between return early.
    /// </summary>
    private static float nextRefresh;

    private static void Postfix(List<BuildUiPieceButton> ___m_pieceButtons)
    {
        if (!Plugin.QolLiveBuildMenu.Value
            || ___m_pieceButtons == null
            || Time.unscaledTime < nextRefresh) return;

        nextRefresh = Time.unscaledTime + 0.2f;
        foreach (BuildUiPieceButton button in ___m_pieceButtons)
        {
            // Unity's bool conversion also filters out destroyed buttons. Hidden buttons are
            // skipped.
            if (button && button.gameObject.activeInHierarchy)
            {
                button.UpdateRequirements();
            }
        }
    }
}

[HarmonyPatch(typeof(Player), "GetHoverCreature")]
internal static class BuildToolHealthBars
{
    private static readonly HoverSearch FindHoverObject = AccessTools.MethodDelegate<HoverSearch>(AccessTools.Method(typeof(Player), "FindHoverObject"));

    private delegate void HoverSearch(Player player, out GameObject hoveredObject, out Character hoveredCreature);

    /// <summary>
    /// Vanilla returns no creature while the build tool is in place mode. This re-runs the private
    /// hover search and takes its creature instead. It skips the search when a creature was already
    /// found, when the player is dead, or when a doodad controller is active.
    /// </summary>
    private static void Postfix(Player __instance, ref Character __result)
    {
        if (!Plugin.QolBuildToolHealthBars.Value
            || __result
            || !__instance.InPlaceMode()
            || __instance.IsDead()
            || __instance.GetDoodadController() != null) return;

        // The hovered object is discarded, and only the creature out value overwrites __result,
        // which may still be null.
        FindHoverObject(__instance, out _, out __result);
    }
}

[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class TamedCropTrampling
{
    /// <summary>
    /// Remembers which ObjectDB instance CultivatorPieces was built from, so the set is rebuilt
    /// whenever ObjectDB.instance changes.
    /// </summary>
    private static ObjectDB cultivatorSource;
    private static readonly HashSet<string> CultivatorPieces = [];

    /// <summary>
    /// Checks whether the target's prefab name matches a piece in the Cultivator item's build
    /// table. If the item or its table is missing, the set stays empty and every target returns
    /// false until the instance changes.
    /// </summary>
    private static bool CultivatorPlant(GameObject target)
    {
        if (cultivatorSource != ObjectDB.instance)
        {
            cultivatorSource = ObjectDB.instance;
            CultivatorPieces.Clear();
            GameObject cultivator = cultivatorSource ? cultivatorSource.GetItemPrefab("Cultivator") : null;
            ItemDrop item = cultivator ? cultivator.GetComponent<ItemDrop>() : null;
            PieceTable table = item ? item.m_itemData.m_shared.m_buildPieces : null;
            if (table)
            {
                foreach (GameObject piecePrefab in table.m_pieces)
                {
                    if (piecePrefab) CultivatorPieces.Add(piecePrefab.name);
                }
            }
        }

        return CultivatorPieces.Contains(Utils.GetPrefabName(target));
    }

    /// <summary>
    /// Returning false skips Aoe.OnHit and reports no hit. This applies only when the Aoe is the
    /// run-damage object of a tamed creature's MovementDamage, so all other area damage passes
    /// through unchanged.
    /// </summary>
    private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
    {
        if (!Plugin.QolTamedCrops.Value) return true;
        Character owner = QualityOfLife.AoeOwner(__instance);
        if (!owner || !owner.IsTamed()
            || !owner.TryGetComponent(out MovementDamage movement)
            || movement.m_runDamageObject != __instance.gameObject
            ) return true;

        GameObject target = Projectile.FindHitObject(collider);
        if (!target) return true;

        var destructible = target.GetComponent<IDestructible>();
        // Trees stay damageable.
        if (destructible is { } && (destructible.GetDestructibleType() & DestructibleType.Tree) != 0)
            return true;

        Plant plant = target.GetComponent<Plant>();
        Pickable pickable = target.GetComponent<Pickable>();
        Piece piece = target.GetComponent<Piece>();
        // Only plants, pickables or pieces from the cultivator table are candidates. A
        // player-built wall has a Piece that is not in the table, so it returns true here and is
        // trampled normally.
        if (!plant && !pickable && (!piece || !CultivatorPlant(target)))
            return true;

        // Saplings that grow into a TreeBase are trampled as usual.
        if (plant) foreach (GameObject grownPrefab in plant.m_grownPrefabs)
        {
            if (grownPrefab && grownPrefab.GetComponent<TreeBase>()) return true;
        }

        ZNetView view = target.GetComponent<ZNetView>();
        // The creator comes from the Piece, or else from the ZDO's s_creator value, which
        // GrownPlantCreator writes onto grown plants.
        long creator = piece
            ? piece.GetCreator()
            : view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
        // Unowned targets are protected only when they are harvestable pickables standing on
        // cultivated terrain. A wild berry bush with creator 0 on uncultivated ground falls
        // through to vanilla damage.
        if (creator == 0L
            && (!pickable
                || !pickable.m_harvestable
                || Heightmap.FindHeightmap(target.transform.position) is not Heightmap heightmap
                || !heightmap
                || !heightmap.IsCultivated(target.transform.position)))
            return true;

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Plant), "Grow")]
internal static class GrownPlantCreator
{
    /// <summary>
    /// Captures the sapling's creator before Grow replaces it. Harmony hands __state to the
    /// Postfix.
    /// </summary>
    private static void Prefix(Plant __instance, out long __state)
    {
        __state = __instance.TryGetComponent(out Piece piece) ? piece.GetCreator() : 0L;
    }

    private static void Postfix(GameObject __result, long __state)
    {
        // The creator is not copied onto grown trees, and nothing is written when the sapling had
        // no creator.
        if (!__result || __state == 0L || __result.GetComponent<TreeBase>()) return;
        ZNetView view = __result.GetComponent<ZNetView>();
        if (view && view.IsValid())
            view.GetZDO().Set(ZDOVars.s_creator, __state);
    }
}

[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class CombatHealthBars
{
    private static readonly int ObstructionMask = LayerMask.GetMask("Default", "static_solid",
        "Default_small", "piece", "terrain", "viewblock", "vehicle");
    /// <summary>
    /// Shared buffer that grows as needed. Its size carries over between calls.
    /// </summary>
    private static RaycastHit[] obstructionHits = new RaycastHit[32];

    /// <summary>
    /// Casts a ray from origin to destination. A full buffer may mean hits were dropped, so it
    /// doubles and recasts: 32 hits become a 64-slot buffer. Hits are scanned unordered, which is
    /// fine because any blocking hit ends the search. Terrain blocks; pieces, plants and pickables
    /// do not; trees do not; any other collider blocks.
    /// </summary>
    private static bool Obstructed(Vector3 origin, Vector3 destination)
    {
        Vector3 direction = destination - origin;
        int count = Physics.RaycastNonAlloc(origin, direction, obstructionHits,
            direction.magnitude, ObstructionMask, QueryTriggerInteraction.Ignore);
        while (count == obstructionHits.Length)
        {
            Array.Resize(ref obstructionHits, obstructionHits.Length * 2);
            count = Physics.RaycastNonAlloc(origin, direction, obstructionHits,
                direction.magnitude, ObstructionMask, QueryTriggerInteraction.Ignore);
        }

        for (int i = 0; i < count; i++)
        {
            Collider collider = obstructionHits[i].collider;
            if (collider.GetComponentInParent<Heightmap>()) return true;
            if (collider.GetComponentInParent<Piece>()
                || collider.GetComponentInParent<Plant>()
                || collider.GetComponentInParent<Pickable>()) continue;

            var destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null || (destructible.GetDestructibleType() & DestructibleType.Tree) == 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// HudData is a private nested type, so its fields are reached through object-typed refs.
    /// </summary>
    private static readonly AccessTools.FieldRef<object, float> HoverTimer = AccessTools.FieldRefAccess<float>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");
    private static readonly AccessTools.FieldRef<object, GameObject> Display = AccessTools.FieldRefAccess<GameObject>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");

    /// <summary>
    /// Before UpdateHuds, each tracked HUD is checked. It must belong to an awake, living
    /// non-player, non-boss creature that is either an alerted enemy of the player or a known
    /// animal. Its hover timer is then set to 0 when visible or to m_hoverShowDuration when hidden.
    /// </summary>
    private static void Prefix(EnemyHud __instance, Player player,
        IDictionary ___m_huds)
    {
        if (!Plugin.QolCombatHealthBars.Value) return;
        Camera camera = Utils.GetMainCamera();
        if (!player || player.IsDead() || !camera || ___m_huds == null) return;

        ZDOID playerId = player.GetZDOID();
        foreach (DictionaryEntry entry in ___m_huds)
        {
            Character character = (Character)entry.Key;
            if (!character || character.IsPlayer() || character.IsBoss() || character.m_hideHud || character.IsDead())
                continue;
            BaseAI ai = character.GetBaseAI();
            if (!ai || ai.IsSleeping()) continue;
            if (!(ai.IsAlerted() && BaseAI.IsEnemy(player, character)) && !CreatureHover.KnownAnimal(character))
                continue;

            ZNetView view = QualityOfLife.CharacterView(character);
            ZDO zdo = view ? view.GetZDO() : null;
            // The creature's last target, written by CombatTargets, must equal the player's ZDOID
            // within QolAttackerRange. Such attackers are never treated as hidden, even behind
            // walls.
            bool targetingPlayer = !playerId.IsNone() && zdo is not null
                && zdo.GetZDOID(CombatTargets.TargetKey) == playerId
                && Vector3.Distance(player.transform.position, character.transform.position) <= Plugin.QolAttackerRange.Value;
            // A creature is hidden only when both its centre and its eye are blocked. One clear
            // line counts as visible. The raycasts are skipped entirely for creatures targeting
            // the player.
            bool hidden = !targetingPlayer
                && Obstructed(camera.transform.position, character.GetCenterPoint())
                && Obstructed(camera.transform.position, character.GetEyePoint());
            HoverTimer(entry.Value) = hidden ? __instance.m_hoverShowDuration : 0f;
        }
    }

    /// <summary>
    /// After UpdateHuds, the bar for the animal the camera sits inside is moved to a point 2 units
    /// ahead of and 0.15 up from the camera and forced active. It must still be the player's hover
    /// creature, be tracked in m_huds, and be within the HUD's show distance.
    /// </summary>
    private static void Postfix(Player player, IDictionary ___m_huds)
    {
        Character animal = CreatureHover.BodyHover;
        Camera camera = Utils.GetMainCamera();
        if (!Plugin.QolTamingHover.Value
            || !player
            || player.IsDead()
            || player.GetDoodadController() != null
            || !camera
            || !animal
            || animal.IsDead()
            || animal.IsBoss()
            || animal.m_hideHud
            || player.GetHoverCreature() != animal
            || ___m_huds == null
            || Vector3.Distance(player.transform.position, animal.transform.position) >= EnemyHud.instance.m_maxShowDistance
            || !___m_huds.Contains(animal)) return;

        GameObject gui = Display(___m_huds[animal]);
        if (!gui) return;

        gui.transform.position = Utils.WorldToScreenPointScaled(camera,
            camera.transform.position + camera.transform.forward * 2f + camera.transform.up * 0.15f);
        gui.SetActive(true);
    }
}

[HarmonyPatch(typeof(BaseAI), "SetTargetInfo")]
internal static class CombatTargets
{
    internal static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID("EvleNo.CombatTarget");

    /// <summary>
    /// Mirrors the AI's target into the ZDO, writing only when the value differs so repeated calls
    /// with the same target leave the ZDO untouched.
    /// </summary>
    private static void Postfix(ZNetView ___m_nview, ZDOID targetID)
    {
        ZDO zdo = ___m_nview ? ___m_nview.GetZDO() : null;
        if (zdo is not null && zdo.GetZDOID(TargetKey) != targetID)
            zdo.Set(TargetKey, targetID);
    }
}

[HarmonyPatch(typeof(Player), "FindHoverObject")]
internal static class CreatureHover
{
    private static readonly AccessTools.FieldRef<Player, float> InteractionDistance = AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance");
    private static readonly int CreatureMask = LayerMask.GetMask("character", "character_net", "character_ghost");
    private static Collider[] overlapping = new Collider[16];
    private static RaycastHit[] rayHits = new RaycastHit[32];

    /// <summary>
    /// Cleared at the start of every FindHoverObject postfix. It is set either to the tameable
    /// creature whose collider contains the camera, or to a known animal that the distant ray finds
    /// within interaction reach.
    /// </summary>
    internal static Character BodyHover;

    // An absent timer is a clean animal, and a lowered one is an active attempt.
    internal static bool StartedTaming(Tameable animal)
    {
        ZNetView view = animal.GetComponent<ZNetView>();
        return view && view.IsValid()
            && view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, animal.m_tamingTime) < animal.m_tamingTime;
    }

    /// <summary>
    /// True only for Tameable creatures that are tamed or already have a lowered taming timer.
    /// </summary>
    internal static bool KnownAnimal(Character character)
    {
        Tameable tameable = character.GetComponent<Tameable>();
        return tameable && (character.IsTamed() || StartedTaming(tameable));
    }

    private static bool Available(Character character) =>
        character
        && !character.IsPlayer()
        && !character.IsDead()
        && character.GetHealth() > 0f
        && (!character.GetBaseAI() || !character.GetBaseAI().IsSleeping());

    /// <summary>
    /// Two stages. First, a 0.001-radius overlap at the camera finds tameable creatures whose
    /// collider contains the camera, and the one whose surface is closest to the eye wins.
    /// Otherwise a camera-forward ray looks for a known animal beyond vanilla's reach. In both
    /// stages the hover object is set only within interaction distance plus hover offset, with no
    /// non-creature geometry in between.
    /// </summary>
    private static void Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
    {
        BodyHover = null;
        if (!Plugin.QolTamingHover.Value) return;

        Camera camera = Utils.GetMainCamera();
        if (!camera || __instance.IsDead()) return;

        Vector3 anchor = camera.transform.position;
        Vector3 eye = __instance.GetEyePoint();
        int layers = QualityOfLife.InteractMask(__instance);
        int count = Physics.OverlapSphereNonAlloc(anchor, 0.001f, overlapping,
            layers & CreatureMask, QueryTriggerInteraction.Ignore);
        // Doubles the buffer while it fills completely, since overflowing colliders would be
        // dropped.
        while (count == overlapping.Length)
        {
            Array.Resize(ref overlapping, overlapping.Length * 2);
            count = Physics.OverlapSphereNonAlloc(anchor, 0.001f, overlapping,
                layers & CreatureMask, QueryTriggerInteraction.Ignore);
        }

        float bestDistance = float.PositiveInfinity;
        Vector3 point = default;
        for (int i = 0; i < count; i++)
        {
            Collider collider = overlapping[i];
            var character = collider.GetComponentInParent<Character>();
            if (!Available(character) || !character.GetComponent<Tameable>()) continue;

            // ClosestPoint returns the query point itself when that point is inside the collider.
            // A squared gap under 1e-8, meaning 0.0001 units, therefore means the camera is
            // inside. It needs a Measurable collider.
            if (!Measurable(collider) || (collider.ClosestPoint(anchor) - anchor).sqrMagnitude > 1e-8f) continue;
            Vector3 candidate = collider.ClosestPoint(eye);
            float distance = (candidate - eye).sqrMagnitude;
            if (distance >= bestDistance) continue;

            bestDistance = distance;
            point = candidate;
            BodyHover = character;
        }

        if (BodyHover)
        {
            hoverCreature = BodyHover;
            hover = Vector3.Distance(eye, point) < InteractionDistance(__instance) + BodyHover.GetHoverOffset()
                && !Physics.Linecast(eye, point, layers & ~CreatureMask, QueryTriggerInteraction.Ignore)
                    ? BodyHover.gameObject
                    : null;
            return;
        }
        // The ray stage runs only when vanilla found no hover object, EnemyHud exists, and
        // vanilla's creature is either absent or a known animal.
        if (hover || !EnemyHud.instance || hoverCreature && !KnownAnimal(hoverCreature)) return;

        float showDistance = EnemyHud.instance.m_maxShowDistance;
        var ray = new Ray(anchor, camera.transform.forward);
        // Extends the ray by the camera-to-player gap. With a show distance of 30 and the camera 4
        // units from the player, the ray reaches 34.
        float maximum = showDistance + Vector3.Distance(anchor, __instance.transform.position);
        int rayCount = Physics.RaycastNonAlloc(ray, rayHits, maximum, layers);
        while (rayCount == rayHits.Length)
        {
            Array.Resize(ref rayHits, rayHits.Length * 2);
            rayCount = Physics.RaycastNonAlloc(ray, rayHits, maximum, layers);
        }

        var nearestHit = new RaycastHit();
        float nearest = float.PositiveInfinity;
        // RaycastNonAlloc results are unordered, so the nearest hit is found by hand, ignoring the
        // player's own colliders.
        for (int i = 0; i < rayCount; i++)
        {
            RaycastHit candidate = rayHits[i];
            if (candidate.collider.GetComponentInParent<Player>() == __instance
                || candidate.distance >= nearest) continue;
            nearestHit = candidate;
            nearest = candidate.distance;
        }
        // A default RaycastHit has no collider, so this means nothing was hit.
        if (!nearestHit.collider) return;

        var animal = nearestHit.collider.GetComponentInParent<Character>();
        // Only the nearest hit counts. A wall in front of the animal ends the search.
        if (!Available(animal) || !KnownAnimal(animal)
            || Vector3.Distance(__instance.transform.position, animal.transform.position) >= showDistance)
            return;

        // hoverCreature is set even out of reach, so distant taming progress can show. The hover
        // object needs reach and a clear line.
        hoverCreature = animal;
        // Concave mesh colliders can't use ClosestPoint, so the ray's hit point is used instead.
        point = Measurable(nearestHit.collider) ? nearestHit.collider.ClosestPoint(eye) : nearestHit.point;
        if (Vector3.Distance(eye, point) < InteractionDistance(__instance) + animal.GetHoverOffset()
            && !Physics.Linecast(eye, point, layers & ~CreatureMask, QueryTriggerInteraction.Ignore))
        {
            hover = animal.gameObject;
            BodyHover = animal;
        }
    }

    private static bool Measurable(Collider collider) => collider is BoxCollider or SphereCollider or CapsuleCollider
        || collider is MeshCollider { convex: true };
}

[HarmonyPatch(typeof(Tameable), "GetHoverText")]
internal static class TamingHoverText
{
    private static readonly System.Func<Tameable, int> Tameness = AccessTools.MethodDelegate<System.Func<Tameable, int>>(AccessTools.Method(typeof(Tameable), "GetTameness"));

    /// <summary>
    /// Builds the animal's name, followed by the localized tameness percentage and status.
    /// </summary>
    internal static string Progress(Tameable animal) =>
        animal.GetName() + Localization.instance.Localize(" ( $hud_tameness " + Tameness(animal) + "%, " + animal.GetStatusString() + " )");

    /// <summary>
    /// Replaces vanilla text only for untamed animals whose timer has started dropping while
    /// GetTameness still reads 0.
    /// </summary>
    private static void Postfix(Tameable __instance, ref string __result)
    {
        if (Plugin.QolTamingHover.Value
            && !__instance.IsTamed()
            && CreatureHover.StartedTaming(__instance)
            && Tameness(__instance) == 0)
            __result = Progress(__instance);
    }
}

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class DistantTamingHover
{
    /// <summary>
    /// Shows taming progress for a hover creature found without a hover object, which is the
    /// distant case from CreatureHover. It requires an untamed animal with taming started, within
    /// EnemyHud's show distance, and no visible text viewer.
    /// </summary>
    private static void Postfix(Hud __instance, Player player)
    {
        if (!Plugin.QolTamingHover.Value
            || !player
            || player.IsDead()
            || player.GetDoodadController() != null
            || player.GetHoverObject()
            || TextViewer.instance && TextViewer.instance.IsVisible()) return;

        Character character = player.GetHoverCreature();
        Tameable animal = character ? character.GetComponent<Tameable>() : null;
        if (animal && !animal.IsTamed()
            && CreatureHover.StartedTaming(animal)
            && EnemyHud.instance
            && Vector3.Distance(player.transform.position, character.transform.position) < EnemyHud.instance.m_maxShowDistance)
            __instance.m_hoverName.text = TamingHoverText.Progress(animal);
    }
}

[HarmonyPatch(typeof(Character), "UpdateSwimming")]
internal static class SwimSpeed
{
    /// <summary>
    /// The m_swimSpeed load takes a Character and leaves a float. The static WithSkill call
    /// consumes and returns the same, so the stack stays balanced.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.LoadsField(AccessTools.Field(typeof(Character), "m_swimSpeed")),
            AccessTools.Method(typeof(SwimSpeed), nameof(WithSkill)), 1, "Valheim's swimming speed read changed.");

    /// <summary>
    /// Players gain up to 25%. With m_swimSpeed 2 and a skill factor of 0.5, the result is 2 ×
    /// 1.125 = 2.25.
    /// </summary>
    private static float WithSkill(Character character) =>
        character.m_swimSpeed * (Plugin.QolSwimSpeed.Value && character.IsPlayer()
            ? 1f + 0.25f * character.GetSkillFactor(Skills.SkillType.Swim)
            : 1f);
}

[HarmonyPatch(typeof(Character), "UpdateWalking")]
internal static class SneakSpeed
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.LoadsField(AccessTools.Field(typeof(Character), "m_crouchSpeed")),
            AccessTools.Method(typeof(SneakSpeed), nameof(WithSkill)), 1, "Valheim's sneaking speed read changed.");

    /// <summary>
    /// The bonus is a percentage. With a bonus of 50 and a skill factor of 0.4, crouch speed is
    /// multiplied by 1.2. A bonus of 0 or less, a non-player character or an encumbered player all
    /// get the vanilla speed.
    /// </summary>
    private static float WithSkill(Character character)
    {
        float bonus = Plugin.QolSneakSpeed.Value;
        if (bonus <= 0f
            || !character.IsPlayer()
            || character.IsEncumbered()) return character.m_crouchSpeed;

        return character.m_crouchSpeed * (1f + bonus / 100f
            * character.GetSkillFactor(Skills.SkillType.Sneak));
    }
}

[HarmonyPatch(typeof(WearNTear), "Awake")]
internal static class CraftedVehicleHealth
{
    private const string CraftingKey = "EvleNo.BuilderCrafting";

    /// <summary>
    /// Carts and ships get their configured bonus. Every other piece gets -1, which marks it as not
    /// a vehicle.
    /// </summary>
    private static float Bonus(WearNTear piece) => piece.GetComponent<Vagon>()
        ? Plugin.CartHealthBonus.Value
        : piece.GetComponent<Ship>()
            ? Plugin.BoatHealthBonus.Value
            : -1f;

    /// <summary>
    /// Runs ahead of other Awake prefixes and multiplies health only when a skill was stored at
    /// placement. With a bonus of 0.5 and a stored skill of 0.8, health becomes 1.4×.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(WearNTear __instance)
    {
        float bonus = Bonus(__instance);
        ZNetView view;
        ZDO zdo;
        if (bonus <= 0f
            || !(view = __instance.GetComponent<ZNetView>())
            || (zdo = view.GetZDO()) is null
            || !zdo.GetFloat(CraftingKey, out float skill)) return;

        __instance.m_health *= 1f + bonus * Mathf.Clamp01(skill);
    }

    /// <summary>
    /// Runs on the placing client after vanilla OnPlaced. The skill key is absent during the
    /// earlier Awake, so the multiplier is applied here instead. An existing key returns early,
    /// which prevents compounding. A bonus of exactly 0 still records the skill, with no health
    /// change.
    /// </summary>
    private static void OnPlaced(WearNTear piece)
    {
        float bonus = Bonus(piece);
        if (bonus < 0f) return;

        ZDO zdo = piece.GetComponent<ZNetView>()?.GetZDO();
        Player player = Player.m_localPlayer;
        if (zdo is null || !player || zdo.GetFloat(CraftingKey, out _)) return;

        // Uses 0 when the crafting skill has no entry.
        float level = player.GetSkills().GetSkillList()
            .FirstOrDefault(skill => skill.m_info.m_skill == Skills.SkillType.Crafting)?.m_level ?? 0f;
        // Lets status effects adjust the level before it is stored.
        player.GetSEMan().ModifySkillLevel(Skills.SkillType.Crafting, ref level);
        // A level of 70 stores 0.7, and with a bonus of 0.5 health becomes 1.35×.
        float skill = Mathf.Clamp01(level / 100f);
        zdo.Set(CraftingKey, skill);
        piece.m_health *= 1f + Mathf.Max(0f, bonus) * skill;
        // Writes the raised health into the ZDO, so the stored value matches the new m_health.
        zdo.Set(ZDOVars.s_health, piece.m_health);
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class Placement
    {
        /// <summary>
        /// The instance call to WearNTear.OnPlaced and the static Placed(WearNTear) use the same
        /// stack, so the swap is direct.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(WearNTear), "OnPlaced")),
                AccessTools.Method(typeof(Placement), nameof(Placed)), 1, "Valheim's piece placement callback changed.");

        /// <summary>
        /// Runs vanilla OnPlaced first. Exceptions from the health logic are logged as warnings
        /// instead of escaping PlacePiece.
        /// </summary>
        private static void Placed(WearNTear piece)
        {
            piece.OnPlaced();
            try { OnPlaced(piece); }
            catch (Exception e) { Plugin.Log.LogWarning("Crafted vehicle health: " + e.Message); }
        }
    }
}
