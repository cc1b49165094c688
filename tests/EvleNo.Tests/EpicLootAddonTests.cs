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
            body.AddComponent<ZNetView>();
            var player = body.AddComponent<Player>();
            player.OnSpawned(false);
            return player;
        }

        private static GameObject Root()
        {
            var root = new GameObject("Prefabs");
            root.SetActive(false);
            return root;
        }

        // An item prefab under the inactive root.
        private static GameObject Prefab(GameObject root, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = 100 };
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        // An enchanted item with the given effects and values.
        private static ItemDrop.ItemData Magic(ItemDrop.ItemData.ItemType type, params (string Type, float Value)[] effects)
        {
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
            Assert.True(Chainloader.PluginInfos[Plugin.Id].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            return entry;
        }

        private static Action<string> Settings(string text) => folder => File.WriteAllText(Path.Combine(folder, "potato.tweaks.cfg"), text);

        // --- 1: enchantment fixes ---

        [Fact]
        public void RichesOnAPlayersGearAddsValuablesToACreaturesDrops()
        {
            using var s = new Started(EpicLootId);
            var root = Root();
            var player = World(Prefab(root, "Coins"), Prefab(root, "Amber"), Prefab(root, "Ruby"));
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Chest, (MagicEffectType.Riches, 200)));
            s.Frames(2);
            var boar = new GameObject("Boar").AddComponent<CharacterDrop>();
            var drops = new List<KeyValuePair<GameObject, int>>();
            Riches_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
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
            other.GetComponent<ZNetView>().GetZDO().Set("EvleNo.Riches".GetStableHashCode(), 200f);
            var boar = new GameObject("Boar").AddComponent<CharacterDrop>();
            var drops = new List<KeyValuePair<GameObject, int>>();
            Riches_CharacterDrop_GenerateDropList_Patch.Postfix(boar, ref drops);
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
            Assert.Equal(1.0, ModifyAttackSpeed_ApplyAnimationHandler_Patch.ModifyAttackSpeed(player, 1.0), 3);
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
            Wear(player, Magic(ItemDrop.ItemData.ItemType.Utility, (MagicEffectType.DecreaseMeadCooldown, 30)));
            var given = EpicLoot.Magic.MagicItemEffects.ModifyMeads.ModifyMead(mead);
            Assert.Equal(420f, given.m_ttl, 3);
            Assert.Equal(600f, mead.m_ttl);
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
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(10, 1, 10);
            ground.transform.position = new Vector3(0, -1.2f, 0);
            // Landed after the last jump, then walked off a ledge.
            player.UpdateMotion(1f);
            HarmonyLib.AccessTools.Field(typeof(Character), "m_groundContact").SetValue(player, false);
            player.UpdateMotion(0.5f);
            player.Jump();
            Assert.Equal(8f, player.GetVelocity().y);
        }

        // --- 11: the add-ons stay off beside the mod they came from ---

        [Fact]
        public void AddOnModKeepsTheAddOnsOffWithAWarning()
        {
            using var s = new Started(EpicLootId, "fentetor.valheim.epiclootaddons");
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
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.StartsWith("welravan.valheim.enchantglowtoggle is installed, so EvleNo' Epic Loot add-ons"));
        }
    }
}
