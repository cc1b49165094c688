using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class InterfaceTests
    {
        // A setting of the started plugin, by its section and key in potato.tweaks.cfg.
        private static ConfigEntry<T> Setting<T>(string section, string key)
        {
            Assert.True(Chainloader.PluginInfos["potato.tweaks"].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            return entry;
        }

        // An item of the given quality dropped in the world, its glow a child's particles.
        private static ParticleSystem DropGlowingItem(int quality)
        {
            var root = new GameObject("prefabs");
            root.SetActive(false);
            var item = new GameObject("SwordIron");
            item.transform.SetParent(root.transform);
            item.AddComponent<ItemDrop>().m_itemData.m_quality = quality;
            var glow = new GameObject("glow");
            glow.transform.SetParent(item.transform);
            glow.AddComponent<ParticleSystem>();
            glow.AddComponent<ParticleIntensityScaler>().maxQuality = 3;
            return Object.Instantiate(item).GetComponentInChildren<ParticleSystem>();
        }

        [Fact]
        public void UpgradeGlowFollowsItsStrengthAndRedrawsWhenChanged()
        {
            using var s = new Started();
            Setting<float>("2 - Visual effects", "Upgrade glow strength").Value = 2f;
            // Level 5 over a max of 3: the game's intensity 2, doubled; the rate started at 10.
            ParticleSystem glow = DropGlowingItem(5);
            Assert.Equal(40f, glow.emission.rateOverTimeMultiplier, 3);
            Setting<float>("2 - Visual effects", "Upgrade glow strength").Value = 0.5f;
            Assert.Equal(10f, glow.emission.rateOverTimeMultiplier, 3);
            Setting<bool>("2 - Visual effects", "Upgrade glow").Value = false;
            Assert.Equal(20f, glow.emission.rateOverTimeMultiplier, 3);
            // At or below the max level there is no glow to scale.
            Setting<bool>("2 - Visual effects", "Upgrade glow").Value = true;
            Assert.Equal(0f, DropGlowingItem(3).emission.rateOverTimeMultiplier, 3);
        }

        // An effect list whose one prefab has particles and a light, built asleep.
        private static EffectList Effect()
        {
            var root = new GameObject("effects");
            root.SetActive(false);
            var prefab = new GameObject("vfx", typeof(ParticleSystem), typeof(Light));
            prefab.transform.SetParent(root.transform);
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
        }

        // The live effects made since the last call, and forgets them.
        private static ParticleSystem[] Made()
        {
            ParticleSystem[] made = Object.FindObjectsOfType<ParticleSystem>();
            foreach (ParticleSystem system in made) Object.Destroy(system.transform.root.gameObject == system.gameObject ? system.gameObject : system.gameObject);
            return made;
        }

        private static T Creature<T>(string name) where T : Character
        {
            var creature = new GameObject(name).AddComponent<T>();
            creature.m_hitEffects = Effect();
            return creature;
        }

        private static void HitBy(Character target, Character attacker)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 1f } };
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static void Dimming(float opacity, float brightness, float size)
        {
            Setting<float>("2 - Visual effects", "Combat effects opacity").Value = opacity;
            Setting<float>("2 - Visual effects", "Combat effects brightness").Value = brightness;
            Setting<float>("2 - Visual effects", "Combat effects size").Value = size;
        }

        [Fact]
        public void CombatEffectsOnCreaturesAreDimmedAndOnPlayersOnlyWhenAsked()
        {
            using var s = new Started();
            Dimming(0.5f, 0.8f, 0.5f);
            Player player = Creature<Player>("Player");
            Character boar = Creature<Character>("Boar");
            HitBy(boar, player);
            ParticleSystem burst = Assert.Single(Made());
            Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 0.5f), burst.main.startColor.color);
            Assert.Equal(0.5f, burst.main.startSizeMultiplier, 3);
            Assert.Equal(0.4f, burst.GetComponent<Light>().intensity, 3);
            // A hit on a player stays as the game makes it until the players' setting is on.
            HitBy(player, boar);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            Setting<bool>("2 - Visual effects", "Also dim effects on players").Value = true;
            HitBy(player, boar);
            Assert.Equal(0.5f, Assert.Single(Made()).main.startColor.color.a, 3);
        }

        [Fact]
        public void CombatEffectsStayWhenTheDimmerIsOffOrItsSourceIsOff()
        {
            using var s = new Started();
            Dimming(0.5f, 0.5f, 0.5f);
            Setting<bool>("2 - Visual effects", "Dim creature hit bursts").Value = false;
            Character boar = Creature<Character>("Boar");
            HitBy(boar, null);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            // A burning tick is a status effect, dimmed by its own setting.
            var burning = ScriptableObject.CreateInstance<SE_Burning>();
            burning.name = "Burning";
            burning.m_tickEffect = Effect();
            boar.GetSEMan().AddStatusEffect(burning);
            boar.GetSEMan().Update(1f);
            Assert.All(Made(), p => Assert.Equal(0.5f, p.main.startColor.color.a, 3));
            Setting<bool>("2 - Visual effects", "Combat effects dimmer").Value = false;
            boar.GetSEMan().Update(1f);
            Assert.All(Made(), p => Assert.Equal(Color.white, p.main.startColor.color));
        }

        [Fact]
        public void CombatEffectsStayWhenTheDimmerModIsInstalled()
        {
            using var s = new Started("wheeze.valheim.dimmercombatparticleeffects");
            Dimming(0.5f, 0.5f, 0.5f);
            HitBy(Creature<Character>("Boar"), null);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.Contains("Dimmer Combat Particle Effects"));
        }

        [Fact]
        public void TreeDustIsThinnedOnlyForTreesAndLogs()
        {
            using var s = new Started();
            Setting<float>("2 - Visual effects", "Tree-felling dust").Value = 0.25f;
            var tree = new GameObject("Beech").AddComponent<TreeBase>();
            tree.m_hitEffect = Effect();
            tree.Damage(new HitData { m_damage = new HitData.DamageTypes { m_chop = 1f } });
            ParticleSystem dust = Assert.Single(Made());
            Assert.Equal(250, dust.main.maxParticles);
            Assert.Equal(2.5f, dust.emission.rateOverTimeMultiplier, 3);
            // A log's fall into something is thinned too; the same effect elsewhere is not.
            var log = new GameObject("Log", typeof(TreeLog)).AddComponent<ImpactEffect>();
            log.m_hitEffect = Effect();
            log.Call("OnCollisionEnter", new object[] { null });
            Assert.Equal(250, Assert.Single(Made()).main.maxParticles);
            var rock = new GameObject("Rock").AddComponent<ImpactEffect>();
            rock.m_hitEffect = Effect();
            rock.Call("OnCollisionEnter", new object[] { null });
            Assert.Equal(1000, Assert.Single(Made()).main.maxParticles);
            // At zero the dust is switched off altogether.
            Setting<float>("2 - Visual effects", "Tree-felling dust").Value = 0f;
            tree.Damage(new HitData());
            ParticleSystem off = Assert.Single(Made());
            Assert.False(off.emission.enabled);
            Assert.False(off.isPlaying);
        }

        [Fact]
        public void TreeDustAtFullLeavesTreesAlone()
        {
            using var s = new Started();
            var tree = new GameObject("Beech").AddComponent<TreeBase>();
            tree.m_hitEffect = Effect();
            tree.Damage(new HitData());
            Assert.Equal(1000, Assert.Single(Made()).main.maxParticles);
        }
    }
}
