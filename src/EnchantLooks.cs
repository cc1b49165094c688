/*
 * Hides Epic Loot's item visuals according to three plugin settings. Watch hooks each setting so
 * any change calls RefreshAll, which resets the cached equipment hashes of every player and asks
 * Epic Loot to restart their effects. While the visuals rebuild, the Effects patch blanks effect
 * names that should be hidden. The Textures patch skips Epic Loot's texture overrides whenever
 * legendary looks are hidden.
 */
using System;
using HarmonyLib;
using EpicLoot;

namespace EvleNo
{
	// Lets Epic Loot's glowing aura, enchant effects and legendary item looks be hidden.
	internal static class EnchantLooks
	{
		private const string Glowing = "GlowingAura";

		/// <summary>
		/// One accessor per equipment slot, nine in all. Each is resolved by field name when the
		/// class initialises, so a renamed field fails here rather than during a refresh.
		/// </summary>
		private static readonly AccessTools.FieldRef<VisEquipment, int>[] AttachedItems =
		{
			Hash("m_currentLeftItemHash"), Hash("m_currentRightItemHash"),
			Hash("m_currentChestItemHash"), Hash("m_currentLegItemHash"), Hash("m_currentHelmetItemHash"),
			Hash("m_currentShoulderItemHash"), Hash("m_currentUtilityItemHash"), Hash("m_currentLeftBackItemHash"), Hash("m_currentRightBackItemHash")
		};

		/// <summary>
		/// Each call adds three more handlers, so calling it twice would refresh twice per setting
		/// change.
		/// </summary>
		internal static void Watch()
		{
			Plugin.HideGlowing.SettingChanged += (_, __) => RefreshAll();
			Plugin.HideEnchantEffects.SettingChanged += (_, __) => RefreshAll();
			Plugin.HideLegendaryLooks.SettingChanged += (_, __) => RefreshAll();
		}

		// Forgetting the attached item hashes makes the next update rebuild the player's
		// equipment looks, and RefreshPlayerFx restarts the effects.
		private static void RefreshAll()
		{
			foreach (var player in Player.GetAllPlayers())
			{
				// Unity's null check also skips players whose objects are already destroyed.
				if (!player)
				{
					continue;
				}

				// A failure on one player is logged and the loop moves on to the rest.
				try
				{
					var visuals = Visuals(player);
					if (visuals)
					{
						foreach (var field in AttachedItems)
						{
							field(visuals) = -1;
						}
					}

					VisEquipment_Patch.RefreshPlayerFx(player);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning($"Couldn't refresh {player.GetPlayerName()}'s equipment looks: {ex.Message}");
				}
			}
		}

		private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Visuals =
			AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
		private static AccessTools.FieldRef<VisEquipment, int> Hash(string field) => AccessTools.FieldRefAccess<VisEquipment, int>(field);

		[HarmonyPatch(typeof(VisEquipment_Patch), nameof(VisEquipment_Patch.GetEquipFxName))]
		internal static class Effects
		{
			private static void Postfix(ref string __result)
			{
				// A null or empty name means no effect, so it is left as it is.
				if (string.IsNullOrEmpty(__result))
				{
					return;
				}

				// Hiding enchant effects clears every effect name, while hiding glowing clears
				// only the one equal to Glowing.
				if (Plugin.HideEnchantEffects.Value || (Plugin.HideGlowing.Value && __result == Glowing))
				{
					__result = null;
				}
			}
		}

		[HarmonyPatch(typeof(VisEquipment_Patch), "SetTextureOverrides")]
		internal static class Textures
		{
			private static bool Prefix()
			{
				// Returning false skips Epic Loot's SetTextureOverrides entirely while legendary
				// looks are hidden.
				return !Plugin.HideLegendaryLooks.Value;
			}
		}
	}
}
