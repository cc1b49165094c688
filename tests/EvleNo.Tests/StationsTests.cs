/*
 * Drives the plugin's station, building and equipment changes against small worlds built in code:
 * smelters and windmills, the blast furnace, the chain recipe, the fermenter, crafting range, item
 * stands and their console commands, the serving tray, closing doors, smoke through pieces and
 * Wisplight upgrades. World assembles each scene in a fixed order: prefabs and items while
 * ObjectDB sleeps, then Start wakes the databases and spawns the player, and only then are pieces
 * placed or built. Each test sets Plugin values, runs time with Host.Run and compares dropped item
 * counts, hover text or transforms with figures worked out in its comments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EvleNo.Tests
{
    public class StationsTests
    {
        // The stand-in world a player meets: the network, prefabs kept asleep under an inactive
        // root, the items and recipes, and the local player. Start wakes the databases.
        private sealed class World
        {
            /// <summary>
            /// Every prefab hangs under this root, which is made inactive first, so components
            /// added to prefabs never wake; only the clones made by Place do.
            /// </summary>
            private readonly GameObject prefabs = new GameObject("Prefabs");
            /// <summary>
            /// Passed by reference to ZNetScene in Start as its prefab list; tests also take
            /// prefabs back out of it to place more copies.
            /// </summary>
            internal readonly List<GameObject> Scene = new List<GameObject>();
            internal readonly ObjectDB Db;
            internal Player Player;

            internal World()
            {
                prefabs.SetActive(false);
                new GameObject("ZNet").AddComponent<ZNet>();
                new GameObject("Game").AddComponent<Game>();
                new GameObject("Console").AddComponent<Console>();
                new GameObject("MessageHud").AddComponent<MessageHud>();
                var db = new GameObject("ObjectDB");
                // ObjectDB's object stays inactive so its Awake waits until Start, after the tests
                // have filled m_items and m_recipes.
                db.SetActive(false);
                Db = db.AddComponent<ObjectDB>();
            }

            internal GameObject Prefab(string name, params Type[] components)
            {
                var prefab = new GameObject(name);
                prefab.transform.SetParent(prefabs.transform, false);
                // Components are added while the prefab sits under the inactive root, so their
                // Awake does not run on the prefab itself.
                foreach (Type type in components) prefab.AddComponent(type);
                return prefab;
            }

            internal ItemDrop Item(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
            {
                ItemDrop item = Prefab(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
                // The shared name is the lowercased prefab name after "$item_", so "FishWraps"
                // becomes "$item_fishwraps", the name the serving tray hover text shows.
                item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = maxStack, m_itemType = type };
                item.m_itemData.m_dropPrefab = item.gameObject;
                // Registered in ObjectDB so it is among the items the database holds when Start
                // wakes it.
                Db.m_items.Add(item.gameObject);
                return item;
            }

            internal World Start()
            {
                // Waking ObjectDB here makes it see every item and recipe added before this call.
                Db.gameObject.SetActive(true);
                var scene = new GameObject("ZNetScene");
                // ZNetScene is created inactive so m_prefabs can be set before its Awake runs,
                // then activated.
                scene.SetActive(false);
                scene.AddComponent<ZNetScene>().m_prefabs = Scene;
                scene.SetActive(true);
                Player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
                // The player id comes from the game's profile; the door test uses the same id as a
                // creator to mark a door as the player's own.
                Player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), "Player");
                Player.OnSpawned(false);
                return this;
            }

            /// <summary>
            /// Instantiate without a parent makes a root object, so the clone is active and wakes
            /// even though its prefab sleeps under the inactive root.
            /// </summary>
            internal T Place<T>(GameObject prefab, Vector3 at) where T : Component =>
                Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<T>();

            // Builds the piece as the player does.
            internal T Build<T>(GameObject prefab, Vector3 at) where T : Component
            {
                // PlacePiece is non-public, so it is invoked through reflection with the piece,
                // position and identity rotation; the last live component of type T found is
                // returned.
                typeof(Player).GetMethod("PlacePiece", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(Player, new object[] { prefab.GetComponent<Piece>(), at, Quaternion.identity });
                return Object.FindObjectsOfType<T>().Last();
            }

            /// <summary>
            /// Returns the ItemData the inventory hands back, which Load and the stations' UseItem
            /// then take.
            /// </summary>
            internal ItemDrop.ItemData Give(string name, int count) => Player.GetInventory().AddItem(name, count, 1, 0, 0L, "", false, false);

            // How many of the item lie in the world.
            internal static int Lying(string name) =>
                Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == name).Sum(d => d.m_itemData.m_stack);
        }

        private static Smelter SmelterPrefab(World world, string name, string from, string to, int maxStack = 50)
        {
            // The prefab carries only ZNetView and Smelter, so stations differ by prefab name
            // alone, which the exclusion list and the blast furnace test depend on.
            var smelter = world.Prefab(name, typeof(ZNetView)).AddComponent<Smelter>();
            // These base values are what the plugin's multipliers scale: 10 ore, 10 fuel, 2 fuel
            // per product and 30 s per product, the starting points of every worked number below.
            smelter.m_maxOre = 10;
            smelter.m_maxFuel = 10;
            smelter.m_fuelPerProduct = 2;
            smelter.m_secPerProduct = 30f;
            // Coal is reused if an earlier smelter prefab made it, so two stations in one world
            // share one fuel item instead of registering Coal twice.
            smelter.m_fuelItem = world.Db.m_items.Select(i => i.GetComponent<ItemDrop>()).FirstOrDefault(i => i.name == "Coal") ?? world.Item("Coal");
            // The from and to items are always new; maxStack limits the product only.
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = world.Item(from), m_to = world.Item(to, maxStack) });
            world.Scene.Add(smelter.gameObject);
            return smelter;
        }

        // A world with one station of that kind placed at the origin.
        private static (World, Smelter) OneSmelter(string name, string from, string to, Action<Smelter> prepare = null, int maxStack = 50)
        {
            // The prepare callback edits the prefab before Start, so changes such as m_maxFuel = 0
            // or an added Windmill are in place when the scene and the placed clone wake.
            var world = new World();
            Smelter prefab = SmelterPrefab(world, name, from, to, maxStack);
            prepare?.Invoke(prefab);
            world.Start();
            return (world, world.Place<Smelter>(prefab.gameObject, Vector3.zero));
        }

        // Loads one at a time, as a player does, until the station refuses; gives how many went in.
        private static int Load(World world, Func<Humanoid, ItemDrop.ItemData, bool> add, string item, int offered)
        {
            ItemDrop.ItemData stack = world.Give(item, offered);
            // The same ItemData is offered every round; the loop stops at the first refusal or
            // once all offered items went in, so the count is the station's free room capped by
            // the offer, e.g. 20 of 25 for an ore capacity doubled from 10.
            int loaded = 0;
            while (loaded < offered && add(world.Player, stack)) loaded++;
            return loaded;
        }

        [Fact]
        public void SmelterSettingsScaleCapacityFuelSpeedAndOutput()
        {
            using var started = new Started();
            // Doubling ore and fuel capacity turns 10 into 20, halving fuel per product turns 2
            // coal per bar into 1, and speed 2 halves 30 s per bar to 15 s.
            Plugin.SmelterOreCapacity.Value = 2f;
            Plugin.SmelterFuelCapacity.Value = 2f;
            Plugin.SmelterFuelPerProduct.Value = 0.5f;
            Plugin.SmelterSpeed.Value = 2f;
            Plugin.SmelterOutput.Value = 2f;
            var (world, smelter) = OneSmelter("smelter", "CopperOre", "Copper");

            // Both loads stop at 20 of the 25 offered.
            Assert.Equal(20, Load(world, smelter.OnAddOre, "CopperOre", 25));
            Assert.Equal(20, Load(world, smelter.OnAddFuel, "Coal", 25));
            Host.Run(20f, 1f);

            // 30 s at speed 2 is a bar every 15 s: one in 20 s, doubled, for 1 coal instead of 2.
            Assert.Equal(2, World.Lying("Copper"));
            // One bar has been made in the 20 s run, using one ore and one coal, so each hover
            // shows 19 left of 20.
            Assert.Contains("(19/20)", smelter.OnHoverAddOre());
            Assert.Contains("(19/20)", smelter.OnHoverAddFuel());
        }

        [Fact]
        public void ExcludedSmelterKeepsTheGamesValues()
        {
            using var started = new Started();
            // The list has spaces and mixed case, yet the prefab named smelter still counts as
            // excluded, so names are matched after trimming and regardless of case.
            Plugin.SmelterExcluded.Value = " Kiln, SMELTER ";
            Plugin.SmelterOreCapacity.Value = 2f;
            Plugin.SmelterSpeed.Value = 2f;
            Plugin.SmelterOutput.Value = 2f;
            var (world, smelter) = OneSmelter("smelter", "CopperOre", "Copper");

            // Capacity stays at the game's 10 despite the 2x setting.
            Assert.Equal(10, Load(world, smelter.OnAddOre, "CopperOre", 25));
            Load(world, smelter.OnAddFuel, "Coal", 10);
            // With the game's 30 s per bar nothing lies out after 20 s.
            Host.Run(20f, 1f);
            Assert.Equal(0, World.Lying("Copper"));
            // Twelve more seconds pass the 30 s mark and one bar appears, not doubled.
            Host.Run(12f, 1f);
            Assert.Equal(1, World.Lying("Copper"));
        }

        [Fact]
        public void SmelterOutputSplitsBigStacksAndGivesFractionsByChance()
        {
            using var started = new Started();
            // Speed 10 turns 30 s per bar into 3 s, so the single ore is done within the 4 s run,
            // and output 10 makes ten bars from it.
            Plugin.SmelterSpeed.Value = 10f;
            Plugin.SmelterOutput.Value = 10f;
            // m_maxFuel of 0 lets the station work with no coal loaded, and a product stack limit
            // of 3 forces the ten bars into several drops.
            var (world, smelter) = OneSmelter("smelter", "CopperOre", "Copper", prefab => prefab.m_maxFuel = 0, maxStack: 3);
            Load(world, smelter.OnAddOre, "CopperOre", 1);
            Host.Run(4f, 1f);
            // Ten bars go out as 3, 3, 3 and 1.
            Assert.Equal(new[] { 1, 3, 3, 3 }, Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Copper").Select(d => d.m_itemData.m_stack).OrderBy(n => n));

            // Output 1.5 gives each bar one product plus a second by chance.
            Plugin.SmelterOutput.Value = 1.5f;
            // Seeding Unity's random makes the chance draws the same on every run.
            UnityEngine.Random.InitState(9);
            Load(world, smelter.OnAddOre, "CopperOre", 10);
            Host.Run(31f, 1f);
            // Ten ores at 3 s each finish within the 31 s run, so 10 to 20 new bars are possible;
            // the 10 left from the first part are subtracted, and the test expects neither
            // extreme.
            int made = World.Lying("Copper") - 10;
            Assert.InRange(made, 11, 19);
        }

        // A windmill grinding a flour every 10 s at full power.
        private static (World, Smelter) Mill() => OneSmelter("windmill", "Barley", "BarleyFlour", prefab =>
        {
            // No fuel and 10 s per flour at full power; assigning the Windmill to m_windmill makes
            // this the wind-driven station the two tests below use.
            prefab.m_maxFuel = 0;
            prefab.m_secPerProduct = 10f;
            prefab.m_windmill = prefab.gameObject.AddComponent<Windmill>();
        });

        [Fact]
        public void ExcludedWindmillKeepsTheGamesPowerInCalm()
        {
            using var started = new Started();
            Plugin.SmelterExcluded.Value = "windmill";
            Plugin.WindmillMinWind.Value = 0.5f;
            // Excluded by name, so the 0.5 minimum wind is not applied; in a dead calm the mill
            // grinds nothing in 30 s though ten barley are loaded.
            Windmill.s_windIntensity = 0f;
            var (world, mill) = Mill();
            Assert.Equal(10, Load(world, mill.OnAddOre, "Barley", 25));
            Host.Run(30f, 1f);
            Assert.Equal(0, World.Lying("BarleyFlour"));
        }

        [Fact]
        public void WindmillSettingsScaleCapacityOutputAndKeepItTurningInCalm()
        {
            using var started = new Started();
            Plugin.WindmillCapacity.Value = 2f;
            Plugin.WindmillOutput.Value = 2f;
            Plugin.WindmillMinWind.Value = 0.5f;
            var (world, mill) = Mill();
            // Capacity doubles from 10 to 20.
            Assert.Equal(20, Load(world, mill.OnAddOre, "Barley", 25));

            // In a dead calm, only the 0.5 minimum wind setting still powers the mill.
            Windmill.s_windIntensity = 0f;
            // Speed 2 (the default) halves 10 s; half power doubles it back.
            Host.Run(12f, 1f);
            // Speed 2 gives 5 s per flour and half power stretches it to 10 s, so one flour comes
            // out within 12 s and output 2 doubles it to 2.
            Assert.Equal(2, World.Lying("BarleyFlour"));
            // With the minimum back at 0 the calm gives no power, so the count stays at 2 over
            // another 12 s.
            Plugin.WindmillMinWind.Value = 0f;
            Host.Run(12f, 1f);
            Assert.Equal(2, World.Lying("BarleyFlour"));
        }

        [Fact]
        public void BlastFurnaceTakesTheSmeltersOresWhileItsSettingIsOn()
        {
            using var started = new Started();
            var world = new World();
            // Both prefabs exist before Start, so the smelter's CopperOre conversion is known when
            // the furnace is placed.
            SmelterPrefab(world, "smelter", "CopperOre", "Copper");
            var prefab = SmelterPrefab(world, "blastfurnace", "BlackMetalScrap", "BlackMetal");
            world.Start();
            Smelter furnace = world.Place<Smelter>(prefab.gameObject, Vector3.zero);
            // With the setting left at its default, the furnace takes the smelter's ore as well as
            // its own scrap.
            Assert.Equal(1, Load(world, furnace.OnAddOre, "CopperOre", 1));
            Assert.Equal(1, Load(world, furnace.OnAddOre, "BlackMetalScrap", 1));

            // A second furnace placed after the setting goes off takes only its own scrap; the
            // first furnace is not checked again.
            Plugin.BlastFurnaceTakesAll.Value = false;
            Smelter plain = world.Place<Smelter>(prefab.gameObject, Vector3.right * 5f);
            Assert.Equal(0, Load(world, plain.OnAddOre, "CopperOre", 1));
            Assert.Equal(1, Load(world, plain.OnAddOre, "BlackMetalScrap", 1));
        }

        [Fact]
        public void ChainIsCraftableAtTheForgeAndSwitchesWithItsSetting()
        {
            using var started = new Started();
            var world = new World();
            // Only the chain and iron items exist; the recipe is expected to appear after Start
            // and one frame.
            world.Item("Chain");
            world.Item("Iron");
            CraftingStation forge = world.Prefab("forge").AddComponent<CraftingStation>();
            world.Scene.Add(forge.gameObject);
            world.Start();
            started.Frames(1);

            // Exactly one recipe makes Chain, so it was not added twice.
            Recipe chain = Assert.Single(world.Db.m_recipes, r => r.m_item && r.m_item.name == "Chain");
            Assert.True(chain.m_enabled);
            Assert.Same(forge, chain.m_craftingStation);
            var cost = Assert.Single(chain.m_resources);
            // The cost is checked by prefab name and amount: 2 iron.
            Assert.Equal(("Iron", 2), (cost.m_resItem.name, cost.m_amount));
            // Flipping the setting changes m_enabled on that same recipe object at once, without
            // starting the world again.
            Plugin.CraftableChain.Value = false;
            Assert.False(chain.m_enabled);
            Plugin.CraftableChain.Value = true;
            Assert.True(chain.m_enabled);
        }

        [Fact]
        public void FermenterSpeedAndOutputScaleABatch()
        {
            using var started = new Started();
            Plugin.FermenterSpeed.Value = 2f;
            Plugin.FermenterOutput.Value = 1.5f;
            var world = new World();
            var prefab = world.Prefab("fermenter", typeof(ZNetView)).AddComponent<Fermenter>();
            // 2400 s of fermenting at speed 2 becomes 1200 s; six meads at output 1.5 make 9.
            prefab.m_fermentationDuration = 2400f;
            prefab.m_conversion.Add(new Fermenter.ItemConversion { m_from = world.Item("MeadBaseTasty"), m_to = world.Item("MeadTasty"), m_producedItems = 6 });
            world.Start();
            Fermenter fermenter = world.Place<Fermenter>(prefab.gameObject, Vector3.zero);
            started.Frames(1);
            Assert.True(fermenter.UseItem(world.Player, world.Give("MeadBaseTasty", 1)));

            // 1150 s falls short of 1200 s, so interacting takes nothing out; the next 70 s pass
            // the mark.
            Host.Run(1150f, 10f);
            Assert.False(fermenter.Interact(world.Player, false, false));
            Host.Run(70f, 10f);
            Assert.True(fermenter.Interact(world.Player, false, false));
            // Taking the batch out drops all nine MeadTasty into the world.
            Assert.Equal(9, World.Lying("MeadTasty"));
        }

        [Fact]
        public void CraftingStationRangeReachesFartherExtensions()
        {
            using var started = new Started();
            var world = new World();
            CraftingStation bench = world.Prefab("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            StationExtension chopping = world.Prefab("piece_workbench_ext1").AddComponent<StationExtension>();
            // The extension belongs to the bench and is placed 14 m away, out of the bench's reach
            // at the default range.
            chopping.m_craftingStation = bench;
            world.Start();
            CraftingStation placed = world.Place<CraftingStation>(bench.gameObject, Vector3.zero);
            world.Place<StationExtension>(chopping.gameObject, new Vector3(14f, 0f, 0f));
            // Level 1 is the bench alone; a 1.5 range brings the extension in and the level reads
            // 2 without placing anything again.
            Assert.Equal(1, placed.GetLevel());

            Plugin.StationRange.Value = 1.5f;
            Assert.Equal(2, placed.GetLevel());
        }

        /// <summary>
        /// Compares vectors by the length of their difference, within 1e-4 unless told otherwise,
        /// and prints both on failure.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float within = 1e-4f) => Assert.True((expected - actual).magnitude < within, $"{expected} != {actual}");

        /// <summary>
        /// Runs a line through the console as the player would type it; results are read afterwards
        /// from the chat buffer and MessageHud.
        /// </summary>
        private static void Type(string line) => Console.instance.TryRunCommand(line);

        // A wall item stand right in front of the player, and two items: wood, which has no stand
        // model, and a wolf fang, which has one.
        private static (World, ItemStand) StandWorld(Started started)
        {
            var world = new World();
            // Wood's model child is named log and the wolf fang's attach; both sit 0.1 up inside
            // the item, the height the expected stand positions keep.
            foreach (string name in new[] { "Wood", "WolfFang" })
            {
                GameObject item = world.Item(name).gameObject;
                item.layer = 12;
                var model = new GameObject(name == "Wood" ? "log" : "attach") { layer = 12 };
                model.transform.SetParent(item.transform, false);
                model.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            }
            // The stand is the last prefab added to Scene, so tests place more copies with
            // Scene.Last().
            GameObject stand = world.Prefab("itemstand", typeof(ZNetView), typeof(ItemStand));
            stand.layer = 10;
            world.Scene.Add(stand);
            // A child with a MeshRenderer gives the stand its own look, which itemstand_hide turns
            // off.
            var look = new GameObject("model", typeof(MeshRenderer)) { layer = 10 };
            look.transform.SetParent(stand.transform, false);
            world.Start();
            // At 1.6 m high and 2 m ahead of the player at the origin, the stand is in the
            // player's line of sight as the command tests need.
            ItemStand placed = world.Place<ItemStand>(stand, new Vector3(0f, 1.6f, 2f));
            started.Frames(1);
            return (world, placed);
        }

        [Fact]
        public void ItemStandTakesAnyItemAndAppliesTheDefaultAdjustment()
        {
            using var started = new Started();
            var (world, stand) = StandWorld(started);
            Assert.True(stand.UseItem(world.Player, world.Give("Wood", 1)));
            // Wood has no attach child, yet its log model ends up under the stand.
            Assert.True(stand.transform.Find("log"));

            // An item of several parts goes on whole, as a plain holder that can't be picked up.
            GameObject club = world.Prefab("Club");
            club.AddComponent<ZNetView>();
            club.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = club;
            world.Db.m_items.Add(club);
            // Two loose children and no single model make the club an item of several parts.
            foreach (string part in new[] { "handle", "head" }) new GameObject(part).transform.SetParent(club.transform, false);
            ItemStand third = world.Place<ItemStand>(world.Scene.Last(), new Vector3(-3f, 1.6f, 2f));
            Assert.True(third.UseItem(world.Player, world.Give("Club", 1)));
            Transform holder = third.transform.Find("EvleNo_StandItem");
            Assert.True(holder.Find("handle") && holder.Find("head"));
            // Nothing of the club is dropped into the world.
            Assert.Equal(0, World.Lying("Club"));

            ItemStand other = world.Place<ItemStand>(world.Scene.Last(), new Vector3(3f, 1.6f, 2f));
            Assert.True(other.UseItem(world.Player, world.Give("WolfFang", 1)));
            // The fang's attach keeps its 0.1 height while its x moves to -0.254, the default
            // adjustment the test name refers to.
            Near(new Vector3(-0.254f, 0.1f, 0f), other.transform.Find("attach").localPosition);
        }

        [Fact]
        public void ItemStandModeAndPieceListDecideWhatGoesOn()
        {
            using var started = new Started();
            var (world, stand) = StandWorld(started);
            ItemDrop.ItemData wood = world.Give("Wood", 1), fang = world.Give("WolfFang", 1);
            // Compatible takes only items with a stand model, so the fang goes on and the wood
            // does not.
            Plugin.ItemStandMode.Value = ItemStandItems.Compatible;
            Assert.False(stand.CanAttach(wood));
            Assert.True(stand.CanAttach(fang));
            // Vanilla refuses wood too.
            Plugin.ItemStandMode.Value = ItemStandItems.Vanilla;
            Assert.False(stand.CanAttach(wood));
            // All accepts wood, but only on stands whose prefab is in the id list.
            Plugin.ItemStandMode.Value = ItemStandItems.All;
            Assert.True(stand.CanAttach(wood));
            // Neither listed id is this stand's itemstand prefab, so wood is refused.
            Plugin.ItemStandIds.Value = "itemstandh, Placeable_HardRock";
            Assert.False(stand.CanAttach(wood));
            // Spaces and case in the list do not stop it matching.
            Plugin.ItemStandIds.Value = " ItemStand ";
            Assert.True(stand.CanAttach(wood));
        }

        [Fact]
        public void ItemStandCommandsAdjustTheStandLookedAtWithinTheLimits()
        {
            using var started = new Started();
            var (world, stand) = StandWorld(started);
            stand.UseItem(world.Player, world.Give("WolfFang", 1));
            // The commands act on the stand the player looks at, the one StandWorld placed
            // straight ahead.
            Type("itemstand_offset 1,2,3");
            Type("itemstand_scale 10");
            Type("itemstand_rotation 0,90,0");
            Type("itemstand_hide 1");
            Type("itemstand_info");

            // Offset 1,2,3 becomes the local vector (2, 1, 3), whose length √14 ≈ 3.74 is cut to 2
            // m by scaling with 2/√14, and is added to the default position.
            Transform fang = stand.transform.Find("attach");
            // Stored as (right, forward, up) and cut to the largest offset, 2 m.
            Near(new Vector3(-0.254f, 0.1f, 0f) + new Vector3(2f, 1f, 3f) * (2f / Mathf.Sqrt(14f)), fang.localPosition);
            // Scale 10 is cut to 5 by the default scale limit.
            Near(new Vector3(5f, 5f, 5f), fang.localScale);
            // Rotating 90 about the second axis turns the model's forward to point down in the
            // stand's frame.
            Near(Vector3.down, fang.localRotation * Vector3.forward, 1e-3f);
            // Hide 1 switched off the stand's own renderer.
            Assert.False(stand.transform.Find("model").GetComponent<MeshRenderer>().enabled);
            // itemstand_info prints the stored values rather than the clamped ones, so offset and
            // scale still read 1, 2, 3 and 10.
            Assert.Contains("Item: WolfFang\nOffset: 1, 2, 3\nRotation: 0, 90, 0\nScale: 10, 10, 10\nHide: 1", Console.instance.m_chatBuffer);
            // MessageHud records each top-left message in m_shown.
            Assert.Contains((MessageHud.MessageType.TopLeft, "Offset set."), MessageHud.instance.m_shown);

            // 0 is no limit.
            Plugin.ItemStandMaxOffset.Value = 0f;
            Plugin.ItemStandMaxScale.Value = 0f;
            // Looked up again after the limits change; the full offset gives (-0.254 + 2, 0.1 + 1,
            // 0 + 3) = (1.746, 1.1, 3) and the full scale 10.
            fang = stand.transform.Find("attach");
            Near(new Vector3(1.746f, 1.1f, 3f), fang.localPosition);
            Near(new Vector3(10f, 10f, 10f), fang.localScale);
        }

        [Fact]
        public void ItemStandCommandsNeedAStandInSightAdjustmentsOnAndWardAccess()
        {
            using var started = new Started();
            var (world, stand) = StandWorld(started);
            stand.UseItem(world.Player, world.Give("WolfFang", 1));
            // Turned 180 degrees the player faces away, and a frame passes before the command
            // runs.
            world.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            started.Frames(1);
            Type("itemstand_offset 1");
            Assert.Equal("Look at an item stand first.", Console.instance.m_chatBuffer.Last());

            world.Player.transform.rotation = Quaternion.identity;
            started.Frames(1);
            Plugin.ItemStandAdjust.Value = false;
            Type("itemstand_offset 1");
            // With adjustments off on the server, offset is refused but hiding still goes through.
            Assert.Equal("Item stand adjustments are turned off on this server.", Console.instance.m_chatBuffer.Last());
            Type("itemstand_hide 1");
            Assert.Equal("Hiding set.", Console.instance.m_chatBuffer.Last());

            Plugin.ItemStandAdjust.Value = true;
            // A ward 8 m ahead with creator 12345 covers the stand; the offset command then
            // changes nothing, as info still shows 0, 0, 0.
            Piece ward = world.Place<Piece>(world.Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea)), new Vector3(0f, 0f, 8f));
            ward.SetCreator(12345L);
            Type("itemstand_offset 1");
            Type("itemstand_info");
            Assert.StartsWith("Item: WolfFang\nOffset: 0, 0, 0", Console.instance.m_chatBuffer.Last());
        }

        [Fact]
        public void ItemStandSettingsStayOffWithItemStandAllItemsInstalled()
        {
            using var started = new Started("item_stand_all_items");
            var (world, stand) = StandWorld(started);
            // With that other mod id passed to Started, wood is refused, so the item stand
            // settings are not applied, and the warning says why.
            Assert.False(stand.UseItem(world.Player, world.Give("Wood", 1)));
            Assert.Contains("Item Stand All Items is installed, so EvleNo' item stand settings stays off. Remove Item Stand All Items to use it.",
                started.Lines(LogLevel.Warning));
        }

        // The serving tray with one steaming dish on it, a crafted wrap and a crafted mead.
        private static (World, PieceTable) TrayWorld()
        {
            var world = new World();
            // The table is the ServingTray item's build menu, reached through its m_buildPieces.
            PieceTable table = world.Prefab("_FeasterPieceTable").AddComponent<PieceTable>();
            world.Item("ServingTray").m_itemData.m_shared.m_buildPieces = table;
            // FishAndBread is the dish already on the table, with a Piece, a WearNTear and an
            // fx_FoodSteam child.
            ItemDrop dish = world.Item("FishAndBread", 10, ItemDrop.ItemData.ItemType.Consumable);
            dish.m_itemData.m_shared.m_food = 40f;
            dish.gameObject.AddComponent<BoxCollider>();
            dish.gameObject.AddComponent<Piece>();
            dish.gameObject.AddComponent<WearNTear>();
            new GameObject("fx_FoodSteam").transform.SetParent(dish.transform, false);
            table.m_pieces.Add(dish.gameObject);
            foreach (string name in new[] { "FishWraps", "MeadTasty" })
            {
                ItemDrop food = world.Item(name, 10, ItemDrop.ItemData.ItemType.Consumable);
                food.gameObject.AddComponent<BoxCollider>();
                // The wrap carries 60 food and the mead 0; both get a recipe so both count as
                // crafted, and only the one with food is expected on the table.
                food.m_itemData.m_shared.m_food = name == "FishWraps" ? 60f : 0f;
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = food;
                world.Db.m_recipes.Add(recipe);
            }
            world.Start();
            return (world, table);
        }

        [Fact]
        public void ServingTrayTakesCraftedFoodAndAPlacedDishOffersToBeEaten()
        {
            using var started = new Started();
            var (world, table) = TrayWorld();
            // The table gains FishWraps after the existing dish; MeadTasty, with no food value, is
            // left out.
            Assert.Equal(new[] { "FishAndBread", "FishWraps" }, table.m_pieces.Select(p => p.name));
            Piece.Requirement cost = Assert.Single(table.m_pieces[1].GetComponent<Piece>().m_resources);
            // Building a served wrap costs one wrap.
            Assert.Equal(("FishWraps", 1), (cost.m_resItem.name, cost.m_amount));

            ItemDrop placed = world.Build<ItemDrop>(table.m_pieces[1], new Vector3(0f, 1f, 2f));
            // The hover text offers eating, under the shared name built from the prefab name.
            Assert.Equal("$item_fishwraps\n[<color=yellow><b>$KEY_Use</b></color>] $item_eat", placed.GetHoverText());
            // The placed copy carries an active EvleNo_Steam child.
            Assert.True(placed.transform.Find("EvleNo_Steam").gameObject.activeSelf);
        }

        [Fact]
        public void ServingTrayKeepsTheGamesDishesWhenItsSettingIsOff()
        {
            // The settings file is written into the folder before the plugin starts, turning the
            // tray setting off in section 8.
            using var started = new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"),
                "[8 - Stations and building]\nServing tray takes every crafted food = false\n"));
            var (_, table) = TrayWorld();
            Assert.Equal(new[] { "FishAndBread" }, table.m_pieces.Select(p => p.name));
        }

        // A door the player built, ten metres ahead.
        private static (World, Door) DoorWorld()
        {
            var world = new World();
            GameObject prefab = world.Prefab("wood_door", typeof(ZNetView), typeof(Door), typeof(Piece));
            // A thin door panel, 2 m wide and 2 m high.
            prefab.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
            world.Scene.Add(prefab);
            world.Start();
            // Built through PlacePiece, so it counts as a door the player built.
            return (world, world.Build<Door>(prefab, new Vector3(0f, 1f, 10f)));
        }

        /// <summary>
        /// A door counts as open when its ZDO state is anything but 0.
        /// </summary>
        private static bool Open(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state) != 0;

        [Fact]
        public void DoorClosesAfterItsSecondsOnceTheDoorwayIsClear()
        {
            using var started = new Started();
            var (world, door) = DoorWorld();
            // Still open after 4 s and shut by 6 s, so the closing delay falls between them.
            Assert.True(door.Interact(world.Player, false, false));
            Host.Run(4f, 0.25f);
            Assert.True(Open(door));
            Host.Run(2f, 0.25f);
            Assert.False(Open(door));

            door.Interact(world.Player, false, false);
            // Standing at (1.5, 0, 10.5), right by the door 10 m ahead, keeps it open for all 8 s.
            world.Player.transform.position = new Vector3(1.5f, 0f, 10.5f);
            Host.Run(8f, 0.25f);
            Assert.True(Open(door));
            world.Player.transform.position = Vector3.zero;
            // Once the player is back at the origin it closes within half a second.
            Host.Run(0.5f, 0.25f);
            Assert.False(Open(door));
        }

        [Fact]
        public void DoorsStayOpenWhenOffLockedOrNotBuilt()
        {
            using var started = new Started();
            // The first door is built while the feature is off.
            Plugin.DoorsCloseEnabled.Value = false;
            var (world, built) = DoorWorld();
            built.Interact(world.Player, false, false);

            Plugin.DoorsCloseEnabled.Value = true;
            Door locked = world.Place<Door>(world.Scene[0], new Vector3(3f, 1f, 10f));
            // The locked door is placed, but its creator is set to the local player, so only the
            // key item sets it apart.
            locked.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
            locked.m_keyItem = world.Item("CryptKey");
            locked.Interact(world.Player, false, false);
            // The wild door is placed without a creator.
            Door wild = world.Place<Door>(world.Scene[0], new Vector3(-3f, 1f, 10f));
            wild.Interact(world.Player, false, false);
            Host.Run(6f, 0.25f);
            // None closes within 6 s, longer than the delay the other test sees.
            Assert.True(Open(built) && Open(locked) && Open(wild));
        }

        // A fire with its smoke vent at the origin, and a piece of the given kind just above it.
        private static (Fireplace, Collider) FireUnder(string piece)
        {
            var world = new World();
            // The puff prefab has a collider and Smoke; the fire's SmokeSpawner spawns copies of
            // it.
            GameObject puff = world.Prefab("smoke", typeof(SphereCollider), typeof(Smoke));
            puff.layer = 31;
            GameObject fire = world.Prefab("fire_pit", typeof(Fireplace), typeof(SmokeSpawner));
            fire.GetComponent<SmokeSpawner>().m_smokePrefab = puff;
            GameObject cover = world.Prefab(piece, typeof(BoxCollider));
            cover.GetComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
            cover.layer = 10;
            world.Start();
            // The 2 by 2 m cover, 0.1 m thick, lies 0.25 m over the fire, directly above the vent.
            Collider placed = world.Place<Collider>(cover, new Vector3(0f, 0.25f, 0f));
            return (world.Place<Fireplace>(fire, Vector3.zero), placed);
        }

        private static bool Passes(Collider piece)
        {
            // Every MonoBehaviour on the first Smoke found gets OnCollisionEnter with the piece;
            // the result is whether physics now ignores collisions between the puff and the piece.
            Smoke puff = Object.FindObjectOfType<Smoke>();
            foreach (MonoBehaviour part in puff.GetComponents<MonoBehaviour>()) part.Call("OnCollisionEnter", new Collision(piece));
            return Physics.GetIgnoreCollision(puff.GetComponent<Collider>(), piece);
        }

        [Fact]
        public void SmokePassesThroughAListedPieceThatDoesNotCoverTheFire()
        {
            using var started = new Started();
            var (fire, grate) = FireUnder("iron_grate");
            // After 1.3 s the fire burns and two puffs exist, so the listed grate did not smother
            // it.
            Host.Run(1.3f, 0.1f);
            Assert.True(fire.IsBurning());
            Assert.Equal(2, Object.FindObjectsOfType<Smoke>().Length);
            Assert.True(Passes(grate));
        }

        [Fact]
        public void UnlistedPiecesAndAnEmptyListStillCoverTheFire()
        {
            using (var started = new Started())
            {
                // wood_floor is not on the list, so it covers the fire: no burning and no smoke
                // after 1.1 s.
                var (fire, floor) = FireUnder("wood_floor");
                Host.Run(1.1f, 0.1f);
                Assert.False(fire.IsBurning());
                Assert.Empty(Object.FindObjectsOfType<Smoke>());
                // No puff was spawned, so one is made by hand to check the floor still blocks it.
                Object.Instantiate(Object.FindObjectOfType<SmokeSpawner>().m_smokePrefab);
                Assert.False(Passes(floor));
            }
            using (var started = new Started())
            {
                // An empty list makes even the iron grate cover the fire.
                Plugin.SmokeThroughPieces.Value = "";
                var (fire, grate) = FireUnder("iron_grate");
                Host.Run(1.1f, 0.1f);
                Assert.False(fire.IsBurning());
                Assert.Empty(Object.FindObjectsOfType<Smoke>());
            }
        }

        // The Wisplight, its recipe at a workbench with two extensions, and its wisp ball, whose
        // light clears 10 m.
        private static (World, Recipe, SE_Demister) WispWorld()
        {
            var world = new World();
            // A utility item with stack 1; the other Wisplight test expects its max quality to
            // stay 1 unless upgrades are on.
            ItemDrop staff = world.Item("Demister", 1, ItemDrop.ItemData.ItemType.Utility);
            CraftingStation bench = world.Prefab("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            world.Scene.Add(bench.gameObject);
            // Two extensions of the same bench let it reach level 3.
            foreach (string name in new[] { "piece_workbench_ext1", "piece_workbench_ext2" })
            {
                StationExtension extension = world.Prefab(name).AddComponent<StationExtension>();
                extension.m_craftingStation = bench;
                world.Scene.Add(extension.gameObject);
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = staff;
            recipe.m_craftingStation = bench;
            // The base cost is 5 wisps and 10 silver with no per-level amount; upgrade costs come
            // from the plugin.
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = world.Item("Wisp"), m_amount = 5, m_amountPerLevel = 0 },
                new Piece.Requirement { m_resItem = world.Item("Silver"), m_amount = 10, m_amountPerLevel = 0 },
            };
            // Eitr exists as an item so a per-level eitr cost can be added by setting.
            world.Item("Eitr");
            world.Db.m_recipes.Add(recipe);
            GameObject ball = world.Prefab("demister_ball", typeof(ZNetView), typeof(Demister));
            // The ball's force field reaches 10 m, the base clearing range.
            var field = new GameObject("field", typeof(ParticleSystemForceField));
            field.GetComponent<ParticleSystemForceField>().endRange = 10f;
            field.transform.SetParent(ball.transform, false);
            world.Scene.Add(ball);
            SE_Demister light = ScriptableObject.CreateInstance<SE_Demister>();
            light.name = "Demister";
            light.m_ballPrefab = ball;
            // The status effect is registered in ObjectDB and spawns the ball.
            world.Db.m_StatusEffects.Add(light);
            return (world.Start(), recipe, light);
        }

        // Equips a Wisplight of that level: its light comes on, and the wisp shows after a moment.
        private static float WispRange(World world, SE_Demister light, int level)
        {
            // A new staff is given on each call and set to the requested level before it is
            // equipped.
            ItemDrop.ItemData staff = world.Give("Demister", 1);
            staff.m_quality = level;
            world.Player.EquipItem(staff);
            world.Player.GetSEMan().AddStatusEffect(light);
            // One SEMan update of 0.1 s and 0.6 s of world time let the ball appear; the range is
            // read from its force field.
            world.Player.GetSEMan().Update(0.1f);
            Host.Run(0.6f, 0.1f);
            return Object.FindObjectOfType<Demister>().m_forceField.endRange;
        }

        [Fact]
        public void WisplightUpgradesCostMoreEachLevelAndClearFarther()
        {
            using var started = new Started();
            var (world, recipe, light) = WispWorld();
            // Upgrades raise max quality to 5 levels.
            Assert.Equal(5, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            // Level 1 costs the base 5 and 10; level 3 costs 10 and 20.
            Assert.Equal((5, 10), (recipe.m_resources[0].GetAmount(1), recipe.m_resources[1].GetAmount(1)));
            Assert.Equal((10, 20), (recipe.m_resources[0].GetAmount(3), recipe.m_resources[1].GetAmount(3)));
            // No eitr cost while its per-level setting is 0.
            Assert.Equal(2, recipe.m_resources.Length);
            // The workbench reaches level 3 with its two extensions, so no upgrade asks for more.
            Assert.Equal((2, 3), (recipe.GetRequiredStationLevel(2), recipe.GetRequiredStationLevel(5)));
            // A level 3 staff clears 20 m against the base 10.
            Assert.Equal(20f, WispRange(world, light, 3));

            // Eitr 2 per level adds a third requirement: none at level 1 and 4 at level 3.
            Plugin.WispEitrPerLevel.Value = 2;
            Assert.Equal(("Eitr", 0, 4), (recipe.m_resources[2].m_resItem.name, recipe.m_resources[2].GetAmount(1), recipe.m_resources[2].GetAmount(3)));
            // One level puts max quality back to 1 and keeps the base cost; the live ball's range
            // falls back to 10 after 0.6 s.
            Plugin.WispLevels.Value = 1;
            Assert.Equal(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            Assert.Equal((5, 10), (recipe.m_resources[0].GetAmount(1), recipe.m_resources[1].GetAmount(1)));
            Host.Run(0.6f, 0.1f);
            Assert.Equal(10f, Object.FindObjectOfType<Demister>().m_forceField.endRange);
        }

        [Fact]
        public void WisplightStaysTheGamesWithBetterWispsInstalled()
        {
            // With that other mod id passed to Started, the Wisplight keeps one level and a level
            // 3 staff still clears only 10 m.
            using var started = new Started("digitalroot.mods.betterWisps");
            var (world, recipe, light) = WispWorld();
            Assert.Equal(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(10f, WispRange(world, light, 3));
            Assert.Contains("Better Wisps is installed, so EvleNo' Wisplight upgrades stays off. Remove Better Wisps to use it.", started.Lines(LogLevel.Warning));
        }
    }
}
