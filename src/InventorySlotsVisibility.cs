using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo;

// Keeps every inventory and container slot on screen.
//
// Only the individual windows under m_inventoryRoot move, never the root
// itself. A window is repositioned when its slots lie off screen, when its
// slots lie under another window drawn in front of them, or when its own
// frame reaches past the screen edge. Each move is a straight shift in
// screen coordinates, so the window keeps its own orientation.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class InventorySlotsVisibility
{
    private sealed class Moved
    {
        public Vector2 Home;
        public Vector2 Placed;
    }

    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");

    // Original and adjusted position of every window that was moved.
    private static readonly ConditionalWeakTable<RectTransform, Moved> MovedWindows =
        new ConditionalWeakTable<RectTransform, Moved>();

    // Windows that currently carry an adjustment of ours.
    private static readonly List<RectTransform> Touched = new List<RectTransform>();
    private static readonly List<RectTransform> Scratch = new List<RectTransform>();
    private static readonly List<RectTransform> Windows = new List<RectTransform>();
    private static readonly Dictionary<(RectTransform Cover, RectTransform Window), Rect> Hidden =
        new Dictionary<(RectTransform, RectTransform), Rect>();
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Grows with every distinct message and is never cleared.
    /// </summary>
    private static readonly HashSet<string> Reported = new HashSet<string>();

    private const float Interval = 0.25f;
    private const float Margin = 4f;

    private static Canvas canvas;
    private static Transform canvasFor;
    private static float nextCheck;
    private static int lastFingerprint;

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(InventoryGui __instance)
    {
        if (!InventoryGui.IsVisible() || !Plugin.InventorySlotsVisibility.Value)
        {
            if (Touched.Count > 0)
            {
                RestoreAll();
            }
            lastFingerprint = 0;
            return;
        }
        if (Time.unscaledTime < nextCheck)
        {
            return;
        }
        nextCheck = Time.unscaledTime + Interval;

        Transform root = __instance.m_inventoryRoot;
        // No adjustments are made while an item is being dragged, so slots don't shift under the
        // cursor.
        if (!root || DragItem(__instance))
        {
            return;
        }
        // The canvas lookup is cached and repeated only when a different root appears.
        if (canvasFor != root)
        {
            canvasFor = root;
            canvas = root.GetComponentInParent<Canvas>()?.rootCanvas;
        }
        if (!canvas)
        {
            return;
        }

        // Skip the check while nothing it depends on has changed.
        if (Fingerprint(__instance, root) == lastFingerprint)
        {
            return;
        }

        try
        {
            Check(__instance, root);
            // Recomputed after Check, so the moves it just made become part of the baseline and
            // don't count as a change next round.
            lastFingerprint = Fingerprint(__instance, root);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Inventory Slots Visibility stopped: " + e.Message);
            Plugin.InventorySlotsVisibility.Value = false;
        }
    }

    // Cheap summary of everything the decisions depend on: the screen, the
    // canvas, which windows are active and where they are.
    private static int Fingerprint(InventoryGui gui, Transform root)
    {
        unchecked
        {
            int hash = 17;
            hash = hash * 31 + Screen.width;
            hash = hash * 31 + Screen.height;
            hash = hash * 31 + canvas.scaleFactor.GetHashCode();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                hash = hash * 31 + i;
                if (child is RectTransform rect)
                {
                    hash = hash * 31 + rect.anchoredPosition.GetHashCode();
                    hash = hash * 31 + rect.sizeDelta.GetHashCode();
                }
            }
            InventoryGrid player = gui.m_playerGrid;
            if (player)
            {
                hash = hash * 31 + Elements(player).Count;
            }
            InventoryGrid container = gui.ContainerGrid;
            if (container && container.gameObject.activeInHierarchy)
            {
                // The offset keeps a shown container grid distinguishable from a hidden one that
                // has the same element count.
                hash = hash * 31 + Elements(container).Count + 7;
            }
            // Zero is reserved for "no fingerprint yet", set while the inventory is closed, so a
            // real hash never collides with it.
            return hash == 0 ? 1 : hash;
        }
    }

    private static void Check(InventoryGui gui, Transform root)
    {
        // Overlay canvases map screen points with a null camera; the other render modes need the
        // canvas camera.
        Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Rect area = canvas.pixelRect;
        // Keep a small margin from the screen edge.
        area = new Rect(area.x + Margin, area.y + Margin, area.width - 2f * Margin, area.height - 2f * Margin);

        // Work the game undid stops counting, so the window can be left
        // alone when it is in its original place again.
        Scratch.Clear();
        Scratch.AddRange(Touched);
        foreach (RectTransform window in Scratch)
        {
            if (window && MovedWindows.TryGetValue(window, out Moved moved))
            {
                // A position that no longer matches the one we set means the game moved the window
                // itself, so its own placement wins and ours is dropped.
                if (window.anchoredPosition != moved.Placed)
                {
                    Forget(window);
                }
                else
                {
                    // Every fix below is a fit correction, so it gets
                    // recomputed from each window's own place rather than
                    // letting corrections pile up between checks.
                    window.anchoredPosition = moved.Home;
                }
            }
        }

        FindWindows(root, area, camera);
        // Settle one move judged against the old layout before judging the next.
        for (int i = 0; i < 3; i++)
        {
            if (!FixOnce(gui, root, area, camera))
            {
                break;
            }
        }

        // Windows that came out unchanged lose their remembered place, so
        // they are judged afresh next round.
        Scratch.Clear();
        Scratch.AddRange(Touched);
        foreach (RectTransform window in Scratch)
        {
            // A window whose moves cancelled out, ending exactly at Home, needs no restoring and
            // is dropped from the bookkeeping.
            if (!window || (MovedWindows.TryGetValue(window, out Moved fit) && window.anchoredPosition == fit.Home))
            {
                Forget(window);
            }
        }
    }

    private static void FindWindows(Transform root, Rect screen, Camera camera)
    {
        Windows.Clear();
        for (int i = 0; i < root.childCount; i++)
        {
            if (root.GetChild(i) is not RectTransform window || !window.gameObject.activeInHierarchy)
            {
                continue;
            }
            Rect bounds = ScreenRect(window, camera);
            // Tiny rects and ones covering more than 60% of the screen are treated as backgrounds
            // or overlays, not windows, so they are never moved or treated as covers.
            if (bounds.width <= 1f || bounds.height <= 1f || bounds.width * bounds.height > 0.6f * screen.width * screen.height)
            {
                continue;
            }
            if (Visible(window))
            {
                Windows.Add(window);
            }
        }
    }

    private static bool FixOnce(InventoryGui gui, Transform root, Rect screen, Camera camera)
    {
        // Slots first: slots off screen or under a window drawn in front
        // of them.
        for (int grid = 0; grid < 2; grid++)
        {
            InventoryGrid inventory = grid == 0 ? gui.m_playerGrid : gui.ContainerGrid;
            if (!inventory || !inventory.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Per window and whatever hides its slots, the union of the
            // hidden slots.
            Hidden.Clear();
            foreach (InventoryElement element in Elements(inventory))
            {
                if (!element || !element.gameObject.activeInHierarchy)
                {
                    continue;
                }
                RectTransform own = TopWindow(element.transform, root);
                if (!own)
                {
                    continue;
                }
                Rect bounds = ScreenRect((RectTransform)element.transform, camera);
                Vector2 center = bounds.center;
                // Slots already hidden by a scroll mask are the scroll view's business, and moving
                // the window would not reveal them.
                if (Clipped(element.transform, center, camera))
                {
                    continue;
                }
                // Off the actual screen: the element's own window has to
                // bring it back inside.
                RectTransform cover = null;
                if (!screen.Contains(center))
                {
                    cover = own;
                }
                else
                {
                    foreach (RectTransform window in Windows)
                    {
                        // A higher sibling index draws later, so only such windows can cover this
                        // one's slots.
                        if (window != own && window.GetSiblingIndex() > own.GetSiblingIndex())
                        {
                            if (ScreenRect(window, camera).Contains(center))
                            {
                                cover = window;
                                break;
                            }
                        }
                    }
                }
                if (cover == null)
                {
                    continue;
                }
                var key = (cover, own);
                // All hidden slots of one window under the same cover are merged, so a single
                // shift clears them all at once.
                Hidden[key] = Hidden.TryGetValue(key, out Rect worst) ? Union(worst, bounds) : bounds;
            }
            foreach (var pair in Hidden)
            {
                var (cover, window) = pair.Key;
                Rect reach = pair.Value;
                // Off screen is judged by the reach of the window's own
                // slots.
                if (cover == window)
                {
                    if (Move(window, Inside(reach, screen), camera, "slots of " + window.name + " were off screen"))
                    {
                        return true;
                    }
                    continue;
                }
                // The player window stays put; the window covering it moves
                // off its hidden slots instead.
                RectTransform moved = window == gui.m_player ? cover : window;
                Vector2 shift = moved == window
                    ? Apart(ScreenRect(window, camera), reach, ScreenRect(cover, camera), screen)
                    : Apart(ScreenRect(cover, camera), ScreenRect(cover, camera), reach, screen);
                if (shift == Vector2.zero && moved != window)
                {
                    // No room to move the covering window, so the covered
                    // one moves after all.
                    moved = window;
                    shift = Apart(ScreenRect(window, camera), reach, ScreenRect(cover, camera), screen);
                }
                if (Move(moved, shift, camera, cover.name + " covered slots of " + window.name))
                {
                    return true;
                }
            }
        }

        // Finally the frame of each window also has to come back on screen.
        foreach (RectTransform window in Windows)
        {
            if (Move(window, Inside(ScreenRect(window, camera), screen), camera, window.name + " reached past the screen edge"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Visible(RectTransform window)
    {
        for (RectTransform rect = window; rect; rect = rect.parent as RectTransform)
        {
            CanvasGroup group = rect.GetComponent<CanvasGroup>();
            // A nearly transparent CanvasGroup anywhere above hides the whole window, whatever its
            // graphics are.
            if (group && group.alpha < 0.05f)
            {
                return false;
            }
        }
        if (Drawn(window))
        {
            return true;
        }
        for (int i = 0; i < window.childCount; i++)
        {
            if (Drawn(window.GetChild(i)))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Drawn(Transform transform)
    {
        Graphic graphic = transform.GetComponent<Graphic>();
        return graphic && graphic.enabled && transform.gameObject.activeInHierarchy && graphic.color.a > 0.05f;
    }

    private static bool Clipped(Transform element, Vector2 center, Camera camera)
    {
        for (Transform transform = element.parent; transform; transform = transform.parent)
        {
            if ((transform.GetComponent<RectMask2D>() || transform.GetComponent<Mask>()) && transform is RectTransform mask)
            {
                if (!ScreenRect(mask, camera).Contains(center))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static RectTransform TopWindow(Transform transform, Transform root)
    {
        // Returns null when the transform is not under root, since the walk runs past it up to the
        // top of the hierarchy.
        while (transform && transform.parent != root)
        {
            transform = transform.parent;
        }
        return transform as RectTransform;
    }

    private static Rect ScreenRect(RectTransform rect, Camera camera)
    {
        rect.GetWorldCorners(Corners);
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < 4; i++)
        {
            Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, Corners[i]);
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private static Rect Union(Rect a, Rect b)
    {
        return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
    }

    // A screen shift for just that: the edges that stick out, or the whole
    // rect when it is wider or taller than the screen (left and top, so the
    // start of its content stays in view).
    private static Vector2 Inside(Rect rect, Rect screen)
    {
        // When the rect is wider than the area, its left edge is aligned so the start stays
        // visible and the right side overflows.
        float x = rect.width > screen.width ? screen.xMin - rect.xMin
            : rect.xMin < screen.xMin ? screen.xMin - rect.xMin
            : rect.xMax > screen.xMax ? screen.xMax - rect.xMax : 0f;
        // Screen y grows upward, so aligning yMax keeps the top of an oversized rect in view.
        float y = rect.height > screen.height ? screen.yMax - rect.yMax
            : rect.yMin < screen.yMin ? screen.yMin - rect.yMin
            : rect.yMax > screen.yMax ? screen.yMax - rect.yMax : 0f;
        return new Vector2(x, y);
    }

    // Smallest screen shift of the whole window that moves the part off
    // the still rect and keeps the window on the screen. Of the four
    // directions that fit, the shortest one wins; when none fits, the
    // shift is zero.
    private static Vector2 Apart(Rect window, Rect part, Rect still, Rect screen)
    {
        Vector2 bestShift = Vector2.zero;
        float bestSqr = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            Vector2 shift = i == 0 ? new Vector2(still.xMin - part.xMax - Margin, 0f)
                : i == 1 ? new Vector2(still.xMax - part.xMin + Margin, 0f)
                : i == 2 ? new Vector2(0f, still.yMin - part.yMax - Margin)
                : new Vector2(0f, still.yMax - part.yMin + Margin);
            Rect moved = new Rect(window.position + shift, window.size);
            // Directions that would push the window past the area are rejected outright rather
            // than clamped.
            if (moved.xMin < screen.xMin || moved.xMax > screen.xMax || moved.yMin < screen.yMin || moved.yMax > screen.yMax)
            {
                continue;
            }
            if (shift.sqrMagnitude < bestSqr)
            {
                bestShift = shift;
                bestSqr = shift.sqrMagnitude;
            }
        }
        return bestShift;
    }

    private static bool Move(RectTransform window, Vector2 screenShift, Camera camera, string reason)
    {
        // Sub-pixel shifts are ignored so rounding noise doesn't cause endless tiny moves.
        if (screenShift.sqrMagnitude < 1f || window.parent is not RectTransform parent)
        {
            return false;
        }
        Vector2 origin = RectTransformUtility.WorldToScreenPoint(camera, window.position);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, origin, camera, out Vector2 from)
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, origin + screenShift, camera, out Vector2 to))
        {
            return false;
        }
        // Home is captured only on the first move of a window, so later moves in the same or later
        // rounds keep pointing back at the game's original place.
        Moved remembered = MovedWindows.GetValue(window, w => new Moved { Home = w.anchoredPosition });
        // The shift is converted to the parent's local space as the difference of two mapped
        // points, so parent scale and camera projection are accounted for. For example, a 100 px
        // screen shift under a canvas scale of 2 becomes 50 local units.
        window.anchoredPosition += to - from;
        remembered.Placed = window.anchoredPosition;
        if (!Touched.Contains(window))
        {
            Touched.Add(window);
        }
        string entry = $"{reason}; moved {window.name} by {Mathf.RoundToInt(screenShift.x)}, {Mathf.RoundToInt(screenShift.y)} px (screen {Screen.width}x{Screen.height})";
        // Each distinct message is logged once, so repeated identical fixes don't flood the log.
        if (Reported.Add(entry))
        {
            Plugin.Log.LogInfo("Inventory Slots Visibility: " + entry);
        }
        return true;
    }

    private static void Forget(RectTransform window)
    {
        Touched.Remove(window);
        if (window)
        {
            MovedWindows.Remove(window);
        }
    }

    // Back to the layout the game chose, so the mod leaves no trace once
    // it is toggled off or the inventory is closed.
    private static void RestoreAll()
    {
        foreach (RectTransform window in Touched)
        {
            // Only windows still where we put them go home, so a position the game set in the
            // meantime is not overwritten.
            if (window && MovedWindows.TryGetValue(window, out Moved moved) && window.anchoredPosition == moved.Placed)
            {
                window.anchoredPosition = moved.Home;
            }
        }
        foreach (RectTransform window in Touched)
        {
            if (window)
            {
                MovedWindows.Remove(window);
            }
        }
        Touched.Clear();
    }
}
