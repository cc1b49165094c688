// Stand-in for the game's stations: smelters and kilns (Smelter, with Windmill power), Fermenter,
// CookingStation, CraftingStation with its StationExtensions, and the fire's Fireplace, Smoke and
// SmokeSpawner. Each keeps its work in its ZDO and does it on a timer. The game itself can't be had
// here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Ore and fuel go into a queue; each m_secPerProduct seconds of running turns one ore into its product.
public partial class Smelter
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Windmill m_windmill;
    public Transform m_outputPoint;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    private ZNetView m_nview;
    private float m_lastUpdate;
    private static readonly int s_queued = "queued".GetStableHashCode();
    private static readonly int s_fuel = "fuel".GetStableHashCode();
    private static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch) m_addOreSwitch.m_onHover = OnHoverAddOre;
        if (m_addWoodSwitch) m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_lastUpdate = Time.time;
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    // The user puts one of the item in, if the smelter takes it and has room.
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetItemConversion(item.m_dropPrefab.name) == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
    }

    private ItemConversion GetItemConversion(string name) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == name);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(s_queued, 0);

    private float GetFuel() => m_nview.GetZDO().GetFloat(s_fuel, 0f);

    private float GetBakeTimer() => m_nview.GetZDO().GetFloat(s_bakeTimer, 0f);

    public bool IsActive() => (m_maxFuel == 0 || GetFuel() > 0f) && GetQueueSize() > 0;

    // Runs each second on the owner: bakes the first ore in the queue, burning fuel as it goes.
    private void UpdateSmelter()
    {
        float delta = Time.time - m_lastUpdate;
        m_lastUpdate = Time.time;
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsActive()) return;
        ZDO zdo = m_nview.GetZDO();
        float power = m_windmill ? m_windmill.GetPowerOutput() : 1f;
        if (m_maxFuel > 0 && m_fuelPerProduct > 0)
            zdo.Set(s_fuel, Mathf.Max(0f, GetFuel() - delta * power * m_fuelPerProduct / m_secPerProduct));
        float baked = GetBakeTimer() + delta * power;
        if (baked >= m_secPerProduct)
        {
            baked = 0f;
            string ore = zdo.GetString("item0", "");
            int queued = GetQueueSize();
            for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
            zdo.Set(s_queued, queued - 1);
            Spawn(ore, 1);
        }
        zdo.Set(s_bakeTimer, baked);
    }

    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null) return;
        Transform point = m_outputPoint ? m_outputPoint : transform;
        Instantiate(conversion.m_to.gameObject, point.position, point.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    public string OnHoverAddOre() => Localization.instance.Localize(
        $"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] Add ore");

    public string OnHoverAddFuel() => Localization.instance.Localize(
        $"{m_name} ({Mathf.Ceil(GetFuel())}/{m_maxFuel})\n[<color=yellow><b>$KEY_Use</b></color>] Add fuel");
}

// A part of a station that the player points at; its hover text comes from the station.
public partial class Switch : MonoBehaviour, Hoverable
{
    public Func<string> m_onHover;

    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

// Turns with the wind, less when covered; smelters it drives run at its power.
public partial class Windmill
{
    // The world's wind, from 0 to 1: plain state, as there is no weather here.
    public static float s_windIntensity = 1f;
    private float m_cover;

    public float GetPowerOutput() => (1f - m_cover) * Mathf.Clamp01(s_windIntensity);
}

// A brew put in ferments for m_fermentationDuration seconds under a roof, then is tapped.
public partial class Fermenter : Hoverable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    private ZNetView m_nview;
    private bool m_hasRoof;
    private bool m_exposed;
    private static readonly int s_startTime = "StartTime".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating("UpdateCover", 0f, 10f);
    }

    // Something solid above it is a roof; without one the brew is exposed.
    private void UpdateCover()
    {
        m_hasRoof = Physics.Raycast(transform.position + Vector3.up, Vector3.up, out RaycastHit _, 30f, Physics.DefaultRaycastLayers);
        m_exposed = !m_hasRoof;
    }

    private double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(s_startTime, 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    private ItemConversion GetItemConversion(string name) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == name);

    public string GetHoverText()
    {
        string content = m_nview.GetZDO().GetString(ZDOVars.s_content, "");
        string status = content == "" ? "Empty" : GetFermentationTime() >= m_fermentationDuration ? "Ready" : m_exposed ? "Exposed" : "Fermenting";
        return Localization.instance.Localize($"{m_name} ( {status} )\n[<color=yellow><b>$KEY_Use</b></color>] " + (status == "Ready" ? "Tap" : "Add"));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview.GetZDO().GetString(ZDOVars.s_content, "") != "" || GetItemConversion(item.m_dropPrefab.name) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview.GetZDO().GetString(ZDOVars.s_content, "") == "" || GetFermentationTime() < m_fermentationDuration) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, name);
        m_nview.GetZDO().Set(s_startTime, ZNet.instance.GetTime().Ticks);
    }

    // The finished brew comes out as m_producedItems of its product.
    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ItemConversion conversion = GetItemConversion(m_nview.GetZDO().GetString(ZDOVars.s_content, ""));
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(s_startTime, 0L);
        if (conversion == null) return;
        Transform point = m_outputPoint ? m_outputPoint : transform;
        Instantiate(conversion.m_to.gameObject, point.position, point.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = conversion.m_producedItems;
    }
}

// Raw items on its slots cook over a fire (or on fuel); left on, they burn at twice their cook time.
// Each slot i keeps in the ZDO its item ("slot" + i), seconds spent (a float under the same key)
// and status ("slotstatus" + i: 0 cooking, 1 done, 2 burnt).
public partial class CookingStation : Hoverable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
    public ItemDrop m_fuelItem;
    public float m_secPerFuel = 5000f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private float m_lastUpdate;
    private static readonly int s_fuel = "fuel".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_lastUpdate = Time.time;
        InvokeRepeating("UpdateCooking", 1f, 1f);
    }

    // A burning fireplace right under the station.
    private bool IsFireLit() => FindObjectsOfType<Fireplace>().Any(fire => fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 1f);

    private float GetFuel() => m_nview.GetZDO().GetFloat(s_fuel, 0f);

    private ItemConversion GetItemConversion(string name) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == name);

    public string HoverText() => Localization.instance.Localize($"{m_name}\n[<color=yellow><b>$KEY_Use</b></color>] Cook");
    public string GetHoverText() => HoverText();

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useFuel && m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        ZDO zdo = m_nview.GetZDO();
        if (GetItemConversion(item.m_dropPrefab.name) == null || Enumerable.Range(0, m_slots.Length).All(i => zdo.GetString("slot" + i, "") != "")) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (zdo.GetString("slot" + i, "") != "") continue;
            zdo.Set("slot" + i, name);
            zdo.Set("slot" + i, 0f);
            zdo.Set("slotstatus" + i, 0);
            return;
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
    }

    private void UpdateCooking()
    {
        float delta = Time.time - m_lastUpdate;
        m_lastUpdate = Time.time;
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !(m_requireFire && IsFireLit() || m_useFuel && GetFuel() > 0f)) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_useFuel) zdo.Set(s_fuel, Mathf.Max(0f, GetFuel() - delta / m_secPerFuel));
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            int status = zdo.GetInt("slotstatus" + i, 0);
            ItemConversion conversion = m_conversion.Find(c => c.m_from && c.m_to && (c.m_from.gameObject.name == item || c.m_to.gameObject.name == item));
            if (item == "" || status == 2 || conversion == null) continue;
            float done = zdo.GetFloat("slot" + i, 0f) + delta;
            zdo.Set("slot" + i, done);
            if (status == 0 && done > conversion.m_cookTime)
            {
                zdo.Set("slot" + i, conversion.m_to.gameObject.name);
                zdo.Set("slotstatus" + i, 1);
            }
            else if (status == 1 && m_canOvercookItems && done > conversion.m_cookTime * 2f)
            {
                zdo.Set("slot" + i, m_overCookedItem ? m_overCookedItem.gameObject.name : item);
                zdo.Set("slotstatus" + i, 2);
            }
        }
    }
}

public partial class CraftingStation
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public EffectList m_craftItemDoneEffects = new EffectList();

    // The extensions for this station that stand within its build range.
    public List<StationExtension> GetExtensions()
    {
        float range = m_rangeBuild;
        return FindObjectsOfType<StationExtension>().Where(extension => extension.m_craftingStation
            && extension.m_craftingStation.m_name == m_name && Vector3.Distance(extension.transform.position, transform.position) <= range).ToList();
    }

    // One level, and one more for each kind of extension nearby (each one, for kinds that stack).
    public int GetLevel() => 1 + GetExtensions().GroupBy(extension => extension.name).Sum(kind => kind.First().m_stack ? kind.Count() : 1);
}

public partial class StationExtension
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}

// A fire goes out while something solid sits right above its flames.
public partial class Fireplace
{
    private bool m_blocked;
    private static readonly int s_coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    private void Awake() => InvokeRepeating("CheckUnderTerrain", 0f, 2f);

    public void CheckUnderTerrain()
    {
        m_blocked = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.up, out RaycastHit _, 0.5f, s_coverMask);
    }

    public bool IsBurning() => !m_blocked;
}

// A puff of smoke: it drifts for a while, then is gone.
public partial class Smoke
{
    public float m_ttl = 10f;

    public void Awake() => Destroy(gameObject, m_ttl);
}

// Lets out a puff of smoke every m_interval seconds, unless something is in the way.
public partial class SmokeSpawner
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public float m_testRadius = 0.3f;
    public int m_testMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    private void Start() => InvokeRepeating("Spawn", m_interval, m_interval);

    private void Spawn()
    {
        if (m_smokePrefab && !TestBlocked()) Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }

    public bool TestBlocked() => Physics.CheckSphere(transform.position, m_testRadius, m_testMask);
}
