/*
 * Holds Epic Loot bounty changes together with a prefix that blocks MultiShot's extra arrows on
 * cancelled attacks. BountyCreature reads a target's bounty keys from its ZDO. With main kill
 * only, a transpiler lets completion ignore remaining adds. A save data postfix completes bounties
 * already slain, and a second transpiler swaps the tooltip text. Reinitialize adds a
 * BountyHealthBar to boss targets, and that component draws a copy of the enemy HUD above them on
 * every LateUpdate.
 */
using HarmonyLib;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.MagicItemEffects;

namespace EvleNo
{
	// A cancelled attack fires no extra arrows either.
	[HarmonyPatch(typeof(MultiShot), "Attack_OnAttackTrigger_Prefix")]
	internal static class TripleShotCancel
	{
		/// <summary>
		/// Very high priority places it ahead of lower-priority prefixes. Returning false skips
		/// MultiShot's prefix for a cancelled attack.
		/// </summary>
		[HarmonyPriority(Priority.VeryHigh)]
		private static bool Prefix(Attack __0)
		{
			return !AttackCancel.IsCancelled(__0);
		}
	}

	// Reads the bounty Epic Loot stores on a spawned target's ZDO.
	internal static class BountyCreature
	{
		/// <summary>
		/// The keys are stable hashes of fixed names, so they are the same on every peer.
		/// </summary>
		internal static readonly int IdKey = StringExtensionMethods.GetStableHashCode("BountyID");
		internal static readonly int DataKey = StringExtensionMethods.GetStableHashCode("BountyData");
		internal static readonly int IsAddKey = StringExtensionMethods.GetStableHashCode("IsAdd");

		internal static bool IsMainTarget(ZDO zdo)
		{
			// A target with a bounty ID that lacks IsAdd counts as a main target.
			return zdo.GetString(IdKey, "").Length > 0 && !zdo.GetBool(IsAddKey, false);
		}

		internal static bool TryRead(ZDO zdo, out BountyInfo bounty)
		{
			bounty = null;

			var data = zdo.GetString(DataKey, "");
			if (data.Length == 0)
			{
				return false;
			}

			// Malformed data returns false and leaves bounty null.
			try
			{
				bounty = BountyInfo.FromPackage(new ZPackage(data));
				return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}
	}

	// With main kill only, a bounty completes once its main target is slain, whatever is left of its adds.
	[HarmonyPatch(typeof(BountiesAdventureFeature), nameof(BountiesAdventureFeature.OnBountyTargetSlain),
		new[] { typeof(AdventureSaveData), typeof(string), typeof(string), typeof(bool) })]
	internal static class BountyCompletion
	{
		private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
			System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
		{
			var list = System.Linq.Enumerable.ToList(instructions);
			var slain = HarmonyLib.AccessTools.Field(typeof(BountyInfo), nameof(BountyInfo.Slain));
			// start is the first load of Slain, and end is the Enumerable.Sum<BountyTargetInfo>
			// call that returns an int.
			var start = list.FindIndex(instruction => instruction.LoadsField(slain));
			var end = list.FindIndex(instruction =>
				instruction.operand is System.Reflection.MethodInfo sum &&
				sum.DeclaringType == typeof(System.Linq.Enumerable) &&
				sum.Name == "Sum" &&
				sum.ReturnType == typeof(int) &&
				sum.IsGenericMethod &&
				System.Linq.Enumerable.SequenceEqual(sum.GetGenericArguments(), new[] { typeof(BountyTargetInfo) }));

			// Checks the expected shape: Slain followed by brfalse, and Sum followed by ldc.i4.0,
			// ceq and br. Any mismatch throws, so the method is never patched at the wrong place.
			if (start < 0 || end <= start + 2 ||
				end + 3 >= list.Count ||
				(list[start + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse &&
					list[start + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse_S) ||
				list[end + 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_0 ||
				list[end + 2].opcode != System.Reflection.Emit.OpCodes.Ceq ||
				(list[end + 3].opcode != System.Reflection.Emit.OpCodes.Br &&
					list[end + 3].opcode != System.Reflection.Emit.OpCodes.Br_S))
			{
				throw new System.InvalidOperationException("Epic Loot's bounty completion condition changed.");
			}

			// Inserted before the br, so the bool that ceq leaves on the stack passes through
			// Decide.
			list.Insert(end + 3, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,
				HarmonyLib.AccessTools.Method(typeof(BountyCompletion), nameof(Decide))));

			return list;
		}

		private static bool Decide(bool minionsSlain)
		{
			// With main kill only on, the result is always true, so any adds left over no longer
			// block completion.
			return minionsSlain || Plugin.BountyMainKillOnly.Value;
		}
	}

	// A bounty whose main target is already slain is completed when the local player's save
	// data is read.
	[HarmonyPatch(typeof(EpicLoot.Adventure.PlayerExtensions_Adventure), nameof(EpicLoot.Adventure.PlayerExtensions_Adventure.GetAdventureSaveData))]
	internal static class ExistingBountyCompletion
	{
		private static readonly System.Action<BountyInfo> RemovePin = HarmonyLib.AccessTools.MethodDelegate<System.Action<BountyInfo>>(
			HarmonyLib.AccessTools.Method(typeof(BountiesAdventureFeature), "RemoveMinimapPin"));

		private static void Postfix(Player player, AdventureSaveData __result)
		{
			if (!Plugin.BountyMainKillOnly.Value || __result == null)
			{
				return;
			}

			// Only the local player's data is changed, and only once a world UID is known.
			if (player != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.GetWorldUID() == 0)
			{
				return;
			}

			var id = player.GetPlayerID();
			var saved = false;

			foreach (var bounty in __result.Bounties)
			{
				// Only this player's in-progress bounties whose main target is slain are
				// completed.
				if (bounty.PlayerID == id && bounty.State == BountyState.InProgress && bounty.Slain)
				{
					bounty.State = BountyState.Complete;
					RemovePin(bounty);
					saved = true;
				}
			}

			// Saved once after the loop, and only if something changed.
			if (saved)
			{
				EpicLoot.Adventure.PlayerExtensions_Adventure.SaveAdventureSaveData(player);
			}
		}
	}

	// With main kill only, the tooltip asks for the single target.
	[HarmonyPatch(typeof(BountyListElement), nameof(BountyListElement.GetTooltip))]
	internal static class BountyObjectiveText
	{
		private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
			System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
		{
			var changes = 0;
			var choose = HarmonyLib.AccessTools.Method(typeof(BountyObjectiveText), nameof(Text));

			foreach (var instruction in instructions)
			{
				// The original ldstr stays, and the call that follows takes its string and pushes
				// the chosen replacement.
				yield return instruction;

				if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldstr &&
					(string)instruction.operand == "$mod_epicloot_bounties_tooltip_slaymultiple")
				{
					yield return new HarmonyLib.CodeInstruction(
						System.Reflection.Emit.OpCodes.Call,
						choose);
					changes++;
				}
			}

			// Exactly one replacement is expected; anything else throws and the patch fails.
			if (changes != 1)
			{
				throw new System.InvalidOperationException("Epic Loot's bounty objective text changed.");
			}
		}

		private static string Text(string original)
		{
			return Plugin.BountyMainKillOnly.Value
				? "$mod_epicloot_bounties_tooltip_slay"
				: original;
		}
	}

	// Boss bounty targets get an overhead health bar.
	[HarmonyPatch(typeof(BountyTarget), nameof(BountyTarget.Reinitialize))]
	internal static class BountyHealthBars
	{
		private static void Postfix(BountyTarget __instance)
		{
			// A dedicated server draws no HUD.
			if (ZNet.instance != null && ZNet.instance.IsDedicated())
			{
				return;
			}

			var character = __instance.GetComponent<Character>();
			// Only bosses get a bar, and only one, since Reinitialize can run again on the same
			// target.
			if (character && character.m_boss && !__instance.GetComponent<BountyHealthBar>())
			{
				__instance.gameObject.AddComponent<BountyHealthBar>();
			}
		}
	}

	/// <summary>
	/// Owns a display cloned under the enemy HUD root and moves it to the creature's top point on
	/// each LateUpdate.
	/// </summary>
	internal sealed class BountyHealthBar : UnityEngine.MonoBehaviour
	{
		private Character character;
		private UnityEngine.GameObject display;
		private GuiBar healthFast;
		private GuiBar healthSlow;
		private TMPro.TextMeshProUGUI label;

		private void Awake()
		{
			this.character = this.GetComponent<Character>();
		}

		private void Hide()
		{
			if (this.display)
			{
				this.display.SetActive(false);
			}
		}

		private void LateUpdate()
		{
			var hud = EnemyHud.instance;
			var player = Player.m_localPlayer;
			var camera = Utils.GetMainCamera();

			// The squared distance is compared with the squared maximum show distance, which
			// avoids a square root.
			if (!Plugin.BountyHealthBar.Value || !this.character || !this.character.m_boss || this.character.m_hideHud || this.character.IsDead() ||
				!hud || !player || !camera ||
				(this.character.transform.position - player.transform.position).sqrMagnitude >= hud.m_maxShowDistance * hud.m_maxShowDistance)
			{
				this.Hide();
				return;
			}

			var screen = Utils.WorldToScreenPointScaled(camera, this.character.GetTopPoint());
			// A z of zero or less means the point is behind the camera.
			if (screen.z <= 0)
			{
				this.Hide();
				return;
			}

			// Created lazily once from the HUD template, and then reused.
			if (!this.display)
			{
				this.display = UnityEngine.Object.Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
				this.display.name = "Bounty overhead health";

				// Only the health bars and the name are kept from the template.
				foreach (UnityEngine.Transform child in this.display.transform)
				{
					child.gameObject.SetActive(child.name == "Health" || child.name == "Name");
				}

				// Find is given fixed child paths, and a missing one would throw here.
				this.healthFast = this.display.transform.Find("Health/health_fast").GetComponent<GuiBar>();
				this.healthSlow = this.display.transform.Find("Health/health_slow").GetComponent<GuiBar>();

				var friendly = this.display.transform.Find("Health/health_fast_friendly");
				if (friendly)
				{
					friendly.gameObject.SetActive(false);
				}

				this.label = this.display.transform.Find("Name").GetComponent<TMPro.TextMeshProUGUI>();
			}

			this.display.SetActive(true);

			this.display.transform.position = screen;
			this.label.text = Localization.instance.Localize(this.character.m_name);

			var percentage = this.character.GetHealthPercentage();
			this.healthFast.SetValue(percentage);
			// Both bars get the same value, so the slow bar never shows a trailing loss.
			this.healthSlow.SetValue(percentage);
		}

		private void OnDestroy()
		{
			// The display is parented to the HUD root, not the creature, so it has to be destroyed
			// explicitly here.
			if (this.display)
			{
				UnityEngine.Object.Destroy(this.display);
			}
		}

		private void OnDisable()
		{
			this.Hide();
		}
	}
}
