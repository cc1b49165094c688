// Stand-in for Unity's rendering side (meshes, renderers, materials, lights, particle systems,
// cameras, the screen, the graphics device and its readbacks) and its Animator: nothing is drawn
// or animated; each object holds the values the plugin reads and sets, and a mesh keeps its
// vertices and triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }

    public partial class Material
    {
        public Texture mainTexture { get; set; }
    }

    public partial class Mesh
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        // Stand-in: the engine's "Read/Write enabled" import setting; a test may turn it off.
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public int[] triangles { get => m_subMeshes.SelectMany(t => t).ToArray(); set { m_subMeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set { while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]); m_subMeshes.RemoveRange(value, m_subMeshes.Count - value); }
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            m_subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_vertices); }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty body, unlike Unity, which computes the tangents from the normals and UVs; the mesh
        /// here keeps no tangents at all.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// Empty body; in Unity this only hints that the mesh buffers will change often, so nothing
        /// observable is lost.
        /// </summary>
        public void MarkDynamic() { }
        internal override Object Clone(Transform parent)
        {
            var copy = (Mesh)MemberwiseClone();
            copy.m_subMeshes = m_subMeshes.ToList();
            copy.m_destroyed = false;
            return copy;
        }
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, where reading mesh gives the filter its own copy of the shared mesh on
        /// first access, this returns the shared mesh itself, so edits through it reach every
        /// filter that shares it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Drawn while enabled and active: there is no view to fall out of.
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        protected virtual Mesh DrawnMesh => null;
        // The world box of the mesh it draws.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var world = new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.zero);
                foreach (Vector3 corner in mesh.bounds.Corners()) world.Encapsulate(transform.TransformPoint(corner));
                return world;
            }
        }
    }

    public partial class MeshRenderer
    {
        protected override Mesh DrawnMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
    }

    public partial class SkinnedMeshRenderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        protected override Mesh DrawnMesh => sharedMesh;
        // There is no skinning: the baked mesh is the shared mesh as it is, scaled by the
        // renderer's scale when asked.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Vector3 scale = useScale ? transform.lossyScale : Vector3.one;
            mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            mesh.triangles = sharedMesh.triangles;
        }
        // The drawn vertices (three floats a vertex), once the renderer is drawn with a target
        // that may be copied back.
        public GraphicsBuffer GetVertexBuffer()
        {
            if (sharedMesh == null || !isVisible || (vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0) return null;
            return new GraphicsBuffer(sharedMesh.vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray());
        }
    }

    public partial class GraphicsBuffer
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        internal readonly float[] Data;
        internal GraphicsBuffer(float[] data) => Data = data;
    }

    public partial class Light
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public partial class ParticleSystem
    {
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private float m_startSizeMultiplier = 1f;
        private int m_maxParticles = 1000;
        private bool m_emitting = true;
        private float m_rateOverTime = 10f, m_rateOverDistance;
        private Burst[] m_bursts = new Burst[0];
        public bool isPlaying { get; private set; } = true;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// Only this system starts playing, unlike Unity, whose Play() also plays the child systems
        /// by default.
        /// </summary>
        public void Play() => isPlaying = true;
        /// <summary>
        /// stopBehavior is ignored: there are no particles to clear or let run out, so both choices
        /// only set isPlaying to false.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                system.isPlaying = false;
        }

        // Modules write through to their system, as Unity's do.
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) => m_system = system;
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
            public float startSizeMultiplier { get => m_system.m_startSizeMultiplier; set => m_system.m_startSizeMultiplier = value; }
            public int maxParticles { get => m_system.m_maxParticles; set => m_system.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) => m_system = system;
            public bool enabled { get => m_system.m_emitting; set => m_system.m_emitting = value; }
            public float rateOverTimeMultiplier { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => m_system.m_rateOverDistance; set => m_system.m_rateOverDistance = value; }
            public int burstCount { get => m_system.m_bursts.Length; set => Array.Resize(ref m_system.m_bursts, value); }
            public Burst GetBurst(int index) => m_system.m_bursts[index];
            public void SetBurst(int index, Burst burst) => m_system.m_bursts[index] = burst;
        }

        public struct Burst
        {
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (ParticleSystem)base.CopyFor(owner);
            copy.m_bursts = (Burst[])m_bursts.Clone();
            return copy;
        }
    }

    public partial class ParticleSystemForceField
    {
        public float endRange { get; set; } = 5f;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public partial class Animator
    {
        // Stand-in: the controller's layers, their states (by hash, with their tag hash) and its
        // parameters, as a test sets them up.
        public List<string> Layers { get; } = new List<string> { "Base Layer" };
        public Dictionary<(int Layer, int State), int> StateTags { get; } = new Dictionary<(int, int), int>();
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        private readonly Dictionary<int, AnimatorStateInfo> m_current = new Dictionary<int, AnimatorStateInfo>();
        private readonly Dictionary<int, AnimatorStateInfo> m_next = new Dictionary<int, AnimatorStateInfo>();
        private readonly HashSet<int> m_triggers = new HashSet<int>();

        // A stable hash of the name (FNV-1a), the same in every run.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }
        public int layerCount => Layers.Count;
        public int GetLayerIndex(string layerName) => Layers.IndexOf(layerName);
        public bool HasState(int layerIndex, int stateID) => StateTags.ContainsKey((layerIndex, stateID));
        public bool IsInTransition(int layerIndex) => m_next.ContainsKey(layerIndex);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_current.TryGetValue(layerIndex, out var s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_next.TryGetValue(layerIndex, out var s) ? s : default;
        /// <summary>
        /// Triggers are only stored, never consumed: unlike Unity, setting one starts no
        /// transition, and a layer changes state only through Play or CrossFadeInFixedTime.
        /// </summary>
        public void SetTrigger(int id) => m_triggers.Add(id);
        public void ResetTrigger(int id) => m_triggers.Remove(id);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_next.Remove(layer);
            m_current[layer] = new AnimatorStateInfo { fullPathHash = stateNameHash, tagHash = StateTags.TryGetValue((layer, stateNameHash), out int tag) ? tag : 0, normalizedTime = normalizedTime };
        }
        // No blending: the layer is in the new state at once.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => Play(stateHashName, layer, 0f);
    }

    public partial class Camera
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        private float Focal => pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        // A perspective view along the camera's forward; z is the depth in front of it.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = transform.InverseTransformDirection(position - transform.position);
            float f = v.z != 0f ? Focal / v.z : 0f;
            return new Vector3(pixelWidth * 0.5f + v.x * f, pixelHeight * 0.5f + v.y * f, v.z);
        }
        public Ray ScreenPointToRay(Vector3 pos) => new Ray(transform.position,
            transform.TransformDirection(new Vector3((pos.x - pixelWidth * 0.5f) / Focal, (pos.y - pixelHeight * 0.5f) / Focal, 1f)));
    }

    public static partial class Screen
    {
        /// <summary>
        /// Settable here so a test can pick the screen size, unlike Unity, where width and height
        /// are read-only and come from the actual display or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class SystemInfo
    {
        // Stand-in: a test sets Null to be a server without graphics.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
        /// <summary>
        /// Settable and true by default, unlike Unity, where this is read-only and reported by the
        /// graphics device.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // The answer comes in the next frame.
    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(src.Data);
            Host.After(0, () => callback?.Invoke(request));
            return request;
        }
    }

    public partial struct AsyncGPUReadbackRequest
    {
        private readonly float[] m_data;
        internal AsyncGPUReadbackRequest(float[] data) => m_data = data;
        public bool hasError => m_data == null;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<float, T>(m_data).ToArray());
    }
}

namespace UnityEngine.AI
{
    public partial struct NavMeshDataInstance
    {
        // Stand-in: whether the navigation data is loaded; a tile's owner sets it.
        public bool valid { get; set; }
    }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T>
    {
        private readonly T[] m_items;
        public NativeArray(T[] array) => m_items = array;
        public int Length => m_items?.Length ?? 0;
        /// <summary>
        /// Read-only here, unlike Unity's NativeArray, whose indexer can also be written.
        /// </summary>
        public T this[int index] => m_items[index];
    }
}
