using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Fenvafen.Launcher
{
    // Hands the start over to the installed launcher, and copies this one there first when
    // the installed one is older.
    internal static class SelfInstall
    {
        /// <summary>
        /// What HandOver found and did. Installed stays -1 when no file is at the installed place;
        /// VersionOf gives 0 when a file is there but unreadable or of the other build kind. Both
        /// are below Mine, so either leads to a copy.
        /// </summary>
        public sealed class Outcome
        {
            public long Mine = BuildInfo.Version;
            public long Installed = -1;        // -1 no, 0 not read, version otherwise
            public bool Copied;                // the installed launcher was older
            public bool Started;
            /// <summary>
            /// Set only when HandOver waited; otherwise it stays 0.
            /// </summary>
            public int ExitCode;
            public string Why = "";
        }

        public static bool AtInstalledPlace
        {
            get { return Paths.Same(Paths.ExePath, Paths.InstalledExe); }
        }

        // The launcher version carried in an .exe, or 0 when there is no such number to read
        // off it. The product version of a test build ends in " test"; that is taken off, and
        // a test launcher only reads versions of test launchers (and a release one only of
        // release ones).
        public static long VersionOf(string exe)
        {
            try
            {
                string version = (System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "").Trim();
                bool test = version.EndsWith(" test", StringComparison.Ordinal);
                // Example: "12 test" loses its five-character suffix and reads as 12 in a test
                // build. A bare "12" gives 0 there.
                if (test) { version = version.Substring(0, version.Length - 5).Trim(); }
                long number;
                return ((test == BuildInfo.Test) && long.TryParse(version, out number)) ? number : 0;
            }
            catch (Exception) { return 0; }
        }

        // Copy this launcher over the installed one if the installed one is older, then start
        // the installed one.
        //
        // wait is true when this program waits for the installed launcher to finish and takes
        // its exit code.
        //
        // Anything failing on the way is logged and the start goes on from this copy.
        public static Outcome HandOver(string lockName, string[] arguments, bool wait)
        {
            var outcome = new Outcome();
            string installed = Paths.InstalledExe;
            try
            {
                // The result is not kept. The call writes a first-start language to disk when none
                // is saved yet.
                Settings.Load();

                bool created;
                using (var single = new Mutex(false, lockName, out created))
                {
                    bool own = false;
                    // WaitOne(0) does not block. If another launcher of this installation holds
                    // the lock, nothing is copied.
                    try { own = single.WaitOne(0); }
                    catch (AbandonedMutexException) { own = true; } // the earlier launcher is gone: take it over
                    if (File.Exists(installed)) { outcome.Installed = VersionOf(installed); }
                    try
                    {
                        if (!own) { outcome.Why = "a launcher of this installation is running"; }
                        else if (outcome.Installed >= outcome.Mine)
                        { outcome.Why = "the installed launcher is the same or newer"; }
                        else
                        {
                            Copy(installed);
                            outcome.Copied = true;
                            outcome.Why = outcome.Installed < 0 ? "nothing was installed" : "the installed launcher was older";
                        }
                    }
                    finally
                    {
                        // Released before the installed launcher is started, so the lock covers
                        // only the version compare and the copy. ReleaseMutex throws
                        // ApplicationException when the lock is not held, and that is ignored.
                        if (own) { try { single.ReleaseMutex(); } catch (ApplicationException) { } }
                    }
                }
                // Without an installed file nothing is started and Started stays false, so the
                // caller goes on from this copy.
                if (!File.Exists(installed)) { return outcome; }

                Log.Info("self-install: " + outcome.Why + " (mine " + outcome.Mine
                    + ", installed " + outcome.Installed + ") - starting " + installed);
                var info = new ProcessStartInfo(installed)
                {
                    UseShellExecute = false,
                    Arguments = Updater.Arguments(arguments),
                    WorkingDirectory = Paths.Root,
                };
                using (var started = Process.Start(info))
                {
                    outcome.Started = true;
                    // Without wait the process handle is closed at once and the installed launcher
                    // runs on by itself.
                    if (wait) { started.WaitForExit(); outcome.ExitCode = started.ExitCode; }
                }
            }
            catch (Exception error)
            {
                Log.Warn("self-install: " + error.Message + " - going on from " + Paths.ExePath);
                // Why then holds the error instead of the reason from the compare.
                outcome.Why = error.Message;
            }
            return outcome;
        }

        // For a file that may be running: a program cannot be overwritten while it has its
        // image mapped - but it can be renamed, and the new bytes go in under the old name.
        private static void Copy(string installed)
        {
            Paths.EnsureDirectory(Paths.Root);
            // The new bytes go to a side file first, so a failed write leaves the installed
            // launcher whole.
            string newPath = installed + ".new";
            try
            {
                Write(Paths.ExePath, newPath);
                if (File.Exists(installed))
                {
                    try { File.Delete(installed); }
                    catch (Exception)
                    {
                        // Delete fails while the installed launcher is running, and renaming it
                        // frees its name. Only one .old is kept: an earlier one is removed first.
                        string old = installed + ".old";
                        if (File.Exists(old)) { File.Delete(old); }
                        File.Move(installed, old);
                    }
                }
                // If this move or any step above throws, the finally removes the leftover .new
                // file.
                File.Move(newPath, installed);
            }
            finally { try { if (File.Exists(newPath)) { File.Delete(newPath); } } catch (Exception) { } }

            // The files that ship beside the launcher go along too.
            foreach (var companion in Paths.Companions)
            {
                string source = Path.Combine(Paths.ExeDir, companion);
                // Companions are overwritten in place rather than renamed. Only those present
                // beside this launcher go along, and one already in its place stays as it is.
                string target = Path.Combine(Paths.Root, companion);
                if (File.Exists(source) && !Paths.Same(source, target)) { Write(source, target); }
            }
        }

        private static void Write(string source, string target)
        {
            // The source's read and delete sharing keeps readers, renames and deletes of it from
            // being shut out during the copy. FileMode.Create truncates an existing target.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            { input.CopyTo(output); }
        }
    }
}
