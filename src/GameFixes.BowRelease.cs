/*
 * Holds back a bow release that comes while the local player is still in an attack or before
 * AttackCancel.AttackAllowedAt, then tracks the arrow attack it starts. The prefix of
 * UpdateAttackBowDraw forces m_attackHold on to keep drawing for up to one second, then forces it
 * off so the game releases. The postfix restores the flag read at entry. When a deferred release
 * starts a new bow attack, QueuedBowRelease keeps it and cancels it through AttackCancel if the
 * player changes, dies, swaps weapon, blocks or leaves before it triggers.
 */
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

internal static partial class GameFixes
{
    internal static readonly AccessTools.FieldRef<Character, bool> AttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
    internal static readonly AccessTools.FieldRef<Character, bool> Blocking =
        AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
}

[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class BowRelease
{
    private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime =
        AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");

    private const float MaxWait = 1f;
    /// <summary>
    /// Game time by which a deferred release must go through; any negative value means nothing is
    /// deferred. Static because a deferral spans frames.
    /// </summary>
    private static float releaseBy = -1f;

    private struct DrawState
    {
        internal bool AttackHeld;
        internal bool QueuedRelease;
        internal Attack PreviousAttack;
    }

    private static void Prefix(Player __instance, out DrawState __state)
    {
        // Captured before any forcing so Postfix can put back the player's real input.
        __state = new DrawState { AttackHeld = GameFixes.AttackHold(__instance) };
        if (__instance != Player.m_localPlayer) return;

        // No draw in progress: drop any deferral so it cannot carry into the next draw.
        if (DrawTime(__instance) <= 0f)
        {
            releaseBy = -1f;
            return;
        }

        var releasing = releaseBy >= 0f;
        // Button still held and nothing deferred: ordinary drawing, left to the game.
        if (!releasing && __state.AttackHeld)
            return;

        if (__instance.InAttack() ||
            Time.time < AttackCancel.AttackAllowedAt)
        {
            // The first blocked frame starts the clock, e.g. a release at time 10.2 gives
            // releaseBy 11.2; faking a held button keeps the draw alive until then.
            if (!releasing || Time.time < releaseBy)
            {
                if (!releasing) releaseBy = Time.time + MaxWait;
                GameFixes.AttackHold(__instance) = true;
                return;
            }
        }

        // Reached when nothing blocks the release or the window has run out; either way it happens
        // now.
        releaseBy = -1f;

        GameFixes.AttackHold(__instance) = false;
        __state.QueuedRelease = releasing;
        __state.PreviousAttack = GameFixes.CurrentAttack(__instance);
    }

    private static void Postfix(Player __instance, DrawState __state)
    {
        // Undoes the forced value so the next frame sees real input.
        GameFixes.AttackHold(__instance) = __state.AttackHeld;
        if (!__state.QueuedRelease) return;

        var attack = GameFixes.CurrentAttack(__instance);
        // A different attack using the bow skill means the deferred release fired here.
        if (attack != null && attack != __state.PreviousAttack && attack.GetWeapon()?.m_shared
                .m_skillType == Skills.SkillType.Bows)
            QueuedBowRelease.Track(__instance, attack);
    }
}

[HarmonyPatch]
internal static class QueuedBowRelease
{
    /// <summary>
    /// One pending attack at a time; Track overwrites an earlier pair without cancelling it.
    /// </summary>
    private static Player queuedPlayer;
    private static Attack queuedAttack;

    internal static void Track(Player player, Attack attack)
    {
        queuedPlayer = player;
        queuedAttack = attack;
    }

    internal static void Forget(Attack attack)
    {
        if (attack == queuedAttack) Clear();
    }

    private static void Clear()
    {
        queuedPlayer = null;
        queuedAttack = null;
    }

    /// <summary>
    /// Keeps the attack only while its player is still the live local player, is not blocking, and
    /// still runs this attack with the same weapon; the Unity bool test treats a destroyed player
    /// as gone.
    /// </summary>
    private static void Check()
    {
        if (queuedAttack == null) return;
        if (queuedPlayer && queuedPlayer == Player.m_localPlayer &&
            !queuedPlayer.IsDead() &&
            GameFixes.CurrentAttack(queuedPlayer) == queuedAttack &&
            queuedPlayer.GetCurrentWeapon() == queuedAttack.GetWeapon() &&
            !GameFixes.Blocking(queuedPlayer))
            return;

        CancelPending();
    }

    private static void CancelPending()
    {
        if (queuedAttack == null) return;

        AttackCancel.MarkCancelled(queuedAttack);
        queuedAttack.Abort();
        queuedAttack.Stop();
        Clear();
    }

    /// <summary>
    /// Validity is rechecked first, so a lapsed attack is cancelled even at its trigger; a matching
    /// one that survives is untracked and fires normally.
    /// </summary>
    internal static void BeforeTrigger(Attack attack)
    {
        Check();
        if (attack == queuedAttack) Clear();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    [HarmonyPrefix]
    private static void Leaving() => CancelPending();

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPostfix]
    private static void ControlsUpdated(Player __instance)
    {
        if (__instance == queuedPlayer || queuedPlayer != Player.m_localPlayer)
            Check();
    }
}
