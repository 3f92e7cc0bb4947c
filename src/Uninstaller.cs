using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// Takes the whole installation away: the game, this launcher, the shortcuts and the list of apps,
    /// and, unless asked not to, what the player kept in it.
    ///
    /// It only ever works on the installation this launcher was started from, and only when that folder
    /// is a real folder (not a link) with a launcher\install.json in it. Anything else is refused.
    /// </summary>
    static class Uninstaller
    {
        public enum Kind
        {
            Done,
            Refused,
            Running,
            Failed
        }

        public sealed class Result
        {
            public Kind Kind = Kind.Done;
            public readonly List<string> Removed = new List<string>();
            public bool ExeLeft;
            public string Detail = "";
        }

        /// <summary>
        /// Why the folder cannot be taken to be the installation, or null when it can: a network folder,
        /// a drive's top folder or one right under it, one of Windows' or the player's own folders, a
        /// folder that does not exist, a link, and a folder without the launcher's install marker.
        /// </summary>
        public static string RootProblem(string root)
        {
            try
            {
                // The trailing backslash is trimmed so the segment count below is the same with or
                // without one.
                string path = Path.GetFullPath(root).TrimEnd('\\');
                if (path.StartsWith("\\\\"))
                {
                    return "a network folder";
                }

                // A drive's top folder, or a folder right under it.
                if (path.Split('\\').Length < 3)
                {
                    return "too close to the top of the drive";
                }

                // Paths.Same compares the whole path with the drive root.
                if (Paths.Same(path, Path.GetPathRoot(path)))
                {
                    return "a drive's top folder";
                }

                // Windows' own folders, and the player's own ones within them: none of them is ever the
                // installation, whatever sits under it and says otherwise.
                List<string> windows = new List<string>();
                foreach (Environment.SpecialFolder kind in new[] {
                    Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolder.Desktop,
                    Environment.SpecialFolder.DesktopDirectory,
                    Environment.SpecialFolder.Personal,
                    Environment.SpecialFolder.MyPictures,
                    Environment.SpecialFolder.MyMusic,
                    Environment.SpecialFolder.MyVideos,
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.System,
                    Environment.SpecialFolder.StartMenu,
                    Environment.SpecialFolder.Programs,
                    Environment.SpecialFolder.Startup
                })
                {
                    string folder = Environment.GetFolderPath(kind);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        windows.Add(folder);
                    }
                }

                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home))
                {
                    // The player's downloads and app data, and the folder all the users' homes are in.
                    windows.Add(Path.Combine(home, "Downloads"));
                    windows.Add(Path.Combine(home, "AppData"));
                    // This adds the parent of the home folder, the folder that holds all users'
                    // homes.
                    windows.Add(Path.GetDirectoryName(home));
                }

                foreach (string folder in windows)
                {
                    // Only an exact match is refused; a folder further down inside one of these is
                    // allowed when it carries the marker.
                    if (Paths.Same(path, folder))
                    {
                        return "one of Windows' own folders";
                    }
                }

                DirectoryInfo game = new DirectoryInfo(path);
                if (!game.Exists)
                {
                    return "no such folder";
                }

                // The folder itself has to be a folder: a link to one is not taken.
                if ((game.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return "a link, not a folder";
                }

                // The launcher's own folder, with the install.json marker in it; neither may be a link.
                DirectoryInfo own = new DirectoryInfo(Path.Combine(path, "launcher"));
                FileInfo marker = new FileInfo(Path.Combine(path, "launcher", "install.json"));
                // The launcher folder and its marker are both checked for links too, so a linked
                // marker cannot make another folder look like an installation.
                if (!own.Exists || (own.Attributes & FileAttributes.ReparsePoint) != 0
                    || !marker.Exists || (marker.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return "not an installation the launcher made (no launcher\\install.json)";
                }

                return null;
            }
            catch (Exception exception)
            {
                // Any failure while checking is returned as the reason, so a path that cannot be
                // checked is refused rather than accepted.
                return exception.Message;
            }
        }

        /// <summary>
        /// Whether anything is running out of the game folder: whether one of its programs or libraries
        /// (.exe, .dll, .pyd) is held open. The pack and userdata folders at its top are not looked at.
        /// </summary>
        public static bool GameRunning()
        {
            try
            {
                DirectoryInfo game = new DirectoryInfo(Paths.Game);
                if (!game.Exists || (game.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                return InUse(game, true);
            }
            catch (Exception)
            {
                // A failure to look counts as not running, so the uninstall then goes ahead.
                return false;  // cannot look, assume not
            }
        }

        static bool InUse(DirectoryInfo folder, bool top)
        {
            foreach (FileInfo file in folder.GetFiles())
            {
                string kind = file.Extension.ToLowerInvariant();
                if (!(kind == ".exe" || kind == ".dll" || kind == ".pyd"))
                {
                    continue;
                }

                // A link to one of those is not looked at.
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                try
                {
                    // Opening for writing fails with an IOException when another process holds the
                    // file without sharing, which is taken to mean it is in use.
                    using (new FileStream(file.FullName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                }
                catch (IOException)
                {
                    return true;   // holds it open
                }
                catch (UnauthorizedAccessException)
                {
                    // Access refused on a read-only file is expected and not taken as use; on any
                    // other file it is.
                    if ((file.Attributes & FileAttributes.ReadOnly) == 0)
                    {
                        return true;   // refused though not read-only: taken as in use
                    }
                }
            }

            foreach (DirectoryInfo inner in folder.GetDirectories())
            {
                // Linked subfolders are not walked, so the search stays inside the game folder.
                if ((inner.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                // The packs and what the player kept at the game's top are not looked at.
                if (top && (inner.Name.Equals("pack", StringComparison.OrdinalIgnoreCase)
                    || inner.Name.Equals("userdata", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (InUse(inner, false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the installation away. The game first (everything in it, except what the player kept in
        /// it when keepUserData says so), then the shortcuts and the list of apps, then this launcher's
        /// own folder, its companion files and, unless it is the running copy, the launcher itself.
        /// </summary>
        /// <param name="alone">Whether no other launcher is running; when one is, nothing is taken away.</param>
        public static Result Run(bool keepUserData, bool alone)
        {
            Result result = new Result();
            string folder = Paths.Root;
            string problem = RootProblem(folder);
            if (problem != null)
            {
                result.Kind = Kind.Refused;
                result.Detail = problem;
                return result;
            }

            // The root is checked first, so a refused folder is reported as Refused even while
            // something runs.
            if (!alone || GameRunning())
            {
                Log.Warn("uninstall: the game or a launcher is running");
                result.Kind = Kind.Running;
                return result;
            }

            Log.Info("uninstall: " + folder + (keepUserData ? " (keeping game\\userdata)" : ""));
            string step = "game";
            try
            {
                DirectoryInfo game = new DirectoryInfo(Paths.Game);
                if (game.Exists)
                {
                    // A linked game folder is passed whole to DeleteTree, even when user data
                    // would otherwise be kept.
                    if (!keepUserData || (game.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        Paths.DeleteTree(game.FullName);
                    }
                    else
                    {
                        foreach (FileInfo file in game.GetFiles())
                        {
                            step = "game\\" + file.Name;
                            // A read-only file would refuse to be deleted, so the flag is cleared
                            // first.
                            if ((file.Attributes & FileAttributes.ReadOnly) != 0) { file.Attributes = FileAttributes.Normal; }
                            file.Delete();
                        }

                        foreach (DirectoryInfo inner in game.GetDirectories())
                        {
                            // Only userdata at the game's top is kept; the pack folder goes with
                            // the rest.
                            if (inner.Name.Equals("userdata", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;  // what the player kept in it is kept
                            }

                            step = "game\\" + inner.Name;
                            Paths.DeleteTree(inner.FullName);
                        }
                    }

                    // The entry text follows keepUserData, not whether a userdata folder was
                    // actually there.
                    result.Removed.Add(keepUserData ? "game (but game\\userdata)" : "game");
                }

                step = "shortcuts";
                Shell.Remove();
                result.Removed.Add("shortcuts, list of apps");

                step = "launcher";
                // The launcher's own folder goes from here on, so nothing more is logged.
                Log.Off = true;
                DirectoryInfo own = new DirectoryInfo(Paths.Launcher);
                foreach (FileInfo file in own.GetFiles())
                {
                    // The install marker only goes with the folder, at the end.
                    if (Paths.Same(file.FullName, Paths.InstallMarker))
                    {
                        continue;
                    }

                    step = "launcher\\" + file.Name;
                    if ((file.Attributes & FileAttributes.ReadOnly) != 0) { file.Attributes = FileAttributes.Normal; }
                    file.Delete();
                }

                foreach (DirectoryInfo inner in own.GetDirectories())
                {
                    step = "launcher\\" + inner.Name;
                    Paths.DeleteTree(inner.FullName);
                }

                foreach (string name in Paths.Companions)
                {
                    // step is set before each deletion so a failure reports which item stopped the
                    // run.
                    step = name;
                    Remove(Path.Combine(folder, name), result);
                }

                foreach (string spare in new[] { ".old", ".new" })
                {
                    step = "Fenvafen.exe" + spare;
                    Remove(Paths.InstalledExe + spare, result);
                }

                // The launcher folder with its install marker goes after the files beside it, so a
                // run stopped by one of them can be repeated.
                step = "launcher";
                Paths.DeleteTree(Paths.Launcher);
                result.Removed.Add("launcher");

                // The running copy cannot delete itself while it runs: it is left to SelfDelete.
                step = "Fenvafen.exe";
                // The running copy sets ExeLeft, and the root folder is left for SelfDelete to
                // remove once it is empty.
                if (SelfInstall.AtInstalledPlace)
                {
                    result.ExeLeft = true;
                }
                else
                {
                    Remove(Paths.InstalledExe, result);
                    RemoveIfEmpty(folder);
                }
            }
            catch (Exception exception)
            {
                Log.Error("uninstall: " + step, exception);
                result.Kind = Kind.Failed;
                result.Detail = step;
            }

            return result;
        }

        static void Remove(string path, Result result)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists)
            {
                return;
            }

            if ((file.Attributes & FileAttributes.ReadOnly) != 0)
            {
                file.Attributes = FileAttributes.Normal;
            }

            file.Delete();
            result.Removed.Add(file.Name);
        }

        static void RemoveIfEmpty(string folder)
        {
            try
            {
                // Only the first entry is read, which is enough to know the folder is not empty.
                using (IEnumerator<string> left = Directory.EnumerateFileSystemEntries(folder).GetEnumerator())
                {
                    if (left.MoveNext())
                    {
                        return;
                    }
                }

                // Directory.Delete without recursion only removes an empty folder.
                Directory.Delete(folder);
            }
            catch (Exception)
            {
                // Best effort: a folder that is not empty, or cannot be removed, is left.
            }
        }

        /// <summary>
        /// Takes the running copy of this launcher away once it has stopped running. Windows will not let
        /// a running program be deleted, so a hidden cmd is started that keeps trying to delete it for a
        /// while and then removes the installation folder if it is empty. The paths are handed over in
        /// environment variables, so nothing of them is read as part of the command.
        /// </summary>
        public static void SelfDelete()
        {
            try
            {
                string system = Environment.SystemDirectory;
                // cmd.exe is taken from the system folder by its full path rather than looked up
                // on the search path.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(system, "cmd.exe"))
                {
                    Arguments = "/d /s /c \"(for /l %i in (1,1,40) do @if exist \"%FENVAFEN_RM_EXE%\" "
                        + "(del /f /q \"%FENVAFEN_RM_EXE%\" >nul 2>&1 & if exist \"%FENVAFEN_RM_EXE%\" "
                        + "ping -n 2 127.0.0.1 >nul)) & rmdir \"%FENVAFEN_RM_ROOT%\" >nul 2>&1\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = system
                };
                // Both paths come from environment variables, which cmd expands into text it does
                // not parse again, so quotes or ampersands in a path do not become part of the
                // command.
                start.EnvironmentVariables["FENVAFEN_RM_EXE"] = Paths.ExePath;
                start.EnvironmentVariables["FENVAFEN_RM_ROOT"] = Paths.Root;
                // The started process is not waited for; disposing the handle leaves cmd running
                // after the launcher exits.
                using (Process.Start(start)) { }
            }
            catch (Exception)
            {
                // Best effort: only the launcher's own file and its folder are left.
            }
        }
    }
}
