using UnityEngine;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// A height grid over the bed's X/Z plane, in bed space: each cell holds the highest point
    /// marked on it.  The bed's top, a sleeper's body and the surface a blanket drapes over are
    /// all kept this way.
    /// </summary>
    internal sealed class Field
    {
        public readonly float[] H;

        // The grid's corner at the lowest X and Z, the cells' size, and how many there are.
        private readonly float m_minX, m_minZ;
        internal readonly float Cell;
        internal readonly int Nx, Nz;

        internal Field(float minX, float minZ, float cell, int nx, int nz)
        {
            m_minX = minX;
            m_minZ = minZ;
            Cell = cell;
            Nx = nx;
            Nz = nz;
            H = new float[nx * nz];
        }

        /// <summary>A new grid over the same cells as `like`, its heights at 0.</summary>
        public Field(Field like) : this(like.m_minX, like.m_minZ, like.Cell, like.Nx, like.Nz)
        {
        }

        public void Fill(float height)
        {
            for (int k = 0; k < H.Length; k++) H[k] = height;
        }

        public void CopyFrom(Field other) => other.H.CopyTo(H, 0);

        // The centre of column i and of row j.
        internal float X(int i) => m_minX + (i + 0.5f) * Cell;
        private float Z(int j) => m_minZ + (j + 0.5f) * Cell;

        /// <summary>
        /// The height at a point, blended from the four nearest cells; points off the grid take
        /// its edge.
        /// </summary>
        internal float At(float x, float z)
        {
            float u = Mathf.Clamp((x - m_minX) / Cell - 0.5f, 0f, Nx - 1);
            float v = Mathf.Clamp((z - m_minZ) / Cell - 0.5f, 0f, Nz - 1);
            int i = Mathf.Min((int)u, Nx - 2), j = Mathf.Min((int)v, Nz - 2);
            float fu = u - i, fv = v - j;
            float near = Mathf.LerpUnclamped(H[j * Nx + i], H[j * Nx + i + 1], fu);
            float far = Mathf.LerpUnclamped(H[(j + 1) * Nx + i], H[(j + 1) * Nx + i + 1], fu);
            return Mathf.LerpUnclamped(near, far, fv);
        }

        private void Raise(int i, int j, float height)
        {
            if (i < 0 || j < 0 || i >= Nx || j >= Nz) return;
            int k = j * Nx + i;
            if (height > H[k]) H[k] = height;
        }

        private int Column(float x) => Mathf.FloorToInt((x - m_minX) / Cell);
        private int Row(float z) => Mathf.FloorToInt((z - m_minZ) / Cell);

        /// <summary>Raises every cell whose centre lies within the box to the box's top.</summary>
        public void Box(Vector3 min, Vector3 max)
        {
            for (int j = Mathf.Max(0, Row(min.z)); j <= Mathf.Min(Nz - 1, Row(max.z)); j++)
            {
                for (int i = Mathf.Max(0, Column(min.x)); i <= Mathf.Min(Nx - 1, Column(max.x)); i++)
                {
                    if (X(i) >= min.x && X(i) <= max.x && Z(j) >= min.z && Z(j) <= max.z) Raise(i, j, max.y);
                }
            }
        }

        /// <summary>Raises the point's cell, and those up to `reach` cells around it, to its height.</summary>
        public void Point(Vector3 p, int reach)
        {
            int ci = Column(p.x), cj = Row(p.z);
            for (int j = cj - reach; j <= cj + reach; j++)
            {
                for (int i = ci - reach; i <= ci + reach; i++) Raise(i, j, p.y);
            }
        }

        /// <summary>Raises the cells under a capsule from a to b of radius r to its top.</summary>
        public void Capsule(Vector3 a, Vector3 b, float r)
        {
            Vector3 min = Vector3.Min(a, b), max = Vector3.Max(a, b);
            var along = new Vector2(b.x - a.x, b.z - a.z);
            for (int j = Mathf.Max(0, Row(min.z - r)); j <= Mathf.Min(Nz - 1, Row(max.z + r)); j++)
            {
                for (int i = Mathf.Max(0, Column(min.x - r)); i <= Mathf.Min(Nx - 1, Column(max.x + r)); i++)
                {
                    // The nearest point of the axis, seen from above, carries the height.
                    var q = new Vector2(X(i) - a.x, Z(j) - a.z);
                    float t = along.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(q, along) / along.sqrMagnitude) : 0f;
                    float d2 = (q - along * t).sqrMagnitude;
                    if (d2 < r * r) Raise(i, j, a.y + (b.y - a.y) * t + Mathf.Sqrt(r * r - d2));
                }
            }
        }

        /// <summary>Raises the cells under a triangle to its surface there.</summary>
        public void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Twice the triangle's area seen from above; an upright one covers no cell.
            float area = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
            if (Mathf.Abs(area) < 1e-8f) return;
            Vector3 min = Vector3.Min(a, Vector3.Min(b, c)), max = Vector3.Max(a, Vector3.Max(b, c));
            for (int j = Mathf.Max(0, Row(min.z)); j <= Mathf.Min(Nz - 1, Row(max.z)); j++)
            {
                for (int i = Mathf.Max(0, Column(min.x)); i <= Mathf.Min(Nx - 1, Column(max.x)); i++)
                {
                    float x = X(i), z = Z(j);
                    float wb = ((x - a.x) * (c.z - a.z) - (c.x - a.x) * (z - a.z)) / area;
                    float wc = ((b.x - a.x) * (z - a.z) - (x - a.x) * (b.z - a.z)) / area;
                    if (wb < 0f || wc < 0f || wb + wc > 1f) continue;
                    Raise(i, j, a.y + (b.y - a.y) * wb + (c.y - a.y) * wc);
                }
            }
        }
    }
}
