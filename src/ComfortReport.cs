/*
 * Builds the comfort report: current comfort, the best total known recipes could reach, comfort
 * still locked behind unknown recipes, and pieces that would raise comfort here. Comfort pieces
 * within 10 units are reduced to the best one per group, every comfort piece from any item's piece
 * table is gathered and cached per scene, and the two are compared group by group. NearbyState
 * reuses Nearby and GroupOf.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvleNo;

/// <summary>
/// Gain is this piece's comfort minus that of the piece now counting in its group, which Replaces
/// holds, or null.
/// </summary>
internal class Suggestion
{
    public Piece Piece;
    public int Gain;
    public Piece Replaces;
}

internal class ComfortReport
{
    public bool InShelter;
    public int Current;
    public int BestKnown;
    public int Locked;
    public float MaxReached;
    public readonly List<Suggestion> Suggestions = new();
}

internal static class Comfort
{
    private const float Radius = 10f;

    /// <summary>
    /// Ungrouped pieces are keyed by their own name so each counts alone; grouped ones share the
    /// enum name, the key NearbyState builds with ToString.
    /// </summary>
    internal static string GroupOf(Piece piece) =>
        piece.m_comfortGroup == Piece.ComfortGroup.None ? piece.m_name : GroupNames[(int)piece.m_comfortGroup];

    // One best piece per group.
    internal static Dictionary<string, Piece> BestNearby(Vector3 position)
    {
        Dictionary<string, Piece> best = new();
        Nearby(position, best, null);
        return best;
    }

    /// <summary>
    /// Either output may be null; best keeps the highest GetComfort per group, first found winning
    /// ties. The shared list is cleared first so calls never mix results.
    /// </summary>
    internal static void Nearby(Vector3 position, Dictionary<string, Piece> best, HashSet<string> names)
    {
        s_nearby.Clear();
        Piece.GetAllComfortPiecesInRadius(position, Radius, s_nearby);
        foreach (Piece piece in s_nearby)
        {
            names?.Add(piece.m_name);
            if (best != null)
            {
                string group = GroupOf(piece);
                if (!best.TryGetValue(group, out Piece current) || piece.GetComfort() > current.GetComfort())
                {
                    best[group] = piece;
                }
            }
        }
    }

    internal static ComfortReport Build(Player player)
    {
        ComfortReport report = new()
        {
            InShelter = player.InShelter(),
            Current = SE_Rested.CalculateComfortLevel(player),
            MaxReached = ComfortHelper.MaxComfort()
        };
        Dictionary<string, Piece> nearby = BestNearby(player.transform.position);

        Dictionary<string, Piece> options = new();
        Dictionary<string, int> possibleByGroup = new();
        foreach (Piece prefab in ComfortPrefabs())
        {
            string group = GroupOf(prefab);
            // Top base comfort per group over all prefabs, known or not, used for Locked.
            if (!possibleByGroup.TryGetValue(group, out int possible) || prefab.m_comfort > possible)
            {
                possibleByGroup[group] = prefab.m_comfort;
            }
            // Gated on what this player knows.
            if (!player.IsRecipeKnown(prefab.m_name))
            {
                continue;
            }
            if (!options.TryGetValue(group, out Piece best) || prefab.m_comfort > best.m_comfort)
            {
                options[group] = prefab;
            }
        }

        int bestKnown = 0;
        foreach (KeyValuePair<string, Piece> entry in options)
        {
            bestKnown += entry.Value.m_comfort;
            Piece held = nearby.TryGetValue(entry.Key, out Piece piece) ? piece : null;
            // A known bed of 3 against a nearby bed giving 2 yields gain 1 replacing it; gains of
            // zero or less are dropped.
            int gain = entry.Value.m_comfort - (held != null ? held.GetComfort() : 0);
            if (gain > 0)
            {
                report.Suggestions.Add(new Suggestion { Piece = entry.Value, Gain = gain, Replaces = held });
            }
        }

        // Two is added to the best known sum; Locked is what the best of all groups adds beyond
        // it, so 12 possible with 9 known leaves 3.
        report.BestKnown = 2 + bestKnown;
        report.Locked = possibleByGroup.Sum(p => p.Value) - bestKnown;
        report.Suggestions.Sort((a, b) => b.Gain.CompareTo(a.Gain));
        return report;
    }

    private static List<Piece> ComfortPrefabs()
    {
        // Reused until ZNetScene.instance changes.
        if (s_comfortPrefabs != null && s_scene == ZNetScene.instance)
        {
            return s_comfortPrefabs;
        }
        s_scene = ZNetScene.instance;
        s_comfortPrefabs = new List<Piece>();
        if (s_scene == null || ObjectDB.instance == null)
        {
            return s_comfortPrefabs;
        }

        HashSet<string> seen = new();
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                continue;
            }
            foreach (GameObject piece in table.m_pieces)
            {
                Piece comfort = piece != null ? piece.GetComponent<Piece>() : null;
                // A piece in several tools' tables is kept once, by name, first seen.
                if (comfort != null && comfort.m_comfort > 0 && seen.Add(comfort.m_name))
                {
                    s_comfortPrefabs.Add(comfort);
                }
            }
        }
        return s_comfortPrefabs;
    }

    private static readonly List<Piece> s_nearby = new();
    private static List<Piece> s_comfortPrefabs;
    private static ZNetScene s_scene;
    private static readonly string[] GroupNames = System.Enum.GetNames(typeof(Piece.ComfortGroup));

    internal static string Describe(Suggestion suggestion)
    {
        string name = Localization.instance.Localize(suggestion.Piece.m_name);
        return suggestion.Replaces != null
            ? $"+{suggestion.Gain} {name} (instead of {Localization.instance.Localize(suggestion.Replaces.m_name)})"
            : $"+{suggestion.Gain} {name}";
    }
}
