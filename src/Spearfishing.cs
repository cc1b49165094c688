using System;
using HarmonyLib;
using UnityEngine;

namespace EvleNo
{
    /// <summary>
    /// A thrown spear, an arrow or a bolt that hits a fish in the water kills it, and the fish
    /// floats up to be picked up; a harpoon pulls it straight into the thrower's inventory, or
    /// leaves it floating when there is no room. Each weapon kind has its own setting, read when
    /// the hit happens.
    /// </summary>
    [HarmonyPatch]
    internal static class Spearfishing
    {
        private const string KillRpc = "EvleNo_FishKill";
        // Kept on the fish, so it is still dead when it is loaded again.
        private static readonly int KilledKey = "EvleNo_FishKilled".GetStableHashCode();

        private static readonly Func<Fish, bool> OutOfWater =
            AccessTools.MethodDelegate<Func<Fish, bool>>(AccessTools.Method(typeof(Fish), "IsOutOfWater"));

        [HarmonyPostfix, HarmonyPatch(typeof(Fish), "Awake")]
        private static void Register(Fish __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || view.GetZDO() == null) return;
            Fish fish = __instance;
            // Every copy of the fish stops and floats; only the owner writes that it is dead.
            view.Register(KillRpc, _ =>
            {
                if (view.IsOwner()) view.GetZDO().Set(KilledKey, true);
                Die(fish);
            });
            if (view.GetZDO().GetBool(KilledKey)) Die(fish);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Hit(Collider collider, Character ___m_owner, ItemDrop.ItemData ___m_weapon)
        {
            Fish fish = collider ? collider.GetComponentInParent<Fish>() : null;
            if (!fish || ___m_weapon == null || OutOfWater(fish)) return;
            ZNetView view = fish.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            // A harpoon is the spear that harpoons what it hits.
            bool harpoon = ___m_weapon.m_shared.m_attackStatusEffect is SE_Harpooned;
            if (!Enabled(___m_weapon.m_shared.m_skillType, harpoon)) return;
            if (harpoon && ___m_owner is Player player && player == Player.m_localPlayer)
            {
                // The thrower takes the fish over, so it can be killed and taken here at once.
                view.ClaimOwnership();
                view.InvokeRPC(ZNetView.Everybody, KillRpc);
                player.Pickup(fish.gameObject, false, false);
                return;
            }
            view.InvokeRPC(ZNetView.Everybody, KillRpc);
        }

        // Spears and harpoons are told by their skill, so modded ones count too.
        private static bool Enabled(Skills.SkillType skill, bool harpoon)
        {
            switch (skill)
            {
                case Skills.SkillType.Spears: return (harpoon ? Plugin.FishHarpoons : Plugin.FishSpears).Value;
                case Skills.SkillType.Bows: return Plugin.FishBows.Value;
                case Skills.SkillType.Crossbows: return Plugin.FishCrossbows.Value;
                default: return false;
            }
        }

        // It stops swimming and floats up to the surface, where it can be picked up.
        private static void Die(Fish fish)
        {
            fish.enabled = false;
            if (!fish.GetComponent<Floating>()) fish.gameObject.AddComponent<Floating>().m_waterLevelOffset = 0.5f;
        }
    }
}
