/*
 * Draws one line of text as separate letters, each with its own formatted glyph, placed left to
 * right with a fixed gap added after every letter but the last. Setting Text rebuilds the letters
 * and positions, then asks for a new measure and redraw, and rendering only draws the stored
 * letters. Fill is shared by all letters, and any change to it repaints the element, so an
 * animated colour shows frame by frame.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// One line of text with its letters spaced out by a fixed tracking, each
    /// letter drawn on its own.
    /// </summary>
    internal sealed class TrackedText : FrameworkElement
    {
        private readonly FontFamily family;
        private readonly double size, tracking;
        private readonly FontWeight weight;
        private readonly SolidColorBrush fill;
        private FormattedText[] letters = new FormattedText[0];
        private double[] at = new double[0];
        private double width, height;
        private string text = "";

        public TrackedText(string text, FontFamily family, double size, FontWeight weight, Color color, double tracking)
        {
            this.family = family;
            this.size = size;
            this.weight = weight;
            this.tracking = tracking;
            fill = new SolidColorBrush(color);
            // This handler makes a Motion.To colour animation on Fill visible as it runs.
            fill.Changed += delegate { InvalidateVisual(); };
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Text = text;
        }

        public SolidColorBrush Fill { get { return fill; } }

        public string Text
        {
            get { return text; }
            set
            {
                // Each letter advances by its width including trailing whitespace plus tracking,
                // so spaces keep their width. Widths 10 and 8 with tracking 2 put the letters at 0
                // and 12, and the line is 20 wide after the last gap is removed. Empty text gives
                // width 0 and height 0.
                text = value ?? "";
                Typeface typeface = new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal);
                letters = new FormattedText[text.Length];
                at = new double[text.Length];
                double x = 0;
                height = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    FormattedText letter = new FormattedText(text[i].ToString(), CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, typeface, size, fill, 1.0);
                    letters[i] = letter;
                    at[i] = x;
                    x += letter.WidthIncludingTrailingWhitespace + tracking;
                    height = Math.Max(height, letter.Height);
                }
                width = Math.Max(0, x - tracking);
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        protected override Size MeasureOverride(Size available)
        {
            // Rounded up so the last letter is not clipped by a fractional size.
            return new Size(Math.Ceiling(width), Math.Ceiling(height));
        }

        protected override void OnRender(DrawingContext context)
        {
            for (int i = 0; i < letters.Length; i++)
            {
                letters[i].SetForegroundBrush(fill);
                context.DrawText(letters[i], new Point(at[i], 0));
            }
        }
    }
}
