using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvleNo.DoubleBed
{
    /// <summary>
    /// The models read out of the double bed's meshes, the blanket sheets cut from them, and the
    /// bed's meshes with one or both furs left out.
    /// </summary>
    internal static class Blankets
    {
        public const string ObjectName = "DoubleBed_blanket";

        // Drawn while the camera is within this of the bed.
        public const float SeenWithin = 40f;

        /// <summary>
        /// Where the cover's foot edge lies along the bed, shared by both sides.
        /// </summary>
        public const float FootZ = 1.4f;

        // How far each cover sits outward of its own side's spawn point.
        public const float Outward = 0.08f;

        /// <summary>
        /// How many times finer than the fur's own triangles the sheets are cut.
        /// </summary>
        private const int Finer = 3;

        public static bool Drawn
        {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        public static void Wake(Bed bed)
        {
            // Only the first side's bed gets the component, so one double bed drives both
            // blankets; a headless server draws nothing and gets none, and a bed already woken is
            // left as it is.
            if (!(Drawn && !BedSides.IsSecond(bed)
                  && BedSides.SecondSide(bed.gameObject) != null
                  && Access.BedView(bed) != null && Access.BedView(bed).GetZDO() != null
                  && !bed.TryGetComponent(out BedBlankets _)))
            {
                return;
            }
            bed.gameObject.AddComponent<BedBlankets>();
        }

        public static void Install()
        {
            // Beds placed before the feature came on are woken here; ones made later go through
            // Wake one by one.
            foreach (Bed bed in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                if (bed != null) Wake(bed);
            }
        }

        public static void Uninstall()
        {
            // Inactive beds are included so that every bed gets its own meshes back before its
            // component goes.
            foreach (BedBlankets blankets in UnityEngine.Object
                     .FindObjectsByType<BedBlankets>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Restore has to come first, while the component still holds its filters and
                // blankets.
                blankets.Restore();
                UnityEngine.Object.DestroyImmediate(blankets);
            }
            // The fur-less meshes are made here and owned here, so they are destroyed here; the
            // originals belong to the game.
            foreach (Model model in s_models.Values)
            {
                foreach (Mesh mesh in model.Without)
                {
                    if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                }
            }
            s_models.Clear();
            s_originals.Clear();
            s_unknown.Clear();
            Measure.Uninstall();
        }

        // -- the meshes -----------------------------------------------------------------------

        // One of the bed's meshes, read into its parts.
        internal sealed class Model
        {
            public Mesh Original;
            public BedParts Parts;
            public int[] Triangles;

            public Sheet[] Sheets;    // the blankets' shape, one per half, made once
            public Field Ground;      // how high the bed runs under the blankets

            // Indexed by which furs it hides; index 0 stays empty, the bed's own mesh is used instead.
            public readonly Mesh[] Without = new Mesh[4];
        }

        private static readonly Dictionary<Mesh, Model> s_models = new Dictionary<Mesh, Model>();
        private static readonly Dictionary<Mesh, Mesh> s_originals = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Meshes that could not be read are remembered so that they warn once and are not read
        /// again.
        /// </summary>
        private static readonly HashSet<Mesh> s_unknown = new HashSet<Mesh>();

        /// <summary>
        /// A mesh that is not one of the fur-less copies comes back as it is.
        /// </summary>
        public static Mesh OriginalOf(Mesh mesh) => mesh != null && s_originals.TryGetValue(mesh, out Mesh original) ? original : mesh;

        public static Model ModelOf(Mesh original)
        {
            // A mesh already found unreadable gives null at once, with no second warning.
            if (original == null || s_unknown.Contains(original)) return null;
            if (s_models.TryGetValue(original, out Model model)) return model;

            string reason;
            if (!original.isReadable)
            {
                reason = "its mesh cannot be read";
            }
            else if (original.subMeshCount != 1)
            {
                // The furs are cut out of triangle list 0 alone, so a mesh with any other number
                // of lists is refused.
                reason = $"{original.subMeshCount} submeshes";
            }
            else
            {
                int[] triangles = original.triangles;
                if (BedParts.Read(original.vertices, triangles, out reason) is BedParts parts)
                {
                    s_models[original] = model = new Model { Original = original, Parts = parts, Triangles = triangles };
                    return model;
                }
            }

            s_unknown.Add(original);
            Plugin.Log.LogWarning("No blankets on the dragon bed's mesh '" + original.name + "': " + reason
                                  + ". The bed works as before.");
            return null;
        }

        // The bed's mesh with the first half's fur (bit one of `mask`) and/or the second half's
        // (bit two) left out; with neither, the bed's own mesh.
        public static Mesh Without(Model model, int mask)
        {
            if (mask == 0) return model.Original;

            Mesh mesh = model.Without[mask];
            if (mesh == null)
            {
                // A copy keeps the vertices and uvs of the original and only drops triangles, so a
                // mask of 3 (binary 11) loses both furs.
                mesh = UnityEngine.Object.Instantiate(model.Original);
                mesh.name = model.Original.name + "_" + ObjectName + mask;
                mesh.SetTriangles(model.Parts.TrianglesWithout(model.Triangles, (mask & 1) != 0, (mask & 2) != 0), 0, false);
                model.Without[mask] = mesh;
                // A filter already holding a copy can lead ModelOf back to the same model through
                // OriginalOf.
                s_originals[mesh] = model.Original;     // so the bed's original can be found from it
            }
            return mesh;
        }

        // Cuts the two blanket sheets out of the model's furs and fills its ground field, once.
        public static bool Cloth(Model model)
        {
            // Sheets and ground are shared by every bed on this mesh, so they are cut once.
            if (model.Sheets != null) return true;

            Vector3[] vertices = model.Original.vertices;
            Vector2[] uv = model.Original.uv;
            // A model without one uv per vertex is left alone.
            if (uv == null || uv.Length != vertices.Length) return false;

            BedParts parts = model.Parts;
            model.Sheets = new[]
            {
                Sheet.From(vertices, uv, model.Triangles, parts.Parts[parts.Fur1], Finer),
                Sheet.From(vertices, uv, model.Triangles, parts.Parts[parts.Fur2], Finer),
            };
            model.Ground = Drape.NewField();
            // Cells the bed's triangles never reach stay at height 0.
            model.Ground.Fill(0f);
            parts.Ground(vertices, model.Triangles, model.Ground);
            return true;
        }
    }
}
