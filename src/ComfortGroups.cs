/*
 * Supplies a piece-list tab that sorts the available comfort pieces by comfort group.
 * UpdateAvailableTags decides which groups appear, GetTagDisplayName labels each with the comfort
 * counting nearby according to NearbyState, and GetAvailablePiecesWithTag lists a group's pieces
 * from highest comfort down. Tag ids are positions in the enum value array, which keeps the three
 * methods in agreement.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvleNo;

internal static class ComfortGroups
{
    /// <summary>
    /// An unlisted value falls back to its enum name.
    /// </summary>
    internal static string Name(Piece.ComfortGroup group) => group switch
    {
        Piece.ComfortGroup.Fire => "Fires",
        Piece.ComfortGroup.Bed => "Beds",
        Piece.ComfortGroup.Banner => "Banners",
        Piece.ComfortGroup.Chair => "Seats",
        Piece.ComfortGroup.Table => "Tables",
        Piece.ComfortGroup.Carpet => "Rugs",
        Piece.ComfortGroup.Shelf => "Displays",
        Piece.ComfortGroup.Statue => "Decorations",
        Piece.ComfortGroup.Garland => "Garlands",
        Piece.ComfortGroup.Lantern => "Lanterns",
        Piece.ComfortGroup.Fountain => "Leisure",
        Piece.ComfortGroup.None => "Each counts",
        _ => group.ToString()
    };
}

internal sealed class ComfortPieceList : IPieceList
{
    /// <summary>
    /// All enum values ordered by numeric value; a tag id indexes this array.
    /// </summary>
    private readonly Piece.ComfortGroup[] _groups =
        (Piece.ComfortGroup[])System.Enum.GetValues(typeof(Piece.ComfortGroup));
    private readonly List<int> _availableTags = new();

    public ComfortPieceList(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }
    public bool ShowTags => true;
    public bool CanCustomizeTags => false;
    public int TagCount => _availableTags.Count;
    public int TagSeparatorIndex => -1;

    public string GetTagDisplayName(int index)
    {
        Piece.ComfortGroup group = _groups[_availableTags[index]];
        string name = ComfortGroups.Name(group);
        int best = NearbyState.GroupComfort(group);
        // A group with comfort counting nearby shows it in green, such as "Beds +2"; otherwise
        // just the name.
        return best > 0 ? $"<color=#7CFC7C>{name} +{best}</color>" : name;
    }

    public int GetTagIdByIndex(int index) => _availableTags[index];

    /// <summary>
    /// Rebuilt from scratch: only groups having a piece with positive comfort in the table appear,
    /// in enum order.
    /// </summary>
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        HashSet<Piece.ComfortGroup> present = new();
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if (piece.m_comfort > 0)
            {
                present.Add(piece.m_comfortGroup);
            }
        }
        _availableTags.Clear();
        for (int i = 0; i < _groups.Length; i++)
        {
            if (_groups[i] != Piece.ComfortGroup.None && present.Contains(_groups[i]))
            {
                _availableTags.Add(i);
            }
        }
        // Every piece without a group shares one tag, listed last.
        int none = System.Array.IndexOf(_groups, Piece.ComfortGroup.None);
        if (present.Contains(Piece.ComfortGroup.None))
        {
            _availableTags.Add(none);
        }
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        // An out-of-range tag id such as -1 selects every comfort piece; results are appended to
        // resultOut, which is not cleared here.
        foreach (Piece piece in pieceTable.m_availablePieces
                     .Where(p => p.m_comfort > 0 && (tagId < 0 || tagId >= _groups.Length ||
                                                     p.m_comfortGroup == _groups[tagId]))
                     .OrderByDescending(p => p.m_comfort))
        {
            resultOut.Add(piece);
        }
    }
}
