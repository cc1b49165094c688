using System.Collections.Generic;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    // One of these per double bed.  It decides which blankets are up, swaps the bed's meshes
    // for ones without the furs they stand in for, and drives the blankets.
    internal sealed class BedBlankets : MonoBehaviour
    {
        /// <summary>
        /// Seconds between looks for sleepers; the blankets still move every frame.
        /// </summary>
        private const float LookEvery = 0.1f;

        // The meshes of the piece's new and worn looks that were recognised, each with its model.
        private readonly List<(MeshFilter, Blankets.Model)> m_filters = new List<(MeshFilter, Blankets.Model)>();

        private Bed m_first;
        private Bed m_second;
        private Transform m_middle;
        private WearNTear m_wear;

        private Blankets.Model m_near;          // the model with the most vertices, which the blankets are cut from
        private MeshRenderer m_newRenderer;     // the renderers whose look the blankets copy
        private MeshRenderer m_wornRenderer;

        private Blanket[] m_blankets;
        private bool m_tried;           // whether getting ready has been tried
        private int m_mask;             // what is hidden in the meshes just now
        private float m_nextLook;

        /// <summary>The blanket of the given side; null while the bed's own meshes were not
        /// recognised.</summary>
        public Blanket this[int side] => m_blankets?[side];

        /// <summary>The model the blankets are cut from.</summary>
        public Blankets.Model Near => m_near;

        private bool Ready()
        {
            if (m_blankets != null) return true;
            // Getting ready is tried once only; after a failure Update turns the component off for
            // good.
            if (m_tried) return false;
            m_tried = true;

            m_first = GetComponent<Bed>();
            m_second = BedSides.SecondSide(gameObject);
            // The point between the two spawn points is what tells a sleeper in the middle apart
            // from one on a side.
            m_middle = transform.Find(BedSides.SideName + "/" + BedSides.MiddleName);
            m_wear = GetComponent<WearNTear>();
            if (m_first == null || m_second == null || m_middle == null
                || m_wear == null || m_wear.m_new == null)
            {
                return false;
            }

            // Both the new and the worn look of the piece.
            foreach (GameObject look in new[] { m_wear.m_new, m_wear.m_worn })
            {
                if (look == null) continue;
                foreach (MeshFilter filter in look.GetComponentsInChildren<MeshFilter>(true))
                {
                    // New and worn looks can hold the same filter, and it is kept only once.
                    if (m_filters.Exists(m => m.Item1 == filter)) continue;
                    Blankets.Model model = Blankets.ModelOf(Blankets.OriginalOf(filter.sharedMesh));
                    // Only meshes that sit exactly on the bed's own frame are taken, since blanket
                    // and fur are placed in bed space.
                    if (model == null || !InBedSpace(filter.transform)) continue;
                    m_filters.Add((filter, model));
                    // The most detailed of the recognised meshes is the one the blankets are cut
                    // from.
                    if (m_near == null || model.Original.vertexCount > m_near.Original.vertexCount)
                    {
                        m_near = model;
                    }
                }
            }
            if (m_near == null || !Blankets.Cloth(m_near))
            {
                return false;
            }

            foreach (var (filter, model) in m_filters)
            {
                // Only the renderers showing the blankets' own model are used to copy the look.
                if (model != m_near) continue;
                if (filter.transform.IsChildOf(m_wear.m_new.transform))
                {
                    m_newRenderer = filter.GetComponent<MeshRenderer>();
                }
                else
                {
                    m_wornRenderer = filter.GetComponent<MeshRenderer>();
                }
            }
            // The blankets need a renderer from the new look; the worn one is optional.
            if (m_newRenderer == null) return false;

            m_blankets = new[] { new Blanket(this, 0, m_near.Sheets[0]), new Blanket(this, 1, m_near.Sheets[1]) };
            return true;
        }

        private bool InBedSpace(Transform t)
        {
            Matrix4x4 m = transform.worldToLocalMatrix * t.localToWorldMatrix;
            for (int i = 0; i < 16; i++)
            {
                // Each of the 16 entries may differ from the identity by at most 1e-3, so a filter
                // moved, turned or scaled is left out.
                if (Mathf.Abs(m[i] - Matrix4x4.identity[i]) > 1e-3f) return false;
            }
            return true;
        }

        private void Update()
        {
            if (!Ready())
            {
                enabled = false;
                return;
            }
            // Off, out of sight or broken, the blankets are put away at once and the bed's full
            // meshes go back on.
            if (Plugin.BedBlankets == null || !Plugin.BedBlankets.Value || !Seen() || Broken())
            {
                Rest();
                return;
            }

            if (Time.time >= m_nextLook)
            {
                m_nextLook = Time.time + LookEvery;
                Look();
            }

            // The worn renderer is used only while the worn look is a separate object and is the
            // one showing.
            MeshRenderer look = m_wornRenderer != null && m_wear.m_worn != m_wear.m_new
                                && m_wear.m_worn.activeInHierarchy
                ? m_wornRenderer
                : m_newRenderer;

            int mask = 0;
            for (int i = 0; i < 2; i++)
            {
                m_blankets[i].Tick(look);
                // Bit i is set for side i while its blanket is out or on its way out, which is the
                // mask Blankets.Without expects.
                if (m_blankets[i].Showing) mask |= 1 << i;
            }
            Show(mask);
        }

        private bool Seen()
        {
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform
                             : Camera.main != null ? Camera.main.transform : null;
            return camera != null && (camera.position - transform.position).sqrMagnitude < Blankets.SeenWithin * Blankets.SeenWithin;
        }

        private bool Broken()
        {
            return m_wear.m_broken != null && m_wear.m_broken != m_wear.m_new && m_wear.m_broken.activeInHierarchy;
        }

        // Finds who is lying on which side, or in the middle, and tells each blanket.
        private void Look()
        {
            Vector3 first = transform.InverseTransformPoint(m_first.m_spawnPoint.position);
            Vector3 second = transform.InverseTransformPoint(m_second.m_spawnPoint.position);
            Vector3 middle = transform.InverseTransformPoint(m_middle.position);

            Player lyingFirst = null, lyingSecond = null, lyingMiddle = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || !player.InBed()) continue;
                Vector3 p = transform.InverseTransformPoint(player.transform.position);
                // Anyone more than 0.6 m above or below the middle point is taken as not lying in
                // this bed.
                if (Mathf.Abs(p.y - middle.y) > 0.6f) continue;
                // The middle is tested first, with the tightest radius (0.25 m), so a sleeper
                // between the halves does not count for a side.
                if (Across(p, middle) < 0.25f) lyingMiddle = player;
                else if (Across(p, first) < 0.3f) lyingFirst = player;
                else if (Across(p, second) < 0.3f) lyingSecond = player;
            }

            var covers = new Cover[2];
            var players = new Player[2];
            var wants = new bool[2];
            if (lyingMiddle != null)
            {
                // One player in the middle: both covers go over them, the second lifted a little.
                covers[0] = new Cover { CentreX = middle.x - 0.15f, FootZ = Blankets.FootZ };
                // The two covers overlap 0.3 m apart over the one sleeper, and the 1.5 cm lift
                // keeps the second on top.
                covers[1] = new Cover { CentreX = middle.x + 0.15f, FootZ = Blankets.FootZ, Lift = 0.015f };
                players[0] = players[1] = lyingMiddle;
                wants[0] = wants[1] = true;
            }
            else
            {
                // Each player on their own half, each cover tucked in towards the middle.
                covers[0] = new Cover { CentreX = first.x - Blankets.Outward, FootZ = Blankets.FootZ, TuckSide = 1, TuckX = middle.x - 0.06f };
                covers[1] = new Cover { CentreX = second.x + Blankets.Outward, FootZ = Blankets.FootZ, TuckSide = -1, TuckX = middle.x + 0.06f };
                players[0] = lyingFirst;
                players[1] = lyingSecond;
                wants[0] = lyingFirst != null;
                wants[1] = lyingSecond != null;
            }
            for (int i = 0; i < 2; i++) m_blankets[i].Want(wants[i], players[i], covers[i], middle);
        }

        // Along the ground only; the height is checked separately.
        private static float Across(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // Puts on the bed's meshes without the furs of the blankets now showing.
        private void Show(int mask)
        {
            // Meshes are swapped only when the mask changes, not every frame.
            if (mask == m_mask) return;
            m_mask = mask;
            foreach (var (filter, model) in m_filters)
            {
                if (filter != null) filter.sharedMesh = Blankets.Without(model, mask);
            }
        }

        /// <summary>Both blankets off, the bed as before: used while the feature is off, the bed
        /// is out of sight, or broken.</summary>
        private void Rest()
        {
            if (m_blankets != null)
            {
                foreach (Blanket blanket in m_blankets) blanket.Rest();
            }
            Show(0);
        }

        /// <summary>Puts back everything shown, ready for the blankets to be destroyed: used
        /// when the objects are about to be handed back for good.</summary>
        public void Restore()
        {
            if (m_blankets != null)
            {
                foreach (Blanket blanket in m_blankets) blanket.Destroy(now: true);
            }
            m_blankets = null;
            // A mask of -1 matches nothing, so the Show(0) below always puts the original meshes
            // back on.
            m_mask = -1;
            Show(0);
        }

        private void OnDestroy()
        {
            if (m_blankets != null)
            {
                // Objects that are going away anyway are destroyed at the end of the frame, not at
                // once.
                foreach (Blanket blanket in m_blankets) blanket.Destroy(now: false);
            }
        }
    }
}
