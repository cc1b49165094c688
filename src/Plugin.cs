/*
 * Starts the mod under BepInEx. Awake reads the existing config file and binds every setting into
 * the static ConfigEntry fields that the feature classes read. It carries values over from older
 * section names and imports other mods' settings where none exist yet. It then applies Harmony
 * patch classes feature by feature, leaving a feature off with a warning when its standalone mod
 * is loaded. Epic Loot settings and patches exist only while Epic Loot is loaded. Patch and Run
 * make one failure disable only that feature, Update drives per-frame tombstone, chest and door
 * work, and OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EvleNo
{
    // BepInEx loads this plugin only after Jotunn, the hard dependency. Each soft-dependency
    // plugin is loaded first when present but is not required, and that order is what lets Awake
    // find those plugins in Chainloader.PluginInfos and switch the matching feature off. The
    // incompatibility entry makes BepInEx skip this plugin while that other plugin is installed.
    // NetworkCompatibility has Jotunn check on connect that both sides run this mod with matching
    // major and minor Version.
    [BepInPlugin(Id, "EvleNo", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(TombRetrieverId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SkillLossId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DimmerModId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("hansenbansen.doublebed", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.koendertjh.trophyassister", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.epiclootaddons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("valheim.epiclootprogressionfix")]
    [BepInDependency("org.bepinex.plugins.spearfishing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.DropMoreLoot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("item_stand_all_items", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.mods.betterWisps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.koendertjh.essenceforall", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.koendertjh.comforthelper", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("tastychickenlegs.BlastFurnaceTakesAll", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.mods.chainmanager", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("smoke_collision", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.epiclootstoragematerials", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.epiclootfixes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.enchantglowtoggle", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.shardexclusivity", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("welravan.valheim.epiclootstoragematerials", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("welravan.valheim.epiclootfixes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("welravan.valheim.enchantglowtoggle", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("welravan.valheim.shardexclusivity", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Also the Harmony id created in Awake, so OnDestroy's UnpatchSelf removes only patches
        // made under it. BepInEx names this plugin's config file after this id, so changing it
        // gives players a fresh file and leaves their old settings behind.
        public const string Id = "potato.tweaks";
        // Compared by NetworkCompatibility at minor strictness: a client and server that differ
        // only in the last number still connect.
        public const string Version = "1.5.17";
        // Checked near the end of Awake: when this plugin is loaded, tombstone retrieval is not
        // switched on and neither retrieval command is registered.
        private const string TombRetrieverId = "ryan.tombretriever";
        // Checked at the end of Awake: when this plugin is loaded, the death-loss and XP-gain
        // patches are skipped. The skill settings are still bound, so they keep their place in the
        // file.
        private const string SkillLossId = "Mirfin.SkillLoss";

        // Set first thing in Awake, so a class that logs through it before Awake runs sees null.
        internal static ManualLogSource Log;
        // Every setting below is bound in Awake and is null until then. Entries whose description
        // goes through Synced are admin-only in Jotunn's config sync, and the rest are personal to
        // each player's game.
        internal static ConfigEntry<bool> CameraEnabled;
        // Land zoom is a multiplier of the game's own limit, from 1 to 5. Ship zoom is an absolute
        // distance in meters, from 1 to 100.
        internal static ConfigEntry<float> ShipZoomDistance, LandZoomMultiplier;
        internal static ConfigEntry<bool> GlowEnabled;
        internal static ConfigEntry<float> GlowStrength;
        // DimEnabled gates the whole dimmer, the other flags pick which kinds of effect it
        // touches, and DimOnPlayers widens them to players. None of them matters while the
        // standalone dimmer mod is loaded, because the dimmer patches are then never applied.
        internal static ConfigEntry<bool> DimEnabled, DimStatus, DimCreatureHits, DimWeapons, DimImpacts, DimOnPlayers;
        internal static ConfigEntry<float> DimOpacity, DimBrightness, DimSize;
        internal static ConfigEntry<bool> BedEnabled, BedBlankets;
        // These trophy rules take effect only when Trophies.Patches are applied, which requires
        // the standalone trophy mod to be absent. The settings are bound either way.
        internal static ConfigEntry<bool> TrophyPity, TrophyFlatMode, TrophyOnlyMine, TrophyOnlyUncollected, TrophyShowChances,
            TrophyShowMissing, TrophySpoilerFree, TrophyNotify, TrophyShowProgress;
        // Growth values run from 0 to 2. Example: with growth 0.2, a 4% trophy becomes 4.8% after
        // one dry kill and 5.76% after two.
        internal static ConfigEntry<float> TrophyChanceMultiplier, TrophyGrowth, TrophyRareThreshold, TrophyRareGrowth, TrophyFlatBonus;
        internal static ConfigEntry<int> TrophyGuarantee, TrophyExtraKillsPerStar;
        internal static ConfigEntry<string> TrophyHidden;
        // The dimmer mod's id, also its soft dependency above. Awake uses
        // this id both to skip the settings import and to skip the dimmer patches.
        internal const string DimmerModId = "wheeze.valheim.dimmercombatparticleeffects";
        // Bound only when Epic Loot is loaded, so each of these stays null otherwise. Code that
        // reads them has to sit behind the same check, as EnableEpicLoot does.
        internal static ConfigEntry<bool> HideGlowing, HideEnchantEffects, HideLegendaryLooks, FasterChestLoading, ChestTrophies, ChestShardstones,
            LuckyLootMessage, EitrTooltip;
        internal static ConfigEntry<MessageHud.MessageType> LuckyLootPosition;
        internal static ConfigEntry<bool> DroppedItemsEnabled, ShipRemovalEnabled, TombEnabled;
        internal static ConfigEntry<float> DroppedItemLifetimeHours;
        internal static ConfigEntry<int> TombCooldownSeconds;
        // Bounty settings, bound only while Epic Loot is loaded, together with BountySpacing and
        // BountyExtraCopies below.
        internal static ConfigEntry<bool> BountyMainKillOnly, BountySpreadOut, BountyGuaranteedItem,
            BountyNormalScaling, BountyHealthBar;
        internal static ConfigEntry<float> BountySpacing;
        internal static ConfigEntry<int> BountyExtraCopies;
        // GameFixesEnabled and TidyConfigs are always bound. EpicLootFixesEnabled is bound only
        // with Epic Loot, and EnableEpicLoot reads it only on that path. The two fix switches are
        // read once in Awake, so a change waits for a restart.
        internal static ConfigEntry<bool> GameFixesEnabled, EpicLootFixesEnabled, TidyConfigs;
        internal static ConfigEntry<string> SmokeThroughPieces;
        internal static ConfigEntry<bool> QolNoAutoEquip, QolLiveBuildMenu, QolBuildToolHealthBars, QolCombatHealthBars,
            QolTamingHover, QolGraveSlots, QolAutoPickupKey, QolTamedCrops, QolSwimSpeed;
        internal static ConfigEntry<float> QolAttackerRange, QolTreeDust;
        internal static ConfigEntry<string> SmelterExcluded;
        internal static ConfigEntry<bool> BlastFurnaceTakesAll, CraftableChain;
        internal static ConfigEntry<float> WindmillSpeed, WindmillCapacity, WindmillOutput, WindmillMinWind;
        internal static ConfigEntry<float> SmelterOreCapacity, SmelterFuelCapacity, SmelterFuelPerProduct, SmelterOutput, SmelterSpeed,
            FermenterSpeed, FermenterOutput, StationRange, MapRevealRadius, CartHealthBonus, BoatHealthBonus, MapSailingRadius;
        internal static ConfigEntry<bool> FishSpears, FishHarpoons, FishBows, FishCrossbows;
        // Epic Loot only, like ChestMaterialsRange on the next line.
        internal static ConfigEntry<bool> ChestMaterialsEnabled, SacrificePerItem, DamageStacking, ShotNormalCost, ShotSummonLimit,
            ShardsIgnoreClashes, LuckyLootBirds;
        // ChestMaterialsRange is Epic Loot only. The three loot multipliers, ItemWeight and
        // PickupRangeSetting are always bound, though they act only once the loot patches are
        // applied.
        internal static ConfigEntry<float> ChestMaterialsRange, LootCreatures, LootResources, LootPickables, ItemWeight, PickupRangeSetting;
        internal static ConfigEntry<bool> ChestNamesEnabled, ChestContentsEnabled, DoorsCloseEnabled, StationTimersEnabled;
        // A KeyboardShortcut holds a main key plus modifier keys. The default is N with left
        // Control held.
        internal static ConfigEntry<KeyboardShortcut> ChestNameKey;
        internal static ConfigEntry<int> ChestIconSize, ChestIconCount;
        internal static ConfigEntry<float> DoorsCloseSeconds;
        internal static ConfigEntry<bool> LootTrophies, ItemsFloat;
        internal static ConfigEntry<string> LootNever, LootOnly, EssenceItems;
        internal static ConfigEntry<bool> EssenceForEveryone;
        internal static ConfigEntry<float> EssencePlayerRange;
        internal static ConfigEntry<float> ComfortMessageCooldown;
        internal static ConfigEntry<bool> ComfortTab, ComfortChecksEverywhere, ComfortHoverInfo, ComfortRestingMessage;
        internal static ConfigEntry<string> ComfortTabName;
        internal static ConfigEntry<int> ComfortSuggestions;
        internal static ConfigEntry<bool> RecycleEnabled, RecycleUpgrades, RecycleConfirmHotbar;
        internal static ConfigEntry<float> RecycleShare;
        // A single KeyCode, unlike ChestNameKey, so it names just the one key to hold. The default
        // is left Control.
        internal static ConfigEntry<KeyCode> RecycleKey;
        // Read by AttackCancel.cs; the option moved to another mod, so it is left unbound.
        internal static ConfigEntry<bool> AttackCancelEnabled;
        // Read when the game starts, so a change applies on the next start.
        internal static ConfigEntry<bool> TrayEnabled;
        internal static ConfigEntry<int> ItemStackSize;
        internal static ConfigEntry<bool> RowsEarlier, RowsThird, InventorySlotsVisibility, DeathMarkerButton;
        // The price runs from 1 to 100000 coins. RowsThirdBoss holds a world key, and an empty
        // string means no key is needed.
        internal static ConfigEntry<int> RowsThirdPrice;
        internal static ConfigEntry<string> RowsThirdBoss;
        // SleepShare is a percent from 1 to 100 and SleepInBed a head count from 1 to 10. Together
        // with SleepVoteMode they decide when the night is skipped.
        internal static ConfigEntry<int> SleepShare, SleepInBed;
        internal static ConfigEntry<bool> StatusEffectNamesHidden;
        internal static ConfigEntry<float> QolSneakSpeed;
        internal static ConfigEntry<float> WispRangePerLevel;
        internal static ConfigEntry<int> WispLevels, WispWispsPerLevel, WispSilverPerLevel, WispEitrPerLevel;
        internal static ConfigEntry<float> ItemStandMaxOffset, ItemStandMaxScale;
        // Enum-typed entries are written to the file by value name, so the file shows All,
        // Compatible or Vanilla here and AnyEmote, SittingOnly or BedsOnly for SleepVoteMode.
        internal static ConfigEntry<ItemStandItems> ItemStandMode;
        internal static ConfigEntry<string> ItemStandIds, ItemStandTransformations;
        internal static ConfigEntry<bool> ItemStandAdjust, ItemStandLegacy, ItemStandHide, ItemStandCloser;
        internal static ConfigEntry<SleepVotes> SleepVoteMode;
        // Created in Awake with Id and used by Patch and OnDestroy. HarmonyInstance holds the same
        // object so it can be reached from outside this class.
        private Harmony harmony;
        internal static Harmony HarmonyInstance;

        // Builds the description for a server-owned setting. The suffix tells players reading the
        // file or a config manager that the server's value applies, and IsAdminOnly is the flag
        // Jotunn uses to sync the entry from the server and lock it for non-admins. range may be
        // null for entries with no limits. SkillSettings.Bind receives this method as a delegate
        // so its entries are marked the same way.
        private static ConfigDescription Synced(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text + " [Synced with Server]", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        // The order matters. The file is read before any Bind, entries are bound before old values
        // are carried into them, ConfigLayout.Apply and the tidy step follow the last Bind, and
        // patching starts only once every setting exists. Several features read their entries
        // while they are being enabled.
        private void Awake()
        {
            Log = Logger;
            // Read before the first Bind because BepInEx saves the file whenever an entry is
            // bound, which would add every default. original therefore holds what the player had
            // on disk.
            var original = ConfigText.Read(Config.ConfigFilePath);
            // configured is the map that the carry-over calls and import checks consult. Its keys
            // take the form section|key, such as "5 - Trophies|Pity", and Awake treats a key found
            // here as a setting the player already has.
            var configured = ConfigLayout.WithAliases(original);

            // General section. The camera entries are personal, so they use a plain
            // ConfigDescription without the Synced marker.
            CameraEnabled = Config.Bind("1 - General", "Camera zoom", true,
                "Lets the camera zoom out farther, on land and on ships.");
            LandZoomMultiplier = Config.Bind("1 - General", "Camera zoom multiplier on land", 1.5f,
                new ConfigDescription("Multiplies the game's farthest camera zoom off ships (8 m). 1.5 = 12 m; 1 keeps the native limit.",
                    new AcceptableValueRange<float>(1f, 5f)));
            ShipZoomDistance = Config.Bind("1 - General", "Camera zoom distance on ships", 24f,
                new ConfigDescription("Farthest camera zoom in meters for the helmsman and passengers on a ship.", new AcceptableValueRange<float>(1f, 100f)));

            // Both dropped-item settings are Synced, so the server's choice holds for every
            // player.
            DroppedItemsEnabled = Config.Bind("4 - Items and loot", "Dropped items last longer", true,
                Synced("Use Dropped item lifetime hours instead of the game's 1 hour for dropped items."));
            // From 0.1 to 1000 hours, so the lifetime can also be set shorter than the game's own
            // hour.
            DroppedItemLifetimeHours = Config.Bind("4 - Items and loot", "Dropped item lifetime hours", 3f,
                Synced("Hours of world time a dropped item lasts before the game removes it. As in the game, an item inside a base, within 25 m of a player, in tar or part of a build stays. The game's own lifetime is 1 hour, which a night's sleep can skip at once.",
                    new AcceptableValueRange<float>(0.1f, 1000f)));

            // Synced, so one server setting decides for every player whether ships and carts can
            // be taken apart.
            ShipRemovalEnabled = Config.Bind("1 - General", "Ship and cart removal", true,
                Synced("Hold Ctrl and use the hammer's remove button to take apart a raft, karve, longship, drakkar or cart. The game's normal rules still apply: a workbench in range, no ward or no-build zone, nobody aboard a raft. Every material is refunded and the cargo drops in crates."));

            TombEnabled = Config.Bind("1 - General", "Tombstone retrieval", true,
                Synced("Players can type retrievetomb (or gettomb) in the F5 console, or /retrievetomb in chat, to bring their own tombstones to where they stand."));
            // From 0 to 3600 seconds. 0 is inside the range and turns the wait off instead of
            // being clamped up.
            TombCooldownSeconds = Config.Bind("1 - General", "Tombstone retrieval cooldown seconds", 10,
                Synced("Seconds a player must wait between retrievals. 0 turns the wait off.",
                    new AcceptableValueRange<int>(0, 3600)));

            // Bound whether or not the other skill mod is loaded. Only the two skill patches at
            // the end of Awake depend on that check.
            SkillSettings.Bind(Config, Synced);

            // The glow entries are not Synced, so they are personal. Their SettingChanged handlers
            // further down refresh the look at once instead of waiting for a restart.
            GlowEnabled = Config.Bind("2 - Visual effects", "Upgrade glow", true,
                "Use Upgrade glow strength for gear upgraded past its normal max level (the game makes such gear glow brighter with every extra level). Personal.");
            GlowStrength = Config.Bind("2 - Visual effects", "Upgrade glow strength", 1f,
                new ConfigDescription("Strength of that glow: its particles, colour and light. 1 = the game's normal glow, 0.5 = half, 0 = no glow at all, 2 = twice as strong. Personal.",
                new AcceptableValueRange<float>(0f, 2f)));
            QolTreeDust = Config.Bind("2 - Visual effects", "Tree-felling dust", 1f,
                new ConfigDescription("Dust and debris from trees and logs being hit, falling, landing and breaking. 1 = the game's normal amount, 0.5 = half, 0 = none. Sounds stay. Personal.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Opacity and brightness run from 0 to 1, while size has a floor of 0.1, so particles
            // can shrink to a tenth but never to nothing.
            DimEnabled = Config.Bind("2 - Visual effects", "Combat effects dimmer", true,
                "Make the particles that cover creatures in a fight fainter, so their attack wind-ups stay visible: set how much with Combat effects opacity, brightness and size (all 1 = the game's normal). Applies from the next hit. Personal.");
            DimOpacity = Config.Bind("2 - Visual effects", "Combat effects opacity", 1f,
                new ConfigDescription("1 = fully visible (the game's normal), 0.35 = faint, 0 = invisible. Personal.", new AcceptableValueRange<float>(0f, 1f)));
            DimBrightness = Config.Bind("2 - Visual effects", "Combat effects brightness", 1f,
                new ConfigDescription("1 = the game's normal, lower = darker. Personal.", new AcceptableValueRange<float>(0f, 1f)));
            DimSize = Config.Bind("2 - Visual effects", "Combat effects size", 1f,
                new ConfigDescription("1 = the game's normal, lower = smaller particles. Personal.", new AcceptableValueRange<float>(0.1f, 1f)));
            DimStatus = Config.Bind("2 - Visual effects", "Dim status effects on creatures", true,
                "The flames of a burning creature, frost and poison clouds and the burst on every damage tick. Personal.");
            DimCreatureHits = Config.Bind("2 - Visual effects", "Dim creature hit bursts", true,
                "Blood, sparks and the critical and sneak-attack bursts when a creature is hit. Personal.");
            DimWeapons = Config.Bind("2 - Visual effects", "Dim weapon impacts", true,
                "What a player's weapon throws off where it hits, elemental bursts included. Personal.");
            DimImpacts = Config.Bind("2 - Visual effects", "Dim projectile and area impacts", true,
                "Arrows, bolts, staff shots, bombs and area attacks from players where they hit. Personal.");
            DimOnPlayers = Config.Bind("2 - Visual effects", "Also dim effects on players", false,
                "Also dim status effects and hit bursts on players, yourself included. Personal.");

            // Checked once and reused. Every Epic Loot entry, import and patch below depends on
            // it, and the soft dependency makes Epic Loot load first when it is present.
            bool epicLootInstalled = Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");
            if (epicLootInstalled)
            {
                HideGlowing = Config.Bind("2 - Visual effects", "Hide Glowing enchantment", false,
                    "Hide the light and sparkles of Epic Loot's Glowing enchantment, on everyone. Only on your screen; the enchantment still works. Personal.");
                HideEnchantEffects = Config.Bind("2 - Visual effects", "Hide all enchantment effects", false,
                    "Hide every visual effect of Epic Loot enchantments and legendary items (auras, flames, sparkles), on everyone. Only on your screen. Personal.");
                HideLegendaryLooks = Config.Bind("2 - Visual effects", "Hide legendary looks", false,
                    "Show Epic Loot legendary items with their normal look instead of their special texture (like the blue Heimdall armor). Only on your screen. Personal.");
            }

            // Carries values from the older upgrade glow section into the new entries. This
            // follows the Bind calls because the entries have to exist before a value can go into
            // them.
            ConfigText.CarryOver(Config, configured, "7 - Upgrade glow", "Enabled", GlowEnabled);
            ConfigText.CarryOver(Config, configured, "7 - Upgrade glow", "Glow strength", GlowStrength);
            // The dimmer import runs only when the standalone dimmer mod isn't loaded, whose
            // settings then stay its own, and the opacity key is not yet in configured. It
            // therefore happens on the first launch that lacks this mod's dimmer settings.
            if (!Chainloader.PluginInfos.ContainsKey(DimmerModId) &&
                !configured.ContainsKey("2 - Visual effects|Combat effects opacity"))
                ConfigText.ImportDimmer(Config);

            // Runs on every launch with no configured check. It is handed a different config file
            // name and section from this plugin's own file.
            ConfigText.DropMoved(Config, "potato.fighter.cfg", "[2 - Combat]", "8 - Attack cancel", "Enabled");

            // Read once, further down, to decide whether GameFixes.Patches are applied at all.
            GameFixesEnabled = Config.Bind("1 - General", "Game bug fixes", true,
                "Fixes for bugs in Valheim: swings stopped by the deck of the ship you stand on, broken fuling shaman shields still blocking, plants that stop growing, buried ore veins losing support, berry bushes slow to regrow; also other mods' mining arrows and bolts that never dig (Warfare). Takes effect after a restart; keep it the same on the server and every player's game.");
            // Bound before ConfigLayout.Apply and read after it, as the comment at the tidy call
            // explains.
            TidyConfigs = Config.Bind("1 - General", "Tidy other mods config files", true,
                "At startup, fixes small things in other mods' config files that make them warn on every launch, without changing what they do: tabs in LetMeTameYou's tame list comments, and berry bushes listed twice in StarLevelSystem's location resets. Personal.");

            // Each Epic Loot entry sits behind epicLootInstalled, so without Epic Loot none of
            // these sections appears in the file.
            if (epicLootInstalled)
                EpicLootFixesEnabled = Config.Bind("9 - Epic Loot", "Enchantment fixes", true,
                    "Fixes for Epic Loot enchantments: Riches, Fire Rate, Noise, +Ranged Skills, Meads Cooldown, Indestructible, Bountiful Harvest, Quick Draw crossbow reload and Air Jump near the ground. Takes effect after a restart; keep it the same on the server and every player's game.");
            if (epicLootInstalled)
                FasterChestLoading = Config.Bind("9 - Epic Loot", "Faster chest loading", true,
                    "Epic Loot goes through every item of every loaded chest each time the game checks it for changes (once a second, more often with crafting-from-chests mods), even when nothing changed. On: it only does so when the chest's items really changed, with the same result. Personal.");
            if (epicLootInstalled)
            {
                // BountyHealthBar is the only personal entry in this block, and the others are
                // Synced.
                BountyMainKillOnly = Config.Bind("9 - Epic Loot", "Bounty complete on main target", true,
                    Synced("A bounty completes when its main target dies; its minions are optional. Off: Epic Loot's rule, every minion must die too."));
                BountySpreadOut = Config.Bind("9 - Epic Loot", "Bounties spread out", true,
                    Synced("Place each new bounty evenly across its biome's distance band, at least Bounty spacing from every open bounty and unopened treasure chest. Off: Epic Loot's own placement, where players' bounties pile onto the same few spots."));
                // From 0 to 5000 meters. With 0 no minimum distance is asked for.
                BountySpacing = Config.Bind("9 - Epic Loot", "Bounty spacing", 300f,
                    Synced("Meters a new bounty keeps from other open bounties and treasure chests, or as far as possible when no spot is that far.",
                        new AcceptableValueRange<float>(0, 5000)));
                // From 0 to 5 extra rolls. Worked example: with 2, one enchanted drop becomes
                // three, each with its own roll.
                BountyExtraCopies = Config.Bind("9 - Epic Loot", "Bounty extra enchanted copies", 1,
                    Synced("Each enchanted equipment drop from a bounty's main target is rolled again this many times, each copy with its own enchantments. 0 = Epic Loot's normal drops.",
                        new AcceptableValueRange<int>(0, 5)));
                BountyGuaranteedItem = Config.Bind("9 - Epic Loot", "Bounty guaranteed enchanted item", true,
                    Synced("A bounty's main target always drops at least one enchanted item from its own equipment loot."));
                BountyNormalScaling = Config.Bind("9 - Epic Loot", "Bounty normal star scaling", true,
                    Synced("With StarLevelSystem: bounty targets keep Epic Loot's extra health after reloading and scale with stars like ordinary creatures instead of bosses. Their boss health bar stays."));
                BountyHealthBar = Config.Bind("9 - Epic Loot", "Bounty overhead health bar", true,
                    "Show a small name and health bar above bounty targets, as on ordinary creatures, besides the boss bar at the top of the screen. Personal.");
            }

            // Quality-of-life settings, bound whatever they hold. QualityOfLife.Patches are
            // applied further down without any switch, so turning one of these off does not remove
            // a patch.
            QolNoAutoEquip = Config.Bind("4 - Items and loot", "No auto-equip on pickup", true,
                "Walking over a club, pickaxe or torch with empty hands doesn't put it in your hands. Personal.");
            QolLiveBuildMenu = Config.Bind("3 - Interface", "Live hammer menu", true,
                "Hammer piece icons update as you walk in and out of workbench or chest range, without reopening the menu. Personal.");
            QolBuildToolHealthBars = Config.Bind("3 - Interface", "Health bars with build tools", true,
                "Creature health bars still show while you hold the hammer, hoe or cultivator. Personal.");
            QolCombatHealthBars = Config.Bind("3 - Interface", "Combat health bars", true,
                "Alerted enemies and animals being tamed (or tamed) keep their health bars through mist, trees and buildings; the ground and rock still hide them. Personal.");
            // From 0 to 100 meters, and 0 is inside the range.
            QolAttackerRange = Config.Bind("3 - Interface", "Attacker health bar range", 15f,
                new ConfigDescription("An enemy attacking you within this many meters shows its health bar through anything. Personal.",
                    new AcceptableValueRange<float>(0, 100)));
            QolTamingHover = Config.Bind("3 - Interface", "Taming info at range", true,
                "See an animal's taming progress from health-bar range, and pet or rename big animals while standing beside them. Personal.");
            QolGraveSlots = Config.Bind("1 - General", "Tombstone items back in their slots", true,
                "Recovering your own tombstone returns every item to the slot it had when you died; items picked up since then move aside. Personal.");
            QolAutoPickupKey = Config.Bind("4 - Items and loot", "Auto-pickup key with Equipment & Quick Slots", true,
                "When a quick slot uses V, auto-pickup moves to ] (right bracket), so pressing V on an empty quick slot can't switch auto-pickup off. Read at startup. Personal.");
            InventorySlotsVisibility = Config.Bind("3 - Interface", "Inventory slot visibility", true,
                "No inventory slot stays hidden: when a window covers equipment, quick, quiver, backpack, chest or inventory-row slots, or pushes them past the screen edge, that window moves just enough to show them, at any screen size from 16:9 to 32:9 and any GUI scale. It moves back when no longer in the way, and each move is noted once in the log. Only looks again when the layout changes. Personal.");
            StatusEffectNamesHidden = Config.Bind("3 - Interface", "Hide status effect names", true,
                "Status effect icons stay where the game puts them, beside the minimap, but without their names (which get cut short). The time left, or the comfort level while resting, still shows on each icon. Personal.");
            QolTamedCrops = Config.Bind("1 - General", "Tamed animals spare crops", true,
                Synced("Your tamed animals walking through farm crops and planted bushes don't trample them. Wild animals and attacks still do damage."));
            // Synced, so swim speed follows the same rule for every player on the server.
            QolSwimSpeed = Config.Bind("1 - General", "Swim skill raises swim speed", true,
                Synced("Swimming speed rises with the Swim skill the way running speed rises with Run: up to +25% at level 100."));
            // A float percent from 0 to 150. Worked from the description's rule: at Sneak 100, 150
            // turns 2 m/s into 5 m/s.
            QolSneakSpeed = Config.Bind("1 - General", "Sneak skill raises sneak speed", 100f,
                Synced("Percent faster sneaking at Sneak level 100, rising with the skill: 100 = 2 m/s becomes 4 m/s, as fast as jogging but quiet; 50 = 3 m/s. Not while over-encumbered. 0 = off, the game's normal.",
                    new AcceptableValueRange<float>(0, 150)));

            // The capacity, fuel and speed multipliers run from 0.5 to 10, so they can halve a
            // station's numbers as well as raise them. BepInEx clamps a file value outside the
            // range, so 20 is read as 10.
            SmelterOreCapacity = Config.Bind("8 - Stations and building", "Smelter ore capacity", 1f,
                Synced("Multiplies how much ore (or wood, flax, sap...) smelter-type stations hold: smelter, blast furnace, charcoal kiln, eitr refinery, spinning wheel. Windmills have their own settings. 1 = the game's normal, 2 = twice as much. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            SmelterFuelCapacity = Config.Bind("8 - Stations and building", "Smelter fuel capacity", 1f,
                Synced("Multiplies how much fuel (coal, wood) these stations hold. 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            SmelterSpeed = Config.Bind("8 - Stations and building", "Smelter speed", 1f,
                Synced("Speeds up these stations: 2 = twice as fast. 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The lower limit is 0.1 rather than 0.5 because the fuel used is rounded and kept at
            // 1 or more where the game uses fuel.
            SmelterFuelPerProduct = Config.Bind("8 - Stations and building", "Smelter fuel per product", 1f,
                Synced("Multiplies the fuel used for each product, rounded and never below 1 where the game uses fuel: 0.5 makes the smelter use 1 coal per bar instead of 2. 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            // Output has a floor of 1, so this can only add products and never take any away.
            SmelterOutput = Config.Bind("8 - Stations and building", "Smelter output", 1f,
                Synced("Multiplies what each product gives: 2 = two bars per ore, 1.5 = a 50% chance of a second one. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // The default is 2, unlike the smelter defaults of 1, so windmills run twice as fast
            // until a player changes it.
            WindmillSpeed = Config.Bind("8 - Stations and building", "Windmill speed", 2f,
                Synced("Speeds up windmills grinding barley into flour: 2 = half the time. 1 = the game's normal. Applies as windmills load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            WindmillCapacity = Config.Bind("8 - Stations and building", "Windmill capacity", 1f,
                Synced("Multiplies how much barley a windmill holds. 1 = the game's normal. Applies as windmills load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            WindmillOutput = Config.Bind("8 - Stations and building", "Windmill output", 1f,
                Synced("Multiplies the flour each barley gives: 1.5 = a 50% chance of a second one. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // From 0 to 1, where 0 leaves the game's behaviour and 1 would mean full power however
            // calm the wind.
            WindmillMinWind = Config.Bind("8 - Stations and building", "Windmill minimum wind", 0f,
                Synced("The least power a windmill runs at, however calm the wind: 0.5 = never below half speed. Cover over the sails still slows it. 0 = the game's normal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The empty default excludes no station. One list covers both the smelter-type
            // settings and the windmill settings.
            SmelterExcluded = Config.Bind("8 - Stations and building", "Smelter excluded stations", "",
                Synced("Stations these settings leave alone, by prefab name, separated by commas: smelter, blastfurnace, charcoal_kiln, eitrrefinery, piece_spinningwheel, windmill (or a modded station's prefab name). A windmill listed here ignores the windmill settings too."));
            BlastFurnaceTakesAll = Config.Bind("8 - Stations and building", "Blast furnace takes all ores", true,
                Synced("The blast furnace also smelts everything the regular smelter does: copper, tin, iron and silver ore and the scraps. Applies as blast furnaces load. Idea from Blast Furnace Takes All by Brindlefox and Harrowmere."));
            FermenterSpeed = Config.Bind("8 - Stations and building", "Fermenter speed", 1f,
                Synced("Speeds up fermenting: 2 = half the time. 1 = the game's normal. Applies as fermenters load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            FermenterOutput = Config.Bind("8 - Stations and building", "Fermenter output", 1f,
                Synced("Multiplies the meads each batch gives, rounded: 1.5 turns 6 into 9. 1 = the game's normal. Applies as fermenters load. (A fermenter always holds one batch, so there's no capacity setting.)",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            StationRange = Config.Bind("8 - Stations and building", "Crafting station build range", 1f,
                Synced("Multiplies the build range around workbenches, forges and other crafting stations, extension bonuses included. 1 = the game's normal; 1.5 = half again as far.",
                    new AcceptableValueRange<float>(1f, 5f)));
            CraftableChain = Config.Bind("8 - Stations and building", "Craftable chain", true,
                Synced("Chain can be made at the forge from 2 Iron, one per craft. Off: chains only drop, as in the game. Changes take effect right away. Idea from Chain Manager by Quillshade."));
            // A multiplier from 1 to 5, so the reveal radius can only grow.
            MapRevealRadius = Config.Bind("1 - General", "Map reveal radius", 1f,
                Synced("Multiplies how far around you the map is revealed as you explore (game: 100 m). 1 = the game's normal; 1.5 = 150 m.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // An absolute radius, not a multiplier like MapRevealRadius. 0 falls back to the
            // normal radius rather than revealing nothing.
            MapSailingRadius = Config.Bind("1 - General", "Map reveal radius while sailing", 500f,
                Synced("How far around you (metres) the map is revealed while you or someone within 20 m is steering a ship. The sea has little to see up close, so charting coasts goes much faster. 0 = the normal radius.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            DeathMarkerButton = Config.Bind("1 - General", "Map button to remove death markers", true,
                "Adds a button by the skull icon on the large map that removes all death markers (click twice to confirm). Your own pins stay. Personal.");
            // Worked from the description: with 4 and Crafting 50 the skill share is 0.5, so a new
            // cart gets +200%, three times its base health.
            CartHealthBonus = Config.Bind("1 - General", "Cart health from Crafting skill", 4f,
                Synced("New carts get extra health from their builder's Crafting skill: this value times the skill share, so 4 = +400% at Crafting 100, +200% at 50. Changing it rescales existing crafted carts. 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f)));
            BoatHealthBonus = Config.Bind("1 - General", "Boat health from Crafting skill", 1f,
                Synced("New boats (raft, karve, longship, drakkar) get extra health the same way: 1 = +100% at Crafting 100, +50% at 50. Changing it rescales existing crafted boats. 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // The old combined section is split across the new ones, and each old key is carried
            // into the entry that replaced it, most keeping their names.
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter ore capacity", SmelterOreCapacity);
            // A second, older key name maps to the same ore capacity entry.
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter capacity", SmelterOreCapacity);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter fuel capacity", SmelterFuelCapacity);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter speed", SmelterSpeed);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter fuel per product", SmelterFuelPerProduct);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter output", SmelterOutput);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Smelter excluded stations", SmelterExcluded);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Fermenter speed", FermenterSpeed);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Fermenter output", FermenterOutput);
            // The old key is Crafting station range, while the new entry is named Crafting station
            // build range.
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Crafting station range", StationRange);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Map reveal radius", MapRevealRadius);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Cart health from Crafting skill", CartHealthBonus);
            ConfigText.CarryOver(Config, configured, "12 - Stations, vehicles and map", "Boat health from Crafting skill", BoatHealthBonus);

            // Read once, inside the bed lambda near the end of Awake, so a change needs a restart.
            BedEnabled = Config.Bind("8 - Stations and building", "Double dragon bed", true,
                "Each half of the dragon bed is a bed of its own: two players can claim it, sleep side by side and respawn on their own half. One player owning both halves sleeps in the middle. Shift+E on your half gives it up. Read at startup; keep it the same on the server and every player's game.");
            BedBlankets = Config.Bind("8 - Stations and building", "Double dragon bed blankets", true,
                "The fur draped over each half's edge rolls up at the sleeper's feet and unrolls over them, shaped to what they wear. Only looks. Personal.");
            ConfigText.CarryOver(Config, configured, "13 - Double dragon bed", "Enabled", BedEnabled);
            ConfigText.CarryOver(Config, configured, "13 - Double dragon bed", "Blankets", BedBlankets);
            // Copies the blanket choice from the standalone bed mod's file only when neither the
            // new key nor the old section's key is in configured, so a choice the player already
            // made is kept.
            if (!configured.ContainsKey("8 - Stations and building|Double dragon bed blankets") &&
                !configured.ContainsKey("13 - Double dragon bed|Blankets"))
                ConfigText.CopyBool(Config, "hansenbansen.doublebed.cfg", "Blankets", "Enabled", BedBlankets);

            // The pity rules are Synced, while the display and message entries further down are
            // personal.
            TrophyPity = Config.Bind("5 - Trophies", "Pity", true,
                Synced("Every kill that drops no trophy makes that creature's next trophy more likely; the count resets when it drops."));
            // Worked from the description: starting at 10%, growth 0.1 goes 10% then 11% then
            // 12.1%, while a flat bonus of 0.05 goes 10% then 15% then 20%.
            TrophyFlatMode = Config.Bind("5 - Trophies", "Flat growth", false,
                Synced("Off: each dry kill multiplies the chance (10% -> 11% -> 12.1% with 0.1 growth). On: each dry kill adds Flat bonus per dry kill."));
            TrophyGrowth = Config.Bind("5 - Trophies", "Growth per dry kill", 0.1f,
                Synced("Multiplying growth per dry kill: 0.1 = +10% of the current chance.", new AcceptableValueRange<float>(0f, 2f)));
            TrophyRareThreshold = Config.Bind("5 - Trophies", "Rare trophy threshold", 0.05f,
                Synced("Trophies whose normal chance is at or below this (0.05 = 5%) use Rare growth per dry kill.", new AcceptableValueRange<float>(0f, 1f)));
            TrophyRareGrowth = Config.Bind("5 - Trophies", "Rare growth per dry kill", 0.2f,
                Synced("Multiplying growth per dry kill for rare trophies.", new AcceptableValueRange<float>(0f, 2f)));
            TrophyFlatBonus = Config.Bind("5 - Trophies", "Flat bonus per dry kill", 0.05f,
                Synced("With flat growth: chance added per dry kill, 0.05 = +5 percentage points.", new AcceptableValueRange<float>(0f, 1f)));
            TrophyGuarantee = Config.Bind("5 - Trophies", "Guarantee after dry kills", 0,
                Synced("A trophy always drops after this many dry kills. 0 = off.", new AcceptableValueRange<int>(0, 1000)));
            // Worked from the description: with 1 extra per star, a two-star creature that drops
            // no trophy counts as three dry kills, its own plus one per star.
            TrophyExtraKillsPerStar = Config.Bind("5 - Trophies", "Extra dry kills per star", 1,
                Synced("A starred creature that drops no trophy counts as this many extra dry kills per star. 0 = one kill each.", new AcceptableValueRange<int>(0, 10)));
            TrophyChanceMultiplier = Config.Bind("5 - Trophies", "Chance multiplier", 1f,
                Synced("Multiplies the normal trophy chance before pity. 1 = the game's normal.", new AcceptableValueRange<float>(0f, 10f)));
            // Synced, so the server decides for every player whose kills count.
            TrophyOnlyMine = Config.Bind("5 - Trophies", "Only count my kills", true,
                Synced("Kills count for the player who made them: the last hit (burning and poison after a hit count), or their tames and summons. This works in multiplayer even when the creature is run by another player's game. On: kills with no player behind them (other creatures, falls, traps) count for no one. Off: they count for the player whose game runs the creature."));
            TrophyOnlyUncollected = Config.Bind("5 - Trophies", "Only uncollected trophies", false,
                Synced("Pity and the chance multiplier only apply to trophies this character has never picked up."));
            TrophyShowChances = Config.Bind("5 - Trophies", "Show chances in Trophies tab", true,
                "Each trophy shows its next drop chance and dry kills. Personal.");
            TrophyShowMissing = Config.Bind("5 - Trophies", "Show missing trophies", true,
                "Trophies you haven't collected yet show greyed out in the place they'll take. Personal.");
            TrophySpoilerFree = Config.Bind("5 - Trophies", "Spoiler-free", true,
                "Missing trophies of creatures you've never killed show as a dark shape named ??????; after your first kill they show greyed out with their name. Personal.");
            // A comma-separated list of prefab names held as one string. The default hides one
            // trophy.
            TrophyHidden = Config.Bind("5 - Trophies", "Hidden trophies", "TrophyDeerWhite",
                "Trophy prefab names, separated by commas, never shown as missing. TrophyDeerWhite is unfinished game content. Personal.");
            TrophyNotify = Config.Bind("5 - Trophies", "Message on drop", false,
                "Show a message when a trophy drops. Personal.");
            TrophyShowProgress = Config.Bind("5 - Trophies", "Message on dry kill", false,
                "After a kill without a trophy, show the dry kills and the new chance. Personal.");
            // Each trophy entry is looked up in the old section under the key it was bound with,
            // read from entry.Definition.Key. The old and new key names must therefore match, and
            // renaming one here stops its old value carrying over.
            foreach (var entry in new ConfigEntryBase[] { TrophyPity, TrophyFlatMode, TrophyGrowth, TrophyRareThreshold, TrophyRareGrowth,
                TrophyFlatBonus, TrophyGuarantee, TrophyExtraKillsPerStar, TrophyChanceMultiplier, TrophyOnlyMine, TrophyOnlyUncollected,
                TrophyShowChances, TrophyShowMissing, TrophySpoilerFree, TrophyHidden, TrophyNotify, TrophyShowProgress })
                ConfigText.CarryOver(Config, configured, "14 - Trophies", entry.Definition.Key, entry);
            // Imports from the standalone trophy mod only when Pity exists in neither section, so
            // it happens on the first launch without trophy settings.
            if (!configured.ContainsKey("5 - Trophies|Pity") && !configured.ContainsKey("14 - Trophies|Pity"))
                ConfigText.ImportTrophyAssister(Config);

            FishSpears = Config.Bind("4 - Items and loot", "Spearfishing with spears", true,
                Synced("A thrown spear that hits a fish in the water kills it; the fish floats up to be picked up. Modded spears count too."));
            FishHarpoons = Config.Bind("4 - Items and loot", "Spearfishing with harpoons", true,
                Synced("A harpoon that hits a fish in the water pulls it straight into your inventory (or leaves it floating when there's no room)."));
            FishBows = Config.Bind("4 - Items and loot", "Spearfishing with bows", true,
                Synced("Arrows kill fish in the water the same way."));
            FishCrossbows = Config.Bind("4 - Items and loot", "Spearfishing with crossbows", true,
                Synced("Crossbow bolts kill fish in the water the same way."));

            // Only the new spears key is checked before importing from the standalone spearfishing
            // mod's settings.
            if (!configured.ContainsKey("4 - Items and loot|Spearfishing with spears"))
                ConfigText.ImportSpearfishing(Config);

            // Drop multipliers run from 1 to 10 and can't lower drops. A fraction such as 1.5
            // gives one and a half times on average.
            LootCreatures = Config.Bind("4 - Items and loot", "Creature drops", 1f,
                Synced("Multiplies what creatures drop, after the game's own roll (stars and world modifiers included). 1 = the game's normal, 3 = three times as much; 1.5 = one and a half times on average. Items dropped once per player stay as they are.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootResources = Config.Bind("4 - Items and loot", "Resource drops", 1f,
                Synced("Multiplies what trees, logs, rocks, ore veins, destroyed objects and dungeon loot piles drop. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootPickables = Config.Bind("4 - Items and loot", "Pickable drops", 1f,
                Synced("Multiplies what you pick: berries, mushrooms, crops, and flint, stones and branches lying on the ground. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootTrophies = Config.Bind("4 - Items and loot", "Multiply trophies too", false,
                Synced("Off: trophies always drop one at a time. On: the creature multiplier applies to trophies too."));
            LootNever = Config.Bind("4 - Items and loot", "Never multiplied", "chest_hildir1, chest_hildir2, chest_hildir3",
                Synced("Item prefab names, separated by commas, that are never multiplied. Hildir's quest chests are in it by default."));
            LootOnly = Config.Bind("4 - Items and loot", "Only multiply these", "",
                Synced("Item prefab names, separated by commas. When set, only these items are multiplied; empty = every item."));
            // Capped at 1, so weight can only fall, down to weightless at 0.
            ItemWeight = Config.Bind("4 - Items and loot", "Item weight", 1f,
                Synced("Multiplies every item's weight: 0.7 = 30% lighter, 0 = weightless. 1 = the game's normal. Applies to every item at once, carried, crafted or dropped.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // An int multiplier from 1 to 10. Worked example: 3 turns a 50-item stack into 150.
            ItemStackSize = Config.Bind("4 - Items and loot", "Stack size", 1,
                Synced("Multiplies how many of an item fit in one stack (items that stack at all): 2 = 100 wood per stack instead of 50. 1 = the game's normal.",
                    new AcceptableValueRange<int>(1, 10)));
            PickupRangeSetting = Config.Bind("4 - Items and loot", "Auto-pickup range", 2f,
                Synced("Meters around a player that items are picked up automatically. 2 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            ItemsFloat = Config.Bind("4 - Items and loot", "Items float in water", false,
                Synced("Every dropped item floats instead of sinking. Applies to items dropped from now on."));
            // Synced, so every player gets the same rule.
            EssenceForEveryone = Config.Bind("4 - Items and loot", "Essence for everyone", true,
                Synced("Thunderblood and Frostfire essence always drop from the creatures that carry them, one for each player who was nearby when the creature appeared (stars still add the game's extra). The creature drop multiplier doesn't apply to them."));
            EssenceItems = Config.Bind("4 - Items and loot", "Essence items", "OrbThunderBlood, OrbFrostFire",
                Synced("Item prefab names, separated by commas, that Essence for everyone applies to. The log lists which creatures carry them as the game starts."));
            // 0 means every player in the world, not nobody.
            EssencePlayerRange = Config.Bind("4 - Items and loot", "Essence player range", 200f,
                Synced("Players within this many meters of a creature when it appears each get one essence. 0 = every player in the world.",
                    new AcceptableValueRange<float>(0f, 1000f)));

            // Imports loot settings only when the Creature drops key is not in configured yet.
            if (!configured.ContainsKey("4 - Items and loot|Creature drops"))
                ConfigText.ImportDropMoreLoot(Config);

            RowsEarlier = Config.Bind("4 - Items and loot", "Earlier rows from Haldor", true,
                Synced("Haldor's two inventory rows unlock after the Elder (1,000 coins) and Bonemass (2,000) instead of Moder and the Queen. Off: the game's own timing."));
            // Synced, so the server decides whether the extra row is for sale at all.
            RowsThird = Config.Bind("4 - Items and loot", "Third row from Haldor", true,
                Synced("Haldor also sells a third row, Roomier pockets, once per character. A character that bought it with EpicLoot Progression Fix keeps it and can't buy it again."));
            RowsThirdPrice = Config.Bind("4 - Items and loot", "Third row price", 3000,
                Synced("Coins for Roomier pockets.", new AcceptableValueRange<int>(1, 100000)));
            RowsThirdBoss = Config.Bind("4 - Items and loot", "Third row unlock", "defeated_goblinking",
                Synced("World key that must be set before Haldor offers Roomier pockets: defeated_goblinking = Yagluth, defeated_queen = the Queen, defeated_fader = Fader; empty = always."));
            SleepShare = Config.Bind("1 - General", "Sleep share of players needed", 50,
                Synced("Percent of players who must be in bed or emoting to skip the night. Only they sleep through it; everyone else keeps playing. When everyone is in bed the night is skipped as usual. 100 with Beds only = the game's normal.",
                    new AcceptableValueRange<int>(1, 100)));
            // Works together with SleepInBed: emotes count only once that many players are in
            // actual beds.
            SleepVoteMode = Config.Bind("1 - General", "Sleep emotes count", SleepVotes.AnyEmote,
                Synced("Who counts besides players in bed: AnyEmote = anyone using an emote and standing still (moving cancels it); SittingOnly = anyone sitting; BedsOnly = beds only."));
            SleepInBed = Config.Bind("1 - General", "Sleep players in bed needed", 1,
                Synced("At least this many players must be in an actual bed before emotes count.", new AcceptableValueRange<int>(1, 10)));

            ItemStandMode = Config.Bind("8 - Stations and building", "Item stand items allowed", ItemStandItems.All,
                Synced("Which items go on item stands: All = any item; Compatible = only items that have a stand model; Vanilla = the game's normal."));
            ItemStandIds = Config.Bind("8 - Stations and building", "Item stand pieces", "itemstand,itemstandh,Placeable_HardRock",
                Synced("Which item stands this applies to, by prefab name, separated by commas: itemstand (wall), itemstandh (horizontal), Placeable_HardRock (pet rock)."));
            // Synced, so one switch enables the console commands and the default adjustments for
            // everyone.
            ItemStandAdjust = Config.Bind("8 - Stations and building", "Item stand adjustments", true,
                Synced("Players can resize, turn and move the item on a stand with the itemstand_scale, itemstand_rotation and itemstand_offset console commands (outside other players' wards), and the default adjustments below apply. Off: items sit as placed. Many adjusted stands can cost some performance."));
            // Both limits treat 0 as no limit, not as zero movement or zero size.
            ItemStandMaxOffset = Config.Bind("8 - Stations and building", "Item stand largest offset", 2f,
                Synced("Meters an item can be moved from its place with itemstand_offset. 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 20f)));
            ItemStandMaxScale = Config.Bind("8 - Stations and building", "Item stand largest size", 5f,
                Synced("Times its normal size an item can be made with itemstand_scale. 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 50f)));
            ItemStandTransformations = Config.Bind("8 - Stations and building", "Item stand default adjustments", "WolfFang,0,-0.254",
                Synced("Adjustments for every stand holding an item, separated by |: id,distance,offset_x,offset_y,angle_1,angle_2,angle_3,scale_1,scale_2,scale_3. Example: Wood,0,0,0,0,0,0,2,2,2 shows wood twice as big."));
            ItemStandLegacy = Config.Bind("8 - Stations and building", "Item stand simple models", false,
                Synced("Uses the item's first model part only. Try this if items look wrong on stands; some items then can't go on stands or show only part of their model."));
            ItemStandHide = Config.Bind("8 - Stations and building", "Item stand hidden when holding an item", false,
                "Hides the stand itself while it holds an item, so only the item shows. itemstand_hide sets this per stand for everyone. Personal.");
            ItemStandCloser = Config.Bind("8 - Stations and building", "Item stand items closer to the wall", false,
                "Items sit against the stand instead of slightly in front of it. Personal.");

            ComfortTab = Config.Bind("3 - Interface", "Comfort tab", true,
                "A Comfort tab in the build menu with every comfort piece, one category per comfort group (only the best piece of a group within 10 m counts). Check marks show what is nearby: green counts, grey is outdone by a better piece of its group. Read at startup. Personal.");
            ComfortTabName = Config.Bind("3 - Interface", "Comfort tab name", "Comfort",
                "Name of the Comfort tab. Read at startup. Personal.");
            ComfortChecksEverywhere = Config.Bind("3 - Interface", "Comfort check marks in every tab", false,
                "Also show the check marks on comfort pieces in the other build menu tabs. Personal.");
            ComfortHoverInfo = Config.Bind("3 - Interface", "Comfort in piece descriptions", true,
                "Comfort pieces say in their build menu description what they are worth and what they would add where you stand. Personal.");
            ComfortRestingMessage = Config.Bind("3 - Interface", "Comfort message when resting", true,
                "When you start resting, a message shows your comfort and the pieces you know that would raise it most. /comfort in chat lists them all any time. Personal.");
            // From 0 to 3600 seconds, where 0 lets the message show every time resting starts.
            ComfortMessageCooldown = Config.Bind("3 - Interface", "Comfort message cooldown", 600f,
                new ConfigDescription("Seconds before the resting message shows again. Personal.", new AcceptableValueRange<float>(0f, 3600f)));
            ComfortSuggestions = Config.Bind("3 - Interface", "Comfort message pieces", 4,
                new ConfigDescription("Pieces listed in the resting message (/comfort lists all). Personal.", new AcceptableValueRange<int>(1, 20)));
            // Synced, like the share and upgrade entries below, while the key and the hotbar
            // confirmation are personal.
            RecycleEnabled = Config.Bind("4 - Items and loot", "Recycling", true,
                Synced("With a crafting station open, Ctrl + right-click an item in your inventory to take it apart at the station it is made at and get back part of its materials. Items made by hand are recycled with just the inventory open."));
            // A float percent from 0 to 100. Worked from the description: with 50, a recipe
            // needing 5 of a material gives back 2.5, rounded down to 2.
            RecycleShare = Config.Bind("4 - Items and loot", "Recycling materials returned", 50f,
                Synced("Percent of the materials given back, rounded down (at least one of the main material).",
                    new AcceptableValueRange<float>(0f, 100f)));
            RecycleUpgrades = Config.Bind("4 - Items and loot", "Recycling counts upgrades", true,
                Synced("Upgrades count toward what's given back. The idols and other materials only the Forge of Potential uses aren't returned."));
            RecycleKey = Config.Bind("4 - Items and loot", "Recycle key", KeyCode.LeftControl,
                "Hold this and right-click an item to recycle it. Personal.");
            RecycleConfirmHotbar = Config.Bind("4 - Items and loot", "Recycling confirms hotbar items", true,
                "Ask before recycling an item on your hotbar. Enchanted items always ask. Personal.");
            TrayEnabled = Config.Bind("8 - Stations and building", "Serving tray takes every crafted food", true,
                Synced("The serving tray can set out every crafted food that has no place on it yet, from the game and from other mods, like the game's own dishes: one item, eaten and gone. Raw food and food cooked on the cooking station are left out. Takes effect on the next game start."));
            ChestNamesEnabled = Config.Bind("3 - Interface", "Chest names", true,
                Synced("Name a chest by looking at it and pressing the name key. Everyone sees the name in place of the chest's kind. A private chest can only be named by its owner."));
            // Personal, so each player can choose their own key while ChestNamesEnabled stays
            // server-wide.
            ChestNameKey = Config.Bind("3 - Interface", "Chest name key", new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl),
                "Look at a chest and press this to name it. Leave the name empty to clear it. Personal.");
            ChestContentsEnabled = Config.Bind("3 - Interface", "Chest contents", true,
                "Show a row of small item icons with counts under a chest's name when you look at it. Private chests show theirs only to their owner. Personal.");
            // Pixel size from 16 to 48, and up to 16 icons are listed.
            ChestIconSize = Config.Bind("3 - Interface", "Chest icon size", 24,
                new ConfigDescription("Size of the content icons in pixels. The inventory's own are about 64. Personal.", new AcceptableValueRange<int>(16, 48)));
            ChestIconCount = Config.Bind("3 - Interface", "Chest most icons", 8,
                new ConfigDescription("Most items shown, the biggest stacks first; the rest show as +N more. Personal.", new AcceptableValueRange<int>(1, 16)));
            // Synced, while the seconds below decide how long a door waits.
            DoorsCloseEnabled = Config.Bind("8 - Stations and building", "Doors close themselves", true,
                Synced("A door you open shuts on its own after a few seconds, once nobody is standing in the doorway. Only doors players built; doors that need a key are left alone."));
            DoorsCloseSeconds = Config.Bind("8 - Stations and building", "Door seconds open", 5f,
                Synced("How long a door stays open before it closes.", new AcceptableValueRange<float>(1f, 60f)));
            StationTimersEnabled = Config.Bind("3 - Interface", "Station timers", true,
                "Show the time left when you look at a working smelter, kiln, furnace, spinning wheel, windmill, fermenter or cooking station. Personal.");
            // Eight object ids by default, kept as one comma-separated string. An empty string
            // gives the game's normal behaviour.
            SmokeThroughPieces = Config.Bind("8 - Stations and building", "Smoke passes through", "darkwood_decowall,iron_floor_1x1,iron_floor_2x2,iron_grate,iron_wall_1x1,iron_wall_2x2,wood_stair,wood_stepladder",
                Synced("Pieces that smoke drifts up through, and that don't count as covering a fire below them: object ids separated by commas (cage floors and walls, the iron gate, the darkwood divider, stairs and ladders by default). Empty = the game's normal."));
            // From 1 to 10 levels, where 1 leaves the Wisplight as the game has it.
            WispLevels = Config.Bind("8 - Stations and building", "Wisplight upgrade levels", 5,
                Synced("Highest level the Wisplight can be upgraded to at the workbench. Level 1 is the game's own; 1 = not upgradeable, the game's normal.",
                    new AcceptableValueRange<int>(1, 10)));
            WispRangePerLevel = Config.Bind("8 - Stations and building", "Wisplight clearing per level", 5f,
                Synced("Meters of extra mist clearing around the wisp for each level above 1 (the game's own is about 10 m, so 5 = about 30 m at level 5).",
                    new AcceptableValueRange<float>(0f, 25f)));
            // Worked from the description: at 5 wisps per level, the upgrade to level 5 costs four
            // and a half times 5, that is 22.5 wisps by the same rise.
            WispWispsPerLevel = Config.Bind("8 - Stations and building", "Wisplight wisps per level", 5,
                Synced("Wisps each upgrade costs, rising with the level the way the game's upgrade costs do (level 5 costs four and a half times this).",
                    new AcceptableValueRange<int>(0, 50)));
            WispSilverPerLevel = Config.Bind("8 - Stations and building", "Wisplight silver per level", 10,
                Synced("Silver each upgrade costs, rising the same way.", new AcceptableValueRange<int>(0, 100)));
            WispEitrPerLevel = Config.Bind("8 - Stations and building", "Wisplight eitr per level", 0,
                Synced("Refined eitr each upgrade costs, rising the same way. 0 = none.", new AcceptableValueRange<int>(0, 50)));

            // The second Epic Loot block, bound after all other entries. Its import runs only when
            // the chest materials key isn't in configured yet.
            if (epicLootInstalled)
            {
                ChestMaterialsEnabled = Config.Bind("9 - Epic Loot", "Enchanting materials from nearby chests", true,
                    Synced("The enchanting table also takes its costs (enchanting, augmenting, upgrading, sacrificing...) from built chests near you that you can open and nobody else has open."));
                // From 5 to 100 meters around the player.
                ChestMaterialsRange = Config.Bind("9 - Epic Loot", "Enchanting chest range", 50f,
                    Synced("Meters around you that chests are used from.", new AcceptableValueRange<float>(5f, 100f)));
                ChestTrophies = Config.Bind("9 - Epic Loot", "Chest trophies in Sacrifice", true,
                    "The Sacrifice tab also lists trophies from those chests. The same as the \"Include trophies from chests\" checkbox in that tab. Personal.");
                // Off by default, unlike ChestTrophies, so stored shardstones stay out of the
                // Sacrifice list unless a player turns this on.
                ChestShardstones = Config.Bind("9 - Epic Loot", "Chest shardstones in Sacrifice", false,
                    "The Sacrifice tab also lists shardstones from those chests (they turn into shards). Off by default so \"Select All\" can't sacrifice stored shardstones by accident. The same as the \"Include shardstones from chests\" checkbox. Personal.");
                SacrificePerItem = Config.Bind("9 - Epic Loot", "Sacrifice double output per item", true,
                    Synced("The table's chance of double output is rolled for every sacrificed item instead of once for the whole batch (all doubled or nothing). Same average, no all-or-nothing gamble."));
                DamageStacking = Config.Bind("9 - Epic Loot", "Damage enchantments stack", true,
                    Synced("A weapon can roll several damage enchantments together (fire and frost and +% damage, even the same one twice); Epic Loot normally allows only one. Double Magic Shot and Triple Shot are then weighted twice as much, so they stay as likely as before. Only changes new rolls (drops, enchanting, augmenting)."));
                ShotNormalCost = Config.Bind("9 - Epic Loot", "Double and Triple Shot normal cost", true,
                    Synced("When Double Magic Shot (staffs) or Triple Shot (bows, crossbows) fires its extra projectiles, Epic Loot charges three times the eitr or stamina. On: just the normal cost, so these enchantments are an upgrade, not a trade. Triple Shot still uses 3 arrows."));
                ShotSummonLimit = Config.Bind("9 - Epic Loot", "Double Magic Shot doubles the summon limit", true,
                    Synced("A summoning staff (the Staff of the Wild's roots) allows a set number of summons at once. Double Magic Shot fires two per cast, so with it the limit doubles."));
                ShardsIgnoreClashes = Config.Bind("9 - Epic Loot", "Shardstones ignore effect clashes", true,
                    Synced("A shardstone can be socketed even when its effect normally clashes with an effect the item already has (a damage shard on a weapon with a damage enchantment). Runestones, enchanting and loot keep the normal rules."));
                LuckyLootBirds = Config.Bind("9 - Epic Loot", "Lucky Loot on birds", true,
                    Synced("Birds (crows, seagulls) can get Lucky Loot too, with the same chance and drop multiplier as creatures. Epic Loot itself only does creatures."));
                LuckyLootMessage = Config.Bind("9 - Epic Loot", "Lucky Loot message", true,
                    "Show a message when the Lucky Loot shard multiplies drops near you, like \"Lucky Loot! Boar: 6x drops, +2 magic item rolls\". Personal.");
                LuckyLootPosition = Config.Bind("9 - Epic Loot", "Lucky Loot message position", MessageHud.MessageType.Center,
                    "Center: a big message in the middle of the screen. TopLeft: a small line in the top left corner. Personal.");
                EitrTooltip = Config.Bind("9 - Epic Loot", "Eitr cost in tooltips", true,
                    "Show the eitr cost of enchanted staffs and Spellsword weapons in their tooltip (Epic Loot before 0.15.2 shows it only for Spellsword; 0.15.2 and later show it themselves, and then this does nothing). Personal.");
                if (!configured.ContainsKey("9 - Epic Loot|Enchanting materials from nearby chests"))
                    ConfigText.ImportEpicLootAddons(Config);
            }

            // Called once every entry is bound and every old value has been carried over, and
            // given the unmodified text read at the start of Awake.
            ConfigLayout.Apply(Config, original);
            // Runs once the old layout's value is carried over, so turning it off takes effect from the next launch.
            if (TidyConfigs.Value)
                ConfigTidy.Run();

            // SettingChanged fires when a value changes while the game runs, for example from a
            // config manager, so the glow refreshes without a restart. These two are the only
            // handlers attached in this method.
            GlowEnabled.SettingChanged += (_, __) => UpgradeGlow.RefreshAll();
            GlowStrength.SettingChanged += (_, __) => UpgradeGlow.RefreshAll();

            // Created only after all settings exist. The instance later passed to QuickStackSlots
            // is this same object, so OnDestroy's UnpatchSelf covers its patches as well.
            harmony = new Harmony(Id);
            HarmonyInstance = harmony;
            // The next five classes are applied whatever their settings hold.
            Patch(typeof(CameraZoom));
            Patch(typeof(DroppedItemLifetime));
            Patch(typeof(ShipAndCartRemoval));
            Patch(typeof(UpgradeGlow));
            // The nested class is passed on its own because CreateClassProcessor handles only the
            // one type it is given, not the types nested in it.
            Patch(typeof(UpgradeGlow.KeepOriginals));
            // GameFixesEnabled is read only here. With it off, none of GameFixes.Patches is
            // applied until the next launch.
            if (GameFixesEnabled.Value)
                foreach (var type in GameFixes.Patches)
                    Patch(type);
            foreach (var type in QualityOfLife.Patches)
                Patch(type);
            Patch(typeof(InventoryRows));
            foreach (var type in SleepVote.Patches)
                Patch(type);
            Patch(typeof(InventorySlotsVisibility));
            Patch(typeof(StatusEffectList));
            // A fixed list of patch classes. The nested ones are named one by one for the same
            // reason as KeepOriginals.
            foreach (var type in new[] { typeof(TreeDust), typeof(TreeDust.Impact), typeof(TreeDust.Created), typeof(SmelterSettings), typeof(SmelterSettings.Output),
                typeof(SmelterSettings.WindPower), typeof(FermenterSettings), typeof(StationRange), typeof(MapReveal), typeof(DeathMarkers) })
                Patch(type);
            // Goes through Run rather than Patch because it is an initializer, not a patch class.
            // A failure is logged under the label Auto-pickup key.
            Run("Auto-pickup key", AutoPickupKey.Initialize);
            // The second argument is the name shown in the warning when the other mod is found,
            // and the third names the feature in both that warning and Run's error line.
            EnableUnlessInstalled(DimmerModId, "Dimmer Combat Particle Effects", "combat effects dimmer", () =>
            {
                foreach (var type in CombatEffects.Patches)
                    Patch(type);
            });
            // BedEnabled is checked inside the lambda, so the bed needs both the standalone bed
            // mod absent and the setting on. Enable is given Patch so its classes get the same
            // error handling.
            EnableUnlessInstalled("hansenbansen.doublebed", "Double Dragon Bed", "double dragon bed", () =>
            {
                if (BedEnabled.Value)
                    DoubleBed.DoubleDragonBed.Enable(Patch);
            });
            EnableUnlessInstalled("com.koendertjh.trophyassister", "TrophyAssister", "trophy pity", () =>
            {
                foreach (var type in Trophies.Patches)
                    Patch(type);
            });
            // Passes one patch class through Patch inside the lambda, so the class name and the
            // feature name can both appear in the log.
            EnableUnlessInstalled("org.bepinex.plugins.spearfishing", "Spearfishing", "spearfishing", () => Patch(typeof(Spearfishing)));
            // Initialize runs before the patches. If it throws, Run ends the lambda there and no
            // Wisplight patch is applied.
            EnableUnlessInstalled("digitalroot.mods.betterWisps", "Better Wisps", "Wisplight upgrades", () =>
            {
                Wisplight.Initialize();
                foreach (var type in Wisplight.Patches)
                    Patch(type);
            });
            // Patch catches its own failures, so the loop always goes on to the next class. Only
            // an exception from Initialize or from Commands() stops the rest of this lambda.
            EnableUnlessInstalled("item_stand_all_items", "Item Stand All Items", "item stand settings", () =>
            {
                ItemStands.Initialize();
                foreach (var type in ItemStands.Patches)
                    Patch(type);
                // Each command that Commands() yields is registered with Jotunn's CommandManager,
                // and only when the standalone item stand mod is absent.
                foreach (var command in ItemStands.Commands())
                    CommandManager.Instance.AddConsoleCommand(command);
            });
            // These five groups have no standalone-mod check and are applied whatever their
            // settings hold.
            foreach (var type in Recycling.Patches)
                Patch(type);
            foreach (var type in ServingTray.Patches)
                Patch(type);
            foreach (var type in Chests.Patches)
                Patch(type);
            foreach (var type in AutoDoors.Patches)
                Patch(type);
            foreach (var type in StationTimers.Patches)
                Patch(type);
            EnableUnlessInstalled("tastychickenlegs.BlastFurnaceTakesAll", "Blast Furnace Takes All", "blast furnace taking all ores", () =>
                Patch(typeof(Forging.BlastFurnaceTakesAll)));
            // The method itself is passed as the Action. The CraftableChain setting is not read
            // here.
            EnableUnlessInstalled("digitalroot.mods.chainmanager", "Chain Manager", "craftable chain", Forging.AddChainRecipe);
            EnableUnlessInstalled("smoke_collision", "Smoke Collision", "smoke passing through", () =>
            {
                foreach (var type in SmokeThrough.Patches)
                    Patch(type);
            });
            // The chat command is registered after the patch loop, so it is skipped only when an
            // earlier step in the lambda throws.
            EnableUnlessInstalled("com.koendertjh.comforthelper", "ComfortHelper", "comfort helper", () =>
            {
                foreach (var type in ComfortHelper.Patches)
                    Patch(type);
                ComfortHelper.RegisterCommand();
            });
            // Initialize has to succeed before any EssenceForAll patch is applied, since Run stops
            // the lambda at the first exception.
            EnableUnlessInstalled("com.koendertjh.essenceforall", "EssenceForAll", "essence for everyone", () =>
            {
                EssenceForAll.Initialize();
                foreach (var type in EssenceForAll.Patches)
                    Patch(type);
            });
            // The lambda for the loot and item settings follows the same pattern: initialize
            // first, then the patch classes.
            EnableUnlessInstalled("TastyChickenLegs.DropMoreLoot", "DropMoreLoot", "loot and item settings", () =>
            {
                LootAndItems.Initialize();
                foreach (var type in LootAndItems.Patches)
                    Patch(type);
            });
            // Wanted() decides whether this step runs at all. Enable receives the Harmony instance
            // rather than Patch, and Run logs any exception it throws.
            if (QuickStackSlots.Wanted())
                Run("Quick Stack Store leaves Equipment and Quick Slots' slots alone", () =>
                    QuickStackSlots.Enable(harmony));
            // Needs no standalone-mod check. Any exception ends up on a single error line under
            // this label.
            Run("Tombstone items back in their slots", () =>
            {
                // Forces GraveSlotRecovery's static constructor to run now, inside Run. A failure
                // there is then logged under this feature's name and stops GravePatches from being
                // applied, rather than surfacing later at the class's first use.
                RuntimeHelpers.RunClassConstructor(typeof(GraveSlotRecovery).TypeHandle);
                foreach (var type in QualityOfLife.GravePatches)
                    Patch(type);
            });

            // Goes last among the features, after every Epic Loot entry has been bound above.
            if (epicLootInstalled)
                EnableEpicLoot();

            // The same check as EnableUnlessInstalled, written out because this branch does
            // several things when the mod is absent.
            if (Chainloader.PluginInfos.ContainsKey(TombRetrieverId))
                Log.LogWarning("Tomb Retriever is installed, so EvleNo' tombstone retrieval stays off. Remove Tomb Retriever to use it.");
            else
            {
                // Set only when the other tombstone mod is absent, together with the RPC patch and
                // both command names.
                TombRetrieval.Active = true;
                Patch(typeof(TombRetrieval.RegisterRpcs));
                // Two command objects run the same retrieval under two names.
                CommandManager.Instance.AddConsoleCommand(new TombRetrieval.Command("retrievetomb"));
                CommandManager.Instance.AddConsoleCommand(new TombRetrieval.Command("gettomb"));
            }

            if (Chainloader.PluginInfos.ContainsKey(SkillLossId))
                Log.LogWarning("SkillLoss is installed, so EvleNo' skill settings stay off. Remove SkillLoss to use them.");
            else
            {
                Patch(typeof(SkillSettings.DeathLoss));
                Patch(typeof(SkillSettings.XpGain));
            }
        }

        // Looks the id up among the loaded plugins. When it is found, a warning names otherName
        // and feature and enable is never called. Otherwise enable runs inside Run, so an
        // exception is logged with feature as its label. Example: with the spearfishing mod's id
        // present, the warning says spearfishing stays off, and Patch(typeof(Spearfishing)) never
        // runs.
        private void EnableUnlessInstalled(string otherId, string otherName, string feature, Action enable)
        {
            if (Chainloader.PluginInfos.ContainsKey(otherId))
            {
                Log.LogWarning($"{otherName} is installed, so EvleNo' {feature} stays off. Remove {otherName} to use it.");
                return;
            }
            Run(feature, enable);
        }

        // Called only when Epic Loot is loaded, so every Epic Loot entry it reads is bound. It
        // enables the features first, then the fixes if they are switched on, then the add-ons
        // unless a standalone version is found. Patch and Run are passed as delegates so those
        // classes get the same per-class error handling.
        private void EnableEpicLoot()
        {
            EpicLootFeatures.Enable(Patch, Run);
            if (EpicLootFixesEnabled.Value)
                EpicLootFixes.Enable(Patch, Run);

            // Returns a name to show, or null when none of the standalone add-ons is found. When
            // one is found, the warning lists every add-on feature that then stays off.
            string addons = EpicLootAddons.InstalledOriginal();
            if (addons != null)
                Log.LogWarning($"{addons} is installed, so EvleNo' Epic Loot add-ons (enchanting table chests, damage stacking, shot cost, Lucky Loot, shard clashes, eitr tooltip, faster chest loading, hiding enchantment looks) stay off. Remove {addons} to use them.");
            else
                EpicLootAddons.Enable(Patch, Run);
        }

        // Calls initialize and catches any exception, logging it as "<name> is disabled:
        // <message>" and returning normally so Awake goes on with the next feature.
        // GetBaseException unwraps nested exceptions, so a TypeInitializationException from a
        // static constructor logs the underlying error's message rather than the wrapper's.
        private void Run(string name, Action initialize)
        {
            try
            {
                initialize();
            }
            catch (Exception error)
            {
                Log.LogError($"{name} is disabled: {error.GetBaseException().Message}");
            }
        }

        // Applies the Harmony patches declared by attributes on one class. A failure logs the
        // class name and leaves the rest of Awake running. Features that receive Patch as a
        // delegate go through this same path, so their failing classes are reported the same way.
        private void Patch(Type type)
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception error)
            {
                Log.LogError($"{type.Name} is disabled: {error.GetBaseException().Message}");
            }
        }

        // Unity calls this every frame while the plugin's object is active. Chests and AutoDoors
        // each have their own try, so an exception from chests is logged and the doors still
        // update in that frame.
        private void Update()
        {
            TombRetrieval.Update();
            // Logged with the Chest names label, which differs from the class name used by Patch.
            try { Chests.Update(); }
            catch (Exception error) { Log.LogError($"Chest names: {error.GetBaseException().Message}"); }
            try { AutoDoors.Update(); }
            catch (Exception error) { Log.LogError($"Doors closing: {error.GetBaseException().Message}"); }
        }

        // Unity calls this when the plugin's object is destroyed.
        private void OnDestroy()
        {
            // The null check covers a plugin destroyed before Awake reached the Harmony creation.
            // UnpatchSelf removes every patch made under this plugin's id, including those made
            // through HarmonyInstance.
            harmony?.UnpatchSelf();
        }
    }
}
