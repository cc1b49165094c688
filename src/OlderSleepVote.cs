using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>Counting and sleeping only among the players voting to sleep.</summary>
internal static class SleepVote
{
  internal static readonly System.Type[] Patches = [typeof(Count), typeof(OnlyVoters)];

  /// <summary>
  /// Players carrying this flag are left out of both the count and the votes.
  /// </summary>
  private static readonly int IgnoreSleep = "DEV_GhostIgnoreSleep".GetStableHashCode();

  /// <summary>Players counted as wanting to sleep in the last tally.</summary>
  private static readonly HashSet<ZDOID> Voters = new();

  /// <summary>Each player's emote as last seen, for AnyEmote mode.</summary>
  private static readonly Dictionary<ZDOID, Emote> Emotes = new();

  /// <summary>
  /// Players already looked at since the watch began. An emote counts only if it began after the player was
  /// first seen.
  /// </summary>
  private static readonly HashSet<ZDOID> Watched = new();

  /// <summary>The last time the players were looked at, to restart the watch of who has just used an emote.</summary>
  private static float lastTally = float.NegativeInfinity;

  /// <summary>Set when the last tally passed because enough players voted.</summary>
  private static bool voted;

  /// <summary>The last message shown and when it may be shown again.</summary>
  private static string lastMessage;
  private static float nextMessage;

  private const float MessageEvery = 30f;
  private const float StillWithin = 1.5f;

  /// <summary>
  /// Lets the sleep start once enough players have voted, instead of all of them.
  /// </summary>
  [HarmonyPatch(typeof(Game), nameof(Game.EverybodyIsTryingToSleep))]
  internal static class Count
  {
    private static void Postfix(ref bool __result)
    {
      voted = false;
      // When everybody already sleeps, the game's result stands and voted stays false, so the
      // sleep start goes out unchanged.
      if (__result || ZNet.instance == null) return;

      var mode = Plugin.SleepVoteMode.Value;
      var needed = Tally(ZNet.instance.GetAllCharacterZDOS(), mode, Plugin.SleepShare.Value, Plugin.SleepInBed.Value,
        Time.unscaledTime, out var total);
      if (needed <= 0)
      {
        // Cleared so the next announcement shows at once instead of waiting out the repeat delay.
        lastMessage = null;
        return;
      }

      if (Voters.Count >= needed)
      {
        __result = voted = true;
        lastMessage = null;
      }
      else Announce(Voters.Count, total, needed, mode);
    }
  }

  /// <summary>Counts the players and their votes; returns how many votes are needed, or 0 when too few are in bed.</summary>
  internal static int Tally(IEnumerable<ZDO> players, SleepVotes mode, int share, int minInBed, float now, out int total)
  {
    // After a gap of over 5 seconds the watch restarts, and an emote already running must be begun
    // anew to count.
    if (now - lastTally > 5f) { Watched.Clear(); Emotes.Clear(); }
    lastTally = now;

    total = 0;
    var asleep = 0;
    Voters.Clear();
    foreach (var zdo in players)
    {
      if (zdo == null || zdo.GetBool(IgnoreSleep)) continue;
      total++;

      var emoting = Emoting(zdo, mode);
      if (zdo.GetBool(ZDOVars.s_inBed))
      {
        asleep++;
        Voters.Add(zdo.m_uid);
      }
      else if (emoting) Voters.Add(zdo.m_uid);
    }

    // At least one player must be in bed, even when minInBed is below 1.
    if (total == 0 || asleep < Mathf.Max(1, minInBed)) return 0;
    // Share is a clamped percentage, rounded up: 5 players at 50 need 3, and 3 players at 1 need
    // 1.
    return Mathf.Max(1, Mathf.CeilToInt(total * Mathf.Clamp(share, 1, 100) / 100f));
  }

  private static bool Emoting(ZDO zdo, SleepVotes mode)
  {
    // True only when the player was seen in an earlier tally of this watch. The first sighting is
    // recorded in every mode.
    var fresh = !Watched.Add(zdo.m_uid);

    var emote = mode == SleepVotes.BedsOnly ? null : zdo.GetString(ZDOVars.s_emote);
    if (string.IsNullOrEmpty(emote)) { Emotes.Remove(zdo.m_uid); return false; }
    if (emote == "sit") return true;   // Sitting stays sitting, and there is only one way to sit

    // AnyEmote counts an emote only while the player stays put with it.
    if (mode == SleepVotes.SittingOnly) return false;

    var id = zdo.GetInt(ZDOVars.s_emoteID);
    var at = zdo.GetPosition();   // Emotes do not move a player far themselves

    // A new emote id restarts the check from the current place and freshness.
    if (!Emotes.TryGetValue(zdo.m_uid, out var watched) || watched.Id != id)
      Emotes[zdo.m_uid] = watched = new Emote { Id = id, Where = at, Fresh = fresh };

    var dx = at.x - watched.Where.x;
    var dz = at.z - watched.Where.z;
    // Only horizontal distance counts, compared squared.
    return watched.Fresh && dx * dx + dz * dz <= StillWithin * StillWithin;
  }

  private static void Announce(int voters, int total, int needed, SleepVotes mode)
  {
    var how = mode switch
    {
      SleepVotes.SittingOnly => "Lie in a bed or sit down to join them.",
      SleepVotes.AnyEmote => "Lie in a bed, or use any emote and stay put, to join them.",
      _ => "Lie in a bed to join them.",
    };
    var message = $"{voters} of {total} players want to sleep ({needed} needed). {how}";

    // A repeated message waits 30 seconds; a changed one shows at once.
    if (message == lastMessage && Time.unscaledTime < nextMessage) return;
    lastMessage = message;
    nextMessage = Time.unscaledTime + MessageEvery;

    ZRoutedRpc.instance?.InvokeRoutedRPC(ZNetView.Everybody, "ShowMessage", 2, message);
  }

  /// <summary>
  /// When the vote passed, only the players who voted are sent the sleep start.
  /// </summary>
  [HarmonyPatch(typeof(Game), nameof(Game.UpdateSleeping))]
  internal static class OnlyVoters
  {
    /// <summary>The call that sends the sleep start to everybody.</summary>
    private static readonly MethodInfo Invoke = AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC),
      [typeof(long), typeof(string), typeof(object[])]);

    /// <summary>
    /// Exactly one InvokeRoutedRPC call must have "SleepStart" loaded in the 4 instructions before
    /// it. Otherwise the patch throws rather than sending to everybody.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      var list = instructions.ToList();
      var found = new List<CodeInstruction>();
      for (var i = 0; i < list.Count; i++)
      {
        if (!list[i].Calls(Invoke)) continue;
        for (var back = 1; back <= 4 && i - back >= 0; back++)
          if (list[i - back].opcode == OpCodes.Ldstr && (string)list[i - back].operand == "SleepStart")
          {
            found.Add(list[i]);
            break;
          }
      }
      if (found.Count != 1) throw new InvalidOperationException("Valheim's sleep start changed.");

      // The static replacement takes the instance as its first argument, so the values already on
      // the stack fit unchanged.
      found[0].opcode = OpCodes.Call;
      found[0].operand = AccessTools.Method(typeof(OnlyVoters), nameof(SleepStart));
      return list;
    }

    private static void SleepStart(ZRoutedRpc rpc, long target, string method, object[] parameters)
    {
      // Without a passed vote the call goes through as the game made it.
      if (!voted || ZNet.instance == null) { rpc.InvokeRoutedRPC(target, method, parameters); return; }
      voted = false;   // used once

      // The local player is sent the start by its own session id, apart from the peers.
      if (Voters.Contains(ZNet.instance.LocalPlayerCharacterID))
        rpc.InvokeRoutedRPC(ZDOMan.GetSessionID(), method, parameters);

      foreach (var peer in ZNet.instance.GetPeers())
        if (peer != null && peer.IsReady() && Voters.Contains(peer.m_characterID))
          rpc.InvokeRoutedRPC(peer.m_uid, method, parameters);
    }
  }

  /// <summary>One player's emote, the place it is used in, and whether the player was already watched when it began.</summary>
  private struct Emote
  {
    internal int Id;
    internal Vector3 Where;
    internal bool Fresh;
  }
}
