/*
 * Stores a name in each container's network data under a hashed key. The key is changed only
 * through an RPC that the owner applies after cleaning the text. Update opens a text prompt when
 * the naming key is pressed over a container the player may access. Namer fills the prompt with
 * the current name and sends back the edited one. HoverName puts the saved name in place of the
 * container's name in the hover text and adds a key hint. ContentsRow builds a row of item icons
 * once and reuses it under the hover name, with stacks of the same item added together and sorted
 * by total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvleNo;

/// <summary>
/// Lets players with access write a name on a container and shows its contents while it is
/// hovered. The name is saved on the chest itself.
/// </summary>
internal static class Chests
{
    internal static readonly Type[] Patches = [typeof(Register), typeof(HoverName), typeof(ContentsRow)];
    private const string NameRpc = "EvleNo_ChestName";
    private const int NameLimit = 32;
    /// <summary>
    /// A stable hash, so every client reads and writes the same key.
    /// </summary>
    private static readonly int NameKey = StringExtensionMethods.GetStableHashCode("potato_chestname");
    private static readonly AccessTools.FieldRef<Container, ZNetView> View =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    /// <summary>
    /// Delegate to the container's private access check, given a player ID.
    /// </summary>
    private static readonly Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Register
    {
        private static void Postfix(Container __instance)
        {
            ZNetView view = View(__instance);
            if (!view || view.GetZDO() == null) return;
            view.Register<string>(NameRpc, (_, name) =>
            {
                // Only the owner writes. The text is cleaned again on arrival, so any sender's
                // name is stripped and limited.
                if (view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(NameKey, Clean(name));
                }
            });
        }
    }

    private static bool Allowed(Container chest)
    {
        // Tombstones are never named. The ward check applies only when the container asks for it,
        // and the container's own check uses the local player's ID.
        if (!chest || chest.GetComponent<TombStone>()) return false;
        ZNetView view = View(chest);
        if (!view || !view.IsValid()) return false;
        if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position)) return false;
        return CheckAccess(chest, Game.instance.GetPlayerProfile().GetPlayerID());
    }

    private static string NameOf(Container chest)
    {
        ZNetView view = View(chest);
        if (!view || !view.IsValid()) return "";
        return view.GetZDO().GetString(NameKey);
    }

    private sealed class Namer : TextReceiver
    {
        private readonly Container chest;
        internal Namer(Container chest) => this.chest = chest;
        /// <summary>
        /// Fills the prompt with the saved name, or with an empty string once the chest is gone.
        /// </summary>
        public string GetText() => chest ? NameOf(chest) : "";
        public void SetText(string text)
        {
            if (!chest) return;
            ZNetView view = View(chest);
            if (view && view.IsValid()) view.InvokeRPC(NameRpc, Clean(text));
        }
    }

    internal static void Update()
    {
        if (!Plugin.ChestNamesEnabled.Value || !Player.m_localPlayer || !TextInput.instance) return;
        if (!Plugin.ChestNameKey.Value.IsDown()) return;
        // The key does nothing while any text field, console, menu, inventory, map, chat or store
        // is open, so typing there cannot open the prompt.
        if (TextInput.IsVisible() || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
            || Minimap.IsOpen() || (Chat.instance && Chat.instance.HasFocus()) || StoreGui.IsVisible())
        {
            return;
        }
        Container chest = Hovered();
        if (!Allowed(chest)) return;
        TextInput.instance.RequestText(new Namer(chest), "Chest name", NameLimit);
    }

    private static string Clean(string name)
    {
        // Angle brackets are removed so a name cannot form rich-text tags in the hover text.
        // Example: "  <b>Ore\nBox " becomes "bOre Box". The result is then cut to 32 characters.
        name = (name ?? "").Replace("<", "").Replace(">", "").Replace("\n", " ").Trim();
        return name.Length > NameLimit ? name.Substring(0, NameLimit) : name;
    }

    private static Container Hovered()
    {
        GameObject hover = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
        // GetComponentInParent finds the container even when a child collider is hovered.
        return hover ? hover.GetComponentInParent<Container>() : null;
    }

    private static string KeyText(KeyboardShortcut key)
    {
        // Modifiers come first, then the main key. For example, LeftControl with N gives "Ctrl +
        // N".
        List<string> parts = key.Modifiers.Select(KeyName).ToList();
        parts.Add(KeyName(key.MainKey));
        return string.Join(" + ", parts);
    }

    private static string KeyName(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.LeftControl:
            case KeyCode.RightControl:
                return "Ctrl";
            case KeyCode.LeftShift:
            case KeyCode.RightShift:
                return "Shift";
            case KeyCode.LeftAlt:
            case KeyCode.RightAlt:
                return "Alt";
            default:
                return key.ToString();
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class HoverName
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            // An empty result means the game shows no hover text, and none is added.
            if (!Plugin.ChestNamesEnabled.Value || string.IsNullOrEmpty(__result)) return;
            if (!Allowed(__instance)) return;
            string name = NameOf(__instance);
            if (name.Length > 0)
            {
                string original = Localization.instance.Localize(__instance.m_name);
                // The name is swapped in only when the hover text begins with the localized
                // container name. The key hint is added either way.
                if (__result.StartsWith(original)) __result = name + __result.Substring(original.Length);
            }
            __result += "\n[<color=yellow><b>" + KeyText(Plugin.ChestNameKey.Value) + "</b></color>] Name";
        }
    }

    // Draws a row of the hovered chest's item icons and counts below the hover text.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    [HarmonyPriority(Priority.Last)]
    internal static class ContentsRow
    {
        private const float Gap = 3f;
        private static readonly List<Image> icons = [];
        private static readonly List<TextMeshProUGUI> counts = [];
        /// <summary>
        /// Keyed by the item's shared name. Stacks are summed, and the first ItemData seen is kept
        /// for its icon.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<ItemDrop.ItemData, int>> totals = new();
        private static RectTransform row;
        private static TextMeshProUGUI more;
        private static float builtSize;

        private static void Postfix(Hud __instance)
        {
            try
            {
                Show(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Chest contents on hover is disabled: " + e.GetBaseException().Message);
                Plugin.ChestContentsEnabled.Value = false;
                if (row) row.gameObject.SetActive(false);
            }
        }

        private static string Count(int count)
        {
            // Examples: 999 stays "999", 1500 gives "1.5k", 1000 gives "1k", and 12345 gives "12k"
            // by integer division.
            return count < 10000 ? count < 1000 ? count.ToString() : (count / 1000f).ToString("0.#") + "k" : count / 1000 + "k";
        }

        private static void Show(Hud hud)
        {
            Container chest = Plugin.ChestContentsEnabled.Value && !InventoryGui.IsVisible()
                && hud.m_hoverName.text.Length > 0 ? Hovered() : null;
            Inventory inventory = chest && Allowed(chest) ? chest.GetInventory() : null;
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                if (row) row.gameObject.SetActive(false);
                return;
            }
            totals.Clear();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string key = item.m_shared.m_name;
                totals[key] = totals.TryGetValue(key, out KeyValuePair<ItemDrop.ItemData, int> total)
                    ? new(total.Key, total.Value + item.m_stack) : new(item, item.m_stack);
            }
            List<KeyValuePair<ItemDrop.ItemData, int>> sorted = totals.Values
                .OrderByDescending(t => t.Value).ThenBy(t => Localization.instance.Localize(t.Key.m_shared.m_name)).ToList();
            float size = Plugin.ChestIconSize.Value;
            int most = Plugin.ChestIconCount.Value;
            Build(hud.m_hoverName, size, most);
            // The mesh update refreshes textInfo and textBounds for the current text before they
            // are read.
            hud.m_hoverName.ForceMeshUpdate();
            TMP_TextInfo info = hud.m_hoverName.textInfo;
            // The first character's font is used because it may differ from the label's base font.
            // The material must use that font's atlas, or else the font's own material is taken.
            // Labels are restyled only when the font or material changes.
            TMP_FontAsset font = info.characterCount > 0 && info.characterInfo[0].fontAsset
                ? info.characterInfo[0].fontAsset : hud.m_hoverName.font;
            Material material = font == hud.m_hoverName.font
                ? hud.m_hoverName.fontSharedMaterial : info.characterInfo[0].material;
            if (!material || material.mainTexture != font.atlasTexture) material = font.material;
            if (more.font != font || more.fontSharedMaterial != material)
            {
                foreach (TextMeshProUGUI label in counts.Append(more))
                {
                    label.font = font;
                    label.fontSharedMaterial = material;
                    label.ForceMeshUpdate(true, true);
                }
            }
            int shown = Mathf.Min(most, sorted.Count);
            for (int i = 0; i < icons.Count; i++)
            {
                bool used = i < shown;
                icons[i].gameObject.SetActive(used);
                if (!used) continue;
                icons[i].sprite = sorted[i].Key.GetIcon();
                counts[i].text = Count(sorted[i].Value);
            }
            more.gameObject.SetActive(sorted.Count > shown);
            if (sorted.Count > shown)
            {
                more.text = $"+{sorted.Count - shown} more";
                ((RectTransform)more.transform).localPosition = new Vector3(shown * (size + Gap) + 2f, -size / 2f, 0f);
            }
            Bounds text = hud.m_hoverName.textBounds;
            // Puts the row's top-left corner just below the lower-left of the hover text's bounds.
            row.localPosition = new Vector3(text.min.x, text.min.y - Gap - 1f, 0f);
            row.gameObject.SetActive(true);
        }

        private static void Build(TextMeshProUGUI text, float size, int most)
        {
            // Rebuilds only when the icon size or count setting changes. Destroying the old row
            // also destroys its icons and labels, since they are its children.
            if (row && Mathf.Approximately(builtSize, size) && icons.Count == most) return;
            if (row) UnityEngine.Object.Destroy(row.gameObject);
            icons.Clear();
            counts.Clear();
            builtSize = size;
            row = new GameObject("PotatoChestContents", typeof(RectTransform)).GetComponent<RectTransform>();
            row.SetParent(text.transform, false);
            row.pivot = new Vector2(0f, 1f);
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
            row.sizeDelta = new Vector2(most * (size + Gap), size);
            // Count text is half the icon size, but never smaller than 10.
            float countSize = Mathf.Max(10f, size * 0.5f);
            for (int i = 0; i < most; i++)
            {
                RectTransform icon = new GameObject("Item", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                icon.SetParent(row, false);
                icon.pivot = new Vector2(0f, 1f);
                icon.anchorMin = icon.anchorMax = new Vector2(0f, 1f);
                icon.sizeDelta = new Vector2(size, size);
                icon.localPosition = new Vector3(i * (size + Gap), 0f, 0f);
                Image image = icon.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                icons.Add(image);
                TextMeshProUGUI label = Label(text, icon, countSize, TextAlignmentOptions.BottomRight);
                RectTransform rect = (RectTransform)label.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // These offsets let the count run a little past the icon's left and bottom edges
                // and sit 3 units past its right edge.
                rect.offsetMin = new Vector2(-6f, -3f);
                rect.offsetMax = new Vector2(3f, 0f);
                counts.Add(label);
            }
            more = Label(text, row, countSize, TextAlignmentOptions.Left);
            RectTransform extra = (RectTransform)more.transform;
            extra.pivot = new Vector2(0f, 0.5f);
            extra.anchorMin = extra.anchorMax = new Vector2(0f, 1f);
            extra.sizeDelta = new Vector2(120f, size);
        }

        private static TextMeshProUGUI Label(TextMeshProUGUI like, Transform parent, float fontSize, TextAlignmentOptions alignment)
        {
            // Takes the hover text's font and material so the labels match it. Wrapping is off and
            // raycasts are disabled so the labels never catch input.
            TextMeshProUGUI label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.font = like.font;
            label.fontSharedMaterial = like.fontSharedMaterial;
            label.fontSize = fontSize;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = alignment;
            label.color = Color.white;
            label.raycastTarget = false;
            return label;
        }
    }
}
