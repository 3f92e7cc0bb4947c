using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fenvafen.Launcher
{
    // What the release and the settings say, written into the game's own files:
    // the server list, locale.cfg and metin2.cfg.
    internal static class GameFiles
    {
        /// <summary>
        /// Done in this order with no catch, so an exception from one write stops the ones after
        /// it.
        /// </summary>
        public static void Write(Release release, Settings settings)
        {
            WriteServerList(release);
            WriteLocale(settings);
            WriteDisplay(settings);
        }

        public static void WriteServerList(Release release)
        {
            // Without a server list in the release, any existing serverlist.json is left as it is.
            if (release.Servers == null) return;
            // The folder may not exist yet on a fresh per-user install.
            Paths.EnsureDirectory(Paths.UserData);
            // No byte-order mark and a fixed trailing newline, so an unchanged list produces
            // identical bytes and Put skips the write.
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.WritePretty(release.Servers) + "\n");
            Put(Path.Combine(Paths.UserData, "serverlist.json"), bytes);
        }

        // locale.cfg's single line, `<codepage> <locale>`, for each language.
        private static readonly Dictionary<string, string> Locales = new Dictionary<string, string> {
            { "hu", "1250 hu" },
            { "en", "1252 en" },
            { "de", "1252 de" },
            { "tr", "1254 tr" },
            { "ro", "1250 ro" },
            { "pl", "1250 pl" },
            { "cs", "1250 cz" },
            { "it", "1252 it" },
            { "es", "1252 es" },
            { "pt", "1252 pt" },
        };

        // Written when the language handed to the game changes, or when the file the
        // game would read is missing or unreadable.
        public static void WriteLocale(Settings settings)
        {
            string line;
            // A language missing from the table hands the game the English line.
            if (!Locales.TryGetValue(settings.Language, out line)) line = Locales["en"];
            string path = Path.Combine(Paths.Game, "locale.cfg");
            bool foreign = settings.HandedLanguage != settings.Language;
            if (foreign || !Readable(path))
            {
                // Logged only when the bytes on disk actually changed.
                if (Put(path, Encoding.ASCII.GetBytes(line + "\r\n"))) Log.Info("locale.cfg: " + line);
            }
            // Put throws rather than returning false on failure. If the write throws, this step is
            // not reached, so the next run tries again.
            if (foreign)
            {
                settings.HandedLanguage = settings.Language;
                settings.Save();
            }
        }

        // Whether the game would accept this locale file: a small file whose first
        // line is a positive code page and a short locale name of letters, digits,
        // '_' and '-'.
        private static bool Readable(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                if (!file.Exists || file.Length > 256) return false;
                string content = Encoding.ASCII.GetString(File.ReadAllBytes(path));
                string line = content.Split('\n')[0].Trim();
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 2) return false;
                int codePage;
                // NumberStyles.None rejects signs and surrounding spaces. A code page of "0" fails
                // the positive check.
                if (!Int32.TryParse(fields[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out codePage) || codePage <= 0) return false;
                if (fields[1].Length > 16) return false;
                foreach (char letter in fields[1])
                {
                    if (letter < 'a' || letter > 'z') { if (letter < 'A' || letter > 'Z') { if (letter < '0' || letter > '9') { if (letter != '_' && letter != '-') return false; } } }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // metin2.cfg: WIDTH, HEIGHT and WINDOWED are written first, and every other
        // row the file has is kept as it was, with the file's own line endings.
        public static void WriteDisplay(Settings settings)
        {
            string path = Path.Combine(Paths.Game, "metin2.cfg");
            // Code page 28591 maps every byte to one character and back, so bytes in the kept rows
            // survive the rewrite unchanged.
            Encoding enc = Encoding.GetEncoding(28591);
            string eol = "\r\n";
            List<string> kept = new List<string>();
            if (File.Exists(path))
            {
                string content = enc.GetString(File.ReadAllBytes(path));
                // "\n" is used only when the file has no "\r\n" at all. A mixed file is rewritten
                // with "\r\n".
                if (content.IndexOf("\r\n", StringComparison.Ordinal) < 0 && content.IndexOf('\n') >= 0) eol = "\n";
                string[] rows = content.Split('\n');
                for (int i = 0; i < rows.Length; i++)
                {
                    string row = rows[i];
                    // A trailing newline leaves an empty last element. Skipping it stops each
                    // rewrite from adding a blank row.
                    if (i == rows.Length - 1 && row.Length == 0) break;
                    if (row.EndsWith("\r")) row = row.Substring(0, row.Length - 1);
                    string first = row.Trim().Split(new[] { ' ', '\t' }, 2)[0];
                    // Keys are matched case-sensitively on the first token of the trimmed row.
                    // Every copy of these keys is dropped, so each appears exactly once.
                    if (first == "WIDTH" || first == "HEIGHT" || first == "WINDOWED") continue;
                    kept.Add(row);
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("WIDTH\t").Append(settings.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(eol);
            sb.Append("HEIGHT\t").Append(settings.Height.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(eol);
            sb.Append("WINDOWED\t").Append(settings.Fullscreen ? "0" : "1").Append(eol);
            foreach (string row in kept) sb.Append(row).Append(eol);
            Put(path, enc.GetBytes(sb.ToString()));
        }

        // Returns whether the bytes on disk changed; identical content is left alone.
        // The new content is written to a `.new` file beside the target first, so an
        // interrupted write never leaves a half-written file under the final name.
        private static bool Put(string path, byte[] bytes)
        {
            if (File.Exists(path))
            {
                byte[] current = File.ReadAllBytes(path);
                bool identical = current.Length == bytes.Length;
                for (int i = 0; identical && i < current.Length; i++) identical = current[i] == bytes[i];
                if (identical) return false;
            }
            // On the same volume as the final name, so the move is a rename.
            string temp = path + ".new";
            try
            {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(path))
                {
                    // A read-only file would refuse the delete.
                    FileInfo current = new FileInfo(path);
                    if ((current.Attributes & FileAttributes.ReadOnly) != 0) current.Attributes = FileAttributes.Normal;
                    current.Delete();
                }
                File.Move(temp, path);
                return true;
            }
            finally
            {
                // After a successful move no `.new` file exists. After a failure it is removed,
                // and the exception still reaches the caller.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }
    }
}
