/*
 * Switches on the Epic Loot related features through two callbacks from the caller: patch takes a
 * patch class, and run takes a label and an initializer. Bounty strength is started only when
 * StarLevelSystem is loaded. EpicLootHasFixes reports whether the loaded Epic Loot is version
 * 0.15.0 or later.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EpicLoot;

namespace EvleNo
{
	internal static class EpicLootFeatures
	{
		internal const string EpicLootId = "randyknapp.mods.epicloot";
		internal const string StarLevelSystemId = "MidnightsFX.StarLevelSystem";

		internal static ManualLogSource Log => Plugin.Log;

		internal static bool EpicLootHasFixes
		{
			get
			{
				// False when Epic Loot isn't loaded at all.
				return Chainloader.PluginInfos.TryGetValue(EpicLootId, out var info)
					&& info.Metadata.Version >= new Version(0, 15, 0);
			}
		}

		internal static void Enable(Action<Type> patch, Action<string, Action> run)
		{
			// Recycling treats an item as enchanted only when it is non-null and IsMagic returns
			// true.
			Recycling.Enchanted = item => item != null && item.IsMagic();

			patch(typeof(TripleShotCancel));
			patch(typeof(BountyCompletion));
			patch(typeof(ExistingBountyCompletion));
			patch(typeof(BountyObjectiveText));
			patch(typeof(BountyHealthBars));
			patch(typeof(BountyRouteRetry));
			run("Bounty placement", BountyPlacement.Initialize);
			run("Bounty loot", BountyLoot.Initialize);

			if (Chainloader.PluginInfos.ContainsKey(StarLevelSystemId))
			{
				run("Bounty strength with StarLevelSystem", BountyTargetStrength.Initialize);
			}
		}
	}
}
