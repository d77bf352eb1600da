// Stand-in for UnityEngine (Unity 6) IMGUI and assets: GUI, GUILayout, styles, Font, Texture2D, Sprite, Material,
// Shader. Nothing is drawn: a GUILayout button or toggle answers only a click the host gives on its text
// (StandInHost.Click), a GUI button one at a point in its rect (StandInHost.ClickAt). Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Provides the IMGUI calls and asset types as plain data. Labels, boxes, buttons and toggles
    /// add their text to StandInHost.GuiText, and buttons report the clicks queued on StandInHost.
    /// Textures, sprites, fonts, shaders and materials only keep the values given to them.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }

    public static class GUI
    {
        private static GUISkin _skin;

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin
        {
            get { return _skin != null ? _skin : (_skin = new GUISkin { name = "StandInSkin" }); }
            set { _skin = value; }
        }

        internal static void ResetStandIn()
        {
            _skin = null;
            color = Color.white;
        }

        public static void Label(Rect position, string text) { StandInHost.GuiText.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) { StandInHost.GuiText.Add(text); }
        public static void Box(Rect position, string text) { StandInHost.GuiText.Add(text); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) { }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return StandInHost.ClickedIn(position); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text, params GUILayoutOption[] options) { StandInHost.GuiText.Add(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { StandInHost.GuiText.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { StandInHost.GuiText.Add(text); return StandInHost.Clicked(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { StandInHost.GuiText.Add(text); return StandInHost.Clicked(text) ? !value : value; }
        public static void Space(float pixels) { }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }

        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        private static readonly GUIStyle _none = new GUIStyle();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public static GUIStyle none { get { return _none; } }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = Color.white } };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }
        public string[] fontNames { get; set; } = new string[0];

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font f = new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");
            f.fontNames = fontnames ?? new string[0];
            f.fontSize = size;
            return f;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    // Pixels are kept in memory as Color32.
    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) return;
            Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])_pixels.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded in this stub, and only the readable flag can change; in Unity,
            // Apply sends the pixel changes to the GPU.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            // extrude and meshType are dropped and no mesh is built here; Unity uses them to
            // generate the sprite's mesh.
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Cache = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Any name is found: one Shader per name.
        public static Shader Find(string name)
        {
            // Apart from null, every name gets a Shader in this stub; Unity returns null when it
            // cannot find a shader of that name.
            if (name == null) return null;
            if (Cache.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name };
            Cache[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source != null ? source.shader : null;
            color = source != null ? source.color : Color.white;
            name = source != null ? source.name : "";
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
