using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Fenvafen.Launcher;
using Xunit;

namespace Fenvafen.Tests
{
    // The installation's own jobs: shortcuts, self-install, the launcher's own update, uninstall
    // and the log upload. The shell writes into the test's own folders.
    public class InstallationTests
    {
        private static Installation WithShell(Installation install)
        {
            string shell = Path.Combine(Path.GetDirectoryName(install.Dir), "shell");
            install.Environment["FENVAFEN_SHELL_TEST"] = shell;
            install.Environment["HOME"] = Path.Combine(Path.GetDirectoryName(install.Dir), "home");
            return install;
        }

        private static string LinkTarget(string link) { return File.ReadAllLines(link)[0]; }

        [Fact]
        public void InstallWritesTheStartMenuLinkAndTheAppEntryAndTheDesktopLinkOnlyWhenAsked()
        {
            using (Served served = new Served().Sample())
            using (Installation install = WithShell(new Installation()))
            {
                install.PointAt(served);
                Directory.CreateDirectory(install["launcher"]);
                File.WriteAllText(install["launcher/settings.json"], "{\"language\": \"en\", \"desktop_shortcut\": false}");
                Dictionary<string, object> shell = Json.Obj(Json.Get(install.Run("install"), "shell"));
                Assert.True(Json.Bool(shell, "registered", false));
                Assert.Equal(install.Exe, LinkTarget(Json.Str(shell, "start_menu", null)));
                Assert.False(File.Exists(Json.Str(shell, "desktop", null)));
            }
        }

        [Fact]
        public void ShortcutOffAndOnSaveTheSettingAndMoveTheDesktopLink()
        {
            using (Served served = new Served().Sample())
            using (Installation install = WithShell(new Installation()))
            {
                install.PointAt(served);
                string desktop = Json.Str(Json.Obj(Json.Get(install.Run("install"), "shell")), "desktop", null);
                Assert.Equal(install.Exe, LinkTarget(desktop));

                Dictionary<string, object> report = install.Run("shortcut-off");
                Assert.True(Json.Bool(Json.Obj(Json.Get(report, "shell")), "registered", false));
                Assert.False(File.Exists(desktop));
                Assert.False(Json.Bool(Json.Obj(Json.Parse(File.ReadAllText(install["launcher/settings.json"]))), "desktop_shortcut", true));

                install.Run("shortcut-on");
                Assert.Equal(install.Exe, LinkTarget(desktop));
                Assert.True(Json.Bool(Json.Obj(Json.Parse(File.ReadAllText(install["launcher/settings.json"]))), "desktop_shortcut", false));
            }
        }

        [Fact]
        public void InstallSelfCopiesTheSetupToItsPlaceAndRunsIt()
        {
            using (Installation install = new Installation("Setup_hu.exe"))
            {
                File.WriteAllText(install["update-url.txt"], "http://127.0.0.1:1\n");
                int code;
                Dictionary<string, object> report = install.Run("install-self", out code);
                Assert.Equal(0, code);
                Assert.Equal("Fenvafen.exe", Json.Str(report, "exe", null));
                Assert.Equal("hu", Json.Str(report, "language", null));
                Dictionary<string, object> handover = Json.Obj(Json.Parse(File.ReadAllText(install["r.json.handover.json"])));
                Assert.True(Json.Bool(handover, "copied", false));
                Assert.True(Json.Bool(handover, "started", false));
                Assert.Equal(File.ReadAllBytes(install.Exe), File.ReadAllBytes(install["Fenvafen.exe"]));
                Assert.Equal("http://127.0.0.1:1\n", File.ReadAllText(install["update-url.txt"]));
            }
        }

        [Fact]
        public void TheHandOverReadsTheBuiltLaunchersVersion()
        {
            // This process's folder is not a test build's, and neither is the launcher's version.
            Assert.Equal(BuildInfo.Version, SelfInstall.VersionOf(Path.Combine(Installation.Built, "Fenvafen.exe")));
        }

        [Fact]
        public void ANewerLauncherIsPutInPlaceAndStartedOnce()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                // The built launcher with a few bytes more, so the new one is told from the old.
                byte[] newer = File.ReadAllBytes(install.Exe);
                Array.Resize(ref newer, newer.Length + 16);
                served.Put("launcher/Fenvafen-451433.exe", newer);
                served.Put("manifest.json", File.ReadAllText(Path.Combine(served.Dir, "manifest.json"))
                    .Replace("\"servers\":", "\"launcher\": { \"version\": 451433, \"url\": \"/launcher/Fenvafen-451433.exe\" },\n  \"servers\":"));

                int code;
                Dictionary<string, object> report = install.Run("check", out code);
                Assert.Equal(0, code);
                // The report is the new launcher's: it did not update again.
                Assert.Equal("NeedInstall", Json.Str(report, "result", null));
                Assert.Equal(newer, File.ReadAllBytes(install.Exe));
                string log = File.ReadAllText(install["launcher/log.txt"]);
                Assert.Contains("launcher update: the new launcher is in place", log);
                Assert.Contains("version 451433 was installed but this program is version 451432", log);
            }
        }

        [Fact]
        public void UninstallRemovesTheInstallationAndKeepsUserdataOnlyWhenAsked()
        {
            foreach (bool keep in new[] { true, false })
            using (Served served = new Served().Sample())
            // One folder named x\y\content.test: RootProblem counts its backslashes as folders.
            using (Installation install = WithShell(new Installation(folder: "x\\y\\content.test")))
            {
                install.PointAt(served);
                Dictionary<string, object> shell = Json.Obj(Json.Get(install.Run("install"), "shell"));
                string registry = Path.Combine(install.Environment["HOME"], ".mono", "registry");
                Directory.CreateDirectory(install["game/userdata"]);
                File.WriteAllText(install["game/userdata/saved.txt"], "mine");
                int code;
                Dictionary<string, object> report = install.Run("uninstall", out code, keep ? "--keep-userdata" : "");
                Assert.Equal(0, code);
                Assert.Equal("Done", Json.Str(report, "result", null));
                Assert.True(Json.Bool(report, "exe_left", false));
                foreach (string gone in new[] { "game/game.exe", "game/data/config.txt", "update-url.txt", "api-url.txt",
                    Json.Str(shell, "start_menu", null), Json.Str(shell, "desktop", null) })
                    Assert.False(File.Exists(install[gone]), gone);
                Assert.False(Directory.Exists(install["game/pack"]) || Directory.Exists(install["launcher"]));
                Assert.Empty(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories));
                Assert.Equal(keep, File.Exists(install["game/userdata/saved.txt"]));
                Assert.Equal(keep, Directory.Exists(install["game"]));
            }
        }

        [Fact]
        public void TheLogOfAnUncleanRunIsSentOnceAndNotWhenOff()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                install.Run("install");
                int gone;
                using (Process ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
                {
                    ended.WaitForExit();
                    gone = ended.Id;
                }
                Directory.CreateDirectory(install["game/userdata"]);
                File.WriteAllText(install["game/log.txt"], "the game said goodbye\n");
                File.WriteAllText(install["game/userdata/run.marker"], "pid=" + gone + "\nstarted=1765000000\n");

                Dictionary<string, object> report = install.Run("check");
                Assert.Equal("unclean: sent, HTTP 200", Json.Str(report, "log_upload", null));
                Assert.False(File.Exists(install["game/userdata/run.marker"]));
                string received = File.ReadAllText(Path.Combine(served.Dir, "client", "log.txt"));
                Assert.StartsWith("X-Reason: unclean\n", received);
                Assert.Contains("the game said goodbye", received);

                File.WriteAllText(install["game/userdata/run.marker"], "pid=" + gone + "\n");
                File.WriteAllText(install["log-url.txt"], "off\n");
                Assert.Equal("unclean: sending is off", Json.Str(install.Run("check"), "log_upload", null));
                Assert.Equal(received, File.ReadAllText(Path.Combine(served.Dir, "client", "log.txt")));
            }
        }
    }
}
