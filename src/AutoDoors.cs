/*
 * Watches doors the local player opens and later closes them through an RPC. A door is watched
 * only if it is closed, has no key item, can be closed and was placed by a player. Each entry
 * stores the door, when it was opened, and a box around its solid colliders. Update, checking at
 * most every 0.25 s, sends a close RPC once the configured delay has passed and no character
 * stands inside that box. The door's owner then sets the state to 0 if the door can still be
 * interacted with.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Closes doors the local player opened, once nobody is standing in the doorway.
/// </summary>
internal static class AutoDoors
{
    internal static readonly Type[] Patches = [typeof(Register), typeof(Opened)];
    private const string CloseRpc = "EvleNo_CloseDoor";
    private static readonly AccessTools.FieldRef<Door, ZNetView> View =
        AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
    /// <summary>
    /// Delegate to the door's private CanInteract method, used by the RPC handler before closing.
    /// </summary>
    private static readonly Func<Door, bool> CanInteract =
        AccessTools.MethodDelegate<Func<Door, bool>>(AccessTools.Method(typeof(Door), "CanInteract"));
    /// <summary>
    /// Entries are scanned backwards so RemoveAt never skips one. nearby is a buffer reused by each
    /// doorway check.
    /// </summary>
    private static readonly List<Watched> watched = new();
    private static readonly List<Character> nearby = new();
    private static float nextCheck;

    private sealed class Watched
    {
        internal Door door;
        internal float openedAt;
        internal Bounds doorway;
    }

    private static bool Handles(Door door)
    {
        if (!door || door.m_keyItem != null || door.m_canNotBeClosed) return false;
        Piece piece = door.GetComponent<Piece>();
        return piece && piece.IsPlacedByPlayer();
    }

    private static int State(Door door)
    {
        ZNetView view = View(door);
        // A state of 0 counts as closed, and so does a door whose view is missing or invalid.
        if (!view || !view.IsValid()) return 0;
        return view.GetZDO().GetInt(ZDOVars.s_state);
    }

    // Covers every solid collider of the door, widened by a margin around it.
    private static Bounds Doorway(Door door)
    {
        // Starts at the door's position with zero size. The first solid collider replaces this
        // box, so the position only counts when no collider is found. Trigger colliders are
        // skipped.
        Bounds bounds = new(door.transform.position, Vector3.zero);
        bool found = false;
        foreach (Collider collider in door.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger) continue;
            if (found) bounds.Encapsulate(collider.bounds);
            else { bounds = collider.bounds; found = true; }
        }
        // Expand adds to the full size, so the box grows by 1 on each horizontal side and 0.5 up
        // and down.
        bounds.Expand(new Vector3(2f, 1f, 2f));
        return bounds;
    }

    internal static void Update()
    {
        if (watched.Count == 0 || Time.time < nextCheck) return;
        nextCheck = Time.time + 0.25f;
        float delay = Plugin.DoorsCloseSeconds.Value;
        for (int i = watched.Count - 1; i >= 0; i--)
        {
            Watched entry = watched[i];
            // Turning the feature off drops every watched door on the next check.
            if (!entry.door || !Plugin.DoorsCloseEnabled.Value)
            {
                watched.RemoveAt(i);
                continue;
            }
            if (State(entry.door) == 0)
            {
                // The entry is made before Interact opens the door, so a door may still read as
                // closed. Such a door is kept for up to 3 s, then dropped.
                if (Time.time - entry.openedAt > 3f) watched.RemoveAt(i);
                continue;
            }
            if (Time.time - entry.openedAt < delay) continue;
            if (SomeoneInDoorway(entry.doorway)) continue;
            ZNetView view = View(entry.door);
            if (view && view.IsValid()) view.InvokeRPC(CloseRpc);
            watched.RemoveAt(i);
        }
    }

    private static bool SomeoneInDoorway(Bounds doorway)
    {
        nearby.Clear();
        // A radius of the half-diagonal covers the whole box. Contains then keeps only characters
        // whose position is really inside it.
        Character.GetCharactersInRange(doorway.center, doorway.extents.magnitude, nearby);
        foreach (Character character in nearby)
        {
            if (character && doorway.Contains(character.transform.position)) return true;
        }
        return false;
    }

    [HarmonyPatch(typeof(Door), "Awake")]
    internal static class Register
    {
        private static void Postfix(Door __instance)
        {
            ZNetView view = View(__instance);
            if (!view || view.GetZDO() == null) return;
            Door door = __instance;
            view.Register(CloseRpc, _ =>
            {
                // Only the owner of the door's ZDO writes the state, and only for a door that is
                // still open.
                if (view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_state) != 0
                    && CanInteract(door))
                {
                    view.GetZDO().Set(ZDOVars.s_state, 0);
                }
            });
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class Opened
    {
        private static void Prefix(Door __instance, Humanoid character, bool hold, out bool __state)
        {
            // Hold interactions and doors that are already open are ignored, so closing a door
            // never starts a watch. Removing an earlier entry first avoids duplicates and restarts
            // the timer.
            __state = !hold && character == Player.m_localPlayer && Plugin.DoorsCloseEnabled.Value
                && Handles(__instance) && State(__instance) == 0;
            if (!__state) return;
            watched.RemoveAll(w => w.door == __instance);
            watched.Add(new() { door = __instance, openedAt = Time.time, doorway = Doorway(__instance) });
        }
    }
}
