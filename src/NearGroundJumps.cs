/*
 * Lets the local player jump as if grounded when slightly above the ground, provided the
 * DoubleJump effect is active. The prefix saves m_lastGroundTouch in __state and sets it to 0, so
 * Character.Jump sees a fresh ground touch. The postfix restores the saved value, but only if Jump
 * left the timer at 0.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
internal static class NearGroundJumps
{
    private const float GroundRange = 1;

    private static readonly AccessTools.FieldRef<Character, float> SinceGround = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    private static readonly AccessTools.FieldRef<Character, float> SinceJump = AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
    private static readonly AccessTools.FieldRef<Character, bool> Touching = AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
    private static readonly AccessTools.FieldRef<Character, CapsuleCollider> Body = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
    private static readonly FieldInfo GroundMask = AccessTools.Field(typeof(Character), "s_groundRayMask");

    /// <summary>
    /// Runs first so that any later prefixes see the adjusted timer.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, out float __state)
    {
        __state = -1;
        if (__instance != Player.m_localPlayer || __instance.IsOnGround() || GrapplingPoint.m_localGrappler != null)
        {
            return;
        }

        // The jump qualifies with ground contact alone. Without contact, the character must not be
        // swimming, must have touched ground since its last jump, and must have ground within
        // range below. The effect is required in every case.
        if (!Touching(__instance) && (__instance.IsSwimming() || SinceJump(__instance) <= SinceGround(__instance) || !GroundBelow(__instance)) || !Player.m_localPlayer.HasActiveMagicEffect(EpicLoot.MagicEffectType.DoubleJump))
        {
            return;
        }

        __state = SinceGround(__instance);
        SinceGround(__instance) = 0;
    }

    private static void Postfix(Character __instance, float __state)
    {
        if (__state >= 0 && SinceGround(__instance) == 0)
        {
            SinceGround(__instance) = __state;
        }
    }

    private static bool GroundBelow(Character character)
    {
        float radius = Body(character).radius * 0.9f;
        // The sphere is 90% of the collider radius and starts 0.1 above its lowest point at the
        // feet. It travels GroundRange + 0.1 downward, reaching about 1 unit below the feet.
        return Physics.SphereCast(character.transform.position + Vector3.up * (radius + 0.1f), radius, Vector3.down, out _, GroundRange + 0.1f, (int)GroundMask.GetValue(null), QueryTriggerInteraction.Ignore);
    }
}
