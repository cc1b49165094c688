/*
 * Makes Epic Loot's sacrifice and effect systems use nearby chests, per-item bonus rolls, looser
 * effect rules and a higher summon limit. Every container that wakes is remembered, and a
 * per-frame filter picks the usable chests within range, nearest first. Those chests are offered
 * to Epic Loot as a registered inventory provider. Their trophies and shardstones are listed only
 * while the sacrifice list is being built, because a Harmony prefix and finalizer bracket that
 * call with a shared flag. The sacrifice screen gets checkboxes for these settings. Sacrifice
 * product creation is rerouted so each sacrificed unit can roll for an extra copy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    internal static class ChestMaterials
    {
        private const string ProviderId = "potato.tweaks.nearbychests";
        /// <summary>
        /// Every container that has run Awake is kept here, and destroyed ones are pruned lazily.
        /// Usable is rebuilt from it at most once per frame and returned by reference, so callers
        /// must not keep it past the current frame.
        /// </summary>
        private static readonly List<Container> Known = new();
        private static readonly List<Container> Usable = new();
        /// <summary>
        /// Starts at -1 so that the first call to Chests always rebuilds the list.
        /// </summary>
        private static int usableFrame = -1;
        /// <summary>
        /// Opens Container's instance CheckAccess(long) as a delegate whose first parameter is the
        /// chest, so it can be called without reflection on each check.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }));
        /// <summary>
        /// Set only while Epic Loot's GetSacrificeItems runs; ChestItems reads it to decide whether
        /// chests contribute anything.
        /// </summary>
        private static bool listingSacrifice;

        internal static void Initialize()
        {
            // Registers the four provider callbacks; a refusal throws so the failure surfaces at
            // startup.
            if (!EpicLoot.API.RegisterInventoryProvider(ProviderId, ChestItems, CountItem, RemoveItem, RemoveExactItem))
                throw new Exception("Epic Loot refused the chest provider");
        }

        private static List<Container> Chests()
        {
            // Several provider calls in one frame, such as a count followed by a removal, see the
            // same chests in the same order.
            if (usableFrame == Time.frameCount) return Usable;
            usableFrame = Time.frameCount;
            Usable.Clear();
            Player player = Player.m_localPlayer;
            // The frame is already marked, so with no player or with the feature off, later calls
            // in this frame also return the empty list.
            if (!player || !Plugin.ChestMaterialsEnabled.Value) return Usable;

            Known.RemoveAll(chest => !chest);
            Vector3 origin = player.transform.position;
            // The comparison uses squared distances to avoid a square root: range 10 gives 100,
            // and a chest offset by (6, 0, 8) has sqrMagnitude 100, so it is included.
            float range2 = Plugin.ChestMaterialsRange.Value * Plugin.ChestMaterialsRange.Value;
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            foreach (Container chest in Known)
                if ((chest.transform.position - origin).sqrMagnitude <= range2 && CanUse(chest, playerId))
                    Usable.Add(chest);
            // Nearest first, so RemoveItem drains the closest chests before farther ones.
            Usable.Sort((a, b) => (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude));
            return Usable;
        }

        private static bool CanUse(Container chest, long playerId)
        {
            // Skips chests whose data this client does not own and chests someone has open.
            if (!chest.isActiveAndEnabled || chest.GetInventory() == null || !chest.IsOwner() || chest.IsInUse()) return false;
            Piece piece = chest.GetComponentInParent<Piece>();
            // Only player-built pieces count; cart storage and anything on a ship are excluded.
            if (!piece || !piece.IsPlacedByPlayer() || chest.m_wagon || chest.GetComponentInParent<Ship>()) return false;
            if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)) return false;
            // The game's own per-player access check is the last gate, after the ward check above.
            return CheckAccess(chest, playerId);
        }

        private static List<ItemDrop.ItemData> ChestItems()
        {
            List<ItemDrop.ItemData> items = new();
            // Outside sacrifice listing this returns an empty list, so other uses of the
            // provider's item list get no chest items.
            if (!listingSacrifice) return items;
            bool trophies = Plugin.ChestTrophies.Value, shardstones = Plugin.ChestShardstones.Value;
            if (!trophies && !shardstones) return items;
            foreach (Container chest in Chests())
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    // The else keeps an item that is both a trophy and a shardstone from being
                    // added twice.
                    if (trophies && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) items.Add(item);
                    else if (shardstones && EpicLoot.ItemDataExtensions.IsShardStone(item)) items.Add(item);
                }
            return items;
        }

        private static int CountItem(string name)
        {
            int count = 0;
            foreach (Container chest in Chests())
                count += chest.GetInventory().CountItems(name, -1, true);
            return count;
        }

        private static int RemoveItem(string name, int amount)
        {
            int removed = 0;
            foreach (Container chest in Chests())
            {
                // The target can already be met before the loop reaches the farther chests.
                if (removed >= amount) break;
                Inventory inventory = chest.GetInventory();
                int before = inventory.CountItems(name, -1, true);
                if (before == 0) continue;
                // Requests only what is still missing: for amount 5, a chest with 3 gives 3, and
                // the next chest with 10 is asked for 2.
                inventory.RemoveItem(name, Mathf.Min(before, amount - removed), -1, true);
                // The removed amount comes from a recount rather than the request, so the total
                // reflects what actually left the chest.
                removed += before - inventory.CountItems(name, -1, true);
            }
            return removed;
        }

        private static int RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            if (item == null || amount <= 0) return 0;
            foreach (Container chest in Chests())
            {
                Inventory inventory = chest.GetInventory();
                // Only the first chest holding this item is touched; the method returns from
                // inside the loop.
                if (!inventory.ContainsItem(item)) continue;
                int before = item.m_stack;
                inventory.RemoveItem(item, Mathf.Min(amount, before));
                // A partly used stack reports the difference, and a stack that is gone reports its
                // whole size. With stack 4 and amount 3 the result is 4 - 1 = 3; with amount 10
                // the item leaves the chest and the result is 4.
                return before - (inventory.ContainsItem(item) ? item.m_stack : 0);
            }
            return 0;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        internal static class Track
        {
            // Chests destroyed since the last load are dropped first, so the list does not keep every
            // chest ever loaded, whether or not the feature reads it.
            private static void Postfix(Container __instance)
            {
                Known.RemoveAll(chest => !chest);
                Known.Add(__instance);
            }
        }

        [HarmonyPatch]
        internal static class SacrificeList
        {
            /// <summary>
            /// The target is looked up by type and method name when the patch is applied.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
                => AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"), "GetSacrificeItems");

            private static void Prefix() => listingSacrifice = true;
            /// <summary>
            /// A finalizer runs even if GetSacrificeItems throws, so the flag cannot stay set.
            /// </summary>
            private static void Finalizer() => listingSacrifice = false;
        }

        [HarmonyPatch(typeof(EpicLoot_UnityLib.SacrificeUI), nameof(EpicLoot_UnityLib.SacrificeUI.OnEnable))]
        internal static class Checkboxes
        {
            private static readonly System.Reflection.MethodInfo Refresh = AccessTools.Method(typeof(EpicLoot_UnityLib.SacrificeUI), "RefreshAvailableItems");

            private static void Postfix(EpicLoot_UnityLib.SacrificeUI __instance)
            {
                UnityEngine.UI.Toggle selectAll = __instance.AvailableItems ? __instance.AvailableItems.SelectAllToggle : null;
                if (!selectAll) return;
                bool shown = Plugin.ChestMaterialsEnabled.Value;
                // Rows 1 and 2 stack the two boxes above the select-all toggle.
                Add(__instance, selectAll, "EvleNo_ChestTrophies", "Include trophies from chests", 1, Plugin.ChestTrophies, shown);
                Add(__instance, selectAll, "EvleNo_ChestShardstones", "Include shardstones from chests", 2, Plugin.ChestShardstones, shown);
            }

            private static void Add(EpicLoot_UnityLib.SacrificeUI ui, UnityEngine.UI.Toggle selectAll, string name, string label,
                int row, BepInEx.Configuration.ConfigEntry<bool> setting, bool shown)
            {
                Transform parent = selectAll.transform.parent;
                // Looking the box up by name lets later OnEnable calls reuse the boxes made
                // earlier instead of adding duplicates.
                Transform existing = parent.Find(name);
                if (!shown)
                {
                    if (existing) existing.gameObject.SetActive(false);
                    return;
                }
                UnityEngine.UI.Toggle toggle;
                if (existing)
                {
                    existing.gameObject.SetActive(true);
                    toggle = existing.GetComponent<UnityEngine.UI.Toggle>();
                }
                else
                {
                    // Cloning select-all copies its look; the clone is then moved, relabelled and
                    // rewired.
                    UnityEngine.GameObject created = UnityEngine.Object.Instantiate(selectAll.gameObject, parent, false);
                    created.name = name;
                    UnityEngine.RectTransform source = selectAll.transform as UnityEngine.RectTransform;
                    (created.transform as UnityEngine.RectTransform).anchoredPosition =
                        source.anchoredPosition + new UnityEngine.Vector2(0, row * (source.rect.height + 4f));
                    foreach (UnityEngine.UI.Text text in created.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                        text.text = label;
                    toggle = created.GetComponent<UnityEngine.UI.Toggle>();
                    // A fresh event keeps the clone from firing any handlers it inherited from
                    // select-all.
                    toggle.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent();
                    toggle.interactable = true;
                    // Saves the setting, then rebuilds the available list so chest items appear or
                    // vanish at once.
                    toggle.onValueChanged.AddListener((bool on) => { setting.Value = on; Refresh?.Invoke(ui, null); });
                }
                // Syncs the box with the setting without triggering the listener that writes the
                // setting back.
                if (toggle) toggle.SetIsOnWithoutNotify(setting.Value);
            }
        }
    }

    /// <summary>
    /// Rewrites SacrificeItems so that its product call goes through Products and its first
    /// following feature-value lookup goes through BatchChance.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot_UnityLib.SacrificeUI), nameof(EpicLoot_UnityLib.SacrificeUI.SacrificeItems))]
    internal static class SacrificeDoubles
    {
        private static readonly System.Reflection.MethodInfo ProductsMethod =
            AccessTools.Method(AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController"),
                "GetSacrificeProducts", new[] { typeof(List<Tuple<ItemDrop.ItemData, int>>) });
        private static readonly System.Reflection.MethodInfo FeatureValue =
            AccessTools.Method(typeof(EpicLoot_UnityLib.EnchantingTable), "GetFeatureCurrentValue");
        /// <summary>
        /// Built from ProductsMethod on first use in Products.
        /// </summary>
        private static Func<List<Tuple<ItemDrop.ItemData, int>>, List<EpicLoot_UnityLib.InventoryItemListElement>> make;

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            if (ProductsMethod == null) throw new Exception("Epic Loot's sacrifice products were not found");
            var list = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            // The chance lookup is searched only after the product call, so an earlier call to the
            // same method is left alone.
            int products = list.FindIndex(i => i.Calls(ProductsMethod));
            int chance = list.FindIndex(products + 1, i => i.Calls(FeatureValue));
            if (products < 0 || chance < 0) throw new Exception("Epic Loot's sacrifice code has changed");
            // Only routing changes; Epic Loot still creates the products.
            list[chance] = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(SacrificeDoubles), nameof(BatchChance))).MoveLabelsFrom(list[chance]);
            list[products] = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(SacrificeDoubles), nameof(Products))).MoveLabelsFrom(list[products]);
            // Pushes the UI instance as Products' second argument after the item list. This insert
            // is done last because it shifts later indices, which is why the chance call was
            // replaced first.
            list.Insert(products, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
            return list;
        }

        /// <summary>
        /// In per-item mode the patched method receives NaN instead of the table's chance, and
        /// Products does the rolling instead.
        /// </summary>
        private static Tuple<float, float> BatchChance(EpicLoot_UnityLib.EnchantingTable table, EpicLoot_UnityLib.EnchantingFeature feature)
            => Plugin.SacrificePerItem.Value ? Tuple.Create(float.NaN, float.NaN)
                : table.GetFeatureCurrentValue(feature);

        private static List<EpicLoot_UnityLib.InventoryItemListElement> Products(List<Tuple<ItemDrop.ItemData, int>> items,
            EpicLoot_UnityLib.SacrificeUI ui)
        {
            make ??= AccessTools.MethodDelegate<Func<List<Tuple<ItemDrop.ItemData, int>>, List<EpicLoot_UnityLib.InventoryItemListElement>>>(ProductsMethod);
            EpicLoot_UnityLib.EnchantingTable table = EpicLoot_UnityLib.EnchantingTableUI.instance
                ? EpicLoot_UnityLib.EnchantingTableUI.instance.SourceTable : null;
            // Without per-item mode or a source table, products are made exactly as before.
            if (!Plugin.SacrificePerItem.Value || !table)
                return make(items);

            float chance = table.GetFeatureCurrentValue(EpicLoot_UnityLib.EnchantingFeature.Sacrifice).Item1;
            // The table value is a percentage: 25 becomes 0.25, and NaN becomes no chance.
            float roll = float.IsNaN(chance) ? 0f : chance / 100f;
            bool bonus = false;
            List<Tuple<ItemDrop.ItemData, int>> doubled = new(items.Count);
            foreach (Tuple<ItemDrop.ItemData, int> entry in items)
            {
                int extras = 0;
                // Each unit rolls on its own: a stack of 10 at 0.2 gains about 2 extras on
                // average, and 3 successes give 13.
                for (int i = 0; i < entry.Item2; i++)
                    if (UnityEngine.Random.value < roll) extras++;
                bonus |= extras > 0;
                doubled.Add(Tuple.Create(entry.Item1, entry.Item2 + extras));
            }
            List<EpicLoot_UnityLib.InventoryItemListElement> products = make(doubled);
            // The bonus sound and panel appear only when at least one extra was rolled and
            // something was produced.
            if (bonus && products.Count > 0)
            {
                EpicLoot_UnityLib.EnchantingTableUI.instance.PlayEnchantBonusSFX();
                if (ui.BonusPanel) ui.BonusPanel.Show();
            }
            return products;
        }
    }

    internal static class EffectRules
    {
        private static readonly System.Collections.Generic.HashSet<string> Damage = new()
        {
            "ModifyDamage", "ModifyPhysicalDamage", "ModifyElementalDamage", "ModifyDamageLowHealth", "AddBluntDamage",
            "AddSlashingDamage", "AddPiercingDamage", "AddFireDamage", "AddFrostDamage",
            "AddLightningDamage", "AddPoisonDamage", "AddSpiritDamage"
        };
        private static readonly System.Collections.Generic.HashSet<string> Shots = new() { "DoubleMagicShot", "TripleBowShot" };
        private const string CostScaleKey = "CostScale";

        /// <summary>
        /// Keyed weakly by definition object, so each definition's first-seen values are captured
        /// once. Re-applying always starts from them, which lets a setting be turned back off
        /// cleanly.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EpicLoot.MagicItemEffectDefinition, Original> Originals = new();
        private sealed class Original
        {
            internal System.Collections.Generic.List<string> Exclusive;
            internal bool ExclusiveSelf;
            internal float Weight;
            internal bool HadCostScale;
            internal float CostScale;
        }

        internal static void Initialize()
        {
            // Toggling either setting re-applies at once from the stored originals.
            Plugin.DamageStacking.SettingChanged += (_, __) => Apply();
            Plugin.ShotNormalCost.SettingChanged += (_, __) => Apply();
            Apply();
        }

        private static void Apply()
        {
            bool damageStacking = Plugin.DamageStacking.Value, normalShotCost = Plugin.ShotNormalCost.Value;
            foreach (EpicLoot.MagicItemEffectDefinition definition in EpicLoot.MagicItemEffectDefinitions.AllDefinitions.Values)
            {
                if (definition?.Type == null) continue;
                bool damage = Damage.Contains(definition.Type), shots = Shots.Contains(definition.Type);
                if (!damage && !shots) continue;
                // The originals can only be captured once these exist.
                definition.Requirements ??= new EpicLoot.MagicItemEffectRequirements();
                definition.Config ??= new System.Collections.Generic.Dictionary<string, float>();
                Original original = Originals.GetValue(definition, d => new Original
                {
                    Exclusive = new System.Collections.Generic.List<string>(d.Requirements.ExclusiveEffectTypes ?? new System.Collections.Generic.List<string>()),
                    ExclusiveSelf = d.Requirements.ExclusiveSelf, Weight = d.SelectionWeight,
                    HadCostScale = d.Config.ContainsKey(CostScaleKey),
                    CostScale = d.Config.TryGetValue(CostScaleKey, out float cost) ? cost : 0f
                });
                if (damage)
                {
                    // With stacking on, damage types are dropped from the exclusion list so damage
                    // effects can roll together; with it off the original list is restored as a
                    // copy.
                    definition.Requirements.ExclusiveEffectTypes = damageStacking
                        ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(original.Exclusive, type => !Damage.Contains(type)))
                        : new System.Collections.Generic.List<string>(original.Exclusive);
                    definition.Requirements.ExclusiveSelf = original.ExclusiveSelf && !damageStacking;
                }
                if (shots)
                {
                    // The weight is doubled only under damage stacking; otherwise the captured
                    // weight is restored.
                    definition.SelectionWeight = damageStacking ? original.Weight * 2f : original.Weight;
                    // Normal cost forces the scale to 0. Otherwise the original value is put back,
                    // or the key is removed if the definition never had one.
                    if (normalShotCost)
                        definition.Config[CostScaleKey] = 0f;
                    else if (original.HadCostScale)
                        definition.Config[CostScaleKey] = original.CostScale;
                    else
                        definition.Config.Remove(CostScaleKey);
                }
            }
        }

        [HarmonyPatch(typeof(EpicLoot.MagicItemEffectDefinitions), nameof(EpicLoot.MagicItemEffectDefinitions.Initialize))]
        internal static class Reloaded
        {
            /// <summary>
            /// Reloading the definitions replaces the settings applied above, so they are applied
            /// again.
            /// </summary>
            private static void Postfix() => Apply();
        }
    }

    [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
    internal static class SummonLimit
    {
        private static void Prefix(SpawnAbility __instance, ItemDrop.ItemData item)
        {
            // A positive limit is doubled for items with DoubleMagicShot, so 3 becomes 6; a limit
            // of 0 or less is left as it is.
            if (Plugin.ShotSummonLimit.Value && item != null && __instance.m_maxSpawned > 0
                && EpicLoot.ItemDataExtensions.HasMagicEffect(item, EpicLoot.MagicEffectType.DoubleMagicShot, true))
                __instance.m_maxSpawned *= 2;
        }
    }
}
