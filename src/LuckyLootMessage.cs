/*
 * Wraps LuckyLoot's drop list postfix. Prefix snapshots LuckyLoot's pending owner and stamp, and
 * Postfix compares them after the postfix runs to detect a fresh pass. On a fresh pass it
 * broadcasts a routed RPC, registered at Game.Start, that shows a message to local players within
 * range. LuckyBirds reuses LuckyLoot's private BestNearbyValue and Multiplier to roll the same
 * bonus for birds that are shot down. Its prefix sets a per-thread multiplier, and the GetDropList
 * postfix uses it up. EitrTooltip replaces Epic Loot's Eitr Use row with one that adds spellsword
 * eitr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using EpicLoot;
using UnityEngine;

namespace EvleNo
{
	// LuckyLoot rolls its chance and duplicates drops client side but says nothing, so nobody nearby
	// sees whose doubling produced the loot.
	[HarmonyPatch]
	internal static class LuckyLootMessage
	{
		// One message per LuckyLoot drop pass.
		internal sealed class Mark { internal CharacterDrop Owner; internal float Stamp; }

		/// <summary>
		/// The same name is used for registering and for invoking, so every peer needs it.
		/// </summary>
		private const string Rpc = "EvleNo_LuckyLoot";
		/// <summary>
		/// Measured in world units, as a straight-line distance from the local player.
		/// </summary>
		private const float Range = 100f;

		[HarmonyPatch(typeof(Game), "Start")]
		internal static class Register
		{
			private static void Postfix()
			{
				// Nothing is registered when no routed RPC instance exists yet.
				ZRoutedRpc.instance?.Register<Vector3, string, int, int>(Rpc,
					new RoutedMethod<Vector3, string, int, int>.Method(Show));
			}
		}

		/// <summary>
		/// LuckyLoot is found by name, and the accessors below read its private statics.
		/// </summary>
		private static readonly Type Lucky = AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot");
		private static readonly AccessTools.FieldRef<CharacterDrop> PendingOwner =
			AccessTools.StaticFieldRefAccess<CharacterDrop>(AccessTools.Field(Lucky, "_pendingOwner"));
		private static readonly AccessTools.FieldRef<int> PendingRolls =
			AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(Lucky, "_pendingRolls"));
		private static readonly AccessTools.FieldRef<float> PendingStamp =
			AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(Lucky, "_pendingStamp"));
		internal static readonly Func<Vector3, float> BestNearbyValue =
			AccessTools.MethodDelegate<Func<Vector3, float>>(AccessTools.Method(Lucky, "BestNearbyValue"));
		private static readonly AccessTools.FieldRef<CharacterDrop, Character> Creature =
			AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
		internal static readonly Func<float, int> Multiplier =
			AccessTools.MethodDelegate<Func<float, int>>(AccessTools.Method(Lucky, "Multiplier"));

		/// <summary>
		/// The patch target is the Postfix of LuckyLoot's nested GenerateDropList patch, so Prefix
		/// and Postfix here run around it.
		/// </summary>
		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(AccessTools.Inner(Lucky, "LuckyLoot_CharacterDrop_GenerateDropList_Patch"), "Postfix");
		}

		/// <summary>
		/// Records the pending owner and stamp before LuckyLoot's postfix can change them.
		/// </summary>
		private static void Prefix(out Mark __state)
		{
			__state = new Mark
			{
				Owner = PendingOwner(), Stamp = PendingStamp()
			};
		}

		private static void Postfix(CharacterDrop __0, Mark __state)
		{
			// Sends only when LuckyLoot's postfix has just made this drop the pending owner. If
			// both owner and stamp are unchanged, nothing new happened and no message is sent.
			if (!__0 || PendingOwner() != __0 || (__state.Owner == __0 && __state.Stamp == PendingStamp()))
			{
				return;
			}

			var creature = Creature(__0);
			if (!creature)
			{
				return;
			}

			var position = creature.transform.position;
			// The multiplier is recomputed from the best nearby value at the creature's position.
			Send(position, creature.m_name, Multiplier(BestNearbyValue(position)), PendingRolls());
		}

		internal static void Send(Vector3 position, string name, int multiplier, int rolls)
		{
			// The message goes to everybody with a non-null name, and each receiver filters by
			// setting and range.
			ZRoutedRpc.instance?.InvokeRoutedRPC(ZNetView.Everybody, Rpc, position, name ?? "", multiplier, rolls);
		}

		private static void Show(long sender, Vector3 position, string name, int multiplier, int rolls)
		{
			var player = Player.m_localPlayer;
			// Dropped when the message setting is off, there is no local player, or the drop lies
			// more than Range away.
			if (!Plugin.LuckyLootMessage.Value || !player || Vector3.Distance(player.transform.position, position) > Range)
			{
				return;
			}

			var text = new StringBuilder("Lucky Loot! ").Append(Localization.instance != null
				? Localization.instance.Localize(name) : name).Append(':');

			// For multiplier 3 and rolls 1 the text reads "Lucky Loot! <name>: 3x drops, +1 magic
			// item roll". A multiplier of 1 or less shows "more drops" instead.
			text.Append(multiplier > 1 ? $" {multiplier}x drops" : " more drops");
			if (rolls > 0)
			{
				text.Append($", +{rolls} magic item roll{(rolls == 1 ? "" : "s")}");
			}

			player.Message(Plugin.LuckyLootPosition.Value, text.ToString());
		}
	}

	// Lets Lucky Loot multiply the drops of birds shot down near its carrier.
	[HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
	internal static class LuckyBirds
	{
		/// <summary>
		/// Per thread, this carries the roll from Prefix to the Drops postfix within one
		/// OnDestroyed call.
		/// </summary>
		[ThreadStatic]
		private static int multiplier;

		private static void Prefix(DropOnDestroyed __instance)
		{
			multiplier = 0;
			// Only objects with a RandomFlyingBird on themselves, a parent or a child qualify.
			if (!Plugin.LuckyLootBirds.Value
				|| (!__instance.GetComponentInParent<RandomFlyingBird>() && !__instance.GetComponentInChildren<RandomFlyingBird>()))
			{
				return;
			}

			var position = __instance.transform.position;
			var value = LuckyLootMessage.BestNearbyValue(position);
			// The value acts as a percent chance: a value of 25 succeeds when the random draw is
			// below 0.25.
			if (value <= 0 || UnityEngine.Random.value >= value * 0.01f)
			{
				return;
			}

			var count = LuckyLootMessage.Multiplier(value);
			if (count <= 1)
			{
				return;
			}

			multiplier = count;

			var name = Utils.GetPrefabName(__instance.gameObject);
			// A "Seagal" prefab is announced as "Seagull". Zero rolls means the message names no
			// magic item roll.
			LuckyLootMessage.Send(position, name == "Seagal" ? "Seagull" : name, count, 0);
		}

		/// <summary>
		/// Runs even if OnDestroyed throws, so a stale multiplier never reaches a later, unrelated
		/// drop list.
		/// </summary>
		private static void Finalizer()
		{
			multiplier = 0;
		}

		[HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
		internal static class Drops
		{
			private static void Postfix(List<GameObject> __result)
			{
				if (multiplier <= 1 || __result == null || __result.Count == 0)
				{
					return;
				}

				// Trophies are not copied.
				var kept = __result.Where(drop => drop && drop.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Trophy).ToList();
				// Copies are capped near 100 items in total. For example, with 30 kept drops and a
				// multiplier of 5, 100 / 30 = 3, so there are 3 copies. With no kept drops,
				// AddRange adds nothing.
				var copies = Mathf.Min(multiplier, Mathf.Max(1, 100 / Mathf.Max(1, kept.Count)));

				// Starts at 1 because the list already holds the first copy.
				for (var i = 1; i < copies; i++)
				{
					__result.AddRange(kept);
				}

				// Only the first drop list generated after the roll is multiplied.
				multiplier = 0;
			}
		}
	}

	// Rebuilds Epic Loot's Eitr Use tooltip row, counting spellsword eitr.
	[HarmonyPatch(typeof(MagicTooltip), "AddEitrUse")]
	internal static class EitrTooltip
	{
		/// <summary>
		/// These name compiler-generated backing fields and are read by reflection.
		/// </summary>
		private static readonly AccessTools.FieldRef<MagicTooltip, ItemDrop.ItemData> Item =
			AccessTools.FieldRefAccess<MagicTooltip, ItemDrop.ItemData>("<item>P");
		private static readonly AccessTools.FieldRef<MagicTooltip, MagicItem> Magic =
			AccessTools.FieldRefAccess<MagicTooltip, MagicItem>("<magicItem>P");
		private static readonly AccessTools.FieldRef<MagicTooltip, string> Color =
			AccessTools.FieldRefAccess<MagicTooltip, string>("magicColor");
		/// <summary>
		/// The tooltip text builder is a static shared by the class, not a per-tooltip field.
		/// </summary>
		private static readonly AccessTools.FieldRef<System.Text.StringBuilder> Text =
			AccessTools.StaticFieldRefAccess<System.Text.StringBuilder>(AccessTools.Field(typeof(MagicTooltip), "text"));

		private static bool Prefix(MagicTooltip __instance)
		{
			if (!Plugin.EitrTooltip.Value)
			{
				return true;
			}

			var item = Item(__instance);
			var magicItem = Magic(__instance);
			var text = Text();
			// Epic Loot's own row is used when any needed piece is missing.
			if (item?.m_shared == null || magicItem == null || text == null)
			{
				return true;
			}

			var attack = item.m_shared.m_attack;
			var spellsword = magicItem.HasEffect(MagicEffectType.SpellSword);

			// Returning false with no eitr cost and no spellsword skips the original method, so no
			// row is shown.
			if (attack.m_attackEitr <= 0 && !spellsword)
			{
				return false;
			}

			// For example, if the scaled effect total is 0.2 and the base cost is 10, the row
			// shows 8.
			var eitr = (1 - magicItem.GetTotalEffectValue(MagicEffectType.ModifyAttackEitrUse, 0.01f, true)) * attack.m_attackEitr;
			if (spellsword)
			{
				// The spellsword share is derived from the attack's stamina cost.
				eitr += EpicLoot.MagicItemEffects.Spellsword.GetAdditionalSpellswordAttackEitr(attack.m_attackStamina);
			}

			var changed = spellsword || magicItem.HasEffect(MagicEffectType.ModifyAttackEitrUse) || magicItem.HasEffect(MagicEffectType.DoubleMagicShot);
			// Uses the magic colour when an effect changes the cost and orange otherwise, printed
			// with at most one decimal.
			text.Append($"\n$item_eitruse: <color={(changed ? Color(__instance) : "orange")}>{eitr:0.#}</color>");

			return false;
		}
	}
}
