using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace EvleNo
{
    // The Epic Loot add-ons taken into this mod: storage materials for the enchanting table,
    // a set of fixes, the enchant glow toggle and shard exclusivity.
    static class EpicLootAddons
    {
        internal const string OriginalModId = "fentetor.valheim.epiclootaddons";
        internal const string OriginalModName = "Epic Loot Add-ons";

        // The add-on's parts as separate mods, under either of their ids.
        static readonly string[] SeparateMods = {
            "fentetor.valheim.epiclootstoragematerials", "fentetor.valheim.epiclootfixes",
            "fentetor.valheim.enchantglowtoggle",        "fentetor.valheim.shardexclusivity",
            "welravan.valheim.epiclootstoragematerials", "welravan.valheim.epiclootfixes",
            "welravan.valheim.enchantglowtoggle",        "welravan.valheim.shardexclusivity"
        };

        internal static string InstalledOriginal()
        {
            // The combined mod comes first. Otherwise the first separate part found, in list
            // order, gives its display name, and null means none is installed.
            if (Chainloader.PluginInfos.ContainsKey(OriginalModId)) return OriginalModName;
            foreach (string id in SeparateMods)
                if (Chainloader.PluginInfos.TryGetValue(id, out PluginInfo plugin)) return plugin.Metadata.Name;
            return null;
        }

        /// <summary>
        /// The caller supplies both the patching and the labelled run, so how failures are handled
        /// is up to it.
        /// </summary>
        internal static void Enable(Action<Type> patch, Action<string, Action> run)
        {
            run("Enchanting table chests", ChestMaterials.Initialize);

            patch(typeof(ChestMaterials.Track));
            patch(typeof(ChestMaterials.SacrificeList));
            patch(typeof(ChestMaterials.Checkboxes));

            patch(typeof(SacrificeDoubles));

            run("Damage stacking and Double/Triple Shot cost", EffectRules.Initialize);
            patch(typeof(EffectRules.Reloaded));
            patch(typeof(SummonLimit));

            patch(typeof(ShardClashes));

            patch(typeof(LuckyLootMessage));
            patch(typeof(LuckyLootMessage.Register));
            patch(typeof(LuckyBirds));
            patch(typeof(LuckyBirds.Drops));
            patch(typeof(EitrTooltip));

            // Only when Epic Loot does not already have these fixes of its own.
            if (!EpicLootFeatures.EpicLootHasFixes)
            {
                patch(typeof(FasterChestLoading));
                patch(typeof(FasterChestLoading.Loaded));
            }

            patch(typeof(EnchantLooks.Effects));
            patch(typeof(EnchantLooks.Textures));
            EnchantLooks.Watch();
        }
    }
}
