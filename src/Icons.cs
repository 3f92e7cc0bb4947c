/*
 * Supplies small outline icons as path data in a 24 by 24 square. Most are fixed strings, while
 * Star, Hexa and Gear are rebuilt on every read by placing points on circles around a center with
 * cosine and sine. Polygon and the gear both write their coordinates through Number, so every
 * computed shape is formatted the same way.
 */
using System;
using System.Globalization;
using System.Text;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The small pictures drawn in code, as path data in a 24 × 24 square.
    /// </summary>
    static class Icons
    {
        public const string Close = "M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5";
        public const string Minimize = "M6.5,12.5 L17.5,12.5";
        public const string Globe = "M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 Z M3.3,12 L20.7,12 M12,3 C8.6,6.4 8.6,17.6 12,21 M12,3 C15.4,6.4 15.4,17.6 12,21";
        public const string Chevron = "M7.5,10 L12,14.5 L16.5,10";
        public const string Check = "M5.5,12.5 L10,17 L18.5,7.5";
        public const string Folder = "M3.5,7 L3.5,18 A1.5,1.5 0 0 0 5,19.5 L19,19.5 A1.5,1.5 0 0 0 20.5,18 L20.5,9.5 A1.5,1.5 0 0 0 19,8 L12,8 L10,5.5 L5,5.5 A1.5,1.5 0 0 0 3.5,7 Z";
        public const string Shield = "M12,3 L19,6 L19,11.5 C19,16 16,19.5 12,21 C8,19.5 5,16 5,11.5 L5,6 Z M9,12 L11.3,14.3 L15.2,10";
        public const string Pause = "M9,6.5 L9,17.5 M15,6.5 L15,17.5";
        public const string Play = "M8.5,5.5 L18.5,12 L8.5,18.5 Z";
        public const string Arrow = "M5,12 L19,12 M13.5,6.5 L19,12 L13.5,17.5";
        public const string Retry = "M19.5,12 A7.5,7.5 0 1 1 16.8,6.2 M17,2.8 L17,6.6 L13.2,6.6";
        public const string Warning = "M12,4 L21,19.5 L3,19.5 Z M12,10 L12,14.5 M12,17.2 L12,17.3";
        public const string Download = "M12,4 L12,15 M7,10.5 L12,15.5 L17,10.5 M5,19.5 L19,19.5";
        public const string Gold = "M5,8 A7,3 0 1 0 19,8 A7,3 0 1 0 5,8 Z M5,8 L5,12 A7,3 0 0 0 19,12 L19,8 M5,12 L5,16 A7,3 0 0 0 19,16 L19,12";
        public const string Item = "M7,4.5 L17,4.5 L21,9.5 L12,20 L3,9.5 Z M3,9.5 L21,9.5 M9.5,9.5 L12,20 L14.5,9.5 M7,4.5 L9.5,9.5 L12,4.5 L14.5,9.5 L17,4.5";
        public const string Moon = "M16.2,3.6 A9,9 0 1 0 20.4,15.2 A7.2,7.2 0 0 1 16.2,3.6 Z";
        public const string Coin = "M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 Z M12,7.5 L16,12 L12,16.5 L8,12 Z";
        public const string Frog = "M6,9.6 C3.4,11 2.9,15.1 4.6,17.3 C6.4,19.6 9,20.2 12,20.2 C15,20.2 17.6,19.6 19.4,17.3 C21.1,15.1 20.6,11 18,9.6 M10,9.6 Q12,10.4 14,9.6 M5.2,7.6 A2.8,2.8 0 1 0 10.8,7.6 A2.8,2.8 0 1 0 5.2,7.6 Z M13.2,7.6 A2.8,2.8 0 1 0 18.8,7.6 A2.8,2.8 0 1 0 13.2,7.6 Z M8,7.6 L8,7.7 M16,7.6 L16,7.7 M8.6,14.4 Q12,17 15.4,14.4";

        /// <summary>A five-pointed star.</summary>
        public static string Star
        {
            // Ten vertices alternate between radius 9.2 and 3.9 around the center 12,12.4, and the
            // start angle of -90 degrees puts the first tip straight above the center.
            get { return Polygon(5, 9.2, 3.9, 12, 12.4, -90, true); }
        }

        // A hexagon inside a hexagon.
        public static string Hexa
        {
            // The two closed subpaths are joined by a space so they form one path string, and both
            // start from their top vertex.
            get { return Polygon(6, 9, 0, 12, 12, -90, false) + " " + Polygon(6, 4.2, 0, 12, 12, -90, false); }
        }

        public static string Gear
        {
            get
            {
                StringBuilder data = new StringBuilder();
                const int teeth = 8;
                // With 8 teeth, each tooth gets 45 degrees of the circle.
                double step = Math.PI * 2 / teeth;
                for (int i = 0; i < teeth; i++)
                {
                    // Starting at -π/2 puts the first tooth at the top.
                    double around = i * step - Math.PI / 2;
                    // Each tooth spans about ±7.2 degrees on the outer radius, then drops to the
                    // inner radius at 15.3 and 29.7 degrees. This leaves a gap before the next
                    // tooth, which starts at 37.8 degrees.
                    double[] angles = { around - step * 0.16, around + step * 0.16, around + step * 0.34, around + step * 0.66 };
                    double[] radii = { 9.3, 9.3, 7.0, 7.0 };
                    for (int t = 0; t < 4; t++)
                    {
                        // Only the very first of the 32 points opens the figure, and every later
                        // point is joined to it by a line.
                        data.Append(i == 0 && t == 0 ? "M" : " L")
                            .Append(Number(12 + radii[t] * Math.Cos(angles[t]))).Append(',')
                            .Append(Number(12 + radii[t] * Math.Sin(angles[t])));
                    }
                }

                // Closes the toothed outline, then adds a separate center circle of radius 3.1
                // drawn as two half arcs.
                data.Append(" Z M15.1,12 A3.1,3.1 0 1 0 8.9,12 A3.1,3.1 0 1 0 15.1,12 Z");
                return data.ToString();
            }
        }

        /// <summary>A regular polygon, or a star when star is set, written out as its points.</summary>
        static string Polygon(int points, double radius, double innerRadius, double cx, double cy, double startDegrees, bool star)
        {
            StringBuilder data = new StringBuilder();
            // A star needs a point and a notch for each tip, so it has twice the vertices.
            int count = star ? points * 2 : points;
            for (int i = 0; i < count; i++)
            {
                double angle = (startDegrees + i * 360.0 / count) * Math.PI / 180;
                // Odd-numbered vertices are the notches and use innerRadius.
                double reach = star && i % 2 == 1 ? innerRadius : radius;
                data.Append(i == 0 ? "M" : " L").Append(Number(cx + reach * Math.Cos(angle))).Append(',').Append(Number(cy + reach * Math.Sin(angle)));
            }

            return data.Append(" Z").ToString();
        }

        static string Number(double value)
        {
            // Keeps at most three decimals, drops trailing zeros, and always uses a dot as the
            // decimal mark. For example, cos(-90°) gives a tiny nonzero value, so 12 plus that
            // value is still written as "12".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
