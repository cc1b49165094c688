// Stand-ins for the Equipment and Quick Slots, Quick Stack Store and Better Archery mods: none can
// be had here. Equipment and Quick Slots puts one row of slots below the player's visible rows:
// five equipment slots, then three quick slots.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.1.0")]
    public partial class EquipmentAndQuickSlots : BaseUnityPlugin
    {
        private static readonly KeyCode[] DefaultKeys = { KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N };

        private void Awake()
        {
            for (var i = 0; i < DefaultKeys.Length; i++)
                Config.Bind("Hotkeys", $"Quick slot hotkey {i + 1}", new KeyboardShortcut(DefaultKeys[i]), $"Uses the item in quick slot {i + 1}.");
        }
    }

    public static partial class Slots
    {
        public const int ExtraRows = 1;
        private static readonly ItemDrop.ItemData.ItemType[] EquipmentTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility
        };

        public partial class Slot
        {
            // The equipment type an equipment slot holds; a quick slot holds anything.
            internal ItemDrop.ItemData.ItemType? Type;

            public bool IsActive => true;
            public bool IsQuickSlot => Type == null;
            public bool IsEquipmentSlot => Type != null;

            public bool ItemFits(ItemDrop.ItemData item) => Type == null || item.m_shared.m_itemType == Type;
        }

        // The player's ordinary rows: all but the slot row.
        public static int VisibleRows => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().GetHeight() - ExtraRows : 4;

        public static Slot GetSlotInGrid(Vector2i position)
        {
            if (position.y != VisibleRows || position.x < 0 || position.x >= EquipmentTypes.Length + 3)
                return null;
            return new Slot { Type = position.x < EquipmentTypes.Length ? EquipmentTypes[position.x] : null };
        }
    }

    public static partial class API
    {
        public static int GetVisibleRows() => Slots.VisibleRows;
    }
}

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store", "1.4.0")]
    public partial class QuickStackStorePlugin : BaseUnityPlugin { }

    public static partial class CompatibilitySupport
    {
        // Quick Stack Store's own idea of Equipment and Quick Slots' row: right below the game's
        // four rows, its last three cells quick slots (restockable).
        private const int SlotRow = 4;
        private const int FirstQuickSlot = 5;

        public static bool InternalIsEquipOrQuickSlot(Vector2i itemPos, bool includeRestockableSlots)
        {
            return itemPos.y == SlotRow && (includeRestockableSlots || itemPos.x < FirstQuickSlot);
        }
    }
}

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.9.0")]
    public partial class BetterArchery : BaseUnityPlugin
    {
        public static bool IsQuiverEquipped()
        {
            return Player.m_localPlayer && Player.m_localPlayer.GetInventory().GetEquippedItems().Any(Common.CustomSlotCreator.IsCustomSlotItem);
        }
    }
}

namespace Common
{
    // Better Archery's own slot: a quiver is an item whose name holds "quiver".
    public static partial class CustomSlotCreator
    {
        public static bool IsCustomSlotItem(ItemDrop.ItemData item) => GetCustomSlotName(item) != null;

        public static string GetCustomSlotName(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_name != null && item.m_shared.m_name.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0 ? "quiver" : null;
        }
    }
}
