/*
 * Lets the item stands whose prefab names are listed in a setting show items the base game would
 * refuse, and applies per-item and per-stand position, rotation, scale and hiding. Harmony patches
 * on ItemStand widen CanAttach, supply a model from GetAttachPrefab while a draw is under way, and
 * wrap SetVisualItem so a changed item is passed through Refresh. Refresh runs four steps in
 * order: wrap a whole item prefab, make it visible, apply transforms, then toggle the stand's own
 * renderers. Console commands write offset, rotation, scale and hide values into the stand's ZDO
 * and redraw it, and setting changes redraw every loaded stand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace EvleNo;

internal static class ItemStands
{
	internal const string OriginalModId = "item_stand_all_items";

	internal static readonly Type[] Patches = { typeof(Stand) };

	/// <summary>
	/// ZDO keys for the per-stand values that the console commands write and Adjust and HideStand
	/// read.
	/// </summary>
	internal static readonly int HashHide = "itemstand_hide".GetStableHashCode();
	internal static readonly int HashOffset = "itemstand_offset".GetStableHashCode();
	internal static readonly int HashRotation = "itemstand_rotation".GetStableHashCode();
	internal static readonly int HashScale = "itemstand_scale".GetStableHashCode();

	/// <summary>
	/// Field and method accessors into ItemStand's private members, used to read and replace the
	/// shown item and to force a redraw.
	/// </summary>
	private static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem = AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
	private static readonly AccessTools.FieldRef<ItemStand, int> VisualHash = AccessTools.FieldRefAccess<ItemStand, int>("m_visualHash");
	private static readonly AccessTools.FieldRef<ItemStand, int> VisualVariant = AccessTools.FieldRefAccess<ItemStand, int>("m_visualVariant");
	private static readonly AccessTools.FieldRef<ItemStand, int> Orientation = AccessTools.FieldRefAccess<ItemStand, int>("m_orientation");
	private static readonly AccessTools.FieldRef<ItemStand, ZNetView> View = AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");
	private static readonly Action<ItemStand> UpdateVisual = AccessTools.MethodDelegate<Action<ItemStand>>(AccessTools.Method(typeof(ItemStand), "UpdateVisual"));

	private static HashSet<string> standIds = new();
	private static Dictionary<int, Transformation> transformations = new();

	internal static void Initialize()
	{
		ReadSettings();
		// Changes to the id list or the transformation text must be parsed again before redrawing;
		// every other setting is read while drawing, so a redraw is enough.
		Plugin.ItemStandIds.SettingChanged += delegate { ReloadSettings(); };
		Plugin.ItemStandTransformations.SettingChanged += delegate { ReloadSettings(); };
		Plugin.ItemStandMode.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandAdjust.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandMaxOffset.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandMaxScale.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandLegacy.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandHide.SettingChanged += delegate { ReloadAll(); };
		Plugin.ItemStandCloser.SettingChanged += delegate { ReloadAll(); };
	}

	internal static void ReloadSettings()
	{
		ReadSettings();
		ReloadAll();
	}

	private static void ReadSettings()
	{
		// Ids are trimmed and lowercased so they match the lowercased root prefab name in Enabled;
		// blank ids from stray commas are dropped.
		standIds = new HashSet<string>(from id in Plugin.ItemStandIds.Value.Split(',')
			select id.Trim().ToLowerInvariant() into id
			where id.Length > 0
			select id);
		transformations = ParseTransformations(Plugin.ItemStandTransformations.Value);
	}

	internal struct Transformation
	{
		internal Vector3 Position;
		internal Vector3 Rotation;
		internal Vector3 Scale;
	}

	/// <summary>
	/// Entries are split on '|' and fields on ','. Field 0 is the item prefab name, fields 1-3 the
	/// offset, 4-6 the Euler rotation and 7-9 the scale. Missing or unparsable numbers fall back to
	/// 0, or 1 for scale. Fields 1 and 2 are swapped into y and x, so "Sword,0.1,0.2,0.3" gives
	/// Position (0.2, 0.1, 0.3).
	/// </summary>
	internal static Dictionary<int, Transformation> ParseTransformations(string text)
	{
		Dictionary<int, Transformation> result = new();
		foreach (string entry in text.Split('|'))
		{
			List<string> args = entry.Split(',').Select(value => value.Trim()).ToList();
			float At(int index, float fallback) => index < args.Count && float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
			// An empty entry, such as one left by a trailing '|', splits to a single empty name
			// and is skipped.
			if (args.Count == 0 || args[0].Length == 0)
			{
				continue;
			}
			Transformation transformation = new()
			{
				Position = new Vector3(At(2, 0f), At(1, 0f), At(3, 0f)),
				Rotation = new Vector3(At(4, 0f), At(5, 0f), At(6, 0f)),
				Scale = new Vector3(At(7, 1f), At(8, 1f), At(9, 1f))
			};
			int hash = args[0].GetStableHashCode();
			// When a name appears more than once, the first entry wins.
			if (!result.ContainsKey(hash))
			{
				result.Add(hash, transformation);
			}
		}
		return result;
	}

	private static bool Enabled(ItemStand stand)
	{
		// A stand counts only when it exists, has a network view and its root object's prefab name
		// is in the id list.
		return stand && View(stand) && standIds.Contains(Utils.GetPrefabName(stand.transform.root.gameObject).ToLowerInvariant());
	}

	/// <summary>
	/// Prefers the item's "attach" child. Otherwise a model is given only in All mode: legacy mode
	/// takes the first child collider's object, else the single child picked by OnlyChild, else the
	/// whole item.
	/// </summary>
	private static GameObject FindModel(GameObject item)
	{
		if (!item)
		{
			return null;
		}
		Transform attach = item.transform.Find("attach");
		if (attach)
		{
			return attach.gameObject;
		}
		if (Plugin.ItemStandMode.Value != ItemStandItems.All)
		{
			return null;
		}
		if (Plugin.ItemStandLegacy.Value)
		{
			Collider legacy = item.GetComponentInChildren<Collider>();
			return legacy ? legacy.gameObject : null;
		}
		return item.OnlyChild() ?? item;
	}

	/// <summary>
	/// Looks first among children on the item's own layer and, only if none are there, among all
	/// children. It returns a child only when exactly one is found in that pass; zero or several
	/// give null.
	/// </summary>
	private static GameObject OnlyChild(this GameObject item)
	{
		GameObject child = null;
		foreach (Transform transform in item.transform)
		{
			if (transform.gameObject.layer != item.layer)
			{
				continue;
			}
			if (child)
			{
				return null;
			}
			child = transform.gameObject;
		}
		if (child)
		{
			return child;
		}
		foreach (Transform transform in item.transform)
		{
			if (child)
			{
				return null;
			}
			child = transform.gameObject;
		}
		return child;
	}

	private static void Refresh(ItemStand stand)
	{
		ReplaceWholeItem(stand);
		Show(stand);
		Adjust(stand);
		HideStand(stand);
	}

	/// <summary>
	/// A visual item that still carries ItemDrop is the whole prefab. It is swapped for a plain
	/// holder with the same local transform that takes over only the children on the item's layer;
	/// the rest are destroyed with the item.
	/// </summary>
	private static void ReplaceWholeItem(ItemStand stand)
	{
		GameObject item = VisualItem(stand);
		if (!item || !item.GetComponent<ItemDrop>())
		{
			return;
		}
		Transform parent = item.transform.parent;
		GameObject holder = new("EvleNo_StandItem")
		{
			layer = item.layer
		};
		holder.transform.SetParent(parent, false);
		holder.transform.localPosition = item.transform.localPosition;
		holder.transform.localRotation = item.transform.localRotation;
		holder.transform.localScale = item.transform.localScale;
		// Children are collected first because reparenting them while enumerating item.transform
		// would change the collection being walked.
		List<Transform> move = new();
		foreach (Transform transform in item.transform)
		{
			if (transform.gameObject.layer == holder.layer)
			{
				move.Add(transform);
			}
		}
		foreach (Transform transform in move)
		{
			transform.SetParent(holder.transform, false);
		}
		ZNetScene.instance.Destroy(item);
		VisualItem(stand) = holder;
	}

	private static void Show(ItemStand stand)
	{
		GameObject item = VisualItem(stand);
		if (!item || item.activeSelf)
		{
			return;
		}
		// Items with an "equiped" child are recentred, that child is switched on, and its
		// rigidbody is made kinematic so it stays on the stand.
		Transform pieces = item.transform.Find("equiped");
		if (pieces)
		{
			item.transform.localPosition = Vector3.zero;
			pieces.gameObject.SetActive(value: true);
			if (pieces.TryGetComponent(out Rigidbody body))
			{
				body.isKinematic = true;
			}
		}
		// Outside All mode an inactive item stays hidden.
		item.SetActive(Plugin.ItemStandMode.Value == ItemStandItems.All);
	}

	private static void Adjust(ItemStand stand)
	{
		GameObject item = VisualItem(stand);
		if (!item)
		{
			return;
		}
		ZDO zdo = View(stand).GetZDO();
		if (Plugin.ItemStandAdjust.Value && zdo != null)
		{
			// Each kind of change is applied from the item's configured transformation first and
			// the stand's own ZDO value second, so per-stand values stack on top of the per-item
			// ones.
			transformations.TryGetValue(VisualHash(stand), out Transformation matched);
			bool known = transformations.ContainsKey(VisualHash(stand));
			Transform transform = item.transform;
			if (known)
			{
				transform.localPosition += matched.Position;
			}
			transform.localPosition += Limit(zdo.GetVec3(HashOffset, Vector3.zero), Plugin.ItemStandMaxOffset.Value);
			if (known)
			{
				transform.localRotation *= Quaternion.Euler(matched.Rotation);
			}
			Vector3 rotation = zdo.GetVec3(HashRotation, Vector3.zero);
			if (rotation != Vector3.zero)
			{
				transform.localRotation *= Quaternion.Euler(rotation);
			}
			if (known)
			{
				transform.localScale = Vector3.Scale(transform.localScale, matched.Scale);
			}
			Vector3 scale = zdo.GetVec3(HashScale, Vector3.one);
			if (scale != Vector3.one)
			{
				transform.localScale = Vector3.Scale(transform.localScale, LimitScale(scale, Plugin.ItemStandMaxScale.Value));
			}
		}
		if (Plugin.ItemStandCloser.Value)
		{
			// Shifts the item back by its parent's local position with the axes rotated. A parent
			// at (1, 2, 3) moves the item by (-2, -3, -1).
			Vector3 posStand = item.transform.parent.localPosition;
			item.transform.localPosition -= new Vector3(posStand.y, posStand.z, posStand.x);
		}
	}

	/// <summary>
	/// A max of zero or less removes the upper bound; the lower bound of 0.1 always holds. With max
	/// 2, (0.05, 3, 1) becomes (0.1, 2, 1).
	/// </summary>
	private static Vector3 LimitScale(Vector3 scale, float max)
	{
		float axis = max > 0f ? max : float.MaxValue;
		return new Vector3(Mathf.Clamp(scale.x, 0.1f, axis), Mathf.Clamp(scale.y, 0.1f, axis), Mathf.Clamp(scale.z, 0.1f, axis));
	}

	/// <summary>
	/// Shortens an offset that is longer than max to exactly max while keeping its direction; max
	/// of zero or less, or NaN, leaves it as is. (3, 4, 0) with max 2 has length 5 and becomes
	/// (1.2, 1.6, 0).
	/// </summary>
	private static Vector3 Limit(Vector3 value, float max)
	{
		if (!(max > 0f) || !(value.sqrMagnitude > max * max))
		{
			return value;
		}
		return value * (max / value.magnitude);
	}

	private static void HideStand(ItemStand stand)
	{
		ZDO zdo = View(stand).GetZDO();
		// The stand's value is 1 for hide, -1 for show, and 0 or absent to defer to the global
		// setting.
		int wish = zdo != null ? zdo.GetInt(HashHide, 0) : 0;
		if (wish == 0)
		{
			wish = Plugin.ItemStandHide.Value ? 1 : -1;
		}
		// A stand with no item (hash 0) is always shown.
		bool show = wish < 1 || VisualHash(stand) == 0;
		GameObject item = VisualItem(stand);
		foreach (MeshRenderer renderer in stand.GetComponentsInChildren<MeshRenderer>())
		{
			// With an item present, only renderers on the stand's layer are touched, so the item's
			// renderers on other layers keep their state.
			if ((!item || renderer.gameObject.layer == stand.gameObject.layer) && renderer.enabled != show)
			{
				renderer.enabled = show;
			}
		}
	}

	private static void ReloadAll()
	{
		if (!ZNet.instance || ZNet.instance.HaveStopped)
		{
			return;
		}
		// Inactive stands are skipped.
		foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
		{
			if (Enabled(stand))
			{
				Reload(stand);
			}
		}
	}

	/// <summary>
	/// Destroys the shown item and zeroes its hash, so the comparison in Before no longer matches
	/// any nonzero item hash and the stand is refreshed on the redraw.
	/// </summary>
	private static void Reload(ItemStand stand)
	{
		GameObject shown = VisualItem(stand);
		if (shown)
		{
			UnityEngine.Object.Destroy(shown);
		}
		VisualHash(stand) = 0;
		UpdateVisual(stand);
	}

	internal static IEnumerable<ConsoleCommand> Commands()
	{
		yield return new Command("itemstand_offset", "[forward,right,up=0,0,0] - Moves the item on the item stand you look at.", (stand, zdo, args) =>
		{
			// ReadVector puts the first typed number in y, and itemstand_info prints y first, so
			// values are shown back in the order they were typed.
			zdo.Set(HashOffset, args.Length != 0 ? ReadVector(args[0]) : Vector3.zero);
			return "Offset set.";
		});
		yield return new Command("itemstand_rotation", "[roll,pitch,yaw=0,0,0] - Turns the item on the item stand you look at.", (stand, zdo, args) =>
		{
			zdo.Set(HashRotation, args.Length != 0 ? ReadVector(args[0]) : Vector3.zero);
			return "Rotation set.";
		});
		yield return new Command("itemstand_scale", "[x,y,z=1,1,1] - Resizes the item on the item stand you look at (one number for all sides).", (stand, zdo, args) =>
		{
			zdo.Set(HashScale, args.Length != 0 ? ReadScale(args[0]) : Vector3.one);
			return "Scale set.";
		});
		yield return new Command("itemstand_hide", "[-1/0/1] - Whether the item stand you look at hides while holding an item: 1 hide, -1 show, 0 the setting.", (stand, zdo, args) =>
		{
			// Any value other than -1, 0 or 1 is clamped into that range, and missing or
			// unparsable input resets the stand to follow the setting.
			int value = args.Length != 0 && int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? Mathf.Clamp(parsed, -1, 1) : 0;
			zdo.Set(HashHide, value, false);
			return "Hiding set.";
		});
		yield return new Command("itemstand_info", "- Shows the item, offset, rotation, scale and hiding of the item stand you look at.", (stand, zdo, _) =>
		{
			Vector3 offset = zdo.GetVec3(HashOffset, Vector3.zero);
			Vector3 rotation = zdo.GetVec3(HashRotation, Vector3.zero);
			Vector3 scale = zdo.GetVec3(HashScale, Vector3.one);
			GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(VisualHash(stand)) : null;
			return $"Item: {(prefab ? prefab.name : "none")}\nOffset: {offset.y}, {offset.x}, {offset.z}\nRotation: {rotation.y}, {rotation.x}, {rotation.z}\n" +
				$"Scale: {scale.y}, {scale.x}, {scale.z}\nHide: {zdo.GetInt(HashHide, 0)}";
		}, changes: false);
	}

	/// <summary>
	/// Missing or unparsable parts read as 0; "1,2,3" becomes (2, 1, 3).
	/// </summary>
	private static Vector3 ReadVector(string text)
	{
		string[] parts = text.Split(',');
		float At(int index) => index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
		return new Vector3(At(1), At(0), At(2));
	}

	/// <summary>
	/// The first number is the base and defaults to 1; zero x or z take its value. "2" gives (2, 2,
	/// 2), "2,3" gives (3, 2, 2), and an empty argument gives (1, 1, 1).
	/// </summary>
	private static Vector3 ReadScale(string text)
	{
		Vector3 scale = ReadVector(text);
		if (scale.y == 0f)
		{
			scale.y = 1f;
		}
		if (scale.x == 0f)
		{
			scale.x = scale.y;
		}
		if (scale.z == 0f)
		{
			scale.z = scale.y;
		}
		return scale;
	}

	[HarmonyPatch(typeof(ItemStand))]
	internal static class Stand
	{
		[ThreadStatic]
		private static ItemStand drawing;
		[ThreadStatic]
		private static bool wasDisabled;

		[HarmonyPatch(nameof(ItemStand.CanAttach))]
		[HarmonyPostfix]
		private static void CanAttach(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
		{
			if (__result || item == null || Plugin.ItemStandMode.Value == ItemStandItems.Vanilla || !Enabled(__instance))
			{
				return;
			}
			// Only runs for enabled stands when the base game refused and mode isn't Vanilla; the
			// item is accepted when FindModel finds a model in its drop prefab.
			__result = FindModel(item.m_dropPrefab) != null;
		}

		[HarmonyPatch(nameof(ItemStand.GetAttachPrefab))]
		[HarmonyPostfix]
		private static void GetAttachPrefab(GameObject item, ref GameObject __result)
		{
			// Fills in a model only when the base game found none and a SetVisualItem draw started
			// by Before is under way.
			if (__result || !drawing || Plugin.ItemStandMode.Value == ItemStandItems.Vanilla)
			{
				return;
			}
			__result = FindModel(item);
		}

		[HarmonyPatch(nameof(ItemStand.SetVisualItem))]
		[HarmonyPrefix]
		private static void Before(ItemStand __instance, int itemHash, int variant, int orientation, out bool __state)
		{
			// __state is true when the hash, variant and orientation already match what is shown,
			// so After can skip Refresh.
			__state = VisualHash(__instance) == itemHash && VisualVariant(__instance) == variant && Orientation(__instance) == orientation;
			if (!Enabled(__instance))
			{
				return;
			}
			drawing = __instance;
			wasDisabled = ZNetView.m_forceDisableInit;
			// ZNetView initialisation is forced off while the item copy is built; the previous
			// value is saved for After or Always to restore.
			ZNetView.m_forceDisableInit = true;
		}

		[HarmonyPatch(nameof(ItemStand.SetVisualItem))]
		[HarmonyPostfix]
		private static void After(ItemStand __instance, bool __state)
		{
			if (drawing != __instance)
			{
				return;
			}
			drawing = null;
			ZNetView.m_forceDisableInit = wasDisabled;
			if (!__state)
			{
				Refresh(__instance);
			}
		}

		/// <summary>
		/// Runs even when SetVisualItem throws, so the flag and the drawing marker are restored;
		/// after a normal call After has already cleared drawing and this does nothing.
		/// </summary>
		[HarmonyPatch(nameof(ItemStand.SetVisualItem))]
		[HarmonyFinalizer]
		private static void Always(ItemStand __instance)
		{
			if (drawing != __instance)
			{
				return;
			}
			drawing = null;
			ZNetView.m_forceDisableInit = wasDisabled;
		}
	}

	private sealed class Command : ConsoleCommand
	{
		private readonly string name;
		private readonly string help;
		private readonly Func<ItemStand, ZDO, string[], string> action;
		private readonly bool changes;

		internal Command(string name, string help, Func<ItemStand, ZDO, string[], string> action, bool changes = true)
		{
			this.name = name;
			this.help = help;
			this.action = action;
			this.changes = changes;
		}

		public override string Name => name;
		public override string Help => help;

		public override void Run(string[] args)
		{
			Player player = Player.m_localPlayer;
			// Finds the hovered stand through the parents of the hovered object; a stand that is
			// not in the id list, or has no ZDO, is treated as no stand.
			ItemStand stand = player && player.GetHoverObject() ? player.GetHoverObject().GetComponentInParent<ItemStand>() : null;
			ZDO zdo = stand && Enabled(stand) ? View(stand).GetZDO() : null;
			if (zdo == null)
			{
				Say("Look at an item stand first.");
				return;
			}
			// Commands that change state are blocked while adjustments are off, except
			// itemstand_hide. They also need ward access at the stand's position, and
			// itemstand_info skips both checks.
			if (changes && !Plugin.ItemStandAdjust.Value && name != "itemstand_hide")
			{
				Say("Item stand adjustments are turned off on this server.");
				return;
			}
			if (changes && !PrivateArea.CheckAccess(stand.transform.position, 0f, true, false))
			{
				return;
			}
			string text = action(stand, zdo, args ?? Array.Empty<string>());
			if (changes)
			{
				// Redraws right away so the new ZDO value is visible without waiting for another
				// update.
				Reload(stand);
			}
			Say(text);
		}

		private static void Say(string text)
		{
			Console.instance?.Print(text);
			Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
		}
	}
}
