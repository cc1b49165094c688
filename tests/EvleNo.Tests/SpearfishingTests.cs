/*
 * Checks that a spear, arrow or bolt kills a fish under the water line and leaves it floating, and
 * that a harpoon instead pulls the fish into the thrower's inventory. Each test builds a player
 * with World, spawns a fish with Fish, arms a weapon with Weapon and fires it through Shoot. It
 * then reads the fish back with Dead or Untouched, which test the same three marks from opposite
 * sides: the Fish behaviour's enabled flag, a Floating component and a killed flag on the fish's
 * ZDO. Every test holds a Started for its whole body, disposed by its using declaration.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class SpearfishingTests
    {
        /// <summary>
        /// ZDO key for the killed flag, hashed once with the game's stable hash so both predicates
        /// read the same key.
        /// </summary>
        private static readonly int Killed = "EvleNo_FishKilled".GetStableHashCode();

        // A running world with the local player on the shore.
        private static Player World()
        {
            // The network, scene and game objects are created before the player, so they already
            // exist when its components are added and OnSpawned runs.
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            var body = new GameObject("Player");
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            player.OnSpawned(false);
            return player;
        }

        // A fish at the given height; the water lies at 30.
        private static Fish Fish(float y)
        {
            var go = new GameObject("Fish1");
            // The object stays inactive while its components are added, so none of them wakes
            // before position, item data and drop prefab are set; activating it at the end wakes
            // them together.
            go.SetActive(false);
            // Only the height varies between fish: callers pass 28 for a fish in the water and 31
            // for one out of it, and z of 6 keeps it ahead of the origin.
            go.transform.position = new Vector3(0f, y, 6f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>();
            var drop = go.AddComponent<ItemDrop>();
            // The shared name is what the harpoon test looks for in the inventory, and the drop
            // prefab points back at the fish object itself.
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_fish1", m_maxStackSize = 1 };
            drop.m_itemData.m_dropPrefab = go;
            Fish fish = go.AddComponent<Fish>();
            go.SetActive(true);
            return fish;
        }

        /// <summary>
        /// Weapons differ only by skill type and, for a harpoon, an SE_Harpooned attack status
        /// effect; the name is the same for all, so the tests tell weapons apart by those two
        /// fields alone.
        /// </summary>
        private static ItemDrop.ItemData Weapon(Skills.SkillType skill, bool harpoon = false) => new ItemDrop.ItemData
        {
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_modded_weapon", m_skillType = skill,
                m_attackStatusEffect = harpoon ? ScriptableObject.CreateInstance<SE_Harpooned>() : null,
            },
        };

        // The weapon's projectile, set up as its attack sets it up, lands on what it was aimed at.
        private static void Shoot(Player thrower, ItemDrop.ItemData weapon, Component target)
        {
            Projectile shot = new GameObject("projectile").AddComponent<Projectile>();
            // The HitData carries the weapon's skill and the weapon itself goes in as the item,
            // the two things the tests vary; the forward velocity of 20 is the same for every
            // shot.
            shot.Setup(thrower, Vector3.forward * 20f, new HitData { m_skill = weapon.m_shared.m_skillType }, weapon);
            // OnHit is not public, so it is called by name with the target's collider at its own
            // position and an up normal, as if the projectile struck it there.
            shot.Call("OnHit", target.GetComponent<Collider>(), target.transform.position, false, Vector3.up);
        }

        /// <summary>
        /// The null-conditional turns a missing Floating component into a failed check instead of
        /// an exception.
        /// </summary>
        private static bool Dead(Fish fish) =>
            !fish.enabled && fish.GetComponent<Floating>()?.m_waterLevelOffset == 0.5f
            && fish.GetComponent<ZNetView>().GetZDO().GetBool(Killed);

        /// <summary>
        /// The exact opposite of Dead on all three marks, so a half-finished kill fails both
        /// predicates.
        /// </summary>
        private static bool Untouched(Fish fish) =>
            fish.enabled && !fish.GetComponent<Floating>() && !fish.GetComponent<ZNetView>().GetZDO().GetBool(Killed);

        [Theory]
        [InlineData(Skills.SkillType.Spears)]
        [InlineData(Skills.SkillType.Bows)]
        [InlineData(Skills.SkillType.Crossbows)]
        public void ASpearArrowOrBoltKillsAFishInTheWaterAndItFloats(Skills.SkillType skill)
        {
            using var started = new Started();
            Player player = World();
            // Two metres under the water: the shot must kill the fish where it is and add nothing
            // to the player's inventory.
            Fish fish = Fish(28f);
            Shoot(player, Weapon(skill), fish);
            Assert.True(Dead(fish));
            Assert.Empty(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void AHarpoonPullsTheFishIntoTheThrowersInventory()
        {
            using var started = new Started();
            Player player = World();
            Fish fish = Fish(28f);
            Shoot(player, Weapon(Skills.SkillType.Spears, harpoon: true), fish);
            // Assert.Single also proves nothing else was added alongside the fish.
            Assert.Equal("$item_fish1", Assert.Single(player.GetInventory().GetAllItems()).m_shared.m_name);
            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // checks the fish object was removed from the world.
            Assert.True(fish == null);
        }

        [Fact]
        public void AHarpoonLeavesTheFishFloatingWhenTheInventoryIsFull()
        {
            using var started = new Started();
            Player player = World();
            // Thirty-two stones of stack size 1 fill the inventory, leaving no room for the
            // harpooned fish.
            for (int i = 0; i < 32; i++)
                player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_stone", m_maxStackSize = 1 } });
            Fish fish = Fish(28f);
            Shoot(player, Weapon(Skills.SkillType.Spears, harpoon: true), fish);
            Assert.True(Dead(fish));
            // The count stays 32: the fish falls back to floating dead rather than pushing
            // anything out.
            Assert.Equal(32, player.GetInventory().NrOfItems());
        }

        [Fact]
        public void EachWeaponKindDoesNothingWithItsSettingOff()
        {
            using var started = new Started();
            Player player = World();
            // Each tuple pairs a setting with the weapon it governs; harpoons and plain spears
            // share the Spears skill and differ only by the harpoon effect.
            foreach (var (setting, skill, harpoon) in new (ConfigEntry<bool>, Skills.SkillType, bool)[]
            {
                (Plugin.FishSpears, Skills.SkillType.Spears, false), (Plugin.FishHarpoons, Skills.SkillType.Spears, true),
                (Plugin.FishBows, Skills.SkillType.Bows, false), (Plugin.FishCrossbows, Skills.SkillType.Crossbows, false),
            })
            {
                setting.Value = false;
                Fish fish = Fish(28f);
                Shoot(player, Weapon(skill, harpoon), fish);
                Assert.True(Untouched(fish));
                Assert.Empty(player.GetInventory().GetAllItems());
                // Turned back on at the end of each pass, so the next weapon runs with only its
                // own setting off; each pass also spawns a fresh fish.
                setting.Value = true;
            }
        }

        [Fact]
        public void AFishOutOfTheWaterAnythingElseAndOtherWeaponsAreLeftAlone()
        {
            using var started = new Started();
            Player player = World();
            // At 31 the fish is out of the water, so even a spear leaves it alone.
            Fish ashore = Fish(31f);
            Shoot(player, Weapon(Skills.SkillType.Spears), ashore);
            Assert.True(Untouched(ashore));

            Fish swimming = Fish(28f);
            // Elemental magic is not one of the fishing skills, so a fish in the water is still
            // untouched.
            Shoot(player, Weapon(Skills.SkillType.ElementalMagic), swimming);
            Assert.True(Untouched(swimming));

            // A plain collider at fishing depth with no Fish component must not gain a Floating
            // component from a spear hit.
            var log = new GameObject("Driftwood");
            log.transform.position = new Vector3(0f, 28f, 6f);
            log.AddComponent<ZNetView>();
            log.AddComponent<BoxCollider>();
            Shoot(player, Weapon(Skills.SkillType.Spears), log.transform);
            Assert.Null(log.GetComponent<Floating>());
        }
    }
}
