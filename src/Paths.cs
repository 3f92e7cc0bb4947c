using System;
using System.IO;

namespace Fenvafen.Launcher
{
    // Where everything lies: the launcher's own file, the installation and its folders.
    internal static class Paths
    {
        public static readonly string ExePath = typeof(Paths).Assembly.Location;
        public static readonly string ExeDir = Path.GetDirectoryName(ExePath);

        // The installation: the player's local app data, or for a test build the exe's own
        // folder, so every test folder is an installation of its own.
        private static readonly string Usual = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenvafen");
        public static readonly string Root = BuildInfo.Test ? ExeDir : Usual;
        public static bool DefaultRoot { get { return Same(Root, Usual); } }
        public static string InstalledExe { get { return Path.Combine(Root, "Fenvafen.exe"); } }

        // The files that ship beside the exe and go along with it.
        public static readonly string[] Companions = { "update-url.txt", "api-url.txt", "log-url.txt" };

        public static string Launcher { get { return Path.Combine(Root, "launcher"); } }
        public static string SettingsFile { get { return Path.Combine(Launcher, "settings.json"); } }
        public static string LogFile { get { return Path.Combine(Launcher, "log.txt"); } }
        public static string CachedRelease { get { return Path.Combine(Launcher, "release.json"); } }
        public static string InstallMarker { get { return Path.Combine(Launcher, "install.json"); } }
        public static string PaneCache { get { return Path.Combine(Launcher, "pane.json"); } }
        public static string ModMarkers { get { return Path.Combine(Launcher, "mods"); } }
        public static string Cache { get { return Path.Combine(Launcher, "cache"); } }
        public static string UpdateDir { get { return Path.Combine(Launcher, "update"); } }

        public static string Game { get { return Path.Combine(Root, "game"); } }
        public static string Pack { get { return Path.Combine(Game, "pack"); } }
        public static string Mods { get { return Path.Combine(Game, "mods"); } }
        public static string UserData { get { return Path.Combine(Game, "userdata"); } }

        // The first line of a file beside the exe, trimmed; null when missing, empty or unreadable.
        public static string LineBesideExe(string name)
        {
            try
            {
                string path = Path.Combine(ExeDir, name);
                if (!File.Exists(path)) return null;
                using (StreamReader reader = new StreamReader(path))
                {
                    string line = reader.ReadLine();
                    return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
                }
            }
            catch (Exception) { return null; }
        }

        public static void EnsureDirectory(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        public static string Under(string root, string[] parts)
        {
            string path = root;
            foreach (string part in parts) path = Path.Combine(path, part);
            return path;
        }

        // A relative path from a release or an archive, in its parts; null for anything that could
        // leave the folder it is meant for, or that Windows refuses as a name. With game true, the
        // game folder's own folders, which only the launcher fills, are refused as a first part.
        public static string[] SafeParts(string path, bool game = true)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path)) return null;
            string[] parts = path.Split('/', '\\');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == "..") return null;
                foreach (char c in part)
                    if (c < ' ' || "<>:\"|?*".IndexOf(c) >= 0) return null;
            }
            if (game && (parts[0].Equals("pack", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("mods", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("userdata", StringComparison.OrdinalIgnoreCase))) return null;
            return parts;
        }

        // One place: full paths compared ignoring case and a trailing separator.
        public static bool Same(string a, string b)
        {
            try
            {
                if (a == null || b == null) return false;
                char[] ends = { '\\', '/' };
                string one = Path.GetFullPath(a).TrimEnd(ends), two = Path.GetFullPath(b).TrimEnd(ends);
                return string.Equals(one, two, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // A folder and all below it, read-only files too; a link is removed as a link, never followed.
        public static void DeleteTree(string path)
        {
            DirectoryInfo folder = new DirectoryInfo(path);
            if (!folder.Exists) return;
            if ((folder.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                foreach (FileInfo file in folder.GetFiles())
                {
                    if ((file.Attributes & FileAttributes.ReadOnly) != 0) file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                foreach (DirectoryInfo inner in folder.GetDirectories()) DeleteTree(inner.FullName);
            }
            folder.Attributes = FileAttributes.Normal;
            folder.Delete();
        }
    }
}
