// Stand-in for Unity's UI (RectTransform, Canvas, UnityEngine.UI, UnityEvent) and TextMesh Pro:
// no drawing and no layout engine. A RectTransform is a plain rectangle placed by its anchors,
// pivot, size and position inside its parent's rectangle; a screen-space canvas maps world
// units to screen pixels one to one; events call their listeners.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine
{
    public partial class RectTransform
    {
        public enum Axis { Horizontal, Vertical }
        private Vector2 m_anchoredPosition;
        private float m_z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;
        // Where the anchors put the pivot inside the parent, before anchoredPosition.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect r = ParentRect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(r.x + r.width * a.x, r.y + r.height * a.y);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorPoint + m_anchoredPosition; return new Vector3(p.x, p.y, m_z); }
            set { m_anchoredPosition = (Vector2)value - AnchorPoint; m_z = value.z; }
        }
        // The rectangle in its own space, the pivot at the origin.
        public Rect rect
        {
            get
            {
                Rect r = ParentRect;
                var size = new Vector2(r.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, r.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        // The lower-left and upper-right corners relative to their anchors.
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; m_anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; m_anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = sizeDelta;
            delta[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = delta;
        }
        // Bottom-left, top-left, top-right, bottom-right, in the world.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        internal override void CopyPose(Transform to)
        {
            base.CopyPose(to);
            if (!(to is RectTransform copy)) return;
            copy.anchorMin = anchorMin;
            copy.anchorMax = anchorMax;
            copy.pivot = pivot;
            copy.sizeDelta = sizeDelta;
            copy.m_anchoredPosition = m_anchoredPosition;
            copy.m_z = m_z;
        }
    }

    public static partial class RectTransformUtility
    {
        // With no camera (an overlay canvas) world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // Where the screen point's ray meets the rectangle's plane, in the rectangle's space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -1000f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1E-06f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }
    }

    public partial class Canvas
    {
        private RenderMode m_renderMode;
        private float m_scaleFactor = 1f;
        public Camera worldCamera { get; set; }
        // A root screen-space canvas covers the screen: setting its mode or scale lays its
        // RectTransform over the screen, as the engine does each frame.
        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; Fit(); } }
        public float scaleFactor { get => m_scaleFactor; set { m_scaleFactor = value; Fit(); } }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }
        public Rect pixelRect => renderMode == RenderMode.WorldSpace && transform is RectTransform rt
            ? new Rect(rt.rect.position, rt.rect.size) : new Rect(0f, 0f, Screen.width, Screen.height);
        /// <summary>
        /// For any screen-space mode, this stub centres the canvas on the screen's pixel midpoint.
        /// Unity instead places a screen-space-camera canvas in front of its camera, at the
        /// canvas's plane distance.
        /// </summary>
        private void Fit()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height) / scaleFactor;
            rt.localScale = Vector3.one * scaleFactor;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public partial class CanvasGroup
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent
    {
        internal List<UnityAction> Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in Listeners.ToList()) call(); }
    }

    public partial class UnityEvent<T0>
    {
        internal List<UnityAction<T0>> Listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Listeners.ToList()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class Text
    {
        public string text { get; set; } = "";
    }

    public partial class Selectable
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Button
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        // A copy gets its own event holding the same listeners, as Unity copies saved listeners.
        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Button)base.CopyFor(owner);
            copy.onClick = new ButtonClickedEvent { Listeners = onClick.Listeners.ToList() };
            return copy;
        }
    }

    public partial class Toggle
    {
        private bool m_isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn
        {
            get => m_isOn;
            set { if (m_isOn == value) return; m_isOn = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Toggle)base.CopyFor(owner);
            copy.onValueChanged = new ToggleEvent { Listeners = onValueChanged.Listeners.ToList() };
            return copy;
        }
    }

    public partial class LayoutElement
    {
        public bool ignoreLayout { get; set; }
    }

    public partial class Shadow
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_FontAsset
    {
        public Texture2D atlasTexture { get; set; }
        public Material material { get; set; }
    }

    public partial struct TMP_CharacterInfo
    {
        public char character;
        public TMP_FontAsset fontAsset;
        public Material material;
    }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public partial class TMP_Text
    {
        /// <summary>
        /// Any text between angle brackets is dropped here. TextMesh Pro keeps tags it does not
        /// recognise as visible text, and shows every tag when rich text is turned off.
        /// </summary>
        private static readonly Regex s_tags = new Regex("<[^>]*>");
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        private string Shown => s_tags.Replace(text ?? "", "");
        // There is no mesh to build: the text info and bounds are read from the text as it is.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        // Every shown character, rich text tags left out, set in the text's font.
        public TMP_TextInfo textInfo
        {
            get
            {
                TMP_CharacterInfo[] chars = Shown.Select(c => new TMP_CharacterInfo { character = c, fontAsset = font, material = fontSharedMaterial }).ToArray();
                return new TMP_TextInfo { characterCount = chars.Length, characterInfo = chars };
            }
        }
        // A plain measure: each character half the font size wide, each line the font size tall,
        // placed in the rectangle by the alignment.
        public Bounds textBounds
        {
            get
            {
                string[] lines = Shown.Split('\n');
                var size = new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize);
                Rect area = transform is RectTransform rt ? rt.rect : default;
                int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
                float x = h == 1 ? area.xMin + size.x / 2f : h == 4 ? area.xMax - size.x / 2f : area.center.x;
                float y = v == 256 ? area.yMax - size.y / 2f : v == 1024 ? area.yMin + size.y / 2f : area.center.y;
                return new Bounds(new Vector3(x, y, 0f), size);
            }
        }
    }
}
