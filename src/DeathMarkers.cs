using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo
{
    // Adds a button to the big map that removes the local player's saved death markers. The
    // button shows only while there are some; the first click asks for confirmation and a second
    // click soon after removes them all.
    [HarmonyPatch(typeof(Minimap), "Update")]
    static class DeathMarkers
    {
        // How often the pins are counted while the big map is open.
        const float CheckInterval = 0.25f;

        // How long the second click has after the first.
        const float ConfirmTime = 3f;

        // The space between the button and the selected death marker or the map's bottom edge.
        const float Gap = 6f;
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        static readonly List<Minimap.PinData> Removing = new List<Minimap.PinData>();
        static readonly Vector3[] Corners = new Vector3[4];

        static Button button;
        static TMP_Text label;
        static float nextCheck;
        static float confirmUntil;
        static int shown = -1;

        static void Postfix(Minimap __instance)
        {
            // Closing the big map also cancels a pending confirmation.
            if (!__instance.m_largeRoot || !__instance.m_largeRoot.activeInHierarchy)
            {
                confirmUntil = 0f;
                return;
            }

            // Unscaled time keeps the checks and the confirm window running while game time is
            // slowed or paused.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckInterval;

            // With the setting off the count is 0, so the button is hidden.
            int count = Plugin.DeathMarkerButton.Value ? Count(__instance) : 0;

            // Hidden when there is nothing to remove.
            if (count == 0)
            {
                if (button) button.gameObject.SetActive(false);
                return;
            }
            if (!button)
            {
                // When the Take all button is not available yet, this is tried again at the next
                // check.
                if (!Create(__instance)) return;
            }

            button.gameObject.SetActive(true);
            Place(__instance);

            // The text is only rewritten when the count or the confirming state changes.
            bool confirming = Time.unscaledTime < confirmUntil;
            // Here count is above zero, so one int holds both the count and the state: 3 markers
            // while confirming gives -3, otherwise 3.
            int state = confirming ? -count : count;
            if (state == shown) return;
            shown = state;
            label.text = confirming ? $"Click again: remove {count}" : $"Remove death markers ({count})";
        }

        static int Count(Minimap map)
        {
            List<Minimap.PinData> pins = Pins(map);
            int count = 0;
            if (pins != null) foreach (Minimap.PinData pin in pins) if (IsDeathMarker(pin)) count++;
            return count;
        }

        /// <summary>
        /// Only saved death pins count. Death pins with m_save off are neither counted nor removed.
        /// </summary>
        static bool IsDeathMarker(Minimap.PinData pin) => pin != null && pin.m_type == Minimap.PinType.Death && pin.m_save;

        static bool Create(Minimap map)
        {
            // A copy of the inventory's Take all button, without its gamepad hint, localisation
            // and tooltip, and with its own click listeners replaced.
            Button takeAll = InventoryGui.instance ? InventoryGui.instance.m_takeAllButton : null;
            if (!takeAll) return false;
            GameObject copy = Object.Instantiate(takeAll.gameObject, map.m_largeRoot.transform, false);
            copy.name = "EvleNo_RemoveDeathMarkers";
            foreach (UIGamePad gamepad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                // The hint is an object of its own, so it is destroyed along with the gamepad
                // component.
                if (gamepad.m_hint) Object.Destroy(gamepad.m_hint);
                Object.Destroy(gamepad);
            }
            foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true)) Object.Destroy(localize);
            foreach (UITooltip tip in copy.GetComponentsInChildren<UITooltip>(true)) Object.Destroy(tip);
            // Placed by hand every time rather than by a layout group.
            LayoutElement ignoreLayout = copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>();
            ignoreLayout.ignoreLayout = true;
            button = copy.GetComponent<Button>();
            label = copy.GetComponentInChildren<TMP_Text>(true);
            if (!button || !label)
            {
                Object.Destroy(copy);
                button = null;
                return false;
            }
            // A fresh event drops the listeners copied from Take all, so a click here never takes
            // items.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Clicked);
            label.textWrappingMode = TextWrappingModes.NoWrap;

            // Centred on the point it is placed at, and at least 240 wide so the label fits.
            RectTransform rect = (RectTransform)copy.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Mathf.Max(rect.sizeDelta.x, 240f), rect.sizeDelta.y);
            shown = -1;
            return true;
        }

        static void Place(Minimap map)
        {
            // In the big map's own rect: beside the selected death marker, on the side that faces
            // the map's centre, or at the bottom centre with none selected; kept inside the map.
            var root = (RectTransform)map.m_largeRoot.transform;
            RectTransform self = (RectTransform)button.transform;
            RectTransform pin = map.m_selectedIconDeath ? map.m_selectedIconDeath.rectTransform : null;
            // The pin's parent Button is used when there is one, else the icon itself.
            RectTransform anchor = pin == null ? null : pin.GetComponentInParent<Button>()?.transform as RectTransform ?? pin;

            Vector2 size = self.rect.size, place;
            Rect bounds = root.rect;
            if (anchor) {
                anchor.GetWorldCorners(Corners);
                // Corners 0 and 2 are bottom-left and top-right, so this is the anchor's vertical
                // middle in the map's space.
                float middleHeight = (root.InverseTransformPoint(Corners[0]).y + root.InverseTransformPoint(Corners[2]).y) * .5f;

                // Inside a narrow parent, the sides are taken from that parent.
                if (anchor.parent is RectTransform dock && dock != root && dock.rect.width < root.rect.width / 3f)
                    dock.GetWorldCorners(Corners);

                Vector3 left = root.InverseTransformPoint(Corners[0]), right = root.InverseTransformPoint(Corners[2]);
                // A pin right of the centre puts the button on its left. For a pin spanning x 100
                // to 140 with the centre at 0, a width of 240 and a gap of 6, the button sits at x
                // = 100 - 6 - 120 = -26.
                place = (left.x + right.x) * .5f > root.rect.center.x
                    ? new Vector2(left.x - Gap - size.x * .5f, middleHeight)
                    : new Vector2(right.x + Gap + size.x * .5f, middleHeight);
            } else {
                place = new Vector2(
                    root.rect.center.x,
                    root.rect.yMin + Gap + size.y * .5f
                );
            }

            // Clamping by half the size keeps the whole button inside the map, not just its
            // centre.
            place.x = Mathf.Clamp(place.x, bounds.xMin + size.x * .5f, bounds.xMax - size.x * .5f);
            place.y = Mathf.Clamp(place.y, bounds.yMin + size.y * .5f, bounds.yMax - size.y * .5f);
            self.localPosition = new Vector3(place.x, place.y, 0f);
        }

        static void Clicked()
        {
            Minimap current = Minimap.instance;
            if (current == null) return;

            // The first click only asks for confirmation.
            if (Time.unscaledTime >= confirmUntil)
            {
                confirmUntil = Time.unscaledTime + ConfirmTime;
                // Resetting nextCheck makes the label change on the next frame instead of up to a
                // quarter second later.
                nextCheck = 0f;
                return;
            }
            confirmUntil = 0f;
            nextCheck   = 0f;

            // Pins are collected first, so nothing is removed from m_pins while it is being
            // enumerated.
            Removing.Clear();
            List<Minimap.PinData> pins = Pins(current);
            if (pins != null) foreach (Minimap.PinData pin in pins) if (IsDeathMarker(pin)) Removing.Add(pin);

            // The game's own remove.
            foreach (Minimap.PinData pin in Removing) current.RemovePin(pin);

            if (Removing.Count > 0)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Removing.Count == 1 ? "Removed 1 death marker" : $"Removed {Removing.Count} death markers");
            // The shared list is emptied, so it keeps no removed pins between clicks.
            Removing.Clear();
        }
    }
}
