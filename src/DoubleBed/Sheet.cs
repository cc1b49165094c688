using System.Collections.Generic;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// A blanket's cloth: one fur of the bed's mesh cut out on its own, where it lies on the bed,
    /// with each of its triangles cut finer so the cloth can bend.
    /// </summary>
    internal sealed class Sheet
    {
        public Vector3[] Rest;      // where each point lies in the bed's fur
        public Vector2[] Uv;
        public int[] Triangles;
        public float MinZ, MaxZ;    // the sheet's ends along the bed

        /// <summary>
        /// Cuts the fur's triangles out of the mesh, each edge split into `finer` pieces; points
        /// on a shared edge are made once, so the sheet stays in one piece.
        /// </summary>
        public static Sheet From(Vector3[] vertices, Vector2[] uv, int[] triangles, Part fur, int finer)
        {
            var made = new Dictionary<(int, int, int, int, int, int), int>();
            var rest = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var grid = new int[finer + 1, finer + 1];

            foreach (int t in fur.Triangles)
            {
                int a = triangles[t * 3], b = triangles[t * 3 + 1], c = triangles[t * 3 + 2];
                // Point (i, j) lies i steps towards b and j towards c.
                for (int i = 0; i <= finer; i++)
                {
                    for (int j = 0; i + j <= finer; j++)
                    {
                        var corners = new List<(int Index, int Weight)> { (a, finer - i - j), (b, i), (c, j) };
                        corners.RemoveAll(w => w.Weight == 0);
                        corners.Sort();
                        while (corners.Count < 3) corners.Add((-1, 0));
                        var key = (corners[0].Index, corners[0].Weight, corners[1].Index, corners[1].Weight, corners[2].Index, corners[2].Weight);
                        if (!made.TryGetValue(key, out int index))
                        {
                            made[key] = index = rest.Count;
                            float wa = (float)(finer - i - j) / finer, wb = (float)i / finer, wc = (float)j / finer;
                            rest.Add(vertices[a] * wa + vertices[b] * wb + vertices[c] * wc);
                            uvs.Add(uv[a] * wa + uv[b] * wb + uv[c] * wc);
                        }
                        grid[i, j] = index;
                    }
                }
                for (int i = 0; i < finer; i++)
                {
                    for (int j = 0; i + j < finer; j++)
                    {
                        tris.AddRange(new[] { grid[i, j], grid[i + 1, j], grid[i, j + 1] });
                        if (i + j + 1 < finer) tris.AddRange(new[] { grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1] });
                    }
                }
            }

            var sheet = new Sheet { Rest = rest.ToArray(), Uv = uvs.ToArray(), Triangles = tris.ToArray(), MinZ = float.MaxValue, MaxZ = float.MinValue };
            foreach (Vector3 p in sheet.Rest)
            {
                sheet.MinZ = Mathf.Min(sheet.MinZ, p.z);
                sheet.MaxZ = Mathf.Max(sheet.MaxZ, p.z);
            }
            return sheet;
        }
    }
}
