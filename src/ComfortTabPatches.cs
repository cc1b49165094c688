/*
 * Adds a comfort tab to the build menu and marks comfort pieces that are present near the player.
 * The Awake prefix clones the last tab button and registers it with the tab handler. It reports
 * success through __state, so the postfix appends a ComfortPieceList only when a tab was actually
 * added. The UpdatePieceButtons and Hud.Update postfixes both call NearbyState.Update and set the
 * available piece count to -1 when it reports a change. The SetupPieceInfo postfix appends a
 * cached explanation of what the selected piece would add here.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo
{
    [HarmonyPatch]
    internal static class ComfortTabPatches
    {
        /// <summary>
        /// AfterUpdatePieceButtons finds a button's tick by this name, so this code creates at most
        /// one tick per button.
        /// </summary>
        private const string CheckName = "EvleNo_ComfortCheck";

        /// <summary>
        /// Tick colours: Green when NearbyState.Counts holds for the piece, Grey otherwise.
        /// </summary>
        private static readonly Color Green = new Color(0.45f, 0.95f, 0.45f);
        private static readonly Color Grey = new Color(0.62f, 0.62f, 0.62f);

        /// <summary>
        /// Harmony accessors that read and write private BuildUi fields by their exact names, so
        /// they depend on those names staying the same.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, RectTransform> TabContainerRef =
            AccessTools.FieldRefAccess<BuildUi, RectTransform>("m_tabContainer");
        private static readonly AccessTools.FieldRef<BuildUi, TabHandler> TabHandlerRef =
            AccessTools.FieldRefAccess<BuildUi, TabHandler>("m_tabHandler");
        private static readonly AccessTools.FieldRef<BuildUi, List<IPieceList>> PieceListsRef =
            AccessTools.FieldRefAccess<BuildUi, List<IPieceList>>("m_pieceLists");
        private static readonly AccessTools.FieldRef<BuildUi, int> AvailablePieceCountRef =
            AccessTools.FieldRefAccess<BuildUi, int>("m_availablePieceCount");
        private static readonly AccessTools.FieldRef<BuildUi, int> CurrentPieceListRef =
            AccessTools.FieldRefAccess<BuildUi, int>("m_currentPieceList");
        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> PieceButtonsRef =
            AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");

        // ---- The extra tab -------------------------------------------------------------

        [HarmonyPrefix, HarmonyPatch(typeof(BuildUi), "Awake")]
        private static void BeforeAwake(BuildUi __instance, out bool __state)
        {
            // Starts false, so every early return below leaves the postfix doing nothing.
            __state = false;
            if (!Plugin.ComfortTab.Value)
            {
                return;
            }
            var container = TabContainerRef.Invoke(__instance);
            var handler = TabHandlerRef.Invoke(__instance);
            // The clone needs at least two existing tabs to work out the spacing, and exactly one
            // handler entry per tab child; any other layout is skipped with a warning.
            if (container == null || handler == null || container.childCount < 2 ||
                handler.m_tabs.Count != container.childCount)
            {
                Plugin.Log.LogWarning("Build menu tabs have an unexpected layout; the Comfort tab is disabled.");
                return;
            }

            // The last tab is both the template and, with the one before it, the spacing step:
            // tabs at x=0 and x=120 put the new one at 120 + (120 - 0) = 240.
            var last = (RectTransform)container.GetChild(container.childCount - 1);
            var secondLast = (RectTransform)container.GetChild(container.childCount - 2);
            var tab = Object.Instantiate(last, container);
            tab.name = "EvleNo_ComfortTab";
            // A layout group places its children itself, so the manual offset is only applied when
            // there isn't one.
            if (container.GetComponent<LayoutGroup>() == null)
            {
                tab.anchoredPosition = last.anchoredPosition + (last.anchoredPosition - secondLast.anchoredPosition);
            }
            // Every text under the clone, inactive ones included, gets the configured name instead
            // of the copied label.
            foreach (var text in tab.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                text.text = Plugin.ComfortTabName.Value;
            }
            var button = tab.GetComponent<Button>();
            // A fresh click event drops any listeners copied along with the template, so the new
            // tab doesn't trigger the template tab's action.
            button.onClick = new Button.ButtonClickedEvent();
            handler.m_tabs.Add(new TabHandler.Tab { m_button = button });
            __state = true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "Awake")]
        private static void AfterAwake(BuildUi __instance, bool __state)
        {
            if (__state)
            {
                // Runs after the original Awake, and only when the prefix added the tab.
                PieceListsRef.Invoke(__instance).Add(new ComfortPieceList(Plugin.ComfortTabName.Value));
            }
        }

        // ---- Ticks ---------------------------------------------------------------------

        private static bool ComfortTabShown(BuildUi buildUi)
        {
            // The range check guards the list lookup against an index outside the list before the
            // type test.
            var lists = PieceListsRef.Invoke(buildUi);
            int index = CurrentPieceListRef.Invoke(buildUi);
            return index >= 0 && index < lists.Count && lists[index] is ComfortPieceList;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void AfterUpdatePieceButtons(BuildUi __instance)
        {
            var player = Player.m_localPlayer;
            // Ticks appear on the comfort tab, or on every tab when the everywhere option is set.
            bool ticks = player != null && (ComfortTabShown(__instance) || Plugin.ComfortChecksEverywhere.Value);
            // The tags were named before this rescan, so a change rebuilds the menu once more.
            if (ticks && NearbyState.Update(player, true))
            {
                AvailablePieceCountRef.Invoke(__instance) = -1;
            }
            foreach (var button in PieceButtonsRef.Invoke(__instance))
            {
                var piece = button.Piece;
                // A tick is wanted only for pieces with positive comfort that NearbyState reports
                // as present.
                bool wanted = ticks && piece != null && piece.m_comfort > 0 && NearbyState.IsHere(piece);
                var existing = button.transform.Find(CheckName);
                // A tick is only created once it's wanted; after that it stays on the button and
                // is switched on or off on each pass.
                if (existing == null)
                {
                    if (!wanted)
                    {
                        continue;
                    }
                    existing = CreateCheck(button.transform);
                }
                existing.gameObject.SetActive(wanted);
                if (wanted)
                {
                    // Both bars of the tick take the same colour.
                    var color = NearbyState.Counts(piece) ? Green : Grey;
                    foreach (var bar in existing.GetComponentsInChildren<Image>(true))
                    {
                        bar.color = color;
                    }
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "Update")]
        private static void AfterHudUpdate()
        {
            // Runs every HUD frame but returns early unless the build menu is active and ticks are
            // showing, so the nearby scan isn't done otherwise.
            var buildUi = Hud.instance != null ? Hud.instance.m_buildUi : null;
            var player = Player.m_localPlayer;
            if (buildUi == null || player == null || !buildUi.isActiveAndEnabled)
            {
                return;
            }
            if (!ComfortTabShown(buildUi) && !Plugin.ComfortChecksEverywhere.Value)
            {
                return;
            }
            // A change seen here resets the count in the same way as the UpdatePieceButtons
            // postfix, without needing a new selection.
            if (NearbyState.Update(player, false))
            {
                AvailablePieceCountRef.Invoke(buildUi) = -1;
            }
        }

        // A tick made of two bars at the button's top right corner.
        private static Transform CreateCheck(Transform button)
        {
            var check = new GameObject(CheckName, typeof(RectTransform));
            var rect = (RectTransform)check.transform;
            rect.SetParent(button, false);
            // Anchor and pivot at (1,1) pin the 18x16 box to the button's top-right corner, inset
            // 3 units left and down.
            Vector2 corner = new Vector2(1f, 1f);
            rect.anchorMax = rect.anchorMin = corner;
            rect.pivot = corner;
            rect.anchoredPosition = new Vector2(-3f, -3f);
            rect.sizeDelta = new Vector2(18f, 16f);
            // Moved to the last sibling so it draws over the button's own images.
            rect.SetAsLastSibling();
            // A short bar tilted -45 degrees and a longer one tilted 50 degrees form the tick.
            Bar(rect, new Vector2(5f, 6f), new Vector2(9f, 4f), -45f);
            Bar(rect, new Vector2(11f, 8f), new Vector2(15f, 4f), 50f);
            // Created hidden; the caller activates it when it's wanted.
            check.SetActive(false);
            return rect;
        }

        private static void Bar(RectTransform parent, Vector2 center, Vector2 size, float angle)
        {
            var bar = new GameObject("bar", typeof(RectTransform), typeof(Image), typeof(Outline));
            var rect = (RectTransform)bar.transform;
            rect.SetParent(parent, false);
            // Anchored at the parent's bottom-left, so center is measured from that corner of the
            // 18x16 box.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = center;
            rect.sizeDelta = size;
            rect.localRotation = Quaternion.Euler(0f, 0f, angle);
            // Not a raycast target, so clicks pass through the bar to the button underneath.
            bar.GetComponent<Image>().raycastTarget = false;
            var outline = bar.GetComponent<Outline>();
            // A dark outline offset down and right keeps the bar visible on light icons.
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        // ---- Why it counts -------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static void AfterSetupPieceInfo(Hud __instance, Piece piece)
        {
            var player = Player.m_localPlayer;
            if (!Plugin.ComfortHoverInfo.Value || piece == null || piece.m_comfort <= 0 || player == null)
            {
                return;
            }
            // Refreshed first so that NearbyState.Version and Counting match the player's current
            // surroundings before the cache is checked.
            NearbyState.Update(player, false);
            // The description is built fresh for each selection: cache the bit that
            // only depends on what's around, against the count it was worked out for.
            if (s_hoverVersion != NearbyState.Version)
            {
                s_hoverTexts.Clear();
                s_hoverVersion = NearbyState.Version;
            }
            // Keyed by piece name, so pieces that share a name also share one cached text.
            if (!s_hoverTexts.TryGetValue(piece.m_name, out string extra))
            {
                s_hoverTexts[piece.m_name] = extra = HoverText(piece);
            }
            // Appended to the description the game has just built for this selection.
            __instance.m_pieceDescription.text += extra;
        }

        /// <summary>
        /// s_hoverTexts holds the hover text per piece name, valid only while NearbyState.Version
        /// equals s_hoverVersion.
        /// </summary>
        private static readonly Dictionary<string, string> s_hoverTexts = new Dictionary<string, string>();
        private static int s_hoverVersion = -1;

        private static string HoverText(Piece piece)
        {
            var l = Localization.instance;
            string text = $"\n\n<color=#ffb347>Comfort +{piece.m_comfort}</color> ";
            text += piece.m_comfortGroup == Piece.ComfortGroup.None
                ? "(counts once, next to everything else)"
                : $"({ComfortGroups.Name(piece.m_comfortGroup)}: only the best one nearby counts)";

            // Counting gives the nearby piece that this one is compared against, or null when
            // there is none.
            var existing = NearbyState.Counting(piece);
            if (existing == null)
            {
                text += $"\nNothing like it within 10 m: <color=#7CFC7C>+{piece.m_comfort} here</color>.";
            }
            else if (existing.m_name == piece.m_name)
            {
                text += "\n<color=#7CFC7C>Already counts here.</color>";
            }
            else if (piece.m_comfort > existing.GetComfort())
            {
                text += $"\n{l.Localize(existing.m_name)} counts here now: <color=#7CFC7C>+{piece.m_comfort - existing.GetComfort()} more</color> with this one.";
            }
            else
            {
                text += $"\n{l.Localize(existing.m_name)} already counts here; this one adds nothing.";
            }
            return text;
        }
    }
}
