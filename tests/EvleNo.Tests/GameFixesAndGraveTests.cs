/*
 * Checks the plugin's game bug fixes, tombstone recovery into the inventory cells items came from,
 * and its quality-of-life settings. Each test builds a minimal world from bare components and
 * steps time with Host. Most fix tests run twice: Start uses the default config for the fixed
 * pass, or writes a config turning "Game bug fixes" off before startup, so the false pass shows
 * the game's own behaviour. World must run before anything that reads Game.instance or
 * ZNet.instance. The grave tests call Rebind after World, so the slot bindings follow the mods
 * that test loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EvleNo;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class GameFixesAndGraveTests
    {
        /// <summary>
        /// Finds members of any visibility, static or instance. Set adds DeclaredOnly so it can
        /// walk base types one level at a time.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const string EquipmentAndQuickSlots = "randyknapp.mods.equipmentandquickslots";
        private const string BetterArchery = "ishid4.mods.betterarchery";

        /// <summary>
        /// With fixes on, the host starts with its default config. Otherwise the callback writes a
        /// potato.tweaks.cfg into the config folder that turns the fixes off.
        /// </summary>
        private static Started Start(bool fixes, params string[] mods) => fixes ? new Started(mods)
            : new Started(folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), "[1 - General]\nGame bug fixes = false\n"), mods);

        /// <summary>
        /// GetField on a derived type does not return private fields declared on a base class, so
        /// the loop climbs from the runtime type through each base type and sets the first match. A
        /// missing field throws MissingFieldException.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (field != null) { field.SetValue(target, value); return; }
            }
            throw new MissingFieldException(name);
        }

        // Networking, the game, the message display and the local player standing at the origin.
        private static Player World()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            Player player = Spawn();
            // One frame runs before any test step, so the new objects' start-up is done.
            Host.Frame();
            return player;
        }

        // A player (new after a death) becomes the local one.
        private static Player Spawn()
        {
            // The object is built inactive so that ZNetView and Skills exist when activation wakes
            // Player.
            var go = new GameObject("Player");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            Player player = go.AddComponent<Player>();
            go.SetActive(true);
            // The ID comes from the game's profile, so a player spawned after a death has the same
            // ID as the one that left the tombstone.
            player.SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), "Ada");
            player.OnSpawned(false);
            return player;
        }

        /// <summary>
        /// Each prefab gets its own inactive root, so it never wakes, and the counting helpers skip
        /// it.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var root = new GameObject("Prefabs");
            root.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(root.transform);
            foreach (Type component in components) prefab.AddComponent(component);
            return prefab;
        }

        /// <summary>
        /// A one-prefab effect list. Copies it spawns are named after the prefab, which is what
        /// Count matches.
        /// </summary>
        private static EffectList Effect(string name) =>
            new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(name) } } };

        /// <summary>
        /// Matches by prefix so that spawned copies such as "Sparks(Clone)" count. Inactive
        /// templates are not found.
        /// </summary>
        private static int Count(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith(name));

        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) =>
            new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type } };

        private static ItemDrop.ItemData Wield(Player player, ItemDrop.ItemData item)
        {
            player.GetInventory().AddItem(item);
            player.EquipItem(item);
            return item;
        }

        private static float SetSkill(Player player, Skills.SkillType type, float level)
        {
            // Reading the level first makes sure the skill is in the list, which First would
            // otherwise throw on.
            player.GetSkills().GetSkillLevel(type);
            return player.GetSkills().GetSkillList().First(s => s.m_info.m_skill == type).m_level = level;
        }

        // ---- 6. Game bug fixes ----

        [Fact]
        public void MeleeOnADeckHitsTheEnemyButNotTheShipUnderfootAtTheWorldOrigin()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    Player player = World();
                    var ship = new GameObject("Karve").AddComponent<Ship>();
                    // The hull reaches above the deck, around the player's middle.
                    ship.gameObject.AddComponent<BoxCollider>().size = new Vector3(4f, 2.2f, 8f);
                    // The player stands on the ship, so its hull is the nearest thing a melee
                    // swing can hit by mistake.
                    player.m_standingOnShip = ship;
                    var enemy = new GameObject("Greyling").AddComponent<Character>();
                    // The greyling stands 1.5 ahead, with its collider centre raised 1 so the
                    // swing reaches it.
                    enemy.transform.position = new Vector3(0f, 0f, 1.5f);
                    enemy.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
                    ItemDrop.ItemData sword = Item("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    sword.m_shared.m_damages.m_slash = 20f;
                    sword.m_shared.m_hitEffect = Effect("Sparks");
                    Wield(player, sword);

                    // Attack input with no movement. Half a second in 0.05-second steps lets the
                    // swing land.
                    player.SetControls(Vector3.zero, true, false, false, false, false);
                    Host.Run(0.5f, 0.05f);
                    // Both passes hit the greyling once for the sword's 20 slash.
                    Assert.Equal(80f, enemy.GetHealth());
                    // Without the fixes, one spark effect appears exactly at the world origin from
                    // hitting the ship; with them, none does.
                    int atOrigin = UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("Sparks") && t.position == Vector3.zero);
                    Assert.Equal(fixes ? 0 : 1, atOrigin);
                }
        }

        /// <summary>
        /// A shield that absorbs 50 damage and plays Burst when it breaks.
        /// </summary>
        private static SE_Shield Shield(Character goblin, string name)
        {
            var shield = ScriptableObject.CreateInstance<SE_Shield>();
            shield.name = name;
            shield.m_absorbDamage = 50f;
            shield.m_breakEffects = Effect("Burst");
            return (SE_Shield)goblin.GetSEMan().AddStatusEffect(shield);
        }

        private static void Hit(Character character, float damage) =>
            character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage } });

        [Fact]
        public void ABrokenShamanShieldBreaksOnceAndOtherShieldsRunAsBefore()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    World();
                    var goblin = new GameObject("Goblin").AddComponent<Character>();
                    Shield(goblin, "GoblinShaman_shield");
                    // The first 40 is absorbed. The second uses the last 10 of the shield, lets 30
                    // through and breaks it, giving one burst and health 70.
                    Hit(goblin, 40f);
                    Hit(goblin, 40f);
                    Assert.Equal(1, Count("Burst"));
                    Assert.Equal(70f, goblin.GetHealth());
                    // Hit again before the broken shield is gone: it takes no more part.
                    Hit(goblin, 40f);
                    // Without the fixes, the broken shaman shield bursts again on the third hit.
                    // Health drops to 30 in both passes.
                    Assert.Equal(fixes ? 1 : 2, Count("Burst"));
                    Assert.Equal(30f, goblin.GetHealth());
                }
            using (Start(true))
            {
                World();
                var troll = new GameObject("Troll").AddComponent<Character>();
                // A shield of another name keeps the game's behaviour: these two hits give two
                // bursts even with the fixes on.
                Shield(troll, "Staff_shield");
                Hit(troll, 60f);
                Hit(troll, 40f);
                Assert.Equal(2, Count("Burst"));
            }
        }

        private static Plant Sapling(GameObject grown, float growTime)
        {
            // Built inactive so the grown prefab and grow time are set before Plant wakes.
            var go = new GameObject("sapling_turnip");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            Plant plant = go.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { grown };
            plant.m_growTime = growTime;
            go.SetActive(true);
            return plant;
        }

        [Fact]
        public void PlantsCheckGrowthAtOnceThenEveryTenSecondsNotEverySecond()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    World();
                    GameObject turnip = Prefab("Turnip");
                    Plant ripe = Sapling(turnip, 0f), growing = Sapling(turnip, 3f);
                    // The ripe sapling grows at the first check and is destroyed, so the Unity
                    // reference compares false.
                    Host.Run(1.5f, 0.5f);
                    Assert.False(ripe, "a ripe sapling grows at the first check");
                    // By 5.5 seconds the growing sapling's 3 seconds are up. The game's per-second
                    // check grows it, while with the fixes it waits for the ten-second check.
                    Host.Run(4f, 0.5f);
                    Assert.Equal(fixes, (bool)growing);
                    // At 11.5 seconds the ten-second check has grown it in both passes.
                    Host.Run(6f, 0.5f);
                    Assert.False(growing, "the check ten seconds after the first grows it");
                }
        }

        /// <summary>
        /// ZNet's network clock is a private field, so it is set by reflection in seconds.
        /// </summary>
        private static void NetTime(double seconds) => Set(ZNet.instance, "m_netTime", seconds);
        /// <summary>
        /// The picked time is stored in TimeSpan ticks. For example, 3600 seconds is 36,000,000,000
        /// ticks.
        /// </summary>
        private static long Ticks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

        // A berry bush loaded from the world with what its ZDO saved: picked at that time, or not.
        private static Pickable Bush(double? pickedAt, long owner = 0L)
        {
            var go = new GameObject("RaspberryBush");
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            // The saved values go onto the ZDO before Pickable is added, so they are in place when
            // it wakes. With no pick time, the bush is saved as unpicked at tick 0.
            zdo.Set(ZDOVars.s_pickedTime, Ticks(pickedAt ?? 0));
            zdo.Set("picked", pickedAt.HasValue);
            // An owner other than this session marks the bush as held by someone else.
            if (owner != 0L) zdo.SetOwnerInternal(owner);
            go.SetActive(false);
            Pickable bush = go.AddComponent<Pickable>();
            bush.m_itemPrefab = Prefab("Raspberry", typeof(ItemDrop));
            bush.m_respawnTimeMinutes = 60f;
            go.SetActive(true);
            return bush;
        }

        [Fact]
        public void BerryBushesRegrowOnLoadByTheirSavedPickTime()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    World();
                    // The clock reads three hours. The ripe bush was picked two hours ago, past
                    // its 60-minute respawn; the growing one only 30 minutes ago.
                    NetTime(3 * 3600);
                    Pickable ripe = Bush(3600), growing = Bush(2.5 * 3600);
                    // With the fixes, the ripe bush is back as it loads; without them, it still
                    // shows as picked.
                    Assert.Equal(!fixes, ripe.GetPicked());
                    Assert.True(growing.GetPicked());
                    Host.Run(61f, 1f);
                    // The game's minute check without the saved time brings it back half an hour early.
                    Assert.Equal(fixes, growing.GetPicked());
                }
        }

        [Fact]
        public void BerryBushHandedToThisPlayerIsCheckedAsItsDataArrives()
        {
            // The bush is owned by another peer, so it is not checked on load and still shows as
            // picked.
            using var started = Start(true);
            World();
            NetTime(3 * 3600);
            Pickable bush = Bush(3600, owner: 42L);
            Assert.True(bush.GetPicked());
            ZDO zdo = bush.GetComponent<ZNetView>().GetZDO();
            // A package listing this bush's ZDO, with its uid, prefab, this session's ID and
            // position, is handed to the receive handler as if it came from the network. As the
            // data arrives, the bush is checked and regrows.
            var data = new ZPackage();
            data.Write(1);
            data.Write(zdo.m_uid);
            data.Write(zdo.GetPrefab());
            data.Write(ZDOMan.GetSessionID());
            data.Write(zdo.GetPosition());
            ZDOMan.instance.RPC_ZDOData(null, new ZPackage(data.GetArray()));
            Assert.False(bush.GetPicked());
        }

        [Fact]
        public void ARipeBushIsBackWhenThePlayerUsesItBeforeTheMinuteCheck()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    Player player = World();
                    Pickable bush = Bush(null);
                    // A one-minute respawn. The first use picks the bush.
                    bush.m_respawnTimeMinutes = 1f;
                    Assert.True(bush.Interact(player, false, false));
                    // At 150 seconds the minute has passed, but no minute check has run. With the
                    // fixes, a second use picks again, giving two drops; without them, it fails,
                    // leaving one.
                    NetTime(150);
                    Assert.Equal(fixes, bush.Interact(player, false, false));
                    Assert.Equal(fixes ? 2 : 1, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length);
                }
        }

        private static ItemDrop.ItemData Bow(Player player)
        {
            ItemDrop.ItemData bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow);
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            // A drawn projectile bow, so holding the attack draws and releasing it shoots.
            bow.m_shared.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile, m_bowDraw = true,
                m_attackProjectile = Prefab("Arrow", typeof(Projectile)),
            };
            return Wield(player, bow);
        }

        /// <summary>
        /// The third argument holds the attack, so true draws and false releases.
        /// </summary>
        private static void Draw(Player player, bool hold) => player.SetControls(Vector3.zero, false, hold, false, false, false);

        // Shoots once, then draws again and lets go while the first shot is still going.
        private static void ShootTwice(Player player)
        {
            // Draws for 0.1 seconds and releases, twice. The second release comes while the first
            // attack is still running, as the final assert checks.
            for (int shot = 0; shot < 2; shot++)
            {
                Draw(player, true);
                Host.Run(0.1f, 0.02f);
                Draw(player, false);
                Host.Frame();
            }
            Assert.True(player.InAttack());
        }

        [Fact]
        public void ABowReleasedDuringAnAttackShootsOnceThatAttackEnds()
        {
            foreach (bool fixes in new[] { true, false })
                using (Start(fixes))
                {
                    Player player = World();
                    Bow(player);
                    ShootTwice(player);
                    Host.Run(2f, 0.05f);
                    // Two seconds later, the fixes have fired the held-over second shot; the game
                    // drops it, leaving one arrow.
                    Assert.Equal(fixes ? 2 : 1, Count("Arrow"));
                }
        }

        [Fact]
        public void AHeldOverShotIsCalledOffWhenThePlayerBlocksBeforeItFlies()
        {
            using var started = Start(true);
            Player player = World();
            Bow(player);
            ShootTwice(player);
            while (player.InAttack()) Host.Frame();
            Host.Frame();
            Assert.True(player.InAttack(), "the held-over shot starts once the first ends");
            // Blocking before the held-over shot flies calls it off, so only the first arrow
            // exists.
            player.SetControls(Vector3.zero, false, false, false, false, true);
            Host.Run(1f, 0.05f);
            Assert.Equal(1, Count("Arrow"));
        }
        // ---- 7. Tombstone items back in their slots ----

        // The plugin binds Equipment and Quick Slots once a process and looks Better Archery up once,
        // as the installed mods never change while the game runs; each test binds again for its mods.
        private static void Rebind()
        {
            Type grave = typeof(GraveSlotRecovery);
            // Reflection runs a type initializer once only, so its body is called from IL. Without
            // the mod it returns at once, so the bindings are cleared before.
            var bind = new DynamicMethod("Bind", null, Type.EmptyTypes, grave, true);
            ILGenerator il = bind.GetILGenerator();
            foreach (string name in new[] { "SlotAt", "VisibleRows" })
            {
                il.Emit(OpCodes.Ldnull);
                il.Emit(OpCodes.Stsfld, grave.GetField(name, Any));
            }
            il.Emit(OpCodes.Call, grave.TypeInitializer);
            il.Emit(OpCodes.Ret);
            bind.Invoke(null, null);
            // Clearing these makes the next use look up Better Archery again and forget any quiver
            // recorded as worn.
            grave.GetField("quiverLooked", Any).SetValue(null, false);
            grave.GetField("quiverWorn", Any).SetValue(null, null);
        }

        // The local player, with a tombstone as large as a five-row inventory to leave at death.
        private static Player Mourner(bool slots)
        {
            Player player = World();
            Rebind();
            // The grave-slots setting under test, given per pass by the caller.
            Plugin.QolGraveSlots.Value = slots;
            player.m_tombstone = Prefab("Tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            player.m_tombstone.GetComponent<Container>().m_width = 8;
            player.m_tombstone.GetComponent<Container>().m_height = 5;
            return player;
        }

        private static ItemDrop.ItemData Carry(Player player, string name, ItemDrop.ItemData.ItemType type, int x, int y)
        {
            ItemDrop.ItemData item = Item(name, type);
            // Asserts each placement, so a test never runs with an item outside the cell it names.
            Assert.True(player.GetInventory().AddItem(item, new Vector2i(x, y)));
            return item;
        }

        // Dies, comes back as a new player that picks things up with `before`, and takes the grave back.
        private static Player DieAndRecover(Player player, Action<Player> before)
        {
            // A 1000-damage hit kills the player, which leaves the tombstone.
            Hit(player, 1000f);
            Player again = Spawn();
            // The new player picks things up before opening the grave, so recovery must work
            // around what is already held.
            before(again);
            UnityEngine.Object.FindObjectOfType<TombStone>().Interact(again, false, false);
            return again;
        }

        [Fact]
        public void TombstoneItemsGoBackToTheirCellsAndWhatWasPickedUpSinceMovesAside()
        {
            foreach (bool slots in new[] { true, false })
                using (Start(true))
                {
                    Player player = Mourner(slots);
                    ItemDrop.ItemData sword = Carry(player, "Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 0);
                    ItemDrop.ItemData wood = Carry(player, "Wood", ItemDrop.ItemData.ItemType.Material, 1, 0);
                    ItemDrop.ItemData quiver = Carry(player, "$item_quiver", ItemDrop.ItemData.ItemType.Ammo, 7, 2);
                    player.EquipItem(quiver);
                    ItemDrop.ItemData stone = Item("Stone");
                    Player again = DieAndRecover(player, p => p.GetInventory().AddItem(stone));
                    // With slots on, the sword and the wood go back to (0,0) and (1,0), and the
                    // stone picked up since moves aside to (2,0). With it off, the game's order
                    // puts the stone first at (0,0), then the sword and the wood.
                    Assert.Equal(new Vector2i(slots ? 0 : 1, 0), sword.m_gridPos);
                    Assert.Equal(new Vector2i(slots ? 2 : 0, 0), stone.m_gridPos);
                    Assert.Equal(slots ? new Vector2i(1, 0) : new Vector2i(2, 0), wood.m_gridPos);
                    // Without Better Archery a quiver is an ordinary item: back in its cell, not worn.
                    Assert.Equal(new Vector2i(7, 2), quiver.m_gridPos);
                    Assert.False(again.IsItemEquiped(quiver));
                }
        }

        [Fact]
        public void ATombstonePickupWithoutRoomForWhatMovesAsideIsRefusedWhole()
        {
            using var started = Start(true);
            Player player = Mourner(true);
            ItemDrop.ItemData sword = Carry(player, "Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 0);
            Player again = DieAndRecover(player, p =>
            {
                // Thirty-two stones take the sword's cell and leave nowhere to move the stone
                // aside.
                for (int i = 0; i < 32; i++) p.GetInventory().AddItem(Item("Stone"));
            });
            // The whole pickup is refused. The sword stays in the tombstone, the stones stay
            // carried, and the inventory-full message shows.
            Assert.Contains(sword, UnityEngine.Object.FindObjectOfType<TombStone>().GetComponent<Container>().GetInventory().GetAllItems());
            Assert.Equal(32, again.GetInventory().NrOfItems());
            Assert.Contains((MessageHud.MessageType.Center, "$inventory_full"), MessageHud.instance.m_shown);
        }

        [Fact]
        public void TombstoneItemsFindTheirEquipmentAndQuickSlotsBelowARowBoughtSince()
        {
            using var started = Start(true, EquipmentAndQuickSlots);
            Player player = Mourner(true);
            ItemDrop.ItemData helmet = Carry(player, "Iron helmet", ItemDrop.ItemData.ItemType.Helmet, 0, 3);
            player.EquipItem(helmet);
            ItemDrop.ItemData mead = Carry(player, "Healing mead", ItemDrop.ItemData.ItemType.Consumable, 5, 3);
            ItemDrop.ItemData bronze = Item("Bronze helmet", ItemDrop.ItemData.ItemType.Helmet);
            Player again = DieAndRecover(player, p =>
            {
                // The new player gets a five-row inventory, as if a row had been bought since
                // death, with a bronze helmet worn at (0,4).
                Set(p, "m_inventory", new Inventory("Inventory", 8, 5));
                p.GetInventory().AddItem(bronze, new Vector2i(0, 4));
                p.EquipItem(bronze);
            });
            // The helmet and the mead return to their slots, which have moved down one row from
            // row 3 to row 4. The bronze helmet moves aside to (0,0) and is taken off.
            Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
            Assert.Equal(new Vector2i(5, 4), mead.m_gridPos);
            Assert.Equal(new Vector2i(0, 0), bronze.m_gridPos);
            Assert.False(again.IsItemEquiped(bronze), "a helmet leaving its slot comes off");
        }

        [Fact]
        public void AQuiverWornAtDeathIsWornAgainWithBetterArchery()
        {
            using var started = Start(true, BetterArchery);
            Player player = Mourner(true);
            ItemDrop.ItemData quiver = Carry(player, "$item_quiver", ItemDrop.ItemData.ItemType.Ammo, 7, 2);
            player.EquipItem(quiver);
            Player again = DieAndRecover(player, p => p.GetInventory().AddItem(Item("Stone", ItemDrop.ItemData.ItemType.Material)));
            // With Better Archery present, the quiver returns to (7,2) and is worn again.
            Assert.Equal(new Vector2i(7, 2), quiver.m_gridPos);
            Assert.True(again.IsItemEquiped(quiver));
        }

        // ---- 8. Quality of life ----

        private static bool Tramples(Character animal, GameObject target)
        {
            // Counts Trample effects before and after one run-damage trigger from the animal. Any
            // new effect means the target was trampled.
            int before = Count("Trample");
            var run = new GameObject("RunDamage").AddComponent<Aoe>();
            run.Setup(animal);
            run.m_hitEffects = Effect("Trample");
            (animal.GetComponent<MovementDamage>() ?? animal.gameObject.AddComponent<MovementDamage>()).m_runDamageObject = run.gameObject;
            run.OnTriggerEnter(target.GetComponent<Collider>());
            return Count("Trample") > before;
        }

        private static Character Boar(bool tamed)
        {
            var boar = new GameObject("Boar").AddComponent<Character>();
            boar.m_tamed = tamed;
            return boar;
        }

        // A crop in the world, planted by a player (creator) or wild (0).
        private static GameObject Crop(Type kind, long creator, Vector3 at = default)
        {
            // The creator goes on the ZDO before the crop component is added to the inactive
            // object. The caller finishes set-up and then activates it.
            var go = new GameObject("Crop", typeof(ZNetView), typeof(BoxCollider));
            go.transform.position = at;
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
            go.SetActive(false);
            go.AddComponent(kind);
            return go;
        }

        [Fact]
        public void TamedAnimalsSpareCropsThatWildOnesTrample()
        {
            using var started = Start(true);
            Player player = World();
            GameObject carrot = Crop(typeof(Plant), player.GetPlayerID());
            carrot.SetActive(true);
            // A tamed boar spares the planted carrot, a wild one tramples it, and with the setting
            // off the tamed one tramples too.
            Assert.False(Tramples(Boar(true), carrot));
            Assert.True(Tramples(Boar(false), carrot));
            Plugin.QolTamedCrops.Value = false;
            Assert.True(Tramples(Boar(true), carrot));
        }

        [Fact]
        public void TamedAnimalsStillTrampleTreeSaplingsAndWildBushesButNotBushesOnTilledGround()
        {
            using var started = Start(true);
            Player player = World();
            Character boar = Boar(true);
            GameObject birch = Crop(typeof(Plant), player.GetPlayerID());
            // A sapling that grows into a tree is trampled even by a tame animal.
            birch.GetComponent<Plant>().m_grownPrefabs = new[] { Prefab("Birch", typeof(TreeBase)) };
            birch.SetActive(true);
            Assert.True(Tramples(boar, birch));

            // A harvestable wild bush (creator 0) at x = 5 is trampled. Once the ground under it
            // is cultivated, it is spared.
            GameObject wild = Crop(typeof(Pickable), 0L, new Vector3(5f, 0f, 0f));
            wild.GetComponent<Pickable>().m_harvestable = true;
            wild.SetActive(true);
            Assert.True(Tramples(boar, wild));
            new GameObject("Ground").AddComponent<Heightmap>().Cultivate(wild.transform.position);
            Assert.False(Tramples(boar, wild));
        }

        private static float Speed(Character character, bool swimming)
        {
            // Moves forward for one 0.02-second motion update, either swimming or crouched, and
            // returns the speed.
            character.m_moveDir = Vector3.forward;
            character.m_swimming = swimming;
            character.m_crouchToggled = !swimming;
            character.UpdateMotion(0.02f);
            return character.GetVelocity().magnitude;
        }

        [Fact]
        public void SwimAndSneakSpeedsRiseWithTheSkills()
        {
            using var started = Start(true);
            Player player = World();
            // Swim 100 lifts swimming to 2.5, and sneak 50 lifts crouching to 3, from the base of
            // 2 seen once both settings are off.
            SetSkill(player, Skills.SkillType.Swim, 100f);
            SetSkill(player, Skills.SkillType.Sneak, 50f);
            Assert.Equal(2.5f, Speed(player, true), 3);
            Assert.Equal(3f, Speed(player, false), 3);
            Plugin.QolSwimSpeed.Value = false;
            Plugin.QolSneakSpeed.Value = 0f;
            Assert.Equal(2f, Speed(player, true), 3);
            Assert.Equal(2f, Speed(player, false), 3);
        }

        [Fact]
        public void OnlyPlayersSwimFasterAndNobodySneaksFasterOverEncumbered()
        {
            using var started = Start(true);
            Player player = World();
            SetSkill(player, Skills.SkillType.Sneak, 50f);
            var wolf = new GameObject("Wolf").AddComponent<Character>();
            // A wolf swims at the base 2, and a player carrying 400 weight of rocks sneaks at 2
            // despite the skill.
            Assert.Equal(2f, Speed(wolf, true), 3);
            ItemDrop.ItemData rocks = Item("Rocks");
            rocks.m_shared.m_weight = 400f;
            player.GetInventory().AddItem(rocks);
            Assert.Equal(2f, Speed(player, false), 3);
        }

        private static WearNTear Build(Player player, string name, Type kind)
        {
            // Wall passes a null kind, which the filter drops. PlacePiece is private, so it is
            // invoked by reflection.
            GameObject prefab = Prefab(name, new[] { typeof(ZNetView), kind, typeof(WearNTear), typeof(Piece) }.Where(t => t != null).ToArray());
            typeof(Player).GetMethod("PlacePiece", Any).Invoke(player, new object[] { prefab.GetComponent<Piece>(), Vector3.zero, Quaternion.identity });
            // The placed copy is the last live WearNTear with the name. The inactive prefab is not
            // found.
            return UnityEngine.Object.FindObjectsOfType<WearNTear>().Last(w => w.name.StartsWith(name));
        }

        // A crafted cart coming back into the world with the builder's recorded skill.
        private static WearNTear LoadedCart(float skill)
        {
            var go = new GameObject("Cart");
            // The builder's skill is stored as a fraction. 0.5 gives the same 300 as a cart built
            // at skill 50.
            go.AddComponent<ZNetView>().GetZDO().Set("EvleNo.BuilderCrafting", skill);
            go.AddComponent<Vagon>();
            return go.AddComponent<WearNTear>();
        }

        [Fact]
        public void CartsAndBoatsGetHealthFromTheBuildersCraftingSkill()
        {
            using var started = Start(true);
            Player player = World();
            SetSkill(player, Skills.SkillType.Crafting, 50f);
            WearNTear cart = Build(player, "Cart", typeof(Vagon));
            // At crafting 50 a cart gets 300 health, also written to its ZDO. A karve gets 150,
            // while a wall keeps 100.
            Assert.Equal(300f, cart.m_health);
            Assert.Equal(300f, cart.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health));
            Assert.Equal(150f, Build(player, "Karve", typeof(Ship)).m_health);
            Assert.Equal(100f, Build(player, "Wall", null).m_health);
            Assert.Equal(300f, LoadedCart(0.5f).m_health);
            // A changed setting rescales crafted carts as they load; 0 leaves new ones as the game has them.
            Plugin.CartHealthBonus.Value = 2f;
            // A bonus of 2 rescales the loaded cart to 200. A bonus of 0 leaves a newly built cart
            // at 100.
            Assert.Equal(200f, LoadedCart(0.5f).m_health);
            Plugin.CartHealthBonus.Value = 0f;
            Assert.Equal(100f, Build(player, "Cart", typeof(Vagon)).m_health);
        }
    }
}
