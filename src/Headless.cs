/*
 * Runs one named action without a window and returns its exit code, keeping a JSON report of what
 * happened at `reportPath`. Signature checks, root checks and uninstalls finish before any
 * settings are loaded. The language, self-install and shortcut actions return right after settings
 * are loaded. Every other action asks a `Session` to check and may relaunch a newer launcher,
 * apply an install or update, or start the game. A `LauncherException` ends with code 2 and a
 * 'failed' report; any other exception ends with code 3 and 'crashed'.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Fenvafen.Launcher
{
    // Everything the GUI does, without a window.
    //
    // The same Session objects are used as by the window, and the result is
    // written as a JSON report. A crash inside this mode must not be reported as
    // success.
    internal static class Headless
    {
        public static int Run(string action, string reportPath, long updatedTo, string[] arguments, Action letGo, string lockName, bool alone)
        {
            // Each `Write` replaces the whole file, so the report left on disk is the last
            // dictionary written, with every key added up to that point.
            Dictionary<string, object> report = new Dictionary<string, object>
            {
                { "action", action },
                { "launcher", BuildInfo.Version },
                { "test", BuildInfo.Test },
            };
            int code = 1;

            try
            {
                // The manifest-signature check by itself: a manifest carrying its own
                // base64 bytes and base64 signature, checked with the key the update
                // path trusts.
                if (action == "sigcheck")
                {
                    string file = arguments[Array.IndexOf(arguments, "--file") + 1];
                    Dictionary<string, object> doc = Json.Obj(Json.Parse(File.ReadAllText(file, Encoding.UTF8)));
                    byte[] text = Convert.FromBase64String(Json.Str(doc, "manifest", ""));
                    bool ok = Signature.Verify(text, Convert.FromBase64String(Json.Str(doc, "signature", "")), Signature.PublicKey());
                    report["signature"] = ok;
                    report["manifest_bytes"] = (long)text.Length;
                    Write(reportPath, report);
                    // Exit code 0 means the signature held; 2 means it did not.
                    return ok ? 0 : 2;
                }

                // Whether the uninstaller would refuse a given root, and why.
                if (action == "root-check")
                {
                    string root = arguments[Array.IndexOf(arguments, "--root") + 1];
                    // A null problem means the root would be accepted; any text is the reason for
                    // refusing it.
                    string problem = Uninstaller.RootProblem(root);
                    report["root"] = root;
                    report["refused"] = problem != null;
                    report["why"] = problem ?? "";
                    Write(reportPath, report);
                    return 0;
                }

                if (action == "uninstall")
                {
                    // The saved language is switched on first so that the sentence in the report
                    // is in that language.
                    Strings.Use(Settings.Load(false).Language);
                    bool keepData = Array.IndexOf(arguments, "--keep-userdata") >= 0;
                    report["path"] = Paths.ExePath;
                    Uninstaller.Result result = Uninstaller.Run(keepData, alone);
                    report["result"] = result.Kind.ToString();
                    report["detail"] = result.Detail;
                    report["sentence"] = UninstallView.Sentence(result, keepData);
                    report["removed"] = new List<object>(result.Removed);
                    report["exe_left"] = result.ExeLeft;
                    Write(reportPath, report);
                    // The report is written before `SelfDelete` runs, because the executable may
                    // not be there afterwards.
                    if (result.ExeLeft) Uninstaller.SelfDelete();
                    // Only `Kind.Done` counts as success; every other kind exits with 2.
                    return result.Kind == Uninstaller.Kind.Done ? 0 : 2;
                }

                // Every action from here on needs the loaded settings; the three actions above
                // return before this point.
                Settings settings = Settings.Load();
                report["language"] = settings.Language;
                report["language_source"] = settings.LanguageSource;
                report["exe"] = Path.GetFileName(Paths.ExePath);
                report["path"] = Paths.ExePath;
                report["shell"] = Shell.Describe();

                if (action == "language")
                {
                    Write(reportPath, report);
                    return 0;
                }

                if (action == "install-self")
                {
                    // The same hand-over the interactive path makes; the installed copy
                    // writes its own report.
                    letGo.Invoke();
                    // The installed copy runs the headless `language` action with the same report
                    // path, so it writes over this report. This run's own hand-over details
                    // therefore go to a `.handover.json` file beside it.
                    string[] carried = new string[] { "--headless", "language", "--report", reportPath };
                    SelfInstall.Outcome installed = SelfInstall.HandOver(lockName, carried, true);
                    Dictionary<string, object> outcome = new Dictionary<string, object>
                    {
                        { "copied", installed.Copied },
                        { "started", installed.Started },
                        { "mine", installed.Mine },
                        { "installed", installed.Installed },
                        { "why", installed.Why },
                        { "from", Paths.ExePath },
                    };
                    Write(reportPath + ".handover.json", outcome);
                    // When the copy was started, its exit code is passed on; otherwise the exit
                    // code is 5.
                    return installed.Started ? installed.ExitCode : 5;
                }

                if (action == "shortcut-on" || action == "shortcut-off")
                {
                    // The choice is saved even when the shell is not registered; only then is the
                    // desktop shortcut left untouched.
                    settings.DesktopShortcut = action == "shortcut-on";
                    settings.Save();
                    if (Shell.Registered) Shell.SetDesktopShortcut(settings.DesktopShortcut);
                    report["shell"] = Shell.Describe();
                    Write(reportPath, report);
                    return 0;
                }

                Session session = new Session();
                report["base"] = session.BaseUrl;
                Log.Info("headless " + action + " (launcher " + BuildInfo.Version + ", " + session.BaseUrl + ", " + Paths.Root + ")");

                // A full check is requested only for the `verify` action.
                Outcome checkedOutcome = session.Check(action == "verify");
                Describe(report, session, checkedOutcome);

                // A newer launcher is installed first and then run with the same
                // arguments; its exit code is this run's.
                if (session.LauncherIsOld(updatedTo) && session.UpdateLauncher())
                {
                    report["result"] = "relaunched";
                    report["relaunched"] = session.Plan.Launcher.Version;
                    Write(reportPath, report);
                    // `letGo` runs after the report is written and before the new launcher is
                    // started, which then writes its own report.
                    letGo.Invoke();
                    using (Process launched = session.Relaunch(arguments))
                    {
                        launched.WaitForExit();
                        return launched.ExitCode;
                    }
                }

                // The `check` action stops after reporting what is needed. Every other action
                // installs or updates here.
                if (action != "check" && (checkedOutcome == Outcome.NeedInstall || checkedOutcome == Outcome.NeedUpdate))
                {
                    // Shell registration happens only for a fresh install, before `Apply`.
                    // `Shell.Refresh` runs afterwards only if the apply ended `Ready`.
                    if (checkedOutcome == Outcome.NeedInstall) Shell.Install(settings.DesktopShortcut, session.Release);
                    checkedOutcome = session.Apply();
                    if (checkedOutcome == Outcome.Ready) Shell.Refresh(session.Release);
                    report["applied"] = true;
                    report["shell"] = Shell.Describe();
                    // `Describe` runs again so that result, verified and failure reflect the apply
                    // rather than the check.
                    Describe(report, session, checkedOutcome);
                }

                // The game can also start from local files when offline or when they could not be
                // verified.
                if (action == "play" && (checkedOutcome == Outcome.Ready || checkedOutcome == Outcome.OfflineReady || checkedOutcome == Outcome.Untrusted))
                {
                    Process game = session.Play(settings);
                    // A `using` over a null process skips `Dispose`, so a failed start simply
                    // reports false.
                    using (game) report["started"] = game != null;
                }

                // Only `Failed` gives exit code 2. Needing an install or update under `check`
                // still exits with 0.
                code = checkedOutcome == Outcome.Failed ? 2 : 0;
            }
            catch (LauncherException failure)
            {
                report["result"] = "failed";
                report["problem"] = failure.Problem.ToString();
                report["title"] = Session.FailureTitle(failure);
                report["detail"] = Session.FailureDetail(failure);
                code = 2;
            }
            catch (Exception failure)
            {
                // Any unexpected exception is logged and given code 3, so it can never be mistaken
                // for success.
                Log.Error("headless", failure);
                report["result"] = "crashed";
                report["error"] = failure.ToString();
                code = 3;
            }

            // The wait is capped at 12000 so that a stalled upload cannot hold the run open
            // indefinitely.
            LogUpload.Wait(12000);
            report["log_upload"] = LogUpload.Outcome;
            report["log_upload_status"] = (long)LogUpload.Status;
            report["log_upload_bytes"] = (long)LogUpload.Sent;
            report["log_wait_ms"] = (long)LogUpload.WaitedForGameStart;
            // This final write adds the upload fields to whatever the try block recorded.
            Write(reportPath, report);
            return code;
        }

        /// <summary>
        /// The failure keys are removed first, so a failure found during the check does not linger
        /// after a successful apply. The plan is recorded only once, so it keeps what the first
        /// check found to be needed.
        /// </summary>
        private static void Describe(Dictionary<string, object> report, Session session, Outcome outcome)
        {
            report["result"] = outcome.ToString();
            report["verified"] = session.Verified;
            report.Remove("problem");
            report.Remove("title");
            report.Remove("detail");
            report.Remove("details");
            if (session.Failure != null)
            {
                report["problem"] = session.Failure.Problem.ToString();
                report["title"] = Session.FailureTitle(session.Failure);
                report["detail"] = Session.FailureDetail(session.Failure);
                report["details"] = new List<object>(session.Failure.Details);
            }
            if (session.Release != null)
            {
                report["published"] = session.Release.Published;
            }
            if (session.Plan != null && !report.ContainsKey("plan"))
            {
                Plan plan = session.Plan;
                List<object> names = new List<object>();
                // Names are listed as paths, with mods under `mods\` and both chunks and entries
                // under `pack\`.
                foreach (Release.FileEntry file in plan.Files) names.Add(file.Path);
                foreach (Release.ModEntry mod in plan.Mods) names.Add("mods\\" + mod.Name);
                foreach (Release.PackItem chunk in plan.Chunks) names.Add("pack\\" + chunk.Name);
                foreach (Release.PackItem entry in plan.Entries) names.Add("pack\\" + entry.Name);

                report["plan"] = new Dictionary<string, object>
                {
                    { "items", (long)plan.Items },
                    { "bytes", plan.Bytes },
                    { "on_disk", plan.OnDisk },
                    { "stale", (long)plan.Stale.Count },
                    { "launcher", plan.Launcher == null ? 0L : plan.Launcher.Version },
                    { "names", names },
                };
            }
            report["net"] = session.Progress.Net;
        }

        private static void Write(string path, Dictionary<string, object> report)
        {
            // Without a report path nothing is written. A write failure is logged rather than
            // thrown, so it never changes the exit code.
            if (string.IsNullOrEmpty(path)) return;
            try { File.WriteAllText(path, Json.WritePretty(report) + "\n", new UTF8Encoding(false)); }
            catch (Exception failure) { Log.Error("the report could not be written", failure); }
        }
    }
}
