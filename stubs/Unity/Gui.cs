// Stand-in for Unity's immediate-mode GUI (UnityEngine): nothing is drawn, but what the last Repaint
// drew is kept in GUI.Drawn, each label's text, each texture and each fill with its place and colour,
// so the host can read the screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        // A plain estimate: characters half the font size wide, lines 1.2 times its height.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13;
            float across = (content.text ?? "").Length * size * 0.5f;
            int lines = wordWrap && width > 0 ? Mathf.Max(1, (int)System.Math.Ceiling(across / width)) : 1;
            return lines * size * 1.2f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13 };
    }

    public static class GUI
    {
        // One thing drawn: a label's text, or a texture's name (a fill is the white texture).
        public sealed class Drawing
        {
            public string Text, Texture;
            public Rect Rect;
            public Color Color;
            public override string ToString() { return (Text ?? Texture) + " at " + Rect; }
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        static void Keep(Drawing d) { if (Event.current != null && Event.current.type == EventType.Repaint) Drawn.Add(d); }

        public static void Label(Rect place, string text, GUIStyle style) { Keep(new Drawing { Text = text, Rect = place, Color = color }); }
        public static void Label(Rect place, GUIContent content, GUIStyle style) { Label(place, content.text, style); }

        public static void DrawTexture(Rect place, Texture image, ScaleMode scale, bool alphaBlend)
        {
            DrawTexture(place, image, scale, alphaBlend, 0, color, 0, 0);
        }

        public static void DrawTexture(Rect place, Texture image, ScaleMode scale, bool alphaBlend, float aspect, Color tint, float borderWidth, float borderRadius)
        {
            Keep(new Drawing { Texture = image.name, Rect = place, Color = tint });
        }

        public static void DrawTextureWithTexCoords(Rect place, Texture image, Rect coordinates, bool alphaBlend)
        {
            Keep(new Drawing { Texture = image.name, Rect = place, Color = color });
        }
    }
}
