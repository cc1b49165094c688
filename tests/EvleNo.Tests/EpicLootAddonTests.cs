/*
 * Checks the EvleNo Epic Loot add-ons against Epic Loot's classes. Each test starts the plugins
 * through Started and builds only what it needs: network, game, item database, message display and
 * a local player, plus chests, item prefabs or enchanting-table UI where called for. Effects are
 * given by wearing items whose saved magic data holds the chosen effect types and values. Most
 * tests call Epic Loot's patch methods or helpers directly and compare the numbers they give. Many
 * then turn the add-on's setting off, either through the plugin's live config or through a config
 * file written before start, and check that Epic Loot's unchanged behaviour returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class EpicLootAddonTests
    {
        /// <summary>
        /// This is the plugin id Epic Loot is known by in the chainloader. Passing it to Started
        /// has Epic Loot loaded beside the plugin under test.
        /// </summary>
        private const string EpicLootId = "randyknapp.mods.epicloot";

        // The world a player stands in: network, game, item database, messages, and the local player.
        private static Player World(params GameObject[] items)
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            new GameObject("MessageHud").AddComponent<MessageHud>();
            var body = new GameObject("Player");
            body.layer = 9;
            body.AddComponent<ZNetView>();
            body.AddComponent<CapsuleCollider>();
            var player = body.AddComponent<Player>();
            // OnSpawned makes this the local player. Later helpers such as Sacrificed reach it
            // through Player.m_localPlayer, and Chest reads its profile's player id.
            player.OnSpawned(false);
            return player;
        }

        private static GameObject Root()
        {
            var root = new GameObject("Prefabs");
            // Anything parented under this inactive root is itself inactive, and FindObjectsOfType
            // returns only active objects. So the prefabs never show up among the drops that tests
            // count.
            root.SetActive(false);
            return root;
        }

        // An item prefab under the inactive root.
        private static GameObject Prefab(GameObject root, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            // The shared name is $item_ plus the prefab's name in lower case. So Dust counts as
            // $item_dust and EnchantingDust as $item_enchantingdust, the names the assertions
            // count by.
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = 100 };
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        // An enchanted item with the given effects and values.
        private static ItemDrop.ItemData Magic(ItemDrop.ItemData.ItemType type, params (string Type, float Value)[] effects)
        {
            // Durability starts out in use. The Indestructible tests watch it being switched off
            // by a repair or a chest load, and back on by Revert.
            var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magic", m_itemType = type, m_useDurability = true } };
            var magic = new MagicItem();
            foreach (var (effect, value) in effects) magic.Effects.Add(new MagicItemEffect { EffectType = effect, EffectValue = value });
            item.SaveMagicItem(magic);
            return item;
        }

        private static ItemDrop.ItemData Wear(Player player, ItemDrop.ItemData item)
        {
            player.GetInventory().AddItem(item);
            player.EquipItem(item);
            return item;
        }

        private static ConfigEntry<T> Setting<T>(string key, string section = "9 - Epic Loot")
        {
            // Asserting on TryGetEntry fails the test at once if a key or section name is
            // misspelt, rather than handing back an unset entry.
            Assert.True(Chainloader.PluginInfos[Plugin.Id].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            return entry;
        }

        /// <summary>
        /// Returns an action for Started that writes the text as potato.tweaks.cfg into the folder
        /// it is given. A test can thus start with a setting already off in the config file, before
        /// any patch is applied.
        /// </summary>
        private static Action<string> Settings(string text) => folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), text);

        // --- 1: enchantment fixes ---

        [Fact]
        public void RichesOnAPlayersGearAddsValuablesToACreaturesDrops()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var player = World(Prefab(root, "Coins"), Prefab(root, "Amber"), Prefab(root, "Ruby"));
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.Riches, 200)));
            // Time passes with the item worn before the roll. The next test instead puts Riches
            // straight into another player's network data.
            s.Start.Frame(1.5f);
            // The drop is rolled on the host, a server with no player of its own.
            Player.m_localPlayer = null;
            var boar = new GameObject("Boar").AddComponent<CharacterDrop>();
            var drops = new List<KeyValuePair<GameObject, int>>();
            Riches_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
            // Any one of the three valuables, with a count of at least one, passes the check,
            // since which valuable is rolled is left to chance.
            Assert.Contains(drops, d => new[] { "Coins", "Amber", "Ruby" }.Contains(d.Key.name) && d.Value >= 1);
        }

        [Fact]
        public void RichesCountsNearbyPlayersButNotFarOnes()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            World(Prefab(root, "Coins"), Prefab(root, "Amber"), Prefab(root, "Ruby"));
            var other = new GameObject("Other");
            other.AddComponent<ZNetView>();
            other.AddComponent<Player>().transform.position = new Vector3(150, 0, 0);
            // The other player's Riches of 200 is written straight into their network data, keyed
            // by the stable hash of EvleNo.Riches.
            other.GetComponent<ZNetView>().GetZDO().Set("EvleNo.Riches".GetStableHashCode(), 200f);
            var boar = new GameObject("Boar").AddComponent<CharacterDrop>();
            var drops = new List<KeyValuePair<GameObject, int>>();
            Riches_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
            // At 150 m from the boar, the other player is not counted and the local player has no
            // Riches, so the list stays empty. Moved to 50 m, the same call on the same list adds
            // drops.
            Assert.Empty(drops);
            other.transform.position = new Vector3(50, 0, 0);
            Riches_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
            Assert.NotEmpty(drops);
        }

        [Fact]
        public void FireRateSpeedsUpBowAttacksOnly()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            var bow = Wear(player, Magic(ItemDrop.ItemData.ItemType.Bow, (MagicEffectType.ModifyFireRate, 20)));
            bow.m_shared.m_attack.m_bowDraw = true;
            // Before any attack, Fire Rate leaves the speed at 1.0. Once a bow draw is under way,
            // Fire Rate 20 makes it 1.0 × 1.2 = 1.2.
            Assert.Equal(1.0, ModifyAttackSpeed_ApplyAnimationHandler_Patch.ModifyAttackSpeed(player, 1.0), 3);
            // Attack is held for three frames, then released for one; this leaves the player in
            // the middle of the attack.
            player.SetControls(Vector3.zero, true, true, false, false, false);
            s.Frames(3);
            player.SetControls(Vector3.zero, false, false, false, false, false);
            s.Frames(1);
            Assert.True(player.InAttack());
            Assert.Equal(1.2, ModifyAttackSpeed_ApplyAnimationHandler_Patch.ModifyAttackSpeed(player, 1.0), 3);
        }

        [Fact]
        public void RangedSkillsRaiseBowsAndCrossbowsOnly()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Helmet, (MagicEffectType.IncreaseRangedSkills, 5)));
            // +Ranged Skills 5 adds 5 to both bow and crossbow skill, and 0 to a melee skill such
            // as swords.
            Assert.Equal(5, AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, Skills.SkillType.Bows));
            Assert.Equal(5, AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, Skills.SkillType.Crossbows));
            Assert.Equal(0, AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, Skills.SkillType.Swords));
        }

        [Fact]
        public void NoiseTakesItsShareOfTheBaseNoiseOnce()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Legs, (MagicEffectType.ModifyNoise, 30)));
            float noise = 8;
            // The base noise is 10 and the running value 8. Legs with Modify Noise 30 take 30% of
            // the base, that is 3, exactly once across the game's call and the postfix, leaving 8
            // - 3 = 5.
            player.GetSEMan().ModifyNoise(10, ref noise);
            ModifyNoise.ModifyNoise_SEMan_ModifyNoise_Patch.Postfix(player.GetSEMan(), ref noise);
            Assert.Equal(5f, noise, 3);
        }

        [Fact]
        public void MeadsCooldownShortensARestoringMeadWithoutTouchingThePrefab()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            var mead = ScriptableObject.CreateInstance<SE_Stats>();
            mead.name = "MeadHealthMinor";
            mead.m_healthOverTime = 50;
            mead.m_ttl = 600;
            ObjectDB.instance.m_StatusEffects.Add(mead);
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Utility, (MagicEffectType.DecreaseMeadCooldown, 30), ("PotionEfficacy", 50)));
            // ModifyMead hands back a changed copy: Meads Cooldown 30 cuts its 600 s to 600 × 0.7
            // = 420. The prefab registered in ObjectDB keeps its 600.
            var given = EpicLoot.Magic.MagicItemEffects.ModifyMeads.ModifyMead(mead);
            Assert.Equal(420f, given.m_ttl, 3);
            Assert.Equal(600f, mead.m_ttl);
            // Drunk: Potion Efficacy no longer stretches the shortened mead again.
            var active = player.GetSEMan().AddStatusEffect(given);
            var drink = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_consumeStatusEffect = mead } };
            // The item drunk names the prefab as its consumed effect, while the effect running on
            // the player is the shortened copy. The Potion Efficacy 50 hook must leave that copy
            // at 420.
            EpicLoot.src.Magic.MagicItemEffects.Shards.PotionEfficiencies.PotionEfficacy.Player_ConsumeItem_Patch.Postfix(player, drink);
            Assert.Equal(420f, active.m_ttl, 3);
        }

        [Fact]
        public void BountifulHarvestAddsToThePickItself()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var berries = Prefab(root, "Raspberry");
            var player = World(berries);
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.BountifulHarvest, 100)));
            var bush = new GameObject("RaspberryBush");
            bush.AddComponent<ZNetView>();
            var pickable = bush.AddComponent<Pickable>();
            pickable.m_itemPrefab = berries;
            // A single ItemDrop with a stack of 2 shows that Bountiful Harvest 100 added its extra
            // berry to the picked stack, rather than dropping a second item.
            Assert.True(pickable.Interact(player, false, false));
            EpicLoot.MagicItemEffects.Shards.BountifulHarvest.Pickable_Interact_Patch.Postfix(pickable, player, false);
            var picked = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
            Assert.Equal(2, Assert.Single(picked).m_itemData.m_stack);
        }

        [Fact]
        public void QuickDrawScalesTheLoadingTimeAlreadyGiven()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            var crossbow = Wear(player, Magic(ItemDrop.ItemData.ItemType.Bow, (MagicEffectType.Quickdraw, 50)));
            // Both attacks get reload times of 4, yet the result is 2 × 0.5 = 1. Quickdraw 50
            // scales the time the game already gave, not the reload time.
            crossbow.m_shared.m_attack.m_reloadTime = 4;
            crossbow.m_shared.m_secondaryAttack.m_reloadTime = 4;
            float time = 2;
            Quickdraw_Player_GetWeaponLoadingTime.Postfix(crossbow, ref time);
            Assert.Equal(1f, time, 3);
        }

        [Fact]
        public void IndestructibleArmorIsRepairedWhenBrokenAndThenNoLongerWears()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            var chest = Wear(player, Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.Indestructible, 1)));
            chest.m_durability = 0;
            // At durability 0, Sync keeps durability in use. The repair then fills it to 100 and
            // switches durability off, so 50 blunt damage afterwards leaves it at 100.
            Indestructible.Sync(chest);
            Assert.True(chest.m_shared.m_useDurability);
            player.SetCraftingStation(new GameObject("Workbench").AddComponent<CraftingStation>());
            new GameObject("InventoryGui").AddComponent<InventoryGui>().RepairOneItem();
            Assert.Equal(100f, chest.m_durability);
            Assert.False(chest.m_shared.m_useDurability);
            player.DamageArmorDurability(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50 } });
            Assert.Equal(100f, chest.m_durability);
        }

        [Fact]
        public void AirJumpWorksJustAboveTheGround()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Legs, (MagicEffectType.DoubleJump, 1)));
            Assert.True(JumpsJustOffALedge(player));
        }

        // Landed after the last jump, walks off a ledge with the ground 0.7 m below, and jumps.
        private static bool JumpsJustOffALedge(Player player)
        {
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(10, 1, 10);
            // The box is 1 m tall and centred at -1.2, so its top is at -0.7, which is 0.7 m under
            // the player at the origin.
            ground.transform.position = new Vector3(0, -1.2f, 0);
            // One second of motion lands the player on the ground. Ground contact is then cleared
            // as though they had stepped off, half a second more runs, and an upward velocity
            // after Jump shows the air jump was allowed this close to the ground.
            player.UpdateMotion(1f);
            // m_groundContact is a private field of Character, so reflection writes it.
            HarmonyLib.AccessTools.Field(typeof(Character), "m_groundContact").SetValue(player, false);
            player.UpdateMotion(0.5f);
            player.Jump();
            return player.GetVelocity().y > 0;
        }

        [Fact]
        public void EnchantmentFixesOffLeaveEpicLootsOwnEffects()
        {
            // The config file turns Enchantment fixes off before start, so Epic Loot's own effects
            // apply. The ledge jump fails, the load time of 2 stays as it is, and +Ranged Skills
            // gives nothing to bows.
            using var s = new Started(Settings("[9 - Epic Loot]\nEnchantment fixes = false\n"), EpicLootId);
            var player = World();
            var crossbow = Wear(player, Magic(ItemDrop.ItemData.ItemType.Bow, (MagicEffectType.Quickdraw, 50), (MagicEffectType.IncreaseRangedSkills, 5), (MagicEffectType.DoubleJump, 1)));
            Assert.False(JumpsJustOffALedge(player));
            crossbow.m_shared.m_attack.m_reloadTime = 4;
            crossbow.m_shared.m_secondaryAttack.m_reloadTime = 4;
            float time = 2;
            Quickdraw_Player_GetWeaponLoadingTime.Postfix(crossbow, ref time);
            Assert.Equal(2f, time, 3);
            Assert.Equal(0, AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, Skills.SkillType.Bows));
        }

        [Fact]
        public void EpicLoot015KeepsOnlyTheFixesItLacks()
        {
            using var s = new Started(EpicLootId);
            // Started again, as BepInEx would with Epic Loot 0.15.0 installed.
            var old = UnityEngine.Object.FindObjectOfType<Plugin>();
            // The running plugin is taken down: its Harmony patches are removed by its id and the
            // component is destroyed. Epic Loot's recorded version then becomes 0.15.0, and a new
            // Plugin on the same object starts over, reading that version.
            new HarmonyLib.Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
            UnityEngine.Object.DestroyImmediate(old);
            Chainloader.PluginInfos[EpicLootId].Metadata = new BepInPlugin(EpicLootId, "Epic Loot", "0.15.0");
            var plugin = old.gameObject.AddComponent<Plugin>();
            // Logger is a non-public property of BaseUnityPlugin, so reflection reads it to reach
            // the new plugin's log lines.
            var log = (ManualLogSource)typeof(BaseUnityPlugin).GetProperty("Logger", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(plugin);
            // The log line lists the fixes left to Epic Loot 0.15.0. +Ranged Skills is among them,
            // so no bow bonus is expected, while the air jump fix stays on and the ledge jump
            // still works.
            Assert.Contains(log.Lines, l => l.Text.StartsWith("Epic Loot fixes Riches, Fire Rate, +Ranged Skills"));
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Legs, (MagicEffectType.IncreaseRangedSkills, 5), (MagicEffectType.DoubleJump, 1)));
            Assert.Equal(0, AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, Skills.SkillType.Bows));
            Assert.True(JumpsJustOffALedge(player));
        }

        // --- 2: enchanting materials from nearby chests, chest trophies and shardstones in Sacrifice ---

        private static Container Chest(Vector3 at, params ItemDrop.ItemData[] items)
        {
            var go = new GameObject("piece_chest_wood");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            // The creator is the current profile's player id, which marks the chest as built. The
            // next test sets it back to 0 to make a chest count as unbuilt.
            go.AddComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
            var chest = go.AddComponent<Container>();
            foreach (var item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        private static ItemDrop.ItemData Stack(GameObject prefab, int amount)
        {
            // Stack clones the prefab's item data, so setting the amount never changes the
            // prefab's own stack.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        [Fact]
        public void EnchantingCostsAreTakenFromChestsInRange()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var dust = Prefab(root, "Dust");
            var player = World(dust);
            player.GetInventory().AddItem(Stack(dust, 3));
            var near = Chest(new Vector3(10, 0, 0), Stack(dust, 4));
            Chest(new Vector3(80, 0, 0), Stack(dust, 50));
            s.Frames(1);
            // Within range there are 3 dust carried and 4 in the chest at 10 m, 7 in all; the 50
            // at 80 m are out of reach. A cost of 8 fails and takes nothing. A cost of 6 then
            // takes all 3 carried and 3 from the chest, leaving 1 there.
            Assert.False(EpicLoot.CraftingV2.EnchantingUIController.TakeCost("$item_dust", 8));
            Assert.True(EpicLoot.CraftingV2.EnchantingUIController.TakeCost("$item_dust", 6));
            Assert.Equal(0, player.GetInventory().CountItems("$item_dust"));
            Assert.Equal(1, near.GetInventory().CountItems("$item_dust"));
        }

        [Fact]
        public void ChestsOpenUnbuiltOrOnACartAreNotUsedAndTheSettingTurnsChestsOff()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var dust = Prefab(root, "Dust");
            World(dust);
            // None of these three chests counts: one is in use, one has creator 0, and one sits on
            // a cart. Each holds one dust, yet not even 1 can be taken.
            Chest(Vector3.one, Stack(dust, 1)).SetInUse(true);
            Chest(Vector3.one, Stack(dust, 1)).GetComponent<Piece>().SetCreator(0);
            Chest(Vector3.one, Stack(dust, 1)).m_wagon = new GameObject("Cart").AddComponent<Vagon>();
            s.Frames(1);
            Assert.False(EpicLoot.CraftingV2.EnchantingUIController.TakeCost("$item_dust", 1));
            // A fourth, ordinary chest would count, but with the setting off it is ignored too.
            // One frame passes after the change before the check.
            Chest(Vector3.one, Stack(dust, 1));
            Setting<bool>("Enchanting materials from nearby chests").Value = false;
            s.Frames(1);
            Assert.False(EpicLoot.CraftingV2.EnchantingUIController.TakeCost("$item_dust", 1));
        }

        // The enchanting table's Sacrifice tab, opened: its item list with the Select All checkbox.
        private static EpicLoot_UnityLib.SacrificeUI Sacrifice(float doubleChance = 0)
        {
            var table = new GameObject("piece_enchantingtable").AddComponent<EpicLoot_UnityLib.EnchantingTable>();
            // The Sacrifice feature maps to a pair whose first value is the double chance passed
            // in; the second value stays 0.
            table.FeatureValues[EpicLoot_UnityLib.EnchantingFeature.Sacrifice] = Tuple.Create(doubleChance, 0f);
            new GameObject("EnchantingUI").AddComponent<EpicLoot_UnityLib.EnchantingTableUI>().SourceTable = table;
            var panel = new GameObject("Sacrifice");
            // The panel stays inactive until the list, the Select All toggle and the bonus panel
            // are all set. Components added to an inactive object wait until activation for their
            // enable step, so that step finds them all in place.
            panel.SetActive(false);
            var list = new GameObject("AvailableItems").AddComponent<EpicLoot_UnityLib.MultiSelectItemList>();
            list.transform.SetParent(panel.transform, false);
            var selectAll = new GameObject("SelectAll");
            selectAll.AddComponent<RectTransform>();
            selectAll.transform.SetParent(list.transform, false);
            new GameObject("Label").AddComponent<UnityEngine.UI.Text>().transform.SetParent(selectAll.transform, false);
            // The Select All toggle is a child of the list with a Text label. The chest checkboxes
            // the tests look for are added beside it.
            list.SelectAllToggle = selectAll.AddComponent<UnityEngine.UI.Toggle>();
            var ui = panel.AddComponent<EpicLoot_UnityLib.SacrificeUI>();
            ui.AvailableItems = list;
            ui.BonusPanel = new GameObject("Bonus").AddComponent<EpicLoot_UnityLib.EnchantBonus>();
            ui.BonusPanel.gameObject.SetActive(false);
            panel.SetActive(true);
            return ui;
        }

        private static int Sacrificed(EpicLoot_UnityLib.SacrificeUI ui, int amount)
        {
            // The first listed item is put into the selection with the given amount, as choosing
            // it in the list would, and sacrificed. The result is the number of
            // $item_enchantingdust now carried.
            var chosen = ui.AvailableItems.Items.First();
            ui.AvailableItems.Selected.Add(new EpicLoot_UnityLib.InventoryItemListElement { Item = chosen.Item, Amount = amount });
            ui.SacrificeItems();
            return Player.m_localPlayer.GetInventory().CountItems("$item_enchantingdust");
        }

        [Fact]
        public void ChestTrophiesAreSacrificedAndTheCheckboxAddsChestShardstones()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var trophy = Prefab(root, "TrophyBoar", ItemDrop.ItemData.ItemType.Trophy);
            var shard = Prefab(root, "Shardstone");
            // The shardstone is renamed with an Epic Loot shardstone name, the kind of item the
            // shardstone checkbox brings into the list.
            shard.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$mod_epicloot_shardstone_fire";
            World(Prefab(root, "EnchantingDust"));
            var chest = Chest(Vector3.one, Stack(trophy, 2), Stack(shard, 1));
            s.Frames(1);
            var ui = Sacrifice();
            // At first only the chest's trophy is listed. Sacrificing both trophies gives 2 dust
            // and empties them from the chest.
            Assert.Equal("$item_trophyboar", Assert.Single(ui.AvailableItems.Items).Item.m_shared.m_name);
            Assert.Equal(2, Sacrificed(ui, 2));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_trophyboar"));
            var shardstones = ui.AvailableItems.transform.Find("EvleNo_ChestShardstones").GetComponent<UnityEngine.UI.Toggle>();
            Assert.Equal("Include shardstones from chests", shardstones.GetComponentInChildren<UnityEngine.UI.Text>().text);
            // Ticking the added EvleNo_ChestShardstones box saves the setting and refreshes the
            // list. The list then holds the shardstone alone, since the trophies are gone.
            shardstones.isOn = true;
            Assert.True(Setting<bool>("Chest shardstones in Sacrifice").Value);
            Assert.Equal("$mod_epicloot_shardstone_fire", Assert.Single(ui.AvailableItems.Items).Item.m_shared.m_name);
        }

        [Fact]
        public void ChestItemsStayOutOfSacrificeWithTheSettingOffAndTheCheckboxesHide()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            World();
            Chest(Vector3.one, Stack(Prefab(root, "TrophyBoar", ItemDrop.ItemData.ItemType.Trophy), 1));
            Setting<bool>("Enchanting materials from nearby chests").Value = false;
            s.Frames(1);
            var ui = Sacrifice();
            Assert.Empty(ui.AvailableItems.Items);
            // With chests off, the list is empty and the trophy checkbox is not added to it
            // either.
            Assert.Null(ui.AvailableItems.transform.Find("EvleNo_ChestTrophies"));
        }

        // --- 3: sacrifice double output rolled per item ---

        [Fact]
        public void SacrificeDoublesEachItemOnItsOwnRoll()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var player = World(Prefab(root, "EnchantingDust"));
            player.GetInventory().AddItem(Stack(Prefab(root, "TrophyBoar", ItemDrop.ItemData.ItemType.Trophy), 100));
            var ui = Sacrifice(50);
            // 100 trophies, each with a 50% chance to double, give 150 dust on average with a
            // standard deviation of 5. The range 120 to 180 is six deviations either side, and the
            // bonus panel shows.
            var dust = Sacrificed(ui, 100);
            Assert.InRange(dust, 120, 180);
            Assert.True(ui.BonusPanel.gameObject.activeSelf);
        }

        [Fact]
        public void SacrificeDoublesAllOrNothingWithPerItemOff()
        {
            using var s = new Started(Settings("[9 - Epic Loot]\nSacrifice double output per item = false\n"), EpicLootId);
            var root = Root();
            var player = World(Prefab(root, "EnchantingDust"));
            player.GetInventory().AddItem(Stack(Prefab(root, "TrophyBoar", ItemDrop.ItemData.ItemType.Trophy), 100));
            // With per-item rolls off, one roll doubles the whole sacrifice or none of it, so only
            // 100 or 200 can come out.
            Assert.Contains(Sacrificed(Sacrifice(50), 100), new[] { 100, 200 });
        }

        [Fact]
        public void SacrificeGivesNoExtrasWhenTheTableHasNoDoubleChance()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var player = World(Prefab(root, "EnchantingDust"));
            player.GetInventory().AddItem(Stack(Prefab(root, "TrophyBoar", ItemDrop.ItemData.ItemType.Trophy), 100));
            // A NaN double chance gives no extras: exactly 100 dust, and the bonus panel stays
            // hidden.
            var ui = Sacrifice(float.NaN);
            Assert.Equal(100, Sacrificed(ui, 100));
            Assert.False(ui.BonusPanel.gameObject.activeSelf);
        }

        // --- 4: damage enchantments stack; Double and Triple Shot normal cost ---

        private static MagicItemEffectDefinition Definition(string type, float weight, params string[] exclusive) => new MagicItemEffectDefinition
        {
            Type = type, SelectionWeight = weight,
            Requirements = new MagicItemEffectRequirements { ExclusiveSelf = true, ExclusiveEffectTypes = exclusive.ToList() }
        };

        [Fact]
        public void DamageEnchantmentsStackAndShotsCostNormallyUntilTheSettingsGoOff()
        {
            using var s = new Started(EpicLootId);
            // Fire excludes frost, ModifyDamage and Indestructible; like every definition built by
            // Definition, it also excludes itself.
            var fire = Definition("AddFireDamage", 1, "AddFrostDamage", "ModifyDamage", "Indestructible");
            var triple = Definition(MagicEffectType.TripleBowShot, 3);
            triple.Config = new Dictionary<string, float> { ["CostScale"] = 3 };
            var twin = Definition(MagicEffectType.DoubleMagicShot, 2);
            // Initialize gives Epic Loot these three definitions, and the add-on's settings then
            // change them in place.
            MagicItemEffectDefinitions.Initialize(new List<MagicItemEffectDefinition> { fire, triple, twin });
            var frosty = new MagicItem();
            frosty.Effects.Add(new MagicItemEffect { EffectType = "AddFrostDamage" });
            frosty.Effects.Add(new MagicItemEffect { EffectType = "AddFireDamage" });
            // With stacking on, fire may join an item that already has frost. The exclusive list
            // is cut down to Indestructible alone.
            Assert.True(fire.Requirements.CheckRequirements(null, frosty, out _, out _, "AddFireDamage"));
            Assert.Equal(new[] { "Indestructible" }, fire.Requirements.ExclusiveEffectTypes);
            // Triple Shot's weight of 3 doubles to 6 and its cost scale of 3 drops to 0. Double
            // Magic Shot gains a cost scale of 0, though it had none before.
            Assert.Equal(6, triple.SelectionWeight);
            Assert.Equal(0, triple.Config["CostScale"]);
            Assert.Equal(0, twin.Config["CostScale"]);

            // Turning both settings off puts the definitions back: the clash rule holds again, the
            // weight is 3, the cost scale is 3, and Double Magic Shot has no CostScale key.
            Setting<bool>("Damage enchantments stack").Value = false;
            Setting<bool>("Double and Triple Shot normal cost").Value = false;
            Assert.False(fire.Requirements.CheckRequirements(null, frosty, out _, out _, "AddFireDamage"));
            Assert.Equal(3, triple.SelectionWeight);
            Assert.Equal(3, triple.Config["CostScale"]);
            Assert.False(twin.Config.ContainsKey("CostScale"));
        }

        // --- 5: Double Magic Shot doubles the summon limit ---

        private static int Cast(Player player, ItemDrop.ItemData staff, int casts)
        {
            var root = Root();
            // The spawn ability lives under an inactive root and may keep 2 spawns. The staff's
            // attack fires it as its projectile.
            var ability = new GameObject("staff_roots_projectile").AddComponent<SpawnAbility>();
            ability.transform.SetParent(root.transform, false);
            ability.m_spawnPrefab = new GameObject("TentaRoot");
            ability.m_spawnPrefab.transform.SetParent(root.transform, false);
            ability.m_maxSpawned = 2;
            staff.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = ability.gameObject };
            Wear(player, staff);
            // Each cast holds attack, then runs 1.2 s in 0.1 s steps before the next cast. The
            // ability's spawned count is returned.
            for (int i = 0; i < casts; i++)
            {
                player.SetControls(Vector3.zero, true, false, false, false, false);
                Host.Run(1.2f, 0.1f);
            }
            return ability.GetSpawnedCount();
        }

        [Fact]
        public void DoubleMagicShotDoublesTheSummonLimit()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            // Six casts against a limit of 2: with Double Magic Shot, 4 remain.
            Assert.Equal(4, Cast(player, Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.DoubleMagicShot, 1)), 6));
        }

        [Fact]
        public void SummonLimitStaysWithoutDoubleMagicShotOrWithTheSettingOff()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            Assert.Equal(2, Cast(player, Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.SpellSword, 1)), 6));
            // Host.Reset clears the first world, so World can build a fresh one for the check with
            // the setting off.
            Host.Reset();
            player = World();
            Setting<bool>("Double Magic Shot doubles the summon limit").Value = false;
            Assert.Equal(2, Cast(player, Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.DoubleMagicShot, 1)), 6));
        }

        // --- 6: shardstones ignore effect clashes ---

        [Fact]
        public void ShardstonesSocketDespiteClashesWhileRunestonesKeepTheRules()
        {
            using var s = new Started(EpicLootId);
            World();
            var speed = Definition("ModifyMovementSpeed", 1, "ModifySprintStaminaUse");
            MagicItemEffectDefinitions.Initialize(new List<MagicItemEffectDefinition> { speed });
            var boots = Magic(ItemDrop.ItemData.ItemType.Legs, ("ModifySprintStaminaUse", 10));
            // The boots have Sprint Stamina, which Movement Speed excludes. A shardstone may still
            // socket Movement Speed, and the two are allowed to coexist.
            Assert.True(EpicLoot.ShardStones.ShardSocketManager.CanSocket(boots, "ModifyMovementSpeed"));
            Assert.True(EpicLoot.ShardStones.ShardSocketManager.CanCoexist(boots, "ModifyMovementSpeed", "ModifySprintStaminaUse"));
            Assert.Equal(new[] { "ModifySprintStaminaUse" }, speed.Requirements.ExclusiveEffectTypes);
            // The exclusive list is unchanged, so the runestone path through CheckRequirements
            // still refuses the clash. With the setting off, socketing is refused as well.
            Assert.False(speed.Requirements.CheckRequirements(boots, boots.GetMagicItem(), out _, out _, "ModifyMovementSpeed"));
            Setting<bool>("Shardstones ignore effect clashes").Value = false;
            Assert.False(EpicLoot.ShardStones.ShardSocketManager.CanSocket(boots, "ModifyMovementSpeed"));
        }

        // --- 7: Lucky Loot message, and Lucky Loot on birds ---

        private static CharacterDrop Creature(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            // The creature's name is $enemy_ plus its name in lower case, which is how it appears
            // in the Lucky Loot message.
            go.AddComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
            return go.AddComponent<CharacterDrop>();
        }

        /// <summary>
        /// Lists the texts of all messages the message display has shown so far, in order.
        /// </summary>
        private static List<string> Shown() => MessageHud.instance.m_shown.Select(m => m.Text).ToList();

        [Fact]
        public void LuckyLootTellsPlayersNearbyHowTheDropsGrew()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Utility, (MagicEffectType.LuckyLoot, 100)));
            s.Frames(1);
            var boar = Creature("Boar", new Vector3(5, 0, 0));
            var drops = new List<KeyValuePair<GameObject, int>> { new(Prefab(root, "LeatherScraps"), 1) };
            EpicLoot.MagicItemEffects.Shards.LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
            // Lucky Loot 100 gives the centre message shown, naming the creature by its $enemy_
            // name.
            Assert.Equal(new[] { "Lucky Loot! $enemy_boar: 3x drops, +2 magic item rolls" }, Shown());
            Assert.Equal(MessageHud.MessageType.Center, MessageHud.instance.m_shown[0].Type);
            // A later pass in which Lucky Loot does nothing doesn't announce the last one again.
            player.UnequipAllItems();
            EpicLoot.MagicItemEffects.Shards.LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
            Assert.Single(Shown());
        }

        [Fact]
        public void LuckyLootSaysNothingWithTheMessageOffOrToPlayersFarAway()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            s.Frames(1);
            var carrier = new GameObject("Carrier");
            carrier.AddComponent<ZNetView>();
            Wear(carrier.AddComponent<Player>(), Magic(ItemDrop.ItemData.ItemType.Utility, (MagicEffectType.LuckyLoot, 100)));
            // The carrier is 10 m from the boar at 150 m, but the local player at the origin is
            // 150 m away, so no message reaches them.
            carrier.transform.position = new Vector3(140, 0, 0);
            var drops = new List<KeyValuePair<GameObject, int>>();
            EpicLoot.MagicItemEffects.Shards.LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch.Postfix(Creature("Boar", new Vector3(150, 0, 0)), ref drops);
            Assert.Empty(Shown());
            Setting<bool>("Lucky Loot message").Value = false;
            // With the message setting off, even a carrier standing on the local player shows
            // nothing.
            carrier.transform.position = player.transform.position;
            EpicLoot.MagicItemEffects.Shards.LuckyLoot.LuckyLoot_CharacterDrop_GenerateDropList_Patch.Postfix(Creature("Neck", Vector3.one), ref drops);
            Assert.Empty(Shown());
        }

        // A bird with its drop table (feathers and a trophy), shot down near the player.
        private static int BirdDrops(Started s, Player player, float luckyLoot)
        {
            var root = Root();
            var feather = Prefab(root, "Feathers");
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Utility, (MagicEffectType.LuckyLoot, luckyLoot)));
            s.Frames(1);
            var bird = new GameObject("Crow");
            bird.AddComponent<RandomFlyingBird>();
            var drops = bird.AddComponent<DropOnDestroyed>();
            // Each roll of the table gives exactly 2 feathers. The count returned is the number of
            // ItemDrops found, and the inactive prefab is not among them.
            drops.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = feather, m_stackMin = 2, m_stackMax = 2 });
            drops.OnDestroyed();
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length;
        }

        [Fact]
        public void LuckyLootMultipliesABirdsDrops()
        {
            using var s = new Started(EpicLootId);
            // Lucky Loot 100 turns the bird's 2 drops into 6, three times as many. The bird has no
            // Character, so the message names it by its object name, Crow.
            Assert.Equal(6, BirdDrops(s, World(), 100));
            Assert.Equal(new[] { "Lucky Loot! Crow: 3x drops" }, Shown());
        }

        [Fact]
        public void BirdsGetNoLuckyLootWithTheSettingOff()
        {
            using var s = new Started(Settings("[9 - Epic Loot]\nLucky Loot on birds = false\n"), EpicLootId);
            Assert.Equal(2, BirdDrops(s, World(), 100));
            Assert.Empty(Shown());
        }

        // --- 8: eitr cost in tooltips ---

        [Fact]
        public void TooltipsShowTheEitrCostOfStaffsAndSpellswordWeapons()
        {
            using var s = new Started(EpicLootId);
            var staff = Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.ModifyAttackEitrUse, 20));
            staff.m_shared.m_attack.m_attackEitr = 10;
            // Modify Attack Eitr 20 on an eitr cost of 10 gives 10 × 0.8 = 8, shown in blue. A
            // Spellsword weapon shows its stamina cost of 15 as eitr. A staff with no eitr effect
            // shows its plain 10 in orange.
            Assert.Equal("\n$item_eitruse: <color=#4DA6FF>8</color>", new MagicTooltip(staff, staff.GetMagicItem()).GetTooltip());
            var sword = Magic(ItemDrop.ItemData.ItemType.OneHandedWeapon, (MagicEffectType.SpellSword, 1));
            sword.m_shared.m_attack.m_attackStamina = 15;
            Assert.Equal("\n$item_eitruse: <color=#4DA6FF>15</color>", new MagicTooltip(sword, sword.GetMagicItem()).GetTooltip());
            var plain = Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.Riches, 1));
            plain.m_shared.m_attack.m_attackEitr = 10;
            Assert.Equal("\n$item_eitruse: <color=orange>10</color>", new MagicTooltip(plain, plain.GetMagicItem()).GetTooltip());
        }

        [Fact]
        public void SpellswordTooltipsShowNoEitrWithTheSettingOff()
        {
            using var s = new Started(Settings("[9 - Epic Loot]\nEitr cost in tooltips = false\n"), EpicLootId);
            var sword = Magic(ItemDrop.ItemData.ItemType.OneHandedWeapon, (MagicEffectType.SpellSword, 1));
            sword.m_shared.m_attack.m_attackStamina = 15;
            // With the setting off, the Spellsword weapon gets no eitr line at all, so the tooltip
            // is empty.
            Assert.Equal("", new MagicTooltip(sword, sword.GetMagicItem()).GetTooltip());
        }

        // --- 9: faster chest loading ---

        // The game reads a chest anew; Epic Loot's hook runs after it.
        private static void Load(Container chest)
        {
            // Container's Load is private, so reflection runs it before Epic Loot's postfix is
            // called by hand.
            HarmonyLib.AccessTools.Method(typeof(Container), "Load").Invoke(chest, null);
            Container_Load_Patch.Postfix(chest);
        }

        private static bool ChestLoadSyncs(Container chest, ItemDrop.ItemData armor)
        {
            // Revert turns the armour's durability back on. The return value tells whether the
            // load ran Epic Loot's pass over the chest, which switches durability off again.
            Indestructible.Revert(armor);
            Load(chest);
            return !armor.m_shared.m_useDurability;
        }

        [Fact]
        public void EpicLootLooksThroughAChestOnlyWhenItChanged()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            World();
            var armor = Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.Indestructible, 1));
            var chest = Chest(Vector3.one, armor);
            // The first load looks the chest through, while an unchanged reload is skipped. One
            // more stack of wood counts as a change, and with the setting off every load looks
            // again.
            Assert.True(ChestLoadSyncs(chest, armor));
            Assert.False(ChestLoadSyncs(chest, armor));
            chest.GetInventory().AddItem(Stack(Prefab(root, "Wood"), 1));
            Assert.True(ChestLoadSyncs(chest, armor));
            Setting<bool>("Faster chest loading").Value = false;
            Assert.True(ChestLoadSyncs(chest, armor));
        }

        // --- 10: hide enchantment looks ---

        private static List<string> Looks(Player player) => player.transform.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("Fx ")).ToList();

        [Fact]
        public void EnchantmentLooksHideAndAreRedrawnWhenTheSettingsChange()
        {
            using var s = new Started(EpicLootId);
            var player = World();
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.Glowing, 1)));
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Legs, (MagicEffectType.Riches, 1), (MagicEffectType.Luck, 1)));
            VisEquipment_Patch.RefreshPlayerFx(player);
            // Looks lists the player's children whose names start with Fx: the glowing aura for
            // Glowing, and the enchanted aura for the other enchantments.
            Assert.Equal(new[] { "Fx GlowingAura", "Fx EnchantedAura" }, Looks(player));
            // Each setting change redraws at once, with no further RefreshPlayerFx call. Hiding
            // Glowing leaves only the enchanted aura, and hiding all leaves nothing.
            Setting<bool>("Hide Glowing enchantment", "2 - Visual effects").Value = true;
            Assert.Equal(new[] { "Fx EnchantedAura" }, Looks(player));
            Setting<bool>("Hide all enchantment effects", "2 - Visual effects").Value = true;
            Assert.Empty(Looks(player));
            var legs = new GameObject("ArmorLegs");
            Setting<bool>("Hide legendary looks", "2 - Visual effects").Value = true;
            // With legendary looks hidden, the legs object gets no override child; shown again,
            // the same call adds one.
            VisEquipment_Patch.SetTextureOverrides(legs, player.m_legItem);
            Assert.Equal(0, legs.transform.childCount);
            Setting<bool>("Hide legendary looks", "2 - Visual effects").Value = false;
            VisEquipment_Patch.SetTextureOverrides(legs, player.m_legItem);
            Assert.Equal(1, legs.transform.childCount);
        }

        // --- 11: the add-ons stay off beside the mod they came from ---

        [Fact]
        public void AddOnModKeepsTheAddOnsOffWithAWarning()
        {
            using var s = new Started(EpicLootId, "fentetor.valheim.epiclootaddons");
            // With the add-on mod installed beside Epic Loot, a warning is logged and the add-ons
            // stay off. Setup with Double Magic Shot leaves the given spawn limit of 3 unchanged.
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.StartsWith("Epic Loot Add-ons is installed, so EvleNo' Epic Loot add-ons"));
            var player = World();
            var staff = Magic(ItemDrop.ItemData.ItemType.TwoHandedWeapon, (MagicEffectType.DoubleMagicShot, 1));
            var ability = new GameObject("Roots").AddComponent<SpawnAbility>();
            ability.m_maxSpawned = 3;
            ability.Setup(player, Vector3.zero, 0, null, staff, null);
            Assert.Equal(3, ability.m_maxSpawned);
        }

        [Fact]
        public void APartOfTheAddOnModKeepsTheAddOnsOffNamingThePart()
        {
            using var s = new Started(EpicLootId, "welravan.valheim.enchantglowtoggle");
            // A single part of that mod is enough to keep the add-ons off, and the warning names
            // that part's id.
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.StartsWith("welravan.valheim.enchantglowtoggle is installed, so EvleNo' Epic Loot add-ons"));
        }
    }
}
