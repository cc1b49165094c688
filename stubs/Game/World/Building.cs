// Stand-in for the game's building pieces: Piece (what a piece is called, costs, its comfort and
// who built it), PieceTable (a tool's list of pieces), WearNTear (a piece's health and removal),
// PrivateArea (wards) and Feast. The game itself can't be had here.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece
{
    public enum PieceCategory { Misc, Crafting, Max }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet, Shelf, Statue, Garland, Lantern, Fountain }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // The first level costs m_amount; each level above it costs m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetComfort() => m_comfort;

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // Every piece with comfort within the radius.
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsOfType<Piece>())
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
}

public partial class WearNTear
{
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    private ZNetView m_nview;
    private Collider[] m_colliders;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_colliders = GetComponentsInChildren<Collider>(true);
        InvokeRepeating("UpdateVisual", 0f, 1f);
    }

    // Shows the look for the health left: new above 75 %, worn above 25 %, else broken.
    private void UpdateVisual()
    {
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health;
        GameObject look = health > 0.75f ? m_new : health > 0.25f ? m_worn : m_broken;
        foreach (GameObject state in new[] { m_new, m_worn, m_broken })
            if (state) state.SetActive(state == look);
    }

    // Called by the player once the piece is built: it starts at full health.
    public void OnPlaced()
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public bool Remove()
    {
        if (!m_nview.IsValid()) return false;
        Destroy(null, false);
        return true;
    }

    private void Destroy(HitData hitData, bool blockDrop) => ZNetScene.instance.Destroy(gameObject);
}

// A ward: inside its radius only its builder may use things.
public partial class PrivateArea
{
    public float m_radius = 10f;
    private Piece m_piece;

    private void Awake() => m_piece = GetComponent<Piece>();

    private bool HaveLocalAccess() => m_piece && m_piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
            if (area.isActiveAndEnabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.HaveLocalAccess()) return false;
        return true;
    }
}

public partial class Feast
{
    public ItemDrop m_foodItem;
}
