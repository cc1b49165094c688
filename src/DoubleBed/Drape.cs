using UnityEngine;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// Lays a blanket sheet over the bed and its sleeper: the surface it rests on, tucked in at
    /// the middle, the sheet laid along it from the chest to the foot edge, and the same sheet
    /// partly rolled up at the feet.
    /// </summary>
    internal static class Drape
    {
        // The grid under both halves of the bed, in bed space: wider and longer than the bed.
        private const float GridMinX = -1.6f, GridMinZ = -1.6f, GridCell = 0.05f;
        private const int GridX = 64, GridZ = 80;

        // A cloth falls away from the body this many metres per metre out, as far as Reach cells.
        private const float Fall = 1.5f;
        private const int Reach = 6;

        private const float TuckDepth = 0.08f;      // how far the tucked edge goes down
        private const float Above = 0.01f;          // the blanket lies this far over what is under it
        private const float RollRadius = 0.06f;     // the roll at the feet

        public static Field NewField() => new Field(GridMinX, GridMinZ, GridCell, GridX, GridZ);

        /// <summary>
        /// The surface to drape over: the bed under it, and the body with the cloth falling away
        /// from its sides.
        /// </summary>
        public static void Shape(Field under, Field body, Field shape, float[] scratch)
        {
            int nx = body.Nx, nz = body.Nz;
            float step = body.Cell * Fall;
            // The body spread along X into the scratch, then along Z into the shape.
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    float h = float.MinValue;
                    for (int d = -Reach; d <= Reach; d++)
                    {
                        if (i + d >= 0 && i + d < nx) h = Mathf.Max(h, body.H[j * nx + i + d] - Mathf.Abs(d) * step);
                    }
                    scratch[j * nx + i] = h;
                }
            }
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    float h = under.H[j * nx + i];
                    for (int d = -Reach; d <= Reach; d++)
                    {
                        if (j + d >= 0 && j + d < nz) h = Mathf.Max(h, scratch[(j + d) * nx + i] - Mathf.Abs(d) * step);
                    }
                    shape.H[j * nx + i] = h;
                }
            }
        }

        /// <summary>Lowers the surface past the cover's tuck line, so its edge goes down there.</summary>
        public static void Tuck(Field shape, Cover cover)
        {
            if (cover.TuckSide == 0) return;
            for (int i = 0; i < shape.Nx; i++)
            {
                if ((shape.X(i) - cover.TuckX) * cover.TuckSide <= 0f) continue;
                for (int j = 0; j < shape.Nz; j++) shape.H[j * shape.Nx + i] -= TuckDepth;
            }
        }

        /// <summary>
        /// Lays the sheet on the shape between the cover's TopZ and FootZ, centred on its CentreX
        /// and raised by its Lift; returns how far the sheet was stretched along the bed.
        /// </summary>
        public static float Lay(Sheet sheet, Field shape, Cover cover, Vector3[] laid)
        {
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (Vector3 v in sheet.Rest)
            {
                minX = Mathf.Min(minX, v.x);
                maxX = Mathf.Max(maxX, v.x);
            }
            float centre = (minX + maxX) * 0.5f;
            float stretch = (cover.FootZ - cover.TopZ) / (sheet.MaxZ - sheet.MinZ);
            for (int i = 0; i < laid.Length; i++)
            {
                Vector3 rest = sheet.Rest[i];
                float x = cover.CentreX + rest.x - centre;
                float z = cover.TopZ + (rest.z - sheet.MinZ) * stretch;
                laid[i] = new Vector3(x, shape.At(x, z) + Above + cover.Lift, z);
            }
            return stretch;
        }

        /// <summary>
        /// The laid sheet with only `unrolled` metres of it out from the foot edge; the rest is
        /// wound into a roll lying on the shape where the unrolled part ends.
        /// </summary>
        public static void Roll(Sheet sheet, Field shape, Cover cover, float stretch, Vector3[] laid, float unrolled, Vector3[] output)
        {
            float rollZ = cover.FootZ - unrolled;
            for (int i = 0; i < output.Length; i++)
            {
                // How far along the sheet this point lies from the foot edge.
                float along = (sheet.MaxZ - sheet.Rest[i].z) * stretch;
                if (along <= unrolled)
                {
                    output[i] = laid[i];
                    continue;
                }
                float angle = (along - unrolled) / RollRadius;
                float x = laid[i].x;
                float bottom = shape.At(x, rollZ) + Above + cover.Lift;
                output[i] = new Vector3(x, bottom + RollRadius * (1f - Mathf.Cos(angle)), rollZ - RollRadius * Mathf.Sin(angle));
            }
        }
    }
}
