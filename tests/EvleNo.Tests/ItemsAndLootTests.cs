using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace EvleNo.Tests
{
    public class ItemsAndLootTests
    {
        /// <summary>
        /// Plugin ids of two other mods. Passing them to Started makes the plugin act as if those
        /// mods were present.
        /// </summary>
        private const string Slots = "randyknapp.mods.equipmentandquickslots", QuickStack = "goldenrevolver.quick_stack_store";
        /// <summary>
        /// Shared inactive parent of every prefab built here, created on first use by Prefab.
        /// </summary>
        private static GameObject root;

        // A scene object: its fields are set before it wakes, as the game's loaded objects have them.
        private static T Make<T>(Action<T> set = null, params System.Type[] before) where T : Component
        {
            // The object starts inactive, so T's Awake runs only at SetActive(true), after set has
            // filled its fields. Components in before are added first so they exist when T wakes;
            // Player, for example, needs its ZNetView.
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            foreach (var type in before) go.AddComponent(type);
            var component = go.AddComponent<T>();
            set?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        // A prefab under an inactive root: it never wakes, Instantiate gives a live copy.
        private static GameObject Prefab(string name, params System.Type[] types)
        {
            // Unity's bool conversion is false both for null and for a destroyed object, so a root
            // lost with an earlier scene is rebuilt.
            if (!root)
            {
                root = new GameObject("prefabs");
                root.SetActive(false);
            }
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            foreach (var type in types) go.AddComponent(type);
            return go;
        }

        /// <summary>
        /// Makes an item prefab whose shared data carries the given name, type, stack limit and
        /// weight. m_dropPrefab points back at the prefab so copies of the item know what to drop.
        /// </summary>
        private static ItemDrop Item(string name, Type type = Type.Material, int stack = 50, float weight = 1f)
        {
            var drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = stack, m_weight = weight };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        // A creature prefab that drops each item in the amount given (chance 1 unless set).
        private static CharacterDrop Creature(string name, params (ItemDrop item, int amount)[] drops)
        {
            var creature = Prefab(name, typeof(ZNetView), typeof(Character), typeof(CharacterDrop)).GetComponent<CharacterDrop>();
            // Min and max are both amount, so the count is fixed. Level multiplier is off so a
            // starred creature doesn't raise it; trophy pity tests rely on this.
            creature.m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = d.item.gameObject, m_amountMin = d.amount, m_amountMax = d.amount, m_levelMultiplier = false }).ToList();
            return creature;
        }

        // The loaded world: network, scene, item database, game, messages and the local player.
        private static Player World(ItemDrop[] items, params GameObject[] prefabs)
        {
            // Order matters: each later component expects the ones before it to exist when it
            // wakes, and OnSpawned finishes the local player as the game does after loading.
            Make<ZNet>();
            Make<ZNetScene>(scene => scene.m_prefabs = prefabs.ToList());
            Make<ObjectDB>(db => db.m_items = items.Select(i => i.gameObject).ToList());
            Make<Game>();
            Make<MessageHud>();
            var player = Make<Player>(null, typeof(ZNetView));
            player.OnSpawned(false);
            return player;
        }

        /// <summary>
        /// Kills a live copy of the prefab at the given star level. by may be null for a kill with
        /// no attacker.
        /// </summary>
        private static void Kill(GameObject prefab, Character by, int level = 1)
        {
            var creature = UnityEngine.Object.Instantiate(prefab).GetComponent<Character>();
            creature.SetLevel(level);
            Kill(creature, by);
        }

        private static void Kill(Character creature, Character by)
        {
            // 10000 damage is enough to kill anything these tests build in one hit, so drops
            // happen at once.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000f } };
            hit.SetAttacker(by);
            creature.Damage(hit);
        }

        // How many of the item lie on the ground.
        private static int Lying(ItemDrop item) =>
            UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == item.name && d.transform.parent == null).Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Returns a writer that Started calls with its config folder, writing one section of
        /// potato.tweaks.cfg before the plugin reads it.
        /// </summary>
        private static Action<string> Settings(string section, string lines) =>
            folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), "[" + section + "]\n" + lines + "\n");

        /// <summary>
        /// Texts of every message the HUD has shown, oldest first. Tests read the last one.
        /// </summary>
        private static List<string> Shown() => MessageHud.instance.m_shown.Select(m => m.Text).ToList();

        [Fact]
        public void PickedUpWeaponStaysInTheInventory()
        {
            // Default settings: the picked-up club goes to the inventory and is not put in hand.
            using var s = new Started();
            var club = Item("Club", Type.OneHandedWeapon, 1);
            var player = World(new[] { club });
            Assert.True(player.Pickup(UnityEngine.Object.Instantiate(club.gameObject)));
            Assert.Null(player.GetCurrentWeapon());
            Assert.Single(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void PickedUpWeaponIsEquippedWithNoAutoEquipOff()
        {
            using var s = new Started();
            // With the no-auto-equip option off, the game's own behaviour returns and the club is
            // equipped on pickup.
            Plugin.QolNoAutoEquip.Value = false;
            var club = Item("Club", Type.OneHandedWeapon, 1);
            var player = World(new[] { club });
            player.Pickup(UnityEngine.Object.Instantiate(club.gameObject));
            Assert.NotNull(player.GetCurrentWeapon());
        }

        /// <summary>
        /// Loads the key bindings fresh and returns the keyboard path now bound to auto-pickup,
        /// after the plugin has had its chance to change it.
        /// </summary>
        private static string AutoPickupAfterBindingsLoad()
        {
            ZInput.Initialize();
            return ZInput.instance.GetButtonDef("AutoPickup").GetActionPath(true);
        }

        [Fact]
        public void AutoPickupMovesOffVWhenAQuickSlotUsesV()
        {
            using var s = new Started(Slots);
            // With the quick-slot mod present and its default hotkeys, the plugin expects V to be
            // taken, so auto-pickup moves to right bracket.
            Assert.Equal("<Keyboard>/rightBracket", AutoPickupAfterBindingsLoad());
        }

        [Fact]
        public void AutoPickupStaysOnVWithoutTheModOrWithVFree()
        {
            using (new Started())
                Assert.Equal("<Keyboard>/v", AutoPickupAfterBindingsLoad());
            // The mod's config binds the fourth quick slot to G, leaving V free, so the binding
            // stays.
            using (new Started(folder => File.WriteAllText(Path.Combine(folder, Slots + ".cfg"), "[Hotkeys]\nQuick slot hotkey 4 = G\n"), Slots))
                Assert.Equal("<Keyboard>/v", AutoPickupAfterBindingsLoad());
        }

        [Fact]
        public void AutoPickupStaysOnVWithTheSettingOff()
        {
            // The plugin's own switch turns the move off even with the quick-slot mod present.
            using var s = new Started(Settings("4 - Items and loot", "Auto-pickup key with Equipment & Quick Slots = false"), Slots);
            Assert.Equal("<Keyboard>/v", AutoPickupAfterBindingsLoad());
        }

        [Fact]
        public void QuickStackStoreLeavesEquipmentAndQuickSlotsRowAlone()
        {
            // Both mods present: the plugin should take over Quick Stack Store's check of which
            // slots to skip.
            using var s = new Started(Slots, QuickStack);
            Assert.True(QuickStackSlots.Wanted());
            World(new ItemDrop[0]);
            // The player's inventory is 4 rows: Equipment and Quick Slots' row is the last one (y 3).
            Assert.True(QuickStackStore.CompatibilitySupport.InternalIsEquipOrQuickSlot(new Vector2i(0, 3), false));
            // Equipment slots on the last row are always held back, whichever way restockable is
            // asked.
            Assert.True(QuickStackStore.CompatibilitySupport.InternalIsEquipOrQuickSlot(new Vector2i(6, 3), true));
            // A quick slot is restockable, so it is held back only when restockable slots are asked for.
            Assert.False(QuickStackStore.CompatibilitySupport.InternalIsEquipOrQuickSlot(new Vector2i(6, 3), false));
            // Rows above the last are ordinary inventory and never held back.
            Assert.False(QuickStackStore.CompatibilitySupport.InternalIsEquipOrQuickSlot(new Vector2i(0, 2), true));
        }

        [Fact]
        public void QuickStackStoreAloneKeepsItsOwnSlotCheck()
        {
            // Without the quick-slot mod the plugin leaves Quick Stack Store's own check alone, so
            // the last row is not treated as special.
            using var s = new Started(QuickStack);
            Assert.False(QuickStackSlots.Wanted());
            World(new ItemDrop[0]);
            Assert.False(QuickStackStore.CompatibilitySupport.InternalIsEquipOrQuickSlot(new Vector2i(0, 3), false));
        }

        // A bush to pick, a stone lying loose, a log that breaks into wood: the game's other loot.
        private static Pickable Bush(ItemDrop item, int amount)
        {
            var bush = Prefab("Bush", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab = item.gameObject;
            bush.m_amount = amount;
            // Each helper returns a live copy of a prefab, so its Awake has run like a placed
            // object in a loaded world.
            return UnityEngine.Object.Instantiate(bush);
        }

        private static PickableItem Loose(ItemDrop item)
        {
            var loose = Prefab("Loose", typeof(PickableItem)).GetComponent<PickableItem>();
            loose.m_itemPrefab = item;
            return UnityEngine.Object.Instantiate(loose);
        }

        private static DropOnDestroyed Log(ItemDrop item, int count)
        {
            var log = Prefab("Log", typeof(DropOnDestroyed)).GetComponent<DropOnDestroyed>();
            log.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = item.gameObject });
            // Min and max equal, so the log drops exactly count items of the one entry.
            log.m_dropWhenDestroyed.m_dropMin = log.m_dropWhenDestroyed.m_dropMax = count;
            return UnityEngine.Object.Instantiate(log);
        }

        [Fact]
        public void CreatureResourcePickableAndGroundDropsAreMultiplied()
        {
            using var s = new Started();
            // Expected numbers: deer 3 hide × 2 = 6; log 2 wood × 3 = 6; bush 3 berries × 2 = 6;
            // the loose flint counts as a pickable, 1 × 2 = 2, and goes straight into the
            // inventory rather than onto the ground.
            Plugin.LootCreatures.Value = 2f;
            Plugin.LootResources.Value = 3f;
            Plugin.LootPickables.Value = 2f;
            ItemDrop hide = Item("DeerHide"), wood = Item("Wood"), berries = Item("Raspberry"), flint = Item("Flint");
            var deer = Creature("Deer", (hide, 3));
            var player = World(new[] { hide, wood, berries, flint }, deer.gameObject);
            Kill(deer.gameObject, player);
            Log(wood, 2).OnDestroyed();
            Bush(berries, 3).Interact(player, false, false);
            Loose(flint).Interact(player, false, false);
            Assert.Equal(6, Lying(hide));
            Assert.Equal(6, Lying(wood));
            Assert.Equal(6, Lying(berries));
            Assert.Equal(2, player.GetInventory().CountItems("Flint"));
        }

        [Fact]
        public void LootStaysAsItIsWhenDropMoreLootIsInstalled()
        {
            // All three multipliers are set to 3, yet with that loot mod present the plugin warns
            // and leaves drops unchanged: 3 hide, 2 wood, 3 berries.
            using var s = new Started(Settings("4 - Items and loot", "Creature drops = 3\nResource drops = 3\nPickable drops = 3"), "TastyChickenLegs.DropMoreLoot");
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.StartsWith("DropMoreLoot is installed"));
            ItemDrop hide = Item("DeerHide"), wood = Item("Wood"), berries = Item("Raspberry");
            var deer = Creature("Deer", (hide, 3));
            var player = World(new[] { hide, wood, berries }, deer.gameObject);
            Kill(deer.gameObject, player);
            Log(wood, 2).OnDestroyed();
            Bush(berries, 3).Interact(player, false, false);
            Assert.Equal(new[] { 3, 2, 3 }, new[] { Lying(hide), Lying(wood), Lying(berries) });
        }

        [Fact]
        public void TrophiesListedItemsEssencesAndOnePerPlayerDropsAreNotMultiplied()
        {
            using var s = new Started();
            Plugin.LootCreatures.Value = 2f;
            // The never-list is matched ignoring case and surrounding spaces, and the empty entry
            // after the comma is ignored, so DeerHide is excluded.
            Plugin.LootNever.Value = " deerHIDE ,";
            ItemDrop hide = Item("DeerHide"), meat = Item("DeerMeat"), trophy = Item("TrophyDeer", Type.Trophy), orb = Item("OrbFrostFire"), coin = Item("Coins");
            var deer = Creature("Deer", (hide, 1), (meat, 1), (trophy, 1), (orb, 1), (coin, 1));
            // The coin drop is one-per-player, which the plugin leaves at one. The orb is an
            // essence, also left alone here.
            deer.m_drops[4].m_onePerPlayer = true;
            var player = World(new[] { hide, meat, trophy, orb, coin }, deer.gameObject);
            Kill(deer.gameObject, player);
            // Only the meat doubles to 2. Hide is on the never-list, trophies are off by default,
            // the essence is not multiplied and the coin is one per player.
            Assert.Equal(new[] { 1, 2, 1, 1, 1 }, new[] { hide, meat, trophy, orb, coin }.Select(Lying));
            // Trophies multiply once asked to; an only-list leaves everything else out.
            Plugin.LootTrophies.Value = true;
            Plugin.LootOnly.Value = "TrophyDeer";
            Kill(deer.gameObject, player);
            // Second kill: the only-list names just the trophy, so hide adds 1 (2), meat adds 1
            // unmultiplied (3) and the trophy adds 2 (3).
            Assert.Equal(new[] { 2, 3, 3 }, new[] { hide, meat, trophy }.Select(Lying));
        }

        [Fact]
        public void FractionalMultipliersRoundAtRandomToTheExactAverage()
        {
            using var s = new Started();
            Plugin.LootResources.Value = 1.5f;
            Plugin.LootPickables.Value = 1.5f;
            var wood = Item("Wood");
            var player = World(new[] { wood });
            Log(wood, 400).OnDestroyed();
            // 400 × 1.5 averages 600. The range allows ±60 for the random rounding, so a fixed
            // round down (400) or up (800) would fail.
            Assert.InRange(Lying(wood), 540, 660);
            // A loose item's roll is made once: looking again doesn't roll again.
            var loose = Loose(wood);
            // The first call makes the roll; the next 20 calls must all return the same size.
            int first = loose.GetStackSize();
            Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal(first, loose.GetStackSize()));
        }

        [Fact]
        public void ItemWeightStackSizeAndPickupRangeApplyAtOnceWhenChanged()
        {
            // Multipliers apply to each item's own base values. Wood goes 2 → 1 weight and 50 →
            // 100 stack; the sword's weight 4 → 2, but its stack of 1 stays 1.
            using var s = new Started(Settings("4 - Items and loot", "Item weight = 0.5\nStack size = 2\nAuto-pickup range = 5"));
            ItemDrop wood = Item("Wood", weight: 2f), sword = Item("SwordIron", Type.OneHandedWeapon, 1, 4f);
            var player = World(new[] { wood, sword });
            var shared = wood.m_itemData.m_shared;
            Assert.Equal((1f, 100, 2f, 1), (shared.m_weight, shared.m_maxStackSize, sword.m_itemData.m_shared.m_weight, sword.m_itemData.m_shared.m_maxStackSize));
            Assert.Equal(5f, player.m_autoPickupRange);
            // Changed at runtime, the values take effect without a reload and are taken from the
            // base, not the current value. Weight 2 × 0.25 = 0.5 and stack 50 × 3 = 150, not 1 ×
            // 0.25 or 100 × 3.
            Plugin.ItemWeight.Value = 0.25f;
            Plugin.ItemStackSize.Value = 3;
            Plugin.PickupRangeSetting.Value = 8f;
            Assert.Equal((0.5f, 150, 8f), (shared.m_weight, shared.m_maxStackSize, player.m_autoPickupRange));
            // Dropped items sink unless items float.
            Assert.Null(UnityEngine.Object.Instantiate(Prefab("Stone", typeof(Rigidbody), typeof(ItemDrop))).GetComponent<Floating>());
        }

        [Fact]
        public void ItemDefinitionsDoNotCompoundAndAdoptOtherChanges()
        {
            // Weight 0.5 and stack 2 on a wood item of weight 2 and stack 50.
            using var s = new Started(Settings("4 - Items and loot", "Item weight = 0.5\nStack size = 2"));
            var wood = Item("Wood", weight: 2f);
            World(new[] { wood });
            // Two frames let the plugin finish its first pass over the item database before the
            // database is copied again.
            s.Frames(2);
            // Copying the database into itself re-runs the plugin's item pass; the values must
            // stay 1 and 100, not halve and double again.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            var shared = wood.m_itemData.m_shared;
            Assert.Equal((1f, 100), (shared.m_weight, shared.m_maxStackSize));
            // Another mod sets its own values: they are the new base.
            shared.m_weight = 6f;
            shared.m_maxStackSize = 30;
            // After another mod writes 6 and 30, the next pass takes those as the base: 6 × 0.5 =
            // 3 and 30 × 2 = 60.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.Equal((3f, 60), (shared.m_weight, shared.m_maxStackSize));
        }

        [Fact]
        public void DroppedItemsFloatWhenItemsFloat()
        {
            using var s = new Started(Settings("4 - Items and loot", "Items float in water = true"));
            World(new ItemDrop[0]);
            // Instantiating makes the copy wake, which is when the plugin adds Floating.
            GameObject Dropped(string name, params System.Type[] types) => UnityEngine.Object.Instantiate(Prefab(name, types));
            // Only items with a Rigidbody get Floating, with a water level offset of 0.5; the
            // sign, lacking one, gets none.
            Assert.Equal(0.5f, Dropped("Stone", typeof(Rigidbody), typeof(ItemDrop)).GetComponent<Floating>().m_waterLevelOffset);
            Assert.Null(Dropped("Sign", typeof(ItemDrop)).GetComponent<Floating>());
        }

        /// <summary>
        /// Adds another player at a position. It is a full Player woken with a ZNetView, so it
        /// counts among the players in the world.
        /// </summary>
        private static Player Another(Vector3 at) => Make<Player>(p => p.transform.position = at, typeof(ZNetView));

        // A creature that carries an essence it normally never drops.
        private static CharacterDrop Carrier(ItemDrop orb)
        {
            var fenring = Creature("Fenring", (orb, 1));
            // Chance 0 means the game alone never drops it, so any orb on the ground comes from
            // the plugin's essence sharing.
            fenring.m_drops[0].m_chance = 0f;
            return fenring;
        }

        [Fact]
        public void EssenceDropsOneForEachPlayerNearWhenTheCreatureAppeared()
        {
            using var s = new Started();
            var orb = Item("OrbFrostFire");
            var fenring = Carrier(orb);
            var player = World(new[] { orb }, fenring.gameObject);
            // At world load the plugin logs each creature carrying an essence, with its item,
            // amount range and chance.
            Assert.Contains(s.Lines(LogLevel.Info), l => l.Contains("creatures that carry essences:\n  Fenring: OrbFrostFire 1-1 at"));
            var friend = Another(new Vector3(10f, 0f, 0f));
            // The friend at 10 units counts as near; the player at 900 is out of range.
            Another(new Vector3(900f, 0f, 0f));
            // The player count is taken here, when the creature appears: the local player plus the
            // friend makes 2.
            var creature = UnityEngine.Object.Instantiate(fenring.gameObject).GetComponent<Character>();
            // Who comes or goes after the creature appeared doesn't change what it drops.
            UnityEngine.Object.Destroy(friend.gameObject);
            Another(Vector3.zero);
            Another(Vector3.zero);
            Kill(creature, player);
            Assert.Equal(2, Lying(orb));
            // The count also stays 2 after the friend leaves and two new players arrive. The
            // prefab's chance of 0 is untouched, so the drop is made without editing the prefab.
            Assert.Equal(0f, fenring.m_drops[0].m_chance);
        }

        [Fact]
        public void EssenceKeepsItsChanceWithEssenceForEveryoneOff()
        {
            // With essence sharing off, the chance of 0 holds and no orb drops even with a second
            // player close by.
            using var s = new Started(Settings("4 - Items and loot", "Essence for everyone = false"));
            var orb = Item("OrbFrostFire");
            var fenring = Carrier(orb);
            var player = World(new[] { orb }, fenring.gameObject);
            Another(Vector3.zero);
            Kill(fenring.gameObject, player);
            Assert.Equal(0, Lying(orb));
        }

        [Fact]
        public void EssenceRangeZeroCountsEveryConnectedPlayerAndOnePerPlayerDropsStay()
        {
            // Range 0 means no distance limit: every connected peer counts as well as the local
            // player.
            using var s = new Started(Settings("4 - Items and loot", "Essence player range = 0"));
            ItemDrop orb = Item("OrbFrostFire"), blood = Item("OrbThunderBlood");
            var fenring = Creature("Fenring", (orb, 1), (blood, 1));
            fenring.m_drops[1].m_onePerPlayer = true;
            var player = World(new[] { orb, blood }, fenring.gameObject);
            // Two fake peers join the local player, making three players for the orb count.
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 7 });
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 8 });
            Kill(fenring.gameObject, player);
            // Three in the world, one of them here: the one-per-player drop already gives one each.
            Assert.Equal((3, 1), (Lying(orb), Lying(blood)));
        }

        /// <summary>
        /// Builds a trader with two row upgrades that the game ties to later boss keys. Row 2
        /// shares Row 1's increment key. The static world keys are cleared first because earlier
        /// tests may have left some set.
        /// </summary>
        private static Trader Haldor(params string[] worldKeys)
        {
            Trader.s_globalKeys.Clear();
            Trader.s_globalKeys.UnionWith(worldKeys);
            // Trader.s_globalKeys is static, so it is filled before the trader wakes and changes
            // to it later are seen on the next GetAvailableItems call.
            return Make<Trader>(t =>
            {
                t.m_name = "$npc_haldor";
                t.m_items.Add(new Trader.TradeItem { m_name = "Row 1", m_buyKey = "invslot1", m_incrementKey = "invrows", m_requiredGlobalKey = "defeated_dragon", m_price = 1000 });
                t.m_items.Add(new Trader.TradeItem { m_name = "Row 2", m_buyKey = "invslot2", m_incrementKey = "invrows", m_requiredGlobalKey = "defeated_queen", m_price = 2000 });
            });
        }

        /// <summary>
        /// Lists each available ware as "name price", comma-separated, in the trader's order.
        /// </summary>
        private static string Wares(Trader trader) => string.Join(", ", trader.GetAvailableItems().Select(i => i.m_name + " " + i.m_price));

        [Fact]
        public void HaldorSellsTheRowsEarlierAndAThirdRow()
        {
            using var s = new Started();
            // Row 1 normally needs defeated_dragon; here an earlier boss key is enough.
            var haldor = Haldor("defeated_gdking");
            Assert.Equal("Row 1 1000", Wares(haldor));
            // Two more boss keys unlock Row 2 and a third row, whose price comes from
            // RowsThirdPrice.
            Trader.s_globalKeys.UnionWith(new[] { "defeated_bonemass", "defeated_goblinking" });
            Plugin.RowsThirdPrice.Value = 2500;
            Assert.Equal("Row 1 1000, Row 2 2000, Roomier pockets 2500", Wares(haldor));
        }

        [Fact]
        public void HaldorsOwnRowsComeBackWithTheSettingsOff()
        {
            using var s = new Started();
            // With all keys set, both rows and the third row are available.
            var haldor = Haldor("defeated_gdking", "defeated_bonemass", "defeated_goblinking", "defeated_dragon");
            Assert.Equal(3, haldor.GetAvailableItems().Count);
            Plugin.RowsEarlier.Value = false;
            Plugin.RowsThird.Value = false;
            // With both settings off, the rows need their own keys again (only defeated_dragon is
            // set, so only Row 1 shows), and the added third row is removed from m_items.
            Assert.Equal("Row 1 1000", Wares(haldor));
            Assert.Equal(2, haldor.m_items.Count);
        }

        /// <summary>
        /// Cost at quality q is amount + perLevel × (q − 1), as the recycling numbers below rely
        /// on.
        /// </summary>
        private static Piece.Requirement Need(ItemDrop item, int amount, int perLevel) => new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };

        // The inventory open at a level 2 forge, where a sword is made of wood and iron (and upgraded
        // with an idol at the forge of potential); the sword lies in the given row.
        private static Player AtForge(out ItemDrop.ItemData sword, int quality = 2, int row = 1)
        {
            ItemDrop wood = Item("Wood"), iron = Item("Iron"), idol = Item("Idol"), blade = Item("SwordIron", Type.OneHandedWeapon, 1);
            blade.m_itemData.m_shared.m_maxQuality = 4;
            var player = World(new[] { wood, iron, idol, blade });
            // One StationExtension tied to the forge makes it a level 2 station.
            var forge = Make<CraftingStation>(f => f.m_name = "Forge");
            Make<StationExtension>(e => e.m_craftingStation = forge);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = blade;
            recipe.m_craftingStation = forge;
            // At quality 2 the sword costs 2 + 1 = 3 Wood and 20 + 10 = 30 Iron. The idol is an
            // upgrade-only resource that recycling never returns in these tests.
            recipe.m_resources = new[] { Need(wood, 2, 1), Need(iron, 20, 10), new Piece.Requirement { m_resItem = idol, m_upgraderResource = true } };
            ObjectDB.instance.m_recipes.Add(recipe);
            player.SetCraftingStation(forge);
            // A minimal grid and inventory window, enough for the plugin's right-click handling to
            // find the player's grid.
            var grid = Make<InventoryGrid>(g =>
            {
                g.m_elementPrefab = Prefab("slot");
                g.m_gridRoot = new GameObject("grid").AddComponent<RectTransform>();
            });
            Make<InventoryGui>(gui =>
            {
                gui.m_inventoryRoot = new GameObject("inventory").AddComponent<RectTransform>();
                gui.m_playerGrid = grid;
            });
            // The held sword is a separate copy at the given quality, placed at column 0 of the
            // given row. Row 0 is the hotbar, which asks before recycling.
            sword = blade.m_itemData.Clone();
            sword.m_quality = quality;
            sword.m_dropPrefab = blade.gameObject;
            player.GetInventory().AddItem(sword, new Vector2i(0, row));
            // Runs one frame so the GUI and station setup settle before the test acts.
            Host.Frame();
            return player;
        }

        // Holds the recycle key and right-clicks the item in the player's grid.
        private static void RecycleClick(ItemDrop.ItemData item)
        {
            // The recycle key is left Ctrl. finally releases it even if the click throws, so later
            // tests don't start with it held.
            Input.SetKey(KeyCode.LeftControl, true);
            try { InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos); }
            finally { Input.SetKey(KeyCode.LeftControl, false); }
        }

        /// <summary>
        /// Lists each inventory stack as "count name" in inventory order.
        /// </summary>
        private static string Contents(Player player) =>
            string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_stack + " " + i.m_shared.m_name));

        [Fact]
        public void RecyclingGivesBackHalfTheMaterialsUpgradesCounted()
        {
            using var s = new Started();
            var player = AtForge(out var sword);
            // Default share is half, rounded down, with upgrades counted: 3 Wood → 1 and 30 Iron →
            // 15. The tooltip states this before the click.
            Assert.Contains("Ctrl + right-click: recycle for 1 Wood, 15 Iron", ItemDrop.ItemData.GetTooltip(sword, 2, false, 0f));
            RecycleClick(sword);
            // The sword is gone and only the returned materials remain.
            Assert.Equal("1 Wood, 15 Iron", Contents(player));
            Assert.Equal("Recycled SwordIron: 1 Wood, 15 Iron", Shown().Last());
        }

        [Fact]
        public void RightClickEquipsAsUsualWithRecyclingOff()
        {
            using var s = new Started();
            // With recycling off, Ctrl + right-click falls through to the game and equips the
            // sword, and the tooltip drops its recycle line.
            Plugin.RecycleEnabled.Value = false;
            var player = AtForge(out var sword);
            RecycleClick(sword);
            Assert.Same(sword, player.GetCurrentWeapon());
            Assert.DoesNotContain("recycle", ItemDrop.ItemData.GetTooltip(sword, 2, false, 0f));
        }

        [Fact]
        public void HotbarAndEnchantedItemsAskFirst()
        {
            using var s = new Started();
            // Without Epic Loot the plugin tells enchanted items by their data keys; an earlier
            // start with Epic Loot in this process handed it Epic Loot's check.
            Recycling.Enchanted = HarmonyLib.AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(
                HarmonyLib.AccessTools.Method(typeof(Recycling), "DetectEpicLoot"));
            // Row 0 is the hotbar, where recycling asks first.
            var player = AtForge(out var sword, row: 0);
            RecycleClick(sword);
            // Answering no keeps the sword. Asking again and answering yes recycles it and closes
            // the popup.
            Assert.Equal("Recycle?", UnifiedPopup.Current.header);
            ((YesNoPopup)UnifiedPopup.Current).noCallback();
            Assert.Equal("1 SwordIron", Contents(player));
            RecycleClick(sword);
            ((YesNoPopup)UnifiedPopup.Current).yesCallback();
            Assert.Equal("1 Wood, 15 Iron", Contents(player));
            Assert.Null(UnifiedPopup.Current);
            // Off the hotbar, an enchanted item still asks.
            var enchanted = sword.Clone();
            // The plugin's own enchantment check, set above, looks for this custom data key.
            enchanted.m_customData["epicloot"] = "magic";
            // Placed at (3, 2), off the hotbar, so only the enchantment triggers the question.
            player.GetInventory().AddItem(enchanted, new Vector2i(3, 2));
            RecycleClick(enchanted);
            Assert.Equal("Recycle an enchanted item?", UnifiedPopup.Current.header);
            ((YesNoPopup)UnifiedPopup.Current).noCallback();
        }

        [Fact]
        public void RecyclingRefusesWithTheReasonOrLeavesTheClickToTheGame()
        {
            using var s = new Started();
            // A quality 3 sword needs a level 3 forge, but the forge here is level 2, so the click
            // is refused with that reason.
            var player = AtForge(out var sword, quality: 3);
            RecycleClick(sword);
            Assert.Equal("Can't recycle: needs a level 3 Forge", Shown().Last());
            sword.m_quality = 2;
            player.EquipItem(sword);
            RecycleClick(sword);
            Assert.Equal("Can't recycle: unequip it first", Shown().Last());
            // The tooltip shows the same refusal while the sword is equipped.
            Assert.Contains("Recycle here: unequip it first", ItemDrop.ItemData.GetTooltip(sword, 2, false, 0f));
            // A hand-made club is recycled away from any station; at the forge the click is the game's.
            var club = Item("Club", Type.OneHandedWeapon, 1);
            ObjectDB.instance.m_items.Add(club.gameObject);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = club;
            // The club recipe names no station, so a club can be recycled away from any station.
            // Cost at quality 1: 4 Wood.
            recipe.m_resources = new[] { Need(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), 4, 1) };
            ObjectDB.instance.m_recipes.Add(recipe);
            var held = club.m_itemData.Clone();
            player.GetInventory().AddItem(held, new Vector2i(1, 1));
            player.UnequipItem(sword);
            // The player is at the forge, not a station for the club, so the plugin leaves the
            // click to the game, which equips the club.
            RecycleClick(held);
            Assert.Same(held, player.GetCurrentWeapon());
            player.UnequipItem(held);
            player.SetCraftingStation(null);
            // With no station, the club is recycled: 4 Wood × half = 2 Wood, and the sword is
            // untouched.
            RecycleClick(held);
            Assert.Equal("1 SwordIron, 2 Wood", Contents(player));
        }

        [Fact]
        public void RecycledShareRoundsDownCountsUpgradesOnlyWhenSetAndGivesAtLeastOne()
        {
            using var s = new Started(Settings("4 - Items and loot", "Recycling counts upgrades = false"));
            var player = AtForge(out var sword);
            RecycleClick(sword);
            // Upgrades not counted: base 2 Wood → 1 and 20 Iron → 10.
            Assert.Equal("1 Wood, 10 Iron", Contents(player));
            // With RecycleShare set to 1, the second sword adds only 1 Iron and no Wood, for 1
            // Wood, 11 Iron in all.
            Plugin.RecycleShare.Value = 1f;
            var another = sword.Clone();
            player.GetInventory().AddItem(another, new Vector2i(4, 2));
            RecycleClick(another);
            Assert.Equal("1 Wood, 11 Iron", Contents(player));
        }

        [Fact]
        public void TheInventoryHintsShowTheRecycleKeyAtAStation()
        {
            using var s = new Started();
            // Clears the key hint's private failed flag, which an earlier test in the process may
            // have set, so the hint is built again here.
            typeof(Recycling.KeyHint).GetField("failed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            AtForge(out _);
            var keyboard = new GameObject("keyboard");
            var row = new GameObject("use");
            row.transform.SetParent(keyboard.transform);
            foreach (var path in new[] { "key_bkg/Key", "Text" })
            {
                Transform parent = row.transform;
                foreach (var part in path.Split('/'))
                {
                    var child = new GameObject(part);
                    child.transform.SetParent(parent);
                    parent = child.transform;
                }
                parent.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            }
            var hints = Make<KeyHints>(k => k.m_inventoryHints = Make<UIInputHint>(h => h.m_mouseKeyboardHint = keyboard).gameObject);
            hints.UpdateHints();
            // The plugin adds its own row under this name beside the existing hints.
            var hint = keyboard.transform.Find("EvleNo_Recycle");
            Assert.True(hint.gameObject.activeSelf);
            Assert.Equal(("Ctrl + Right click", "Recycle"), (hint.Find("key_bkg/Key").GetComponent<TMPro.TMP_Text>().text, hint.Find("Text").GetComponent<TMPro.TMP_Text>().text));
            // Away from any station the recycle hint is hidden again on the next update.
            Player.m_localPlayer.SetCraftingStation(null);
            hints.UpdateHints();
            Assert.False(hint.gameObject.activeSelf);
        }

        // The trophy counts live as long as the game runs (the plugin's statics, its file path taken
        // at the first start): each test begins a new run with no counts and no file.
        private static string FreshTrophies()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Reflection clears the private dictionaries and flags so counts from earlier tests in
            // the same process don't leak in, and deletes the counts file.
            foreach (var name in new[] { "Dry", "Killed" }) ((System.Collections.IDictionary)typeof(Trophies).GetField(name, flags).GetValue(null)).Clear();
            typeof(Trophies).GetField("loaded", flags).SetValue(null, false);
            typeof(Trophies).GetField("sourcesByTrophy", flags).SetValue(null, null);
            typeof(Trophies.StarLevelLoot).GetField("looked", flags).SetValue(null, false);
            string file = (string)typeof(Trophies).GetField("FilePath", flags).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Delete(file);
            return file;
        }

        /// <summary>
        /// Lines of the counts file, or none if it hasn't been written.
        /// </summary>
        private static string[] Counts(string file) => File.Exists(file) ? File.ReadAllLines(file) : new string[0];

        // A boar that never drops its trophy by chance alone.
        private static (ItemDrop trophy, CharacterDrop boar) Boar(float chance = 0f)
        {
            var trophy = Item("TrophyBoar", Type.Trophy);
            var boar = Creature("Boar", (trophy, 1));
            boar.m_drops[0].m_chance = chance;
            return (trophy, boar);
        }

        [Fact]
        public void DryKillsCountUpAndAGuaranteedTrophyResetsThem()
        {
            // A trophy is guaranteed after 3 dry kills, and both kinds of message are turned on.
            using var s = new Started(Settings("5 - Trophies", "Guarantee after dry kills = 3\nMessage on dry kill = true\nMessage on drop = true"));
            string file = FreshTrophies();
            Assert.EndsWith("potato.tweaks.trophies.txt", file);
            var (trophy, boar) = Boar();
            var player = World(new[] { trophy }, boar.gameObject);
            Kill(boar.gameObject, player);
            // The message reports the dry count so far after the first kill.
            Assert.StartsWith("No trophy: 1 dry kills, next 0", Shown().Last());
            // One star counts one extra dry kill.
            Kill(boar.gameObject, player, 2);
            Assert.Equal(new[] { "player|dry|Boar=3", "player|killed|Boar" }, Counts(file));
            // At 3 dry kills the next kill drops the trophy, the dry line leaves the file, and the
            // prefab's chance stays 0.
            Kill(boar.gameObject, player);
            Assert.Equal(1, Lying(trophy));
            Assert.Equal("Trophy dropped!", Shown().Last());
            Assert.Equal(new[] { "player|killed|Boar" }, Counts(file));
            Assert.Equal(0f, boar.m_drops[0].m_chance);
        }

        [Fact]
        public void OnlyMyKillsAndOnlyUncollectedTrophiesCount()
        {
            using var s = new Started();
            string file = FreshTrophies();
            var (trophy, boar) = Boar();
            var player = World(new[] { trophy }, boar.gameObject);
            // A kill with no attacker isn't counted while only-my-kills is on.
            Kill(boar.gameObject, null);
            Assert.Empty(Counts(file));
            Plugin.TrophyOnlyMine.Value = false;
            Kill(boar.gameObject, null);
            // With that setting off, the same kill counts one dry kill.
            Assert.Equal(new[] { "player|dry|Boar=1", "player|killed|Boar" }, Counts(file));
            Plugin.TrophyOnlyUncollected.Value = true;
            // Once the player holds the boar trophy and only uncollected trophies count, a further
            // kill leaves the count at 1.
            player.AddTrophy(UnityEngine.Object.Instantiate(trophy).m_itemData);
            Kill(boar.gameObject, player);
            Assert.Equal(new[] { "player|dry|Boar=1", "player|killed|Boar" }, Counts(file));
        }

        [Fact]
        public void AKillByAnotherPlayersTameIsRolledWithTheirCountsAndSentToThem()
        {
            using var s = new Started(Settings("5 - Trophies", "Guarantee after dry kills = 4\nMessage on drop = true"));
            FreshTrophies();
            var (trophy, boar) = Boar();
            World(new[] { trophy }, boar.gameObject);
            // One frame before the friend arrives, for the plugin's per-frame setup.
            s.Frames(1);
            var friend = Another(new Vector3(50f, 0f, 0f));
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 42 });
            var zdo = friend.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(42);
            // The friend's ZDO, owned by peer 42, carries their pity data with Boar at 4 dry
            // kills, which meets the guarantee of 4.
            zdo.Set("EvleNo.TrophyPity", "1|Boar=4|");
            // A wolf following the friend counts as the friend's tame, so its kill rolls with the
            // friend's counts.
            var wolf = Make<Character>(null, typeof(MonsterAI));
            ((MonsterAI)wolf.GetBaseAI()).SetFollowTarget(friend.gameObject);
            Kill(boar.gameObject, wolf);
            // The local player has no Boar count, yet the trophy drops, since the friend's 4 dry
            // kills were used.
            Assert.Equal(1, Lying(trophy));
            Assert.Equal("Trophy dropped!", Shown().Last());
        }

        [Fact]
        public void StarLevelSystemsLootTableGetsThePityToo()
        {
            using var s = new Started(Settings("5 - Trophies", "Guarantee after dry kills = 1"), "MidnightsFX.StarLevelSystem");
            FreshTrophies();
            // The other mod's loot table gives the boar a trophy at chance 0. The boar's own drops
            // are cleared below, so only this table can drop it.
            var drop = new StarLevelSystem.common.DataObjects.Drop { Prefab = "TrophyBoar", Chance = 0f };
            var loot = StarLevelSystem.Data.LootSystemData.SLS_Drop_Settings = new StarLevelSystem.common.DataObjects.LootSettings();
            loot.CharacterSpecificLoot["Boar"] = new List<StarLevelSystem.common.DataObjects.ExtendedCharacterDrop> { new() { Drop = drop } };
            // The mod's settings are static, so finally resets them for later tests even if an
            // assertion fails.
            try
            {
                var (trophy, boar) = Boar();
                boar.m_drops.Clear();
                var player = World(new[] { trophy }, boar.gameObject);
                Kill(boar.gameObject, player);
                // With the guarantee at 1, the first kill is dry and the second drops the trophy.
                // The table entry's chance stays 0.
                Assert.Equal(0, Lying(trophy));
                Kill(boar.gameObject, player);
                Assert.Equal((1, 0f), (Lying(trophy), drop.Chance));
            }
            finally { StarLevelSystem.Data.LootSystemData.SLS_Drop_Settings = new StarLevelSystem.common.DataObjects.LootSettings(); }
        }

        /// <summary>
        /// Reads each trophy card as "name | description" in the list's order.
        /// </summary>
        private static string[] Cards(InventoryGui gui) => gui.m_trophieListRoot.Cast<Transform>()
            .Select(c => c.Find("name").GetComponent<TMPro.TMP_Text>().text + " | " + c.Find("description").GetComponent<TMPro.TMP_Text>().text).ToArray();

        [Fact]
        public void TrophiesTabShowsChancesMissingAndSpoilerFreeTrophies()
        {
            // An earlier pity file from another mod, with dry counts under two names. The plugin
            // is expected to import it and rename it with .imported.
            using var s = new Started(folder => File.WriteAllText(Path.Combine(folder, "TrophyAssister_pity.txt"), "Someone|Boar=2\nSomeone|Neck=2\nOther|Troll=1\n"));
            FreshTrophies();
            var (boarTrophy, boar) = Boar(0.05f);
            // The readable name Boar shows on the card though the prefab is TrophyBoar.
            boarTrophy.m_itemData.m_shared.m_name = "Boar trophy";
            ItemDrop neckTrophy = Item("TrophyNeck", Type.Trophy), trollTrophy = Item("TrophyTroll", Type.Trophy), white = Item("TrophyDeerWhite", Type.Trophy);
            var neck = Creature("Neck", (neckTrophy, 1));
            neck.m_drops[0].m_chance = 0.5f;
            var troll = Creature("Troll", (trollTrophy, 1));
            var player = World(new[] { boarTrophy, neckTrophy, trollTrophy, white }, boar.gameObject, neck.gameObject, troll.gameObject);
            Assert.True(File.Exists(Path.Combine(s.Folder, "TrophyAssister_pity.txt.imported")));
            // The neck trophy is collected; the boar trophy is not.
            player.AddTrophy(UnityEngine.Object.Instantiate(neckTrophy).m_itemData);
            var card = Prefab("card");
            card.AddComponent<RectTransform>();
            foreach (var part in new[] { "name", "description" })
                new GameObject(part, typeof(TMPro.TextMeshProUGUI)).transform.SetParent(card.transform);
            var gui = Make<InventoryGui>(g =>
            {
                g.m_trophieElementPrefab = card;
                g.m_trophieListRoot = new GameObject("trophies").AddComponent<RectTransform>();
            });
            gui.UpdateTrophyList();
            // Three cards are expected. Neck is collected, with a 50% base raised to 60.5% after 2
            // dry kills. Boar is greyed and not collected, with 5% raised to 7.2%. One card hides
            // both name and chance as not found yet.
            Assert.Equal(new[]
            {
                "TrophyNeck | <color=#7CFC00>Next drop: 60.5% - 2 dry kills</color>\n",
                "<color=#888888>Boar</color> | <color=#FFA500>Next drop: 7.2% - 2 dry kills</color>\n<color=#888888>Not collected yet.</color>",
                "<color=#888888>??????</color> | <color=#888888>Not found yet.</color>",
            }, Cards(gui));
            // Flat mode changes the boar's shown chance after 2 dry kills from 7.2% to 15%.
            Plugin.TrophyFlatMode.Value = true;
            gui.UpdateTrophyList();
            Assert.Contains("Next drop: 15% - 2 dry kills", Cards(gui)[1]);
            // Without pity the chance stays the game's, dry kills or not.
            Plugin.TrophyPity.Value = false;
            gui.UpdateTrophyList();
            Assert.Contains("Next drop: 5% - 2 dry kills", Cards(gui)[1]);
        }
    }
}
