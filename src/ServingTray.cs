namespace EvleNo
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;

    /// Makes every food with an enabled recipe placeable on the serving tray. Dishes without
    /// their own look get a copy of the template dish's steam.
    internal static class ServingTray
    {
        /// The tray's piece table, shared with every other food placer.
        private const string TableName = "_FeasterPieceTable";
        /// Where foods past the per-tab limit go; everything else goes under the tray.
        private const string OverflowTab = "More food";

        /// The object db and scene the foods were added to, so both late setup points can't add duplicates.
        private static ObjectDB builtFor;
        /// <summary>
        /// Both are compared by reference, so a new world load with a fresh object db or scene runs
        /// the build again.
        /// </summary>
        private static ZNetScene builtIn;

        /// Patches to register.
        internal static readonly Type[] Patches = new Type[] {
            typeof(SceneReady),
            typeof(ItemsReady),
            typeof(LateFoods),
            typeof(PlacedLook),
            typeof(EatPrompt),
        };

        /// Every plate the mod added, so <see cref="PlacedLook"/> only touches those.
        private static readonly HashSet<string> Ours = new HashSet<string>();

        /// <summary>Runs once the full prefab list is loaded.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneReady
        {
            /// <summary>
            /// Running last lets other mods' Awake patches register their prefabs and recipes
            /// before the foods are read.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // Does nothing until the object db is also ready with items; whichever of the two
                // Awakes finishes second does the work.
                Build();
            }
        }

        /// <summary>A backup trigger in case the scene prefabs aren't registered then.</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class ItemsReady
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // Returns early if the scene Awake already built for this same object db and scene
                // pair.
                Build();
            }
        }

        /// <summary>Runs again when the local player spawns, once other mods have added to the tray.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        internal static class LateFoods
        {
            private static void Postfix(Player __instance)
            {
                // OnSpawned runs for every player; only the local one triggers the rebuild, so
                // remote spawns don't repeat the work.
                if (__instance == Player.m_localPlayer)
                {
                    // Skips the already-built guard. Foods that are already covered or on the
                    // table are filtered out, so a repeat adds only newcomers.
                    Build(again: true);
                }
            }
        }

        /// <summary>A placed plate must keep its food's own look and hide the generic dish's parts.</summary>
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        internal static class PlacedLook
        {
            private static void Postfix(ItemDrop __instance)
            {
                // A disabled-look object means the item is in its dropped state, not placed, and
                // plates the mod didn't add keep vanilla behaviour.
                if (__instance == null || __instance.m_pieceDisabledObj ||
                    !Ours.Contains(Utils.GetPrefabName(__instance.gameObject)))
                {
                    return;
                }

                Transform look = __instance.m_pieceEnableObj ? __instance.m_pieceEnableObj.transform : null;
                foreach (ParticleSystem particle in __instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Keep the particles of the food's own look.
                    if (look && particle.transform.IsChildOf(look))
                    {
                        continue;
                    }
                    // Particles hung under "attach" stay as they are.
                    Transform attach = __instance.transform.Find("attach");
                    // The "attach" lookup is on the root, so it gives the same answer for every
                    // particle.
                    if (attach && particle.transform.IsChildOf(attach))
                    {
                        continue;
                    }
                    if (particle.gameObject == __instance.gameObject)
                    {
                        // The plate's own steam would show through the food's model; silence it
                        // without deactivating the object itself.
                        var emission = particle.emission;
                        emission.enabled = false;
                        // Clearing also removes particles already emitted; stopping alone would
                        // let them fade out over their lifetime.
                        particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        var renderer = particle.GetComponent<ParticleSystemRenderer>();
                        if (renderer) renderer.enabled = false;
                        continue;
                    }
                    // Any other particle object without a mesh is hidden.
                    if (!particle.GetComponent<MeshFilter>())
                    {
                        // Mesh particles are left alone because they are likely part of the food's
                        // model, not an effect.
                        particle.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Vanilla's hover text hides the eat prompt for anything built with a Piece component.
        /// Food shown off a plate needs to say how to eat it.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        internal static class EatPrompt
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                // Unity's bool conversion covers destroyed objects as well as null, before
                // m_itemData is touched.
                var shared = __instance ? __instance.m_itemData?.m_shared : null;
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
                    !__instance.IsPiece())
                {
                    return;
                }
                // Replaces the whole vanilla text, including anything other prefixes or postfixes
                // added, which is why this runs last.
                __result = Localization.instance.Localize(
                    shared.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                    (shared.m_isDrink ? "$item_drink" : "$item_eat"));
            }
        }

        /// <summary>Adds the foods once enough is loaded. Safe to call more than once.</summary>
        private static void Build(bool again = false)
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            // An empty item list means the object db isn't populated yet, so the later trigger
            // gets its turn.
            if (!Plugin.TrayEnabled.Value || !db || !scene || db.m_items.Count == 0)
            {
                return;
            }
            if (!again && builtFor == db && builtIn == scene)
            {
                return;
            }
            // This is set before AddFoods, so a throw still counts as built and the later triggers
            // don't retry, except the spawn trigger.
            builtFor = db;
            builtIn = scene;
            try
            {
                AddFoods(db);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Serving tray: couldn't add foods: " + e);
            }
        }

        /// <summary>The piece table every tray food competes for (the tray plus all the mug packs).</summary>
        private static PieceTable Table(ObjectDB db)
        {
            foreach (var item in db.m_items)
            {
                // Many items share this table, and the first match wins; items without a build
                // table yield null and are skipped.
                var table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table && table.name == TableName)
                {
                    return table;
                }
            }
            return null;
        }

        private static bool IsFood(ItemDrop item)
        {
            var shared = item?.m_itemData?.m_shared;
            // A consumable with no food, stamina or eitr value, such as a potion or mead, is not a
            // food.
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// Registers a placeable copy of every food not already on the tray, each with a single
        /// recipe of the food itself. Foods past the tab's limit go on their own tab.
        /// </summary>
        private static void AddFoods(ObjectDB db)
        {
            var table = Table(db);
            if (!table)
            {
                Plugin.Log.LogWarning("Serving tray: the tray's piece table wasn't found; no foods added.");
                return;
            }

            // Anything already on the tray, directly or as a feast's food. Offering the same
            // food twice just fills the menu with duplicate choices.
            var covered = new HashSet<string>();
            GameObject template = null;
            foreach (var piece in table.m_pieces)
            {
                if (!piece)
                {
                    // Unity can leave null entries in the list when a prefab is destroyed.
                    continue;
                }
                var plateDrop = piece.GetComponent<ItemDrop>();
                var feast = piece.GetComponentInChildren<Feast>(true);
                var food = plateDrop ? plateDrop : (feast ? feast.m_foodItem : null);
                if (food)
                {
                    // Names are matched by the shared localization token, so a food offered
                    // through a feast also counts as covered.
                    covered.Add(food.m_itemData.m_shared.m_name);
                }
                if (!plateDrop || !IsFood(plateDrop) || !piece.GetComponent<Piece>() ||
                    !piece.GetComponent<WearNTear>() || feast)
                {
                    continue;
                }
                // Prefer a plate with steam, since it is copied onto the new dishes.
                if (!template || (!SteamOf(template) && SteamOf(piece)))
                {
                    // The first usable plate is kept unless a later one has steam and the current
                    // one doesn't.
                    template = piece;
                }
            }
            if (!template)
            {
                Plugin.Log.LogWarning("Serving tray: no placeable dish to copy from; no foods added.");
                return;
            }

            // Grouping by prefab name removes foods that several recipes produce; the ordinal sort
            // keeps the order the same on every machine.
            var foods = db.m_recipes
                .Where(recipe => recipe && recipe.m_enabled && recipe.m_item && IsFood(recipe.m_item))
                .Select(recipe => recipe.m_item)
                .Where(item => !covered.Contains(item.m_itemData.m_shared.m_name) &&
                    !table.m_pieces.Contains(item.gameObject))
                .GroupBy(item => item.gameObject.name)
                .Select(group => group.First())
                .OrderBy(item => item.gameObject.name, StringComparer.Ordinal)
                .ToList();

            var category = template.GetComponent<Piece>().m_category;
            // This is the per-tab limit. With 85 already in the tray's tab, the first 5 new foods
            // join it and the rest overflow.
            const int Capacity = 90;
            // Counts only the template's category, since pieces on other tabs don't take its
            // space.
            int inTab = table.m_pieces.Count(piece => piece && piece.GetComponent<Piece>() &&
                piece.GetComponent<Piece>().m_category == category);
            var added = new List<string>();
            int overflow = 0;
            foreach (var food in foods)
            {
                try
                {
                    // Prefabs that have no network view or collider can't be placed and are
                    // skipped without counting.
                    if (!MakePlaceable(template, food))
                    {
                        continue;
                    }
                    var piece = food.GetComponent<Piece>();
                    // A food that already had a Piece in another category keeps that category and
                    // doesn't use the tray's tab.
                    if (piece.m_category == category && inTab >= Capacity)
                    {
                        // The tray's tab is full; put the food on its own tab.
                        piece.m_category = Jotunn.Managers.PieceManager.Instance.AddPieceCategory(OverflowTab);
                        overflow++;
                    }
                    else if (piece.m_category == category)
                    {
                        inTab++;
                    }
                    table.m_pieces.Add(food.gameObject);
                    added.Add(food.gameObject.name);
                }
                catch (Exception e)
                {
                    // One bad food is logged and skipped, so it doesn't stop the rest from being
                    // added.
                    Plugin.Log.LogWarning("Serving tray: couldn't add " + food.gameObject.name +
                        ": " + e.Message);
                }
            }
            if (added.Count > 0)
            {
                Plugin.Log.LogInfo($"Serving tray: added {added.Count} foods (like {template.name}, " +
                    $"steam {(SteamOf(template) ? SteamOf(template).name : "none")}" +
                    (overflow > 0 ? $", {overflow} on the \"{OverflowTab}\" tab" : "") + "): " +
                    string.Join(", ", added));
            }
        }

        /// <summary>Copies the food into a placeable plate: same model, same plinth and hitbox.</summary>
        private static bool MakePlaceable(GameObject template, ItemDrop food)
        {
            var plate = food.gameObject;
            // Placement needs network sync and a hitbox, and neither is added here.
            if (!plate.GetComponent<ZNetView>() || !plate.GetComponentInChildren<Collider>(true))
            {
                return false;
            }

            var piece = plate.GetComponent<Piece>();
            if (!piece)
            {
                piece = plate.AddComponent<Piece>();
                // The food prefab itself is edited, so the item gains these components everywhere
                // it is used.
                CopyFields(template.GetComponent<Piece>(), piece, template.transform);
            }
            if (!plate.GetComponent<WearNTear>())
            {
                // Passing the template's transform makes any link into the template's own
                // hierarchy get cleared rather than copied.
                CopyFields(template.GetComponent<WearNTear>(), plate.AddComponent<WearNTear>(), template.transform);
            }

            var shared = food.m_itemData.m_shared;
            piece.m_name = shared.m_name;
            piece.m_description = shared.m_description;
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // Only the first icon is used, and a food with no icons keeps the copied template
                // icon.
                piece.m_icon = shared.m_icons[0];
            }

            // A dish without a look of its own gets a copy of the template's steam, unless
            // it already hosts particles under "attach".
            var steam = SteamOf(template);
            var attach = plate.transform.Find("attach");
            // Particles already under "attach" count as the dish's own look and are kept by
            // PlacedLook.
            bool hostsAttachedModel = attach && attach.GetComponentInChildren<ParticleSystem>(true);
            if (!food.m_pieceEnableObj && steam && !hostsAttachedModel)
            {
                // Keep the steam's height above the dish, measured from the dish's new top.
                var model = UnityEngine.Object.Instantiate(steam, plate.transform, false);
                model.name = "EvleNo_Steam";
                // Starts inactive; the game's piece switch turns the enable object on only when
                // the food is placed.
                model.SetActive(false);
                var sourceTop = Top(template, steam);
                var top = Top(plate, model);
                if (sourceTop.HasValue && top.HasValue)
                {
                    // The steam's offset above its source top is kept. For example, steam at y 0.4
                    // over a template top of 0.1 gives 0.3, so a food top of 0.25 puts it at 0.55.
                    var height = steam.transform.localPosition.y - sourceTop.Value.y;
                    model.transform.localPosition = new Vector3(
                        top.Value.x, top.Value.y + height, top.Value.z);
                }
                // If either top is missing, the steam stays at its copied local position.
                food.m_pieceEnableObj = model;
            }

            // Added only on success, so PlacedLook only ever changes plates that were actually
            // built.
            Ours.Add(plate.name);
            var templateFirst = template.GetComponent<Piece>().m_resources?.FirstOrDefault();
            // Replaces any copied requirements, so placing costs one of the food itself and
            // nothing from the template.
            piece.m_resources = new[] { new Piece.Requirement
            {
                m_resItem = food,
                m_amount = 1,
                m_amountPerLevel = 0,
                m_recover = templateFirst?.m_recover ?? true,
            } };
            return true;
        }

        /// <summary>The steam on a dish: the food's own node, or a vanilla plate's visual.</summary>
        private static GameObject SteamOf(GameObject dish)
        {
            foreach (Transform child in dish.transform)
            {
                // Only direct children are checked, not deeper descendants.
                if (child.name.StartsWith("fx_FoodSteam", StringComparison.OrdinalIgnoreCase))
                {
                    return child.gameObject;
                }
            }
            // Otherwise the dish's m_pieceEnableObj, unless it is a sparkle.
            var vanilla = dish.GetComponent<ItemDrop>().m_pieceEnableObj;
            // The match is a substring and ignores case, so it catches names whatever their first
            // letter.
            return vanilla && vanilla.name.IndexOf("parkle", StringComparison.OrdinalIgnoreCase) < 0
                ? vanilla : null;
        }

        /// <summary>Where a food model's top is, measured from its meshes (no colliders involved).</summary>
        private static Vector3? Top(GameObject root, GameObject leaveOut)
        {
            Bounds? bounds = null;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh)
                {
                    continue;
                }
                // Leaving out the steam keeps its own mesh from raising the measured top.
                if (leaveOut && filter.transform.IsChildOf(leaveOut.transform))
                {
                    continue;
                }
                var mesh = filter.sharedMesh.bounds;
                // The transform goes from mesh space to root space, so the top is in the root's
                // local coordinates like localPosition.
                var toRoot = root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (var i = 0; i < 8; i++)
                {
                    // The three bits of i pick the sign on each axis, giving all 8 corners of the
                    // mesh box.
                    var corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f);
                    var point = toRoot.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents, corner));
                    if (bounds.HasValue)
                    {
                        var grown = bounds.Value;
                        grown.Encapsulate(point);
                        bounds = grown;
                    }
                    else
                    {
                        bounds = new Bounds(point, Vector3.zero);
                    }
                }
            }
            // Top is the highest y at the box's horizontal center; a root with no meshes gives
            // null.
            return bounds.HasValue
                ? new Vector3(bounds.Value.center.x, bounds.Value.max.y, bounds.Value.center.z)
                : (Vector3?)null;
        }

        /// <summary>Copies <paramref name="from"/>'s configuration onto <paramref name="to"/>.</summary>
        private static void CopyFields(Component from, Component to, Transform owner)
        {
            if (!from || !to)
            {
                return;
            }
            // Walks up to MonoBehaviour and stops there, so Unity's own base fields are never
            // copied.
            for (var type = from.GetType(); type != null && type != typeof(MonoBehaviour);
                 type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                         BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Only settings (public or [SerializeField]), not tracked state like m_myListIndex.
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    // Readonly and const fields can't be set by reflection.
                    if (field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }
                    object value = field.GetValue(from);
                    // References into the template prefab stay behind: they don't
                    // survive outside their own prefab.
                    field.SetValue(to, Inside(value, owner) ? Empty(field.FieldType) : value);
                }
            }
        }

        /// <summary>Is this settings value a link to something else in the vanilla prefab?</summary>
        private static bool Inside(object value, Transform owner)
        {
            switch (value)
            {
                case GameObject go: return go && go.transform.IsChildOf(owner);
                case Component c: return c && c.transform.IsChildOf(owner);
                // Strings are IEnumerable of chars and must not be walked. One matching entry
                // makes the whole list count as inside.
                case System.Collections.IEnumerable list when !(value is string):
                    foreach (var entry in list)
                    {
                        if (Inside(entry, owner))
                        {
                            return true;
                        }
                    }
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// Gives an empty array, a new empty list or the default value, so no stale reference to
        /// the template is left behind.
        /// </summary>
        private static object Empty(Type type)
        {
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (typeof(System.Collections.IList).IsAssignableFrom(type) && !type.IsAbstract)
            {
                return Activator.CreateInstance(type);
            }
            // Abstract or unknown reference types become null.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

}
