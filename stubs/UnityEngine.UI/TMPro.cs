// Stands in for TextMeshPro (namespace TMPro): text components, font asset, settings and their enums, plain data holders.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Left = 4097,
        Right = 4100
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        UpperCase = 16
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum TextureMappingOptions
    {
        Character = 0,
        Line = 1,
        Paragraph = 2
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_Settings instance { get; } = new TMP_Settings();

        public TMP_FontAsset m_defaultFontAsset;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }

        // Plain estimate: 0.5 font sizes a character, 1.2 font sizes a line.
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                if (line.Length > longest) longest = line.Length;
            }
            // TextMeshPro measures the font's real glyphs and line height instead. Here, for
            // "ab\nabcd" at size 36, the longest line of 4 characters gives width 4 * 36 * 0.5 =
            // 72, and the 2 lines give height 2 * 36 * 1.2 = 86.4.
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }

        public float preferredWidth { get { return GetPreferredValues(text).x; } }
        public float preferredHeight { get { return GetPreferredValues(text).y; } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";

        // Text typed into the field (by its object's name) while it is shown.
        public void Update()
        {
            if (GuiLog.TakeTyped(name, out string typed)) text = typed;
        }

        /// <summary>
        /// Does nothing here; TextMeshPro's input field ends editing at this call.
        /// </summary>
        public void DeactivateInputField()
        {
        }
    }
}
