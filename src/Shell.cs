/*
 * Gives the game a place beside installed apps: Start menu and desktop shortcuts written through
 * the IShellLinkW and IPersistFile COM interfaces, and a per-user uninstall entry under
 * HKEY_CURRENT_USER. Every public action first checks Active, which holds in test mode
 * (FENVAFEN_SHELL_TEST names a folder) or in the default layout of a release build. Test mode
 * sends the shortcuts into Desktop and StartMenu subfolders of that folder and gives the entry a
 * registry key derived from the folder. Shortcuts and the entry point at Target. Removal only
 * touches shortcuts that point at this install or this launcher, and only an entry whose
 * InstallLocation is Paths.Root. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Fenvafen.Launcher
{
    // What puts the game beside the apps: the shortcuts and the entry in the list of
    // installed programs.
    internal static partial class Shell
    {
        // How the game presents itself in the installed-apps list.
        public const string AppName = "Fenvafen";

        /// <summary>
        /// The same file name is used in both folders.
        /// </summary>
        private const string LinkName = "Fenvafen.lnk";
        /// <summary>
        /// The standard per-user Uninstall key, which the installed-programs list reads.
        /// </summary>
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Fenvafen";
        /// <summary>
        /// The trailing backslash lets the per-folder tag be appended directly.
        /// </summary>
        private const string TestKey = "Software\\Fenvafen-Test\\";

        // Overrides the two places shortcuts are written, and switches this entry to its own
        // registry key.
        private static readonly string TestFolder = Folder(Environment.GetEnvironmentVariable("FENVAFEN_SHELL_TEST"));

        /// <summary>
        /// Blank or unset means no test mode; an unusable path also gives null, and trailing
        /// slashes are cut so "C:\t\" and "C:\t" count as the same folder.
        /// </summary>
        private static string Folder(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) { return null; }
            try { return Path.GetFullPath(value.Trim()).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }

        public static bool Testing { get { return TestFolder != null; } }

        // Only the normal layout of a release build has a system registration of its own.
        public static bool Active { get { return Testing || (Paths.DefaultRoot && !BuildInfo.Test); } }

        public static string DesktopLink
        {
            // Outside test mode this is the real desktop folder.
            get { return Path.Combine(Testing ? Path.Combine(TestFolder, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName); }
        }

        public static string StartMenuLink
        {
            // Outside test mode this is the Start menu's Programs folder.
            get { return Path.Combine(Testing ? Path.Combine(TestFolder, "StartMenu") : Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName); }
        }

        public static string RegistryPath
        {
            get
            {
                if (!Testing) { return UninstallKey; }
                // Tags each test folder with "t-" plus the first 8 SHA-256 bytes of its lowercased
                // path as 16 hex digits, so each folder has its own key and folders that differ
                // only in case share one.
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(TestFolder.ToLowerInvariant()));
                    var tag = new StringBuilder("t-");
                    for (int index = 0; index < 8; index++) { tag.Append(hash[index].ToString("x2")); }
                    return TestKey + tag;
                }
            }
        }

        // What shortcuts point at: the installed launcher when there is one, this copy
        // otherwise.
        public static string Target
        {
            get { return File.Exists(Paths.InstalledExe) ? Paths.InstalledExe : Paths.ExePath; }
        }

        public static bool Registered
        {
            get
            {
                // An entry counts only when its InstallLocation is this root, so an entry written
                // for another install location is left alone.
                if (!Active) { return false; }
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    { return key != null && Paths.Same(Convert.ToString(key.GetValue("InstallLocation", "")), Paths.Root); }
                }
                catch (Exception) { return false; }
            }
        }

        // Keeps the installed-app entry current, once there is one.
        public static void Refresh(Release release)
        {
            // Only updates an entry this install already has; it never creates one.
            if (!Registered) { return; }
            try { Register(release, release == null ? 0 : release.TotalBytes); }
            catch (Exception error) { Log.Warn("shell: " + error.Message); }
        }

        /// <summary>
        /// One try covers every step, so if a shortcut fails, the registration after it is skipped
        /// too.
        /// </summary>
        public static void Install(bool desktop, Release release)
        {
            if (!Active) { return; }
            try
            {
                WriteLink(StartMenuLink);
                if (desktop) { WriteLink(DesktopLink); }
                Register(release, release == null ? 0 : release.TotalBytes);
                Log.Info("shell: shortcuts and the list of apps" + (Testing ? " (test folder " + TestFolder + ")" : ""));
            }
            catch (Exception error) { Log.Warn("shell: " + error.Message); }
        }

        // The settings' checkbox: the desktop icon exactly as asked, nothing else.
        public static bool SetDesktopShortcut(bool on)
        {
            // Returns false when inactive or on failure, and true otherwise, including when the
            // shortcut was already as asked.
            if (!Active) { return false; }
            try
            {
                if (on) { WriteLink(DesktopLink); } else { RemoveLink(DesktopLink); }
                return true;
            }
            catch (Exception error) { Log.Warn("shell: the desktop shortcut - " + error.Message); return false; }
        }

        public static bool HasDesktopShortcut()
        {
            // A desktop shortcut that points somewhere else does not count as present.
            try { return Active && File.Exists(DesktopLink) && Ours(DesktopLink); }
            catch (Exception) { return false; }
        }

        public static void Remove()
        {
            if (!Active) { return; }
            // Only what this launcher wrote, and only while it still points at this install -
            // a shortcut somebody repointed at something else stays theirs.
            try { RemoveLink(StartMenuLink); }
            catch (Exception error) { Log.Warn("shell: " + error.Message); }
            // Each removal has its own try, so one failure does not stop the rest.
            try { RemoveLink(DesktopLink); }
            catch (Exception error) { Log.Warn("shell: " + error.Message); }
            // Passing false means a missing key is not an error.
            try { if (Registered) { Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); } }
            catch (Exception error) { Log.Warn("shell: " + error.Message); }
        }

        private static void Register(Release release, long bytes)
        {
            // The size shown is the release's bytes plus the launcher file; if the file cannot be
            // read, only the release's bytes count.
            string target = Target;
            long size = bytes;
            try { size += new FileInfo(target).Length; }
            catch (Exception) { }
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayIcon", target);
                key.SetValue("InstallLocation", Paths.Root);
                key.SetValue("Publisher", AppName);
                key.SetValue("URLInfoAbout", "https://www.game-host.example");
                // The release's Published text when it has one, otherwise the launcher's own
                // version.
                key.SetValue("DisplayVersion", release != null && release.Published.Length > 0 ? release.Published : BuildInfo.Version.ToString());
                // Marks the entry as having no modify or repair action.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in KiB, at least 1 and capped at int.MaxValue: a
                // 5,368,709,120-byte release with a 2,097,152-byte launcher gives 5,244,928.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(1, size / 1024)), RegistryValueKind.DWord);
                // The path is quoted so a folder with spaces stays one argument.
                key.SetValue("UninstallString", "\"" + target + "\" --uninstall");
            }
        }

        /// <summary>
        /// A snapshot of where shortcuts and the entry live and whether they are in place.
        /// </summary>
        public static Dictionary<string, object> Describe()
        {
            return new Dictionary<string, object>
            {
                { "active", Active }, { "testing", Testing }, { "registered", Registered },
                { "registry", "HKCU\\" + RegistryPath }, { "desktop", DesktopLink },
                { "start_menu", StartMenuLink }, { "target", Target },
            };
        }

        // A shortcut counts as this install's if it points at it - or at this launcher.
        private static string TargetOf(string link)
        {
            // Declared outside the try so finally can release the COM object even when loading
            // fails.
            object shell = null;
            try
            {
                shell = new ShellLink();
                ((IPersistFile)shell).Load(link, 0);
                // A 1024-character buffer; an empty path comes back as null, just as a failed load
                // does.
                var path = new StringBuilder(1024);
                ((IShellLinkW)shell).GetPath(path, path.Capacity, IntPtr.Zero, 4);
                return path.Length > 0 ? path.ToString() : null;
            }
            catch (Exception) { return null; }
            finally { if (shell != null) { Marshal.FinalReleaseComObject(shell); } }
        }

        private static bool Ours(string link)
        {
            string target = TargetOf(link);
            // A shortcut to this running copy counts as well as one to the installed launcher.
            return target != null && (Paths.Same(target, Paths.InstalledExe) || Paths.Same(target, Paths.ExePath));
        }

        private static void WriteLink(string link)
        {
            string target = Target;
            // A shortcut that already points at Target is kept; one pointing anywhere else is
            // overwritten.
            if (File.Exists(link))
            {
                string existing = TargetOf(link);
                if (existing != null && Paths.Same(existing, target)) { return; }   // already right
            }
            // Creates the folder, as a test folder's subfolders may not exist yet.
            Paths.EnsureDirectory(Path.GetDirectoryName(link));
            object shell = new ShellLink();
            try
            {
                var shortcut = (IShellLinkW)shell;
                shortcut.SetPath(target);
                shortcut.SetWorkingDirectory(Paths.Root);
                shortcut.SetIconLocation(target, 0);
                shortcut.SetDescription(AppName);
                ((IPersistFile)shell).Save(link, true);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        private static void RemoveLink(string link)
        {
            if (!File.Exists(link) || !Ours(link)) { return; }
            var info = new FileInfo(link);
            // Delete fails on a read-only file, so the attribute is cleared first.
            if ((info.Attributes & FileAttributes.ReadOnly) != 0) { info.Attributes = FileAttributes.Normal; }
            info.Delete();
        }

        /// <summary>
        /// COM calls go by slot position, so these methods must stay in this order and none may be
        /// dropped, even unused ones, or later calls reach the wrong slot.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder folder, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
            void GetHotkey(out short key);
            void SetHotkey(short key);
            void GetShowCmd(out int show);
            void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
