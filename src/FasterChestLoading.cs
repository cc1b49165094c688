/*
 * Decides whether Epic Loot's container load postfix runs. A postfix on Container.Load records
 * which container just loaded successfully. The weak table keeps the item count last seen for each
 * container, and the Prefix lets the postfix run only on a reload or a changed count.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using EpicLoot;
using UnityEngine;

namespace EvleNo
{
	// Epic Loot's container load postfix runs only when the chest's item count changed or the
	// container itself just reloaded.
	[HarmonyPatch(typeof(Container_Load_Patch), nameof(Container_Load_Patch.Postfix))]
	internal static class FasterChestLoading
	{
		/// <summary>
		/// Starts at -1, which no item count can equal, so the first check of a container always
		/// counts as changed.
		/// </summary>
		private sealed class Seen { internal int Count = -1; }

		/// <summary>
		/// Entries go away together with their container, so no container is kept alive by this
		/// table.
		/// </summary>
		private static readonly ConditionalWeakTable<Container, Seen> Counts = new ConditionalWeakTable<Container, Seen>();

		[ThreadStatic]
		private static Container reloaded;

		[HarmonyPatch(typeof(Container), "Load")]
		internal static class Loaded
		{
			/// <summary>
			/// First priority puts it ahead of other postfixes on Container.Load.
			/// </summary>
			[HarmonyPriority(Priority.First)]
			private static void Postfix(Container __instance, bool __result)
			{
				// A failed load clears the mark.
				reloaded = __result ? __instance : null;
			}
		}

		private static bool Prefix(Container __0)
		{
			if (!Plugin.FasterChestLoading.Value || !__0)
			{
				return true;
			}

			var inventory = __0.GetInventory();
			if (inventory == null)
			{
				return true;
			}

			var seen = Counts.GetOrCreateValue(__0);
			// For example, if 5 items were stored and the chest still holds 5 with no reload,
			// changed is false and the postfix is skipped.
			var changed = reloaded == __0 || seen.Count != inventory.NrOfItems();

			seen.Count = inventory.NrOfItems();
			// Cleared after each check, so a later call for the same container isn't mistaken for
			// a reload.
			reloaded = null;
			return changed;
		}
	}
}
