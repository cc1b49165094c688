/*
 * When blocking starts during an attack that can be cancelled, stops the local player's attack,
 * clears its queued follow-ups, sets a time before which new attacks are refused, and sends an RPC
 * so every client blends that player's animator out of attack states. Two weak tables keyed by
 * Attack hold per-attack flags. Landed records attacks whose trigger has run, which picks how long
 * to wait. Cancelled makes later triggers of a stopped attack skip. The SetControls patch finds
 * the moment blocking turns on by comparing the flag before and after the original, then clears
 * both attack-hold flags until the player lets go of them.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Ends the local player's current attack when blocking starts, and ignores attack holds
/// until they are released, so a held attack does not start again after the cancel.
/// </summary>
internal static class AttackCancel
{
    private const float BlendSeconds = 0.1f;
    private const float WindupWait = 0.2f;
    private const string Rpc = "EvleNo_AttackCancel";
    /// <summary>
    /// Compared with AnimatorStateInfo.tagHash to recognise a state tagged as an attack on any
    /// layer.
    /// </summary>
    private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
    /// <summary>
    /// Full-path hashes of the idle states that Blend cross-fades to: Movement on the base layer
    /// and None on the upperbody layer.
    /// </summary>
    private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
    private static readonly int UpperBodyIdle = Animator.StringToHash("upperbody.None");
    /// <summary>
    /// Each FieldRef gives a reference to a private game field, so the assignments in Cancel and
    /// Controls write straight into the object.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Character, bool> Blocking =
        AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    private static readonly AccessTools.FieldRef<Character, bool> AttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
    private static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
    private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
    private static readonly AccessTools.FieldRef<Player, float> QueuedSecondAttack =
        AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
    private static readonly AccessTools.FieldRef<Attack, float> AttackTime =
        AccessTools.FieldRefAccess<Attack, float>("m_time");
    /// <summary>
    /// Entries vanish when their Attack is collected, and the value is always Marker, so only a
    /// key's presence matters.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, object> Landed = new();
    private static readonly ConditionalWeakTable<Attack, object> Cancelled = new();
    private static readonly object Marker = new();
    /// <summary>
    /// A Time.time value. While the clock is below it, Waiting refuses StartAttack for the local
    /// player. Cancel sets it.
    /// </summary>
    internal static float AttackAllowedAt;
    /// <summary>
    /// Set by a cancel and cleared once neither attack hold is set, so a button held through the
    /// cancel cannot start a new attack.
    /// </summary>
    private static bool holdIgnored;

    internal static bool IsCancelled(Attack attack)
    {
        return attack != null && Cancelled.TryGetValue(attack, out _);
    }

    internal static void MarkCancelled(Attack attack)
    {
        // ConditionalWeakTable.Add throws if the key is already present. The check makes marking
        // the same attack twice do nothing.
        if (attack != null && !Cancelled.TryGetValue(attack, out _))
        {
            Cancelled.Add(attack, Marker);
        }
    }

    private static bool CanCancel(Player player)
    {
        return CurrentAttack(player) != null
            && player.InAttack()
            && !player.IsDead()
            && !player.InDodge()
            && !player.InPlaceMode()
            && !player.IsEncumbered()
            && !player.InMinorAction()
            && !player.IsStaggering();
    }

    /// <summary>
    /// The attack is captured before the fields are nulled. Clearing the previous and current
    /// attack and both queue timers stops a buffered attack from starting right after the cancel.
    /// </summary>
    private static void Cancel(Player player)
    {
        Attack attack = CurrentAttack(player);
        attack.Stop();
        MarkCancelled(attack);
        QueuedBowRelease.Forget(attack);

        PreviousAttack(player) = null;
        CurrentAttack(player) = null;
        QueuedAttack(player) = 0f;
        QueuedSecondAttack(player) = 0f;
        // If the attack has already triggered, the wait runs to the estimated end of its
        // animation. Otherwise it is the fixed 0.2 s WindupWait.
        AttackAllowedAt = Time.time + (Landed.TryGetValue(attack, out _)
            ? Remaining(CharacterAnimator(player), AttackTime(attack))
            : WindupWait);
        // Sent to everybody, the sender included, so the local animator is interrupted by the same
        // handler. A null animation name is sent as an empty string, which makes Interrupt skip
        // resetting triggers.
        player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc,
            attack.m_attackAnimation ?? "");
    }

    // Seconds left of the attack animation, estimated from how long it has run so far,
    // and never less than the windup wait.
    private static float Remaining(Animator animator, float elapsed)
    {
        float remaining = WindupWait;
        if (!animator) return remaining;
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            AnimatorStateInfo state = State(animator, layer);
            float normalized = Mathf.Clamp01(state.normalizedTime);
            // Layers whose normalized time is zero are skipped, which avoids dividing by zero.
            // Clamp01 keeps a looped time past 1 from giving a negative remainder.
            if (state.tagHash == AttackTag && normalized > 0f)
            {
                // Example: 0.3 s elapsed at normalized 0.25 gives 0.75 × 0.3 / 0.25 = 0.9 s left.
                remaining = Mathf.Max(remaining, (1f - normalized) * elapsed / normalized);
            }
        }
        return remaining;
    }

    private static AnimatorStateInfo State(Animator animator, int layer)
    {
        // During a transition the target state is read, so an attack state that is still being
        // entered already counts.
        return animator.IsInTransition(layer)
            ? animator.GetNextAnimatorStateInfo(layer)
            : animator.GetCurrentAnimatorStateInfo(layer);
    }

    private static void Interrupt(Player player, string animation)
    {
        Animator animator = CharacterAnimator(player);
        if (!animator) return;
        // Resets every trigger whose name starts with the attack's animation name, so a pending
        // trigger cannot fire the attack again after the blend.
        if (!string.IsNullOrEmpty(animation))
        {
            foreach (AnimatorControllerParameter parameter in animator.parameters
                .Where(parameter => parameter.type == AnimatorControllerParameterType.Trigger
                    && parameter.name.StartsWith(animation)))
            {
                animator.ResetTrigger(parameter.nameHash);
            }
        }
        Blend(animator, 0, Movement);
        int upper = animator.GetLayerIndex("upperbody");
        // GetLayerIndex gives -1 when the layer is missing. The test against 0 also skips the base
        // layer, which was blended just above.
        if (upper > 0)
        {
            Blend(animator, upper, UpperBodyIdle);
        }
    }

    private static void Blend(Animator animator, int layer, int state)
    {
        // Only a layer that is in, or moving into, an attack-tagged state is blended, and only if
        // the target state exists, so other animations are left alone.
        if (State(animator, layer).tagHash == AttackTag && animator.HasState(layer, state))
        {
            animator.CrossFadeInFixedTime(state, BlendSeconds, layer);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class SkipCancelled
    {
        /// <summary>
        /// Runs before other prefixes. Returning false skips the original trigger for an attack
        /// that was cancelled.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance)
        {
            QueuedBowRelease.BeforeTrigger(__instance);
            return !IsCancelled(__instance);
        }

        private static void Postfix(Attack __instance, bool __runOriginal)
        {
            // __runOriginal is false whenever a prefix skipped the original, so Landed only
            // records triggers that actually ran.
            if (__runOriginal && !Landed.TryGetValue(__instance, out _))
            {
                Landed.Add(__instance, Marker);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Register
    {
        private static void Postfix(Player __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null)
            {
                // The handler captures this player, so on every client the RPC interrupts that
                // player's own animator.
                view.Register<string>(Rpc, (_, animation) => Interrupt(__instance, animation));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Controls
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Carries the block flag from before SetControls into the postfix. Blocking has just
            // started when this is false and the flag is now true.
            __state = Blocking(__instance);
        }

        private static void Postfix(Player __instance, bool __state)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Plugin.AttackCancelEnabled.Value && !__state && Blocking(__instance)
                && CanCancel(__instance))
            {
                Cancel(__instance);
                holdIgnored = true;
            }
            // While holds are ignored, both hold flags are forced off on every call. The ignoring
            // ends on the first call where neither hold was already set.
            if (!holdIgnored) return;
            if (!AttackHold(__instance) && !SecondaryAttackHold(__instance))
            {
                holdIgnored = false;
            }
            AttackHold(__instance) = false;
            SecondaryAttackHold(__instance) = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Waiting
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Other humanoids, and the local player once the time has passed, run StartAttack
            // normally. Otherwise the attack is refused by reporting false without running the
            // original.
            if (__instance != Player.m_localPlayer || Time.time >= AttackAllowedAt)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }
}
