using System.Collections.Generic;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// One half's blanket: it comes out over its player while they lie in the bed, reshapes
    /// when they move, and rolls back when they get out.  Its mesh has a top and a reversed
    /// underside, both built from the sheet cut out of the bed's fur.
    /// </summary>
    internal sealed class Blanket
    {
        private const float Gather = 0.25f;
        private const float GatherTime = 0.35f;
        private const float UnrollTime = 1.1f;
        private const float RollUpTime = 0.7f;
        private const float ReturnTime = 0.3f;
        /// <summary>
        /// The rolled length is capped at this figure and at the sheet's own stretched length.
        /// </summary>
        private const float RollStart = 0.45f;      // metres trailing off the back when rolled
        private const float ReshapeTime = 1f;
        private const float LiftHeight = 0.2f;      // highest the blanket is raised while being drawn aside

        // How often the sleeper is measured again, more often early in their stay.
        private const float RescanFirst = 2f;
        private const float Rescan = 6f;
        /// <summary>
        /// Within the first 11 s (8 s plus the 3 s settle wait) a sleeper is measured every 2 s,
        /// and every 6 s after that.
        /// </summary>
        private const float RescanFirstFor = 8f;
        private const float SettleWait = 3f;

        // How far the underside lies below the top.
        private const float Underside = 0.004f;

        // A reshape is only started when the new layout is this far from the current one.
        private const float ReshapeMean = 0.015f;       // 1.5 cm on average ...
        private const float ReshapeFarthest = 0.10f;    // ... or 10 cm anywhere

        /// <summary>
        /// Divides every animation speed, so a value of 2 would make every movement take twice as
        /// long.
        /// </summary>
        private const float Slow = 1f;

        private readonly BedBlankets m_bed;
        private readonly int m_side;
        private readonly Sheet m_sheet;

        private readonly GameObject m_object;
        private readonly Mesh m_mesh;
        private readonly MeshRenderer m_renderer;

        private readonly Vector3[] m_from;
        private readonly Vector3[] m_to;
        private readonly Vector3[] m_now;
        private readonly Vector3[] m_laid;
        private readonly Vector3[] m_rolled;

        private readonly Vector3[] m_vertices;
        private readonly Vector3[] m_normals;

        private readonly Field m_body;
        private readonly Field m_shape;
        private readonly Field m_rollShape;
        private readonly float[] m_scratch;

        private float m_progress;       // 0 flat .. 1 out
        private int m_direction;        // -1 going back, 0 still, 1 coming out
        private bool m_reshaping;
        private float m_t;

        private Cover m_rollCover;      // the cover the last drape was stretched across, for rolling
        private float m_rollStretch;

        private bool m_wanted;
        private Player m_player;
        private Cover m_cover;
        private Vector3 m_middle;
        private Measure m_measure;
        private float m_since;
        private float m_nextScan;
        private float m_nextSettle;
        private Vector3 m_lastBody;     // where the player was when the last look was taken
        private int m_still;
        private float m_lastHead = float.MaxValue;

        public float Stretch;          // the last layout's, for the log
        public float TopZ;              // the last layout's chest height
        public string Report = "not measured yet";
        public string Reshaped = "";

        public Blanket(BedBlankets bed, int side, Sheet sheet)
        {
            m_bed = bed;
            m_side = side;
            m_sheet = sheet;

            int n = sheet.Rest.Length;
            m_from = new Vector3[n];
            m_to = new Vector3[n];
            m_laid = new Vector3[n];
            m_rolled = new Vector3[n];
            // The blanket starts in the shape of the bed's fur, where it sits while in.
            m_now = (Vector3[])sheet.Rest.Clone();

            m_vertices = new Vector3[n * 2];
            m_normals = new Vector3[n * 2];

            m_body = new Field(bed.Near.Ground);
            m_shape = new Field(bed.Near.Ground);
            m_rollShape = new Field(bed.Near.Ground);
            // The drape needs one scratch value per cell of the field.
            m_scratch = new float[m_shape.H.Length];

            var uv = new Vector2[n * 2];
            sheet.Uv.CopyTo(uv, 0);
            sheet.Uv.CopyTo(uv, n);
            int[] tris = sheet.Triangles;
            var drawn = new int[tris.Length * 2];
            tris.CopyTo(drawn, 0);
            for (int t = 0; t < tris.Length; t += 3)
            {
                // The underside uses the same vertices offset by n, with two corners swapped so
                // its faces point the other way.
                drawn[tris.Length + t] = tris[t] + n;
                drawn[tris.Length + t + 1] = tris[t + 2] + n;
                drawn[tris.Length + t + 2] = tris[t + 1] + n;
            }

            m_mesh = new Mesh { name = Blankets.ObjectName + (side + 1) };
            m_mesh.MarkDynamic();
            Write(first: true, uv, drawn);

            m_object = new GameObject(Blankets.ObjectName + (side + 1));
            // Made hidden, and shown only while the blanket is out or on its way.
            m_object.SetActive(false);
            m_object.layer = bed.gameObject.layer;
            m_object.transform.SetParent(bed.transform, false);       // goes with the bed
            m_object.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            m_renderer = m_object.AddComponent<MeshRenderer>();
        }

        // Whether to be there at all, with this player, over this middle and cover.
        public void Want(bool wanted, Player player, Cover cover, Vector3 middle)
        {
            if (!wanted)
            {
                if (m_wanted)
                {
                    m_wanted = false;
                    m_player = null;
                    m_measure?.Cancel();
                    m_measure = null;
                    GoBack();
                }
                return;
            }

            // True when the blanket was not wanted before or the sleeper has changed, so measuring
            // starts over.
            bool newSleeper = !m_wanted || player != m_player;
            // The cover counts as moved once its centre shifts more than 1 cm or its tuck turns to
            // the other side.
            bool moved = Mathf.Abs(cover.CentreX - m_cover.CentreX) > 0.01f || cover.TuckSide != m_cover.TuckSide;
            m_wanted = true;
            m_player = player;
            m_cover = cover;
            m_middle = middle;
            if (newSleeper)
            {
                m_measure?.Cancel();
                m_measure = null;
                m_since = Time.time;
                m_still = 0;
                m_lastHead = float.MaxValue;
                m_nextScan = 0f;
                return;
            }
            // The same sleeper on an unchanged cover keeps to the scan timetable already set.
            if (moved) m_nextScan = 0f;     // a changed cover is measured again now
        }

        public bool Showing => m_progress > 0f || m_direction > 0;
        private bool IsOut => m_progress >= 1f && m_direction == 0;

        /// <summary>
        /// Measures the sleeper when they have settled and it is time to, lays the blanket to
        /// the measurement, and moves it on, copying `look`'s material.
        /// </summary>
        public void Tick(MeshRenderer look)
        {
            if (m_wanted)
            {
                if (m_measure == null && Time.time >= m_nextScan && Settled())
                {
                    m_measure = Measure.Start(m_player, m_bed.transform, m_body, m_middle);
                }
                if (m_measure != null && m_measure.Poll())
                {
                    Lay(m_measure);
                    m_measure = null;
                    // The pause before the next measure is counted from when the sleeper arrived,
                    // not from now.
                    m_nextScan = Time.time + (Time.time - m_since < RescanFirstFor + SettleWait ? RescanFirst : Rescan);
                }
            }
            Animate(look);
        }

        // Whether the sleeper's head and body have kept still for two looks in a row, or they
        // have been in the bed long enough.
        private bool Settled()
        {
            // With no player, or 3 s after they lay down, the wait for stillness is skipped.
            if (m_player == null || Time.time - m_since > SettleWait) return true;
            if (Time.time < m_nextSettle) return false;
            // Stillness is checked at most every 0.25 s, so two still looks cover at least half a
            // second.
            m_nextSettle = Time.time + 0.25f;

            Transform head = Measure.Bone(m_player, "Head");
            if (head == null) return false;
            Vector3 high = m_bed.transform.InverseTransformPoint(head.position);
            Vector3 body = m_bed.transform.InverseTransformPoint(m_player.transform.position);
            bool reachable = high.y < m_middle.y + 0.5f;    // above this, no blanket would be looked at
            // The head must stay within 1 cm in height and the body within 1 cm (1e-4 squared) to
            // count as still.
            bool still = Mathf.Abs(high.y - m_lastHead) < 0.01f && (body - m_lastBody).sqrMagnitude < 1e-4f;
            m_lastHead = high.y;
            m_lastBody = body;
            m_still = reachable && still ? m_still + 1 : 0;
            return m_still >= 2;
        }

        private void Lay(Measure measure)
        {
            var under = m_bed.Near.Ground;
            var cover = m_cover;
            // While the blanket is out, a chest height within 4 cm of the current one is kept,
            // so small differences between measurements do not cause a reshape.
            cover.TopZ = IsOut && Mathf.Abs(measure.TopZ - TopZ) < 0.04f ? TopZ : measure.TopZ;

            Drape.Shape(under, m_body, m_shape, m_scratch);
            Drape.Tuck(m_shape, cover);
            Stretch = Drape.Lay(m_sheet, m_shape, cover, m_laid);
            TopZ = cover.TopZ;
            Report = measure.Report;

            // A blanket that is in, or moving, takes the new layout as its goal right away instead
            // of reshaping.
            if (!IsOut)
            {
                Keep(cover);
                m_direction = 1;
                return;
            }

            // A reshape of the blanket that is out is only started for a real change.
            Moved(m_laid, m_now, out float mean, out float farthest);
            // A reshape already under way always restarts from where it stands; `!(x < y)` also
            // catches NaN.
            if (m_reshaping || !(mean < ReshapeMean) || !(farthest < ReshapeFarthest))
            {
                Reshaped = $"last reshaped at {Time.time:F0} s ({mean * 100f:F1} cm on average, {farthest * 100f:F0} at most)";
                m_now.CopyTo(m_from, 0);
                Keep(cover);
                m_reshaping = true;
                m_t = 0f;
            }
        }

        // The laid shape becomes the one to move to and to roll from.
        private void Keep(Cover cover)
        {
            m_laid.CopyTo(m_to, 0);
            m_rollShape.CopyFrom(m_shape);
            m_rollCover = cover;
            m_rollStretch = Stretch;
        }

        private void GoBack()
        {
            if (!Showing) return;
            if (m_reshaping)
            {
                // A reshape under way is stopped where it stands and rolled back from there.
                m_now.CopyTo(m_to, 0);
                m_reshaping = false;
            }
            m_direction = -1;
        }

        private static void Moved(Vector3[] a, Vector3[] b, out float mean, out float farthest)
        {
            float sum = 0f, most = 0f;
            for (int i = 0; i < a.Length; i++)
            {
                float d = (a[i] - b[i]).magnitude;
                sum += d;
                most = Mathf.Max(most, d);
            }
            // The arrays are expected to be of equal length and non-empty; an empty sheet gives
            // NaN.
            mean = sum / a.Length;
            farthest = most;
        }

        private void Animate(MeshRenderer look)
        {
            if (!Showing)
            {
                if (m_object.activeSelf) m_object.SetActive(false);
                return;
            }

            // The look of the bed's own renderer is copied.
            if (m_renderer.sharedMaterial != look.sharedMaterial)
            {
                m_renderer.sharedMaterial = look.sharedMaterial;
                m_renderer.shadowCastingMode = look.shadowCastingMode;
                m_renderer.receiveShadows = look.receiveShadows;
                m_object.layer = look.gameObject.layer;
            }
            if (!m_object.activeSelf) m_object.SetActive(true);

            if (m_direction != 0)
            {
                // Going back, progress at exactly Gather already counts as gathering, so the last
                // stretch uses the return time.
                bool gathering = m_progress < Gather || (m_direction < 0 && m_progress <= Gather);
                float aim = m_direction > 0 ? (gathering ? GatherTime : UnrollTime) : (gathering ? ReturnTime : RollUpTime);
                // Each phase moves progress by its own share, Gather or 1 - Gather, in its time:
                // 0.25 in 0.35 s out, 0.75 in 1.1 s unroll.
                float rate = gathering ? Gather : 1f - Gather;
                m_progress = Mathf.Clamp01(m_progress + m_direction * Time.deltaTime * rate / (aim * Slow));
                Pose();
                Write(first: false, null, null);
                if (m_direction > 0 && m_progress >= 1f) m_direction = 0;
                else if (m_direction < 0 && m_progress <= 0f)
                {
                    m_direction = 0;
                    m_object.SetActive(false);
                }
            }
            else if (m_reshaping)
            {
                m_t = Mathf.Min(1f, m_t + Time.deltaTime / ReshapeTime);
                float k = Mathf.SmoothStep(0f, 1f, m_t);
                for (int i = 0; i < m_now.Length; i++)
                {
                    m_now[i] = Vector3.LerpUnclamped(m_from[i], m_to[i], k);
                }
                Write(first: false, null, null);
                if (m_t >= 1f) m_reshaping = false;
            }
        }

        // The shape the blanket has at this instant: first lifted from the bed's fur into its
        // rolled form, then unrolled to where the drape puts it.
        private void Pose()
        {
            float head = (m_sheet.MaxZ - m_sheet.MinZ) * m_rollStretch;
            float roll = Mathf.Min(RollStart, head);

            if (m_progress <= Gather)
            {
                float draw = m_progress / Gather;
                float k = Mathf.SmoothStep(0f, 1f, draw);
                // The lift rises to 0.2 m halfway through gathering and is 0 at both ends.
                Vector3 lift = Vector3.up * (Mathf.Sin(draw * Mathf.PI) * LiftHeight);
                Drape.Roll(m_sheet, m_rollShape, m_rollCover, m_rollStretch, m_to, roll, m_rolled);
                for (int i = 0; i < m_now.Length; i++)
                {
                    m_now[i] = Vector3.LerpUnclamped(m_sheet.Rest[i], m_rolled[i], k) + lift;
                }
                return;
            }

            float k2 = Mathf.SmoothStep(0f, 1f, (m_progress - Gather) / (1f - Gather));
            // After gathering, the unrolled length grows from `roll` to the full stretched length
            // `head`.
            Drape.Roll(m_sheet, m_rollShape, m_rollCover, m_rollStretch, m_to, roll + (head - roll) * k2, m_now);
        }

        /// <summary>Back where it started, for when the half is in no one's bed.</summary>
        public void Rest()
        {
            m_measure?.Cancel();
            m_measure = null;
            m_wanted = false;
            m_player = null;
            if (Showing)
            {
                m_progress = 0f;
                m_direction = 0;
                m_reshaping = false;
                m_sheet.Rest.CopyTo(m_now, 0);
                Write(first: false, null, null);
                m_object.SetActive(false);
            }
        }

        // Writes the top from the current pose, with normals from its triangles, and the
        // underside as its copy lowered a little, with reversed normals.
        private void Write(bool first, Vector2[] uv, int[] triangles)
        {
            int n = m_now.Length;
            for (int v = 0; v < n; v++) m_normals[v] = Vector3.zero;
            int[] t = m_sheet.Triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 face = Vector3.Cross(m_now[b] - m_now[a], m_now[c] - m_now[a]);
                m_normals[a] += face; m_normals[b] += face; m_normals[c] += face;
            }
            for (int v = 0; v < n; v++)
            {
                // A vertex whose faces cancel or have no area gets a straight-up normal rather
                // than a zero one.
                Vector3 up = m_normals[v].sqrMagnitude > 1e-12f ? m_normals[v].normalized : Vector3.up;
                m_normals[v] = up;
                m_normals[n + v] = -up;
                m_vertices[v] = m_now[v];
                m_vertices[n + v] = m_now[v] - up * Underside;
            }
            m_mesh.vertices = m_vertices;
            m_mesh.normals = m_normals;
            if (first)
            {
                m_mesh.uv = uv;
                // UVs and triangles are set once; later writes change only positions and normals.
                m_mesh.triangles = triangles;
            }
            m_mesh.RecalculateTangents();
            m_mesh.RecalculateBounds();
        }

        public void Destroy(bool now)
        {
            m_measure?.Cancel();
            m_measure = null;
            if (now)
            {
                if (m_object != null) UnityEngine.Object.DestroyImmediate(m_object);
                // The mesh is created by this blanket and owned by it, so it is destroyed with the
                // object.
                UnityEngine.Object.DestroyImmediate(m_mesh);
            }
            else
            {
                if (m_object != null) UnityEngine.Object.Destroy(m_object);
                UnityEngine.Object.Destroy(m_mesh);
            }
        }

        public override string ToString()
        {
            return $"side {m_side + 1}'s fur: {State}{(m_player != null ? ", over " + m_player.GetPlayerName() : m_wanted ? ", over nobody (forced)" : "")}" +
                (Showing ? $", chest at z {TopZ:F2}, stretched {Stretch:F2}{(Reshaped.Length > 0 ? ", " + Reshaped : "")}" : "");
        }

        /// <summary>What the blanket is doing just now, for the log.</summary>
        public string State
        {
            get
            {
                if (m_direction > 0) return $"coming out ({m_progress:P0})";
                if (m_direction < 0) return $"going back ({m_progress:P0})";
                if (!Showing) return "in (the bed's fur)";
                return m_reshaping ? "reshaping" : "out";
            }
        }

        /// <summary>The player this blanket is laid over, or null.</summary>
        public Player Sleeper => m_player;

        public Field Shape => m_shape;
        public Field Body => m_body;
        public Vector3[] Now => m_now;
        public Sheet Sheet => m_sheet;
    }
}
