using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Lets the night end when enough players vote to sleep: those in bed and, depending on the setting,
/// those sitting or holding an emote. When the vote ends the night, only the voters are sent to sleep.
/// </summary>
internal static class SleepVote
{
    internal static readonly System.Type[] Patches = new[] { typeof(Count), typeof(OnlyVoters) };

    private static readonly int IgnoreSleep = "DEV_GhostIgnoreSleep".GetStableHashCode();
    private static readonly HashSet<ZDOID> Voters = new();

    private static bool voted;
    private static string? lastMessage;
    private static float nextMessage;

    /// <summary>
    /// Counts the players that are not ignored and collects the voters among them. Returns how many
    /// voters the night needs: the share of the total, at least one.
    /// </summary>
    /// <returns>The needed voters, zero when nobody counts or fewer than the minimum are in bed.</returns>
    internal static int Tally(IEnumerable<ZDO> players, SleepVotes mode, int share, int minInBed, float now, out int total)
    {
        // After a gap longer than WindowSec, who was watched and each recorded emote are dropped.
        // An emote seen in the next tally then counts as started before the player was watched.
        if (now - lastTally > WindowSec)
        {
            Watched.Clear();
            Emotes.Clear();
        }

        lastTally = now;
        total = 0;
        var inBed = 0;
        // Voters is rebuilt on every tally, and Count and SleepStart read it afterwards.
        Voters.Clear();

        foreach (var zdo in players)
        {
            if (zdo == null || zdo.GetBool(IgnoreSleep))
            {
                continue;
            }

            total++;
            var emoting = Emoting(zdo, mode);
            // A player in bed is a voter whatever his emote.
            if (zdo.GetBool(ZDOVars.s_inBed))
            {
                inBed++;
                Voters.Add(zdo.m_uid);
            }
            else if (emoting)
            {
                Voters.Add(zdo.m_uid);
            }
        }

        // At least one player must be in bed even when minInBed is zero or negative, so emotes
        // alone never end the night.
        if (total == 0 || inBed < Mathf.Max(1, minInBed))
        {
            return 0;
        }

        // share is clamped to 1..100 percent and rounded up. With 5 players, 50 needs 3 and 1
        // needs 1.
        return Mathf.Max(1, Mathf.CeilToInt(total * Mathf.Clamp(share, 1, 100) / 100f));
    }

    /// <summary>
    /// Whether a player votes by emote. Sitting counts unless only beds count; any other emote counts
    /// only when every emote does, the player was already watched when it started, and he has stayed
    /// within StillWithin of where it started.
    /// </summary>
    private static bool Emoting(ZDO zdo, SleepVotes mode)
    {
        // fresh is true when the player was already in Watched, that is, seen in an earlier tally
        // since the last gap.
        var fresh = !Watched.Add(zdo.m_uid);
        // In BedsOnly mode the emote is treated as empty, which also drops any record.
        var emote = mode == SleepVotes.BedsOnly ? null : zdo.GetString(ZDOVars.s_emote, "");
        if (string.IsNullOrEmpty(emote))
        {
            Emotes.Remove(zdo.m_uid);
            return false;
        }

        if (emote == "sit")
        {
            return true;
        }

        if (mode == SleepVotes.SittingOnly)
        {
            return false;
        }

        var id = zdo.GetInt(ZDOVars.s_emoteID);
        var position = zdo.GetPosition();
        // A new emote ID starts a new record that takes its position and freshness from this
        // tally. An emote that merely continues keeps its first record.
        if (!Emotes.TryGetValue(zdo.m_uid, out var recorded) || recorded.Id != id)
        {
            recorded = new Emote { Id = id, Where = position, Fresh = fresh };
            Emotes[zdo.m_uid] = recorded;
        }

        // Only horizontal distance counts, so height changes do not end the vote. 1.5 squared is
        // 2.25.
        var dx = position.x - recorded.Where.x;
        var dz = position.z - recorded.Where.z;
        return recorded.Fresh && dx * dx + dz * dz <= StillWithin * StillWithin;
    }

    private static void Announce(int voters, int total, int needed, SleepVotes mode)
    {
        var how = mode switch
        {
            SleepVotes.SittingOnly => "Lie in a bed or sit down to join them.",
            SleepVotes.AnyEmote => "Lie in a bed, or use any emote and stay put, to join them.",
            _ => "Lie in a bed to join them.",
        };
        var text = $"{voters} of {total} players want to sleep ({needed} needed). {how}";

        // The same text goes out to everybody at most once per MessageEvery.
        if (text == lastMessage && Time.unscaledTime < nextMessage)
        {
            return;
        }

        lastMessage = text;
        nextMessage = Time.unscaledTime + MessageEvery;

        ZRoutedRpc.instance?.InvokeRoutedRPC(ZNetView.Everybody, "ShowMessage",
            (int)MessageHud.MessageType.Center, text);
    }

    private const float MessageEvery = 30f;
    private const float StillWithin = 1.5f;

    // After a gap this long between tallies the watched players and their emotes are forgotten.
    private const float WindowSec = 5f;
    private static readonly Dictionary<ZDOID, Emote> Emotes = new();
    private static float lastTally = float.NegativeInfinity;

    private struct Emote
    {
        internal int Id;
        internal Vector3 Where;
        internal bool Fresh;
    }

    // Players seen in the tallies since the last gap.
    private static readonly HashSet<ZDOID> Watched = new();

    /// <summary>
    /// Ends the night when the voters reach the needed share, and otherwise tells everybody how many
    /// want to sleep. The flag is read where the sleep start goes out.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.EverybodyIsTryingToSleep))]
    internal static class Count
    {
        private static void Postfix(ref bool __result)
        {
            // Cleared on every check, so a vote from an earlier check never redirects a later
            // sleep start.
            voted = false;
            // When the game already finds everybody sleeping, the vote stays out of it and the
            // sleep start goes to all.
            if (__result || !ZNet.instance)
            {
                return;
            }

            var mode = Plugin.SleepVoteMode.Value;
            var needed = Tally(ZNet.instance.GetAllCharacterZDOS(), mode, Plugin.SleepShare.Value,
                Plugin.SleepInBed.Value, Time.unscaledTime, out var total);
            if (needed <= 0)
            {
                // Clearing lastMessage lets the same text go out again at once when a vote
                // resumes.
                lastMessage = null;
                return;
            }

            if (Voters.Count >= needed)
            {
                __result = voted = true;
                lastMessage = null;
            }
            else
            {
                Announce(Voters.Count, total, needed, mode);
            }
        }
    }

    /// <summary>
    /// Replaces the call that sends the sleep start, so that after a vote it goes only to the voters.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.UpdateSleeping))]
    internal static class OnlyVoters
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var sleepStart = typeof(ZRoutedRpc).GetMethod(nameof(ZRoutedRpc.InvokeRoutedRPC),
                new[] { typeof(long), typeof(string), typeof(object[]) })!;

            var code = instructions.ToList();
            var matches = new List<CodeInstruction>();
            for (var i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(sleepStart))
                {
                    continue;
                }

                // The "SleepStart" name must be among the four instructions just before the call.
                // Only that call is swapped.
                for (var j = 1; j <= 4 && i - j >= 0; j++)
                {
                    if (code[i - j].opcode == OpCodes.Ldstr && (string)code[i - j].operand == "SleepStart")
                    {
                        matches.Add(code[i]);
                        break;
                    }
                }
            }

            // A changed method must fail to load rather than send to everybody.
            if (matches.Count != 1)
            {
                throw new InvalidOperationException("Valheim's sleep start changed.");
            }

            // Turning the instance call into a static call leaves the stack as it is. The
            // ZRoutedRpc instance becomes the first argument, followed by the original arguments.
            matches[0].opcode = OpCodes.Call;
            matches[0].operand = AccessTools.Method(typeof(OnlyVoters), nameof(SleepStart));
            return code;
        }

        private static void SleepStart(ZRoutedRpc rpc, long target, string method, object[] parameters)
        {
            if (!voted || ZNet.instance == null)
            {
                rpc.InvokeRoutedRPC(target, method, parameters);
                return;
            }

            // Reset here so that one vote redirects exactly one sleep start.
            voted = false;
            // The local player is not among the peers, so he gets the sleep start through his own
            // session when he voted.
            if (Voters.Contains(ZNet.instance.LocalPlayerCharacterID))
            {
                rpc.InvokeRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
            }

            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready, or did not vote, get no sleep start.
                if (peer != null && peer.IsReady() && Voters.Contains(peer.m_characterID))
                {
                    rpc.InvokeRoutedRPC(peer.m_uid, method, parameters);
                }
            }
        }
    }
}
