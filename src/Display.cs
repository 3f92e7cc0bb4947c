/*
 * Reads the primary screen's current resolution and the resolutions it can switch to through the
 * Win32 EnumDisplaySettingsW call, then filters, deduplicates, sorts and trims that list. Current
 * is the base for everything else: Modes uses it as the upper bound and always includes it, and
 * Pick uses its aspect ratio to choose which modes survive a limit. DevMode mirrors the native
 * record the call fills in, and its Size field has to be set before the call reads it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Fenvafen.Launcher
{
    // The screen's current size and the sizes it offers.
    internal static class Display
    {
        /// <summary>
        /// Passed as the mode index, -1 asks for the settings in use now rather than an entry of
        /// the mode list.
        /// </summary>
        private const int CurrentSettings = -1;

        /// <summary>
        /// A plain pair with default struct equality, which is what List.Contains in Pick compares
        /// by.
        /// </summary>
        public struct Mode
        {
            public int Width;
            public int Height;

            public override string ToString() { return Width + " × " + Height; }
        }

        /// <summary>
        /// A null device name selects the current display device rather than a named one.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode info);

        // The primary screen's current size, or 1920 × 1080 when it cannot be read.
        public static Mode Current()
        {
            try
            {
                var info = new DevMode();
                // The native call reads Size to learn how large the record is; without it the call
                // can fail.
                info.Size = (short)Marshal.SizeOf(typeof(DevMode));
                // A zero width is treated like a failed read and falls through to the default.
                if (EnumDisplaySettingsW(null, CurrentSettings, ref info) && info.PelsWidth > 0)
                { return new Mode { Width = info.PelsWidth, Height = info.PelsHeight }; }
            }
            catch (Exception) { }
            return new Mode { Width = 1920, Height = 1080 };
        }

        // The sizes of at least 1024 × 720 in 32 bits, no larger than the current one and not
        // upright, largest first; the current one is always among them.
        public static List<Mode> Modes(int limit)
        {
            var native = Current();
            // Each size is packed into one long as width shifted left 20 bits OR height, so 1920 ×
            // 1080 and 1080 × 1920 get different keys.
            var seen = new HashSet<long>();
            var modes = new List<Mode>();
            try
            {
                var info = new DevMode();
                info.Size = (short)Marshal.SizeOf(typeof(DevMode));
                // The same record is reused, so Size stays set; the loop ends at the first false
                // return or after 4096 entries.
                for (int index = 0; index < 4096 && EnumDisplaySettingsW(null, index, ref info); index++)
                {
                    // seen.Add runs last, so only sizes that pass every test are recorded, and the
                    // same size at other refresh rates or depths is added once.
                    if (info.PelsWidth >= 1024 && info.PelsHeight >= 720 && info.BitsPerPel >= 32
                        && info.PelsWidth <= native.Width && info.PelsHeight <= native.Height
                        && info.PelsHeight <= info.PelsWidth
                        && seen.Add(((long)info.PelsWidth << 20) | (uint)info.PelsHeight))
                    { modes.Add(new Mode { Width = info.PelsWidth, Height = info.PelsHeight }); }
                }
            }
            catch (Exception) { }
            // Adds the current size when enumeration failed or filtered it out, for example a
            // screen below 1024 × 720 or an upright one.
            if (seen.Add(((long)native.Width << 20) | (uint)native.Height)) { modes.Add(native); }
            // Largest area first, and on equal area the wider one first: 1600 × 1200 (1,920,000)
            // comes before 1680 × 1050 (1,764,000).
            modes.Sort((a, b) =>
            {
                int order = (b.Width * b.Height).CompareTo(a.Width * a.Height);
                return order == 0 ? b.Width.CompareTo(a.Width) : order;
            });
            return Pick(modes, native, limit);
        }

        // At most limit sizes: those with the shape of the screen first, then the largest of
        // the rest.
        public static List<Mode> Pick(List<Mode> modes, Mode native, int limit)
        {
            // A list already within the limit is returned as is, the same instance.
            if (modes.Count <= limit) { return modes; }
            double shape = (double)native.Width / native.Height;
            var picked = new List<Mode>();
            foreach (var mode in modes)
            {
                // 0.02 is the tolerance for the aspect ratio: with a 1920 × 1080 screen (1.778),
                // 1366 × 768 (1.779) and 1280 × 720 match, while 1280 × 1024 (1.25) does not.
                if (Math.Abs((double)mode.Width / mode.Height - shape) < 0.02) { picked.Add(mode); }
            }
            foreach (var mode in modes)
            {
                // Remaining slots go to the non-matching sizes in their sorted order, so the
                // largest ones.
                if (picked.Count >= limit) { break; }
                if (!picked.Contains(mode)) { picked.Add(mode); }
            }
            // Only needed when more sizes matched the shape than the limit allows; the first ones
            // kept are the largest.
            if (picked.Count > limit) { picked.RemoveRange(limit, picked.Count - limit); }
            // The fill step appends out of order, so the result is sorted again with the same rule
            // as Modes.
            picked.Sort((a, b) =>
            {
                int order = (b.Width * b.Height).CompareTo(a.Width * a.Height);
                return order == 0 ? b.Width.CompareTo(a.Width) : order;
            });
            return picked;
        }

        /// <summary>
        /// Sequential Unicode layout with 32-character inline strings; each field's order and size
        /// must match the native record, or PelsWidth and the fields after it are read from the
        /// wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int Orientation;
            public int FixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int IcmMethod;
            public int IcmIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }
    }
}
