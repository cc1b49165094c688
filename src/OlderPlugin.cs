/*
 * Boots the mod under BepInEx and wires every feature into the game at startup. Awake binds all
 * settings into the static ConfigEntry fields that the feature classes read, and copies values
 * found under other section names or in other plugins' config files into them. It then applies
 * each feature's Harmony patch classes through Patch and Run, so one failing feature is logged and
 * the rest still load. Features that duplicate a loaded plugin are left off through
 * EnableUnlessInstalled, and the group tied to the epicLoot check loads only when that plugin is
 * present. Update drives per-frame work for three features, and OnDestroy removes every patch made
 * under this plugin's Harmony id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Jotunn.Utils;

namespace EvleNo
{
    // BepInEx reads these attributes before Awake runs. The hard dependency means Jotunn must be
    // present and load first. Each soft dependency only orders that plugin ahead of this one when
    // it is installed, and the incompatibility keeps this plugin from loading next to the named
    // one. The ordering matters because Awake checks Chainloader.PluginInfos.ContainsKey to see
    // whether other plugins are present. NetworkCompatibility is Jotunn's connection check: server
    // and clients must all run the mod, and with Minor strictness Version must agree up to its
    // second part, so 1.5.15 and 1.5.2 connect while 1.6.0 does not.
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
    [BepInDependency("digi.valheim.epiclootaddons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.spearfishing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.DropMoreLoot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("item_stand_all_items", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.mods.betterWisps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.koendertjh.essenceforall", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.koendertjh.comforthelper", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("valheim.epiclootprogressionfix")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Serves both as the BepInEx GUID in the attribute above and as the Harmony id created in
        // Awake, so OnDestroy's UnpatchSelf removes the patches owned by this exact string.
        // Changing it also changes how other plugins and load ordering identify this one.
        public const string Id = "potato.tweaks";
        // Reported by BepInEx as this plugin's version and compared by Jotunn's network check
        // under the strictness set in the attribute above.
        public const string Version = "1.5.15";
        // Used twice: in the soft-dependency attribute and in the check near the end of Awake.
        // When that plugin is loaded, tombstone retrieval is never activated and its commands are
        // never registered, though its two settings are still bound.
        private const string TombRetrieverId = "ryan.tombretriever";
        // Same pattern for the skill settings. SkillSettings.Bind always runs, but the two
        // SkillSettings patch classes are skipped when this id is loaded, because Awake returns
        // just before applying them.
        private const string SkillLossId = "Mirfin.SkillLoss";

        // Assigned first thing in Awake from the plugin's own Logger, before any binding or
        // patching, so Patch, Run, EnableUnlessInstalled and the feature classes can log through
        // it. It is null until that assignment.
        internal static ManualLogSource Log;

        // Each static entry below is assigned exactly once in Awake and then read by the feature
        // classes. Changes made later in the file or a settings manager show up in the entry's
        // Value. Awake itself reads only a few of these values, once: GameFixesEnabled, BedEnabled
        // and EpicLootFixesEnabled decide whether patches are applied at all, so changing them
        // after startup patches or unpatches nothing.
        internal static ConfigEntry<bool> CameraEnabled;
        internal static ConfigEntry<float> ShipZoomDistance;
        internal static ConfigEntry<float> LandZoomMultiplier;
        internal static ConfigEntry<bool> GlowEnabled;
        internal static ConfigEntry<float> GlowStrength;
        internal static ConfigEntry<bool> DimEnabled;
        internal static ConfigEntry<bool> DimStatus;
        internal static ConfigEntry<bool> DimCreatureHits;
        internal static ConfigEntry<bool> DimWeapons;
        internal static ConfigEntry<bool> DimImpacts;
        internal static ConfigEntry<bool> DimOnPlayers;
        internal static ConfigEntry<float> DimOpacity;
        internal static ConfigEntry<float> DimBrightness;
        internal static ConfigEntry<float> DimSize;
        internal static ConfigEntry<bool> BedEnabled;
        internal static ConfigEntry<bool> BedBlankets;
        internal static ConfigEntry<bool> TrophyPity;
        internal static ConfigEntry<bool> TrophyFlatMode;
        internal static ConfigEntry<bool> TrophyOnlyMine;
        internal static ConfigEntry<bool> TrophyOnlyUncollected;
        internal static ConfigEntry<bool> TrophyShowChances;
        internal static ConfigEntry<bool> TrophyShowMissing;
        internal static ConfigEntry<bool> TrophySpoilerFree;
        internal static ConfigEntry<bool> TrophyNotify;
        internal static ConfigEntry<bool> TrophyShowProgress;
        internal static ConfigEntry<float> TrophyChanceMultiplier;
        internal static ConfigEntry<float> TrophyGrowth;
        internal static ConfigEntry<float> TrophyRareThreshold;
        internal static ConfigEntry<float> TrophyRareGrowth;
        internal static ConfigEntry<float> TrophyFlatBonus;
        internal static ConfigEntry<int> TrophyGuarantee;
        internal static ConfigEntry<int> TrophyExtraKillsPerStar;
        internal static ConfigEntry<string> TrophyHidden;
        // Internal, unlike the other two ids. Within this class it feeds the soft-dependency
        // attribute, the one-time dimmer import check and the EnableUnlessInstalled call that
        // leaves the CombatEffects patches off when that plugin is loaded.
        internal const string DimmerModId = "wheeze.valheim.dimmercombatparticleeffects";
        // This entry and the others bound only inside the epicLoot blocks of Awake stay null when
        // that plugin isn't loaded. That covers the Hide entries, FasterChestLoading,
        // EpicLootFixesEnabled, the Bounty, ChestMaterials, Sacrifice, Shot, Shards, LuckyLoot and
        // EitrTooltip entries, and ChestTrophies and ChestShardstones. Any reader must know that
        // plugin is present before touching Value.
        internal static ConfigEntry<bool> HideGlowing;
        internal static ConfigEntry<bool> HideEnchantEffects;
        internal static ConfigEntry<bool> HideLegendaryLooks;
        internal static ConfigEntry<bool> FasterChestLoading;
        internal static ConfigEntry<bool> ChestTrophies;
        internal static ConfigEntry<bool> ChestShardstones;
        internal static ConfigEntry<bool> LuckyLootMessage;
        internal static ConfigEntry<bool> EitrTooltip;
        // Holds one of the game's MessageHud.MessageType values. BepInEx writes an enum to the
        // config file by its member name and parses it back the same way.
        internal static ConfigEntry<MessageHud.MessageType> LuckyLootPosition;
        internal static ConfigEntry<bool> DroppedItemsEnabled;
        internal static ConfigEntry<bool> ShipRemovalEnabled;
        internal static ConfigEntry<bool> TombEnabled;
        internal static ConfigEntry<float> DroppedItemLifetimeHours;
        internal static ConfigEntry<int> TombCooldownSeconds;
        internal static ConfigEntry<bool> AttackCancelEnabled;
        internal static ConfigEntry<bool> BountyMainKillOnly;
        internal static ConfigEntry<bool> BountySpreadOut;
        internal static ConfigEntry<bool> BountyGuaranteedItem;
        internal static ConfigEntry<bool> BountyNormalScaling;
        internal static ConfigEntry<bool> BountyHealthBar;
        internal static ConfigEntry<float> BountySpacing;
        internal static ConfigEntry<int> BountyExtraCopies;
        internal static ConfigEntry<bool> GameFixesEnabled;
        internal static ConfigEntry<bool> EpicLootFixesEnabled;
        internal static ConfigEntry<bool> QolNoAutoEquip;
        internal static ConfigEntry<bool> QolLiveBuildMenu;
        internal static ConfigEntry<bool> QolBuildToolHealthBars;
        internal static ConfigEntry<bool> QolCombatHealthBars;
        internal static ConfigEntry<bool> QolTamingHover;
        internal static ConfigEntry<bool> QolGraveSlots;
        internal static ConfigEntry<bool> QolAutoPickupKey;
        internal static ConfigEntry<bool> QolTamedCrops;
        internal static ConfigEntry<bool> QolSwimSpeed;
        internal static ConfigEntry<float> QolAttackerRange;
        internal static ConfigEntry<float> QolTreeDust;
        internal static ConfigEntry<string> SmelterExcluded;
        internal static ConfigEntry<float> WindmillSpeed;
        internal static ConfigEntry<float> WindmillCapacity;
        internal static ConfigEntry<float> WindmillOutput;
        internal static ConfigEntry<float> WindmillMinWind;
        internal static ConfigEntry<float> SmelterOreCapacity;
        internal static ConfigEntry<float> SmelterFuelCapacity;
        internal static ConfigEntry<float> SmelterFuelPerProduct;
        internal static ConfigEntry<float> SmelterOutput;
        internal static ConfigEntry<float> SmelterSpeed;
        internal static ConfigEntry<float> FermenterSpeed;
        internal static ConfigEntry<float> FermenterOutput;
        internal static ConfigEntry<float> StationRange;
        internal static ConfigEntry<float> MapRevealRadius;
        internal static ConfigEntry<float> CartHealthBonus;
        internal static ConfigEntry<float> BoatHealthBonus;
        internal static ConfigEntry<bool> FishSpears;
        internal static ConfigEntry<bool> FishHarpoons;
        internal static ConfigEntry<bool> FishBows;
        internal static ConfigEntry<bool> FishCrossbows;
        internal static ConfigEntry<bool> ChestMaterialsEnabled;
        internal static ConfigEntry<bool> SacrificePerItem;
        internal static ConfigEntry<bool> DamageStacking;
        internal static ConfigEntry<bool> ShotNormalCost;
        internal static ConfigEntry<bool> ShotSummonLimit;
        internal static ConfigEntry<bool> ShardsIgnoreClashes;
        internal static ConfigEntry<bool> LuckyLootBirds;
        internal static ConfigEntry<float> ChestMaterialsRange;
        internal static ConfigEntry<float> LootCreatures;
        internal static ConfigEntry<float> LootResources;
        internal static ConfigEntry<float> LootPickables;
        internal static ConfigEntry<float> ItemWeight;
        internal static ConfigEntry<float> PickupRangeSetting;
        internal static ConfigEntry<bool> LootTrophies;
        internal static ConfigEntry<bool> ItemsFloat;
        internal static ConfigEntry<string> LootNever;
        internal static ConfigEntry<string> LootOnly;
        internal static ConfigEntry<string> EssenceItems;
        internal static ConfigEntry<bool> EssenceForEveryone;
        internal static ConfigEntry<float> EssencePlayerRange;
        internal static ConfigEntry<float> ComfortMessageCooldown;
        internal static ConfigEntry<bool> ComfortTab;
        internal static ConfigEntry<bool> ComfortChecksEverywhere;
        internal static ConfigEntry<bool> ComfortHoverInfo;
        internal static ConfigEntry<bool> ComfortRestingMessage;
        internal static ConfigEntry<string> ComfortTabName;
        internal static ConfigEntry<int> ComfortSuggestions;
        internal static ConfigEntry<bool> RecycleEnabled;
        internal static ConfigEntry<bool> RecycleUpgrades;
        internal static ConfigEntry<bool> RecycleConfirmHotbar;
        internal static ConfigEntry<float> RecycleShare;
        // A single Unity KeyCode with no modifiers, unlike ChestNameKey below, which is a BepInEx
        // KeyboardShortcut.
        internal static ConfigEntry<KeyCode> RecycleKey;
        internal static ConfigEntry<bool> TrayEnabled;
        internal static ConfigEntry<bool> ChestNamesEnabled;
        internal static ConfigEntry<bool> ChestContentsEnabled;
        internal static ConfigEntry<bool> DoorsCloseEnabled;
        internal static ConfigEntry<bool> StationTimersEnabled;
        internal static ConfigEntry<KeyboardShortcut> ChestNameKey;
        internal static ConfigEntry<int> ChestIconSize;
        internal static ConfigEntry<int> ChestIconCount;
        internal static ConfigEntry<float> DoorsCloseSeconds;
        internal static ConfigEntry<int> ItemStackSize;
        internal static ConfigEntry<bool> RowsEarlier;
        internal static ConfigEntry<bool> RowsThird;
        internal static ConfigEntry<bool> InventorySlotsVisibility;
        internal static ConfigEntry<bool> DeathMarkerButton;
        internal static ConfigEntry<int> RowsThirdPrice;
        internal static ConfigEntry<string> RowsThirdBoss;
        internal static ConfigEntry<int> SleepShare;
        internal static ConfigEntry<int> SleepInBed;
        internal static ConfigEntry<bool> StatusEffectNamesHidden;
        internal static ConfigEntry<float> QolSneakSpeed;
        internal static ConfigEntry<float> WispRangePerLevel;
        internal static ConfigEntry<int> WispLevels;
        internal static ConfigEntry<int> WispWispsPerLevel;
        internal static ConfigEntry<int> WispSilverPerLevel;
        internal static ConfigEntry<int> WispEitrPerLevel;
        internal static ConfigEntry<float> ItemStandMaxOffset;
        internal static ConfigEntry<float> ItemStandMaxScale;
        internal static ConfigEntry<ItemStandItems> ItemStandMode;
        internal static ConfigEntry<string> ItemStandIds;
        internal static ConfigEntry<string> ItemStandTransformations;
        internal static ConfigEntry<bool> ItemStandAdjust;
        internal static ConfigEntry<bool> ItemStandLegacy;
        internal static ConfigEntry<bool> ItemStandHide;
        internal static ConfigEntry<bool> ItemStandCloser;
        internal static ConfigEntry<SleepVotes> SleepVoteMode;

        // Exposes the same Harmony object as the private field below to code outside this class.
        // It is assigned on the line right after that field and before the first Patch call, so it
        // is null only during the binding part of Awake.
        internal static Harmony HarmonyInstance;

        // Owned by this plugin. Patch applies every class through it, QuickStackSlots.Enable
        // receives it directly, and OnDestroy unpatches through it. It stays null if Awake throws
        // before creating it, which the null-conditional call in OnDestroy allows for.
        private Harmony harmony;

        // Builds the description for every server-controlled setting. The text gets a tag appended
        // so players can see the server owns the value, and IsAdminOnly on the attached
        // ConfigurationManagerAttributes marks the entry for Jotunn's admin-only config sync. A
        // null range means no acceptable-value check. Entries bound with a plain string, or a
        // ConfigDescription without these attributes, stay per-player, which their text marks with
        // "Personal.". A new setting has to take one of the two paths deliberately.
        private static ConfigDescription Synced(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text + " [Synced with Server]", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        // Runs once when BepInEx adds the plugin's component. The order is fixed: Log first, then
        // all binds with carry-overs and imports placed after the entries they touch, then the
        // glow handlers, then the Harmony instance, then every patch group. Anything appended
        // after the SkillLossId check at the end is skipped whenever that plugin is loaded,
        // because that branch returns.
        private void Awake()
        {
            Log = Logger;

            // Bind returns the value already stored in the file for this section and key, or
            // writes the default when there is none. The ContainsKey checks further down use these
            // exact section and key strings joined by a bar, so renaming a section or key here
            // also changes what those checks find.
            CameraEnabled = Config.Bind("1 - Camera", "Enabled", true,
                "Lets the camera zoom out farther, on land and on ships.");
            // AcceptableValueRange makes BepInEx clamp the value when it is loaded and whenever it
            // is set. A 0.5 in the file reads as 1 and an 8 reads as 5, so readers of this entry
            // only see values from 1 to 5.
            LandZoomMultiplier = Config.Bind("1 - Camera", "Land zoom multiplier", 1.5f,
                new ConfigDescription(
                    "Multiplies the game's farthest camera zoom off ships (8 m). 1.5 = 12 m; 1 keeps the native limit.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // Clamped the same way: 150 written in the file is read back as 100, and 0 as 1.
            ShipZoomDistance = Config.Bind("1 - Camera", "Ship zoom distance", 24f,
                new ConfigDescription("Farthest camera zoom in meters for the helmsman and passengers on a ship.",
                    new AcceptableValueRange<float>(1f, 100f)));

            // Bound through Synced, so this switch and the lifetime below are admin-only entries,
            // unlike the camera settings above.
            DroppedItemsEnabled = Config.Bind("2 - Dropped items", "Enabled", true,
                Synced("Use the lifetime below instead of the game's 1 hour for dropped items."));
            // The 0.1 floor keeps the lifetime positive. A 0 in the file is clamped to 0.1 hours,
            // and 5000 to 1000.
            DroppedItemLifetimeHours = Config.Bind("2 - Dropped items", "Lifetime hours", 3f,
                Synced("Hours of world time a dropped item lasts before the game removes it."
                    + " As in the game, an item inside a base, within 25 m of a player, in tar"
                    + " or part of a build stays. The game's own lifetime is 1 hour, which"
                    + " a night's sleep can skip at once.",
                    new AcceptableValueRange<float>(0.1f, 1000f)));

            ShipRemovalEnabled = Config.Bind("3 - Ship and cart removal", "Enabled", true,
                Synced("Hold Ctrl and use the hammer's remove button to take apart a raft, karve,"
                    + " longship, drakkar or cart. The game's normal rules still apply: a"
                    + " workbench in range, no ward or no-build zone, nobody aboard a raft."
                    + " Every material is refunded and the cargo drops in crates."));

            TombEnabled = Config.Bind("4 - Tombstone retrieval", "Enabled", true,
                Synced("Players can type retrievetomb (or gettomb) in the F5 console,"
                    + " or /retrievetomb in chat, to bring their own tombstones to where they stand."));
            // An int range: -5 in the file becomes 0 and 7200 becomes 3600.
            TombCooldownSeconds = Config.Bind("4 - Tombstone retrieval", "Cooldown seconds",
                10,
                Synced("Seconds a player must wait between retrievals. 0 turns the wait off.",
                    new AcceptableValueRange<int>(0, 3600)));

            // binds the skill-loss settings
            SkillSettings.Bind(Config, Synced);

            // Reads the config file's text into a lookup whose keys take the "section|key" form
            // used by the ContainsKey checks below. It runs here, before any of the later sections
            // are bound in this run. So a later key found in this snapshot was already in the file
            // when the game started and was not written by a Bind from this run. The first-start
            // imports depend on that.
            Dictionary<string, string> cached = ConfigText.Read(Config.ConfigFilePath);

            // Glow changes take effect live through the SettingChanged handlers attached near the
            // end of Awake, which call UpgradeGlow.RefreshAll for this entry and the strength
            // below.
            GlowEnabled = Config.Bind("7 - Visual effects", "Upgrade glow", true,
                "Use the glow strength below for gear upgraded past its normal max level"
                + " (the game makes such gear glow brighter with every extra level). Personal.");
            GlowStrength = Config.Bind("7 - Visual effects", "Upgrade glow strength", 1f,
                new ConfigDescription(
                    "Strength of that glow: its particles, colour and light. 1 = the game's"
                    + " normal glow, 0.5 = half, 0 = no glow at all, 2 = twice as strong."
                    + " Personal.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The TreeDust patch classes are applied below whatever this holds. The default of 1
            // is the top of the range, so the setting can only lower the amount: 1.5 in the file
            // reads as 1.
            QolTreeDust = Config.Bind("7 - Visual effects", "Tree-felling dust", 1f,
                new ConfigDescription(
                    "Dust and debris from trees and logs being hit, falling, landing and breaking."
                    + " 1 = the game's normal amount, 0.5 = half, 0 = none. Sounds stay. Personal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The dimmer entries are bound even when the DimmerModId plugin is loaded. In that
            // case the CombatEffects patches are never applied, so these values sit in the file
            // unused.
            DimEnabled = Config.Bind("7 - Visual effects", "Combat effects dimmer", true,
                "Make the particles that cover creatures in a fight fainter, so their attack"
                + " wind-ups stay visible: set how much with the three values below"
                + " (all 1 = the game's normal). Applies from the next hit. Personal.");
            DimOpacity = Config.Bind("7 - Visual effects", "Combat effects opacity", 1f,
                new ConfigDescription(
                    "1 = fully visible (the game's normal), 0.35 = faint, 0 = invisible. Personal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            DimBrightness = Config.Bind("7 - Visual effects", "Combat effects brightness", 1f,
                new ConfigDescription("1 = the game's normal, lower = darker. Personal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            DimSize = Config.Bind("7 - Visual effects", "Combat effects size", 1f,
                new ConfigDescription("1 = the game's normal, lower = smaller particles. Personal.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            DimStatus = Config.Bind("7 - Visual effects", "Dim status effects on creatures", true,
                "The flames of a burning creature, frost and poison clouds and the burst on every"
                + " damage tick. Personal.");
            DimCreatureHits = Config.Bind("7 - Visual effects", "Dim creature hit bursts", true,
                "Blood, sparks and the critical and sneak-attack bursts when a creature is hit. Personal.");
            DimWeapons = Config.Bind("7 - Visual effects", "Dim weapon impacts", true,
                "What a player's weapon throws off where it hits, elemental bursts included. Personal.");
            DimImpacts = Config.Bind("7 - Visual effects", "Dim projectile and area impacts", true,
                "Arrows, bolts, staff shots, bombs and area attacks from players where they hit. Personal.");
            DimOnPlayers = Config.Bind("7 - Visual effects", "Also dim effects on players", false,
                "Also dim status effects and hit bursts on players, yourself included. Personal.");

            // Computed once and reused for every block below that binds entries tied to that
            // plugin, and for the EnableEpicLoot call. That keeps the set of bound entries and the
            // set of applied patches in step.
            bool epicLoot = Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");
            if (epicLoot)
            {
                HideGlowing = Config.Bind("7 - Visual effects", "Hide Glowing enchantment", false,
                    "Hide the light and sparkles of Epic Loot's Glowing enchantment, on everyone."
                    + " Only on your screen; the enchantment still works. Personal.");
                HideEnchantEffects = Config.Bind("7 - Visual effects", "Hide all enchantment effects", false,
                    "Hide every visual effect of Epic Loot enchantments and legendary items"
                    + " (auras, flames, sparkles), on everyone. Only on your screen. Personal.");
                HideLegendaryLooks = Config.Bind("7 - Visual effects", "Hide legendary looks", false,
                    "Show Epic Loot legendary items with their normal look instead of their special texture"
                    + " (like the blue Heimdall armor). Only on your screen. Personal.");
            }

            // CarryOver receives the snapshot, another section name, a key and the entry bound
            // above, so it has to come after the entry exists. It also runs before the
            // SettingChanged handlers are attached, so any value it sets cannot call
            // UpgradeGlow.RefreshAll during startup.
            ConfigText.CarryOver(Config, cached, "7 - Upgrade glow", "Enabled", GlowEnabled);
            ConfigText.CarryOver(Config, cached, "7 - Upgrade glow", "Glow strength", GlowStrength);
            // The dimmer import runs only when the DimmerModId plugin isn't loaded and the opacity
            // key was missing from the snapshot. Once that entry is in the file, a later start
            // finds the key and skips the import.
            if (!Chainloader.PluginInfos.ContainsKey(DimmerModId)
                && !cached.ContainsKey("7 - Visual effects|Combat effects opacity"))
            {
                ConfigText.ImportDimmer(Config);
            }

            // Awake never reads this value: the four AttackCancel patch classes are applied either
            // way.
            AttackCancelEnabled = Config.Bind("8 - Attack cancel", "Enabled", true,
                Synced("Pressing block during an attack's windup or recovery abandons the attack"
                    + " and raises the guard at once, so you can parry mid-swing. A hit the swing"
                    + " hasn't reached never lands; stamina already paid and a hit already dealt stay."
                    + " Cancelling never lets you attack faster."));

            // Read once below to decide whether GameFixes.Patches is applied at all. Changing it
            // while the game runs has no effect in this class, which matches its text asking for a
            // restart.
            GameFixesEnabled = Config.Bind("10 - Bug fixes", "Game bug fixes", true,
                "Fixes for bugs in Valheim: dropped fast bow shots, swings stopped by the deck of the"
                + " ship you stand on, broken fuling shaman shields still blocking, plants that stop"
                + " growing, buried ore veins losing support, berry bushes slow to regrow."
                + " Takes effect after a restart; keep it the same on the server and every player's game.");
            // Bound only inside the epicLoot check. EnableEpicLoot reads this entry without a null
            // check, which holds because EnableEpicLoot is called only under that same condition.
            if (epicLoot)
            {
                EpicLootFixesEnabled = Config.Bind("10 - Bug fixes", "Epic Loot enchantment fixes", true,
                    "Fixes for Epic Loot enchantments: Riches, Fire Rate, Noise, +Ranged Skills,"
                    + " Meads Cooldown, Indestructible, Bountiful Harvest, Quick Draw crossbow reload"
                    + " and Air Jump near the ground."
                    + " Takes effect after a restart; keep it the same on the server and every player's game.");
            }
            if (epicLoot)
            {
                FasterChestLoading = Config.Bind("10 - Bug fixes", "Epic Loot faster chest loading", true,
                    "Epic Loot goes through every item of every loaded chest each time the game checks"
                    + " it for changes (once a second, more often with crafting-from-chests mods),"
                    + " even when nothing changed. On: it only does so when the chest's items really"
                    + " changed, with the same result. Personal.");
            }

            // The whole bounty block is bound only when that plugin is loaded, so none of these
            // entries appear in the file otherwise. Six of them are admin-only and BountyHealthBar
            // is personal.
            if (epicLoot)
            {
                BountyMainKillOnly = Config.Bind("9 - Epic Loot bounties", "Complete on main target",
                    true,
                    Synced("A bounty completes when its main target dies; its minions are optional. Off: Epic Loot's rule, every minion must die too."));
                BountySpreadOut = Config.Bind("9 - Epic Loot bounties", "Spread out new bounties",
                    true,
                    Synced("Place each new bounty evenly across its biome's distance band, at least the spacing below from every open bounty and unopened treasure chest. Off: Epic Loot's own placement, where players' bounties pile onto the same few spots."));
                // A negative value in the file is clamped to 0, and 9000 to 5000.
                BountySpacing = Config.Bind("9 - Epic Loot bounties", "Spacing", 300f,
                    Synced("Meters a new bounty keeps from other open bounties and treasure chests, or as far as possible when no spot is that far.",
                        new AcceptableValueRange<float>(0f, 5000f)));
                // An int from 0 to 5: a 7 in the file reads as 5.
                BountyExtraCopies = Config.Bind("9 - Epic Loot bounties", "Extra enchanted copies",
                    1,
                    Synced("Each enchanted equipment drop from a bounty's main target is rolled again this many times, each copy with its own enchantments. 0 = Epic Loot's normal drops.",
                        new AcceptableValueRange<int>(0, 5)));
                BountyGuaranteedItem = Config.Bind("9 - Epic Loot bounties", "Guaranteed enchanted item",
                    true,
                    Synced("A bounty's main target always drops at least one enchanted item from its own equipment loot."));
                BountyNormalScaling = Config.Bind("9 - Epic Loot bounties", "Normal star scaling",
                    true,
                    Synced("With StarLevelSystem: bounty targets keep Epic Loot's extra health after reloading and scale with stars like ordinary creatures instead of bosses. Their boss health bar stays."));
                BountyHealthBar = Config.Bind("9 - Epic Loot bounties", "Overhead health bar",
                    true,
                    "Show a small name and health bar above bounty targets, as on ordinary creatures, besides the boss bar at the top of the screen. Personal.");
            }

            // Awake reads none of these quality-of-life values. The QualityOfLife.Patches group
            // and the grave-slot patches are applied regardless of them.
            QolNoAutoEquip = Config.Bind("11 - Quality of life", "No auto-equip on pickup", true,
                "Walking over a club, pickaxe or torch with empty hands doesn't put it in your hands. Personal.");
            QolLiveBuildMenu = Config.Bind("11 - Quality of life", "Live hammer menu", true,
                "Hammer piece icons update as you walk in and out of workbench or chest range,"
                + " without reopening the menu. Personal.");
            QolBuildToolHealthBars = Config.Bind("11 - Quality of life", "Health bars with build tools",
                true,
                "Creature health bars still show while you hold the hammer, hoe or cultivator. Personal.");
            QolCombatHealthBars = Config.Bind("11 - Quality of life", "Combat health bars", true,
                "Alerted enemies and animals being tamed (or tamed) keep their health bars through"
                + " mist, trees and buildings; the ground and rock still hide them. Personal.");
            QolAttackerRange = Config.Bind("11 - Quality of life", "Attacker health bar range",
                15f,
                new ConfigDescription(
                    "An enemy attacking you within this many meters shows its health bar through anything. Personal.",
                    new AcceptableValueRange<float>(0f, 100f)));
            QolTamingHover = Config.Bind("11 - Quality of life", "Taming info at range", true,
                "See an animal's taming progress from health-bar range, and pet or rename big animals"
                + " while standing beside them. Personal.");
            QolGraveSlots = Config.Bind("11 - Quality of life", "Tombstone items back in their slots",
                true,
                "Recovering your own tombstone returns every item to the slot it had when you died;"
                + " items picked up since then move aside. Personal.");
            // AutoPickupKey.Initialize is run later in Awake with no condition. Because this entry
            // is bound first, it already holds the file's value when that initializer runs.
            QolAutoPickupKey = Config.Bind("11 - Quality of life", "Auto-pickup key with Equipment & Quick Slots",
                true,
                "When a quick slot uses V, auto-pickup moves to ] (right bracket), so pressing V on an"
                + " empty quick slot can't switch auto-pickup off. Read at startup. Personal.");
            // The InventorySlotsVisibility patch class is applied below whatever this holds.
            InventorySlotsVisibility = Config.Bind("11 - Quality of life", "Inventory Slots Visibility",
                true,
                "No inventory slot stays hidden: when a window covers equipment, quick, quiver,"
                + " backpack, chest or inventory-row slots, or pushes them past the screen edge,"
                + " that window moves just enough to show them, at any screen size from 16:9 to"
                + " 32:9 and any GUI scale. It moves back when no longer in the way, and each move"
                + " is noted once in the log. Only looks again when the layout changes. Personal.");
            StatusEffectNamesHidden = Config.Bind("11 - Quality of life", "Hide status effect names",
                true,
                "Status effect icons stay where the game puts them, beside the minimap, but without"
                + " their names (which get cut short). The time left, or the comfort level while"
                + " resting, still shows on each icon. Personal.");
            // One of the few admin-only entries in this section. The ones around it are personal.
            QolTamedCrops = Config.Bind("11 - Quality of life", "Tamed animals spare crops", true,
                Synced("Your tamed animals walking through farm crops and planted bushes don't"
                    + " trample them. Wild animals and attacks still do damage."));
            QolSwimSpeed = Config.Bind("11 - Quality of life", "Swim skill raises swim speed", true,
                Synced("Swimming speed rises with the Swim skill the way running speed rises with Run:"
                    + " up to +25% at level 100."));
            // Clamped to 0 through 150, so 200 in the file reads as 150.
            QolSneakSpeed = Config.Bind("11 - Quality of life", "Sneak skill raises sneak speed", 100f,
                Synced("Percent faster sneaking at Sneak level 100, rising with the skill: 100 = 2 m/s"
                    + " becomes 4 m/s, as fast as jogging but quiet; 50 = 3 m/s. Not while over-encumbered."
                    + " 0 = off, the game's normal.",
                    new AcceptableValueRange<float>(0f, 150f)));

            // smelter-type stations plus the eitr refinery and spinning wheel
            SmelterOreCapacity = Config.Bind("12 - Smelters and kilns", "Ore capacity", 1f,
                Synced("Multiplies how much ore (or wood, flax, sap...) smelter-type stations hold:"
                    + " smelter, blast furnace, charcoal kiln, eitr refinery, spinning wheel."
                    + " Windmills have their own settings below."
                    + " 1 = the game's normal, 2 = twice as much. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The 0.5 floor shared by the capacity and speed entries here means a 0 in the file
            // reads as 0.5, never zero.
            SmelterFuelCapacity = Config.Bind("12 - Smelters and kilns", "Fuel capacity", 1f,
                Synced("Multiplies how much fuel (coal, wood) these stations hold."
                    + " 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            SmelterSpeed = Config.Bind("12 - Smelters and kilns", "Speed", 1f,
                Synced("Speeds up these stations: 2 = twice as fast. 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The lowest accepted value is 0.1: a 0 in the file is clamped up to it, and 8 down to
            // 5.
            SmelterFuelPerProduct = Config.Bind("12 - Smelters and kilns", "Fuel per product", 1f,
                Synced("Multiplies the fuel used for each product, rounded and never below 1 where"
                    + " the game uses fuel: 0.5 makes the smelter use 1 coal per bar instead of 2."
                    + " 1 = the game's normal. Applies as stations load.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            // The floor is 1, so this can only raise output: 0.5 in the file reads as 1.
            SmelterOutput = Config.Bind("12 - Smelters and kilns", "Output", 1f,
                Synced("Multiplies what each product gives: 2 = two bars per ore,"
                    + " 1.5 = a 50% chance of a second one. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            WindmillSpeed = Config.Bind("12 - Smelters and kilns", "Windmill speed", 2f,
                Synced("Speeds up windmills grinding barley into flour: 2 = half the time."
                    + " 1 = the game's normal. Applies as windmills load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            WindmillCapacity = Config.Bind("12 - Smelters and kilns", "Windmill capacity", 1f,
                Synced("Multiplies how much barley a windmill holds. 1 = the game's normal. Applies as windmills load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            WindmillOutput = Config.Bind("12 - Smelters and kilns", "Windmill output", 1f,
                Synced("Multiplies the flour each barley gives: 1.5 = a 50% chance of a second one."
                    + " 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // Range 0 to 1, so 1.2 in the file reads as 1.
            WindmillMinWind = Config.Bind("12 - Smelters and kilns", "Windmill minimum wind", 0f,
                Synced("The least power a windmill runs at, however calm the wind: 0.5 = never below"
                    + " half speed. Cover over the sails still slows it. 0 = the game's normal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A free string with no range check. An empty string is the default.
            SmelterExcluded = Config.Bind("12 - Smelters and kilns", "Excluded stations", "",
                Synced("Stations these settings leave alone, by prefab name, separated by commas:"
                    + " smelter, blastfurnace, charcoal_kiln, eitrrefinery, piece_spinningwheel,"
                    + " windmill (or a modded station's prefab name). A windmill listed here ignores"
                    + " the windmill settings too."));

            // The SmelterSettings, its nested Output and WindPower classes, and FermenterSettings
            // are all applied below whatever these entries hold.
            FermenterSpeed = Config.Bind("13 - Fermenters", "Speed", 1f,
                Synced("Speeds up fermenting: 2 = half the time. 1 = the game's normal. Applies as fermenters load.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            FermenterOutput = Config.Bind("13 - Fermenters", "Output", 1f,
                Synced("Multiplies the meads each batch gives, rounded: 1.5 turns 6 into 9."
                    + " 1 = the game's normal. Applies as fermenters load."
                    + " (A fermenter always holds one batch, so there's no capacity setting.)",
                    new AcceptableValueRange<float>(0.5f, 5f)));

            // Floor of 1, so 0.8 in the file reads as 1 and this can only widen the range.
            StationRange = Config.Bind("14 - Crafting stations", "Build range", 1f,
                Synced("Multiplies the build range around workbenches, forges and other crafting"
                    + " stations, extension bonuses included. 1 = the game's normal;"
                    + " 1.5 = half again as far.",
                    new AcceptableValueRange<float>(1f, 5f)));

            MapRevealRadius = Config.Bind("16 - Map", "Reveal radius", 1f,
                Synced("Multiplies how far around you the map is revealed as you explore"
                    + " (game: 100 m). 1 = the game's normal; 1.5 = 150 m.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // A personal switch in a section that is otherwise admin-only. The DeathMarkers patch
            // class is applied whatever it holds.
            DeathMarkerButton = Config.Bind("16 - Map", "Remove death markers button", true,
                "Adds a button by the skull icon on the large map that removes all death markers"
                + " (click twice to confirm). Your own pins stay. Personal.");

            // Range 0 to 10: 12 in the file reads as 10, a negative value as 0.
            CartHealthBonus = Config.Bind("15 - Carts and boats", "Cart health from Crafting skill", 4f,
                Synced("New carts get extra health from their builder's Crafting skill: this value times the skill share, so 4 = +400% at Crafting 100, +200% at 50. Changing it rescales existing crafted carts. 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f)));
            BoatHealthBonus = Config.Bind("15 - Carts and boats", "Boat health from Crafting skill",
                1f,
                Synced("New boats (raft, karve, longship, drakkar) get extra health the same way: 1 = +100% at Crafting 100, +50% at 50. Changing it rescales existing crafted boats. 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // These carry-overs come after every section 12 to 16 entry above has been bound. Two
            // keys, "Smelter ore capacity" and "Smelter capacity", both map to SmelterOreCapacity
            // and are called in that order. Every other key maps to its own entry.
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter ore capacity", SmelterOreCapacity);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter capacity", SmelterOreCapacity);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter fuel capacity", SmelterFuelCapacity);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter speed", SmelterSpeed);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter fuel per product", SmelterFuelPerProduct);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter output", SmelterOutput);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Smelter excluded stations", SmelterExcluded);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Fermenter speed", FermenterSpeed);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Fermenter output", FermenterOutput);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Crafting station range", StationRange);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Map reveal radius", MapRevealRadius);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Cart health from Crafting skill", CartHealthBonus);
            ConfigText.CarryOver(Config, cached, "12 - Stations, vehicles and map", "Boat health from Crafting skill", BoatHealthBonus);

            // Read once at startup, inside the double-bed lambda further down. That lambda runs
            // only when the other double-bed plugin isn't loaded, so the feature needs both
            // conditions.
            BedEnabled = Config.Bind("17 - Double dragon bed", "Enabled", true,
                "Each half of the dragon bed is a bed of its own: two players can claim it, sleep"
                + " side by side and respawn on their own half. One player owning both halves sleeps"
                + " in the middle. Shift+E on your half gives it up. Read at startup; keep it the"
                + " same on the server and every player's game.");
            BedBlankets = Config.Bind("17 - Double dragon bed", "Blankets", true,
                "The fur draped over each half's edge rolls up at the sleeper's feet and unrolls"
                + " over them, shaped to what they wear. Only looks. Personal.");
            ConfigText.CarryOver(Config, cached, "13 - Double dragon bed", "Enabled", BedEnabled);
            ConfigText.CarryOver(Config, cached, "13 - Double dragon bed", "Blankets", BedBlankets);
            // The blanket value is copied from the other bed plugin's config file only when
            // neither this section nor the one in the carry-over above had the key in the
            // snapshot.
            if (!cached.ContainsKey("17 - Double dragon bed|Blankets")
                && !cached.ContainsKey("13 - Double dragon bed|Blankets"))
            {
                ConfigText.CopyBool(Config, "hansenbansen.doublebed.cfg",
                    "Blankets", "Enabled", BedBlankets);
            }

            // Most trophy entries are admin-only. The display and message switches further down
            // are personal. Trophies.Patches is applied only when the trophy plugin named in the
            // EnableUnlessInstalled call isn't loaded, but every entry here is bound either way.
            TrophyPity = Config.Bind("18 - Trophies", "Pity", true,
                Synced("Every kill that drops no trophy makes that creature's next trophy more"
                    + " likely; the count resets when it drops."));
            TrophyFlatMode = Config.Bind("18 - Trophies", "Flat growth", false,
                Synced("Off: each dry kill multiplies the chance (10% -> 11% -> 12.1% with 0.1"
                    + " growth). On: each dry kill adds the flat bonus below."));
            TrophyGrowth = Config.Bind("18 - Trophies", "Growth per dry kill", 0.1f,
                Synced("Multiplying growth per dry kill: 0.1 = +10% of the current chance.",
                    new AcceptableValueRange<float>(0f, 2f)));
            TrophyRareThreshold = Config.Bind("18 - Trophies", "Rare trophy threshold", 0.05f,
                Synced("Trophies whose normal chance is at or below this (0.05 = 5%) use the rare growth below.",
                    new AcceptableValueRange<float>(0f, 1f)));
            TrophyRareGrowth = Config.Bind("18 - Trophies", "Rare growth per dry kill", 0.2f,
                Synced("Multiplying growth per dry kill for rare trophies.",
                    new AcceptableValueRange<float>(0f, 2f)));
            TrophyFlatBonus = Config.Bind("18 - Trophies", "Flat bonus per dry kill", 0.05f,
                Synced("With flat growth: chance added per dry kill, 0.05 = +5 percentage points.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // An int from 0 to 1000: a negative value in the file reads as 0.
            TrophyGuarantee = Config.Bind("18 - Trophies", "Guarantee after dry kills", 0,
                Synced("A trophy always drops after this many dry kills. 0 = off.",
                    new AcceptableValueRange<int>(0, 1000)));
            TrophyExtraKillsPerStar = Config.Bind("18 - Trophies", "Extra dry kills per star", 1,
                Synced("A starred creature that drops no trophy counts as this many extra dry kills"
                    + " per star. 0 = one kill each.",
                    new AcceptableValueRange<int>(0, 10)));
            TrophyChanceMultiplier = Config.Bind("18 - Trophies", "Chance multiplier", 1f,
                Synced("Multiplies the normal trophy chance before pity. 1 = the game's normal.",
                    new AcceptableValueRange<float>(0f, 10f)));
            TrophyOnlyMine = Config.Bind("18 - Trophies", "Only count my kills", true,
                Synced("Kills count for the player who made them: the last hit (burning and poison"
                    + " after a hit count), or their tames and summons. This works in multiplayer"
                    + " even when the creature is run by another player's game. On: kills with no"
                    + " player behind them (other creatures, falls, traps) count for no one."
                    + " Off: they count for the player whose game runs the creature."));
            TrophyOnlyUncollected = Config.Bind("18 - Trophies", "Only uncollected trophies", false,
                Synced("Pity and the chance multiplier only apply to trophies this character has never picked up."));
            TrophyShowChances = Config.Bind("18 - Trophies", "Show chances in Trophies tab", true,
                "Each trophy shows its next drop chance and dry kills. Personal.");
            TrophyShowMissing = Config.Bind("18 - Trophies", "Show missing trophies", true,
                "Trophies you haven't collected yet show greyed out in the place they'll take. Personal.");
            TrophySpoilerFree = Config.Bind("18 - Trophies", "Spoiler-free", true,
                "Missing trophies of creatures you've never killed show as a dark shape named ??????;"
                + " after your first kill they show greyed out with their name. Personal.");
            TrophyHidden = Config.Bind("18 - Trophies", "Hidden trophies", "TrophyDeerWhite",
                "Trophy prefab names, separated by commas, never shown as missing."
                + " TrophyDeerWhite is unfinished game content. Personal.");
            TrophyNotify = Config.Bind("18 - Trophies", "Message on drop", false,
                "Show a message when a trophy drops. Personal.");
            TrophyShowProgress = Config.Bind("18 - Trophies", "Message on dry kill", false,
                "After a kill without a trophy, show the dry kills and the new chance. Personal.");

            // Carries each trophy entry over from the section "14 - Trophies" under its own key,
            // taken from Definition.Key. For TrophyPity the key is "Pity", so the lookup is for
            // that section and "Pity", the pair whose snapshot form appears in the check below. A
            // new trophy setting must be added to this array to be carried over.
            foreach (ConfigEntryBase trophySetting in new ConfigEntryBase[]
            {
                TrophyPity, TrophyFlatMode, TrophyGrowth, TrophyRareThreshold, TrophyRareGrowth,
                TrophyFlatBonus, TrophyGuarantee, TrophyExtraKillsPerStar, TrophyChanceMultiplier,
                TrophyOnlyMine, TrophyOnlyUncollected, TrophyShowChances, TrophyShowMissing,
                TrophySpoilerFree, TrophyHidden, TrophyNotify, TrophyShowProgress})
            {
                ConfigText.CarryOver(Config, cached, "14 - Trophies", trophySetting.Definition.Key, trophySetting);
            }
            // The import runs only on a start where neither this section nor "14 - Trophies" had
            // Pity in the snapshot. Unlike the dimmer import, it does not check whether the other
            // trophy plugin is loaded.
            if (!cached.ContainsKey("18 - Trophies|Pity") && !cached.ContainsKey("14 - Trophies|Pity"))
            {
                ConfigText.ImportTrophyAssister(Config);
            }

            // Spearfishing is a single patch class applied below unless the spearfishing plugin
            // named there is loaded. The four entries are bound either way.
            FishSpears = Config.Bind("19 - Spearfishing", "Spears", true,
                Synced("A thrown spear that hits a fish in the water kills it; the fish floats up to be picked up. Modded spears count too."));
            FishHarpoons = Config.Bind("19 - Spearfishing", "Harpoons", true,
                Synced("A harpoon that hits a fish in the water pulls it straight into your inventory (or leaves it floating when there's no room)."));
            FishBows = Config.Bind("19 - Spearfishing", "Bows", true,
                Synced("Arrows kill fish in the water the same way."));
            FishCrossbows = Config.Bind("19 - Spearfishing", "Crossbows", true,
                Synced("Crossbow bolts kill fish in the water the same way."));
            // Runs only on a start where the Spears key was missing from the snapshot.
            if (!cached.ContainsKey("19 - Spearfishing|Spears"))
            {
                ConfigText.ImportSpearfishing(Config);
            }

            // The three drop multipliers share a floor of 1, so 0.5 in the file reads as 1 and
            // none of them can reduce drops.
            LootCreatures = Config.Bind("22 - Loot and items", "Creature drops", 1f,
                Synced("Multiplies what creatures drop, after the game's own roll (stars and world"
                    + " modifiers included). 1 = the game's normal, 3 = three times as much;"
                    + " 1.5 = one and a half times on average. Items dropped once per player stay"
                    + " as they are.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootResources = Config.Bind("22 - Loot and items", "Resource drops", 1f,
                Synced("Multiplies what trees, logs, rocks, ore veins, destroyed objects and dungeon"
                    + " loot piles drop. 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootPickables = Config.Bind("22 - Loot and items", "Pickable drops", 1f,
                Synced("Multiplies what you pick: berries, mushrooms, crops, and flint, stones and branches lying on the ground."
                    + " 1 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            LootTrophies = Config.Bind("22 - Loot and items", "Multiply trophies too", false,
                Synced("Off: trophies always drop one at a time. On: the creature multiplier applies to trophies too."));
            LootNever = Config.Bind("22 - Loot and items", "Never multiplied",
                "chest_hildir1, chest_hildir2, chest_hildir3",
                Synced("Item prefab names, separated by commas, that are never multiplied. Hildir's quest chests are in it by default."));
            LootOnly = Config.Bind("22 - Loot and items", "Only multiply these", "",
                Synced("Item prefab names, separated by commas. When set, only these items are multiplied; empty = every item."));
            // Range 0 to 1, with 0 accepted. A 1.5 in the file reads as 1, so weights can only go
            // down.
            ItemWeight = Config.Bind("22 - Loot and items", "Item weight", 1f,
                Synced("Multiplies every item's weight: 0.7 = 30% lighter, 0 = weightless."
                    + " 1 = the game's normal. Applies to every item at once, carried, crafted or dropped.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // An int range: 0 in the file reads as 1 and 20 reads as 10.
            ItemStackSize = Config.Bind("22 - Loot and items", "Stack size", 1,
                Synced("Multiplies how many of an item fit in one stack (items that stack at all):"
                    + " 2 = 100 wood per stack instead of 50. 1 = the game's normal.",
                    new AcceptableValueRange<int>(1, 10)));
            PickupRangeSetting = Config.Bind("22 - Loot and items", "Auto-pickup range", 2f,
                Synced("Meters around a player that items are picked up automatically. 2 = the game's normal.",
                    new AcceptableValueRange<float>(1f, 10f)));
            ItemsFloat = Config.Bind("22 - Loot and items", "Items float in water", false,
                Synced("Every dropped item floats instead of sinking. Applies to items dropped from now on."));
            // EssenceForAll is initialized and patched only when the other essence plugin isn't
            // loaded. The three essence entries are bound either way.
            EssenceForEveryone = Config.Bind("22 - Loot and items", "Essence for everyone", true,
                Synced("Thunderblood and Frostfire essence always drop from the creatures that carry"
                    + " them, one for each player who was nearby when the creature appeared (stars"
                    + " still add the game's extra). The creature drop multiplier doesn't apply to them."));
            EssenceItems = Config.Bind("22 - Loot and items", "Essence items",
                "OrbThunderBlood, OrbFrostFire",
                Synced("Item prefab names, separated by commas, that Essence for everyone applies to."
                    + " The log lists which creatures carry them as the game starts."));
            EssencePlayerRange = Config.Bind("22 - Loot and items", "Essence player range", 200f,
                Synced("Players within this many meters of a creature when it appears each get one"
                    + " essence. 0 = every player in the world.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // Runs only on a start where the Creature drops key was missing from the snapshot.
            if (!cached.ContainsKey("22 - Loot and items|Creature drops"))
            {
                ConfigText.ImportDropMoreLoot(Config);
            }

            // The InventoryRows patch class is applied whatever these entries hold.
            RowsEarlier = Config.Bind("23 - Inventory rows", "Earlier rows from Haldor", true,
                Synced("Haldor's two inventory rows unlock after the Elder (1,000 coins) and Bonemass"
                    + " (2,000) instead of Moder and the Queen. Off: the game's own timing."));
            RowsThird = Config.Bind("23 - Inventory rows", "Third row from Haldor", true,
                Synced("Haldor also sells a third row, Roomier pockets, once per character. A character"
                    + " that bought it with EpicLoot Progression Fix keeps it and can't buy it again."));
            RowsThirdPrice = Config.Bind("23 - Inventory rows", "Third row price", 3000,
                Synced("Coins for Roomier pockets.",
                    new AcceptableValueRange<int>(1, 100000)));
            RowsThirdBoss = Config.Bind("23 - Inventory rows", "Third row unlock", "defeated_goblinking",
                Synced("World key that must be set before Haldor offers Roomier pockets:"
                    + " defeated_goblinking = Yagluth, defeated_queen = the Queen,"
                    + " defeated_fader = Fader; empty = always."));

            // Clamped to 1 through 100: 0 reads as 1 and 150 as 100. The SleepVote.Patches group
            // is applied regardless of this section's values.
            SleepShare = Config.Bind("24 - Sleeping", "Share of players needed", 50,
                Synced("Percent of players who must be in bed or emoting to skip the night."
                    + " Only they sleep through it; everyone else keeps playing. When everyone"
                    + " is in bed the night is skipped as usual. 100 with Beds only = the game's normal.",
                    new AcceptableValueRange<int>(1, 100)));
            // Stored by enum member name, so the file holds "AnyEmote" for the default.
            SleepVoteMode = Config.Bind("24 - Sleeping", "Emotes count", SleepVotes.AnyEmote,
                Synced("Who counts besides players in bed: AnyEmote = anyone using an emote and"
                    + " standing still (moving cancels it); SittingOnly = anyone sitting;"
                    + " BedsOnly = beds only."));
            SleepInBed = Config.Bind("24 - Sleeping", "Players in bed needed", 1,
                Synced("At least this many players must be in an actual bed before emotes count.",
                    new AcceptableValueRange<int>(1, 10)));

            // The ItemStands setup and its console commands are applied only when the other
            // item-stand plugin isn't loaded. This section's entries are bound regardless.
            ItemStandMode = Config.Bind("25 - Item stands", "Items allowed", ItemStandItems.All,
                Synced("Which items go on item stands: All = any item; Compatible = only items that"
                    + " have a stand model; Vanilla = the game's normal."));
            ItemStandIds = Config.Bind("25 - Item stands", "Stands", "itemstand,itemstandh,Placeable_HardRock",
                Synced("Which item stands this applies to, by prefab name, separated by commas:"
                    + " itemstand (wall), itemstandh (horizontal), Placeable_HardRock (pet rock)."));
            ItemStandAdjust = Config.Bind("25 - Item stands", "Adjustments", true,
                Synced("Players can resize, turn and move the item on a stand with the"
                    + " itemstand_scale, itemstand_rotation and itemstand_offset console commands"
                    + " (outside other players' wards), and the default adjustments below apply."
                    + " Off: items sit as placed. Many adjusted stands can cost some performance."));
            // Range 0 to 20, with 0 accepted: 25 in the file reads as 20.
            ItemStandMaxOffset = Config.Bind("25 - Item stands", "Largest offset", 2f,
                Synced("Meters an item can be moved from its place with itemstand_offset. 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 20f)));
            ItemStandMaxScale = Config.Bind("25 - Item stands", "Largest size", 5f,
                Synced("Times its normal size an item can be made with itemstand_scale. 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 50f)));
            ItemStandTransformations = Config.Bind("25 - Item stands", "Default adjustments",
                "WolfFang,0,-0.254",
                Synced("Adjustments for every stand holding an item, separated by |:"
                    + " id,distance,offset_x,offset_y,angle_1,angle_2,angle_3,scale_1,scale_2,scale_3."
                    + " Example: Wood,0,0,0,0,0,0,2,2,2 shows wood twice as big."));
            ItemStandLegacy = Config.Bind("25 - Item stands", "Simple models", false,
                Synced("Uses the item's first model part only. Try this if items look wrong on stands;"
                    + " some items then can't go on stands or show only part of their model."));
            // A personal switch between admin-only ones in the same section.
            ItemStandHide = Config.Bind("25 - Item stands", "Hide stands holding an item", false,
                "Hides the stand itself while it holds an item, so only the item shows."
                + " itemstand_hide sets this per stand for everyone. Personal.");
            ItemStandCloser = Config.Bind("25 - Item stands", "Items closer to the wall", false,
                "Items sit against the stand instead of slightly in front of it. Personal.");

            // Bound regardless. The ComfortHelper patches and its chat command are set up only
            // when the comfort helper plugin isn't loaded.
            ComfortTab = Config.Bind("27 - Comfort", "Comfort tab", true,
                "A Comfort tab in the build menu with every comfort piece, one category per comfort"
                + " group (only the best piece of a group within 10 m counts). Check marks show what"
                + " is nearby: green counts, grey is outdone by a better piece of its group."
                + " Read at startup. Personal.");
            ComfortTabName = Config.Bind("27 - Comfort", "Tab name", "Comfort",
                "Name of the Comfort tab. Read at startup. Personal.");
            ComfortChecksEverywhere = Config.Bind("27 - Comfort", "Check marks in every tab", false,
                "Also show the check marks on comfort pieces in the other build menu tabs. Personal.");
            ComfortHoverInfo = Config.Bind("27 - Comfort", "Comfort in piece descriptions", true,
                "Comfort pieces say in their build menu description what they are worth and what they"
                + " would add where you stand. Personal.");
            ComfortRestingMessage = Config.Bind("27 - Comfort", "Message when resting", true,
                "When you start resting, a message shows your comfort and the pieces you know that"
                + " would raise it most. /comfort in chat lists them all any time. Personal.");
            // Range 0 to 3600 seconds: -1 in the file reads as 0.
            ComfortMessageCooldown = Config.Bind("27 - Comfort", "Message cooldown", 600f,
                new ConfigDescription(
                    "Seconds before the resting message shows again. Personal.",
                    new AcceptableValueRange<float>(0f, 3600f)));
            ComfortSuggestions = Config.Bind("27 - Comfort", "Pieces in the message", 4,
                new ConfigDescription(
                    "Pieces listed in the resting message (/comfort lists all). Personal.",
                    new AcceptableValueRange<int>(1, 20)));

            // Recycling.Patches is applied below with no condition. Awake never reads these
            // values.
            RecycleEnabled = Config.Bind("28 - Recycling", "Recycling", true,
                Synced("With a crafting station open, Ctrl + right-click an item in your inventory to"
                    + " take it apart at the station it is made at and get back part of its materials."
                    + " Items made by hand are recycled with just the inventory open."));
            // A float percent from 0 to 100, so 120 in the file reads as 100.
            RecycleShare = Config.Bind("28 - Recycling", "Materials returned", 50f,
                Synced("Percent of the materials given back, rounded down (at least one of the main material).",
                    new AcceptableValueRange<float>(0f, 100f)));
            RecycleUpgrades = Config.Bind("28 - Recycling", "Count upgrades", true,
                Synced("Upgrades count toward what's given back. The idols and other materials only"
                    + " the Forge of Potential uses aren't returned."));
            // Stored by KeyCode name in the file. The default is the left Ctrl key.
            RecycleKey = Config.Bind("28 - Recycling", "Recycle key", KeyCode.LeftControl,
                "Hold this and right-click an item to recycle it. Personal.");
            RecycleConfirmHotbar = Config.Bind("28 - Recycling", "Confirm hotbar items", true,
                "Ask before recycling an item on your hotbar. Enchanted items always ask. Personal.");

            // ServingTray.Patches is applied below with no condition.
            TrayEnabled = Config.Bind("29 - Serving tray", "Every crafted food", true,
                Synced("The serving tray can set out every crafted food that has no place on it yet,"
                    + " from the game and from other mods, like the game's own dishes: one item,"
                    + " eaten and gone. Raw food and food cooked on the cooking station are left"
                    + " out. Takes effect on the next game start."));

            ChestNamesEnabled = Config.Bind("30 - Chests", "Chest names", true,
                Synced("Name a chest by looking at it and pressing the name key. Everyone sees the"
                    + " name in place of the chest's kind. A private chest can only be named by its owner."));
            // KeyboardShortcut takes the main key first and modifiers after it, so the default is
            // N pressed while left Ctrl is held.
            ChestNameKey = Config.Bind("30 - Chests", "Name key",
                new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl),
                "Look at a chest and press this to name it. Leave the name empty to clear it. Personal.");
            ChestContentsEnabled = Config.Bind("30 - Chests", "Show contents", true,
                "Show a row of small item icons with counts under a chest's name when you look at it."
                + " Private chests show theirs only to their owner. Personal.");
            // An int from 16 to 48: 64 in the file reads as 48.
            ChestIconSize = Config.Bind("30 - Chests", "Icon size", 24,
                new ConfigDescription(
                    "Size of the content icons in pixels. The inventory's own are about 64. Personal.",
                    new AcceptableValueRange<int>(16, 48)));
            ChestIconCount = Config.Bind("30 - Chests", "Most icons", 8,
                new ConfigDescription(
                    "Most items shown, the biggest stacks first; the rest show as +N more. Personal.",
                    new AcceptableValueRange<int>(1, 16)));

            // AutoDoors.Patches is applied with no condition, and AutoDoors.Update is called every
            // frame from Update.
            DoorsCloseEnabled = Config.Bind("31 - Doors", "Doors close themselves", true,
                Synced("A door you open shuts on its own after a few seconds, once nobody is standing"
                    + " in the doorway. Only doors players built; doors that need a key are left alone."));
            DoorsCloseSeconds = Config.Bind("31 - Doors", "Seconds open", 5f,
                Synced("How long a door stays open before it closes.",
                    new AcceptableValueRange<float>(1f, 60f)));

            // StationTimers.Patches is applied with no condition. Awake never reads this switch.
            StationTimersEnabled = Config.Bind("32 - Station timers", "Show timers", true,
                "Show the time left when you look at a working smelter, kiln, furnace, spinning"
                + " wheel, windmill, fermenter or cooking station. Personal.");

            // An int from 1 to 10, so 0 in the file reads as 1. Wisplight is initialized and
            // patched only when the other wisp plugin isn't loaded.
            WispLevels = Config.Bind("26 - Wisplight", "Upgrade levels", 5,
                Synced("Highest level the Wisplight can be upgraded to at the workbench. Level 1 is"
                    + " the game's own; 1 = not upgradeable, the game's normal.",
                    new AcceptableValueRange<int>(1, 10)));
            WispRangePerLevel = Config.Bind("26 - Wisplight", "Clearing per level", 5f,
                Synced("Meters of extra mist clearing around the wisp for each level above 1"
                    + " (the game's own is about 10 m, so 5 = about 30 m at level 5).",
                    new AcceptableValueRange<float>(0f, 25f)));
            WispWispsPerLevel = Config.Bind("26 - Wisplight", "Wisps per level", 5,
                Synced("Wisps each upgrade costs, rising with the level the way the game's upgrade"
                    + " costs do (level 5 costs four and a half times this).",
                    new AcceptableValueRange<int>(0, 50)));
            WispSilverPerLevel = Config.Bind("26 - Wisplight", "Silver per level", 10,
                Synced("Silver each upgrade costs, rising the same way.",
                    new AcceptableValueRange<int>(0, 100)));
            WispEitrPerLevel = Config.Bind("26 - Wisplight", "Eitr per level", 0,
                Synced("Refined eitr each upgrade costs, rising the same way. 0 = none.",
                    new AcceptableValueRange<int>(0, 50)));

            // The two enchanting-table sections are bound only when that plugin is loaded. They
            // mix admin-only entries with personal ones such as ChestTrophies, ChestShardstones,
            // LuckyLootMessage, LuckyLootPosition and EitrTooltip.
            if (epicLoot)
            {
                ChestMaterialsEnabled = Config.Bind("20 - Epic Loot enchanting table",
                    "Materials from nearby chests", true,
                    Synced("The enchanting table also takes its costs (enchanting, augmenting, upgrading, sacrificing...)"
                        + " from built chests near you that you can open and nobody else has open."));
                // Range 5 to 100 meters: 2 in the file reads as 5.
                ChestMaterialsRange = Config.Bind("20 - Epic Loot enchanting table", "Chest range",
                    50f,
                    Synced("Meters around you that chests are used from.",
                        new AcceptableValueRange<float>(5f, 100f)));
                ChestTrophies = Config.Bind("20 - Epic Loot enchanting table", "Chest trophies in Sacrifice",
                    true,
                    "The Sacrifice tab also lists trophies from those chests. The same as the"
                    + " \"Include trophies from chests\" checkbox in that tab. Personal.");
                ChestShardstones = Config.Bind("20 - Epic Loot enchanting table",
                    "Chest shardstones in Sacrifice", false,
                    "The Sacrifice tab also lists shardstones from those chests (they turn into"
                    + " shards). Off by default so \"Select All\" can't sacrifice stored shardstones"
                    + " by accident. The same as the \"Include shardstones from chests\" checkbox. Personal.");
                SacrificePerItem = Config.Bind("20 - Epic Loot enchanting table", "Double output per item",
                    true,
                    Synced("The table's chance of double output is rolled for every sacrificed item"
                        + " instead of once for the whole batch (all doubled or nothing). Same average,"
                        + " no all-or-nothing gamble."));
                DamageStacking = Config.Bind("21 - Epic Loot enchantments", "Damage enchantments stack",
                    true,
                    Synced("A weapon can roll several damage enchantments together (fire and frost and"
                        + " +% damage, even the same one twice); Epic Loot normally allows only one."
                        + " Double Magic Shot and Triple Shot are then weighted twice as much, so they"
                        + " stay as likely as before. Only changes new rolls (drops, enchanting, augmenting)."));
                ShotNormalCost = Config.Bind("21 - Epic Loot enchantments", "Double and Triple Shot normal cost",
                    true,
                    Synced("When Double Magic Shot (staffs) or Triple Shot (bows, crossbows) fires its extra"
                        + " projectiles, Epic Loot charges three times the eitr or stamina. On: just the"
                        + " normal cost, so these enchantments are an upgrade, not a trade. Triple Shot"
                        + " still uses 3 arrows."));
                ShotSummonLimit = Config.Bind("21 - Epic Loot enchantments", "Double Magic Shot doubles the summon limit",
                    true,
                    Synced("A summoning staff (the Staff of the Wild's roots) allows a set number of"
                        + " summons at once. Double Magic Shot fires two per cast, so with it the limit doubles."));
                ShardsIgnoreClashes = Config.Bind("21 - Epic Loot enchantments", "Shardstones ignore effect clashes",
                    true,
                    Synced("A shardstone can be socketed even when its effect normally clashes with an"
                        + " effect the item already has (a damage shard on a weapon with a damage"
                        + " enchantment). Runestones, enchanting and loot keep the normal rules."));
                LuckyLootBirds = Config.Bind("21 - Epic Loot enchantments", "Lucky Loot on birds", true,
                    Synced("Birds (crows, seagulls) can get Lucky Loot too, with the same chance and drop"
                        + " multiplier as creatures. Epic Loot itself only does creatures."));
                LuckyLootMessage = Config.Bind("21 - Epic Loot enchantments", "Lucky Loot message", true,
                    "Show a message when the Lucky Loot shard multiplies drops near you,"
                    + " like \"Lucky Loot! Boar: 6x drops, +2 magic item rolls\". Personal.");
                LuckyLootPosition = Config.Bind("21 - Epic Loot enchantments", "Lucky Loot message position",
                    MessageHud.MessageType.Center,
                    "Center: a big message in the middle of the screen."
                    + " TopLeft: a small line in the top left corner. Personal.");
                EitrTooltip = Config.Bind("21 - Epic Loot enchantments", "Eitr cost in tooltips", true,
                    "Show the eitr cost of enchanted staffs and Spellsword weapons in their tooltip"
                    + " (Epic Loot shows it only for Spellsword). Personal.");

                // Nested inside the epicLoot block, so this import can only run when that plugin
                // is loaded and the chest-materials key was missing from the snapshot.
                if (!cached.ContainsKey("20 - Epic Loot enchanting table|Materials from nearby chests"))
                {
                    ConfigText.ImportEpicLootAddons(Config);
                }
            }

            // Subscribed after all binds and carry-overs, so only changes made from here on
            // refresh the glow. Each change to either entry calls UpgradeGlow.RefreshAll once. The
            // discards ignore the sender and event arguments.
            GlowEnabled.SettingChanged += (_, __) => UpgradeGlow.RefreshAll();
            GlowStrength.SettingChanged += (_, __) => UpgradeGlow.RefreshAll();

            // Created before the first Patch call, which uses this field. Using Id as the Harmony
            // id ties every patch applied through it to this plugin for UnpatchSelf.
            harmony = new Harmony(Id);
            HarmonyInstance = harmony;

            // Each call is its own try, so if CameraZoom's target can't be patched, only that
            // class is logged and skipped and the next line still runs. These five are applied
            // whatever their settings hold.
            Patch(typeof(CameraZoom));
            Patch(typeof(DroppedItemLifetime));
            Patch(typeof(ShipAndCartRemoval));
            Patch(typeof(UpgradeGlow));
            // A nested patch class is a separate type and needs its own call. The processor
            // created for UpgradeGlow covers only UpgradeGlow's own methods.
            Patch(typeof(UpgradeGlow.KeepOriginals));

            // The four nested AttackCancel classes are listed one by one. A class left out of this
            // array is never applied, and no log line says so.
            foreach (Type patchType in new[]
            {
                typeof(AttackCancel.SkipCancelled), typeof(AttackCancel.Register),
                typeof(AttackCancel.Controls), typeof(AttackCancel.Waiting)
            })
            {
                Patch(patchType);
            }

            // Read once at startup. With the switch off, no class in GameFixes.Patches is applied
            // during this session.
            if (GameFixesEnabled.Value)
            {
                foreach (Type patchType in GameFixes.Patches)
                {
                    Patch(patchType);
                }
            }

            // Applied regardless of any QoL setting. Each type still goes through Patch, so one
            // failing class doesn't stop the rest of the list.
            foreach (Type patchType in QualityOfLife.Patches)
            {
                Patch(patchType);
            }

            Patch(typeof(InventoryRows));

            // Applied regardless of the sleeping settings, each class through Patch.
            foreach (Type patchType in SleepVote.Patches)
            {
                Patch(patchType);
            }

            Patch(typeof(InventorySlotsVisibility));
            Patch(typeof(StatusEffectList));

            // One Patch call per type, including nested ones such as TreeDust.Impact and
            // SmelterSettings.Output. Leaving a type out of this array silently leaves its patches
            // unapplied.
            foreach (Type patchType in new[]
            {
                typeof(TreeDust), typeof(TreeDust.Impact), typeof(TreeDust.Created),
                typeof(SmelterSettings), typeof(SmelterSettings.Output),
                typeof(SmelterSettings.WindPower), typeof(FermenterSettings),
                typeof(StationRange), typeof(MapReveal), typeof(DeathMarkers)
            })
            {
                Patch(patchType);
            }

            // The method group converts to the Action that Run expects. If Initialize throws, the
            // log reads "Auto-pickup key is disabled: <message>" and Awake continues.
            Run("Auto-pickup key", AutoPickupKey.Initialize);

            // The feature text doubles as the name Run logs under. Each Patch inside the lambda
            // already catches its own errors, so Run's catch only sees failures outside them, such
            // as reading CombatEffects.Patches. That would log "combat effects dimmer is disabled:
            // <message>".
            EnableUnlessInstalled(
                DimmerModId, "Dimmer Combat Particle Effects", "combat effects dimmer",
                () =>
                {
                    foreach (Type patchType in CombatEffects.Patches)
                    {
                        Patch(patchType);
                    }
                });
            // Patch is passed as a delegate so the bed's own patch classes get the same per-class
            // error logging as the ones applied here.
            EnableUnlessInstalled(
                "hansenbansen.doublebed", "Double Dragon Bed", "double dragon bed",
                () =>
                {
                    if (BedEnabled.Value)
                    {
                        DoubleBed.DoubleDragonBed.Enable(Patch);
                    }
                });
            // Trophy patches are applied only when the trophy plugin named here isn't loaded. Its
            // settings were bound earlier either way.
            EnableUnlessInstalled(
                "com.koendertjh.trophyassister", "TrophyAssister", "trophy pity",
                () =>
                {
                    foreach (Type patchType in Trophies.Patches)
                    {
                        Patch(patchType);
                    }
                });
            // A single patch class, so the lambda is just one Patch call.
            EnableUnlessInstalled(
                "org.bepinex.plugins.spearfishing", "Spearfishing", "spearfishing",
                () => Patch(typeof(Spearfishing)));
            // Initialize runs before the patches inside one Run. If it throws, the loop never
            // starts and the log line reads "Wisplight upgrades is disabled: <message>".
            EnableUnlessInstalled("digitalroot.mods.betterWisps", "Better Wisps", "Wisplight upgrades",
                () =>
                {
                    Wisplight.Initialize();
                    foreach (Type patchType in Wisplight.Patches)
                    {
                        Patch(patchType);
                    }
                });
            // Same order as the wisps, with console commands registered through Jotunn's
            // CommandManager last. A throwing Initialize therefore leaves both the patches and the
            // commands out.
            EnableUnlessInstalled(
                "item_stand_all_items", "Item Stand All Items", "item stand settings",
                () =>
                {
                    ItemStands.Initialize();
                    foreach (Type patchType in ItemStands.Patches)
                    {
                        Patch(patchType);
                    }
                    foreach (ConsoleCommand command in ItemStands.Commands())
                    {
                        CommandManager.Instance.AddConsoleCommand(command);
                    }
                });
            // These five groups are applied regardless of any setting or other plugin, each class
            // through Patch.
            foreach (Type patchType in Recycling.Patches)
            {
                Patch(patchType);
            }
            foreach (Type patchType in ServingTray.Patches)
            {
                Patch(patchType);
            }
            // Chests and AutoDoors also get per-frame calls from Update, which run whether or not
            // these patches applied.
            foreach (Type patchType in Chests.Patches)
            {
                Patch(patchType);
            }
            foreach (Type patchType in AutoDoors.Patches)
            {
                Patch(patchType);
            }
            foreach (Type patchType in StationTimers.Patches)
            {
                Patch(patchType);
            }
            // The chat command is registered after the patches. If the patch loop itself throws,
            // the command is skipped with it.
            EnableUnlessInstalled(
                "com.koendertjh.comforthelper", "ComfortHelper", "comfort helper",
                () =>
                {
                    foreach (Type patchType in ComfortHelper.Patches)
                    {
                        Patch(patchType);
                    }
                    ComfortHelper.RegisterCommand();
                });
            // Initialize comes before the patch loop, so a throwing Initialize leaves all
            // EssenceForAll patches unapplied.
            EnableUnlessInstalled(
                "com.koendertjh.essenceforall", "EssenceForAll", "essence for everyone",
                () =>
                {
                    EssenceForAll.Initialize();
                    foreach (Type patchType in EssenceForAll.Patches)
                    {
                        Patch(patchType);
                    }
                });
            // Same Initialize-then-patch order as the essence feature above, logged as "loot and
            // item settings" on failure.
            EnableUnlessInstalled(
                "TastyChickenLegs.DropMoreLoot", "DropMoreLoot", "loot and item settings",
                () =>
                {
                    LootAndItems.Initialize();
                    foreach (Type patchType in LootAndItems.Patches)
                    {
                        Patch(patchType);
                    }
                });
            // Enable runs only when QuickStackSlots.Wanted() returns true. It gets the Harmony
            // instance itself rather than the Patch delegate, so a failure anywhere in it is
            // caught only by Run and reported once under this name.
            if (QuickStackSlots.Wanted())
            {
                Run("Quick Stack Store leaves Equipment and Quick Slots' slots alone", () =>
                {
                    QuickStackSlots.Enable(harmony);
                });
            }
            // RunClassConstructor forces GraveSlotRecovery's static constructor to run now, inside
            // Run's try. An exception from it is then logged here, with GetBaseException giving
            // the inner message rather than the TypeInitializationException, instead of surfacing
            // later inside a patched game method. When it throws, the GravePatches loop is
            // skipped.
            Run("Tombstone items back in their slots", () =>
            {
                RuntimeHelpers.RunClassConstructor(typeof(GraveSlotRecovery).TypeHandle);
                foreach (Type patchType in QualityOfLife.GravePatches)
                {
                    Patch(patchType);
                }
            });
            // The same flag that guarded the binds above, so EnableEpicLoot only runs once every
            // entry it reads exists.
            if (epicLoot)
            {
                EnableEpicLoot();
            }

            // When the TombRetrieverId plugin is loaded, none of the activation steps below
            // happen. Update still calls TombRetrieval.Update every frame either way.
            if (Chainloader.PluginInfos.ContainsKey(TombRetrieverId))
            {
                Log.LogWarning("Tomb Retriever is installed, so EvleNo' tombstone retrieval"
                    + " stays off. Remove Tomb Retriever to use it.");
            }
            else
            {
                // Set before the RPC patch and the two command registrations.
                TombRetrieval.Active = true;
                Patch(typeof(TombRetrieval.RegisterRpcs));
                // Two console commands share one class, differing only in the name passed to the
                // constructor.
                CommandManager.Instance.AddConsoleCommand(new TombRetrieval.Command("retrievetomb"));
                CommandManager.Instance.AddConsoleCommand(new TombRetrieval.Command("gettomb"));
            }

            // This branch returns from Awake, so the skill patches are the last step. Anything
            // appended after them would also be skipped whenever the SkillLossId plugin is loaded.
            if (Chainloader.PluginInfos.ContainsKey(SkillLossId))
            {
                Log.LogWarning("SkillLoss is installed, so EvleNo' skill settings stay off."
                    + " Remove SkillLoss to use them.");
                return;
            }

            // The skill entries were bound near the top through SkillSettings.Bind regardless.
            // Only these two patch classes depend on the check above.
            Patch(typeof(SkillSettings.DeathLoss));
            Patch(typeof(SkillSettings.XpGain));
        }

        // like Run, but names the mod that makes this feature unnecessary
        private void EnableUnlessInstalled(string otherId, string otherName, string feature, System.Action enable)
        {
            // Looks the other plugin up by GUID in Chainloader.PluginInfos, which the
            // soft-dependency attributes fill for these ids before Awake. When it is found, a
            // warning built from the display name and feature text is logged and enable never
            // runs, so none of its initializers or patches apply. With the spearfishing plugin
            // loaded, for example, Patch(typeof(Spearfishing)) is never called.
            if (Chainloader.PluginInfos.ContainsKey(otherId))
            {
                Log.LogWarning(otherName + " is installed, so EvleNo' " + feature + " stays off. Remove " + otherName + " to use it.");
                return;
            }

            // Otherwise enable runs under Run, which logs failures with the same feature text that
            // the warning above would use.
            Run(feature, enable);
        }

        // Applies the groups tied to the epicLoot check. EpicLootFeatures always applies,
        // EpicLootFixes only when its entry is on, and EpicLootAddons only when InstalledOriginal
        // returns null. Each Enable receives Patch and Run as delegates, so its classes get the
        // same per-class and per-feature logging. It must only be called when epicLoot is true,
        // since EpicLootFixesEnabled is null otherwise.
        private void EnableEpicLoot()
        {
            EpicLootFeatures.Enable(Patch, Run);
            if (EpicLootFixesEnabled.Value)
            {
                EpicLootFixes.Enable(Patch, Run);
            }

            // A non-null return is a display name used in the warning. In that case the add-ons
            // are skipped entirely, even though their Hide, chest-loading and enchanting-table
            // entries were still bound in Awake.
            string addOn = EpicLootAddons.InstalledOriginal();
            if (addOn != null)
            {
                Log.LogWarning(addOn + " is installed, so EvleNo' Epic Loot add-ons"
                    + " (enchanting table chests, damage stacking, shot cost, Lucky Loot,"
                    + " shard clashes, eitr tooltip, faster chest loading, hiding enchantment"
                    + " looks) stay off. Remove " + addOn + " to use them.");
            }
            else
            {
                EpicLootAddons.Enable(Patch, Run);
            }
        }

        // a failed feature is logged instead of killing the whole mod
        private void Run(string name, System.Action initialize)
        {
            // Wraps a feature's whole setup. Any exception stops the rest of that action and is
            // logged as "<name> is disabled: <message>", and Awake then moves on to the next
            // feature. Exceptions already caught by Patch inside the action never reach this
            // catch.
            try
            {
                initialize();
            }
            catch (Exception e)
            {
                Log.LogError(name + " is disabled: " + e.GetBaseException().Message);
            }
        }

        // a failed patch is logged instead of killing the whole mod
        private void Patch(Type type)
        {
            // CreateClassProcessor reads the Harmony attributes of that one type, and Patch
            // applies them. A Harmony error, such as a target method that can't be found in the
            // running game, is caught here and logged under the class name, for example
            // "CameraZoom is disabled: <message>", and the next Patch call proceeds.
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                // GetBaseException follows InnerException to the last one, so a wrapped error
                // shows the message of the exception that caused it rather than the wrapper's.
                Log.LogError(type.Name + " is disabled: " + e.GetBaseException().Message);
            }
        }

        // Unity calls this once per frame on the plugin's component. Chests.Update and
        // AutoDoors.Update each sit in their own try, so a throw in one is logged with its label
        // and the other still runs that frame. An error that repeats every frame is logged every
        // frame.
        private void Update()
        {
            TombRetrieval.Update();
            try { Chests.Update(); }
            catch (Exception e) { Log.LogError("Chest names: " + e.GetBaseException().Message); }
            try { AutoDoors.Update(); }
            catch (Exception e) { Log.LogError("Doors closing: " + e.GetBaseException().Message); }
        }

        // Unity calls this when the plugin's component is destroyed. UnpatchSelf removes every
        // patch owned by the id harmony was created with, including those applied through the
        // delegates handed to feature classes and through QuickStackSlots.Enable. The
        // null-conditional covers an Awake that threw before the Harmony instance was created.
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }
    }
}
