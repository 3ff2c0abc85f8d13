// Stand-in for Unity's immediate-mode GUI and textures (UnityEngine), not the real Unity: nothing
// is rendered; each call is kept in Engine.Drawn (text or texture, rect, colours, rotation).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        /// <summary>
        /// Coordinates are not clamped or repeated by wrapMode as in Unity. An x past the width
        /// lands in a later row, and an index outside the array throws.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { _pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) { return _pixels[y * width + x]; }
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the changed pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes PNG bytes: reads the size from the IHDR chunk; the pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            // Unity decodes the whole image and also accepts JPG. Here only a PNG's width and
            // height are read, and Resize leaves every pixel at the default colour with all
            // channels zero.
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
        static int BigEndian(byte[] d, int i) { return d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]; }
    }

    public class Font : Object
    {
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public class GUISkin : Object
    {
        public Font font = new Font();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; contentOffset = other.contentOffset;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        /// <summary>A plain estimate: each visible character half the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = content.text ?? "";
            if (richText) t = Regex.Replace(t, "<[^>]*>", "");
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2(t.Length * size * 0.5f, size * 1.2f);
        }
    }

    public static class GUI
    {
        /// <summary>One thing an OnGUI pass drew.</summary>
        public class Drawn
        {
            public string Text;          // null for a texture
            public Texture Texture;      // null for a label
            public Rect Rect;
            public Color Color;          // GUI.color at the time
            public Color TextColor;
            public int FontSize;
            public float Angle;          // rotation of GUI.matrix, degrees
        }

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();

        static float Angle() { return (float)(Math.Atan2(matrix.m10, matrix.m00) * 180.0 / Math.PI); }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Engine.Drawn.Add(new Drawn { Text = text, Rect = position, Color = color, TextColor = style.normal.textColor, FontSize = style.fontSize, Angle = Angle() });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Engine.Drawn.Add(new Drawn { Texture = image, Rect = position, Color = color, Angle = Angle() });
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.PI / 180f, c = Mathf.Cos(a), s = Mathf.Sin(a);
            // translate(pivot) * rotate(angle) * translate(-pivot), applied before the current matrix
            var m = new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c,
                m03 = pivot.x - c * pivot.x + s * pivot.y, m13 = pivot.y - s * pivot.x - c * pivot.y };
            GUI.matrix = m * GUI.matrix;
        }
    }
}
