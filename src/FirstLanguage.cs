using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Fenvafen.Launcher
{
    // Which language this shell speaks on its first run.
    //
    // Sources, tried in order, none of which asks the user:
    //
    //   1. The file name, when it ends in "-xx" or "_xx".
    //   2. The download record Windows keeps beside the file (Zone.Identifier):
    //      the page it came from, or the downloaded file's own name and folder.
    //      A page is only believed on this site's own host.
    //   3. Windows' own language, if the shell supports it.
    //
    // Otherwise English.
    internal static class FirstLanguage
    {
        // Read-only and shared with everyone: any other program may well have the
        // file open while it is being read.
        private const uint GenericRead = 0x80000000;
        private const uint ShareAll = 0x00000007;
        private const uint OpenExisting = 3;
        private const uint Normal = 0x80;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        /// <summary>
        /// Each source sits in its own try, so a failure in one falls through to the next. `source`
        /// names the one that decided: "name", "download", "windows" or "default".
        /// </summary>
        public static string Decide(out string source)
        {
            string language = null;
            try { language = FromFileName(Path.GetFileName(Paths.ExePath)); } catch (Exception) { }
            if (language != null) { source = "name"; return language; }
            try { language = FromZone(ReadZone(Paths.ExePath)); } catch (Exception) { language = null; }
            if (language != null) { source = "download"; return language; }
            string windows = "";
            try { windows = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant(); } catch (Exception) { }
            // Windows' language is used only when the shell has strings for it.
            if (Strings.IndexOf(windows) >= 0) { source = "windows"; return windows; }
            source = "default";
            return "en";
        }

        // A name such as "Setup_hu.exe". A browser that saves a second copy adds a
        // parenthesised number ("Setup_hu(1).exe"), so such suffixes of one to four
        // digits are stripped before the language is looked for.
        public static string FromFileName(string fileName)
        {
            if (String.IsNullOrEmpty(fileName)) return null;
            string stem = fileName.Trim();
            if (stem.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(0, stem.Length - 4);
            while (true)
            {
                // Trimmed on every pass, so "Setup_hu (1).exe" is handled too. The loop strips
                // stacked copies such as "(1)(2)".
                stem = stem.TrimEnd();
                int open = stem.LastIndexOf('(');
                // A '(' at position 0 is not stripped, so a name that is only "(1)" is never
                // emptied.
                if (!stem.EndsWith(")") || open < 1) break;
                int digits = stem.Length - open - 2;
                if (digits < 1 || digits > 4) break;
                bool copy = true;
                for (int i = open + 1; i < stem.Length - 1; i++) if (stem[i] < '0' || stem[i] > '9') copy = false;
                if (!copy) break;
                stem = stem.Substring(0, open);
            }
            // At least one character must come before the mark: "a_hu" is accepted and "_hu" is
            // not.
            if (stem.Length < 4) return null;
            char mark = stem[stem.Length - 3];
            if (mark != '-' && mark != '_') return null;
            // Lowercased, so "Setup_HU.exe" gives "hu".
            string tag = stem.Substring(stem.Length - 2).ToLowerInvariant();
            if (Strings.IndexOf(tag) < 0) return null;
            return tag;
        }

        // The one place a web page is believed:
        //
        //   host is exactly the site or any subdomain of it -> the first path segment
        //     names the language, if it is one this shell supports
        //   anything else -> ignored
        //
        // This is a language hint only; nothing chosen here reaches what gets
        // downloaded or run.
        private static string FromPage(Uri uri)
        {
            if (uri == null) return null;
            string host = uri.Host.ToLowerInvariant();
            // The suffix check includes the dot, so a host such as "notfenvafen.com" does not
            // match.
            if (host != "fenvafen.com" && !host.EndsWith(".fenvafen.com")) return null;
            string[] parts = uri.AbsolutePath.Split('/');
            // parts[0] is the empty text before the leading '/'. For "/hu/download", parts[1] is
            // "hu".
            if (parts.Length < 2 || parts[1].Length != 2) return null;
            string tag = parts[1].ToLowerInvariant();
            if (Strings.IndexOf(tag) < 0) return null;
            return tag;
        }

        // Parse an absolute web URL and nothing else: no other scheme is ever
        // believed, so `file:` and the like are refused here.
        private static Uri WebAddress(string text)
        {
            Uri uri;
            if (String.IsNullOrEmpty(text) || text.Length > 2000 || !Uri.TryCreate(text, UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
            return uri;
        }

        // Reads Windows' download record: one "Name=Value" per line, of which
        // `ReferrerUrl` and `HostUrl` matter.
        //
        // `ReferrerUrl` is the page the visitor was on, and it is tried first.
        // Then `HostUrl`, the direct file URL: its file name, then its folder.
        public static string FromZone(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;
            string referrer = null;
            string hostUrl = null;
            foreach (string raw in text.Split('\n'))
            {
                // NUL characters and a byte-order mark are trimmed as well.
                string line = raw.Trim().Trim(new char[] { '\0', (char)0xFEFF });
                // 12 and 8 are the lengths of the two prefixes. When a key repeats, the last line
                // wins.
                if (line.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) referrer = line.Substring(12).Trim();
                else if (line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) hostUrl = line.Substring(8).Trim();
            }
            Uri page = WebAddress(referrer);
            Uri file = WebAddress(hostUrl);
            string tag = FromPage(page);
            if (tag != null) return tag;
            if (file != null)
            {
                string[] parts = file.AbsolutePath.Split('/');
                // Percent-escapes are decoded first, so "Setup%5Fhu.exe" is read as
                // "Setup_hu.exe".
                string name = Uri.UnescapeDataString(parts[parts.Length - 1]);
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    tag = FromFileName(name);
                    if (tag != null) return tag;
                }
            }
            // The folder fallback: a HostUrl such as "/hu/Setup.exe" on the site's own host gives
            // "hu".
            return FromPage(file);
        }

        public static string ReadZone(string filePath)
        {
            try
            {
                // The alternate stream is opened through CreateFileW with the `\\?\`
                // prefix, because the managed file API does not accept a
                // `:Zone.Identifier` suffix on a path.
                string full = Path.GetFullPath(filePath);
                // A path already beginning with `\\` is used as it is.
                if (!full.StartsWith(@"\\")) full = @"\\?\" + full;
                string alt = full + ":Zone.Identifier";
                using (SafeFileHandle handle = CreateFileW(alt, GenericRead, ShareAll, IntPtr.Zero, OpenExisting, Normal, IntPtr.Zero))
                {
                    // A file with no download record has no such stream, which gives null here,
                    // and Decide moves on to Windows' language.
                    if (handle.IsInvalid) return null;
                    using (FileStream got = new FileStream(handle, FileAccess.Read))
                    {
                        // The record is a few lines; the cap stops a malformed stream.
                        byte[] data = new byte[16384];
                        int read = 0, step;
                        while (read < data.Length && (step = got.Read(data, read, data.Length - read)) > 0) read += step;
                        // A byte-order mark says whether the record is UTF-16.
                        if (read >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, read - 2);
                        if (read >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, read - 2);
                        // Without a mark the record is taken as UTF-8. Anything past 16384 bytes
                        // is dropped.
                        return Encoding.UTF8.GetString(data, 0, read);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
