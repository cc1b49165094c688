// Stand-in for the game's dragon bed piece (piece_bed02) and its model, which can't be had here:
// a plain mesh with a frame, a headboard at the head end (-z) and a flat fur over each half of
// the bed, on a piece that carries the bed, its wear and its network view like the game's.
using System.Collections.Generic;
using UnityEngine;

public static class DragonBed
{
    public const string Name = "piece_bed02";

    private static readonly List<Vector3> s_vertices = new List<Vector3>();
    private static readonly List<int> s_triangles = new List<int>();

    /// <summary>The piece, built where it stands and woken as the game wakes a placed one.</summary>
    public static GameObject Create(Vector3 position, Quaternion rotation)
    {
        var piece = new GameObject(Name);
        piece.SetActive(false);
        piece.transform.SetPositionAndRotation(position, rotation);
        piece.AddComponent<ZNetView>();
        BoxCollider box = piece.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.25f, 0.1f);
        box.size = new Vector3(2.2f, 0.5f, 2.8f);

        var look = new GameObject("new");
        look.transform.SetParent(piece.transform, false);
        look.AddComponent<MeshFilter>().sharedMesh = Model();
        look.AddComponent<MeshRenderer>();
        WearNTear wear = piece.AddComponent<WearNTear>();
        wear.m_new = wear.m_worn = look;

        var spawn = new GameObject("spawnpoint");
        spawn.transform.SetParent(piece.transform, false);
        spawn.transform.localPosition = new Vector3(0f, 0.55f, 0f);
        piece.AddComponent<Bed>().m_spawnPoint = spawn.transform;

        piece.SetActive(true);
        return piece;
    }

    // The bed is 2.2 m wide and runs from its head end at z -1.3 to its foot end at z 1.5; each
    // fur lies 5 cm over the mattress on its own half.
    private static Mesh Model()
    {
        s_vertices.Clear();
        s_triangles.Clear();
        Box(new Vector3(-1.1f, 0f, -1.2f), new Vector3(1.1f, 0.45f, 1.5f));
        Box(new Vector3(-1.1f, 0f, -1.3f), new Vector3(1.1f, 1.2f, -1.2f));
        Fur(-1.05f, -0.05f);
        Fur(0.05f, 1.05f);
        var uv = new Vector2[s_vertices.Count];
        for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(s_vertices[i].x, s_vertices[i].z);
        return new Mesh { name = Name, vertices = s_vertices.ToArray(), uv = uv, triangles = s_triangles.ToArray() };
    }

    // Its top and four sides, each side wound to face out.
    private static void Box(Vector3 lo, Vector3 hi)
    {
        Quad(new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(hi.x, hi.y, lo.z));
        Quad(new Vector3(lo.x, lo.y, lo.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, lo.y, lo.z));
        Quad(new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(lo.x, lo.y, hi.z));
        Quad(new Vector3(lo.x, lo.y, hi.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, lo.y, lo.z));
        Quad(new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(hi.x, lo.y, hi.z));
    }

    private static void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int n = s_vertices.Count;
        s_vertices.AddRange(new[] { a, b, c, d });
        s_triangles.AddRange(new[] { n, n + 1, n + 2, n, n + 2, n + 3 });
    }

    // A flat fur in two by four quads that share their corners, so it is one piece.
    private static void Fur(float x0, float x1)
    {
        int n = s_vertices.Count;
        for (int i = 0; i <= 2; i++)
        {
            for (int j = 0; j <= 4; j++) s_vertices.Add(new Vector3(x0 + (x1 - x0) * i / 2f, 0.5f, -0.3f + 1.75f * j / 4f));
        }
        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                int a = n + i * 5 + j;
                s_triangles.AddRange(new[] { a, a + 1, a + 6, a, a + 6, a + 5 });
            }
        }
    }
}
