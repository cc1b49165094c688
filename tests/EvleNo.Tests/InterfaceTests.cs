using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

namespace EvleNo.Tests
{
    public class InterfaceTests
    {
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
            Plugin.GlowStrength.Value = 2f;
            // Level 5 over a max of 3: the game's intensity 2, doubled; the rate started at 10.
            ParticleSystem glow = DropGlowingItem(5);
            Assert.Equal(40f, glow.emission.rateOverTimeMultiplier, 3);
            Plugin.GlowStrength.Value = 0.5f;
            Assert.Equal(10f, glow.emission.rateOverTimeMultiplier, 3);
            Plugin.GlowEnabled.Value = false;
            Assert.Equal(20f, glow.emission.rateOverTimeMultiplier, 3);
            // At or below the max level there is no glow to scale.
            Plugin.GlowEnabled.Value = true;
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

        // The live effects made since the last call.
        private readonly System.Collections.Generic.HashSet<ParticleSystem> seen = new();
        private ParticleSystem[] Made() => Object.FindObjectsOfType<ParticleSystem>().Where(seen.Add).ToArray();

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
            Plugin.DimOpacity.Value = opacity;
            Plugin.DimBrightness.Value = brightness;
            Plugin.DimSize.Value = size;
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
            Plugin.DimOnPlayers.Value = true;
            HitBy(player, boar);
            Assert.Equal(0.5f, Assert.Single(Made()).main.startColor.color.a, 3);
        }

        [Fact]
        public void CombatEffectsStayWhenTheDimmerIsOffOrItsSourceIsOff()
        {
            using var s = new Started();
            Dimming(0.5f, 0.5f, 0.5f);
            Plugin.DimCreatureHits.Value = false;
            Character boar = Creature<Character>("Boar");
            HitBy(boar, null);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            // A burning tick is a status effect, dimmed by its own setting.
            var burning = ScriptableObject.CreateInstance<SE_Burning>();
            burning.name = "Burning";
            burning.m_tickEffect = Effect();
            boar.GetSEMan().AddStatusEffect(burning);
            boar.GetSEMan().Update(1f);
            // The tick's burst is dimmed; the hit it deals is a creature hit, left alone.
            ParticleSystem[] made = Made();
            Assert.Equal(0.5f, made[0].main.startColor.color.a, 3);
            Assert.Equal(Color.white, made[1].main.startColor.color);
            Plugin.DimEnabled.Value = false;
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
            Plugin.QolTreeDust.Value = 0.25f;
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
            Plugin.QolTreeDust.Value = 0f;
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

        // The local player, standing at the origin facing +z.
        private static Player LocalPlayer()
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            player.OnSpawned(false);
            return player;
        }

        // The hud with its hover text and status effect list.
        private static Hud MakeHud()
        {
            var root = new GameObject("hud", typeof(RectTransform));
            var hud = root.AddComponent<Hud>();
            hud.m_hoverName = new GameObject("hover", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.atlasTexture = new Texture2D();
            font.material = new Material { mainTexture = font.atlasTexture };
            hud.m_hoverName.font = font;
            hud.m_hoverName.fontSharedMaterial = font.material;
            hud.m_statusEffectListRoot = new GameObject("effects", typeof(RectTransform)).GetComponent<RectTransform>();
            var template = new GameObject("template", typeof(RectTransform));
            template.SetActive(false);
            new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(template.transform, false);
            hud.m_statusEffectTemplate = template.GetComponent<RectTransform>();
            return hud;
        }

        private static bool NameShown(Hud hud) => hud.m_statusEffectListRoot.GetChild(0).Find("Name").GetComponent<TMP_Text>().enabled;

        [Fact]
        public void StatusEffectNamesAreHiddenUnderTheirIcons()
        {
            using var s = new Started();
            Player player = LocalPlayer();
            Hud hud = MakeHud();
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            player.GetSEMan().AddStatusEffect(rested);
            s.Frames(1);
            Assert.False(NameShown(hud));
            Plugin.StatusEffectNamesHidden.Value = false;
            s.Frames(1);
            Assert.True(NameShown(hud));
        }

        // A world with its network, the game, the text input and the hud, and the local player.
        private static (Player Player, Hud Hud) World()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("TextInput").AddComponent<TextInput>();
            return (LocalPlayer(), MakeHud());
        }

        // A chest two metres in front of the player.
        private static Container Chest(Container.PrivacySetting privacy = Container.PrivacySetting.Public)
        {
            var go = new GameObject("piece_chest_wood", typeof(ZNetView), typeof(Piece));
            go.transform.position = new Vector3(0f, 1f, 2f);
            Container chest = go.AddComponent<Container>();
            chest.m_name = "Chest";
            chest.m_privacy = privacy;
            return chest;
        }

        // Ctrl+N pressed for one frame, and the name typed into the box it opens.
        private static void Name(Started s, string name)
        {
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.N, true);
            s.Frames(1);
            Input.SetKey(KeyCode.N, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.True(TextInput.IsVisible());
            TextInput.instance.OnEnter(name);
            s.Frames(1);
        }

        [Fact]
        public void ChestNamedWithTheKeyShowsItsNameUntilCleared()
        {
            using var s = new Started();
            var (_, hud) = World();
            Chest();
            s.Frames(1);
            Assert.Equal("Chest ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open\n[<color=yellow><b>Ctrl + N</b></color>] Name",
                hud.m_hoverName.text);
            Name(s, "  Iron <b>bars</b>\nand more ore than fits in a name ");
            // The box takes 32 characters; tags and line breaks go, the ends are trimmed.
            Assert.StartsWith("Iron bbars/b and more ore ( $piece_container_empty )", hud.m_hoverName.text);
            Name(s, "");
            Assert.StartsWith("Chest ( ", hud.m_hoverName.text);
        }

        [Fact]
        public void PrivateChestOfAnotherIsNeitherNamedNorShown()
        {
            using var s = new Started();
            var (_, hud) = World();
            Chest(Container.PrivacySetting.Private).GetComponent<Piece>().SetCreator(12345L);
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.N, true);
            s.Frames(1);
            Input.SetKey(KeyCode.N, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.False(TextInput.IsVisible());
            Assert.DoesNotContain("Name", hud.m_hoverName.text);
        }

        [Fact]
        public void ChestNamesOffLeavesTheKeyUnused()
        {
            using var s = new Started();
            var (_, hud) = World();
            Plugin.ChestNamesEnabled.Value = false;
            Chest();
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.N, true);
            s.Frames(1);
            Input.SetKey(KeyCode.N, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.False(TextInput.IsVisible());
            Assert.DoesNotContain("Name", hud.m_hoverName.text);
        }

        private static ItemDrop.ItemData Item(string name, int stack)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            item.m_shared.m_maxStackSize = 10000;
            item.m_shared.m_icons = new[] { new Sprite() };
            return item;
        }

        [Fact]
        public void HoveredChestShowsItsContentsMostFirst()
        {
            using var s = new Started();
            var (_, hud) = World();
            Plugin.ChestIconCount.Value = 2;
            Inventory inventory = Chest().GetInventory();
            s.Frames(1);
            Assert.Null(hud.m_hoverName.transform.Find("PotatoChestContents"));
            inventory.AddItem(Item("Wood", 20), new Vector2i(0, 0));
            inventory.AddItem(Item("Stone", 5), new Vector2i(1, 0));
            inventory.AddItem(Item("Wood", 10), new Vector2i(2, 0));
            inventory.AddItem(Item("Coins", 2500), new Vector2i(3, 0));
            s.Frames(1);
            Assert.Empty(s.Lines(LogLevel.Error));
            Transform row = hud.m_hoverName.transform.Find("PotatoChestContents");
            Assert.True(row.gameObject.activeSelf);
            string[] counts = row.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
            Assert.Equal(new[] { "2.5k", "30", "+1 more" }, counts);
            // Looking away hides the row.
            Player.m_localPlayer.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            s.Frames(1);
            Assert.False(row.gameObject.activeSelf);
        }
    }
}
