/*
 * Turns each bed of one prefab into a double bed by adding a child object that carries a second
 * Bed component. Its box colliders are split down the middle, and the original spawn point is
 * moved to one side while a new one goes on the other. Wake does this for beds as they wake and
 * Install for beds already in the scene. Uninstall removes every added child and restores boxes
 * and spawn point from the prefab. The second half has no network view, so the helpers route its
 * view, owner keys and RPC name through the piece, and when both halves are owned the attach and
 * spawn points move to a shared middle point.
 */
using HarmonyLib;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    // Marks the added second half of a bed; the piece is its parent.
    internal sealed class BedSide : MonoBehaviour
    {
        /// <summary>
        /// Assumes the marker sits directly under the piece, as Apply places it.
        /// </summary>
        public GameObject Piece => transform.parent.gameObject;
    }

    internal static class BedSides
    {
        public const string Prefab = "piece_bed02";
        public const string SideName = "DoubleBed_side2";
        /// <summary>
        /// World units along the piece's right axis: each sleeping spot sits this far from the
        /// original spawn position, so the two spots end up 1.1 apart.
        /// </summary>
        public const float Offset = 0.55f;
        /// <summary>
        /// Stable hashes, so the second half's owner id and name sit in the piece's ZDO next to the
        /// game's own owner keys.
        /// </summary>
        public static readonly int SideOwner = "DoubleBed_owner".GetStableHashCode();
        public static readonly int SideOwnerName = "DoubleBed_ownerName".GetStableHashCode();
        public const string SideRpc = "DoubleBed_SetOwner";
        public const string MiddleName = "spawnpoint_both";
        public const string UnclaimText = "Unclaim";
        public const string UnclaimedText = "Bed unclaimed";

        // The halves keep their own owner fields.
        public static int OwnerKey(Bed bed) => IsSecond(bed) ? SideOwner : ZDOVars.s_owner;

        /// <summary>
        /// The first half uses the game's owner-name key and the second its own hashed key, so both
        /// names live side by side in one ZDO.
        /// </summary>
        public static int OwnerNameKey(Bed bed) => IsSecond(bed) ? SideOwnerName : ZDOVars.s_ownerName;

        // Must differ per half, or both halves share one RPC
        public static string RpcName(Bed bed) => IsSecond(bed) ? SideRpc : "SetOwner";

        // The second half has no network view of its own; it uses the piece's.
        public static ZNetView NetViewOf(Component bed)
        {
            // A second half finds the view on its parent piece; a first half has it on its own
            // object.
            return bed.TryGetComponent(out BedSide side)
                ? side.Piece.GetComponent<ZNetView>()
                : bed.GetComponent<ZNetView>();
        }

        public static GameObject ColliderRoot(Component bed)
        {
            return bed.TryGetComponent(out BedSide side) ? side.Piece : bed.gameObject;
        }

        public static bool IsSecond(Bed bed) => bed.TryGetComponent<BedSide>(out _);

        public static Bed OtherSide(Bed bed)
        {
            // Works from either half: from the second it returns the piece's Bed, from the first
            // it looks up the child by name and gives null when the piece has none.
            return bed.TryGetComponent(out BedSide side)
                ? side.Piece.GetComponent<Bed>()
                : SecondSide(bed.gameObject);
        }

        public static bool IsDragonBedSide(Bed bed)
        {
            // True for either half of a doubled bed, false for a plain bed with no added child.
            return IsSecond(bed) || SecondSide(bed.gameObject) != null;
        }

        public static bool IsMyDragonSide(Bed bed)
        {
            // Valid comes first, so IsMine is only reached when the bed has a view with a ZDO.
            return Valid(bed) && Access.IsMine(bed) && IsDragonBedSide(bed);
        }

        // Always resolve to the piece's own half.
        public static Bed FirstSide(Bed bed) => IsSecond(bed) ? OtherSide(bed) : bed;

        public static bool BothMine(Bed bed)
        {
            Bed other = OtherSide(bed);
            // The other half is checked for existence first, so a plain bed yields false.
            return other && Valid(bed) && Valid(other) && Access.IsMine(bed) && Access.IsMine(other);
        }

        private static bool Valid(Bed bed)
        {
            ZNetView nview = Access.BedView(bed);
            return nview && nview.GetZDO() != null;
        }

        // While both halves are claimed, the shared point in the middle is used.
        public static Transform AttachPoint(Bed bed)
        {
            // Unless one player holds both halves, each half keeps its own spawn point.
            if (!BothMine(bed)) { return bed.m_spawnPoint; }
            // The middle point lives under the added child, so it is looked up from the first half
            // whichever half was asked; if it is missing the bed's own point is used.
            Transform middle = FirstSide(bed).transform.Find(SideName + "/" + MiddleName);
            return middle ? middle : bed.m_spawnPoint;
        }

        // Same for the spawn position.
        public static Vector3 SpawnPoint(Bed bed, Vector3 own)
        {
            // Returns the caller's position unchanged when the bed has no spawn point or the
            // halves are not both claimed.
            if (!bed.m_spawnPoint || !BothMine(bed)) { return own; }
            Transform middle = FirstSide(bed).transform.Find(SideName + "/" + MiddleName);
            return middle ? middle.position : own;
        }

        public static Bed SecondSide(GameObject piece)
        {
            // Found only by the fixed child name.
            Transform side = piece.transform.Find(SideName);
            return side ? side.GetComponent<Bed>() : null;
        }

        // The bed builds its second half on its own Awake.
        public static void Wake(Bed bed)
        {
            // Skips the added half, whose own Bed also wakes, and any bed from another prefab.
            if (IsSecond(bed) || Utils.GetPrefabName(bed.gameObject) != Prefab) { return; }
            Apply(bed);
        }

        // Settings change on the fly, so sides belong on beds that exist already.
        public static void Install()
        {
            // Apply returns early for beds already doubled, so calling this repeatedly adds no
            // second child.
            foreach (Bed bed in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                if (bed != null && !IsSecond(bed) && Utils.GetPrefabName(bed.gameObject) == Prefab)
                {
                    Apply(bed);
                }
            }
        }

        public static void Uninstall()
        {
            // Without the prefab the child is still removed, but boxes and spawn point stay as
            // Apply left them.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            // Inactive objects are included so children that are currently disabled are removed
            // too.
            foreach (BedSide side in Object.FindObjectsByType<BedSide>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                GameObject piece = side.Piece;
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view != null && view.GetZDO() != null)
                {
                    view.Unregister(SideRpc);
                }

                // Destroyed immediately so Restore's collider list no longer holds the moved right
                // parts and lines up with the prefab's list by index.
                Object.DestroyImmediate(side.gameObject);
                if (prefab != null)
                {
                    Restore(piece, prefab);
                }
            }
        }

        private static void Apply(Bed first)
        {
            GameObject root = first.gameObject;

            // Already doubled, or no spawn point to split from: nothing is done, which lets Apply
            // be called again without effect.
            if (root.transform.Find(SideName) != null || first.m_spawnPoint == null) { return; }

            // Built inactive so the bed's Awake runs only once it is set up.
            GameObject side = new GameObject(SideName);
            side.SetActive(false);
            side.layer = root.layer;
            side.tag = root.tag;
            // Parented without keeping world position, so the child sits at the piece's origin
            // with no rotation or scale and the copied boxes can use root-frame numbers directly.
            side.transform.SetParent(root.transform, false);

            // Every aligned, solid box that spans the middle is split in two:
            // the left part stays on the piece, the right part moves to the side.
            foreach (BoxCollider box in root.GetComponentsInChildren<BoxCollider>(true))
            {
                // Triggers stay whole, and so does any box with rotation or scale on its path to
                // the root, since the split below works on raw x values.
                if (box.isTrigger || !Aligned(box.transform, root.transform)) { continue; }

                // In the root's frame
                Vector3 p = root.transform.InverseTransformPoint(
                    box.transform.TransformPoint(box.center));
                // Example: a box centred at x = 0.2 with width 2 spans -0.8 to 1.2.
                float extentMin = p.x - box.size.x / 2, extentMax = p.x + box.size.x / 2;

                // Boxes lying wholly on one side of x = 0 are not split.
                if (extentMin >= 0 || extentMax <= 0) { continue; }

                // A box on the root itself gets a fixed name; others keep their object's name.
                GameObject rightPart = new GameObject(
                    box.gameObject == root ? "collider_side2" : box.gameObject.name)
                {
                    layer = box.gameObject.layer,
                    tag = box.gameObject.tag,
                };
                rightPart.transform.SetParent(side.transform, false);

                BoxCollider copy = rightPart.AddComponent<BoxCollider>();
                // In the example the right box is centred at 0.6 with width 1.2, covering 0 to 1.2
                // in the child's frame, which matches the root's.
                copy.center = new Vector3(extentMax / 2, p.y, p.z);
                copy.size = new Vector3(extentMax, box.size.y, box.size.z);
                copy.sharedMaterial = box.sharedMaterial;

                // The left box stays in its own frame: the shift extentMin / 2 - p.x moves its
                // centre to -0.4 and its width becomes 0.8, covering -0.8 to 0. This holds because
                // Aligned ruled out rotation and scale.
                box.center = new Vector3(box.center.x + (extentMin / 2 - p.x), box.center.y, box.center.z);
                box.size = new Vector3(-extentMin, box.size.y, box.size.z);
            }

            Transform firstSpawn = first.m_spawnPoint;
            Vector3 centre = firstSpawn.position;
            // The second half's spot goes to centre + dir and the first half's to centre - dir.
            Vector3 dir = root.transform.right * Offset;

            Transform spawnpoint = new GameObject("spawnpoint").transform;
            spawnpoint.SetParent(side.transform, false);
            spawnpoint.SetPositionAndRotation(centre + dir, firstSpawn.rotation);

            // The shared point stays where the original spawn point was.
            Transform middle = new GameObject(MiddleName).transform;
            middle.SetParent(side.transform, false);
            middle.SetPositionAndRotation(centre, firstSpawn.rotation);
            // Moved only after the middle point has copied the original position; Restore later
            // resets it from the prefab.
            firstSpawn.position = centre - dir;

            // Added while the child is still inactive, so this Bed's Awake waits until activation
            // below, after its spawn point and radii are set.
            Bed bed = side.AddComponent<Bed>();
            bed.m_spawnPoint = spawnpoint;
            bed.m_monsterCheckRadius = first.m_monsterCheckRadius;
            bed.m_hoverOffset = first.m_hoverOffset;

            side.AddComponent<BedSide>();

            // Clearing the piece's cached collider list lets it pick up the resized and newly
            // added boxes.
            ForgetColliders(root);
            side.SetActive(true);
        }

        private static void Restore(GameObject piece, GameObject prefab)
        {
            BoxCollider[] boxes = piece.GetComponentsInChildren<BoxCollider>(true);
            BoxCollider[] original = prefab.GetComponentsInChildren<BoxCollider>(true);
            // Boxes are matched to the prefab's by index, which relies on the piece keeping the
            // prefab's box order once the child is gone.
            for (int i = 0; i < boxes.Length && i < original.Length; i++)
            {
                boxes[i].center = original[i].center;
                boxes[i].size = original[i].size;
            }

            Bed bed = piece.GetComponent<Bed>();
            Bed template = prefab.GetComponent<Bed>();
            if (bed != null && template != null && bed.m_spawnPoint != null && template.m_spawnPoint != null)
            {
                // Only the local pose of the first half's spot is reset; the added half is already
                // destroyed.
                bed.m_spawnPoint.SetLocalPositionAndRotation(
                    template.m_spawnPoint.localPosition, template.m_spawnPoint.localRotation);
            }

            ForgetColliders(piece);
        }

        // Makes the piece collect its colliders again.
        private static void ForgetColliders(GameObject piece)
        {
            if (piece.TryGetComponent(out WearNTear wear))
            {
                Access.WearColliders(wear) = null;
            }
        }

        // Only boxes with no rotation and no scaling between them and the root qualify.
        private static bool Aligned(Transform t, Transform root)
        {
            // Walks up from the box; reaching the top without meeting the root means the box is
            // not under it.
            while (t != root)
            {
                if (t == null) { return false; }
                // Tolerances are 0.1 degrees of rotation and a squared scale difference of 1e-6.
                if (Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.1f) { return false; }
                if ((t.localScale - Vector3.one).sqrMagnitude > 1e-6f) { return false; }
                t = t.parent;
            }

            return true;
        }
    }
}
