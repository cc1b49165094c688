/*
 * Gives the double-bed code typed access to private fields and methods of the game's Bed,
 * WearNTear, Character, Humanoid and VisEquipment classes. It uses Harmony field references and
 * method delegates, all resolved once when the class is first used. The field references return by
 * reference, so callers can assign through them as well as read.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    internal static class Access
    {
        internal static readonly AccessTools.FieldRef<Bed, ZNetView> BedView =
            AccessTools.FieldRefAccess<Bed, ZNetView>("m_nview");

        internal static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView =
            AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");

        /// <summary>
        /// Assigning null through this reference is how the bed code makes a piece gather its
        /// colliders again after boxes are resized or added.
        /// </summary>
        internal static readonly AccessTools.FieldRef<WearNTear, Collider[]> WearColliders =
            AccessTools.FieldRefAccess<WearNTear, Collider[]>("m_colliders");

        internal static readonly AccessTools.FieldRef<Character, GameObject> Visual =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        internal static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEquip =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> HairInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");

        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> BeardInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_beardItemInstance");

        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");

        /// <summary>
        /// Bound without an instance, so the bed is passed as the first argument on each call, as
        /// are the owner id and name for SetOwner.
        /// </summary>
        internal static readonly Func<Bed, bool> IsMine =
            AccessTools.MethodDelegate<Func<Bed, bool>>(AccessTools.Method(typeof(Bed), "IsMine"));

        internal static readonly Action<Bed, long, string> SetOwner =
            AccessTools.MethodDelegate<Action<Bed, long, string>>(AccessTools.Method(typeof(Bed), "SetOwner"));
    }
}
