using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Item = ItemDrop.ItemData;

namespace EvleNo
{
    // Puts the player's own grave items back into the slots of Equipment & Quick Slots and Better Archery.
    // Before the grave is emptied, the grave's rows are moved down to match the slot rows the player has now,
    // and whatever is in the player's inventory at the cells the grave's items need is moved to free
    // ordinary cells. If there isn't enough room, the pickup stops rather than doing it halfway.
    static class GraveSlotRecovery
    {
        // zdo copy of the visible rows at the time of death
        const string GraveRows = "EvleNo.GraveRows";

        // TombStone's own test, and the inventory's "somebody changed this" notification
        static readonly Func<TombStone, bool> OwnGrave =
            AccessTools.MethodDelegate<Func<TombStone, bool>>(AccessTools.Method(typeof(TombStone), "IsOwner"));
        static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        static readonly Action<Container> Save =
            AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));

        // Equipment & Quick Slots' slot layout, read through reflection
        static readonly Func<Vector2i, object> SlotAt;
        static readonly Func<int> VisibleRows;
        static readonly System.Reflection.MethodInfo ItemFits;
        static readonly System.Reflection.PropertyInfo Active;
        static readonly System.Reflection.PropertyInfo QuickSlot;
        static readonly System.Reflection.PropertyInfo EquipmentSlot;

        /// <summary>
        /// Without Equipment &amp; Quick Slots every slot member stays null. The code below checks
        /// SlotAt and VisibleRows for null and then treats every cell as ordinary.
        /// </summary>
        static GraveSlotRecovery()
        {
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.equipmentandquickslots", out var companion))
            {
                return;
            }
            Type slots = companion.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.Slots", true);
            Type slot = slots.GetNestedType("Slot");
            var slotAt = AccessTools.Method(slots, "GetSlotInGrid", new[] { typeof(Vector2i) });
            var visibleRows = AccessTools.PropertyGetter(slots, "VisibleRows");
            ItemFits = slot == null ? null : AccessTools.Method(slot, "ItemFits");
            Active = slot == null ? null : AccessTools.Property(slot, "IsActive");
            QuickSlot = slot == null ? null : AccessTools.Property(slot, "IsQuickSlot");
            EquipmentSlot = slot == null ? null : AccessTools.Property(slot, "IsEquipmentSlot");
            // A throw from a static constructor makes every later use of this class's members fail
            // with TypeInitializationException, including the calls from the nested patches.
            if (slotAt == null || visibleRows == null || ItemFits == null || Active == null || QuickSlot == null || EquipmentSlot == null)
            {
                throw new InvalidOperationException("Equipment & Quick Slots' slot layout changed.");
            }
            SlotAt = AccessTools.MethodDelegate<Func<Vector2i, object>>(slotAt);
            VisibleRows = AccessTools.MethodDelegate<Func<int>>(visibleRows);
        }

        // Better Archery's quiver: where it was worn at death, recorded on the grave, so it can be worn again
        // before the rest of the grave is handed over.
        const string GraveQuiver = "EvleNo.GraveQuiver";
        static string quiverAtDeath;
        static Func<bool> quiverWorn;
        static Func<Item, bool> isSlotItem;
        static Func<Item, string> slotName;
        static bool quiverLooked;

        // Better Archery's classification, and whether the quiver is worn. Read on first use rather
        // than at startup.
        static bool QuiverReady()
        {
            if (!quiverLooked)
            {
                // This is set before the lookup, so an absent or failing Better Archery is looked
                // up only once, and later calls just report the result.
                quiverLooked = true;
                try
                {
                    if (!Chainloader.PluginInfos.TryGetValue("ishid4.mods.betterarchery", out var archery))
                    {
                        return false;
                    }
                    Type slotCreator = archery.Instance.GetType().Assembly.GetType("Common.CustomSlotCreator");
                    var worn = AccessTools.Method(archery.Instance.GetType(), "IsQuiverEquipped");
                    var isSlot = slotCreator == null ? null : AccessTools.Method(slotCreator, "IsCustomSlotItem", new[] { typeof(Item) });
                    var name = slotCreator == null ? null : AccessTools.Method(slotCreator, "GetCustomSlotName", new[] { typeof(Item) });
                    if (worn == null || isSlot == null || name == null)
                    {
                        Plugin.Log.LogWarning("Better Archery's quiver changed; the quiver isn't put back on when recovering a grave.");
                        return false;
                    }
                    isSlotItem = AccessTools.MethodDelegate<Func<Item, bool>>(isSlot);
                    slotName = AccessTools.MethodDelegate<Func<Item, string>>(name);
                    // quiverWorn is bound last, so a non-null quiverWorn means all three delegates
                    // are set, and QuiverReady's result rests on that.
                    quiverWorn = AccessTools.MethodDelegate<Func<bool>>(worn);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't read Better Archery's quiver: " + e.Message);
                }
            }
            return quiverWorn != null;
        }

        // Better Archery's test for one of its own slot items, asked for rather than copied
        static bool IsQuiver(Item item)
        {
            // Callers check QuiverReady first, because isSlotItem and slotName stay null until it
            // succeeds.
            return item != null && isSlotItem(item) && slotName(item) == "quiver";
        }

        // Puts the quiver back in the cell it had at death (or a free ordinary cell) and wears it again.
        static void WearQuiverAgain(Container container, ZDO record)
        {
            string where = record.GetString(GraveQuiver, "");
            if (where.Length == 0 || !QuiverReady())
            {
                return;
            }
            // The record has the form "x,y,name", and the limit of 3 keeps any comma in the name
            // inside the last part. For example "3,4,name" gives cell (3, 4).
            string[] parts = where.Split(new[] { ',' }, 3);
            if (parts.Length != 3 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            Inventory grave = container.GetInventory();
            // A matching quiver at the recorded cell is preferred, and any matching quiver in the
            // grave is the fallback.
            Item quiver =
                grave.GetAllItems().FirstOrDefault(item => item.m_shared.m_name == parts[2] && IsQuiver(item) && item.m_gridPos.x == x && item.m_gridPos.y == y) ??
                grave.GetAllItems().FirstOrDefault(item => item.m_shared.m_name == parts[2] && IsQuiver(item));
            // only tried once per grave
            record.Set(GraveQuiver, "");
            // If a quiver is already worn, the grave's quiver is left for the normal handover with
            // the rest.
            if (quiver == null || quiverWorn())
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            Vector2i spot = new Vector2i(x, y);
            // The recorded cell can lie outside the current inventory, hold an item, or belong to
            // a slot that refuses the quiver.
            if (x < 0 || y < 0 || x >= inventory.GetWidth() || y >= inventory.GetHeight() ||
                inventory.GetItemAt(x, y) != null || !Fits(spot, quiver))
            {
                // its own cell is taken, so the quiver goes into an ordinary inventory cell
                spot = new Vector2i(-1, -1);
                for (int row = 0; row < inventory.GetHeight() && spot.x < 0; row++)
                {
                    for (int column = 0; column < inventory.GetWidth(); column++)
                    {
                        // Only cells with no slot at all are used, so unlike Ordinary an active
                        // quick slot isn't taken here.
                        if (inventory.GetItemAt(column, row) == null && SlotAt?.Invoke(new Vector2i(column, row)) == null)
                        {
                            spot = new Vector2i(column, row);
                            break;
                        }
                    }
                }
                if (spot.x < 0)
                {
                    return;
                }
            }
            // The quiver is removed from the grave before it is added, and goes back into the
            // grave if the inventory refuses it.
            if (!grave.RemoveItem(quiver))
            {
                return;
            }
            if (!inventory.AddItem(quiver, spot))
            {
                grave.AddItem(quiver);
                return;
            }
            player.EquipItem(quiver, false);
        }

        // Before the container hands over its contents. Only the player's own graves are touched;
        // returns false to stop the pickup.
        static bool Prepare(Container container)
        {
            // Another player's grave, or a container that isn't a grave, goes through the game's
            // pickup untouched.
            TombStone tombStone = container.GetComponent<TombStone>();
            if (!tombStone || !OwnGrave(tombStone))
            {
                return true;
            }
            try
            {
                ZDO record = tombStone.GetComponent<ZNetView>().GetZDO();
                WearQuiverAgain(container, record);
                // This is 0 when the grave has no record, which keeps gap at 0.
                int graveRows = record.GetInt(GraveRows);
                // rows the player has gained since the death; a grave without a record is left as it is
                int gap = VisibleRows != null && graveRows > 0 ? VisibleRows() - graveRows : 0;
                if (gap > 0)
                {
                    Lower(container.GetInventory(), graveRows, gap);
                }
                if (!MakeRoom(container))
                {
                    // This undoes the lowering so a refused pickup leaves the grave as it was. The
                    // moved items now start at graveRows + gap and go back up by gap.
                    if (gap > 0)
                    {
                        Lower(container.GetInventory(), graveRows + gap, -gap);
                    }
                    return false;
                }
                if (gap > 0)
                {
                    // The grave now matches the current rows, so a later pickup doesn't lower its
                    // items a second time. Save writes the new positions to the container's
                    // record.
                    record.Set(GraveRows, graveRows + gap);
                    Save(container);
                }
            }
            catch (Exception e)
            {
                // A failure lets the game's pickup go ahead unprepared rather than blocking it.
                Plugin.Log.LogWarning("Grave slot recovery skipped: " + e.Message);
            }
            return true;
        }

        // Moves every item at or below the given row down by that many rows.
        static void Lower(Inventory grave, int firstSlotRow, int rows)
        {
            // Positions are set directly with no change notice, and Prepare saves the container
            // when a move is kept.
            foreach (Item item in grave.GetAllItems())
            {
                if (item.m_gridPos.y >= firstSlotRow)
                {
                    item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y + rows);
                }
            }
        }

        // Moves whatever the player carries in the cells the grave's items need into free ordinary
        // cells, or onto a grave item it stacks with. Refuses the whole pickup if there isn't room.
        static bool MakeRoom(Container container)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();

            // where the grave's items will end up
            var layout = new Dictionary<Vector2i, Item>();
            int skipped = 0;
            foreach (Item item in container.GetInventory().GetAllItems())
            {
                Vector2i cell = item.m_gridPos;
                // An item whose cell lies outside the player's inventory can't be placed there, so
                // it counts against the free cells.
                if (cell.x < 0 || cell.y < 0 || cell.x >= inventory.GetWidth() || cell.y >= inventory.GetHeight())
                {
                    skipped++;
                }
                else if (!layout.ContainsKey(cell) && Fits(cell, item))
                {
                    layout[cell] = item;
                }
                else
                {
                    skipped++;
                }
            }

            // top rows first, so whatever's moving out tends to take the first free cells
            List<Item> moved = inventory.GetAllItems()
                .Where(item => layout.ContainsKey(item.m_gridPos))
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x)
                .ToList();
            // Nothing carried sits where the grave's items go, so the inventory is left alone.
            if (moved.Count == 0)
            {
                return true;
            }

            // free ordinary cells the grave doesn't need; items that don't fit their cell take some too
            var freeCells = new List<Vector2i>();
            for (int row = 0; row < inventory.GetHeight(); row++)
            {
                for (int column = 0; column < inventory.GetWidth(); column++)
                {
                    Vector2i cell = new Vector2i(column, row);
                    // A carried item's own cell is in the layout, so it never counts as free.
                    if (!layout.ContainsKey(cell) && inventory.GetItemAt(column, row) == null && Ordinary(cell))
                    {
                        freeCells.Add(cell);
                    }
                }
            }
            // These are the free cells left for carried items after the skipped grave items are
            // set aside. For example, 6 free cells and 2 skipped items leave 4.
            int usable = freeCells.Count - skipped;

            // carried items that can stack onto a returning item, so they need no free cell
            var joined = new Dictionary<Item, Vector2i>();
            foreach (Item carried in moved)
            {
                // The search stops once the items still needing a cell fit into the usable ones.
                if (moved.Count - joined.Count <= usable)
                {
                    break;
                }
                foreach (KeyValuePair<Vector2i, Item> placed in layout)
                {
                    // A layout cell held by another carried item can't take this one, but its own
                    // cell or an empty one can.
                    if (placed.Key != carried.m_gridPos && inventory.GetItemAt(placed.Key.x, placed.Key.y) != null)
                    {
                        continue;
                    }
                    // Each returning item takes at most one carried item.
                    if (!joined.ContainsValue(placed.Key) && Joins(carried, placed.Value))
                    {
                        joined[carried] = placed.Key;
                        break;
                    }
                }
            }
            // The pickup is refused before anything moves, so the inventory stays unchanged.
            if (moved.Count - joined.Count > usable)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }

            int next = 0;
            foreach (Item item in moved)
            {
                if (!joined.TryGetValue(item, out Vector2i cell))
                {
                    // This index stays in range: at most usable cells are taken, and usable is
                    // never more than freeCells.Count.
                    cell = freeCells[next++];
                }
                if (cell != item.m_gridPos && player.IsItemEquiped(item) && InEquipmentSlot(item.m_gridPos))
                {
                    // an equipped item can't leave its equipment slot while still worn
                    player.UnequipItem(item, false);
                }
                item.m_gridPos = cell;
            }
            // One notice is sent after all positions are set.
            Changed(inventory, false, false);
            return true;
        }

        // Whether a carried item stacks onto a returning one without going over the stack size
        static bool Joins(Item carried, Item returning)
        {
            // The items must share name, quality and world level and fit in one stack. For
            // example, 30 carried and 50 returning with a stack size of 100 join, but 60 and 50
            // don't.
            return carried.m_shared.m_maxStackSize > 1 &&
                carried.m_shared.m_name == returning.m_shared.m_name &&
                carried.m_quality == returning.m_quality &&
                carried.m_worldLevel == returning.m_worldLevel &&
                carried.m_stack + returning.m_stack <= carried.m_shared.m_maxStackSize;
        }

        // The slot's own test, against the slot at the cell
        static bool Fits(Vector2i cell, Item item)
        {
            object slot = SlotAt?.Invoke(cell);
            // A cell with no slot takes any item.
            return slot == null || (bool)ItemFits.Invoke(slot, new object[] { item });
        }

        // Whether a cell is ordinary inventory: no slot, or an active quick slot
        static bool Ordinary(Vector2i cell)
        {
            object slot = SlotAt?.Invoke(cell);
            return slot == null || ((bool)QuickSlot.GetValue(slot) && (bool)Active.GetValue(slot));
        }

        // Whether the cell is a slot that holds equipment
        static bool InEquipmentSlot(Vector2i cell)
        {
            object slot = SlotAt?.Invoke(cell);
            return slot != null && (bool)EquipmentSlot.GetValue(slot);
        }

        // Records the visible rows and the quiver on the player's own new grave
        [HarmonyPatch(typeof(TombStone), "Setup")]
        internal static class RecordRows
        {
            static void Postfix(long ownerUID, ZNetView ___m_nview)
            {
                // Only the local player's own grave gets the record.
                if (___m_nview == null || !___m_nview.IsValid() || !Game.instance || ownerUID != Game.instance.GetPlayerProfile().GetPlayerID())
                {
                    return;
                }
                if (VisibleRows != null)
                {
                    ___m_nview.GetZDO().Set(GraveRows, VisibleRows());
                }
                if (quiverAtDeath != null)
                {
                    ___m_nview.GetZDO().Set(GraveQuiver, quiverAtDeath);
                }
                // The value is cleared after use so a later grave doesn't pick up this death's
                // quiver.
                quiverAtDeath = null;
            }
        }

        // Notes where the worn quiver was just before the grave is created
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        internal static class RememberQuiver
        {
            static void Prefix(Player __instance)
            {
                // The value is reset first so a stale one from an earlier death is never recorded.
                quiverAtDeath = null;
                if (__instance != Player.m_localPlayer || !Plugin.QolGraveSlots.Value || !QuiverReady())
                {
                    return;
                }
                try
                {
                    if (!quiverWorn())
                    {
                        return;
                    }
                    Item quiver = __instance.GetInventory().GetEquippedItems().FirstOrDefault(IsQuiver);
                    if (quiver != null)
                    {
                        // This uses the same "x,y,name" form that WearQuiverAgain parses.
                        quiverAtDeath = $"{quiver.m_gridPos.x},{quiver.m_gridPos.y},{quiver.m_shared.m_name}";
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't note the quiver at death: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        internal static class AutomaticPickup
        {
            /// <summary>
            /// This runs after other prefixes. If one of them already skipped the original,
            /// __runOriginal is false, and this keeps it skipped without preparing the grave.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Container __instance, bool granted, bool __runOriginal)
            {
                // An ungranted response runs unchanged, and false from Prepare skips the game's
                // handover.
                return __runOriginal && (!granted || !Plugin.QolGraveSlots.Value || !Player.m_localPlayer || Prepare(__instance));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        internal static class TakeAll
        {
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Container ___m_currentContainer, bool __runOriginal)
            {
                // While the player teleports, the grave isn't prepared and the game's handler runs
                // as it is.
                return __runOriginal && (!Plugin.QolGraveSlots.Value || !___m_currentContainer || !Player.m_localPlayer ||
                    Player.m_localPlayer.IsTeleporting() || Prepare(___m_currentContainer));
            }
        }
    }
}
