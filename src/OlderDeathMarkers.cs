/*
 * Adds a button to the large map that removes every saved death pin after a second confirming
 * click. The check is hooked on Minimap.Update and limited to every quarter second. The button is
 * created on first need by cloning the inventory's take-all button and is placed beside the death
 * icon. Static fields shared by Postfix and Clicked hold the pending confirmation, the next check
 * time and the last label state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    internal static class DeathMarkers
    {
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Pins to delete are collected first, because RemovePin changes the pin list that is being
        /// enumerated.
        /// </summary>
        private static readonly List<Minimap.PinData> Removing = new();
        private static readonly Vector3[] Corners = new Vector3[4];
        private const float CheckInterval = 0.25f;
        private const float ConfirmTime = 3f;
        private const float Gap = 6f;

        private static Button button;
        private static TMPro.TMP_Text label;
        private static float nextCheck;
        private static float confirmUntil;
        /// <summary>
        /// Last label state written: the count when idle and the negative count while confirming,
        /// so the text is set only when that state changes.
        /// </summary>
        private static int shown = -1;

        private static void Postfix(Minimap __instance)
        {
            if (!__instance.m_largeRoot || !__instance.m_largeRoot.activeInHierarchy)
            {
                // Closing the large map cancels a pending confirmation.
                confirmUntil = 0;
                return;
            }
            // Unscaled time keeps the check running while the game is paused.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckInterval;

            // With the option off the count is treated as 0, which hides the button.
            int count = Plugin.DeathMarkerButton.Value ? Count(__instance) : 0;
            if (count == 0)
            {
                if (button) button.gameObject.SetActive(false);
                return;
            }
            // If cloning fails, the attempt repeats on the next check.
            if (!button && !Create(__instance)) return;

            button.gameObject.SetActive(true);
            Place(__instance);

            bool confirming = Time.unscaledTime < confirmUntil;
            // Five markers give 5 normally and -5 while confirming, so arming the click changes
            // the label.
            int state = confirming ? -count : count;
            if (state == shown) return;
            shown = state;
            label.text = confirming
                ? string.Format("Click again: remove {0}", count)
                : string.Format("Remove death markers ({0})", count);
        }

        private static int Count(Minimap map)
        {
            int count = 0;
            List<Minimap.PinData> pins = Pins(map);
            if (pins != null)
                foreach (Minimap.PinData pin in pins)
                    if (IsDeathMarker(pin)) count++;
            return count;
        }

        /// <summary>
        /// Only death pins that are saved count; unsaved death pins are left alone.
        /// </summary>
        private static bool IsDeathMarker(Minimap.PinData pin)
            => pin != null && pin.m_type == Minimap.PinType.Death && pin.m_save;

        private static bool Create(Minimap map)
        {
            Button source = InventoryGui.instance ? InventoryGui.instance.m_takeAllButton : null;
            if (!source) return false;

            GameObject created = Object.Instantiate(source.gameObject, map.m_largeRoot.transform, false);
            created.name = "EvleNo_RemoveDeathMarkers";

            // Gamepad hints, localization and tooltips are stripped so they cannot replace the
            // label or show the take-all prompt.
            foreach (UIGamePad pad in created.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint) Object.Destroy(pad.m_hint);
                Object.Destroy(pad);
            }
            foreach (Localize localize in created.GetComponentsInChildren<Localize>(true))
                Object.Destroy(localize);
            foreach (UITooltip tooltip in created.GetComponentsInChildren<UITooltip>(true))
                Object.Destroy(tooltip);

            // Ignoring layout stops the map's layout groups from moving the button away from where
            // Place puts it.
            LayoutElement ignore = created.GetComponent<LayoutElement>() ?? created.AddComponent<LayoutElement>();
            ignore.ignoreLayout = true;
            button = created.GetComponent<Button>();
            label = created.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (!button || !label)
            {
                Object.Destroy(created);
                button = null;
                return false;
            }

            // A fresh event drops the take-all handlers the clone carried.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Clicked);
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            RectTransform parent = (RectTransform)created.transform;
            // Centered anchors and pivot make the position set in Place the button's center. The
            // width is at least 240 so the label fits on one line.
            parent.anchorMin = parent.anchorMax = parent.pivot = new Vector2(0.5f, 0.5f);
            parent.sizeDelta = new Vector2(Mathf.Max(parent.sizeDelta.x, 240f), parent.sizeDelta.y);
            // Forces the next update to write the label.
            shown = -1;
            return true;
        }

        private static void Place(Minimap map)
        {
            RectTransform table = (RectTransform)map.m_largeRoot.transform;
            RectTransform mine = (RectTransform)button.transform;
            RectTransform icon = map.m_selectedIconDeath ? map.m_selectedIconDeath.rectTransform : null;
            // Uses the death icon's button if there is one, else the icon itself.
            RectTransform takeAll = icon ? icon.GetComponentInParent<Button>()?.transform as RectTransform ?? icon : null;
            Rect bounds = table.rect;
            Vector2 size = mine.rect.size;
            Vector2 position;
            if (takeAll)
            {
                takeAll.GetWorldCorners(Corners);
                // Vertical middle of the icon in map coordinates, taken before the corners may be
                // replaced below.
                float row = (table.InverseTransformPoint(Corners[0]).y + table.InverseTransformPoint(Corners[2]).y) * 0.5f;
                // A narrow wrapper that is under a third of the map width supplies the horizontal
                // edges, so the button clears the whole group.
                if (takeAll.parent is RectTransform wrapper && wrapper != table)
                    if (wrapper.rect.width < bounds.width / 3f)
                        wrapper.GetWorldCorners(Corners);
                Vector3 iconLeft = table.InverseTransformPoint(Corners[0]);
                Vector3 iconRight = table.InverseTransformPoint(Corners[2]);
                // Left plus right is twice the icon's center: an icon right of the map center puts
                // the button on its left, otherwise on its right.
                position = iconLeft.x + iconRight.x > bounds.center.x * 2f
                    ? new Vector2(iconLeft.x - Gap - size.x * 0.5f, row)
                    : new Vector2(iconRight.x + Gap + size.x * 0.5f, row);
            }
            else
            {
                // Without a death icon the button sits at the bottom center.
                position = new Vector2(bounds.center.x, bounds.yMin + Gap + size.y * 0.5f);
            }
            // Clamping keeps the whole button inside the map area.
            position.x = Mathf.Clamp(position.x, bounds.xMin + size.x * 0.5f, bounds.xMax - size.x * 0.5f);
            position.y = Mathf.Clamp(position.y, bounds.yMin + size.y * 0.5f, bounds.yMax - size.y * 0.5f);
            mine.localPosition = new Vector3(position.x, position.y, 0);
        }

        private static void Clicked()
        {
            Minimap map = Minimap.instance;
            if (!map) return;
            // The first click arms a three-second window; zeroing nextCheck makes the next update
            // show the confirm text.
            if (Time.unscaledTime >= confirmUntil)
            {
                confirmUntil = Time.unscaledTime + ConfirmTime;
                nextCheck = 0;
                return;
            }
            // A second click inside the window disarms it and removes the markers.
            confirmUntil = 0;
            nextCheck = 0;
            Removing.Clear();
            List<Minimap.PinData> pins = Pins(map);
            if (pins != null)
                foreach (Minimap.PinData pin in pins)
                    if (IsDeathMarker(pin)) Removing.Add(pin);
            foreach (Minimap.PinData pin in Removing)
                map.RemovePin(pin);
            // Reports the removal with singular or plural wording, and says nothing when there was
            // nothing to remove.
            if (Removing.Count > 0)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Removing.Count == 1
                        ? "Removed 1 death marker"
                        : string.Format("Removed {0} death markers", Removing.Count));
            Removing.Clear();
        }
    }
}
