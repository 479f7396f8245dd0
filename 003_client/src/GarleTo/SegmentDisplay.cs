using System;
using System.Windows;
using System.Windows.Media;

namespace GarleTo
{
    // Seven-segment display for the dial time. Each digit lists its lit segments by letter,
    // and a rectangle is drawn for each lit segment.
    internal sealed class SegmentDisplay : FrameworkElement
    {
        // Lit segments for the digits 0 to 9.
        private static readonly string[] Digits =
        {
            "abcdef", "bc", "abdeg", "abcdg", "bcfg",
            "acdfg", "acdefg", "abc", "abcdefg", "abcdfg",
        };

        /// <summary>
        /// The order must follow the letters a to g, because each letter minus 'a' indexes this
        /// array.
        /// </summary>
        private static readonly Rect[] Segments =
        {
            new Rect(2, 0, 6, 1), // a top
            new Rect(9, 1, 1, 5), // b upper right
            new Rect(9, 8, 1, 5), // c lower right
            new Rect(2, 13, 6, 1), // d bottom
            new Rect(0, 8, 1, 5), // e lower left
            new Rect(0, 1, 1, 5), // f upper left
            new Rect(2, 6.5, 6, 1), // g middle
        };

        internal string DigitsText { get; private set; }
        private Brush ink;

        internal void SetDisplay(string text, Brush brush)
        {
            // The brush is compared by reference. An equal but separate brush still redraws.
            if (DigitsText == text && ink == brush) return;
            DigitsText = text;
            ink = brush;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            if (string.IsNullOrEmpty(DigitsText) || ActualWidth == 0 || ActualHeight == 0) return;
            int advance = 12; // 10-unit glyph with two units of spacing.
            int width = DigitsText.Length * advance - 2;
            // The smaller ratio keeps all digits inside the element. For example, four digits are
            // 46 units wide, so a 200 by 100 element gives min(4.35, 7.14) = 4.35.
            double scale = Math.Min(ActualWidth / width, ActualHeight / 14.0);
            // The translate is pushed before the scale so the centring offset stays in element
            // pixels.
            drawing.PushTransform(new TranslateTransform(
                (ActualWidth - width * scale) / 2, (ActualHeight - 14 * scale) / 2));
            drawing.PushTransform(new ScaleTransform(scale, scale));
            for (int i = 0; i < DigitsText.Length; i++)
            {
                // DigitsText must hold only the characters 0 to 9. Any other character falls
                // outside Digits and throws.
                string lit = Digits[DigitsText[i] - '0'];
                for (int s = 0; s < lit.Length; s++)
                {
                    Rect segment = Segments[lit[s] - 'a'];
                    segment.Offset(i * advance, 0);
                    drawing.DrawRectangle(ink, null, segment);
                }
            }
            // Two pops match the two pushes.
            drawing.Pop();
            drawing.Pop();
        }
    }
}
