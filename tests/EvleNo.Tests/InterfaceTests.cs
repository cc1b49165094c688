/*
 * Exercises the plugin's interface features against game objects built in code: upgrade glow,
 * dimmed combat effects, thinned tree dust, hidden status names, chest names and contents, station
 * timers, the comfort tab, message and command, moving inventory windows, the live build menu,
 * health bars and taming hover text. Each test opens a Started scope, changes settings through the
 * Plugin config values, builds a scene with the static helpers, steps frames with Frames or
 * Start.Frame and then asserts on hover text, particle values, log lines or UI children. The first
 * assertions of each test show which defaults a fresh Started must give, such as glow on, creature
 * hits dimmed and status names hidden. Helpers that build prefabs keep them under an inactive
 * root, so only clones and live pieces reach scene searches and the hooks under test.
 */
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EvleNo.Tests
{
    /// <summary>
    /// Every test declares Started with using, so the scope is disposed when the test method
    /// returns, even after a failed assertion; tests share no scene state except the seen set,
    /// which xUnit gives each test fresh because it builds a new instance per test.
    /// </summary>
    public class InterfaceTests
    {
        // An item of the given quality dropped in the world, its glow a child's particles.
        private static ParticleSystem DropGlowingItem(int quality)
        {
            // The prefab hangs under an inactive root so it never wakes itself; only the clone
            // made below is live, which keeps the prefab's own particles out of any later search.
            var root = new GameObject("prefabs");
            root.SetActive(false);
            var item = new GameObject("SwordIron");
            item.transform.SetParent(root.transform);
            // The quality is what the glow scaler compares against its maximum; a value at or
            // below 3 means no glow in the assertions that follow.
            item.AddComponent<ItemDrop>().m_itemData.m_quality = quality;
            var glow = new GameObject("glow");
            glow.transform.SetParent(item.transform);
            glow.AddComponent<ParticleSystem>();
            // With a maximum of 3, quality 5 is two levels above it, which gives the intensity of
            // 2 used in the worked numbers of the next test.
            glow.AddComponent<ParticleIntensityScaler>().maxQuality = 3;
            // Instantiate copies only the item, not the inactive root, so the clone has no parent,
            // is active and wakes its components; the returned system is the clone's glow child.
            return Object.Instantiate(item).GetComponentInChildren<ParticleSystem>();
        }

        [Fact]
        public void UpgradeGlowFollowsItsStrengthAndRedrawsWhenChanged()
        {
            using var s = new Started();
            // The strength has to be set before the drop, because the first assertion checks the
            // value applied when the item wakes.
            Plugin.GlowStrength.Value = 2f;
            // Level 5 over a max of 3: the game's intensity 2, doubled; the rate started at 10.
            ParticleSystem glow = DropGlowingItem(5);
            // 40 is the starting rate of 10 times the intensity of 2 times the strength of 2.
            Assert.Equal(40f, glow.emission.rateOverTimeMultiplier, 3);
            Plugin.GlowStrength.Value = 0.5f;
            // Changing only the setting redraws the live glow: 10 × 2 × 0.5 gives 10, with no new
            // drop needed.
            Assert.Equal(10f, glow.emission.rateOverTimeMultiplier, 3);
            Plugin.GlowEnabled.Value = false;
            // With the feature off the rate falls back to the game's own value, 10 × 2 = 20,
            // without the strength factor.
            Assert.Equal(20f, glow.emission.rateOverTimeMultiplier, 3);
            // At or below the max level there is no glow to scale.
            Plugin.GlowEnabled.Value = true;
            // Quality 3 equals the maximum, so the multiplier stays at 0 whatever the strength.
            Assert.Equal(0f, DropGlowingItem(3).emission.rateOverTimeMultiplier, 3);
        }

        [Fact]
        public void UpgradedWeaponHiddenAndShownAgainKeepsTheSetGlow()
        {
            using var s = new Started();
            Plugin.GlowStrength.Value = 2f;
            ParticleSystem glow = DropGlowingItem(5);
            GameObject weapon = glow.transform.parent.gameObject;
            // Deactivating and reactivating the weapon runs its enable path again; the assertion
            // checks that this path does not reset the rate to the unscaled 20.
            weapon.SetActive(false);
            weapon.SetActive(true);
            // The expected value is still 10 × 2 × 2.
            Assert.Equal(40f, glow.emission.rateOverTimeMultiplier, 3);
        }

        // An effect list whose one prefab has particles and a light, built asleep.
        private static EffectList Effect()
        {
            // The inactive root keeps the prefab asleep and out of FindObjectsOfType, so Made
            // reports only the copies an effect spawns.
            var root = new GameObject("effects");
            root.SetActive(false);
            // The prefab carries a Light as well as particles, so the dimmer's brightness can be
            // checked on the light's intensity.
            var prefab = new GameObject("vfx", typeof(ParticleSystem), typeof(Light));
            prefab.transform.SetParent(root.transform);
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
        }

        // The live effects made since the last call.
        private readonly System.Collections.Generic.HashSet<ParticleSystem> seen = new();
        /// <summary>
        /// HashSet.Add returns false for an object already stored, so the filter keeps only systems
        /// not seen by an earlier call; FindObjectsOfType skips inactive objects, so prefabs under
        /// sleeping roots never appear.
        /// </summary>
        private ParticleSystem[] Made() => Object.FindObjectsOfType<ParticleSystem>().Where(seen.Add).ToArray();

        private static T Creature<T>(string name) where T : Character
        {
            // Every creature shares the same kind of hit effect, so each hit on it spawns exactly
            // one new particle system for Made to find.
            var creature = new GameObject(name).AddComponent<T>();
            creature.m_hitEffects = Effect();
            return creature;
        }

        private static void HitBy(Character target, Character attacker)
        {
            // A single point of slash damage is enough to play the hit effect; the amount itself
            // is never checked.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 1f } };
            // A null attacker is passed in some tests to stand for a hit with no known source.
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static void Dimming(float opacity, float brightness, float size)
        {
            // The three values are set together because every dimming test checks colour, size and
            // light from one call.
            Plugin.DimOpacity.Value = opacity;
            Plugin.DimBrightness.Value = brightness;
            Plugin.DimSize.Value = size;
        }

        [Fact]
        public void CombatEffectsOnCreaturesAreDimmedAndOnPlayersOnlyWhenAsked()
        {
            using var s = new Started();
            // Brightness 0.8 against an opacity and size of 0.5 keeps the colour channels apart
            // from the alpha in the assertion below.
            Dimming(0.5f, 0.8f, 0.5f);
            Player player = Creature<Player>("Player");
            Character boar = Creature<Character>("Boar");
            // A player hitting a creature counts as a creature hit, the case dimmed by default.
            HitBy(boar, player);
            ParticleSystem burst = Assert.Single(Made());
            // From a white start the colour channels become the brightness 0.8 and the alpha
            // becomes the opacity 0.5.
            Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 0.5f), burst.main.startColor.color);
            Assert.Equal(0.5f, burst.main.startSizeMultiplier, 3);
            // The light starts at Unity's default of 1 and ends at 0.4, which is 0.8 times 0.5;
            // opacity and size are both 0.5 here, so this assertion does not tell which of them is
            // used.
            Assert.Equal(0.4f, burst.GetComponent<Light>().intensity, 3);
            // A hit on a player stays as the game makes it until the players' setting is on.
            HitBy(player, boar);
            // With the players' setting at its default, the burst from a hit on the player keeps
            // its white start colour.
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            Plugin.DimOnPlayers.Value = true;
            HitBy(player, boar);
            // Once the players' setting is on, the next hit on the player gets the opacity of 0.5
            // as its alpha.
            Assert.Equal(0.5f, Assert.Single(Made()).main.startColor.color.a, 3);
        }

        [Fact]
        public void CombatEffectsStayWhenTheDimmerIsOffOrItsSourceIsOff()
        {
            using var s = new Started();
            Dimming(0.5f, 0.5f, 0.5f);
            // Turning off creature hits while the dimmer stays on checks that each source has its
            // own switch.
            Plugin.DimCreatureHits.Value = false;
            Character boar = Creature<Character>("Boar");
            // A hit with no attacker on a creature is still a creature hit, so with that setting
            // off its burst stays white.
            HitBy(boar, null);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            // A burning tick is a status effect, dimmed by its own setting.
            var burning = ScriptableObject.CreateInstance<SE_Burning>();
            burning.name = "Burning";
            burning.m_tickEffect = Effect();
            // The status effect is added to the boar's own manager; one update of a second lets
            // the burning tick, which plays its tick effect and deals a hit.
            boar.GetSEMan().AddStatusEffect(burning);
            boar.GetSEMan().Update(1f);
            // The tick's burst is dimmed; the hit it deals is a creature hit, left alone.
            ParticleSystem[] made = Made();
            // Index 0 is taken to be the tick's burst and index 1 the burst from the hit it deals,
            // as the comment above says; the alpha 0.5 shows that the status-effect setting
            // applied.
            Assert.Equal(0.5f, made[0].main.startColor.color.a, 3);
            Assert.Equal(Color.white, made[1].main.startColor.color);
            // The master switch turns off every source at once, including the status-effect one
            // that dimmed the tick just above.
            Plugin.DimEnabled.Value = false;
            boar.GetSEMan().Update(1f);
            // All outputs from the second tick, the tick burst and the hit burst alike, must stay
            // white.
            Assert.All(Made(), p => Assert.Equal(Color.white, p.main.startColor.color));
        }

        [Fact]
        public void AreaImpactsAreDimmedOnlyWhenAPlayerCausedThem()
        {
            using var s = new Started();
            Dimming(0.5f, 0.5f, 0.5f);
            Player player = Creature<Player>("Player");
            Character troll = Creature<Character>("Troll");
            // The box collider gives the area effect something to enter, without needing physics.
            var wall = new GameObject("wall", typeof(BoxCollider));
            foreach (Character owner in new[] { player, troll })
            {
                var blast = new GameObject("blast").AddComponent<Aoe>();
                blast.m_hitEffects = Effect();
                // Setup records the owner, which is what decides whether the impact is dimmed.
                blast.Setup(owner);
                // OnTriggerEnter is called directly with the wall's collider to make the area
                // effect play its hit effect once.
                blast.OnTriggerEnter(wall.GetComponent<BoxCollider>());
            }
            ParticleSystem[] made = Made();
            // The loop ran the player first, so the first new system has the dimmed alpha and the
            // second, caused by the troll, stays white.
            Assert.Equal(0.5f, made[0].main.startColor.color.a, 3);
            Assert.Equal(Color.white, made[1].main.startColor.color);
        }

        [Fact]
        public void CombatEffectsStayWhenTheDimmerModIsInstalled()
        {
            // The string passed to Started stands for another plugin being present; with it the
            // dimmer must leave effects alone and log a warning naming that plugin.
            using var s = new Started("wheeze.valheim.dimmercombatparticleeffects");
            Dimming(0.5f, 0.5f, 0.5f);
            HitBy(Creature<Character>("Boar"), null);
            Assert.Equal(Color.white, Assert.Single(Made()).main.startColor.color);
            // The warning lines come from the log the scope records, filtered by level.
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.Contains("Dimmer Combat Particle Effects"));
        }

        [Fact]
        public void TreeDustIsThinnedOnlyForTreesAndLogs()
        {
            using var s = new Started();
            // A quarter strength scales both the particle cap and the emission rate of tree hits.
            Plugin.QolTreeDust.Value = 0.25f;
            var tree = new GameObject("Beech").AddComponent<TreeBase>();
            tree.m_hitEffect = Effect();
            tree.Damage(new HitData { m_damage = new HitData.DamageTypes { m_chop = 1f } });
            ParticleSystem dust = Assert.Single(Made());
            // 250 is Unity's default cap of 1000 particles times 0.25.
            Assert.Equal(250, dust.main.maxParticles);
            // 2.5 is the default emission rate of 10 per second times 0.25.
            Assert.Equal(2.5f, dust.emission.rateOverTimeMultiplier, 3);
            // A log's fall into something is thinned too; the same effect elsewhere is not.
            var log = new GameObject("Log", typeof(TreeLog)).AddComponent<ImpactEffect>();
            log.m_hitEffect = Effect();
            // OnCollisionEnter is private, so the Call helper invokes it by name with a null
            // collision.
            log.Call("OnCollisionEnter", new object[] { null });
            Assert.Equal(250, Assert.Single(Made()).main.maxParticles);
            var rock = new GameObject("Rock").AddComponent<ImpactEffect>();
            rock.m_hitEffect = Effect();
            rock.Call("OnCollisionEnter", new object[] { null });
            Assert.Equal(1000, Assert.Single(Made()).main.maxParticles);
            // At zero the dust is switched off altogether.
            Plugin.QolTreeDust.Value = 0f;
            // An empty HitData is enough because only the hit effect is looked at, not the damage.
            tree.Damage(new HitData());
            ParticleSystem off = Assert.Single(Made());
            // At zero the emitter is disabled and the system is stopped, instead of being set to a
            // rate of zero.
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
            // Without setting the dust value, its default must leave the cap at Unity's 1000.
            Assert.Equal(1000, Assert.Single(Made()).main.maxParticles);
        }

        // The local player, standing at the origin facing +z.
        private static Player LocalPlayer()
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            // OnSpawned with false makes this the local player that hover text, status effects and
            // comfort checks are measured from.
            player.OnSpawned(false);
            return player;
        }

        // The hud with its hover text and status effect list.
        private static Hud MakeHud()
        {
            var root = new GameObject("hud", typeof(RectTransform));
            var hud = root.AddComponent<Hud>();
            // The hover text is a TextMeshProUGUI so tests can read the exact string that was set
            // on it.
            hud.m_hoverName = new GameObject("hover", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            // The font asset gets a texture and material so the text component has a font to draw
            // with when its text changes.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.atlasTexture = new Texture2D();
            font.material = new Material { mainTexture = font.atlasTexture };
            hud.m_hoverName.font = font;
            hud.m_hoverName.fontSharedMaterial = font.material;
            // Status effect icons are placed under this root, so its first child is the icon of
            // the first status effect.
            hud.m_statusEffectListRoot = new GameObject("effects", typeof(RectTransform)).GetComponent<RectTransform>();
            var template = new GameObject("template", typeof(RectTransform));
            // The template is inactive, so it is a prefab to copy and not an icon of its own.
            template.SetActive(false);
            // The template's child must be called Name, because NameShown looks up exactly that
            // child on each copied icon.
            new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(template.transform, false);
            hud.m_statusEffectTemplate = template.GetComponent<RectTransform>();
            return hud;
        }

        /// <summary>
        /// This reads only the first icon, so callers add one status effect before asking.
        /// </summary>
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
            // One frame lets the hud build its status icons, and with them the hook that hides the
            // name.
            s.Frames(1);
            Assert.False(NameShown(hud));
            // Turning the setting off takes effect on the next frame, with no need to add the
            // effect again.
            Plugin.StatusEffectNamesHidden.Value = false;
            s.Frames(1);
            Assert.True(NameShown(hud));
        }

        // A world with its network, the game, the text input and the hud, and the local player.
        private static (Player Player, Hud Hud) World()
        {
            // These objects are made before the player and hud because the hover, chest and
            // station features look them up when they run.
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
            // The player stands at the origin facing +z, so a point at z 2 lifted 1 m is the thing
            // in front of them that the hover looks at.
            go.transform.position = new Vector3(0f, 1f, 2f);
            Container chest = go.AddComponent<Container>();
            chest.m_name = "Chest";
            // Privacy is passed in so a private chest owned by someone else can be checked as
            // well.
            chest.m_privacy = privacy;
            return chest;
        }

        // Ctrl+N pressed for one frame.
        private static void PressNameKey(Started s)
        {
            // Both keys are held across one frame so the shortcut is seen as pressed during that
            // frame.
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.N, true);
            s.Frames(1);
            // The keys are released after the frame so a later frame does not see the shortcut
            // still held.
            Input.SetKey(KeyCode.N, false);
            Input.SetKey(KeyCode.LeftControl, false);
        }

        // The name key, and the name typed into the box it opens.
        private static void Name(Started s, string name)
        {
            PressNameKey(s);
            // The text box opening is the proof that the key was taken; the tests for the off and
            // private cases assert the opposite.
            Assert.True(TextInput.IsVisible());
            // OnEnter hands the typed text over as if the player had confirmed the box; a further
            // frame then redraws the hover.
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
            // Before any name is given, the hover keeps the chest's own text and adds a line for
            // the Ctrl + N key.
            Assert.Equal("Chest ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open\n[<color=yellow><b>Ctrl + N</b></color>] Name",
                hud.m_hoverName.text);
            // Traced: the first 32 characters are "  Iron <b>bars</b>\nand more ore ", the angle
            // brackets are dropped, leaving "bbars/b", the line break becomes a space and the trim
            // removes the spaces at both ends.
            Name(s, "  Iron <b>bars</b>\nand more ore than fits in a name ");
            // The box takes 32 characters; tags and line breaks go, the ends are trimmed.
            Assert.StartsWith("Iron bbars/b and more ore ( $piece_container_empty )", hud.m_hoverName.text);
            // An empty name clears the one given, so the hover goes back to the chest's own name.
            Name(s, "");
            Assert.StartsWith("Chest ( ", hud.m_hoverName.text);
        }

        [Fact]
        public void PrivateChestOfAnotherIsNeitherNamedNorShown()
        {
            using var s = new Started();
            var (_, hud) = World();
            // The chest is private and given a creator, which the test treats as another player's
            // chest.
            Chest(Container.PrivacySetting.Private).GetComponent<Piece>().SetCreator(12345L);
            PressNameKey(s);
            // The key must not open the text box, and the hover must not offer the key.
            Assert.False(TextInput.IsVisible());
            Assert.DoesNotContain("Name", hud.m_hoverName.text);
        }

        [Fact]
        public void ChestNamesOffLeavesTheKeyUnused()
        {
            using var s = new Started();
            var (_, hud) = World();
            // With chest names off the key is neither shown in the hover nor acted on.
            Plugin.ChestNamesEnabled.Value = false;
            Chest();
            PressNameKey(s);
            Assert.False(TextInput.IsVisible());
            Assert.DoesNotContain("Name", hud.m_hoverName.text);
        }

        private static ItemDrop.ItemData Item(string name, int stack)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            // The large stack size lets 2500 coins sit in one slot, as one entry with one count.
            item.m_shared.m_maxStackSize = 10000;
            // Each item needs an icon because the contents row shows icons with counts under them.
            item.m_shared.m_icons = new[] { new Sprite() };
            return item;
        }

        [Fact]
        public void HoveredChestShowsItsContentsMostFirst()
        {
            using var s = new Started();
            var (_, hud) = World();
            // Two icons at most, so a third kind of item becomes the "+1 more" entry.
            Plugin.ChestIconCount.Value = 2;
            Inventory inventory = Chest().GetInventory();
            s.Frames(1);
            // An empty chest gets no contents row at all.
            Assert.Null(hud.m_hoverName.transform.Find("PotatoChestContents"));
            inventory.AddItem(Item("Wood", 20), new Vector2i(0, 0));
            inventory.AddItem(Item("Stone", 5), new Vector2i(1, 0));
            inventory.AddItem(Item("Wood", 10), new Vector2i(2, 0));
            // The four stacks add up to three kinds: Coins 2500, Wood 20 + 10 = 30 and Stone 5.
            inventory.AddItem(Item("Coins", 2500), new Vector2i(3, 0));
            s.Frames(1);
            // No errors may be logged while the row is built.
            Assert.Empty(s.Lines(LogLevel.Error));
            Transform row = hud.m_hoverName.transform.Find("PotatoChestContents");
            Assert.True(row.gameObject.activeSelf);
            string[] counts = row.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
            // Sorted by amount, Coins is shown as 2.5k and Wood as 30; Stone is left out and
            // counted in "+1 more".
            Assert.Equal(new[] { "2.5k", "30", "+1 more" }, counts);
            // Looking away hides the row.
            Player.m_localPlayer.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            // Turning the player by 180 degrees puts the chest behind them, so nothing is hovered
            // and the row is hidden, not destroyed.
            s.Frames(1);
            Assert.False(row.gameObject.activeSelf);
        }

        // An item prefab, asleep, and one of it in the player's hands.
        private static ItemDrop Prefab(string name)
        {
            var root = new GameObject("items");
            root.SetActive(false);
            var drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.transform.SetParent(root.transform);
            drop.m_itemData.m_shared.m_name = name;
            // The item points back at its own object as its drop prefab, so stations that look up
            // items by prefab find it.
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        // A station two metres ahead, set up by the caller before it wakes.
        private static T Station<T>(string name, System.Action<T> setup) where T : MonoBehaviour
        {
            var go = new GameObject(name, typeof(ZNetView));
            // The object stays inactive until the caller's setup has run, so the station wakes
            // with its conversions and fuel already set.
            go.SetActive(false);
            go.transform.position = new Vector3(0f, 1f, 2f);
            T station = go.AddComponent<T>();
            setup(station);
            // Activating here is what runs the station's start-up code, after the setup.
            go.SetActive(true);
            return station;
        }

        private static Smelter Kiln(Player player, int ores)
        {
            ItemDrop ore = Prefab("Copper ore"), coal = Prefab("Coal");
            Smelter smelter = Station<Smelter>("smelter", k =>
            {
                var add = new GameObject("add_ore").AddComponent<Switch>();
                add.transform.SetParent(k.transform, false);
                // The add-ore switch is a child of the smelter so the hover on it reports the
                // smelter's state.
                k.m_addOreSwitch = add;
                k.m_fuelItem = coal;
                k.m_secPerProduct = 30f;
                // 30 s a bar and 2 coal a bar are the numbers the timer assertions are built on.
                k.m_fuelPerProduct = 2;
                k.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = Prefab("Copper") });
            });
            // Each call puts one ore in the queue, so the count 3 shows as 3/10 in the hover.
            for (int i = 0; i < ores; i++) smelter.OnAddOre(player, ore.m_itemData);
            // Four coal are added in every case, which is enough for two bars.
            for (int i = 0; i < 4; i++) smelter.OnAddFuel(player, coal.m_itemData);
            return smelter;
        }

        [Fact]
        public void StationTimersShowWhenSmeltingBrewingAndCookingAreDone()
        {
            using var s = new Started();
            var (player, hud) = World();
            Smelter smelter = Kiln(player, 3);
            // Two bars of fuel take 1:00, shorter than the 1:30 for three bars, which is why the
            // coal line says it runs out first.
            s.Frames(1);
            // 30 s a bar, three queued; 4 coal at 2 a bar lasts two bars.
            Assert.Equal("Smelter (3/10)\nNext in 0:30, all done in 1:30\nCoal lasts 1:00, runs out first\n[<color=yellow><b>$KEY_Use</b></color>] Add ore",
                hud.m_hoverName.text);
            // A windmill without wind says so.
            smelter.m_windmill = smelter.gameObject.AddComponent<Windmill>();
            // Setting the static wind intensity to 0 leaves a smelter with a windmill unable to
            // run, which the hover reports.
            Windmill.s_windIntensity = 0f;
            s.Frames(1);
            Assert.Contains("\nNo wind\n", hud.m_hoverName.text);
            // The smelter is destroyed so the fermenter, placed at the same spot, is the only
            // thing hovered next.
            Object.Destroy(smelter.gameObject);

            ItemDrop honey = Prefab("Mead base");
            Fermenter fermenter = Station<Fermenter>("fermenter", f => f.m_conversion.Add(new Fermenter.ItemConversion { m_from = honey, m_to = Prefab("Mead") }));
            // The collider placed 3 m above the fermenter is there so the station has something
            // overhead.
            new GameObject("roof", typeof(BoxCollider)).transform.position = new Vector3(0f, 5f, 2f);
            fermenter.UseItem(player, honey.m_itemData);
            // Two frames are stepped before the hover shows the fermenting state.
            s.Frames(2);
            // 40:00 is the remaining fermenting time of 2400 seconds, in minutes and seconds.
            Assert.Equal("Fermenter ( Fermenting )\nReady in 40:00\n[<color=yellow><b>$KEY_Use</b></color>] Add", hud.m_hoverName.text);
            Object.Destroy(fermenter.gameObject);

            ItemDrop raw = Prefab("Raw meat"), fuel = Prefab("Wood");
            CookingStation grill = Station<CookingStation>("grill", c =>
            {
                c.m_slots = new Transform[2];
                c.m_requireFire = false;
                c.m_useFuel = true;
                c.m_fuelItem = fuel;
                c.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = Prefab("Cooked meat"), m_cookTime = 25f });
            });
            // The fuel goes in before the meat, so the grill has fuel when cooking starts.
            grill.UseItem(player, fuel.m_itemData);
            grill.UseItem(player, raw.m_itemData);
            s.Frames(1);
            // The meat's 25 s cook time shows as 0:25.
            Assert.Equal("Cooking station\nRaw meat done in 0:25\n[<color=yellow><b>$KEY_Use</b></color>] Cook", hud.m_hoverName.text);
        }

        [Fact]
        public void StationTimersOffLeaveTheHoverAsTheGameHasIt()
        {
            using var s = new Started();
            var (player, hud) = World();
            Plugin.StationTimersEnabled.Value = false;
            Kiln(player, 3);
            s.Frames(1);
            // With timers off the hover is only the count and the use line, the game's text with
            // nothing added.
            Assert.Equal("Smelter (3/10)\n[<color=yellow><b>$KEY_Use</b></color>] Add ore", hud.m_hoverName.text);
        }

        // A comfort piece prefab, asleep, or placed live where given.
        private static Piece ComfortPiece(string name, Piece.ComfortGroup group, int comfort, Vector3? at = null)
        {
            var go = new GameObject(name);
            // With no position the piece stays asleep as a prefab for the hammer; with one it is
            // placed live and counts as standing nearby.
            if (at == null) go.SetActive(false);
            else go.transform.position = at.Value;
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_comfortGroup = group;
            piece.m_comfort = comfort;
            return piece;
        }

        // The hammer in the player's hand and in the item database, offering the pieces; the player
        // knows those named.
        private static void Hammer(Player player, Piece[] pieces, params string[] known)
        {
            ItemDrop hammer = Prefab("Hammer");
            hammer.m_itemData.m_shared.m_buildPieces = new PieceTable
            {
                m_pieces = pieces.Select(p => p.gameObject).ToList(),
                m_availablePieces = pieces.ToList()
            };
            // The database is filled while inactive and woken afterwards, so it wakes with the
            // hammer and the Resting status effect already in its lists.
            var db = new GameObject("ObjectDB");
            db.SetActive(false);
            ObjectDB objects = db.AddComponent<ObjectDB>();
            objects.m_items.Add(hammer.gameObject);
            var resting = ScriptableObject.CreateInstance<SE_Rested>();
            resting.name = "Resting";
            objects.m_StatusEffects.Add(resting);
            db.SetActive(true);
            // Putting the hammer in the right hand is what marks the player as holding a build
            // tool.
            player.m_rightItem = hammer.m_itemData;
            // Only the names passed in become known recipes; other pieces count as not yet
            // unlocked.
            foreach (string name in known) player.AddKnownRecipe(new Recipe { m_item = Prefab(name) });
        }

        // The build menu with two tabs, on the hud.
        private static BuildUi BuildMenu(Hud hud)
        {
            var go = new GameObject("BuildUi", typeof(RectTransform));
            // The menu is assembled inactive and woken at the end, so its start-up code sees the
            // tabs, roots and tag prefab.
            go.SetActive(false);
            BuildUi ui = go.AddComponent<BuildUi>();
            ui.m_tabContainer = new GameObject("tabs", typeof(RectTransform)).GetComponent<RectTransform>();
            ui.m_tabHandler = go.AddComponent<TabHandler>();
            for (int i = 0; i < 2; i++)
            {
                var tab = new GameObject("tab" + i, typeof(RectTransform), typeof(Button));
                tab.transform.SetParent(ui.m_tabContainer, false);
                new GameObject("label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(tab.transform, false);
                // Two tabs are made, so a comfort tab added by the plugin becomes the third child,
                // at index 2.
                ui.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tab.GetComponent<Button>() });
            }
            ui.m_pieceButtonRoot = new GameObject("pieces", typeof(RectTransform)).GetComponent<RectTransform>();
            ui.m_tagRoot = new GameObject("tagRoot", typeof(RectTransform)).GetComponent<RectTransform>();
            ui.m_tagPrefab = new GameObject("tag", typeof(RectTransform), typeof(Button));
            // The tag prefab is inactive so copies of it are the only tags the tests read.
            ui.m_tagPrefab.SetActive(false);
            new GameObject("label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(ui.m_tagPrefab.transform, false);
            go.SetActive(true);
            hud.m_buildUi = ui;
            return ui;
        }

        [Fact]
        public void ComfortTabListsComfortPiecesByGroupAndTicksWhatIsNearby()
        {
            using var s = new Started();
            var (player, hud) = World();
            Piece campfire = ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1), hearth = ComfortPiece("Hearth", Piece.ComfortGroup.Fire, 2),
                bed = ComfortPiece("Bed", Piece.ComfortGroup.Bed, 1), wall = ComfortPiece("Wall", Piece.ComfortGroup.None, 0);
            Hammer(player, new[] { campfire, wall, bed, hearth });
            // The only live piece is a campfire 3 m from the player; everything else is a prefab.
            ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1, new Vector3(3f, 0f, 0f));
            BuildUi ui = BuildMenu(hud);
            s.Frames(1);
            // Index 2 is the tab added after the two built in BuildMenu.
            Transform tab = ui.m_tabContainer.GetChild(2);
            Assert.Equal("Comfort", tab.GetComponentInChildren<TMP_Text>().text);
            // Clicking goes through the button's onClick, the same path a player's click takes.
            tab.GetComponent<Button>().onClick.Invoke();
            s.Frames(2);
            BuildUiPieceButton[] buttons = ui.m_pieceButtonRoot.GetComponentsInChildren<BuildUiPieceButton>();
            // The wall has no comfort group and is left out; the fires come first, the hearth (2)
            // ahead of the campfire (1), then the bed.
            Assert.Equal(new[] { "Hearth", "Campfire", "Bed" }, buttons.Select(b => b.Piece.m_name));
            // Only the campfire stands nearby, and it is what counts for fires.
            Assert.Null(buttons[0].transform.Find("EvleNo_ComfortCheck"));
            // Only the campfire's button gets the check, because a campfire stands nearby; the
            // hearth's has none.
            Transform check = buttons[1].transform.Find("EvleNo_ComfortCheck");
            Assert.True(check.gameObject.activeSelf);
            Assert.Equal(new Color(0.45f, 0.95f, 0.45f), check.GetComponentInChildren<Image>().color);
            // Fires get a green "+1" because the nearby campfire gives one; Beds has no such piece
            // nearby and stays plain.
            Assert.Equal(new[] { "<color=#7CFC7C>Fires +1</color>", "Beds" },
                ui.m_tagRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            // A tag shows its group alone.
            ui.m_tagRoot.GetChild(1).GetComponent<Button>().onClick.Invoke();
            // The tag clicked just above is the second one, Beds, so only the bed is listed.
            Assert.Equal(new[] { "Bed" }, ui.m_pieceButtonRoot.GetComponentsInChildren<BuildUiPieceButton>().Select(b => b.Piece.m_name));
            // Choosing the hearth says what it would add over the campfire.
            hud.m_pieceDescription = hud.m_hoverName;
            // SetupPieceInfo is private and called by name with the hearth as the chosen piece.
            hud.Call("SetupPieceInfo", hearth);
            // The hearth's 2 over the campfire's 1 gives the "+1 more" in the text.
            Assert.EndsWith("\n\n<color=#ffb347>Comfort +2</color> (Fires: only the best one nearby counts)\nCampfire counts here now: <color=#7CFC7C>+1 more</color> with this one.",
                hud.m_pieceDescription.text);
        }

        [Fact]
        public void ComfortTabOffLeavesTheBuildMenuAlone()
        {
            using var s = new Started();
            var (player, hud) = World();
            // With the setting off the menu keeps its own two tabs and its handler gets no third.
            Plugin.ComfortTab.Value = false;
            BuildUi ui = BuildMenu(hud);
            Assert.Equal(2, ui.m_tabContainer.childCount);
            Assert.Equal(2, ui.m_tabHandler.m_tabs.Count);
        }

        [Fact]
        public void RestingStartsWithAComfortMessageOncePerCooldown()
        {
            using var s = new Started();
            var (player, _) = World();
            var messages = new GameObject("MessageHud").AddComponent<MessageHud>();
            Piece campfire = ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1), hearth = ComfortPiece("Hearth", Piece.ComfortGroup.Fire, 2),
                bed = ComfortPiece("Bed", Piece.ComfortGroup.Bed, 1), bench = ComfortPiece("Bench", Piece.ComfortGroup.Chair, 1);
            Hammer(player, new[] { campfire, hearth, bed, bench }, "Hearth", "Bed", "Bench");
            // The campfire is placed before the first frame, so the comfort is counted with it.
            ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1, new Vector3(3f, 0f, 0f));
            // Two suggestions at most, so the known bench is replaced by "...".
            Plugin.ComfortSuggestions.Value = 2;
            var roof = new GameObject("roof", typeof(BoxCollider));
            // A collider 4 m above the player makes a roof, so the player counts as sheltered and
            // resting starts.
            roof.transform.position = new Vector3(0f, 4f, 0f);
            s.Frames(1);
            // The same campfire reads 3 here under the roof and 2 in the command test without one;
            // the first suggestion is the hearth, which is known and replaces the campfire for +1.
            Assert.Equal((MessageHud.MessageType.TopLeft, "Comfort 3 (best so far 0, Comfort is King needs 20)\nTo raise it: +1 Hearth (instead of Campfire), +1 Bed, ... (/comfort lists all)"),
                Assert.Single(messages.m_shown));
            // Leaving the shelter and coming back within the cooldown says nothing more.
            roof.SetActive(false);
            // Leaving the shelter and entering it again within the cooldown must not add a second
            // message.
            s.Frames(1);
            roof.SetActive(true);
            s.Frames(1);
            Assert.Single(messages.m_shown);
            // With the cooldown at 0 the next entry into the shelter shows a message again.
            Plugin.ComfortMessageCooldown.Value = 0f;
            roof.SetActive(false);
            s.Frames(1);
            roof.SetActive(true);
            s.Frames(1);
            // The second message is counted alongside the first, which is still kept.
            Assert.Equal(2, messages.m_shown.Count);
        }

        [Fact]
        public void ComfortCommandListsWhatWouldRaiseComfort()
        {
            using var s = new Started();
            var (player, _) = World();
            Piece campfire = ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1), hearth = ComfortPiece("Hearth", Piece.ComfortGroup.Fire, 2),
                bed = ComfortPiece("Bed", Piece.ComfortGroup.Bed, 1);
            // Hearth is not in the known list, so it is counted among the pieces not yet unlocked.
            Hammer(player, new[] { campfire, hearth, bed }, "Campfire", "Bed");
            ComfortPiece("Campfire", Piece.ComfortGroup.Fire, 1, new Vector3(3f, 0f, 0f));
            Console console = new GameObject("Console").AddComponent<Console>();
            // The command runs through the console and its output lands in the chat buffer.
            console.TryRunCommand("comfort");
            // The hearth's 2 over the campfire's 1 gives the "1 more" from pieces not unlocked;
            // the bed is the only known piece that adds comfort within 10 m.
            Assert.Equal(new[]
            {
                "Comfort here 2, best so far 0 (Comfort is King needs 20).",
                "  You are not under a roof: pieces only count in a shelter.",
                "  With the pieces you know, the most you can reach is 4. Pieces you haven't unlocked yet add up to 1 more.",
                "  Within 10 m, add:",
                "    +1 Bed",
            }, console.m_chatBuffer);
        }

        [Fact]
        public void ComfortHelperInstalledTakesTheCommandAndMessage()
        {
            // With this plugin present the comfort command is never registered, so the console
            // answers as it does for any unknown command, and a warning names that plugin.
            using var s = new Started("com.koendertjh.comforthelper");
            var (player, _) = World();
            Console console = new GameObject("Console").AddComponent<Console>();
            console.TryRunCommand("comfort");
            Assert.Equal(new[] { "Unknown command: comfort" }, console.m_chatBuffer);
            Assert.Contains(s.Lines(LogLevel.Warning), l => l.Contains("ComfortHelper"));
        }

        // A window under the inventory's root, drawn, at a place from the screen's centre.
        private static RectTransform Window(Transform root, string name, Vector2 size, Vector2 at)
        {
            // The Image makes the window a drawn element on the canvas.
            var window = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            window.SetParent(root, false);
            window.sizeDelta = size;
            // The anchored position is measured from the centre of the root.
            window.anchoredPosition = at;
            return window;
        }

        // The inventory on an overlay canvas: the player's window with its slots, and a chest's
        // window drawn over them.
        private static (InventoryGui Gui, RectTransform Chest) Inventory()
        {
            var canvas = new GameObject("GUI", typeof(RectTransform)).AddComponent<Canvas>();
            // An overlay canvas maps pixels straight to the screen, the 1920x1080 named in the log
            // line.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.m_inventoryRoot = new GameObject("root", typeof(RectTransform)).GetComponent<RectTransform>();
            gui.m_inventoryRoot.SetParent(canvas.transform, false);
            // The root stretches over the whole canvas, so window positions are measured from the
            // screen's centre.
            gui.m_inventoryRoot.anchorMin = Vector2.zero;
            gui.m_inventoryRoot.anchorMax = Vector2.one;
            gui.m_inventoryRoot.sizeDelta = Vector2.zero;
            gui.m_player = Window(gui.m_inventoryRoot, "Player", new Vector2(600f, 300f), new Vector2(0f, -200f));
            gui.m_playerGrid = gui.m_player.gameObject.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_gridRoot = gui.m_player;
            var slot = new GameObject("slot", typeof(RectTransform));
            slot.SetActive(false);
            // Each slot is 64 by 64 pixels; the grid builds its slots from this inactive template.
            slot.GetComponent<RectTransform>().sizeDelta = new Vector2(64f, 64f);
            gui.m_playerGrid.m_elementPrefab = slot;
            // The chest's window is added after the player's, so it is drawn over it.
            RectTransform chest = Window(gui.m_inventoryRoot, "Chest", new Vector2(400f, 300f), new Vector2(0f, -150f));
            // Show opens the inventory with no container.
            gui.Show(null);
            return (gui, chest);
        }

        [Fact]
        public void WindowCoveringSlotsMovesOffThemAndBackWhenNoLongerInTheWay()
        {
            using var s = new Started();
            LocalPlayer();
            var (gui, chest) = Inventory();
            const string moved = "Inventory Slots Visibility: Chest covered slots of Player; moved Chest by 0, 136 px (screen 1920x1080)";
            // Start.Frame(0.3f) steps one frame; 0.3 is the value used every time the windows are
            // checked.
            s.Start.Frame(0.3f);
            // The shortest way off the slots that keeps it on screen: up by 136 px.
            Assert.Equal(new Vector2(0f, -14f), chest.anchoredPosition);
            Assert.Contains(moved, s.Lines(LogLevel.Info));
            // The player's window goes lower, out from under the chest's: the chest goes home.
            gui.m_player.anchoredPosition = new Vector2(0f, -400f);
            s.Start.Frame(0.3f);
            // Once the player's window lies lower, the chest returns to -150, the position it had
            // before it was moved.
            Assert.Equal(new Vector2(0f, -150f), chest.anchoredPosition);
            // Closing puts everything back; the same move again is not logged again.
            gui.m_player.anchoredPosition = new Vector2(0f, -200f);
            s.Start.Frame(0.3f);
            // Hide runs while the chest is moved again; it must return to -150 on closing.
            gui.Hide();
            s.Start.Frame(0.3f);
            Assert.Equal(new Vector2(0f, -150f), chest.anchoredPosition);
            gui.Show(null);
            s.Start.Frame(0.3f);
            // Opening again repeats the same 136 px move.
            Assert.Equal(new Vector2(0f, -14f), chest.anchoredPosition);
            // The second identical move must not log again, so exactly one info line is the one
            // for this move.
            Assert.Single(s.Lines(LogLevel.Info), moved);
        }

        [Fact]
        public void InventorySlotVisibilityOffMovesNothing()
        {
            using var s = new Started();
            LocalPlayer();
            Plugin.InventorySlotsVisibility.Value = false;
            var (_, chest) = Inventory();
            // With the feature off the chest stays at -150 even though it covers the slots.
            s.Start.Frame(0.3f);
            Assert.Equal(new Vector2(0f, -150f), chest.anchoredPosition);
        }

        [Fact]
        public void HammerMenuShowsWhatIsAffordableAsTheInventoryChanges()
        {
            using var s = new Started();
            var (player, hud) = World();
            ItemDrop wood = Prefab("Wood");
            Piece bench = ComfortPiece("Bench", Piece.ComfortGroup.Chair, 1);
            // The bench is put in the Misc category so it shows in the build menu's list.
            bench.m_category = Piece.PieceCategory.Misc;
            // It costs 4 wood, so it can only be built once the player has 4.
            bench.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } };
            Hammer(player, new[] { bench });
            BuildUi ui = BuildMenu(hud);
            s.Frames(1);
            Image icon = ui.m_pieceButtonRoot.GetComponentInChildren<BuildUiPieceButton>().m_icon;
            // Without wood the icon is not white, the game's look for something too expensive.
            Assert.NotEqual(Color.white, icon.color);
            player.GetInventory().AddItem(Item("Wood", 4));
            // After the wood is added the menu redraws on its own, without being opened again.
            s.Start.Frame(0.25f);
            Assert.Equal(Color.white, icon.color);
            // Off, the menu keeps what it showed when it was built.
            Plugin.QolLiveBuildMenu.Value = false;
            player.GetInventory().RemoveItem("Wood", 4);
            s.Start.Frame(0.25f);
            // With the live menu off, taking the wood away leaves the icon white as it was drawn.
            Assert.Equal(Color.white, icon.color);
        }

        // A creature with a mind, a health bar prefab on the enemy hud and the main camera at the
        // player's eyes.
        private static (Character Boar, EnemyHud Bars) Creatures(Vector3 at)
        {
            var camera = new GameObject("camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            // The camera is 1.6 m up at the origin, so creatures in front of the player are in
            // view.
            camera.transform.position = new Vector3(0f, 1.6f, 0f);
            EnemyHud bars = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            bars.m_hudRoot = new GameObject("bars");
            bars.m_baseHud = new GameObject("bar");
            bars.m_baseHud.SetActive(false);
            // A show time of 1 s after the creature was last hovered is what the off checks wait
            // out.
            bars.m_hoverShowDuration = 1f;
            var boar = new GameObject("Boar", typeof(ZNetView));
            boar.transform.position = at;
            boar.AddComponent<MonsterAI>();
            // The MonsterAI is added before Character so the character finds its AI when it wakes.
            return (boar.AddComponent<Character>(), bars);
        }

        /// <summary>
        /// Only the first bar is read, the only creature each test makes.
        /// </summary>
        private static bool BarShown(EnemyHud bars) => bars.m_hudRoot.transform.GetChild(0).gameObject.activeSelf;

        [Fact]
        public void AlertedEnemyKeepsItsHealthBarWithoutBeingLookedAt()
        {
            using var s = new Started();
            var (player, _) = World();
            var (boar, bars) = Creatures(new Vector3(0f, 0f, 8f));
            // Two frames of 0.5 let the bars settle; at 8 m and not alerted, no bar is shown.
            s.Start.Frame(0.5f);
            s.Start.Frame(0.5f);
            Assert.False(BarShown(bars));
            // Alerting the boar and setting the player as its target is what keeps the bar up
            // without the boar being looked at.
            boar.GetBaseAI().SetAlerted(true);
            ((MonsterAI)boar.GetBaseAI()).SetTarget(player);
            s.Start.Frame(0.5f);
            Assert.True(BarShown(bars));
            Plugin.QolCombatHealthBars.Value = false;
            s.Start.Frame(0.5f);
            // 0.5 + 0.6 = 1.1 s is more than the 1 s show time, so the bar goes away once the
            // setting is off.
            s.Start.Frame(0.6f);
            Assert.False(BarShown(bars));
        }

        [Fact]
        public void BuildToolStillShowsTheHealthBarOfTheCreatureInView()
        {
            using var s = new Started();
            var (player, _) = World();
            var (_, bars) = Creatures(new Vector3(0f, 0f, 3f));
            // A hammer with no pieces is enough to be a build tool in hand.
            Hammer(player, new Piece[0]);
            s.Start.Frame(0.5f);
            s.Start.Frame(0.5f);
            // With the build tool in hand the bar of the creature 3 m ahead is still shown.
            Assert.True(BarShown(bars));
            Plugin.QolBuildToolHealthBars.Value = false;
            s.Start.Frame(0.5f);
            s.Start.Frame(0.6f);
            Assert.False(BarShown(bars));
        }

        // A boar at the given distance ahead, its taming begun with the time left given.
        private static Character TamingBoar(float distance, float timeLeft)
        {
            var (boar, _) = Creatures(new Vector3(0f, 0f, distance));
            boar.m_name = "Boar";
            // The capsule's centre is raised 1 m so the creature has a collider at the height the
            // player looks from.
            boar.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
            // A taming time of 1000 s gives the percentages used below.
            boar.gameObject.AddComponent<Tameable>().m_tamingTime = 1000f;
            // The time left is written to the creature's networked data, where taming progress is
            // read from.
            boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, timeLeft);
            return boar;
        }

        [Fact]
        public void TamingProgressShowsForAnAnimalOutOfReach()
        {
            using var s = new Started();
            var (_, hud) = World();
            TamingBoar(8f, 750f);
            s.Frames(2);
            // 8 m is beyond reach, yet the hover shows (1000 - 750) / 1000 = 25%.
            Assert.Equal("Boar ( $hud_tameness 25%, $hud_tameness_inprogress )", hud.m_hoverName.text);
            Plugin.QolTamingHover.Value = false;
            s.Frames(2);
            // With the taming hover off, the boar out of reach shows no hover text at all.
            Assert.Equal("", hud.m_hoverName.text);
        }

        [Fact]
        public void TamingJustBegunShowsItsProgressUpClose()
        {
            using var s = new Started();
            var (_, hud) = World();
            TamingBoar(2f, 999.9f);
            s.Frames(2);
            // (1000 - 999.9) / 1000 is 0.01%, which is shown as 0%, yet the taming still shows as
            // in progress.
            Assert.Equal("Boar ( $hud_tameness 0%, $hud_tameness_inprogress )", hud.m_hoverName.text);
        }
    }
}
