// Stands in for UnityEngine.GUIStyle, GUIStyleState, RectOffset, TextAnchor, FontStyle and TextClipping (IMGUI styles, plain data).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only five of Unity's nine anchors exist in this stub; UpperCenter, UpperRight, LowerLeft and
    /// LowerCenter are missing, so code that names them does not compile here.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerRight = 8
    }

    /// <summary>
    /// Unity also has BoldAndItalic, which this stub lacks.
    /// </summary>
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { textColor = textColor, background = background };
        }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
        }

        // Plain estimate: half the font size a character, 1.2 font sizes a line (13 when no size is set).
        float Size { get { return fontSize > 0 ? fontSize : 13f; } }

        public float lineHeight { get { return Size * 1.2f; } }

        /// <summary>
        /// Unity measures the glyphs of the style's font, but this stub ignores font, fontStyle and
        /// richText and counts characters instead; for example, "Hello" at fontSize 10 with no
        /// padding gives (25, 12).
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content != null ? content.text ?? "" : "";
            int lines = 1, longest = 0, run = 0;
            foreach (char c in text)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                run++;
                longest = Math.Max(longest, run);
            }
            return new Vector2(longest * Size * 0.5f + padding.horizontal, lines * lineHeight + padding.vertical);
        }

        /// <summary>
        /// Unity wraps at word breaks, but this stub splits each line by character width only; for
        /// example, 30 characters at fontSize 10 are 150 wide, and an inner width of 100 gives
        /// ceil(1.5) = 2 lines, so the height is 24.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content != null ? content.text ?? "" : "";
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                float w = line.Length * Size * 0.5f;
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(w / inner)) : 1;
            }
            return lines * lineHeight + padding.vertical;
        }
    }
}
