// Stand-in for the Unity engine types the plugin names (physics, rendering, input, UI, TextMesh
// Pro, navigation, GPU readback): declarations only here; the members live in the other files of
// this folder. The engine itself can't be had here.
using System;

namespace UnityEngine
{
    public partial class Rigidbody : Component { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class Material : Object { }
    public partial class Light : Behaviour { }
    public partial struct LayerMask { }
    public static partial class Physics { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static partial class Input { }
    public static partial class Random { }
    public partial struct Color { }
    public partial class Gradient { }
    public partial struct GradientColorKey { }
    public partial struct GradientAlphaKey { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct RaycastHit { }
    public partial struct Ray { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class Collision { }
    public partial class ParticleSystem : Component { }
    public partial class ParticleSystemForceField : Behaviour { }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public partial class Animator : Behaviour { }
    public partial struct AnimatorStateInfo { }
    public partial class Camera : Behaviour { }
    public partial class Canvas : Behaviour { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class CanvasGroup : Behaviour { }
    public partial class RectTransform : Transform { }
    public static partial class RectTransformUtility { }
    public partial class Mesh : Object { }
    public partial class MeshFilter : Component { }
    public partial class GraphicsBuffer : IDisposable { public void Dispose() { } }
    public static partial class Screen { }
    public static partial class SystemInfo { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent { }
    public partial class UnityEvent<T0> { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Selectable : MonoBehaviour { }
    public partial class Button : Selectable { public class ButtonClickedEvent : Events.UnityEvent { } }
    public partial class Toggle : Selectable { public class ToggleEvent : Events.UnityEvent<bool> { } }
    public partial class LayoutElement : MonoBehaviour { }
    public abstract partial class LayoutGroup : MonoBehaviour { }
    public partial class Shadow : MonoBehaviour { }
    public partial class Outline : Shadow { }
    public partial class Mask : MonoBehaviour { }
    public partial class RectMask2D : MonoBehaviour { }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only four of Unity's device types are declared.
    /// </summary>
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public static partial class AsyncGPUReadback { }
    public partial struct AsyncGPUReadbackRequest { }
}

namespace UnityEngine.AI
{
    public partial struct NavMeshDataInstance { }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T> where T : struct { }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public partial class TMP_TextInfo { }
    public partial struct TMP_CharacterInfo { }
    /// <summary>
    /// Only nine of TextMesh Pro's alignment options are declared.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
}
