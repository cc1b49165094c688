/*
 * Lets the local player turn an item back into part of its recipe cost by holding a key and
 * right-clicking it in their own inventory. Check builds a Plan with the batch size, the refunds
 * and any blocking problem. The right-click patch calls Request, which may ask for confirmation in
 * a single popup. Recycle then re-checks before removing the item and adding or dropping the
 * refunds. The tooltip patch shows the same plan, and the key-hint patch clones an existing hint
 * row once and toggles it.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvleNo;

internal static class Recycling
{
    /// <summary>
    /// Each nested patch class carries its own HarmonyPatch attribute.
    /// </summary>
    internal static readonly System.Type[] Patches = { typeof(RightClick), typeof(Tooltip), typeof(KeyHint) };
    /// <summary>
    /// Replaceable predicate. By default, any custom-data key containing "epicloot" in any letter
    /// case marks the item as enchanted, which forces a confirmation.
    /// </summary>
    internal static System.Func<ItemDrop.ItemData, bool> Enchanted = DetectEpicLoot;

    /// <summary>
    /// Set while a confirmation popup is up so that repeated clicks don't stack popups. Only Close
    /// clears it.
    /// </summary>
    private static bool popupOpen;

    private static bool DetectEpicLoot(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.Keys.Any(key => key.IndexOf("epicloot", System.StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// A non-null Problem means the item qualifies but can't be recycled right now. Each entry in
    /// Returns pairs a prefab with its refund count.
    /// </summary>
    private sealed class Plan
    {
        internal Recipe Recipe;
        internal int Batch;
        internal string Problem;
        internal List<KeyValuePair<ItemDrop, int>> Returns = new();
    }

    /// <summary>
    /// When the configured key is LeftControl, holding either Control key counts.
    /// </summary>
    private static bool ModifierHeld() => ZInput.GetKey(Plugin.RecycleKey.Value) || Plugin.RecycleKey.Value == KeyCode.LeftControl && ZInput.GetKey(KeyCode.RightControl);

    private static Plan Check(Player player, ItemDrop.ItemData item)
    {
        // Null means the item is not recyclable at all, so callers fall back to normal behaviour.
        // Quest items, consumables, trophies and recipes with alternative ingredients are
        // excluded.
        if (!Plugin.RecycleEnabled.Value || player == null || item == null || ObjectDB.instance == null) return null;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (item.m_shared.m_questItem || type == ItemDrop.ItemData.ItemType.Consumable || type == ItemDrop.ItemData.ItemType.Trophy) return null;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null || !recipe.m_item || recipe.m_resources == null || recipe.m_resources.Length == 0 || recipe.m_requireOnlyOneIngredient) return null;

        // Batch is the recipe's output count, so a recipe yielding 20 consumes 20 at once. A zero
        // amount still counts as 1.
        var plan = new Plan { Recipe = recipe, Batch = Mathf.Max(1, recipe.m_amount) };
        int quality = Mathf.Max(1, item.m_quality);
        CraftingStation station = recipe.GetRequiredStation(1);
        CraftingStation current = player.GetCurrentCraftingStation();
        if (station)
        {
            // A recipe that needs a station is recyclable only at a station with the same name. A
            // station-less recipe is recyclable only away from every station.
            if (current == null || current.m_name != station.m_name) return null;
            // The level is taken for the item's quality, capped at its max quality. Too low a
            // level becomes a Problem rather than a null, so the tooltip can explain it.
            int level = recipe.GetRequiredStationLevel(Mathf.Min(quality, Mathf.Max(1, item.m_shared.m_maxQuality)));
            if (current.GetLevel() < level) plan.Problem = "needs a level " + level + " " + Localization.instance.Localize(station.m_name);
        }
        else if (current != null) return null;

        if (player.IsItemEquiped(item)) plan.Problem = "unequip it first";
        else if (item.m_stack < plan.Batch) plan.Problem = "needs " + plan.Batch + " to recycle";

        // With upgrades on, costs add up over every level to the item's quality. For example,
        // quality 3 with max 4 sums GetAmount(1..3).
        int levels = Plugin.RecycleUpgrades.Value ? Mathf.Min(quality, Mathf.Max(1, item.m_shared.m_maxQuality)) : 1;
        // The config percentage is clamped to 0..100 and turned into a fraction, so 50 becomes
        // 0.5.
        float share = Mathf.Clamp(Plugin.RecycleShare.Value, 0f, 100f) / 100f;
        var primary = new KeyValuePair<ItemDrop, int>(); // fallback: the costliest resource refunds 1
        int primaryCost = 0;
        foreach (Piece.Requirement resource in recipe.m_resources)
        {
            if (resource?.m_resItem == null || resource.m_upgraderResource) continue;
            int cost = 0;
            for (int level = 1; level <= levels; level++) cost += Mathf.Max(0, resource.GetAmount(level));
            // Tracks the resource with the highest total cost. On a tie, the first one is kept.
            if (cost > primaryCost) { primaryCost = cost; primary = new KeyValuePair<ItemDrop, int>(resource.m_resItem, 0); }
            // The refund is rounded down, and the small epsilon stops a product that should be
            // whole from dropping one lower. At 50%, cost 10 gives 5 and cost 3 gives 1.
            int back = Mathf.FloorToInt(cost * share + 0.0001f);
            if (back > 0) plan.Returns.Add(new KeyValuePair<ItemDrop, int>(resource.m_resItem, back));
        }
        // If every share floored to zero but the share isn't zero, one of the costliest resource
        // comes back instead. For example, cost 1 at 50% floors to 0 and refunds 1.
        if (plan.Returns.Count == 0 && primary.Key != null && share > 0f) plan.Returns.Add(new KeyValuePair<ItemDrop, int>(primary.Key, 1));
        if (plan.Returns.Count == 0 && plan.Problem == null) plan.Problem = "gives nothing back";
        return plan;
    }

    /// <summary>
    /// Formats the refunds as "count name" joined by commas.
    /// </summary>
    private static string Describe(Plan plan) => string.Join(", ", plan.Returns.Select(entry => entry.Value + " " + Localization.instance.Localize(entry.Key.m_itemData.m_shared.m_name)));

    /// <summary>
    /// LeftControl shows as "Ctrl" because either Control key works.
    /// </summary>
    private static string KeyName() => Plugin.RecycleKey.Value == KeyCode.LeftControl ? "Ctrl" : Plugin.RecycleKey.Value.ToString();

    /// <summary>
    /// Problems are reported in the centre of the screen. Enchanted items, and row-0 hotbar items
    /// when the config asks, go through a yes/no popup; everything else is recycled at once.
    /// </summary>
    private static void Request(Player player, ItemDrop.ItemData item)
    {
        Plan plan = Check(player, item);
        if (plan == null) return;
        if (plan.Problem != null)
        {
            player.Message(MessageHud.MessageType.Center, "Can't recycle: " + plan.Problem);
            return;
        }
        string name = Localization.instance.Localize(item.m_shared.m_name);
        bool enchanted = Enchanted(item);
        bool hotbar = Plugin.RecycleConfirmHotbar.Value && item.m_gridPos.y == 0 && player.GetInventory().ContainsItem(item);
        if (!enchanted && !hotbar)
        {
            Recycle(player, item);
            return;
        }
        if (popupOpen) return;
        popupOpen = true;
        string question = enchanted
            ? name + " is enchanted. Recycling it destroys the enchantment and gives back only " + Describe(plan) + "."
            : name + " is on your hotbar. Recycle it for " + Describe(plan) + "?";
        // The Yes action closes the popup first and then recycles for whoever is the local player
        // at that moment.
        UnifiedPopup.Push(new YesNoPopup(enchanted ? "Recycle an enchanted item?" : "Recycle?", question, () => { Close(); Recycle(Player.m_localPlayer, item); }, () => Close()));
    }

    private static void Close()
    {
        popupOpen = false;
        UnifiedPopup.Pop();
    }

    private static void Recycle(Player player, ItemDrop.ItemData item)
    {
        // Check runs again because the popup may be answered after the item, the station or the
        // stack has changed.
        if (!player || !player.GetInventory().ContainsItem(item)) return;
        Plan plan = Check(player, item);
        if (plan == null || plan.Problem != null)
        {
            if (plan != null && plan.Problem != null) player.Message(MessageHud.MessageType.Center, "Can't recycle: " + plan.Problem);
            return;
        }
        Inventory inventory = player.GetInventory();
        string name = Localization.instance.Localize(item.m_shared.m_name);
        // Remove before adding back, so a full inventory's free slot counts
        if (!(item.m_stack > plan.Batch ? inventory.RemoveItem(item, plan.Batch) : inventory.RemoveItem(item))) return;
        foreach (KeyValuePair<ItemDrop, int> entry in plan.Returns)
        {
            // A null from AddItem means the refund didn't fit. It is dropped in front of the
            // player instead, as a copy of the prefab's item data.
            if (inventory.AddItem(entry.Key.gameObject.name, entry.Value, 1, 0, 0L, "", false, false) == null)
            {
                ItemDrop.ItemData stack = entry.Key.m_itemData.Clone();
                stack.m_dropPrefab = entry.Key.gameObject;
                ItemDrop.DropItem(stack, entry.Value, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
        }
        CraftingStation station = player.GetCurrentCraftingStation();
        // The current station's craft-done effect plays as feedback.
        if (station) station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "Recycled " + (plan.Batch > 1 ? plan.Batch + " " : "") + name + ": " + Describe(plan));
    }

    // Modifier + right-click on an item in the player's own inventory.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class RightClick
    {
        /// <summary>
        /// High priority puts this prefix ahead of lower-priority prefixes on the same method.
        /// Returning false skips the game's own right-click.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // The game's handling proceeds unless the modifier is held on an item in the player's
            // own grid while no container is open.
            if (!Plugin.RecycleEnabled.Value || item == null || !player || !ModifierHeld() || grid == null || grid.GetInventory() != player.GetInventory() || __instance.IsContainerOpen()) return true;
            // Unrecyclable items keep the normal right-click. Blocked ones still take it over, so
            // Request can show the problem.
            if (Check(player, item) == null) return true;
            Request(player, item);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Tooltip
    {
        private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
        {
            // Crafting tooltips and tooltips shown while the inventory is closed are left alone.
            if (crafting || !Plugin.RecycleEnabled.Value || !InventoryGui.IsVisible()) return;
            Player player = Player.m_localPlayer;
            if (!player || !player.GetInventory().ContainsItem(item)) return;
            Plan plan = Check(player, item);
            if (plan == null) return;
            // A problem is shown in grey. Otherwise the key, the batch and the refunds are shown
            // in orange.
            __result += plan.Problem != null ? "\n\n<color=#999999>Recycle here: " + plan.Problem + "</color>"
                : "\n\n<color=orange>" + KeyName() + " + right-click: recycle" + (plan.Batch > 1 ? " " + plan.Batch : "") + " for " + Describe(plan) + "</color>";
        }
    }

    // A "Recycle" hint in the inventory's own key-hint box.
    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class KeyHint
    {
        private const string Name = "EvleNo_Recycle";
        private static GameObject hint;
        /// <summary>
        /// Set once creation fails, so the template search isn't repeated on every update.
        /// </summary>
        private static bool failed;

        private static void Postfix(KeyHints __instance)
        {
            if (failed) return;
            // The hint is created lazily on the first update, and a failed creation returns here.
            if (!hint && !Create(__instance)) return;
            Player player = Player.m_localPlayer;
            // The hint shows only with the inventory open, no container open, the player at a
            // crafting station, and the inventory hints themselves visible.
            bool wanted = Plugin.RecycleEnabled.Value && player && InventoryGui.IsVisible() && !InventoryGui.instance.IsContainerOpen() && player.GetCurrentCraftingStation() && __instance.m_inventoryHints.activeSelf;
            if (hint.activeSelf != wanted) hint.SetActive(wanted);
        }

        private static bool Create(KeyHints hints)
        {
            GameObject pc = hints.m_inventoryHints ? hints.m_inventoryHints.GetComponent<UIInputHint>()?.m_mouseKeyboardHint : null;
            Transform row = null;
            // The first child row that has both a key label and a text becomes the template.
            if (pc) foreach (Transform child in pc.transform) if (child.Find("key_bkg/Key") && child.Find("Text")) { row = child; break; }
            if (!row)
            {
                failed = true;
                Plugin.Log.LogWarning("Recycling: the inventory key hints changed; the recycle hint stays off (the item tooltips still show it).");
                return false;
            }
            hint = UnityEngine.Object.Instantiate(row.gameObject, row.parent, false);
            hint.name = Name;
            // The Localize components come from the template row. Removing them from the copy
            // leaves the texts set below on their own.
            foreach (Localize localize in hint.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(localize);
            hint.transform.Find("key_bkg/Key").GetComponent<TMPro.TMP_Text>().text = KeyName() + " + Right click";
            hint.transform.Find("Text").GetComponent<TMPro.TMP_Text>().text = "Recycle";
            // The copy goes last in the hint list and stays hidden until Postfix shows it.
            hint.transform.SetAsLastSibling();
            hint.SetActive(false);
            return true;
        }
    }
}
