/*
 * Installs and updates the game from a release description: FetchRelease reads it from the server,
 * Check compares the disk with it and fills a Plan, and Apply downloads program files, unpacks
 * modules, fetches the pack, removes stale files and stores the release for the next run's stale
 * check. Check must run before Apply, because Apply only acts on the lists the Plan holds. One
 * Progress object takes byte and step counts from every stage, including the pack's worker
 * threads, and its Cancel flag is polled throughout; a cancel becomes a Cancelled
 * LauncherException. The class also fetches and swaps in a newer launcher executable. It starts
 * the game after writing launcher.json into the user data folder.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace Fenvafen.Launcher
{
    // All updating: check, fetch, verify, place, clean.
    //
    // The unit of placement is the file: the progress bars count files
    // and bytes, the check is by size else by hash, and the final removal
    // leaves the folders the release owns alone — Game\pack, Game\mods and
    // Game\userdata are not searched; elsewhere only program files and the
    // exact files an update before this one placed are removed.
    // The pack's chunks are shared between downloaders, the index is fetched
    // after the last chunk, and a failure ends the work for all.
    // Modules are unpacked into place one at a time, each behind its own
    // marker.
    internal sealed class Updater
    {
        /// <summary>
        /// At most this many threads download pack chunks at once; SyncPack starts fewer when fewer
        /// chunks are needed.
        /// </summary>
        private const int Workers = 3;
        /// <summary>
        /// Each download gets four attempts, and a pause follows each failed one: 0.6 s, 1.2 s, 1.8
        /// s, then 2.4 s before the final error.
        /// </summary>
        private const int Tries = 4;
        /// <summary>
        /// Compared with the module's listed size, which is also the size of its zip download;
        /// larger modules are hashed only on a deep check.
        /// </summary>
        private const long VerifyLimit = 24L << 20; // modules up to 24 MiB are hashed on every check

        /// <summary>
        /// Prefix for release.json and for every file, module and launcher URL; pack names are
        /// appended to it by plain concatenation.
        /// </summary>
        private readonly string baseUrl;
        /// <summary>
        /// Shared with the pack's worker threads, which report bytes and steps through it while
        /// they download.
        /// </summary>
        private readonly Progress progress;

        public Updater(string baseUrl, Progress progress)
        {
            this.baseUrl = baseUrl;
            this.progress = progress;
        }

        /// <summary>
        /// Any failure of the request becomes an Unreachable problem; errors raised while reading
        /// the description are not wrapped here and reach the caller as they are.
        /// </summary>
        public Release FetchRelease()
        {
            byte[] raw;
            try { raw = Http.Fetch(baseUrl + "/client/windows/release.json", 32 << 20, 12000); }
            catch (Exception error)
            { Log.Warn("release: no answer from " + baseUrl + " - " + error.Message);
              throw new LauncherException(Problem.Unreachable, error, error.Message); }
            // Release.Read gets the raw bytes together with the public key from Signature.
            Release release = Release.Read(raw, Signature.PublicKey());
            // The data-file count adds both pack lists, the chunks and the entries.
            Log.Info("release: " + release.Name + " " + release.Published + ", " + release.Files.Count
                + " files, " + release.Mods.Count + " modules, " + (release.PackFiles.Count + release.PackEntry.Count) + " data files");
            return release;
        }

        // The release the players already have is kept next to the game, so the
        // update knows what to remove without asking the server.
        // Absent or unusable: null.
        public static Release Cached()
        {
            // A missing file and an unreadable one both give null; StaleFiles then has no list of
            // earlier files and removes only files with code extensions.
            try { return File.Exists(Paths.CachedRelease)
                    ? Release.Read(File.ReadAllBytes(Paths.CachedRelease), Signature.PublicKey()) : null; }
            catch (Exception error)
            { Log.Warn("the kept release description is not usable: " + error.Message); return null; }
        }

        /// <summary>
        /// With deep false the check still hashes every program file and pack entry whose size
        /// matches; deep adds the progress bar, mid-file cancel, hashing of every pack chunk and of
        /// large modules, and the extra-file test for modules.
        /// </summary>
        public Plan Check(Release release, bool deep)
        {
            Plan plan = new Plan();
            // Fresh means the game folder or the release's run executable is missing.
            plan.Fresh = !Directory.Exists(Paths.Game) || !File.Exists(Path.Combine(Paths.Game, release.RunExe));
            // Only a strictly newer launcher is planned; an equal or older version leaves
            // plan.Launcher null.
            if (release.Launcher != null && release.Launcher.Version > BuildInfo.Version) plan.Launcher = release.Launcher;

            // The verify bar is sized by the listed bytes and the file count of all four lists,
            // and each loop below moves it by exactly those amounts.
            if (deep)
            {
                long total = 0;
                foreach (Release.FileEntry file in release.Files) total += file.Size;
                foreach (Release.PackItem item in release.PackFiles) total += item.Size;
                foreach (Release.PackItem item in release.PackEntry) total += item.Size;
                foreach (Release.ModEntry module in release.Mods) total += module.Size;
                progress.Reset(total, 0);
                progress.Set(Stage.Verify, 0, release.Files.Count + release.PackFiles.Count + release.PackEntry.Count + release.Mods.Count, "");
            }

            foreach (Release.FileEntry file in release.Files)
            {
                Stop();
                string target = Paths.Under(Paths.Game, file.Parts);
                // The && keeps a missing or wrongly sized file from being opened at all, so Hash
                // runs only when the size already matches.
                bool good = SizeIs(target, file.Size) && Hash(target, deep) == file.Sha;
                if (!good) Need(plan, plan.Files, file, file.Size, target + ".part");
                // When the size was wrong, Hash never counted the bytes, so they are credited here
                // and the bar still reaches its total.
                if (deep) { if (!SizeIs(target, file.Size)) progress.Worked(file.Size); progress.Step(); }
            }

            foreach (Release.ModEntry module in release.Mods)
            {
                Stop();
                // The part path is the one DownloadVerified will use for Cache\<name>.zip, so a
                // half-finished module download counts as bytes already on disk.
                if (!ModuleGood(module, deep)) Need(plan, plan.Mods, module, module.Size, Path.Combine(Paths.Cache, module.Name + ".zip.part"));
                // Module hashing uses HashOf, which reports no bytes, so each module is credited
                // with its whole listed size here.
                if (deep) { progress.Worked(module.Size); progress.Step(); }
            }

            if (release.PackBase != null)
            {
                // One listing of the pack folder, name to length and case-insensitive, replaces a
                // separate size check for every chunk.
                Dictionary<string, long> on = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(Paths.Pack))
                    foreach (FileInfo file in new DirectoryInfo(Paths.Pack).GetFiles()) on[file.Name] = file.Length;

                foreach (Release.PackItem item in release.PackFiles)
                {
                    // A quick check trusts the size alone for chunks; only a deep check reads
                    // their contents.
                    long size; bool same = on.TryGetValue(item.Name, out size) && size == item.Size;
                    if (deep)
                    {
                        Stop();
                        // Hashing counts the bytes itself, so only a chunk whose size was wrong is
                        // credited without reading.
                        if (same) same = Hash(Path.Combine(Paths.Pack, item.Name), true) == item.Sha;
                        else progress.Worked(item.Size);
                        progress.Step();
                    }
                    if (!same) Need(plan, plan.Chunks, item, item.Size, Path.Combine(Paths.Pack, item.Name + ".part"));
                }
                // Pack entries follow the same rule as program files and are hashed whenever their
                // size matches, even on a quick check.
                foreach (Release.PackItem item in release.PackEntry)
                {
                    Stop();
                    string target = Path.Combine(Paths.Pack, item.Name);
                    bool sized = SizeIs(target, item.Size);
                    bool good = sized && Hash(target, deep) == item.Sha;
                    if (!good) Need(plan, plan.Entries, item, item.Size, target + ".part");
                    if (deep) { if (!sized) progress.Worked(item.Size); progress.Step(); }
                }
            }

            // Stale files are collected on every check, so the plan always carries both what to
            // fetch and what to remove.
            plan.Stale.AddRange(StaleFiles(release));
            Log.Info((deep ? "verify: " : "check: ") + plan.Items + " to fetch (" + plan.Download
                + " bytes), " + plan.Stale.Count + " stale" + (plan.Launcher != null ? ", launcher " + plan.Launcher.Version : ""));
            return plan;
        }

        /// <summary>
        /// Adds the item to its list and its size to plan.Bytes; a leftover .part no longer than
        /// the item counts toward plan.OnDisk, so a resumed download starts the bar there. Example:
        /// a 100 MB file with a 40 MB part adds 100 MB and 40 MB. A part larger than the item
        /// counts nothing, and errors while reading its length are ignored.
        /// </summary>
        private static void Need<T>(Plan plan, List<T> list, T item, long size, string part)
        {
            list.Add(item);
            plan.Bytes += size;
            try
            {
                if (File.Exists(part))
                {
                    long have = new FileInfo(part).Length;
                    if (have <= size) plan.OnDisk += have;
                }
            }
            catch (Exception) { }
        }

        // Everything the release names is already there and confirmed by size:
        // the player may start. The check reads no hashes.
        public static bool Installed(Release release)
        {
            // Any exception, such as an unreadable marker path, answers false, so the launcher
            // never starts a game it could not confirm.
            try
            {
                foreach (Release.FileEntry file in release.Files)
                    if (!SizeIs(Paths.Under(Paths.Game, file.Parts), file.Size)) return false;
                foreach (Release.ModEntry module in release.Mods)
                {
                    // Modules are checked only by marker hash and folder presence; their recorded
                    // file sizes are left to ModuleGood.
                    Dictionary<string, object> marker = ReadMarker(module.Name);
                    if (marker == null || Json.Str(marker, "sha256", "") != module.Sha || !Directory.Exists(Path.Combine(Paths.Mods, module.Name))) return false;
                }
                foreach (Release.PackItem item in release.PackFiles)
                    if (!SizeIs(Path.Combine(Paths.Pack, item.Name), item.Size)) return false;
                foreach (Release.PackItem item in release.PackEntry)
                    if (!SizeIs(Path.Combine(Paths.Pack, item.Name), item.Size)) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool SizeIs(string path, long size)
        {
            // A missing file is simply not the right size, so callers need no separate existence
            // test.
            FileInfo info = new FileInfo(path);
            return info.Exists && info.Length == size;
        }

        private void Stop()
        {
            if (progress.Cancel) throw new LauncherException(Problem.Cancelled);
        }

        /// <summary>
        /// Reads in 1 MiB blocks; when counted, each block is reported to the progress bar and
        /// cancel is checked, so a long hash can stop between blocks.
        /// </summary>
        private string Hash(string path, bool counted)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[1 << 20];
                int got;
                while ((got = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, got, null, 0);
                    if (counted) { progress.Worked(got); Stop(); }
                }
                // The empty final block closes the hash after all data went through
                // TransformBlock.
                sha.TransformFinalBlock(buffer, 0, 0);
                // The release's hashes are compared with this text by ordinal string equality, so
                // they match only as lowercase hex.
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Reports no progress and ignores cancel; used where a file is hashed in one go.
        /// </summary>
        public static string HashOf(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return Hex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Two lowercase hex digits per byte: the bytes 0x0A and 0xFF become "0aff".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes) result.Append(value.ToString("x2"));
            return result.ToString();
        }

        /// <summary>
        /// The marker lives at ModMarkers\&lt;name&gt;.json; any error while reading or parsing
        /// gives null, so a damaged marker makes the module look absent and it is fetched again.
        /// </summary>
        private static Dictionary<string, object> ReadMarker(string name)
        {
            try
            {
                string file = Path.Combine(Paths.ModMarkers, name + ".json");
                return File.Exists(file) ? Json.Obj(Json.Parse(File.ReadAllText(file, Encoding.UTF8))) : null;
            }
            catch (Exception) { return null; }
        }

        // A module is fine when its marker agrees with the release and every
        // recorded file has its recorded size; the files are also hashed when
        // deep or when the module is small, which is what finds a file flipped
        // behind the marker's back.
        private bool ModuleGood(Release.ModEntry mod, bool deep)
        {
            Dictionary<string, object> marker = ReadMarker(mod.Name);
            string folder = Path.Combine(Paths.Mods, mod.Name);
            if (marker == null || Json.Str(marker, "sha256", "") != mod.Sha || !Directory.Exists(folder)) return false;
            // Each recorded entry is written by SyncModule as path, size and hash; a missing list
            // means the module is treated as not installed.
            List<object> files = Json.Arr(Json.Get(marker, "files"));
            if (files == null) return false;
            // Example: a 10 MiB module is hashed on every check, a 100 MiB module only on a deep
            // one.
            bool hashed = deep || mod.Size <= VerifyLimit;
            try
            {
                HashSet<string> recorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in files)
                {
                    List<object> entry = Json.Arr(item);
                    if (entry == null || entry.Count < 3) return false;
                    string[] parts = Paths.SafeParts(entry[0] as string, false);
                    // A path SafeParts rejects, or a size not read back as a long, makes the
                    // module count as broken rather than being skipped.
                    if (parts == null || !(entry[1] is long)) return false;
                    string target = Paths.Under(folder, parts);
                    // Full paths are kept so the deep check can compare them with the folder
                    // listing, case-insensitively.
                    recorded.Add(target);
                    if (!SizeIs(target, (long)entry[1])) return false;
                    if (hashed && HashOf(target) != entry[2] as string) return false;
                }
                if (deep) // nothing else must be there: an added file is a changed install
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        if (!recorded.Contains(file)) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Every game file the install once placed but the release no longer
        // names, plus chunks the release no longer names. HashSet
        // compare is case-insensitive: NTFS is.
        private static List<string> StaleFiles(Release release)
        {
            List<string> stale = new List<string>();
            // Without the install marker nothing is removed; Apply writes that marker only when it
            // installs into a missing or empty game folder.
            if (!File.Exists(Paths.InstallMarker) || !Directory.Exists(Paths.Game)) return stale;

            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Full paths of everything the new release places; these are never stale.
            foreach (Release.FileEntry file in release.Files) wanted.Add(Paths.Under(Paths.Game, file.Parts));

            // What the last release placed is what an update was allowed to
            // remove; files the player put there were never on anyone's list.
            HashSet<string> before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Release old = Cached();
            if (old != null) foreach (Release.FileEntry file in old.Files) before.Add(Paths.Under(Paths.Game, file.Parts));

            // top is true so the release's own top-level folders pack, mods and userdata are not
            // searched.
            CollectStale(new DirectoryInfo(Paths.Game), true, wanted, before, stale);

            // Pack chunks are judged separately: any .bin in the pack folder that the release does
            // not name, other than manifest.bin, is stale.
            if (release.PackBase != null && Directory.Exists(Paths.Pack))
            {
                HashSet<string> chunks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Release.PackItem item in release.PackFiles) chunks.Add(item.Name);
                foreach (FileInfo file in new DirectoryInfo(Paths.Pack).GetFiles("*.bin"))
                    if (file.Name != "manifest.bin" && !chunks.Contains(file.Name)) stale.Add(file.FullName);
            }
            return stale;
        }

        private static void CollectStale(DirectoryInfo folder, bool top, HashSet<string> wanted, HashSet<string> before, List<string> stale)
        {
            // A reparse point, such as a junction or symbolic link, is not entered, so nothing
            // outside the game folder is listed through it.
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (FileInfo file in folder.GetFiles())
            {
                string path = file.FullName;
                if (wanted.Contains(path)) continue;
                if (path.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                {   // a part of a file this release still names is kept for the resume
                    // Strips ".part" (five characters) so the part is judged by the name of the
                    // file it would become.
                    path = path.Substring(0, path.Length - 5);
                    if (wanted.Contains(path)) continue;
                }
                // A file is stale when its extension is a code extension or the previous release
                // placed it; other files the player added are left alone. Example: an unnamed
                // bin\a.dll.part is judged as a.dll and removed.
                if (CodeExtensions.Contains(Path.GetExtension(path)) || before.Contains(path)) stale.Add(file.FullName);
            }
            // Own folders are skipped only at the top; a deeper folder named mods is searched like
            // any other.
            foreach (DirectoryInfo sub in folder.GetDirectories())
                if (!top || !OwnFolder(sub.Name)) CollectStale(sub, false, wanted, before, stale);
        }

        private static bool OwnFolder(string name)
        {
            return name.Equals("pack", StringComparison.OrdinalIgnoreCase) || name.Equals("mods", StringComparison.OrdinalIgnoreCase)
                || name.Equals("userdata", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes every listed file still present, after clearing a read-only flag; the first file
        /// that cannot be deleted stops the whole clean with a Write problem naming that file.
        /// </summary>
        public void Clean(Release release, Plan plan)
        {
            List<string> folders = new List<string>();
            foreach (string path in plan.Stale)
            {
                try
                {
                    FileInfo file = new FileInfo(path);
                    if (!file.Exists) continue;
                    if ((file.Attributes & FileAttributes.ReadOnly) != 0) file.Attributes = FileAttributes.Normal;
                    file.Delete();
                    // Each folder that lost a file is remembered once, so it can be removed if it
                    // is now empty.
                    if (!folders.Contains(file.DirectoryName)) folders.Add(file.DirectoryName);
                    // Logged relative to the game folder, whose path each stale entry begins with.
                    Log.Info("removed (not part of the release): " + path.Substring(Paths.Game.Length + 1));
                }
                catch (Exception error) { throw new LauncherException(Problem.Write, error, Path.GetFileName(path)); }
            }
            // The pack's folder keeps no unfinished parts.
            if (Directory.Exists(Paths.Pack))
                foreach (string part in Directory.GetFiles(Paths.Pack, "*.part")) try { File.Delete(part); } catch (Exception) { }
            // Runs after all deletions, so a folder that lost several files is tested only once,
            // when it is already empty.
            foreach (string folder in folders) RemoveEmptied(folder);
            // Cleared so a second Clean with the same plan does nothing.
            plan.Stale.Clear();
        }

        // A folder an update just emptied also goes away — alone, never any of
        // mods/, pack/ and userdata/ themselves, and only while still inside the
        // game folder. A folder the player put things into stays.
        private static void RemoveEmptied(string folder)
        {
            // Walks upward from the emptied folder, removing each empty parent; the length test
            // stops at the game folder itself. Example: emptying Game\bin\x\y removes y, then x
            // and bin if they are empty too.
            string root = Paths.Game.TrimEnd('\\');
            while (folder != null && folder.Length > root.Length + 1 && folder.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            {
                string name = folder.Substring(root.Length + 1);
                // A name without a backslash is a direct child of the game folder, and the
                // release's own folders there are never removed.
                if (name.IndexOf('\\') < 0 && OwnFolder(name)) return;
                try
                {
                    DirectoryInfo info = new DirectoryInfo(folder);
                    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return;
                    // Any file or folder inside stops the walk, so a folder still holding the
                    // player's things stays with all its parents.
                    using (IEnumerator<string> any = Directory.EnumerateFileSystemEntries(folder).GetEnumerator())
                        if (any.MoveNext()) return;
                    info.Delete();
                }
                catch (Exception) { return; }
                folder = Path.GetDirectoryName(folder);
            }
        }

        public void Apply(Release release, Plan plan)
        {
            // Fresh only when the game folder is missing or empty, so the install marker never
            // claims a folder that already held other files.
            bool fresh = !Directory.Exists(Paths.Game) || IsEmpty(Paths.Game);
            Paths.EnsureDirectory(Paths.Game);
            Paths.EnsureDirectory(Paths.Launcher);
            if (fresh && !File.Exists(Paths.InstallMarker))
                File.WriteAllText(Paths.InstallMarker, Json.Write(new Dictionary<string, object>
                {
                    { "created", DateTime.UtcNow.ToString("o") }, { "launcher", BuildInfo.Version },
                }));

            long unpacked = 0;
            foreach (Release.ModEntry module in plan.Mods) unpacked += module.Size;
            // Room for the downloads, three times the module zips for unpacking, and 64 MiB spare.
            // Example: 500 MiB to download and one 100 MiB module need 864 MiB.
            long needed = plan.Download + unpacked * 3 + (64L << 20);
            long free = FreeSpace();
            // A free space of -1 means the drive could not be asked, and the check is then
            // skipped.
            if (free >= 0 && free < needed) throw new LauncherException(Problem.Space, needed.ToString(), free.ToString());

            // Modules are counted twice, once to download and once to unpack, and the bar starts
            // at the bytes of parts already on disk.
            progress.Reset(plan.Bytes + unpacked, plan.OnDisk);
            // One step count runs over program files, modules and pack items, so each stage
            // continues where the last one stopped.
            int step = 0, total = plan.Items;
            foreach (Release.FileEntry file in plan.Files)
            {
                progress.Set(Stage.Program, ++step, total, file.Path);
                DownloadVerified(Http.Join(baseUrl, file.Url), Paths.Under(Paths.Game, file.Parts), file.Sha, file.Size, file.Path, null);
            }
            foreach (Release.ModEntry module in plan.Mods)
            {
                progress.Set(Stage.Module, ++step, total, module.Name);
                SyncModule(module);
            }
            // The pack stage runs only when chunks or entries are missing, and it continues the
            // shared step count.
            if (plan.Chunks.Count + plan.Entries.Count > 0) SyncPack(release, plan, step, total);

            // Placed last: from here on the progress already counts every file,
            // so returning from here never sets those bars back.
            progress.Set(Stage.Finishing, total, total, "");
            Plan clean = new Plan();
            // Stale files are worked out again now, while the cached release is still the previous
            // one; Remember must come after this, or the earlier files would no longer count as
            // allowed to be removed.
            clean.Stale.AddRange(StaleFiles(release));
            Clean(release, clean);
            // Clears leftover module zips and their parts; a failure here does not fail the
            // install.
            try { if (Directory.Exists(Paths.Cache)) Paths.DeleteTree(Paths.Cache); } catch (Exception) { }
            Remember(release);
            Log.Info("installed: " + release.Name + " " + release.Published);
        }

        // Kept for the next release's stale check.
        public static void Remember(Release release)
        {
            // The copy is written beside the target and then moved, so the previous copy is
            // replaced only once the new bytes are complete; if the process stops between delete
            // and move, Cached finds no file and returns null.
            Paths.EnsureDirectory(Paths.Launcher);
            string part = Paths.CachedRelease + ".new";
            File.WriteAllBytes(part, release.Raw);
            if (File.Exists(Paths.CachedRelease)) File.Delete(Paths.CachedRelease);
            File.Move(part, Paths.CachedRelease);
        }

        private static bool IsEmpty(string folder)
        {
            // Asks for a single entry instead of listing the whole folder.
            using (IEnumerator<string> any = Directory.EnumerateFileSystemEntries(folder).GetEnumerator()) return !any.MoveNext();
        }

        private static long FreeSpace()
        {
            // Measured on the drive of Paths.Root; -1 when the drive cannot be read.
            try { return new DriveInfo(Path.GetPathRoot(Paths.Root)).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        // One download into target.part, verified, then moved into place.
        // `halted` lets the pack's workers share one stop;
        // `progress.Cancel` is always checked as well.
        private void DownloadVerified(string url, string target, string sha, long size, string label, Func<bool> halted)
        {
            Paths.EnsureDirectory(Path.GetDirectoryName(target));
            // Download target; the fixed name lets Need and FetchLauncher find a resumable part.
            string part = target + ".part";
            Exception lastError = null;
            for (int attempt = 0; attempt < Tries; attempt++)
            {
                // Checked before every attempt, so a cancel or a stop from another worker ends the
                // loop without another request.
                if (progress.Cancel || (halted != null && halted())) throw new LauncherException(Problem.Cancelled);
                try
                {
                    // The same stop test goes to Http.Download, so a transfer can be interrupted
                    // partway through.
                    Http.Download(url, part, size, progress.Moved, delegate { return progress.Cancel || (halted != null && halted()); });
                    // A wrong hash deletes the part and takes its bytes back off the bar, so the
                    // retry starts again from zero.
                    if (HashOf(part) != sha) { File.Delete(part); progress.Moved(-size); throw new LauncherException(Problem.Corrupt, label); }
                    Replace(part, target, label);
                    return;
                }
                catch (LauncherException error) { if (error.Problem != Problem.Corrupt) throw; lastError = error; Log.Warn("download: " + label + " is not what the release names (try " + (attempt + 1) + ")"); }
                catch (Exception error) { lastError = error; Log.Warn("download: " + label + " - " + error.Message + " (try " + (attempt + 1) + ")"); }
                // Waits 0.6 s after the first failure, growing by 0.6 s each time, in 100 ms
                // slices so cancel is seen quickly.
                for (int pause = 0; pause < 6 * (attempt + 1); pause++)
                {
                    if (progress.Cancel || (halted != null && halted())) throw new LauncherException(Problem.Cancelled);
                    Thread.Sleep(100);
                }
            }
            // A corrupt last attempt surfaces as Corrupt; any other final error is wrapped as a
            // Download problem naming the file.
            LauncherException failed = lastError as LauncherException;
            if (failed != null) throw failed;
            throw new LauncherException(Problem.Download, lastError, label);
        }

        /// <summary>
        /// Up to fifteen attempts, with waits growing from 80 ms by 40 ms (about 4.8 s in all);
        /// only IO and access errors are retried, and the fifteenth such error is rethrown.
        /// </summary>
        private static void Retry(Action step)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { step(); return; }
                catch (IOException) { if (attempt >= 14) throw; }
                catch (UnauthorizedAccessException) { if (attempt >= 14) throw; }
                Thread.Sleep(80 + attempt * 40);
            }
        }

        private static void Replace(string part, string target, string label)
        {
            try
            {
                // Delete and move run inside one retry, so a target still held by another process
                // is tried again as a whole.
                Retry(delegate
                {
                    if (File.Exists(target))
                    {
                        FileInfo info = new FileInfo(target);
                        // A read-only target would refuse deletion, so its attributes are reset
                        // first.
                        if ((info.Attributes & FileAttributes.ReadOnly) != 0) info.Attributes = FileAttributes.Normal;
                        info.Delete();
                    }
                    File.Move(part, target);
                });
            }
            catch (Exception error) { throw new LauncherException(Problem.Write, error, label); }
        }

        // Unpack one verified zip into Game\mods\<name>: marker out, old copy
        // out, new one in, marker last; until the marker is written the next
        // check sees the module as absent.
        private void SyncModule(Release.ModEntry mod)
        {
            // The zip is downloaded into the cache and verified against the module's hash before
            // any unpacking.
            string zip = Path.Combine(Paths.Cache, mod.Name + ".zip");
            DownloadVerified(Http.Join(baseUrl, mod.Url), zip, mod.Sha, mod.Size, mod.Name + ".zip", null);

            // Keeps the step index and count so only the stage and label change.
            progress.Set(Stage.Unpack, progress.Index, progress.Count, mod.Name);
            Paths.EnsureDirectory(Paths.Mods);
            Paths.EnsureDirectory(Paths.ModMarkers);
            // Unpacking goes into a separate staging folder inside mods; the installed copy stays
            // untouched until the whole archive has been read.
            string staging = Path.Combine(Paths.Mods, "." + mod.Name + ".new");
            string folder = Path.Combine(Paths.Mods, mod.Name);
            string marker = Path.Combine(Paths.ModMarkers, mod.Name + ".json");
            List<object> recorded = new List<object>();
            try
            {
                // Clears a staging folder left by an earlier failed unpack.
                Paths.DeleteTree(staging);
                Directory.CreateDirectory(staging);
                string wanted = mod.Name + "/";
                long written = 0, reported = 0;
                using (ZipArchive archive = new ZipArchive(new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read))
                {
                    int total = archive.Entries.Count, i = 0;
                    // An archive with more than 200000 entries is refused before any file is
                    // written.
                    if (total > 200000) throw new InvalidDataException("too many entries");
                    byte[] buffer = new byte[1 << 16];
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        Stop();
                        i++;
                        // Names ending in a slash are folder entries; they are skipped, because
                        // files create their own folders.
                        string name = entry.FullName.Replace('\\', '/');
                        if (!name.EndsWith("/"))
                        {
                            // Every file must sit under "<name>/", so one archive can only fill
                            // its own module folder.
                            if (!name.StartsWith(wanted, StringComparison.Ordinal)) throw new InvalidDataException("an entry outside the module: " + name);
                            string rest = name.Substring(wanted.Length);
                            string[] parts = Paths.SafeParts(rest, false);
                            if (parts == null) throw new InvalidDataException("an entry with a bad name: " + name);
                            string target = Paths.Under(staging, parts);
                            Paths.EnsureDirectory(Path.GetDirectoryName(target));
                            long size = 0;
                            using (SHA256 sha = SHA256.Create())
                            {
                                using (Stream input = entry.Open())
                                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
                                {
                                    int got;
                                    while ((got = input.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        size += got; written += got;
                                        // Bounds each entry by its declared length and the whole
                                        // archive by 16 GiB of written data.
                                        if (size > entry.Length || written > (16L << 30)) throw new InvalidDataException("the archive is larger than it says");
                                        output.Write(buffer, 0, got);
                                        sha.TransformBlock(buffer, 0, got, null, 0);
                                    }
                                }
                                sha.TransformFinalBlock(buffer, 0, 0);
                                // The same path, size and hash triple that ModuleGood reads back
                                // from the marker.
                                recorded.Add(new List<object> { string.Join("/", parts), size, Hex(sha.Hash) });
                            }
                        }
                        // The module's size is spread over its entries by count. Example: 90 MB
                        // and three entries give 30 MB per entry. An archive with no entries never
                        // reaches this division.
                        long now = mod.Size * i / total;
                        progress.Worked(now - reported);
                        reported = now;
                    }
                    // Credits whatever the per-entry shares left, so the unpack always adds
                    // exactly the module's size.
                    progress.Worked(mod.Size - reported);
                }

                // The marker goes first, so a stop during the swap leaves the module looking
                // absent rather than complete.
                if (File.Exists(marker)) File.Delete(marker);
                Retry(delegate { Paths.DeleteTree(folder); });
                Retry(delegate { Directory.Move(staging, folder); });
                // Written last and as UTF-8 without a byte order mark; only from here on does
                // ModuleGood accept the new folder.
                File.WriteAllText(marker, Json.Write(new Dictionary<string, object>
                {
                    { "sha256", mod.Sha }, { "version", mod.Version }, { "files", recorded },
                }), new UTF8Encoding(false));
                File.Delete(zip);
            }
            catch (LauncherException) { throw; }
            catch (InvalidDataException error)
            { try { File.Delete(zip); } catch (Exception) { } throw new LauncherException(Problem.Unpack, error, mod.Name); }
            catch (Exception error) { throw new LauncherException(Problem.Write, error, "mods\\" + mod.Name); }
        }

        // The pack's chunks shared among the downloaders, then the index:
        // one failure ends the work for all, no new chunk
        // is taken once one has failed, and the index is written only after the
        // last chunk has arrived — a load from it before would read an
        // unfinished pack.
        private void SyncPack(Release release, Plan plan, int index, int count)
        {
            Paths.EnsureDirectory(Paths.Pack);
            // Chunk and entry names are appended to this URL directly.
            string url = baseUrl + release.PackBase;
            progress.Set(Stage.Data, index, count, "");

            // Starts at -1 so the first Interlocked.Increment hands out index 0 and no two workers
            // take the same chunk.
            int next = -1;
            Exception failure = null;
            bool halt = false;
            object gate = new object();
            ThreadStart work = delegate
            {
                while (true)
                {
                    int i = Interlocked.Increment(ref next);
                    // The halt flag is read after an index is taken, so once a failure is known no
                    // worker starts a new chunk.
                    if (i >= plan.Chunks.Count || Volatile.Read(ref halt)) return;
                    Release.PackItem chunk = plan.Chunks[i];
                    try
                    {
                        DownloadVerified(url + chunk.Name, Path.Combine(Paths.Pack, chunk.Name),
                            chunk.Sha, chunk.Size, chunk.Name, () => Volatile.Read(ref halt));
                        progress.Step(); // a chunk is one file of the count, and arrives whole
                    }
                    catch (Exception error)
                    {
                        // The first real error is kept; a cancel is replaced by a later real
                        // error, so the cause reported is not the Cancelled that other workers
                        // raise after halt was set.
                        lock (gate) { if (failure == null || IsCancel(failure)) failure = error; }
                        Volatile.Write(ref halt, true);
                        return;
                    }
                }
            };
            List<Thread> workers = new List<Thread>();
            // No chunks means no threads, and the join below returns at once.
            for (int w = 0; w < Math.Min(Workers, plan.Chunks.Count); w++)
            {
                Thread thread = new Thread(work);
                thread.IsBackground = true;
                thread.Name = "Fenvafen data " + (w + 1);
                workers.Add(thread);
                thread.Start();
            }
            // All workers are joined before the result is judged, so no worker is still writing
            // when the error surfaces.
            foreach (Thread thread in workers) thread.Join();
            if (failure != null)
            {
                LauncherException failed = failure as LauncherException;
                if (failed != null) throw failed;
                throw new LauncherException(Problem.Download, failure, "pack");
            }
            // Catches a cancel that arrived after the last chunk, before the index is fetched.
            Stop();

            // manifest.bin last: a load that starts from it gets every chunk
            foreach (Release.PackItem item in plan.Entries)
            {
                // Entries are fetched one at a time and after every chunk has arrived.
                DownloadVerified(url + item.Name, Path.Combine(Paths.Pack, item.Name), item.Sha, item.Size, item.Name, null);
                progress.Step();
            }
        }

        private static bool IsCancel(Exception error)
        {
            LauncherException mine = error as LauncherException;
            // Only the launcher's own Cancelled problem counts; any other exception is a real
            // failure.
            return mine != null && mine.Problem == Problem.Cancelled;
        }

        // The launcher's own update: the published exe is downloaded
        // and checked; putting it in place and starting it is the caller's.
        public string FetchLauncher(Release.LauncherEntry entry)
        {
            // Staged under a name carrying the version, so a finished download from an earlier run
            // is reused.
            string staged = Path.Combine(Paths.UpdateDir, "Fenvafen-" + entry.Version + ".exe");
            progress.Set(Stage.Launcher, 1, 1, "");
            // A staged file with the right size and hash is returned without downloading.
            if (SizeIs(staged, entry.Size) && HashOf(staged) == entry.Sha) return staged;
            long have = 0;
            // The bar starts at the resumable part, capped at the expected size.
            if (File.Exists(staged + ".part")) have = Math.Min(entry.Size, new FileInfo(staged + ".part").Length);
            progress.Reset(entry.Size, have);
            DownloadVerified(Http.Join(baseUrl, entry.Url), staged, entry.Sha, entry.Size, "Fenvafen.exe", null);
            return staged;
        }

        // The running executable, renamed aside, the new one under its name;
        // the caller starts it and exits. Returns false when the
        // running program cannot be moved — the launch continues as before.
        public static bool SwapLauncher(string staged)
        {
            string exe = Paths.ExePath;
            string aside = exe + ".old";
            // Renaming is used because Windows lets a running executable be renamed while it
            // cannot be overwritten.
            try
            {
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(exe, aside);
            }
            catch (Exception error)
            {
                Log.Warn("launcher update: the running program cannot be moved aside - " + error.Message);
                return false;
            }
            try
            {
                // Copied, not moved, so the staged file stays in the update folder.
                File.Copy(staged, exe, false);
                Log.Info("launcher update: the new launcher is in place");
                return true;
            }
            catch (Exception error)
            {
                Log.Warn("launcher update: the new program cannot be put in place - " + error.Message);
                // Puts the old program back under its name, so the launch can continue with it.
                try { if (File.Exists(exe)) File.Delete(exe); File.Move(aside, exe); } catch (Exception) { }
                return false;
            }
        }

        public static void CleanAfterUpdate()
        {
            // Removes the copy SwapLauncher set aside; a failure is ignored, and the file stays
            // for a later call.
            try { if (File.Exists(Paths.ExePath + ".old")) File.Delete(Paths.ExePath + ".old"); }
            catch (Exception) { }
        }

        public static Process StartGame(Release release, Settings settings)
        {
            // The release's run path goes through SafeParts before it is placed under the game
            // folder.
            string exe = Paths.Under(Paths.Game, Paths.SafeParts(release.RunExe));
            try
            {
                Paths.EnsureDirectory(Paths.UserData);
                Dictionary<string, object> window = new Dictionary<string, object>
                {
                    { "mode", settings.Fullscreen ? "fullscreen" : "windowed" }, { "width", (long)settings.Width }, { "height", (long)settings.Height },
                };
                Dictionary<string, object> options = new Dictionary<string, object>
                {
                    { "language", settings.Language }, { "window", window }, { "ui_scale", settings.UiScale },
                    { "launcher", BuildInfo.Version }, { "release", release.Published },
                };
                // The servers entry is written only when the release names any.
                if (release.Servers != null) options["servers"] = release.Servers;
                string target = Path.Combine(Paths.UserData, "launcher.json");
                // Written beside the target and then moved into place, so launch settings are
                // replaced only once they are complete.
                File.WriteAllText(target + ".new", Json.WritePretty(options) + "\n", new UTF8Encoding(false));
                if (File.Exists(target)) File.Delete(target);
                File.Move(target + ".new", target);
                GameFiles.Write(release, settings);

                ProcessStartInfo info = new ProcessStartInfo(exe);
                info.WorkingDirectory = Paths.Game;
                // Without the shell the executable is started directly, with the game folder as
                // its working directory.
                info.UseShellExecute = false;
                info.Arguments = Arguments(release.RunArgs);
                Process process = Process.Start(info);
                Log.Info("the game was started: " + release.RunExe);
                return process;
            }
            catch (Exception error)
            { Log.Error("the game could not be started", error); throw new LauncherException(Problem.Start, error, release.RunExe); }
        }

        // The launch arguments from the release, Windows quoting rules applied
        // — else an argument with a space (a path) reaches the program in pieces.
        public static string Arguments(IEnumerable<string> arguments)
        {
            // Joins the arguments with single spaces; a plain argument goes in unchanged, while an
            // empty one or one with a space, tab or quote is quoted.
            StringBuilder result = new StringBuilder();
            foreach (string argument in arguments)
            {
                if (result.Length > 0) result.Append(' ');
                if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { result.Append(argument); continue; }
                result.Append('"');
                int slashes = 0;
                foreach (char c in argument)
                {
                    if (c == '\\') slashes++;
                    else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); slashes = 0; }
                    else { result.Append('\\', slashes); slashes = 0; result.Append(c); }
                }
                // Trailing backslashes are doubled so they cannot escape the closing quote: C:\My
                // Dir\ becomes "C:\My Dir\\".
                result.Append('\\', slashes * 2);
                result.Append('"');
            }
            return result.ToString();
        }

        /// <summary>
        /// Files with these extensions anywhere outside the own folders are removed when no release
        /// names them, even when no earlier release placed them.
        /// </summary>
        private static readonly HashSet<string> CodeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".exe", ".dll", ".pyd", ".py", ".pyc", ".zip", ".manifest", ".pak" };
    }
}
