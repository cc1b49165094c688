// Stand-in for the game's furniture and vehicles: Container (a chest's inventory, kept in its ZDO),
// TombStone (a dead player's items), Door (open or shut in its ZDO "state"), Bed (claimed per
// owner), ItemStand (shows an attached item), Vagon (cart) and Ship. The game itself can't be had
// here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Container : Hoverable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private string m_loaded;
    private static readonly int s_items = "items".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged += Save;
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview.IsOwner();

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse) => m_inUse = inUse;

    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetComponent<Piece>()?.GetCreator() == playerID;

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
        + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    // Writes the items to the ZDO.
    private void Save()
    {
        if (!m_nview.IsValid()) return;
        ZPackage package = new ZPackage();
        m_inventory.Save(package);
        m_loaded = package.GetBase64();
        m_nview.GetZDO().Set(s_items, m_loaded);
    }

    // Reads the items from the ZDO; true when they changed since last read.
    private bool Load()
    {
        string data = m_nview.GetZDO().GetString(s_items, "");
        if (data == m_loaded) return false;
        m_loaded = data;
        if (data != "") m_inventory.Load(new ZPackage(data));
        return true;
    }

    // Asks the owner for everything inside; the answer comes back as TakeAllRespons.
    public bool TakeAll(Humanoid character)
    {
        if (m_inUse) return false;
        m_nview.InvokeRPC("RequestTakeAll", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "TakeAllRespons", !m_inUse && CheckAccess(playerID));
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }
}

// Lies where a player died, holding their items in its Container.
public partial class TombStone
{
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
    }

    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    private bool IsOwner() => GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();

    // The owner takes everything back at once.
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && IsOwner() && m_container.TakeAll(character);
}

public partial class Door
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    // A door that can't be closed again takes no more use once open.
    private bool CanInteract() => !m_canNotBeClosed || m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0;

    // Opens away from the character, or shuts it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // A door with m_keyItem set opens here for anyone, as this stub never checks the key; in
        // the game, a user who lacks the key item is told they need it and the door stays shut.
        if (hold || !CanInteract()) return false;
        bool forward = Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner() || !CanInteract()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        m_nview.GetZDO().Set(ZDOVars.s_state, state != 0 ? 0 : forward ? 1 : -1);
    }
}

// Claimed by the first player to use it, it becomes their spawn point; the owner sleeps in it.
public partial class Bed
{
    public Transform m_spawnPoint;
    public float m_monsterCheckRadius = 20f;
    public int m_hoverOffset;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    public Vector3 GetSpawnPoint() => m_spawnPoint.position;

    public bool IsCurrent() => IsMine() && Vector3.Distance(GetSpawnPoint(), Game.instance.GetPlayerProfile().GetCustomSpawnPoint()) < 1f;

    private bool IsMine() => GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();

    private long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L);

    private string GetOwnerName()
    {
        ZDO zdo = m_nview.GetZDO();
        // A name of spaces only counts as none.
        return zdo.GetString(ZDOVars.s_ownerName, "").Trim().Length == 0 ? "" : zdo.GetString(ZDOVars.s_ownerName, "");
    }

    private void SetOwner(long uid, string name) => m_nview.InvokeRPC("SetOwner", uid, name);

    private void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }

    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string use = owner == "" ? "Claim" : !IsMine() ? "" : IsCurrent() ? "Sleep" : "Set spawn";
        return Localization.instance.Localize((owner == "" ? "Bed (unclaimed)" : owner + "'s bed")
            + (use == "" ? "" : "\n[<color=yellow><b>$KEY_Use</b></color>] " + use));
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = (Player)human;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        if (GetOwner() == 0L)
        {
            // An unclaimed bed is claimed, and becomes the spawn point.
            SetOwner(profile.GetPlayerID(), player.GetPlayerName());
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        // From here a bed that is already the owner's spawn point lets them lie down at once: this
        // stub never reads m_monsterCheckRadius and makes none of the checks the game makes before
        // sleep, such as for enemies nearby, a roof, a fire or being wet.
        if (!IsMine()) return false;
        if (!IsCurrent())
        {
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        // The owner lies down in their current bed.
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }
}

// Shows the item attached to it, kept in its ZDO as the item's prefab name.
public partial class ItemStand : Hoverable
{
    public string m_name = "Item stand";
    public Transform m_attachOther;
    private ZNetView m_nview;
    private GameObject m_visualItem;
    private int m_visualHash;
    private int m_visualVariant;
    private int m_orientation;
    private static readonly int s_item = "item".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_SetItem", RPC_SetItem);
        UpdateVisual();
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_visualItem ? "" : " ( $piece_itemstand_empty )")
        + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach");

    public bool CanAttach(ItemDrop.ItemData item) => item.m_dropPrefab && GetAttachPrefab(item.m_dropPrefab) != null;

    // The item's "attach" child is what a stand shows.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach ? attach.gameObject : null;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_visualItem || !CanAttach(item)) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_SetItem", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_SetItem(long sender, string name)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_item, name);
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (!m_nview.IsValid()) return;
        string name = m_nview.GetZDO().GetString(s_item, "");
        SetVisualItem(name == "" ? 0 : name.GetStableHashCode(), 0, 0);
    }

    public void SetVisualItem(int itemHash, int variant, int orientation)
    {
        if (m_visualHash == itemHash && m_visualVariant == variant && m_orientation == orientation) return;
        m_visualHash = itemHash;
        m_visualVariant = variant;
        m_orientation = orientation;
        if (m_visualItem) Destroy(m_visualItem);
        m_visualItem = null;
        GameObject prefab = itemHash == 0 ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        GameObject attach = prefab ? GetAttachPrefab(prefab) : null;
        if (attach) m_visualItem = Instantiate(attach, m_attachOther ? m_attachOther : transform);
    }
}

public partial class Vagon
{
    public Container m_container;
}

// Keeps the players aboard, as its deck trigger sees them come and go.
public partial class Ship
{
    private readonly List<Player> m_players = new List<Player>();

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponentInParent<Player>();
        if (player && !m_players.Contains(player)) m_players.Add(player);
    }

    private void OnTriggerExit(Collider collider) => m_players.Remove(collider.GetComponentInParent<Player>());

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    public static Ship GetLocalShip() => FindObjectsOfType<Ship>().FirstOrDefault(ship => ship.IsPlayerInBoat(Player.m_localPlayer));
}
