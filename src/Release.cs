/*
 * Turns the served release.json bytes into a checked Release. Read decodes an outer JSON object
 * that holds the manifest and signature in base64. It verifies the signature over the manifest
 * bytes before parsing them. It then reads each section through the helpers below, which throw
 * LauncherException with Problem.Manifest and a label naming the section or entry at the first bad
 * value. A Release is returned only once every entry has passed, with TotalBytes then set to the
 * summed sizes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Fenvafen.Launcher
{
    // What the server says the game is: the signed release.json, read and checked. Refused
    // whole when the signature or any of its entries is not right.
    internal sealed class Release
    {
        /// <summary>
        /// A game file: Parts is the checked split of Path under the game folder, Sha its lowercase
        /// hex SHA-256, and Url is empty when not given.
        /// </summary>
        public sealed class FileEntry
        {
            public string Path;
            public string[] Parts;
            public long Size;
            public string Sha;
            public string Url;
        }

        public sealed class ModEntry
        {
            public string Name;
            public long Version;
            public long Size;
            public string Sha;
            public string Url;
        }

        public sealed class PackItem
        {
            public string Name;
            public long Size;
            public string Sha;
        }

        public sealed class LauncherEntry
        {
            public long Version;
            public long Size;
            public string Sha;
            public string Url;
        }

        public string Name = "";
        public string Published = "";
        public string RunExe;
        public readonly List<string> RunArgs = new List<string>();
        public readonly List<FileEntry> Files = new List<FileEntry>();
        public readonly List<ModEntry> Mods = new List<ModEntry>();
        public string PackBase;     // null: the release has no pack
        public readonly List<PackItem> PackFiles = new List<PackItem>();
        public readonly List<PackItem> PackEntry = new List<PackItem>();
        public LauncherEntry Launcher;
        public object Servers;      // handed to the game as it is
        public long TotalBytes;
        public byte[] Raw;          // the file as served, kept byte for byte

        public static Release Read(byte[] raw, byte[] key)
        {
            byte[] manifest, signature;
            try
            {
                // The decoder throws on invalid UTF-8 rather than replacing it. A missing or
                // non-string member gives null, which Convert.FromBase64String refuses, so every
                // shape problem here, including a top level that is not an object, ends up as the
                // "shape" error.
                Dictionary<string, object> outer = Json.Obj(Json.Parse(new UTF8Encoding(false, true).GetString(raw)));
                manifest = Convert.FromBase64String(Json.Str(outer, "manifest", null));
                signature = Convert.FromBase64String(Json.Str(outer, "signature", null));
            }
            catch (Exception error) { throw new LauncherException(Problem.Manifest, error, "shape"); }
            // The signature is checked against the manifest's raw bytes, before any of it is
            // parsed.
            if (!Signature.Verify(manifest, signature, key)) throw new LauncherException(Problem.Signature);

            Dictionary<string, object> root;
            try { root = Json.Obj(Json.Parse(new UTF8Encoding(false, true).GetString(manifest))); }
            catch (Exception error) { throw new LauncherException(Problem.Manifest, error, "json"); }
            // Valid JSON that is not an object, such as an array, is refused as well.
            if (root == null) throw new LauncherException(Problem.Manifest, "json");

            Release release = new Release { Raw = raw };
            release.Name = Json.Str(root, "name", "");
            release.Published = Json.Str(root, "published", "");
            Dictionary<string, object> run = Json.Obj(Json.Get(root, "run"));
            release.RunExe = Json.Str(run, "exe", null);
            // A missing run object or exe gives null, which SafeParts refuses, so every release
            // must name a relative exe that SafeParts accepts with its game check.
            if (Paths.SafeParts(release.RunExe) == null) throw new LauncherException(Problem.Manifest, "run");
            foreach (object argument in Items(run, "args"))
            {
                if (!(argument is string)) throw new LauncherException(Problem.Manifest, "run");
                release.RunArgs.Add((string)argument);
            }

            foreach (object item in Items(root, "files"))
            {
                Dictionary<string, object> entry = Json.Obj(item);
                FileEntry file = new FileEntry { Path = Json.Str(entry, "path", null), Url = Json.Str(entry, "url", "") };
                // Files go through SafeParts with its game check, so no entry can land in pack,
                // mods or userdata; e.g. "mods/x.dll" is refused.
                file.Parts = Paths.SafeParts(file.Path);
                if (file.Parts == null) throw new LauncherException(Problem.Manifest, "files");
                file.Size = Size(entry, file.Path);
                file.Sha = Sha(entry, file.Path);
                release.Files.Add(file);
            }

            foreach (object item in Items(root, "mods"))
            {
                Dictionary<string, object> entry = Json.Obj(item);
                // A module without a version gets 0, and its name labels any size or hash error.
                ModEntry mod = new ModEntry { Name = OnePart(entry, "mods"), Version = Json.Int(entry, "version", 0), Url = Json.Str(entry, "url", "") };
                mod.Size = Size(entry, mod.Name);
                mod.Sha = Sha(entry, mod.Name);
                release.Mods.Add(mod);
            }

            Dictionary<string, object> pack = Json.Obj(Json.Get(root, "pack"));
            if (pack != null)
            {
                // PackBase is "" when the pack object lacks a base, and it stays null only when
                // there is no pack object at all.
                release.PackBase = Json.Str(pack, "base", "");
                release.PackFiles.AddRange(PackItems(pack, "files"));
                release.PackEntry.AddRange(PackItems(pack, "entry"));
            }

            Dictionary<string, object> launcher = Json.Obj(Json.Get(root, "launcher"));
            if (launcher != null)
            {
                release.Launcher = new LauncherEntry { Version = Json.Int(launcher, "version", 0), Url = Json.Str(launcher, "url", "") };
                release.Launcher.Size = Size(launcher, "launcher");
                release.Launcher.Sha = Sha(launcher, "launcher");
            }

            // Any JSON value, or null when absent.
            release.Servers = Json.Get(root, "servers");

            // TotalBytes sums every file, module and pack item; the launcher entry is left out.
            foreach (FileEntry file in release.Files) release.TotalBytes += file.Size;
            foreach (ModEntry mod in release.Mods) release.TotalBytes += mod.Size;
            foreach (PackItem item in release.PackFiles) release.TotalBytes += item.Size;
            foreach (PackItem item in release.PackEntry) release.TotalBytes += item.Size;
            return release;
        }

        private static List<object> Items(Dictionary<string, object> obj, string key)
        {
            return Json.Arr(Json.Get(obj, key)) ?? new List<object>();
        }

        private static List<PackItem> PackItems(Dictionary<string, object> pack, string key)
        {
            List<PackItem> items = new List<PackItem>();
            foreach (object item in Items(pack, key))
            {
                Dictionary<string, object> entry = Json.Obj(item);
                PackItem chunk = new PackItem { Name = OnePart(entry, "pack") };
                chunk.Size = Size(entry, chunk.Name);
                chunk.Sha = Sha(entry, chunk.Name);
                items.Add(chunk);
            }
            return items;
        }

        // A module or pack name is one safe part, never a path.
        private static string OnePart(Dictionary<string, object> entry, string where)
        {
            // SafeParts without the game check allows names like "pack". A name with a separator,
            // e.g. "a/b", splits into two parts and is refused, as is a missing name.
            string name = Json.Str(entry, "name", null);
            string[] parts = Paths.SafeParts(name, false);
            if (parts == null || parts.Length != 1) throw new LauncherException(Problem.Manifest, where);
            return name;
        }

        private static long Size(Dictionary<string, object> entry, string label)
        {
            // A missing size, a negative one, or one written as a non-integer such as 10.0 all
            // fall to -1 here and are refused; 0 is allowed.
            long size = Json.Int(entry, "size", -1);
            if (size < 0) throw new LauncherException(Problem.Manifest, label);
            return size;
        }

        private static string Sha(Dictionary<string, object> entry, string label)
        {
            // Upper-case hex is accepted by lowering it first; a missing hash becomes "" and fails
            // the length check.
            string sha = Json.Str(entry, "sha256", "").ToLowerInvariant();
            if (sha.Length != 64) throw new LauncherException(Problem.Manifest, label);
            foreach (char c in sha)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new LauncherException(Problem.Manifest, label);
            return sha;
        }
    }
}
