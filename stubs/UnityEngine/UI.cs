// A plain stand-in for the Unity engine: the UI types, fonts and immediate-mode GUI. Nothing is drawn;
// each keeps what is set on it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.UI;
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool pixelPerfect;
        public Camera worldCamera;
        public float planeDistance = 100;
        public static void ForceUpdateCanvases() {}
    }

    public partial class RectTransform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), anchoredPosition, sizeDelta;
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set { var max = offsetMax; sizeDelta = new Vector2(max.x - value.x, max.y - value.y); anchoredPosition = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y); }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set { var min = offsetMin; sizeDelta = new Vector2(value.x - min.x, value.y - min.y); anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y); }
        }
        // sizeDelta, plus the parent's rect size where the anchors are apart; a root canvas covers the screen.
        // x/y place the rect's lower-left corner relative to the pivot.
        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                float w = sizeDelta.x, h = sizeDelta.y;
                if (p != null) { var r = p.rect; w += r.width * (anchorMax.x - anchorMin.x); h += r.height * (anchorMax.y - anchorMin.y); }
                else if (GetComponent<Canvas>() != null) { w = Screen.width / Scale(); h = Screen.height / Scale(); }
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        // The root canvas's scale factor (screen pixels per canvas unit).
        internal float Scale()
        {
            var p = parent as RectTransform;
            if (p != null) return p.Scale();
            var s = GetComponent<CanvasScaler>();
            return s != null ? s.scaleFactor : 1;
        }
        // Where the pivot lies in the root canvas (units from the screen's lower-left): the reference point
        // between the anchors in the parent's rect, moved by anchoredPosition. Rotation and scale are ignored.
        internal Vector2 Origin()
        {
            var p = parent as RectTransform;
            var r = p != null ? p.rect : rect;
            if (p == null) return new Vector2(-r.x, -r.y);
            var o = p.Origin();
            return new Vector2(o.x + r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x,
                o.y + r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y);
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var o = rect.Origin();
            var r = rect.rect;
            float s = rect.Scale(), x = screenPoint.x / s - o.x - r.x, y = screenPoint.y / s - o.y - r.y;
            return x >= 0 && y >= 0 && x <= r.width && y <= r.height;
        }
    }

    public partial class Font : Object
    {
        Material mat;
        public bool dynamic = true;
        public static Action<Font> textureRebuilt;
        // A material named after the font, its texture the (empty) glyph atlas.
        public Material material => mat ??= new Material(Shader.Find("UI/Default")) { name = name, mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) };
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) {}
    }

    public static partial class GUI
    {
        public static GUISkin skin = new GUISkin();
        // Stand-in: the texts that the last frame's OnGUI pass drew as labels, in order; the loop empties it as a
        // pass begins.
        internal static readonly List<string> drawn = new List<string>();
        public static IReadOnlyList<string> Labels => drawn;
        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(text);
    }
    public partial class GUISkin { public GUIStyle label = new GUIStyle(); }
    public partial class GUIStyleState { public Color textColor; }
    public partial class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() {}
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
    }
}
namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public Color color = new Color(1, 1, 1, 1);
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public partial class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public float lineSpacing = 1;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        // Measured plainly, without font metrics: a character is fontSize * 0.5 wide and a line fontSize * lineSpacing
        // high. Rich-text tags take no room; with Wrap, a line longer than the rect's width takes several lines.
        string[] Lines() => (supportRichText ? Regex.Replace(text, "<[^>]*>", "") : text).Split('\n');
        public float preferredWidth { get { int n = 0; foreach (var l in Lines()) n = Math.Max(n, l.Length); return n * fontSize * .5f; } }
        public float preferredHeight
        {
            get
            {
                float w = rectTransform.rect.width, n = 0;
                foreach (var l in Lines()) n += horizontalOverflow == HorizontalWrapMode.Wrap && w > 0 ? Math.Max(1, MathF.Ceiling(l.Length * fontSize * .5f / w)) : 1;
                return n * fontSize * lineSpacing;
            }
        }
    }

    public partial class Image : Graphic {}
    public partial class RawImage : Graphic { public Texture texture; }
    public partial class Shadow : Behaviour { public Color effectColor; public Vector2 effectDistance; }

    public partial class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight, scaleFactor = 1;
    }
}
// Only so that the namespaces that src/ names in its using directives are there.
namespace UnityEngine.EventSystems { public partial class EventSystem : Behaviour {} }
namespace UnityEngine.InputSystem.UI { public partial class InputSystemUIInputModule : Behaviour {} }
