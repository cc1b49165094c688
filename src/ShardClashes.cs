/*
 * Lets shards ignore exclusive effect types when a setting asks for it. A transpiler on
 * ShardSocketManager's CanSocket and CanCoexist swaps every call to one CheckRequirements overload
 * for CheckForShard. CheckForShard takes the same arguments, with the instance first. When the
 * setting is on and the call isn't item-type gating, it empties ExclusiveEffectTypes for the
 * duration of the check and then puts the original list back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using EpicLoot;
using ItemData = ItemDrop.ItemData;

namespace EvleNo
{
	// Skipping MagicItemEffectRequirements.ExclusiveEffectTypes would let two shards of the
	// same type co-socket, including unique ones that mutually exclude.
	[HarmonyPatch]
	internal static class ShardClashes
	{
		/// <summary>
		/// Chooses the nine-parameter overload whose failure and conflict parameters are by
		/// reference.
		/// </summary>
		private static readonly MethodInfo Check = AccessTools.Method(typeof(MagicItemEffectRequirements), nameof(MagicItemEffectRequirements.CheckRequirements),
			new[] { typeof(ItemData), typeof(MagicItem), typeof(RequirementFailure).MakeByRefType(), typeof(string).MakeByRefType(), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool) });

		private static IEnumerable<MethodBase> TargetMethods()
		{
			var manager = AccessTools.TypeByName("EpicLoot.ShardStones.ShardSocketManager");
			yield return AccessTools.Method(manager, "CanSocket");
			yield return AccessTools.Method(manager, "CanCoexist");
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var found = 0;

			foreach (var instruction in instructions)
			{
				if (instruction.Calls(Check))
				{
					found++;
					// A static call with the instance as its first parameter uses the same stack
					// layout as the instance call. Moving the labels keeps branches that jumped to
					// the old call working.
					yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShardClashes), nameof(CheckForShard)))
						.MoveLabelsFrom(instruction);
				}
				else
				{
					yield return instruction;
				}
			}

			if (found == 0)
			{
				// Throwing when no call was replaced makes the patch fail openly instead of
				// leaving the checks unchanged.
				throw new System.Exception("Epic Loot's socket check has changed");
			}
		}

		private static bool CheckForShard(MagicItemEffectRequirements requirements, ItemData item, MagicItem magicItem, out RequirementFailure failure, out string conflict,
			string effectType, bool lootRoll, bool augmentRoll, bool runeRoll, bool itemTypeGating)
		{
			List<string> stored = null;

			// Calls with item-type gating, and lists that are null or empty, keep their
			// exclusions.
			if (Plugin.ShardsIgnoreClashes.Value && !itemTypeGating && requirements.ExclusiveEffectTypes != null && requirements.ExclusiveEffectTypes.Count > 0)
			{
				stored = requirements.ExclusiveEffectTypes;
				requirements.ExclusiveEffectTypes = new List<string>();
			}

			try
			{
				return requirements.CheckRequirements(item, magicItem, out failure, out conflict, effectType, lootRoll, augmentRoll, runeRoll, itemTypeGating);
			}
			finally
			{
				// The finally block restores the same list object, even when the check throws.
				if (stored != null)
				{
					requirements.ExclusiveEffectTypes = stored;
				}
			}
		}
	}
}
