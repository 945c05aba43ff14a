// Stand-in for TextMesh Pro: a text component with a plain measure (width from character count and font size).
using System;
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        MidlineLeft,
        Center,
    }

    public class TextMeshPro : Behaviour
    {
        private Bounds measured;

        public string text { get; set; } = string.Empty;

        public Color color { get; set; } = Color.white;

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }

        public float fontSize { get; set; } = 20f;

        public TextAlignmentOptions alignment { get; set; }

        public TextOverflowModes overflowMode { get; set; }

        public bool enableWordWrapping { get; set; }

        public bool richText { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // Half the font size per character of the longest line.
        public float preferredWidth => Lines.Max(l => l.Length) * fontSize * 0.5f;

        public Bounds textBounds => measured;

        public void ForceMeshUpdate()
        {
            Rect area = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            // Wrapping and overflow mode are ignored, so lines break only at newline characters,
            // unlike TextMesh Pro, which wraps to the rect width when word wrapping is on.
            float width = string.IsNullOrEmpty(text) ? 0f : preferredWidth;
            // Each line counts as 1.2 times the font size, unlike TextMesh Pro, which takes line
            // height from the font asset.
            float height = string.IsNullOrEmpty(text) ? 0f : Lines.Length * fontSize * 1.2f;
            float x = alignment == TextAlignmentOptions.Center ? area.center.x : area.xMin + width * 0.5f;
            float y = alignment == TextAlignmentOptions.TopLeft ? area.yMax - height * 0.5f : area.center.y;
            measured = new Bounds(new Vector3(x, y, 0f), new Vector3(width, height, 0f));
        }

        private string[] Lines => (text ?? string.Empty).Split('\n');
    }
}
