using System.Collections.Generic;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// The double bed's mesh read into its separate pieces, with the two furs found among them:
    /// a flat piece on each half, the one the mirror of the other, the highest such pair.
    /// </summary>
    internal sealed class BedParts
    {
        // A fur is at least this wide and long, and less than half as thick as it is long.
        private const float FurWidth = 0.3f;
        private const float FurLength = 0.5f;
        // How far the two furs may differ in place and size and still count as a pair.
        private const float Mirror = 0.1f;

        public readonly List<Part> Parts = new List<Part>();
        public int Fur1;        // the first half's fur, at -x
        public int Fur2;        // the second half's, at +x

        public static BedParts Read(Vector3[] verts, int[] tris, out string reason)
        {
            // Points at the same place are one point, so seams in the uvs don't split a piece.
            var first = new Dictionary<Vector3, int>();
            var root = new int[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                if (!first.TryGetValue(verts[v], out root[v])) first[verts[v]] = root[v] = v;
            }
            for (int t = 0; t < tris.Length; t += 3)
            {
                Join(root, tris[t], tris[t + 1]);
                Join(root, tris[t], tris[t + 2]);
            }

            var parts = new BedParts();
            var byRoot = new Dictionary<int, Part>();
            for (int t = 0; t < tris.Length / 3; t++)
            {
                int r = Find(root, tris[t * 3]);
                if (!byRoot.TryGetValue(r, out Part part))
                {
                    byRoot[r] = part = new Part();
                    parts.Parts.Add(part);
                }
                part.Triangles.Add(t);
                for (int k = 0; k < 3; k++)
                {
                    part.Min = Vector3.Min(part.Min, verts[tris[t * 3 + k]]);
                    part.Max = Vector3.Max(part.Max, verts[tris[t * 3 + k]]);
                }
            }

            parts.Fur1 = parts.Fur2 = -1;
            for (int a = 0; a < parts.Parts.Count; a++)
            {
                for (int b = 0; b < parts.Parts.Count; b++)
                {
                    Part left = parts.Parts[a], right = parts.Parts[b];
                    if (!Flat(left) || !Flat(right) || left.Centre.x >= 0f || right.Centre.x <= 0f) continue;
                    Vector3 mirrored = new Vector3(-right.Centre.x, right.Centre.y, right.Centre.z);
                    if ((left.Centre - mirrored).magnitude > Mirror || (left.Size - right.Size).magnitude > Mirror) continue;
                    if (parts.Fur1 < 0 || left.Max.y > parts.Parts[parts.Fur1].Max.y)
                    {
                        parts.Fur1 = a;
                        parts.Fur2 = b;
                    }
                }
            }
            if (parts.Fur1 < 0)
            {
                reason = $"no two matching furs among its {parts.Parts.Count} pieces";
                return null;
            }
            reason = null;
            return parts;
        }

        private static bool Flat(Part part)
        {
            Vector3 size = part.Size;
            return size.x >= FurWidth && size.z >= FurLength && size.y < size.z * 0.5f;
        }

        private static int Find(int[] root, int v)
        {
            while (root[v] != v) v = root[v] = root[root[v]];
            return v;
        }

        private static void Join(int[] root, int a, int b) => root[Find(root, a)] = Find(root, b);

        /// <summary>The mesh's triangle list without the triangles of the furs asked for.</summary>
        public int[] TrianglesWithout(int[] tris, bool noFur1, bool noFur2)
        {
            var skip = new bool[tris.Length / 3];
            if (noFur1) foreach (int t in Parts[Fur1].Triangles) skip[t] = true;
            if (noFur2) foreach (int t in Parts[Fur2].Triangles) skip[t] = true;
            var kept = new List<int>(tris.Length);
            for (int t = 0; t < skip.Length; t++)
            {
                if (!skip[t]) kept.AddRange(new[] { tris[t * 3], tris[t * 3 + 1], tris[t * 3 + 2] });
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Raises the field to the top of the bed under the furs: every triangle but the furs'
        /// own, since the blankets take their place.
        /// </summary>
        public void Ground(Vector3[] verts, int[] tris, Field field)
        {
            int[] bed = TrianglesWithout(tris, true, true);
            for (int t = 0; t < bed.Length; t += 3) field.Triangle(verts[bed[t]], verts[bed[t + 1]], verts[bed[t + 2]]);
        }
    }
}
