using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The launcher's colors, lettering, drawings and artwork.
    /// </summary>
    static class Theme
    {
        // The window's size, the room left round it for its shadow, and the rounding of its corners.
        public const double Width = 1100;
        public const double Height = 660;
        public const double Shadow = 30;
        public const double Radius = 14;

        /// <summary>A color written out in numbers, so it is easy to match to the art.</summary>
        public static Color Rgb(int value)
        {
            // The top byte of value is dropped and each cast keeps only the low eight bits, so
            // 0xF0D79A gives red 0xF0, green 0xD7, blue 0x9A.
            return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        /// <summary>The same color, seen through, so the dark frame shows through it.</summary>
        public static Color Alpha(Color color, double opacity)
        {
            // Opacity is clamped to 0..1 before scaling, so 0.5 gives alpha 128 and anything above
            // 1 gives 255 rather than wrapping round.
            return Color.FromArgb((byte)Math.Round(255 * Math.Max(0, Math.Min(1, opacity))), color.R, color.G, color.B);
        }

        // The launcher's palette.
        public static readonly Color GoldLight = Rgb(0xF6E2B0);
        public static readonly Color Gold = Rgb(0xF0D79A);
        public static readonly Color GoldMid = Rgb(0xE2BE6E);
        public static readonly Color GoldDeep = Rgb(0xB8893A);
        public static readonly Color Red = Rgb(0x5B1E16);
        public static readonly Color RedBright = Rgb(0xB8402E);
        public static readonly Color Danger = Rgb(0xF0907E);
        public static readonly Color Parchment = Rgb(0xF5EAD2);
        public static readonly Color Soft = Rgb(0xD2C5A6);
        public static readonly Color Muted = Rgb(0xA89A7D);
        public static readonly Color Ink = Rgb(0x17120E);
        public static readonly Color InkDeep = Rgb(0x0B0907);
        public static readonly Color Green = Rgb(0x86D9A0);

        /// <summary>The lettering titles are drawn in (Cinzel).</summary>
        public static readonly FontFamily Title = new FontFamily(new Uri("pack://application:,,,/fonts/"), "./#Cinzel");

        /// <summary>The lettering for everything else (Lato).</summary>
        public static readonly FontFamily Text = new FontFamily(new Uri("pack://application:,,,/fonts/"), "./#Lato");

        public static SolidColorBrush Brush(Color color)
        {
            return new SolidColorBrush(color);
        }

        public static SolidColorBrush Brush(Color color, double opacity)
        {
            return new SolidColorBrush(Alpha(color, opacity));
        }

        // Gradients. The stops go, in pairs, color then position (Gold, 0.0, GoldDeep, 1.0);
        // positions run from 0 to 1. Convert.ToDouble rather than a cast, so a position typed as
        // int or as a decimal is taken as it was meant.
        public static LinearGradientBrush Vertical(params object[] stops)
        {
            return Gradient(new Point(0, 0), new Point(0, 1), stops);
        }

        public static LinearGradientBrush Horizontal(params object[] stops)
        {
            return Gradient(new Point(0, 0), new Point(1, 0), stops);
        }

        public static LinearGradientBrush Gradient(Point from, Point to, params object[] stops)
        {
            LinearGradientBrush brush = new LinearGradientBrush { StartPoint = from, EndPoint = to };
            // A trailing color with no position after it is skipped rather than read past the end.
            for (int i = 0; i + 1 < stops.Length; i += 2)
            {
                // The position is read with the invariant culture, so a decimal written as a
                // string is not misread on a machine that uses a comma for its decimal point.
                brush.GradientStops.Add(new GradientStop((Color)stops[i], Convert.ToDouble(stops[i + 1], System.Globalization.CultureInfo.InvariantCulture)));
            }

            return brush;
        }

        /// <summary>A piece of artwork from art\, by its file name, frozen, so it can be shown straight away.</summary>
        public static BitmapImage Picture(string name)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/art/" + name);
            // OnLoad reads the whole picture during EndInit, so the stream is not held open
            // afterwards and the image can be frozen.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // A frozen image can be used from any thread and is never changed afterwards.
            image.Freeze();
            return image;
        }

        /// <summary>One of the small pictures drawn in code, scaled from its 24 × 24 square to the given size.</summary>
        public static Path Icon(string data, double size, Brush brush, bool filled = false, double thickness = 1.7)
        {
            // The path keeps its own 24 × 24 square with no stretching, so the layout transform
            // below is the only thing that sizes it.
            Path path = new Path
            {
                Data = Geometry.Parse(data),
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                SnapsToDevicePixels = false,
                IsHitTestVisible = false
            };
            if (filled)
            {
                path.Fill = brush;
            }
            else
            {
                path.Stroke = brush;
                path.StrokeThickness = thickness;
                path.StrokeStartLineCap = PenLineCap.Round;
                path.StrokeEndLineCap = PenLineCap.Round;
                path.StrokeLineJoin = PenLineJoin.Round;
            }

            // A layout transform, not a render transform, so the scaled size is what the
            // surrounding layout reserves; a size of 48 gives a factor of 2.
            path.LayoutTransform = new ScaleTransform(size / 24, size / 24);
            return path;
        }
    }
}
