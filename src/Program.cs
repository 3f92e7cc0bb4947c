using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fenvafen.Launcher
{
    // The start: the window, the uninstall window, or a job without a window (--headless).
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string action = Value(args, "--headless");
            string report = Value(args, "--report");
            string uiTest = Value(args, "--ui-test");
            string language = Value(args, "--language");
            long updatedTo;
            if (!long.TryParse(Value(args, "--updated"), out updatedTo)) updatedTo = 0;
            bool uninstall = Array.IndexOf(args, "--uninstall") >= 0;

            // One id per installation: the first 8 bytes of the SHA-256 of its lower-cased root.
            StringBuilder id = new StringBuilder("Fenvafen-");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Paths.Root.ToLowerInvariant()));
                for (int index = 0; index < 8; index++) id.Append(hash[index].ToString("x2"));
            }
            string lockName = "Local\\" + id;

            // A launcher started from elsewhere hands over to the installed one.
            if (action == null && !uninstall && !SelfInstall.AtInstalledPlace)
            {
                if (SelfInstall.HandOver(lockName, args, false).Started) return 0;
            }

            Mutex single = new Mutex(false, lockName);
            bool alone;
            try { alone = single.WaitOne(0); }
            catch (AbandonedMutexException) { alone = true; } // the earlier launcher is gone
            bool held = alone;
            Action letGo = delegate
            {
                if (!held) return;
                held = false;
                try { single.ReleaseMutex(); } catch (ApplicationException) { }
            };

            try
            {
                if (action != null) return Headless.Run(action, report, updatedTo, args, letGo, lockName, alone);
                if (uninstall) return UninstallApp.Run(alone);
                if (!alone)
                {
                    App.ShowTheOther(id.ToString());
                    return 0;
                }
                return App.Run(id.ToString(), letGo, updatedTo, args, uiTest, language);
            }
            finally { GC.KeepAlive(single); }
        }

        // The value that follows a flag, or null.
        private static string Value(string[] args, string flag)
        {
            int at = Array.IndexOf(args, flag);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }
    }
}
