// Stand-in for more of the Unity engine: values, textures and IMGUI types, called members only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public override string ToString() => ToString("F3");
        public string ToString(string format) => "RGBA(" + r.ToString(format) + ", " + g.ToString(format) + ", " + b.ToString(format) + ", " + a.ToString(format) + ")";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Truncates without clamping or rounding, so 0.5 gives 127. Unity's conversion clamps to
        /// 0..1 and rounds, giving 128.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public enum TextureFormat { ARGB32, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public int width, height;
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        /// <summary>
        /// Unity returns one shared texture of white pixels. This stub makes a new texture on each
        /// call, and its pixels stay at default values, with every component zero.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        public void SetPixels(Color[] colors) => pixels = colors;
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray();
        /// <summary>
        /// Does nothing here. Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// This stub ignores the rect, pivot and pixelsPerUnit. Unity crops the sprite to the rect
        /// and places it by the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // This stub always reports a hit at the screen point itself and ignores the rectangle
            // and camera. Unity casts a ray through the camera onto the rectangle's plane and
            // returns false when the ray misses.
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            return true;
        }
    }

    /// <summary>A 4x4 matrix, column by column; only the 3x3 part that vectors use is solved.</summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// Copies of a matrix share this array once it exists, so writing to one copy changes the
        /// other. Unity's Matrix4x4 is a plain value.
        /// </summary>
        private float[] m; // m[column * 4 + row]
        private float[] M => m ??= new float[16];

        public float this[int row, int column]
        {
            get => M[column * 4 + row];
            set => M[column * 4 + row] = value;
        }

        public static Matrix4x4 identity
        {
            get { var r = new Matrix4x4(); for (int i = 0; i < 4; i++) r[i, i] = 1f; return r; }
        }

        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x; this[1, index] = column.y; this[2, index] = column.z; this[3, index] = column.w;
        }

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
            this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
            this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);

        private float Minor(int r, int c)
        {
            int r0 = r == 0 ? 1 : 0, r1 = r == 2 ? 1 : 2, c0 = c == 0 ? 1 : 0, c1 = c == 2 ? 1 : 2;
            return this[r0, c0] * this[r1, c1] - this[r0, c1] * this[r1, c0];
        }

        /// <summary>The determinant of the 3x3 part (the fourth row and column are the identity's).</summary>
        public float determinant => this[0, 0] * Minor(0, 0) - this[0, 1] * Minor(0, 1) + this[0, 2] * Minor(0, 2);

        public Matrix4x4 inverse
        {
            get
            {
                var r = identity;
                float det = determinant;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        r[i, j] = ((i + j) % 2 == 0 ? 1f : -1f) * Minor(j, i) / det;
                return r;
            }
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    public class Rigidbody : Component
    {
        public Vector3 angularVelocity;
    }

    /// <summary>Screenshots are the renderer's part: the request is only logged.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => Debug.Log("[screenshot] " + filename);
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Piecewise-linear between its keys, constant outside them.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
            return keys[keys.Length - 1].value;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor; public Texture2D background; }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public bool wordWrap;
        public bool richText;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyle() { }
        /// <summary>
        /// This stub copies neither richText nor normal.background. Unity's copy constructor copies
        /// every setting.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal.textColor = other.normal.textColor;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }
    }

    public class GUILayoutOption { }

    /// <summary>Immediate-mode GUI with no screen: a window's labels, buttons, toggles and fields are
    /// printed when it opens and after the player's input reached it; the player's input is queued by
    /// the host (a button's text, a toggle's text, a field's label and its new text) and taken by a
    /// control drawn that matches in the next frame.</summary>
    public static class GUI
    {
        private static readonly List<string> pressed = new List<string>(), toggled = new List<string>();
        private static readonly List<KeyValuePair<string, string>> typed = new List<KeyValuePair<string, string>>();
        private static readonly Dictionary<int, int> drawnFrame = new Dictionary<int, int>();
        private static readonly HashSet<int> reprint = new HashSet<int>();
        private static List<string> drawn;
        private static int window;
        private static string lastLabel = "";

        public static void Click(string text) => pressed.Add(text);
        public static void Toggle(string text) => toggled.Add(text);
        public static void Type(string label, string text) => typed.Add(new KeyValuePair<string, string>(label, text));

        private static bool Take(List<string> queue, string text)
        {
            int i = queue.FindIndex(q => string.Equals(q.Trim(), text?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0 || !enabled) return false;
            queue.RemoveAt(i);
            reprint.Add(window);
            return true;
        }

        /// <summary>Input that reached no control this frame is lost, as a click beside a button or on a greyed-out one.</summary>
        internal static void EndFrame()
        {
            pressed.Clear();
            toggled.Clear();
            typed.Clear();
        }

        internal static void Draw(string line) => drawn?.Add(line);

        internal static void Label(string text) { Draw(text); lastLabel = text ?? ""; }
        internal static bool Pressed(string text) { Draw("[" + text + "]" + (enabled ? "" : " (disabled)")); return Take(pressed, text); }
        internal static bool Toggled(bool value, string text) { Draw((value ? "[x] " : "[ ] ") + text.Trim()); return Take(toggled, text) ? !value : value; }

        internal static string Field(string text)
        {
            int i = typed.FindIndex(t => lastLabel.IndexOf(t.Key, StringComparison.OrdinalIgnoreCase) >= 0);
            Draw("  «" + text + "»");
            if (i < 0 || !enabled) return text;
            string value = typed[i].Value;
            typed.RemoveAt(i);
            reprint.Add(window);
            return value;
        }

        /// <summary>Runs a window's function, printing what it draws when it opens or after input reached it.</summary>
        internal static void Window(int id, GUI.WindowFunction func, string title)
        {
            bool opened = !drawnFrame.TryGetValue(id, out int last) || last < Time.frameCount - 1, again = reprint.Remove(id);
            drawnFrame[id] = Time.frameCount;
            var lines = new List<string>();
            (List<string> outer, int outerWindow) = (drawn, window);
            (drawn, window) = (lines, id);
            func(id);
            (drawn, window) = (outer, outerWindow);
            if (opened || again)
                Console.WriteLine("[WINDOW] " + title + "\n  " + string.Join("\n  ", lines));
        }

        public static void Label(Rect position, string text) => Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => Label(text);
        /// <summary>
        /// Draws nothing here, because this GUI has no screen. Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) => Pressed(text);
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
        public static Color color = Color.white;
        public static void DragWindow() { }
        public delegate void WindowFunction(int id);
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Window(id, func, text);
            // Returns the rect it was given. Unity returns the window's rect after layout and
            // dragging.
            return screenRect;
        }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggled(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
        public static void Space(float pixels) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed in this stub. Unity reports the current display or window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        /// <summary>
        /// Below magnitude 1 this stub uses an absolute tolerance of 1e-6, so 1e-7 and 0 count as
        /// equal. Unity's tolerance near zero is only a few float epsilons, so it treats them as
        /// different.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float h = angle * Mathf.Deg2Rad / 2f, s = Mathf.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, Mathf.Cos(h));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized, u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }
}

namespace UnityEngine
{
    public class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// This stub counts from Time.time. Unity waits on unscaled real time.
        /// </summary>
        public WaitForSecondsRealtime(float seconds) { until = Time.time + seconds; }
    }

    /// <summary>A box laid out in its parent: anchors, pivot and size; rect is its size about the pivot.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, offsetMin, offsetMax, anchoredPosition;
        /// <summary>Its size: the share of the parent's size its anchors span, plus its own size (sizeDelta, or the offsets
        /// from the anchors).</summary>
        public Rect rect
        {
            get
            {
                Rect parentRect = parent is RectTransform p ? p.rect : default;
                float width = parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x + offsetMax.x - offsetMin.x;
                float height = parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y + offsetMax.y - offsetMin.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
        public Camera worldCamera;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Rect GetPixelAdjustedRect() => ((RectTransform)transform)?.rect ?? default;
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
        /// <summary>
        /// Empty here. Unity marks the graphic so that its mesh is rebuilt through OnPopulateMesh.
        /// </summary>
        public void SetVerticesDirty() { }
    }
    public class MaskableGraphic : Graphic { }
    public class Text : MaskableGraphic
    {
        public string text { get; set; }
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite, overrideSprite;
        public Type type;
    }

    public class RawImage : MaskableGraphic { public Texture texture; }

    public class ScrollRect : MonoBehaviour { public RectTransform content; public RectTransform viewport; public Vector2 velocity; }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1, preferredHeight = -1, flexibleHeight = -1, minWidth = -1, preferredWidth = -1, flexibleWidth = -1;
    }

    public class VertexHelper
    {
        public readonly List<UIVertex> vertices = new List<UIVertex>();
        public readonly List<int> indices = new List<int>();
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
    }
}

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta, position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    /// <summary>Finds what lies under a pointer: the only screen-space UI the stand-in lays out is the R&D tree, whose tiles
    /// stand at their nodes' places, 64 units wide and high (down from the place).</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Vector2 p = eventData.position;
            foreach (KSP.UI.Screens.RDNode node in KSP.UI.Screens.RDController.Instance?.nodes ?? new List<KSP.UI.Screens.RDNode>())
                if (p.x >= node.transform.localPosition.x && p.x <= node.transform.localPosition.x + 64f
                    && p.y <= node.transform.localPosition.y && p.y >= node.transform.localPosition.y - 64f)
                    raycastResults.Add(new RaycastResult { gameObject = node.graphics.button.gameObject });
        }
    }
    public struct RaycastResult { public GameObject gameObject; }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}
