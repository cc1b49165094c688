using System;
using System.Text;
using HarmonyLib;

namespace EvleNo;

/// <summary>When the smelters, the kilns and the cooking stations will be done with what they are being given.</summary>
internal static class StationTimers
{
  internal static readonly System.Type[] Patches = [typeof(SmelterOre), typeof(SmelterFuel), typeof(Ferment), typeof(Cooking)];

  /// <summary>Private members of the game, looked up by name.</summary>
  private static readonly Func<Smelter, float> BakeTimer = AccessTools.MethodDelegate<Func<Smelter, float>>(
    AccessTools.Method(typeof(Smelter), "GetBakeTimer"));
  private static readonly Func<Smelter, int> QueueSize = AccessTools.MethodDelegate<Func<Smelter, int>>(
    AccessTools.Method(typeof(Smelter), "GetQueueSize"));
  private static readonly Func<Smelter, float> SmelterFuelLeft = AccessTools.MethodDelegate<Func<Smelter, float>>(
    AccessTools.Method(typeof(Smelter), "GetFuel"));
  private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

  private static readonly Func<Fermenter, double> FermentTime = AccessTools.MethodDelegate<Func<Fermenter, double>>(
    AccessTools.Method(typeof(Fermenter), "GetFermentationTime"));
  private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
  private static readonly AccessTools.FieldRef<Fermenter, bool> HasRoof = AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");
  private static readonly AccessTools.FieldRef<Fermenter, bool> Exposed = AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");

  private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookingView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
  private static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
    AccessTools.Method(typeof(CookingStation), "IsFireLit"));
  private static readonly Func<CookingStation, float> CookingFuel = AccessTools.MethodDelegate<Func<CookingStation, float>>(
    AccessTools.Method(typeof(CookingStation), "GetFuel"));

  /// <summary>How long, in minutes and seconds, with hours once there is one.</summary>
  internal static string Time(double seconds)
  {
    // Rounds up and floors at zero: 0.2 s shows 0:01, 125 s shows 2:05 and 3725 s shows 1:02:05.
    var span = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
    return span.TotalHours < 1 ? $"{span.Minutes}:{span.Seconds:00}" : $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
  }

  /// <summary>Adds the line after the first line of the hover text.</summary>
  private static string Insert(string text, string line)
  {
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(line)) return text;
    var end = text.IndexOf('\n');
    // The new line goes second; text without a line break gets it appended.
    return end < 0 ? text + "\n" + line : text.Insert(end, "\n" + line);
  }

  /// <summary>
  /// Shared by the smelter and cooking lines; each clears it first and takes its string before
  /// returning.
  /// </summary>
  private static readonly StringBuilder sb = new();

  /// <summary>When the load being baked now is done and the whole queue, or that there is no wind to make it turn.</summary>
  private static string SmelterLine(Smelter smelter)
  {
    var nview = SmelterView(smelter);
    // Null leaves the hover text unchanged.
    if (!Plugin.StationTimersEnabled.Value || nview == null || !nview.IsValid()) return null;
    var queued = QueueSize(smelter);
    // Without a time per product there is nothing to time.
    if (queued <= 0 || smelter.m_secPerProduct <= 0) return null;

    var power = smelter.m_windmill != null ? smelter.m_windmill.GetPowerOutput() : 1f;
    // Checked before IsActive so a stopped windmill says why. This also keeps the divisions by
    // power away from zero.
    if (smelter.m_windmill != null && power <= 0.01f) return "No wind";
    if (!smelter.IsActive()) return null;

    // With 30 s per product, 10 s baked and power 0.5, the next is in 40 s; with 3 queued, all are
    // done in 40 + 2 × 60 = 160 s.
    var next = Math.Max(0, smelter.m_secPerProduct - BakeTimer(smelter)) / power;
    var all = next + (queued - 1) * smelter.m_secPerProduct / power;
    sb.Clear();
    sb.Append("Next in ").Append(Time(next));
    if (queued > 1) sb.Append(", all done in ").Append(Time(all));

    // Each product burns fuelPerProduct fuel over secPerProduct seconds.
    if (smelter.m_maxFuel > 0 && smelter.m_fuelPerProduct > 0)
    {
      // Fuel 4, 30 s per product and 2 fuel per product at power 1 lasts 4 × 15 = 60 s.
      var left = SmelterFuelLeft(smelter) * (smelter.m_secPerProduct / smelter.m_fuelPerProduct) / power;
      var fuel = smelter.m_fuelItem ? Localization.instance.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name) : "Fuel";
      sb.Append('\n').Append(fuel).Append(" lasts ").Append(Time(left));
      if (left < all) sb.Append(", runs out first");
    }
    return sb.ToString();
  }

  /// <summary>The timers on the hover for adding ore.</summary>
  [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
  internal static class SmelterOre
  {
    private static void Postfix(Smelter __instance, ref string __result)
    {
      __result = Insert(__result, SmelterLine(__instance));
    }
  }

  /// <summary>The timers on the hover for adding fuel.</summary>
  [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
  internal static class SmelterFuel
  {
    private static void Postfix(Smelter __instance, ref string __result)
    {
      __result = Insert(__result, SmelterLine(__instance));
    }
  }

  /// <summary>When the brew will be ready.</summary>
  [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
  internal static class Ferment
  {
    private static void Postfix(Fermenter __instance, ref string __result)
    {
      var nview = FermenterView(__instance);
      // Only a roofed, unexposed fermenter is brewing, so no time is shown otherwise.
      if (!Plugin.StationTimersEnabled.Value || nview == null || !nview.IsValid()
        || !HasRoof(__instance) || Exposed(__instance)) return;
      if (nview.GetZDO().GetString(ZDOVars.s_content, "") == "") return;   // Nothing set to brew

      var made = FermentTime(__instance);
      if (made < 0 || made >= __instance.m_fermentationDuration) return;   // Just set, or finished and not yet taken out
      // A duration of 2400 s with 600 s made shows 30:00.
      __result = Insert(__result, "Ready in " + Time(__instance.m_fermentationDuration - made));
    }
  }

  /// <summary>When each item on a lit or fuelled cooking station is done, or burns.</summary>
  [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.HoverText))]
  internal static class Cooking
  {
    private static void Postfix(CookingStation __instance, ref string __result)
    {
      var nview = CookingView(__instance);
      if (!Plugin.StationTimersEnabled.Value || nview == null || !nview.IsValid() || __instance.m_slots == null) return;
      // Shown only while a fire station is lit or a fuel station has fuel.
      if (!(__instance.m_requireFire && FireLit(__instance) || __instance.m_useFuel && CookingFuel(__instance) > 0)) return;

      // Each thing on it on its own line: cooking, then burning where items can overcook.
      var zdo = nview.GetZDO();
      sb.Clear();
      for (var i = 0; i < __instance.m_slots.Length; i++)
      {
        var item = zdo.GetString("slot" + i, "");
        if (item == "") continue;
        var status = zdo.GetInt("slotstatus" + i, 0);
        if (status == 2) continue;   // Burnt, so it has stopped

        // A slot holds either the raw or the cooked item, so either name finds its conversion.
        var conversion = __instance.m_conversion.Find(c => c.m_from && c.m_to
          && (c.m_from.gameObject.name == item || c.m_to.gameObject.name == item));
        if (conversion == null) continue;
        // Seconds spent in the slot. An item burns at twice its cook time, so cook time 25 with 30
        // spent burns in 0:20.
        var done = zdo.GetFloat("slot" + i, 0);
        string line;
        if (status == 0)
          line = Localization.instance.Localize(conversion.m_from.m_itemData.m_shared.m_name) + " done in " + Time(conversion.m_cookTime - done);
        else if (__instance.m_canOvercookItems)
          line = Localization.instance.Localize(conversion.m_to.m_itemData.m_shared.m_name) + " burns in " + Time(conversion.m_cookTime * 2 - done);
        else continue;

        if (sb.Length > 0) sb.Append('\n');
        sb.Append(line);
      }
      if (sb.Length > 0) __result = Insert(__result, sb.ToString());
    }
  }
}
