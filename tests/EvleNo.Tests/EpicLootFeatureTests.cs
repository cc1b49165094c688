/*
 * Checks how the plugin changes Epic Loot's recycling, bounties, loot, star scaling and Triple
 * Shot. Each test builds a small world from bare GameObjects. It then calls Epic Loot's own entry
 * points (the slain handler, the spawn initializer, the death and ragdoll hooks, the attack hook)
 * and asserts the result. Most features are tested twice: once with the default setting, and once
 * after Set turns that setting off. A Started host must exist first, because Set reads the
 * plugin's config through the chainloader. World must come before any spawn, because the bounty
 * spawner takes the troll from ZNetScene.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using StarLevelSystem.Data;
using StarLevelSystem.modules.Damage;
using StarLevelSystem.modules.LevelSystem;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EvleNo.Tests
{
    // The Epic Loot features: enchanted items in recycling, bounty completion, health bars, routes,
    // placement, loot and strength, and Triple Shot.
    public class EpicLootFeatureTests
    {
        /// <summary>
        /// Mod IDs handed to Started, so that a test runs with Epic Loot, or with Epic Loot and
        /// StarLevelSystem, present.
        /// </summary>
        private const string EpicLootId = "randyknapp.mods.epicloot";
        private const string StarLevelSystemId = "MidnightsFX.StarLevelSystem";
        /// <summary>
        /// The local player and every bounty share this ID. The save-data test gives one bounty the
        /// ID 7 to make it belong to another player.
        /// </summary>
        private const long PlayerId = 42;

        // Sets one of the plugin's Epic Loot settings, as a player does in the config manager.
        private static void Set(string key, object value) =>
            Chainloader.PluginInfos["potato.tweaks"].Instance.Config[new ConfigDefinition("9 - Epic Loot", key)].BoxedValue = value;

        // Prefabs live under an inactive root so they never wake; Instantiate gives a live copy.
        private static GameObject Prefab(GameObject root, string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            foreach (var type in components)
                prefab.AddComponent(type);
            // The prefab's components stay asleep while its root is inactive. Because
            // FindObjectsOfType skips inactive objects, the helpers that count swords or
            // projectiles never count the template itself.
            return prefab;
        }

        /// <summary>
        /// The root is switched off before anything is added to it, so nothing added later wakes
        /// until the caller activates it, as World does for ZNetScene.
        /// </summary>
        private static GameObject Inactive(string name)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            return root;
        }

        // The networked world with a troll to spawn, a fresh save, and the local player at the origin.
        private static Player World(GameObject root)
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            // Adventure data saved under PlayerId by an earlier test would leak into this one, so
            // the dictionary is emptied. The save-data test then finds only what it wrote.
            PlayerExtensions_Adventure.Saved.Clear();
            // The troll carries the components the code under test reaches for: the ZDO flags read
            // by Spawned, CharacterDrop for the loot hooks, and MonsterAI for MoveTo.
            var troll = Prefab(root, "Troll", typeof(ZNetView), typeof(Character), typeof(CharacterDrop), typeof(MonsterAI));
            troll.GetComponent<Character>().m_name = "Troll";
            // ZNetScene is built inactive and only activated after the troll is in its prefab
            // list, so it wakes already knowing the troll. GetPrefab("Troll") and the bounty
            // spawner rely on that.
            var scene = Inactive("ZNetScene");
            scene.AddComponent<ZNetScene>().m_prefabs.Add(troll);
            scene.SetActive(true);
            new GameObject("MessageHud").AddComponent<MessageHud>();
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            var player = go.AddComponent<Player>();
            player.SetPlayerID(PlayerId, "Tester");
            // Slay and the save-data reads go through Player.m_localPlayer, so this player must be
            // the local one.
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// Every bounty is a Meadows troll hunt for PlayerId. adds: 2 makes one minion entry with
        /// Count 2, so two extra trolls spawn. adds: 0 leaves the list empty, giving a lone target.
        /// </summary>
        private static BountyInfo Bounty(string id, int adds = 0) => new BountyInfo
        {
            ID = id, PlayerID = PlayerId, Biome = Heightmap.Biome.Meadows,
            Target = new BountyTargetInfo { MonsterID = "Troll" },
            Adds = adds > 0 ? new() { new BountyTargetInfo { MonsterID = "Troll", Count = adds } } : new(),
        };

        /// <summary>
        /// Takes the first non-player whose ZDO IsAdd flag differs from mainTarget. With mainTarget
        /// true that is a creature with IsAdd false, the bounty's main target; with false it is a
        /// minion.
        /// </summary>
        private static Character Spawned(bool mainTarget) => Character.GetAllCharacters()
            .First(c => !c.IsPlayer() && c.GetComponent<ZNetView>().GetZDO().GetBool("IsAdd") != mainTarget);

        /// <summary>
        /// Reports a kill to Epic Loot's handler directly against the local player's save data.
        /// isAdd tells it whether a minion or the main target died.
        /// </summary>
        private static void Slay(BountyInfo bounty, bool isAdd) =>
            new BountiesAdventureFeature().OnBountyTargetSlain(Player.m_localPlayer.GetAdventureSaveData(), bounty.ID, "Troll", isAdd);

        /// <summary>
        /// A single effect at value 1 is enough for SaveMagicItem to make the item count as
        /// enchanted.
        /// </summary>
        private static MagicItem Magic(string effect)
        {
            var magic = new MagicItem();
            magic.Effects.Add(new MagicItemEffect { EffectType = effect, EffectValue = 1 });
            return magic;
        }

        // 1. Recycling

        [Fact]
        public void RecyclingAsksFirstForAnEnchantedItemAndNotForAPlainOneWithEpicLootData()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            var player = World(root);
            // Iron is the recipe's only ingredient. Its stack size of 50 lets the refunded iron go
            // in as one stack.
            var iron = Prefab(root, "Iron", typeof(ItemDrop));
            iron.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_iron";
            iron.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
            var sword = Prefab(root, "SwordIron", typeof(ItemDrop)).GetComponent<ItemDrop>();
            sword.m_itemData.m_shared.m_name = "$item_sword_iron";
            sword.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // The sword costs 4 iron. Recycling the plain sword below must return 2 of them.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = sword;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = iron.GetComponent<ItemDrop>(), m_amount = 4 } };
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(new[] { iron, sword.gameObject });
            db.m_recipes.Add(recipe);
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // The GUI and the grid get just the roots and the element prefab that OnRightClickItem
            // and UpdateInventory need to run.
            gui.m_inventoryRoot = new GameObject("root").AddComponent<RectTransform>();
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.m_elementPrefab = Prefab(root, "element");
            grid.m_gridRoot = new GameObject("slots").AddComponent<RectTransform>();
            grid.UpdateInventory(player.GetInventory());

            // The enchanted copy carries Epic Loot's magic data. The plain copy carries only an
            // Epic Loot custom-data key. It has Epic Loot data but is not enchanted, so it must
            // not trigger the question.
            var enchanted = sword.m_itemData.Clone();
            enchanted.SaveMagicItem(Magic(MagicEffectType.Luck));
            var plain = sword.m_itemData.Clone();
            plain.m_customData["EpicLoot.UsesDurability"] = "True";
            player.GetInventory().AddItem(enchanted, new Vector2i(0, 1));
            player.GetInventory().AddItem(plain, new Vector2i(1, 1));
            // Holding Left Control turns the right click into a recycle. The finally block
            // releases the key so later tests never see it held.
            Input.SetKey(KeyCode.LeftControl, true);
            try
            {
                gui.OnRightClickItem(grid, enchanted, enchanted.m_gridPos);
                // The enchanted sword opens a yes/no popup instead of being recycled. Answering no
                // closes it and leaves the sword in the inventory.
                var question = Assert.IsType<YesNoPopup>(UnifiedPopup.Current);
                Assert.Equal("Recycle an enchanted item?", question.header);
                question.noCallback();
                Assert.False(UnifiedPopup.IsVisible());
                Assert.True(player.GetInventory().ContainsItem(enchanted));

                // The plain sword is recycled at once, with no popup, and 2 of the 4 iron come
                // back.
                gui.OnRightClickItem(grid, plain, plain.m_gridPos);
                Assert.False(UnifiedPopup.IsVisible());
                Assert.False(player.GetInventory().ContainsItem(plain));
                Assert.Equal(2, player.GetInventory().CountItems("$item_iron"));
            }
            finally
            {
                Input.SetKey(KeyCode.LeftControl, false);
            }
        }

        // 2. Bounty complete on its main target

        [Fact]
        public void SlainMainTargetCompletesTheBountyWithMinionsLeftAndAsksToSlayIt()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            var bounty = Bounty("b1", adds: 2);
            player.GetAdventureSaveData().AcceptedBounty(bounty, Vector3.zero, Vector3.zero);
            var element = new GameObject("bounty").AddComponent<BountyListElement>();
            element.Bounty = bounty;

            // The tooltip names only the main target, although two minions are listed.
            Assert.Equal("$mod_epicloot_bounties_tooltip_slay Troll", element.GetTooltip());
            // With the default setting, killing the main target alone completes the bounty while
            // both minions live.
            Slay(bounty, isAdd: false);
            Assert.Equal(BountyState.Complete, bounty.State);
        }

        [Fact]
        public void BountyAlreadySlainCompletesWhenThePlayersSaveDataIsRead()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            // The minimap holds the bounty's pin, which reading the save data must remove.
            var minimap = new GameObject("Minimap").AddComponent<Minimap>();
            // Slain under Epic Loot's rule in an earlier session: saved in progress with its minions left.
            var earlier = new GameObject("Earlier").AddComponent<Player>();
            earlier.SetPlayerID(PlayerId, "Tester");
            var data = earlier.GetAdventureSaveData();
            // Three bounties are set up: slain still has a minion, open is untouched, and others
            // belongs to player 7.
            var slain = Bounty("slain", adds: 1);
            var open = Bounty("open");
            var others = Bounty("others");
            others.PlayerID = 7;
            foreach (var bounty in new[] { slain, open, others })
                data.AcceptedBounty(bounty, Vector3.zero, Vector3.zero);
            // slain and others are both marked Slain, but only slain belongs to PlayerId, so only
            // slain may be completed on reading.
            slain.Slain = others.Slain = true;
            // Spawning slain's creatures adds the single pin asserted below.
            BountiesAdventureFeature.SpawnBountyInitilizer(slain, Vector3.zero, Vector3.zero);
            // Saving writes the stored form into Saved under PlayerId. It is kept to prove that
            // reading rewrites it.
            earlier.SaveAdventureSaveData();
            var saved = PlayerExtensions_Adventure.Saved[PlayerId];
            // The earlier player is removed, so the fresh local player is the one whose save data
            // is read next.
            UnityEngine.Object.Destroy(earlier.gameObject);
            var pins = Traverse.Create(minimap).Field<System.Collections.Generic.List<Minimap.PinData>>("m_pins").Value;
            Assert.Single(pins);

            var bounties = player.GetAdventureSaveData().Bounties;
            // States follow acceptance order (slain, open, others). Only slain completes; others
            // stays in progress because it belongs to player 7.
            Assert.Equal(new[] { BountyState.Complete, BountyState.InProgress, BountyState.InProgress }, bounties.Select(b => b.State));
            // Reading the data saves the completed state back, so the stored entry no longer
            // matches the earlier one, and the pin is removed.
            Assert.NotEqual(saved, PlayerExtensions_Adventure.Saved[PlayerId]);
            Assert.Empty(pins);
        }

        [Fact]
        public void WithMainTargetOnlyOffEveryMinionMustDieAsEpicLootSays()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Set("Bounty complete on main target", false);
            var bounty = Bounty("b1", adds: 2);
            player.GetAdventureSaveData().AcceptedBounty(bounty, Vector3.zero, Vector3.zero);
            var element = new GameObject("bounty").AddComponent<BountyListElement>();
            element.Bounty = bounty;

            // With the setting off, Epic Loot's multiple-target tooltip returns.
            Assert.StartsWith("$mod_epicloot_bounties_tooltip_slaymultiple", element.GetTooltip());
            // The main target and one minion leave the bounty in progress. Only the second
            // minion's death, with all three slain, completes it.
            Slay(bounty, isAdd: false);
            Slay(bounty, isAdd: true);
            Assert.Equal(BountyState.InProgress, bounty.State);
            Slay(bounty, isAdd: true);
            Assert.Equal(BountyState.Complete, bounty.State);
        }

        // 3. Bounty overhead health bar

        private static EnemyHud Hud()
        {
            // The camera sits at z = -5 and a target spawned at z = 5, so the target is in front
            // of it.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 1, -5);
            camera.AddComponent<Camera>();
            var hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            hud.m_hudRoot = new GameObject("huds");
            // The base hud is an inactive template. Its children carry the names the plugin looks
            // up by path: Health/health_fast, health_slow, health_fast_friendly, Name and Alerted.
            hud.m_baseHud = Inactive("hud");
            var health = new GameObject("Health");
            health.transform.SetParent(hud.m_baseHud.transform);
            foreach (var bar in new[] { "health_fast", "health_slow", "health_fast_friendly" })
                Prefab(health, bar, typeof(GuiBar));
            Prefab(hud.m_baseHud, "Name", typeof(TMPro.TextMeshProUGUI));
            Prefab(hud.m_baseHud, "Alerted");
            return hud;
        }

        /// <summary>
        /// Reads the private fill value of a GuiBar through Traverse.
        /// </summary>
        private static float Value(Transform bar) => Traverse.Create(bar.GetComponent<GuiBar>()).Field<float>("m_value").Value;

        [Fact]
        public void BossBountyTargetShowsItsNameAndHealthOverhead()
        {
            using var s = new Started(EpicLootId);
            World(Inactive("prefabs"));
            var hud = Hud();
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1", adds: 1), new Vector3(0, 0, 5), Vector3.zero);
            var target = Spawned(mainTarget: true);
            // Setting health to 60 should show as a fill of 0.6 on both health bars.
            target.SetHealth(60);
            // One frame lets the hud build and update the bar.
            s.Frames(1);

            // The plugin's bar is a hud child named "Bounty overhead health". Exactly one exists,
            // for the main target only.
            var bars = hud.m_hudRoot.transform.Cast<Transform>().Where(t => t.name == "Bounty overhead health").ToList();
            var display = Assert.Single(bars);
            Assert.True(display.gameObject.activeSelf);
            // The alert icon and the friendly health bar are switched off on the bounty bar.
            Assert.False(display.Find("Alerted").gameObject.activeSelf);
            Assert.False(display.Find("Health/health_fast_friendly").gameObject.activeSelf);
            Assert.Equal("Troll", display.Find("Name").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Equal(0.6f, Value(display.Find("Health/health_fast")), 3);
            Assert.Equal(0.6f, Value(display.Find("Health/health_slow")), 3);

            // Hidden once the target is dead.
            target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000 } });
            s.Frames(1);
            Assert.False(display.gameObject.activeSelf);
        }

        [Fact]
        public void WithTheOverheadBarOffNoBarShows()
        {
            using var s = new Started(EpicLootId);
            World(Inactive("prefabs"));
            var hud = Hud();
            Set("Bounty overhead health bar", false);
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), new Vector3(0, 0, 5), Vector3.zero);
            s.Frames(1);
            // An inactive bar may remain; what matters is that no active bar with this name
            // exists.
            Assert.DoesNotContain(hud.m_hudRoot.transform.Cast<Transform>(), t => t.name == "Bounty overhead health" && t.gameObject.activeSelf);
        }

        // 4. Bounty creatures keep their destination while the mesh is not built

        private static bool MoveTo(Character creature, Vector3 point) =>
            (bool)AccessTools.Method(typeof(BaseAI), "MoveTo").Invoke(creature.GetComponent<BaseAI>(), new object[] { 0.02f, point, 1f, false });

        /// <summary>
        /// Calls the private BaseAI.MoveTo with dt 0.02, distance 1 and no running. A true result
        /// means the AI is done with the destination.
        /// </summary>
        [Fact]
        public void BountyCreatureKeepsItsDestinationUntilTheMeshIsBuilt()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            // A Pathfinding object with no tile built, so no path exists anywhere at first.
            var mesh = new GameObject("Pathfinding").AddComponent<Pathfinding>();
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            var bounty = Spawned(mainTarget: true);
            var plain = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll")).GetComponent<Character>();
            var destination = new Vector3(20, 0, 0);

            // The plain troll gives up at once (true). The bounty creature keeps its destination
            // (false), and still does after ten frames.
            Assert.True(MoveTo(plain, destination));
            Assert.False(MoveTo(bounty, destination));
            s.Frames(10);
            Assert.False(MoveTo(bounty, destination));

            // Marking a valid tile at the destination makes a path possible. After 50 frames the
            // bounty creature has moved toward positive x and is still travelling.
            mesh.BuildTile(destination, Pathfinding.AgentType.Humanoid, new NavMeshDataInstance { valid = true });
            s.Frames(50);
            Assert.False(MoveTo(bounty, destination));
            Assert.True(bounty.transform.position.x > 0);
        }

        // 5. Bounties spread out

        private static void Meadows(int cells)
        {
            // Lays out one heightmap every 64 units along x. For example, Meadows(11) covers x = 0
            // to 640, which gives the placement search ground to test.
            for (var i = 0; i < cells; i++)
            {
                var ground = new GameObject("Heightmap");
                ground.transform.position = new Vector3(64 * i, 0, 0);
                ground.AddComponent<Heightmap>();
            }
        }

        /// <summary>
        /// Runs Epic Loot's AcceptBounty coroutine on the player and steps one frame at a time
        /// until its callback fills result, for up to 100 frames.
        /// </summary>
        private static (bool Found, Vector3 Point) Accept(Started s, Player player, BountyInfo bounty)
        {
            (bool, Vector3)? result = null;
            player.StartCoroutine(new BountiesAdventureFeature().AcceptBounty(player, bounty, (found, point) => result = (found, point)));
            for (var frame = 0; frame < 100 && result == null; frame++)
                s.Frames(1);
            // If the callback never ran, result is still null and .Value throws, failing the test.
            return result.Value;
        }

        /// <summary>
        /// Horizontal distance that ignores height. For example, (3, 9, 4) and the origin are 5
        /// apart.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        [Fact]
        public void NewBountyIsPlacedInItsBiomeAtLeastTheSpacingFromOpenBounties()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Meadows(11);
            player.GetAdventureSaveData().AcceptedBounty(Bounty("open"), Vector3.zero, Vector3.zero);

            var placed = Accept(s, player, Bounty("new"));
            Assert.True(placed.Found);
            // The new bounty lands between 300 and 672 units from the open one at the origin, is
            // in progress, has its creature spawned at the chosen point, and the log reports one
            // open spot.
            Assert.InRange(Flat(placed.Point, Vector3.zero), 300, 672);
            Assert.Equal(BountyState.InProgress, player.GetAdventureSaveData().Bounties.Single(b => b.ID == "new").State);
            Assert.Contains(Character.GetAllCharacters(), c => !c.IsPlayer() && Flat(c.transform.position, placed.Point) < 0.01f);
            Assert.Contains(s.Lines(LogLevel.Info), line => line.StartsWith("Placed a Meadows bounty") && line.EndsWith("from the nearest of 1 open spots."));
        }

        [Fact]
        public void WithSpreadingOffEpicLootPlacesTheBountyNextToTheOpenOne()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Meadows(11);
            Set("Bounties spread out", false);
            player.GetAdventureSaveData().AcceptedBounty(Bounty("open"), Vector3.zero, Vector3.zero);

            var placed = Accept(s, player, Bounty("new"));

            Assert.True(placed.Found);
            // With spreading off, Epic Loot's own choice is the next heightmap cell, exactly 64
            // from the open bounty.
            Assert.Equal(64, Flat(placed.Point, Vector3.zero), 3);
        }

        [Fact]
        public void ClientKeepsClearOfTheSpotsTheServerReports()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Meadows(11);
            var spawner = new Vector3(640, 0, 0);
            // A spawn-controller ZDO at x = 640 is the spot the server reports. The client must
            // keep clear of it as well as of its own open bounty.
            ZDOMan.instance.CreateNewZDO(spawner, "EL_SpawnController".GetStableHashCode());
            // Both ends of the connection are in this process: the server's side registers, then the client's.
            var server = new ZNetPeer { m_uid = 1, m_server = true };
            // OnNewConnection is private, so it is invoked by reflection: once while this ZNet is
            // the server, then again after switching it to client.
            var connect = AccessTools.Method(typeof(ZNet), "OnNewConnection");
            connect.Invoke(ZNet.instance, new object[] { server });
            ZNet.instance.m_isServer = false;
            connect.Invoke(ZNet.instance, new object[] { server });
            player.GetAdventureSaveData().AcceptedBounty(Bounty("open"), Vector3.zero, Vector3.zero);

            var placed = Accept(s, player, Bounty("new"));

            Assert.True(placed.Found);
            // The point is at least 300 from both the origin and x = 640, and the log counts two
            // open spots.
            Assert.True(Flat(placed.Point, Vector3.zero) >= 300 && Flat(placed.Point, spawner) >= 300);
            Assert.Contains(s.Lines(LogLevel.Info), line => line.EndsWith("from the nearest of 2 open spots."));
        }

        [Fact]
        public void BountyCreatureWithUnreadableDataIsStillKeptClearOf()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Meadows(11);
            var creature = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(320, 0, 0), Quaternion.identity);
            // The creature carries a bounty ID, but its bounty data cannot be parsed. Its position
            // at x = 320 must still count as an open spot.
            creature.GetComponent<ZNetView>().GetZDO().Set("BountyID", "lost");
            creature.GetComponent<ZNetView>().GetZDO().Set("BountyData", "not a package");
            s.Frames(1);
            player.GetAdventureSaveData().AcceptedBounty(Bounty("open"), Vector3.zero, Vector3.zero);

            var placed = Accept(s, player, Bounty("new"));

            Assert.True(placed.Found);
            Assert.True(Flat(placed.Point, Vector3.zero) >= 300 && Flat(placed.Point, creature.transform.position) >= 300);
            Assert.Contains(s.Lines(LogLevel.Info), line => line.EndsWith("from the nearest of 2 open spots."));
        }

        /// <summary>
        /// Harmony prefix for GetRadiusBand. Its ref parameters must be named like the original's
        /// to receive them. It sets a band whose minimum of 700 is above its maximum of 600, and
        /// returning false skips the original body.
        /// </summary>
        private static bool Reversed(ref float min, ref float max)
        {
            min = 700;
            max = 600;
            return false;
        }

        [Fact]
        public void BandWhoseMinimumExceedsItsMaximumFallsBackToEpicLootWithoutFailing()
        {
            using var s = new Started(EpicLootId);
            var player = World(Inactive("prefabs"));
            Meadows(11);
            // The cache type is not public, so it is fetched from Epic Loot's assembly by name.
            var band = AccessTools.Method(typeof(BountiesAdventureFeature).Assembly.GetType("EpicLoot.Adventure.Feature.BountyLocationEarlyCache"), "GetRadiusBand");
            var harmony = new Harmony("tests.reversed-band");
            harmony.Patch(band, prefix: new HarmonyMethod(AccessTools.Method(typeof(EpicLootFeatureTests), nameof(Reversed))));
            try
            {
                var placed = Accept(s, player, Bounty("new"));
                // With no valid band, no spot is found, and the warning says Epic Loot places the
                // bounty unspread.
                Assert.False(placed.Found);
                Assert.Contains("No suitable Meadows spot in its band; Epic Loot places this bounty without keeping it clear of others.", s.Lines(LogLevel.Warning));
            }
            finally
            {
                // The patch is removed in finally so later tests see the real band.
                harmony.UnpatchSelf();
            }
        }

        // 6. Bounty loot

        private static GameObject Equipment(GameObject root)
        {
            // A sword that uses durability, plus coins, both registered in ObjectDB so loot rolls
            // can resolve them by name.
            var sword = Prefab(root, "SwordIron", typeof(ItemDrop));
            var shared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_sword_iron";
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_useDurability = true;
            var coins = Prefab(root, "Coins", typeof(ItemDrop));
            coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_coins";
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(new[] { sword, coins });
            return sword;
        }

        /// <summary>
        /// Replaces the troll's loot tables with a single table of the given weighted drops, so
        /// every troll, minion or target, rolls from it.
        /// </summary>
        private static void Loot(params (string Item, float Weight)[] drops)
        {
            var table = new LootTable { Object = "Troll" };
            table.Loot.AddRange(drops.Select(drop => new LootDrop { Item = drop.Item, Weight = drop.Weight }));
            LootRoller.LootTables["Troll"] = new() { table };
        }

        // The creature dies as the game kills it, then Epic Loot's hook on the death drops its loot.
        private static void Kill(Character creature)
        {
            creature.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000 } });
            CharacterDrop_OnDeath_Patch.Postfix(creature.GetComponent<CharacterDrop>());
        }

        /// <summary>
        /// Counts live dropped swords. The template under the inactive root is skipped by
        /// FindObjectsOfType.
        /// </summary>
        private static ItemDrop[] Swords() => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "SwordIron").ToArray();

        [Fact]
        public void BountyMainTargetDropsAnExtraEnchantedCopyOfItsEquipment()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            Equipment(root);
            Loot(("SwordIron", 1));
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1", adds: 1), Vector3.zero, Vector3.zero);
            // The minion drops one sword. The main target then adds two, its own and one extra
            // copy, for three in all, each enchanted.
            Kill(Spawned(mainTarget: false));
            Assert.Single(Swords());
            Kill(Spawned(mainTarget: true));
            Assert.Equal(3, Swords().Length);
            Assert.All(Swords(), sword => Assert.True(sword.m_itemData.IsMagic()));
        }

        [Fact]
        public void WithNoExtraCopiesTheMainTargetDropsOnlyItsOwnEquipment()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            Equipment(root);
            Loot(("SwordIron", 1));
            // With zero copies, the main target drops only the sword it rolled.
            Set("Bounty extra enchanted copies", 0);
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            Kill(Spawned(mainTarget: true));
            Assert.Single(Swords());
        }

        [Fact]
        public void CorpseOfAMainTargetDropsTheCopiesAfterTheCreatureIsGone()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            Equipment(root);
            Loot(("SwordIron", 1));
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            var target = Spawned(mainTarget: true);
            // The ragdoll takes over the target's drop through the setup hook. The creature is
            // then destroyed before the ragdoll spawns loot, and the two swords still appear.
            var corpse = new GameObject("Troll_ragdoll");
            corpse.AddComponent<ZNetView>();
            var ragdoll = corpse.AddComponent<Ragdoll>();
            Ragdoll_Setup_Patch.Postfix(ragdoll, target.GetComponent<CharacterDrop>());
            UnityEngine.Object.Destroy(target.gameObject);
            Ragdoll_SpawnLoot_Patch.Postfix(ragdoll, Vector3.zero);
            Assert.Equal(2, Swords().Length);
        }

        [Fact]
        public void MainTargetWithoutANaturalEquipmentDropStillDropsOneEnchantedItem()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            Equipment(root);
            // Coins outweigh the sword a million to one, and seed 1 fixes the rolls, so the minion
            // drops no sword. The guarantee still gives the main target exactly one enchanted
            // sword.
            Loot(("Coins", 1000), ("SwordIron", 0.001f));
            UnityEngine.Random.InitState(1);
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1", adds: 1), Vector3.zero, Vector3.zero);
            Kill(Spawned(mainTarget: false));
            Assert.Empty(Swords());
            Kill(Spawned(mainTarget: true));
            var sword = Assert.Single(Swords());
            Assert.True(sword.m_itemData.IsMagic());
        }

        [Fact]
        public void WithTheGuaranteeOffAMainTargetCanDropNoEquipment()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            World(root);
            Equipment(root);
            Loot(("Coins", 1000), ("SwordIron", 0.001f));
            // With the guarantee off, the same seeded rolls leave the main target with no sword.
            Set("Bounty guaranteed enchanted item", false);
            UnityEngine.Random.InitState(1);
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            Kill(Spawned(mainTarget: true));
            Assert.Empty(Swords());
        }

        // 7. Bounty normal star scaling with StarLevelSystem

        [Fact]
        public void BountyTargetScalesWithStarsAndKeepsEpicLootsHealthAfterReloading()
        {
            using var s = new Started(EpicLootId, StarLevelSystemId);
            World(Inactive("prefabs"));
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            var target = Spawned(mainTarget: true);
            // At level 3, StarLevelSystem gives the bounty target a maximum level of 6 and a
            // damage factor of 1.2, as for a normal creature, while it stays flagged as a boss.
            target.SetLevel(3);

            Assert.Equal(6, LevelSelection.GetMaxCreatureLevel(target));
            Assert.Equal(1.2f, DamagePatches.ModifyDamagePerLevel.DetermineDamageFactor(target), 3);
            Assert.True(target.m_boss);
            var health = StarLevelSystem.common.DataObjects.CreatureBaseAttribute.BaseHealth;
            // The cached base-health modifier is 3. Because it is persisted on the ZDO, a fresh
            // cache entry filled from that ZDO gets 3 too, as after a reload.
            Assert.Equal(3f, CompositeLazyCache.GetAndSetLocalCache(target).CreatureBaseValueModifiers[health]);
            var reloaded = new CreatureCacheEntry();
            CompositeLazyCache.ApplyPersistedStatOverrides(target.GetComponent<ZNetView>().GetZDO(), reloaded);
            Assert.Equal(3f, reloaded.CreatureBaseValueModifiers[health]);
        }

        [Fact]
        public void WithNormalScalingOffABountyTargetScalesAsABoss()
        {
            using var s = new Started(EpicLootId, StarLevelSystemId);
            World(Inactive("prefabs"));
            Set("Bounty normal star scaling", false);
            BountiesAdventureFeature.SpawnBountyInitilizer(Bounty("b1"), Vector3.zero, Vector3.zero);
            var target = Spawned(mainTarget: true);
            target.SetLevel(3);

            // With normal scaling off, the target scales as a boss: maximum level 1 and damage
            // factor 1.
            Assert.Equal(1, LevelSelection.GetMaxCreatureLevel(target));
            Assert.Equal(1f, DamagePatches.ModifyDamagePerLevel.DetermineDamageFactor(target));
        }

        [Fact]
        public void RealBossKeepsBossScalingBesideBountyTargets()
        {
            using var s = new Started(EpicLootId, StarLevelSystemId);
            World(Inactive("prefabs"));
            // A troll made a boss directly, with no bounty, keeps the boss maximum level of 1.
            var boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll")).GetComponent<Character>();
            boss.m_boss = true;
            Assert.Equal(1, LevelSelection.GetMaxCreatureLevel(boss));
        }

        // 8. Triple Shot

        [Fact]
        public void UncancelledTripleShotFiresItsTwoExtraArrows()
        {
            using var s = new Started(EpicLootId);
            var root = Inactive("prefabs");
            var player = World(root);
            // A projectile bow carrying the Triple Shot effect, equipped so the attack starts from
            // it.
            var bow = new ItemDrop.ItemData();
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            bow.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = Prefab(root, "ArrowWood", typeof(Projectile)) };
            bow.SaveMagicItem(Magic(MagicEffectType.TripleBowShot));
            player.GetInventory().AddItem(bow);
            player.EquipItem(bow);

            // The attack is cloned and started the way the game runs a fresh attack from the item.
            var attack = bow.m_shared.m_attack.Clone();
            attack.Start(player, bow);
            // Epic Loot's hook runs as the attack triggers, before the game's own shot.
            MultiShot.Attack_OnAttackTrigger_Prefix(attack);
            // Updating the attack fires the game's own arrow. With the hook's two extra arrows,
            // three projectiles exist.
            attack.Update(1f);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<Projectile>().Length);
        }
    }
}
