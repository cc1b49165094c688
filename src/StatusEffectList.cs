using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EvleNo;

/// <summary>The icons under the health bar, with or without the names underneath them.</summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
internal static class StatusEffectList
{
  /// <summary>
  /// The game's own list of the entries shown.
  /// </summary>
  private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Entries = AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

  /// <summary>
  /// Hides or shows the name under each effect's icon, by the setting.
  /// </summary>
  private static void Postfix(Hud __instance)
  {
    var entries = Entries(__instance);
    if (entries == null) return;

    var shown = !Plugin.StatusEffectNamesHidden.Value;
    foreach (var entry in entries)
    {
      // Entries destroyed by Unity are skipped.
      if (!entry) continue;
      // Entries without a child named Name are left as they are.
      var name = entry.Find("Name");
      var text = name ? name.GetComponent<TMP_Text>() : null;
      // Only when it has to change, since this runs every frame over every effect shown.
      if (text && text.enabled != shown) text.enabled = shown;
    }
  }
}
