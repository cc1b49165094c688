// Stand-in for the game's interface (the HUD, messages, creature bars, the inventory and trophy pages,
// the build menu and its tabs, key hints, text input, popups, chat and console, localisation): the game
// can't be had here. Each piece keeps the plain state its callers read; nothing is laid out or drawn
// beyond setting texts and switching objects on and off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Each $token with a translation gives way to it; the others stay as they are.
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([\w]+)",
        match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

// A hover text or a name on screen that the game translates when it starts.
public partial class Localize : MonoBehaviour { }

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; private set; }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    // Every message shown, oldest first.
    public readonly List<(MessageType Type, string Text)> m_shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;

    // Other machines' messages arrive through the routed RPC.
    private void Start() => ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add((type, amount > 0 ? text + " x" + amount : text));
    }
}

public partial class GuiBar : MonoBehaviour
{
    private float m_value;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
}

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance { get; private set; }
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public float m_hoverTimer = 99999f;
    }

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // A bar for each creature near the player. It shows while the creature is hovered and for the
    // show duration after, and always for a boss.
    private void UpdateHuds(Player player, float dt)
    {
        if (!player)
        {
            return;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != player && !character.m_hideHud && !m_huds.ContainsKey(character) &&
                Vector3.Distance(player.transform.position, character.transform.position) < m_maxShowDistance)
            {
                m_huds[character] = new HudData { m_character = character, m_gui = Instantiate(m_baseHud, m_hudRoot.transform) };
            }
        }
        Character hovered = player.GetHoverCreature();
        foreach (KeyValuePair<Character, HudData> pair in m_huds.ToList())
        {
            HudData hud = pair.Value;
            if (!pair.Key || pair.Key.IsDead() ||
                Vector3.Distance(player.transform.position, pair.Key.transform.position) >= m_maxShowDistance)
            {
                Destroy(hud.m_gui);
                m_huds.Remove(pair.Key);
                continue;
            }
            hud.m_hoverTimer = pair.Key == hovered ? 0f : hud.m_hoverTimer + dt;
            hud.m_gui.SetActive(pair.Key.IsBoss() || hud.m_hoverTimer < m_hoverShowDuration);
        }
    }
}

// What shows a hover text when the player looks at it.
public interface Hoverable
{
    string GetHoverText();
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public BuildUi m_buildUi;
    public TextMeshProUGUI m_hoverName;
    public TMP_Text m_pieceDescription;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player)
        {
            UpdateCrosshair(player, 0f);
            UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The hover text of what the player looks at.
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    // One entry per effect, made from the template, named after the effect.
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            RectTransform entry = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            entry.gameObject.SetActive(true);
            m_statusEffects.Add(entry);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            Transform name = m_statusEffects[i].Find("Name");
            if (name)
            {
                name.GetComponent<TMP_Text>().text = Localization.instance.Localize(statusEffects[i].name);
            }
        }
    }

    // The description of the piece selected in the build menu.
    private void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
    }
}

public partial class InventoryElement
{
    public Vector2i m_pos;
}

public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    // One element per slot of the inventory, in rows.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int slots = inventory.GetWidth() * inventory.GetHeight();
        while (m_elements.Count > slots)
        {
            Destroy(m_elements[m_elements.Count - 1].gameObject);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        while (m_elements.Count < slots)
        {
            int index = m_elements.Count;
            GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
            go.SetActive(true);
            InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
            element.m_pos = new Vector2i(index % inventory.GetWidth(), index / inventory.GetWidth());
            m_elements.Add(element);
        }
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_takeAllButton;
    public GameObject m_trophieElementPrefab;
    public RectTransform m_trophieListRoot;
    public float m_trophieListSpace = 30f;
    private float m_trophieListBaseSize;
    private List<GameObject> m_trophyList = new List<GameObject>();
    private Container m_currentContainer;
    private GameObject m_dragGo;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.gameObject.activeInHierarchy;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_inventoryRoot.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    // While open, the grids show the player's inventory and the open container's.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || !player)
        {
            return;
        }
        if (m_playerGrid)
        {
            m_playerGrid.UpdateInventory(player.GetInventory());
        }
        if (m_containerGrid)
        {
            m_containerGrid.gameObject.SetActive(m_currentContainer);
            if (m_currentContainer)
            {
                m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
            }
        }
    }

    // A right click puts the item on, or takes it off.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player)
        {
            return;
        }
        if (player.IsItemEquiped(item))
        {
            player.UnequipItem(item);
        }
        else
        {
            player.EquipItem(item);
        }
    }

    private void OnTakeAll()
    {
        if (m_currentContainer && Player.m_localPlayer)
        {
            m_currentContainer.TakeAll(Player.m_localPlayer);
        }
    }

    // At a crafting station, the first worn item the player carries is made whole.
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.GetCurrentCraftingStation())
        {
            return;
        }
        ItemDrop.ItemData worn = player.GetInventory().GetAllItems()
            .FirstOrDefault(item => item.m_shared.m_useDurability && item.m_durability < item.m_shared.m_maxDurability);
        if (worn != null)
        {
            worn.m_durability = worn.m_shared.m_maxDurability;
        }
    }

    // A card for each trophy the player has, placed by the trophy's position on the page.
    public void UpdateTrophyList()
    {
        foreach (GameObject card in m_trophyList)
        {
            Destroy(card);
        }
        m_trophyList.Clear();
        Player player = Player.m_localPlayer;
        if (!player || !ObjectDB.instance)
        {
            return;
        }
        float bottom = 0f;
        foreach (string trophy in player.GetTrophies())
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophy);
            if (!prefab)
            {
                continue;
            }
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            GameObject card = Instantiate(m_trophieElementPrefab, m_trophieListRoot);
            card.SetActive(true);
            RectTransform rect = card.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(shared.m_trophyPos.x * m_trophieListSpace, shared.m_trophyPos.y * -m_trophieListSpace);
            bottom = Mathf.Min(bottom, rect.anchoredPosition.y - m_trophieListSpace);
            Transform name = card.transform.Find("name");
            if (name)
            {
                name.GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
            }
            Transform description = card.transform.Find("description");
            if (description)
            {
                description.GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_description);
            }
            m_trophyList.Add(card);
        }
        m_trophieListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_trophieListBaseSize, -bottom));
    }
}

public partial class BuildUiPieceButton
{
    public Image m_icon;
    public Piece Piece { get; set; }
    private static readonly Color Dim = new Color(0.5f, 0.5f, 0.5f, 1f);

    // The icon is bright while the player carries what the piece costs, dim otherwise.
    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        bool affordable = player && Piece && Piece.m_resources.All(resource => !resource.m_resItem ||
            player.GetInventory().CountItems(resource.m_resItem.m_itemData.m_shared.m_name) >= resource.m_amount);
        if (m_icon)
        {
            m_icon.color = affordable ? Color.white : Dim;
        }
    }
}

// The pieces of one build menu tab, and the tags that sort them.
public interface IPieceList
{
    bool ShowTags { get; }
    int TagCount { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

public partial class TabHandler : MonoBehaviour
{
    public List<Tab> m_tabs = new List<Tab>();
    private int m_activeTab;

    [Serializable]
    public partial class Tab
    {
        public Button m_button;
    }

    // A click on a tab's button makes it the active tab.
    private void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++)
        {
            int index = i;
            m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
        }
    }

    public int GetActiveTab() => m_activeTab;

    public void SetActiveTab(int index) => m_activeTab = Mathf.Clamp(index, 0, Mathf.Max(0, m_tabs.Count - 1));
}

public partial class BuildUi : MonoBehaviour
{
    public RectTransform m_tabContainer;
    public TabHandler m_tabHandler;
    public RectTransform m_pieceButtonRoot;
    public RectTransform m_tagRoot;
    public GameObject m_tagPrefab;
    private int m_currentTag = -1;
    private List<IPieceList> m_pieceLists = new List<IPieceList>();
    private int m_availablePieceCount;
    private int m_currentPieceList;
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();

    // The game's tabs: each lists the pieces of one category, in the order of the tabs.
    private sealed class CategoryList : IPieceList
    {
        private readonly Piece.PieceCategory m_category;
        public CategoryList(Piece.PieceCategory category) => m_category = category;
        public bool ShowTags => false;
        public int TagCount => 0;
        public string GetTagDisplayName(int index) => "";
        public int GetTagIdByIndex(int index) => -1;
        public void UpdateAvailableTags(PieceTable pieceTable) { }
        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            foreach (Piece piece in pieceTable.m_availablePieces.Where(piece => piece.m_category == m_category))
            {
                resultOut.Add(piece);
            }
        }
    }

    // One list for each of the game's categories, in the order of their tabs.
    private void Awake()
    {
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            m_pieceLists.Add(new CategoryList((Piece.PieceCategory)i));
        }
    }

    // The pieces of the build tool in the player's hand.
    private static PieceTable CurrentTable()
    {
        Player player = Player.m_localPlayer;
        return player && player.m_rightItem != null ? player.m_rightItem.m_shared.m_buildPieces : null;
    }

    // The tab chosen is shown; the buttons are made again when the pieces on offer change.
    private void Update()
    {
        PieceTable table = CurrentTable();
        if (m_tabHandler.GetActiveTab() != m_currentPieceList || table && table.m_availablePieces.Count != m_availablePieceCount)
        {
            if (m_tabHandler.GetActiveTab() != m_currentPieceList)
            {
                m_currentPieceList = m_tabHandler.GetActiveTab();
                m_currentTag = -1;
            }
            UpdatePieceButtons();
        }
    }

    // One button for each piece of the current tab.
    private void UpdatePieceButtons()
    {
        List<Piece> pieces = new List<Piece>();
        PieceTable table = CurrentTable();
        m_availablePieceCount = table ? table.m_availablePieces.Count : 0;
        if (table && m_currentPieceList >= 0 && m_currentPieceList < m_pieceLists.Count)
        {
            IPieceList list = m_pieceLists[m_currentPieceList];
            list.UpdateAvailableTags(table);
            UpdateTags(list);
            int tag = list.ShowTags && m_currentTag >= 0 && m_currentTag < list.TagCount ? list.GetTagIdByIndex(m_currentTag) : -1;
            list.GetAvailablePiecesWithTag(tag, table, pieces);
        }
        while (m_pieceButtons.Count < pieces.Count)
        {
            GameObject go = new GameObject("piece", typeof(RectTransform));
            go.transform.SetParent(m_pieceButtonRoot, false);
            BuildUiPieceButton button = go.AddComponent<BuildUiPieceButton>();
            button.m_icon = go.AddComponent<Image>();
            m_pieceButtons.Add(button);
        }
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            m_pieceButtons[i].Piece = i < pieces.Count ? pieces[i] : null;
            m_pieceButtons[i].UpdateRequirements();
            m_pieceButtons[i].gameObject.SetActive(i < pieces.Count);
        }
    }

    // A list that sorts its pieces by tags shows a button for each, named by the list; a click on
    // one shows only its pieces, a second click all of them again.
    private void UpdateTags(IPieceList list)
    {
        int shown = list.ShowTags ? list.TagCount : 0;
        while (m_tagRoot.childCount < shown)
        {
            int index = m_tagRoot.childCount;
            GameObject tag = Instantiate(m_tagPrefab, m_tagRoot);
            tag.GetComponent<Button>().onClick.AddListener(() =>
            {
                m_currentTag = m_currentTag == index ? -1 : index;
                UpdatePieceButtons();
            });
        }
        for (int i = 0; i < m_tagRoot.childCount; i++)
        {
            GameObject tag = m_tagRoot.GetChild(i).gameObject;
            tag.SetActive(i < shown);
            if (i < shown)
            {
                tag.GetComponentInChildren<TMP_Text>(true).text = list.GetTagDisplayName(i);
            }
        }
    }
}

public partial class KeyHints : MonoBehaviour
{
    public GameObject m_inventoryHints;

    private void Update() => UpdateHints();

    // The inventory's hints show while the inventory is open.
    public void UpdateHints()
    {
        if (m_inventoryHints)
        {
            m_inventoryHints.SetActive(InventoryGui.IsVisible());
        }
    }
}

// The gamepad and keyboard hints of a control.
public partial class UIInputHint : MonoBehaviour
{
    public GameObject m_mouseKeyboardHint;
}

public partial class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public partial class UITooltip : MonoBehaviour { }

// What takes the text typed into the text input.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    private TextReceiver m_queuedSign;
    private string m_topic = "";
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // The typed text goes to the one that asked for it, cut to the limit.
    public void OnEnter(string text)
    {
        if (!m_visible)
        {
            return;
        }
        m_visible = false;
        m_queuedSign.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

// Windows that take the screen while open: the text viewer, the pause menu, a trader's store.
public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance { get; private set; }
    public GameObject m_root;

    private void Awake() => instance = this;

    public bool IsVisible() => m_root && m_root.activeInHierarchy;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }
    public GameObject m_root;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.activeInHierarchy;
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    public GameObject m_rootPanel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeInHierarchy;
}

public delegate void PopupButtonCallback();

public abstract partial class PopupBase
{
    public readonly string header;
    public readonly string text;

    protected PopupBase(string header, string text)
    {
        this.header = header;
        this.text = text;
    }
}

// A question with a yes and a no button.
public partial class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback) : base(header, text)
    {
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

// The popups on screen; the last pushed is the one shown.
public static partial class UnifiedPopup
{
    private static readonly List<PopupBase> s_popups = new List<PopupBase>();

    public static PopupBase Current => s_popups.LastOrDefault();
    public static bool IsVisible() => s_popups.Count > 0;
    public static void Push(PopupBase popup) => s_popups.Add(popup);
    public static void Pop()
    {
        if (s_popups.Count > 0)
        {
            s_popups.RemoveAt(s_popups.Count - 1);
        }
    }
}
