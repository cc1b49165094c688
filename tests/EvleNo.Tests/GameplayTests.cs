/*
 * Integration tests that drive the EvleNo plugin through a small simulated game world and check
 * what players would see. Each test opens a Started scope, builds its world with World, and then
 * drives time with Host.Frame or Host.Run. Effects are read back from message texts, component
 * fields, ZDO positions and log lines. Private fields and methods are reached by reflection
 * through Call, Set and Get. A test writes a config file through Started's folder callback, or
 * sets a Plugin entry directly, to switch a feature's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EvleNo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EvleNo.Tests
{
    public class GameplayTests
    {
        /// <summary>
        /// Covers every member kind, so the helpers reach private and static members as well as
        /// public ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Looks the method up on the runtime type without DeclaredOnly, so a private method is
        /// found only if that exact type declares it. An overloaded name makes the lookup
        /// ambiguous, and a name that is not found leaves null for Invoke.
        /// </summary>
        private static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, Any).Invoke(target, args);
        private static void Set<T>(object target, string name, T value)
        {
            // Walks up the base types because GetField never returns a private field declared on a
            // base class, even without DeclaredOnly.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Any | BindingFlags.DeclaredOnly);
                // Stops at the most derived declaration, so a field hidden by a subclass is the
                // one written.
                if (field != null) { field.SetValue(target, value); return; }
            }
            // Throws instead of returning silently, so a misspelt field name fails the test at
            // once.
            throw new MissingFieldException(name);
        }
        private static T Get<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Any | BindingFlags.DeclaredOnly);
                // The cast is unchecked until run time, so a wrong T throws InvalidCastException
                // here rather than returning a default.
                if (field != null) return (T)field.GetValue(target);
            }
            throw new MissingFieldException(name);
        }

        // A running world with the local player standing at the origin: networking, the game, the
        // message display and the console.
        private static Player World(Vector3 at = default)
        {
            // The singletons are created before the player, because the player's ID comes from
            // Game.instance's profile two steps later.
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Console").AddComponent<global::Console>();
            Player player = NewPlayer("Ada", at);
            player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), "Ada");
            player.OnSpawned(false);
            // Runs one frame so the world has been updated once before the test starts acting on
            // it.
            Host.Frame();
            return player;
        }

        private static Player NewPlayer(string name, Vector3 at)
        {
            var go = new GameObject(name);
            // Unity holds back Awake on an inactive object until it is activated, so Player's
            // Awake already finds the ZNetView and Skills added next to it.
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            Player player = go.AddComponent<Player>();
            go.SetActive(true);
            return player;
        }

        /// <summary>
        /// Lists the texts in the order they were shown, which lets tests check the newest message
        /// with Last().
        /// </summary>
        private static List<string> Shown() => MessageHud.instance.m_shown.Select(m => m.Text).ToList();

        /// <summary>
        /// Runs the line through the console's command lookup, the same way a player's typed
        /// command is handled.
        /// </summary>
        private static void Type(string line) => global::Console.instance.TryRunCommand(line);

        // ---- 1. Camera zoom ----

        private static float ZoomAfterScrollingOut(GameCamera camera)
        {
            // A distance of 100 is far beyond every limit these tests expect, so after one frame
            // the value read back is the clamped maximum.
            Set(camera, "m_distance", 100f);
            Host.Frame();
            return Get<float>(camera, "m_distance");
        }

        [Fact]
        public void CameraZoomsToTheLandLimitTimesTheMultiplierAndTheShipDistanceAboard()
        {
            using var started = new Started();
            Player player = World();
            var camera = new GameObject("Camera").AddComponent<GameCamera>();
            // The expected 9 is written as 6 × 1.5: the limit seen with the feature off, times the
            // multiplier.
            Assert.Equal(6f * 1.5f, ZoomAfterScrollingOut(camera));

            var ship = new GameObject("Karve").AddComponent<Ship>();
            // Calls the ship's private trigger handler with a collider on the player, which counts
            // the player as aboard.
            Call(ship, "OnTriggerEnter", player.gameObject.AddComponent<CapsuleCollider>());
            Assert.Equal(24f, ZoomAfterScrollingOut(camera));

            Call(ship, "OnTriggerExit", player.GetComponent<CapsuleCollider>());
            Host.Frame();
            // Leaving the ship zoomed out pulls the camera back to the land limit.
            Assert.Equal(9f, Get<float>(camera, "m_distance"));
        }

        [Fact]
        public void CameraZoomOffKeepsTheGameLimit()
        {
            using var started = new Started();
            World();
            // The entry is switched off after World has run, so the check also covers a setting
            // changed while the game is running.
            Plugin.CameraEnabled.Value = false;
            var camera = new GameObject("Camera").AddComponent<GameCamera>();
            Assert.Equal(6f, ZoomAfterScrollingOut(camera));
        }

        // ---- 2. Dropped items ----

        private static GameObject DropStone() => new GameObject("Stone").AddComponent<ItemDrop>().gameObject;

        [Fact]
        public void DroppedItemLastsTheSetHoursInsteadOfOne()
        {
            using var started = new Started();
            World();
            GameObject stone = DropStone();
            // 3 × 3600 − 120 = 10680 s, two minutes short of three hours. The 240 s that follow
            // end two minutes past it.
            Host.Run(3 * 3600f - 120f, 60f);
            // Unity's bool conversion on an Object is false once it is destroyed, so this asserts
            // the drop still exists.
            Assert.True(stone, "the stone is gone before 3 hours");
            Host.Run(240f, 60f);
            Assert.False(stone);
        }

        [Fact]
        public void DroppedItemsOffGoAfterAnHour()
        {
            using var started = new Started();
            World();
            Plugin.DroppedItemsEnabled.Value = false;
            GameObject stone = DropStone();
            // 3600 + 120 s is two minutes past one hour, so with the feature off the drop is gone
            // by the end.
            Host.Run(3600f + 120f, 60f);
            Assert.False(stone);
        }

        // ---- 3. Ship and cart removal ----

        private static Piece Vehicle<T>(string name) where T : Component
        {
            // Each vehicle gets a ZNetView and a Piece marked not removable, so any removal these
            // tests see comes from the plugin.
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            T vehicle = go.AddComponent<T>();
            // Only a cart is given a Container; the wagon built by the test has neither a
            // Container nor a ZNetView.
            if (vehicle is Vagon cart) cart.m_container = go.AddComponent<Container>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_canBeRemoved = false;
            return piece;
        }

        [Fact]
        public void HammerRemovesShipsAndCartsOnlyWithControlHeld()
        {
            using var started = new Started();
            Player player = World();
            Piece ship = Vehicle<Ship>("Karve"), cart = Vehicle<Vagon>("Cart");
            var wagon = new GameObject("Wagon").AddComponent<Vagon>().gameObject.AddComponent<Piece>();
            wagon.m_canBeRemoved = false;
            try
            {
                // Without Control held the ship is refused, even with the feature on.
                Assert.False(player.RemovePiece(ship));
                Input.SetKey(KeyCode.LeftControl, true);
                Assert.True(player.RemovePiece(ship));
                Assert.True(player.RemovePiece(cart));
                // A cart without a container stays.
                Assert.False(player.RemovePiece(wagon));
                Plugin.ShipRemovalEnabled.Value = false;
                // With the feature off the raft is refused even though Control is still held.
                Assert.False(player.RemovePiece(Vehicle<Ship>("Raft")));
            }
            finally
            {
                // Releasing the key in finally keeps the held Control from leaking into later
                // tests when an assert fails.
                Input.SetKey(KeyCode.LeftControl, false);
            }
        }

        // ---- 4. Tombstone retrieval ----

        private static ZDO Tomb(long owner, Vector3 at)
        {
            // Setup gives the tombstone an owner ID, which is how the command tells the player's
            // own tombstones from anyone else's.
            var go = new GameObject("Player_tombstone");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Container>();
            go.AddComponent<TombStone>().Setup("someone", owner);
            // Returns the ZDO so the test reads the networked position, not only the GameObject's
            // transform.
            return go.GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void RetrieveTombBringsOwnTombstonesToARingAndRefusesASecondTryInTheCooldown()
        {
            using var started = new Started();
            Player player = World(new Vector3(10f, 0f, 10f));
            ZDO first = Tomb(player.GetPlayerID(), new Vector3(200f, 0f, 10f));
            ZDO second = Tomb(player.GetPlayerID(), new Vector3(10f, 0f, 90f));
            ZDO theirs = Tomb(12345L, new Vector3(50f, 0f, 10f));

            Type("retrievetomb");
            // The far tombstone at x = 200 is 190 m from the player at x = 10, and the other is 80
            // m away, so the message reports the farther distance.
            Assert.Contains("Brought 2 tombstones to you from 190 m away.", Shown());
            foreach (ZDO mine in new[] { first, second })
                Assert.Equal(1.5f, Utils.DistanceXZ(mine.GetPosition(), player.transform.position), 3);
            Assert.NotEqual(first.GetPosition(), second.GetPosition());
            // The tombstone owned by ID 12345 is not the player's, so it stays where it was.
            Assert.Equal(new Vector3(50f, 0f, 10f), theirs.GetPosition());
            // Checks that the live instance was moved along with its ZDO.
            Assert.Equal(first.GetPosition(), ZNetScene.instance.FindInstance(first.m_uid).transform.position);

            player.transform.position = new Vector3(-100f, 0f, 0f);
            Type("gettomb");
            // A prefix match accepts both "second" and "seconds". The tombstones staying near the
            // old spot at (10, 0, 10) shows the alias was refused as well.
            Assert.StartsWith("Wait 10 more second", Shown().Last());
            Assert.Equal(1.5f, Utils.DistanceXZ(first.GetPosition(), new Vector3(10f, 0f, 10f)), 3);
        }

        [Fact]
        public void RetrieveTombSaysWhenNothingIsToMoveOrItIsOff()
        {
            using var started = new Started();
            Player player = World();
            Type("retrievetomb");
            Assert.Equal("No tombstone of yours exists in this world.", Shown().Last());
            // A tombstone 2 m from the player at the origin counts as already here, so nothing is
            // moved.
            Tomb(player.GetPlayerID(), new Vector3(2f, 0f, 0f));
            Type("retrievetomb");
            Assert.Equal("Your tombstone is already right here.", Shown().Last());
            Plugin.TombEnabled.Value = false;
            Type("retrievetomb");
            Assert.Equal("Tombstone retrieval is turned off on this server.", Shown().Last());
        }

        [Fact]
        public void RetrieveTombWithoutAServerReplyTellsThePlayerAfterEightSeconds()
        {
            using var started = new Started();
            World();
            // Turning off the server flag makes the command wait for a reply that never arrives in
            // this world.
            ZNet.instance.m_isServer = false;
            Type("retrievetomb");
            Host.Run(7f);
            Type("retrievetomb");
            // Exactly two messages: the second command within the wait only reports that it is
            // still waiting.
            Assert.Equal(new[] { "Looking for your tombstone...", "Still waiting for the server..." }, Shown());
            Host.Run(1.5f);
            // Run for 7 + 1.5 = 8.5 s after the first command, which is past the eight seconds in
            // the test's name.
            Assert.Equal("No answer from the server. EvleNo has to be installed on the server too.", Shown().Last());
        }

        [Fact]
        public void TombRetrieverInstalledLeavesTheCommandsToIt()
        {
            // Started is given another plugin's ID, so EvleNo starts as if that plugin were
            // installed.
            using var started = new Started("ryan.tombretriever");
            World();
            Terminal.commands.Remove("retrievetomb");
            Type("retrievetomb");
            // After the command entry is removed, typing the command shows no message at all.
            Assert.Empty(Shown());
            Assert.Contains("Tomb Retriever is installed, so EvleNo' tombstone retrieval stays off. Remove Tomb Retriever to use it.",
                started.Lines(LogLevel.Warning));
        }

        // ---- 5. Skill loss and XP ----

        private const string SkillSettingsFile = "[6 - Skill loss on death]\nEnabled = true\nSwords = 0\nBows = 2\n\n[7 - Skill XP]\nEnabled = true\nSwords = 2\n";

        private static Skills.Skill Skill(Player player, Skills.SkillType type, float level)
        {
            // The level is read before the list is searched; First throws if the list has no entry
            // of that type.
            player.GetSkills().GetSkillLevel(type);
            Skills.Skill skill = player.GetSkills().GetSkillList().First(s => s.m_info.m_skill == type);
            // Sets the level directly, so each test starts its skills at a known 40.
            skill.m_level = level;
            return skill;
        }

        private static void Die(Player player) =>
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });

        [Fact]
        public void DeathLowersEachSkillByItsOwnShareAndXpIsScaledPerSkill()
        {
            // SkillSettingsFile sets Swords loss 0 and Bows loss 2 on death, and Swords XP 2. Axes
            // are not listed, so they keep the game's values.
            using var started = new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), SkillSettingsFile));
            Player player = World();
            Skills.Skill swords = Skill(player, Skills.SkillType.Swords, 40f), bows = Skill(player, Skills.SkillType.Bows, 40f),
                axes = Skill(player, Skills.SkillType.Axes, 40f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1.5f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Axes, 1.5f);
            // Swords XP of 2 turns a raise of 1.5 into an accumulator of 3, while unlisted Axes
            // keep 1.5.
            Assert.Equal(3f, swords.m_accumulator);
            Assert.Equal(1.5f, axes.m_accumulator);

            Die(player);
            // A loss of 0 keeps both the Swords level and its accumulator.
            Assert.Equal(40f, swords.m_level);
            Assert.Equal(3f, swords.m_accumulator);
            // Bows with 2 lose twice what unlisted Axes lose: 20 against 10 from a level of 40.
            Assert.Equal(20f, bows.m_level);
            Assert.Equal(30f, axes.m_level);
            Assert.Equal(0f, axes.m_accumulator);
            Assert.Contains("$msg_skills_lowered", Shown());
        }

        [Fact]
        public void SkillLossInstalledLeavesTheGameSkillLossAndXp()
        {
            using var started = new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), SkillSettingsFile),
                "Mirfin.SkillLoss");
            Player player = World();
            Skills.Skill swords = Skill(player, Skills.SkillType.Swords, 40f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1.5f);
            Assert.Equal(1.5f, swords.m_accumulator);
            Die(player);
            Assert.Equal(30f, swords.m_level);
            Assert.Contains("SkillLoss is installed, so EvleNo' skill settings stay off. Remove SkillLoss to use them.", started.Lines(LogLevel.Warning));
        }

        [Fact]
        public void SkillSectionsOffLeaveTheGameLossAndXp()
        {
            using var started = new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"),
                SkillSettingsFile.Replace("Enabled = true", "Enabled = false")));
            Player player = World();
            Skills.Skill swords = Skill(player, Skills.SkillType.Swords, 40f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1.5f);
            Assert.Equal(1.5f, swords.m_accumulator);
            Die(player);
            Assert.Equal(30f, swords.m_level);
        }

        [Fact]
        public void SkillLossAmountsAreCopiedFromTheSkillLossModOnce()
        {
            using var started = new Started(folder => File.WriteAllText(Path.Combine(folder, "Mirfin.SkillLoss.cfg"),
                "[General]\nSwords = 9\n[Loss amounts]\n# comment\nSwords = 0.5\nBows = x\n[XP multipliers]\nBlood Magic = 3\n"));
            Player player = World();
            Skills.Skill swords = Skill(player, Skills.SkillType.Swords, 40f), bows = Skill(player, Skills.SkillType.Bows, 40f),
                blood = Skill(player, Skills.SkillType.BloodMagic, 40f);
            player.GetSkills().RaiseSkill(Skills.SkillType.BloodMagic, 1f);
            // "Blood Magic" with a space is matched to BloodMagic, and its multiplier of 3 turns a
            // raise of 1 into 3.
            Assert.Equal(3f, blood.m_accumulator);
            Die(player);
            // The copied Swords loss of 0.5 halves the usual 10, giving 35. Bows keep the game's
            // loss and end at 30.
            Assert.Equal(35f, swords.m_level);
            Assert.Equal(30f, bows.m_level);
            // The two settings copied are the Swords loss and the Blood Magic XP.
            Assert.Contains("Copied 2 skill settings from Mirfin.SkillLoss.cfg into this config.", started.Lines(LogLevel.Info));
        }

        // ---- 6. Game bug fixes ----

        private const string FixesOff = "[1 - General]\nGame bug fixes = false\n";

        // A rock standing on the ground as a column of five touching areas.
        private static List<Collider> OreColumn()
        {
            // The rock stays inactive while its areas are added, so MineRock5 wakes up with all
            // five child colliders present.
            var rock = new GameObject("Rock");
            rock.SetActive(false);
            var areas = new List<Collider>();
            for (int i = 0; i < 5; i++)
            {
                var area = new GameObject("Area" + i).AddComponent<BoxCollider>();
                area.transform.SetParent(rock.transform);
                // Default one-metre boxes placed 0.9 m apart overlap by 0.1 m. The lowest is
                // centred at 0.5 and so rests on y = 0.
                area.transform.position = new Vector3(0f, 0.5f + 0.9f * i, 0f);
                areas.Add(area);
            }
            rock.AddComponent<MineRock5>();
            rock.SetActive(true);
            Host.Frame();
            return areas;
        }

        [Fact]
        public void OreSupportSpreadsUpAWholeColumnAndOnlyWithTheFixes()
        {
            // Each Started is disposed before the next opens, so the two configurations are
            // checked in separate worlds within one test.
            using (new Started())
            {
                World();
                // With the default settings every area of the column stays enabled.
                Assert.All(OreColumn(), area => Assert.True(area.enabled));
            }
            using (new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), FixesOff)))
            {
                World();
                // The game's three passes leave the top area unsupported, and it breaks off.
                Assert.Equal(new[] { true, true, true, true, false }, OreColumn().Select(area => area.enabled));
            }
        }

        [Fact]
        public void DigEffectsOtherModsLeftOutAreFoundByTheirName()
        {
            // Terrain operations are looked up by the stable hash of their name, so the test
            // computes it from "ModDig".
            int hash = "ModDig".GetStableHashCode();
            using (var started = new Started())
            {
                World();
                var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
                var prefabs = new GameObject("Prefabs");
                // The prefab holder is inactive, so the dig object and the items under it stay
                // unspawned, as prefabs do.
                prefabs.SetActive(false);
                var dig = new GameObject("ModDig").AddComponent<TerrainOp>();
                dig.transform.SetParent(prefabs.transform);
                for (int i = 0; i < 3; i++)
                {
                    var item = new GameObject("ModPickaxe" + i).AddComponent<ItemDrop>();
                    item.transform.SetParent(prefabs.transform);
                    db.m_items.Add(item.gameObject);
                }
                // Only the middle item's attack spawns the dig. The plugin has to find it through
                // that item, because it was never registered directly.
                db.m_items[1].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_spawnOnHit = dig.gameObject;
                Assert.True(db.TryGetTerrainOp(hash, out TerrainOp found));
                Assert.Same(dig, found);
                // A name that no item spawns is still not found.
                Assert.False(db.TryGetTerrainOp("Other".GetStableHashCode(), out _));
                Assert.Contains("Listed dig effects other mods left out, so they dig: ModDig", started.Lines(LogLevel.Info));
            }
            // With FixesOff written to the config, the same unregistered dig is not found.
            using (new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), FixesOff)))
            {
                World();
                var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
                var item = new GameObject("ModPickaxe").AddComponent<ItemDrop>();
                item.m_itemData.m_shared.m_attack.m_spawnOnHit = new GameObject("ModDig").AddComponent<TerrainOp>().gameObject;
                db.m_items.Add(item.gameObject);
                Assert.False(db.TryGetTerrainOp(hash, out _));
            }
        }

        // ---- 9. Map reveal ----

        private static Minimap Map() => new GameObject("Minimap").AddComponent<Minimap>();

        [Fact]
        public void MapRevealsTheSetRadiusAndTheSailingRadiusWhileSomeoneNearSteers()
        {
            using var started = new Started();
            Player player = World();
            Minimap map = Map();
            // With the reveal radius set to 2, a point 190 m away becomes explored and one 260 m
            // away does not.
            Plugin.MapRevealRadius.Value = 2f;
            Host.Frame();
            Assert.True(map.IsExplored(new Vector3(190f, 0f, 0f)));
            Assert.False(map.IsExplored(new Vector3(260f, 0f, 0f)));

            Player captain = NewPlayer("Bo", new Vector3(15f, 0f, 0f));
            // m_controlledShip is private, so reflection makes the second player steer without a
            // ship being set up for control.
            Set(captain, "m_controlledShip", new GameObject("Karve").AddComponent<Ship>());
            Host.Frame();
            // A steerer 15 m away switches on the sailing radius: 490 m is explored and 530 m is
            // not.
            Assert.True(map.IsExplored(new Vector3(490f, 0f, 0f)));
            Assert.False(map.IsExplored(new Vector3(530f, 0f, 0f)));
        }

        [Fact]
        public void MapSailingRadiusNeedsASteererWithinTwentyMetresAndIsOffAtZero()
        {
            using var started = new Started();
            Player player = World();
            Minimap map = Map();
            var ship = new GameObject("Karve").AddComponent<Ship>();
            // The steerer stands 25 m away, beyond twenty metres, so the sailing radius does not
            // apply and 150 m stays unexplored.
            Player captain = NewPlayer("Bo", new Vector3(25f, 0f, 0f));
            Set(captain, "m_controlledShip", ship);
            Host.Frame();
            Assert.False(map.IsExplored(new Vector3(150f, 0f, 0f)));

            // With the sailing radius at 0, even the local player's own steering only reveals the
            // normal radius: 90 m is explored, 150 m is not.
            Plugin.MapSailingRadius.Value = 0f;
            Set(player, "m_controlledShip", ship);
            Host.Frame();
            Assert.True(map.IsExplored(new Vector3(90f, 0f, 0f)));
            Assert.False(map.IsExplored(new Vector3(150f, 0f, 0f)));

            // Raising the sailing radius to 300 takes effect on the next frame, and 290 m is then
            // explored.
            Plugin.MapSailingRadius.Value = 300f;
            Host.Frame();
            Assert.True(map.IsExplored(new Vector3(290f, 0f, 0f)));
        }

        // ---- 10. Death markers ----

        // The large map open, with the inventory's Take all button to copy.
        private static Minimap LargeMap()
        {
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // The Take all button needs a RectTransform and a TextMeshPro child, because the
            // plugin's button is built by copying it.
            gui.m_takeAllButton = new GameObject("TakeAll", typeof(RectTransform)).AddComponent<Button>();
            new GameObject("Text", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(gui.m_takeAllButton.transform);
            Minimap map = Map();
            map.m_largeRoot = new GameObject("Large", typeof(RectTransform));
            // Starts with one saved death pin; the test adds further pins of its own.
            map.AddPin(Vector3.one, Minimap.PinType.Death, "", true, false);
            return map;
        }

        [Fact]
        public void DeathMarkerButtonRemovesEveryDeathPinOnTheSecondClickWithinThreeSeconds()
        {
            using var started = new Started();
            World();
            Minimap map = LargeMap();
            map.AddPin(Vector3.zero, Minimap.PinType.Death, "", true, false);
            Minimap.PinData home = map.AddPin(Vector3.up, Minimap.PinType.Icon0, "home", true, false);
            // The fourth AddPin argument marks a pin saved. This death pin is unsaved, so it is
            // left out of the count of 2 and is kept.
            Minimap.PinData unsaved = map.AddPin(Vector3.left, Minimap.PinType.Death, "", false, false);
            Host.Frame();
            Button button = map.m_largeRoot.GetComponentInChildren<Button>();
            var label = button.GetComponentInChildren<TMPro.TMP_Text>();
            Assert.Equal("Remove death markers (2)", label.text);

            button.onClick.Invoke();
            Host.Frame();
            // The first click only asks for confirmation.
            Assert.Equal("Click again: remove 2", label.text);
            Host.Run(3.2f);
            // After 3.2 s with no second click the label goes back, so the three-second window has
            // closed.
            Assert.Equal("Remove death markers (2)", label.text);
            button.onClick.Invoke();
            Host.Run(1f);
            // Two clicks 1 s apart fall inside the window, and the saved death pins are removed.
            button.onClick.Invoke();
            // Only the home icon and the unsaved death pin remain, in their original order.
            Assert.Equal(new[] { home, unsaved }, Get<List<Minimap.PinData>>(map, "m_pins"));
            Assert.Contains("Removed 2 death markers", Shown());
            Host.Run(0.5f);
            // With no saved death pins left, the button is hidden half a second later.
            Assert.False(button.gameObject.activeSelf);
        }

        [Fact]
        public void DeathMarkerButtonOffShowsNoButton()
        {
            using var started = new Started();
            World();
            Minimap map = LargeMap();
            Plugin.DeathMarkerButton.Value = false;
            Host.Run(1f);
            // With the feature off, no button is ever added under the large map.
            Assert.Null(map.m_largeRoot.GetComponentInChildren<Button>());
        }

        // ---- 11. Sleep vote ----

        private static ZDO Peer(long uid)
        {
            // Creates a Player character ZDO and announces a connected peer that owns it, through
            // ZNet's private connection handler.
            ZDO character = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            Call(ZNet.instance, "OnNewConnection", new ZNetPeer { m_uid = uid, m_characterID = character.m_uid });
            // Returns the character ZDO, whose bed and emote values the tests set to vote.
            return character;
        }

        [Fact]
        public void NightIsSkippedOnceTheShareVotesAndOnlyTheVotersSleep()
        {
            using var started = new Started();
            Player player = World();
            var sleepers = new List<long>();
            // Counts each SleepStart sent, by sender, to show whose sleep was started.
            ZRoutedRpc.instance.Register("SleepStart", new Action<long>(sender => sleepers.Add(sender)));
            ZDO me = player.GetComponent<ZNetView>().GetZDO(), sitter = Peer(11L), walker = Peer(12L);
            me.Set(ZDOVars.s_inBed, true);
            Host.Frame();
            Assert.Empty(sleepers);
            // Only this player is in bed, so 1 of 3 players are counted and 2 are needed with the
            // default share, and nobody sleeps yet.
            Assert.Contains("1 of 3 players want to sleep (2 needed). Lie in a bed, or use any emote and stay put, to join them.", Shown());

            sitter.Set(ZDOVars.s_emote, "sit");
            Host.Frame();
            // Two sleep starts: this session's and the sitter's, none for the walker.
            Assert.Equal(2, sleepers.Count);
        }

        [Fact]
        public void SleepVoteIgnoresGhostsAndNeedsSomeoneInBed()
        {
            using var started = new Started();
            Player player = World();
            var sleepers = new List<long>();
            ZRoutedRpc.instance.Register("SleepStart", new Action<long>(sender => sleepers.Add(sender)));
            // A share of 100 means every counted player has to vote.
            Plugin.SleepShare.Value = 100;
            ZDO me = player.GetComponent<ZNetView>().GetZDO(), ghost = Peer(11L);
            me.Set(ZDOVars.s_emote, "sit");
            Host.Frame();
            Assert.Empty(sleepers);
            // Sitting without anyone in bed starts nothing and shows no vote message either.
            Assert.Empty(Shown());

            // The ghost flag leaves the other peer out of the count, so this player going to bed
            // alone meets the 100 share.
            ghost.Set("DEV_GhostIgnoreSleep", true);
            me.Set(ZDOVars.s_inBed, true);
            Host.Frame();
            Assert.Single(sleepers);
        }

        [Fact]
        public void SleepVoteEmoteCountsOnlyWhenStillAndPerMode()
        {
            using var started = new Started();
            Player player = World();
            var sleepers = new List<long>();
            ZRoutedRpc.instance.Register("SleepStart", new Action<long>(sender => sleepers.Add(sender)));
            Plugin.SleepShare.Value = 100;
            ZDO me = player.GetComponent<ZNetView>().GetZDO(), dancer = Peer(11L);
            me.Set(ZDOVars.s_inBed, true);
            // An emote already going when the dancer is first watched does not count.
            dancer.Set(ZDOVars.s_emote, "dance");
            // The emote ID is what marks a new emote: changing it to 2 below counts as starting
            // one.
            dancer.Set(ZDOVars.s_emoteID, 1);
            Host.Frame();
            Assert.Empty(sleepers);
            // A new emote counts, but not while only sitting counts.
            dancer.Set(ZDOVars.s_emoteID, 2);
            Plugin.SleepVoteMode.Value = SleepVotes.SittingOnly;
            Host.Frame();
            Assert.Empty(sleepers);
            Plugin.SleepVoteMode.Value = SleepVotes.AnyEmote;
            Host.Frame();
            // Both the sleeper in bed and the dancer get a SleepStart once any emote counts.
            Assert.Equal(2, sleepers.Count);
        }
    }
}
