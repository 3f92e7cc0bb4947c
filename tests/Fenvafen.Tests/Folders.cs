using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Fenvafen.Launcher;
using Fenvafen.Stubs;
using Org.BouncyCastle.Crypto;

namespace Fenvafen.Tests
{
    // A test installation: the built launcher copied into a new temp folder whose path holds
    // content.test, so the launcher takes that folder as its installation.
    internal sealed class Installation : IDisposable
    {
        // The test build's own folder (not the shadow copy the runner loads it from).
        public static readonly string Built = Path.GetDirectoryName(new Uri(typeof(Installation).Assembly.CodeBase).LocalPath);
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Built, "..", "..", "..", "..", ".."));
        public readonly string Dir;
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        public Installation(string exe = "Fenvafen.exe", string folder = "content.test")
        {
            Dir = Path.Combine(Path.GetTempPath(), "fenvafen-" + Guid.NewGuid().ToString("N").Substring(0, 8), folder);
            Directory.CreateDirectory(Dir);
            Exe = Path.Combine(Dir, exe);
            File.Copy(Path.Combine(Built, "Fenvafen.exe"), Exe);
            foreach (string dll in Directory.GetFiles(Built, "*.dll"))
                if (Path.GetFileName(dll).StartsWith("BouncyCastle")) File.Copy(dll, Path.Combine(Dir, Path.GetFileName(dll)));
            // The WPF stand-ins are built beside the launcher's own output.
            string launcherOutput = Path.Combine(Repo, "src", "bin", new DirectoryInfo(Path.Combine(Built, "..")).Name, "net48");
            foreach (string dll in Directory.GetFiles(launcherOutput, "Presentation*.dll")) File.Copy(dll, Path.Combine(Dir, Path.GetFileName(dll)));
        }

        public readonly string Exe;

        public string this[string relative] { get { return Path.Combine(Dir, relative.Replace('\\', Path.DirectorySeparatorChar)); } }

        public void PointAt(Served served)
        {
            File.WriteAllText(this["update-url.txt"], served.Server.Address + "\n");
            File.WriteAllText(this["api-url.txt"], served.Server.Address + "\n");
        }

        // mono EXE --headless ACTION --report r.json MORE: the exit code and the report.
        public Dictionary<string, object> Run(string action, out int code, params string[] more)
        {
            string report = this["r.json"];
            if (File.Exists(report)) File.Delete(report);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" --headless " + action + " --report \"" + report + "\" " + string.Join(" ", more))
            {
                UseShellExecute = false,
                // Mono starts nothing in a folder whose name holds a backslash; the launcher
                // finds its installation by its own path, not by this one.
                WorkingDirectory = Path.GetDirectoryName(Dir),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (KeyValuePair<string, string> variable in Environment) info.EnvironmentVariables[variable.Key] = variable.Value;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                code = process.ExitCode;
                if (!File.Exists(report)) throw new Exception("no report (exit " + code + "): " + output);
            }
            return Json.Obj(Json.Parse(File.ReadAllText(report)));
        }

        public Dictionary<string, object> Run(string action, params string[] more)
        {
            int code;
            return Run(action, out code, more);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path.GetDirectoryName(Dir), true); } catch (Exception) { }
        }
    }

    // A temp folder served by the stand-in server, in this process.
    internal sealed class Served : IDisposable
    {
        public static readonly AsymmetricKeyParameter Key = ReleaseServer.ReadKey(Path.Combine(Installation.Built, "update-key.pem"));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "fenvafen-served-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly ReleaseServer Server;

        public Served(AsymmetricKeyParameter key = null)
        {
            Directory.CreateDirectory(Dir);
            Server = new ReleaseServer(Dir, 0, key ?? Key);
        }

        public string Put(string relative, byte[] bytes)
        {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public string Put(string relative, string text) { return Put(relative, Encoding.UTF8.GetBytes(text)); }

        // The README's sample release (stubs/sample), with the stand-in game as its game.exe.
        public Served Sample()
        {
            string sample = Path.Combine(Installation.Repo, "stubs", "sample");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
                Put(file.Substring(sample.Length + 1), File.ReadAllBytes(file));
            Put("versions/1/game.exe", File.ReadAllBytes(Path.Combine(Installation.Built, "game.exe")));
            return this;
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
