/*
 * Caches the comfort pieces around the player for the piece-list tab, rescanned at most once a
 * second unless forced. Update gathers into spare buffers, compares them with the current ones and
 * swaps them, bumping Version when anything changed. The query methods read only the current
 * buffers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvleNo;

internal static class NearbyState
{
    private static Dictionary<string, Piece> s_best = new();
    private static HashSet<string> s_names = new();
    private static float             s_nextUpdate;
    /// <summary>
    /// Spare buffers swapped with the current ones, so updates make no new collections.
    /// </summary>
    private static Dictionary<string, Piece> s_nextBest = new();
    private static HashSet<string> s_nextNames = new();

    // Kept so the open piece list can rebuild when what is nearby changes.
    internal static int Version { get; private set; }

    // True when the list changed, so an open list can rebuild.
    internal static bool Update(Player player, bool force = false)
    {
        if (!force && Time.time < s_nextUpdate)
        {
            return false;
        }
        s_nextUpdate = Time.time + 1f;

        s_nextBest.Clear();
        s_nextNames.Clear();
        Comfort.Nearby(player.transform.position, s_nextBest, s_nextNames);

        // Only names are compared, so a piece whose comfort changes without a change of counting
        // piece is not a change.
        bool changed = !s_nextNames.SetEquals(s_names) || !SameCounting(s_nextBest, s_best);
        (s_best, s_nextBest) = (s_nextBest, s_best);
        (s_names, s_nextNames) = (s_nextNames, s_names);
        if (changed)
        {
            Version++;
        }
        return changed;
    }

    // Compares which piece counts in each group.
    private static bool SameCounting(Dictionary<string, Piece> a, Dictionary<string, Piece> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (KeyValuePair<string, Piece> entry in a)
        {
            if (!b.TryGetValue(entry.Key, out Piece other) || other.m_name != entry.Value.m_name)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsHere(Piece piece) => s_names.Contains(piece.m_name);

    /// <summary>
    /// True only when this piece is the one counting in its group, not merely present.
    /// </summary>
    internal static bool Counts(Piece piece) =>
        s_best.TryGetValue(Comfort.GroupOf(piece), out Piece best) && best.m_name == piece.m_name;

    // What is counting in this piece's group, or null.
    internal static Piece Counting(Piece piece) =>
        s_best.TryGetValue(Comfort.GroupOf(piece), out Piece best) ? best : null;

    internal static int GroupComfort(Piece.ComfortGroup group)
    {
        // Ungrouped pieces each count, so their values are summed.
        if (group == Piece.ComfortGroup.None)
        {
            return s_best.Values.Where(p => p.m_comfortGroup == Piece.ComfortGroup.None).Sum(p => p.GetComfort());
        }
        return s_best.TryGetValue(group.ToString(), out Piece best) ? best.GetComfort() : 0;
    }
}
