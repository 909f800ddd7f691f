// Stand-in for the Unity engine's immediate-mode GUI, which can't be had here: labels are
// recorded as the screen's text, each with where it stands; textures are drawn nowhere.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum EventType { Repaint = 7 }

    public static class GUI
    {
        /// <summary>The texts of this frame's labels, in drawn order.</summary>
        public static readonly List<string> labels = new List<string>();
        /// <summary>Where each of labels stands: its rect's vertical middle, and across, the edge
        /// or middle that the style's alignment gives.</summary>
        public static readonly List<Vector2> places = new List<Vector2>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            labels.Add(text);
            float across = style.alignment == TextAnchor.MiddleLeft ? 0f : style.alignment == TextAnchor.MiddleCenter ? 0.5f : 1f;
            places.Add(new Vector2(position.x + position.width * across, position.y + position.height / 2));
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextClipping clipping;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    /// <summary>current is a repaint while OnGUI runs, and null elsewhere.</summary>
    public sealed class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }
}
