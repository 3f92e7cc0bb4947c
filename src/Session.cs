/*
 * Runs one pass of the launcher: it finds the server bases, fetches and checks the release through
 * Updater, applies downloads, may replace and restart the launcher, and starts the game. Check has
 * to come first, because Apply, UpdateLauncher, Relaunch and Play read the Release and Plan it
 * leaves behind. Failure holds the last error, which FailureTitle and FailureDetail turn into
 * localized text. Progress is shared with the updater, and its Cancel flag is cleared at the start
 * of each operation so an earlier cancel does not stop the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Fenvafen.Launcher
{
    // One run of the launcher, from finding the server to starting the game.
    internal sealed class Session
    {
        /// <summary>
        /// Used when no override file lies beside the executable or its line does not clean to a
        /// usable base.
        /// </summary>
        public const string DefaultBase = "https://dl.game-host.example";
        public const string DefaultApi = "https://api.game-host.example";

        /// <summary>
        /// The same object is handed to the Updater, so whoever watches it sees download progress.
        /// </summary>
        public readonly Progress Progress = new Progress();
        public readonly string BaseUrl;
        public readonly string ApiUrl;
        /// <summary>
        /// Left null when the fetch failed and no installed cached release could stand in.
        /// </summary>
        public Release Release;
        public Plan Plan;
        public LauncherException Failure;
        public bool Verified;       // the plan was made with a full read-through of the files
        public bool Installing;     // the first one: started from nothing

        private readonly Updater updater;

        public Session()
        {
            // The URLs come from the launcher's own surroundings, so pointing it at another
            // server switches everything at once.
            BaseUrl = Http.CleanBase(Paths.LineBesideExe("update-url.txt")) ?? DefaultBase;
            ApiUrl = Http.CleanBase(Paths.LineBesideExe("api-url.txt")) ?? DefaultApi;
            // Built after BaseUrl is settled, since the updater keeps the base it is given.
            updater = new Updater(BaseUrl, Progress);
            LogUpload.Start(BaseUrl);
        }

        /// <summary>
        /// updatedTo is the version this process was told it was updated to; if the plan still asks
        /// for exactly that version, the swap evidently did not take, so this logs and returns
        /// false instead of asking for the same update again.
        /// </summary>
        public bool LauncherIsOld(long updatedTo)
        {
            if (Plan == null || Plan.Launcher == null) { return false; }
            if (Plan.Launcher.Version == updatedTo)
            {
                Log.Warn("launcher update: version " + updatedTo + " was installed but this program is version "
                         + BuildInfo.Version);
                return false;
            }
            return true;
        }

        public bool EverInstalled
        {
            // Tells NeedUpdate apart from NeedInstall, and decides Installing in Apply.
            get { return File.Exists(Paths.CachedRelease); }
        }

        // Looks up the release and compares it with disk. Nothing is changed.
        public Outcome Check(bool deep)
        {
            // Clears the state of any earlier check, so a stale failure or verified flag does not
            // survive.
            Failure = null;
            Verified = false;
            Progress.Cancel = false;
            Progress.Reset(0, 0);
            Progress.Set(Stage.Checking, 0, 0, "");

            try
            {
                Updater.CleanAfterUpdate();

                try { Release = updater.FetchRelease(); }
                catch (LauncherException error)
                {
                    // Only these three problems fall back to the cached release; any other is
                    // rethrown and reported by the outer catch as Failed.
                    bool unusable = error.Problem == Problem.Unreachable || error.Problem == Problem.Signature || error.Problem == Problem.Manifest;
                    if (!unusable) { throw; }
                    Log.Warn("release: not usable (" + error.Message + ")");
                    Failure = error;
                    var cached = Updater.Cached();
                    // Failure stays set even when the cached release is used, so the screen can
                    // still explain why. Plan is null, so there is nothing to apply: Unreachable
                    // gives OfflineReady, and a bad signature or manifest gives Untrusted.
                    if (cached != null && Updater.Installed(cached))
                    {
                        Release = cached; Plan = null;
                        return error.Problem == Problem.Unreachable ? Outcome.OfflineReady : Outcome.Untrusted;
                    }
                    Release = null; Plan = null;
                    return Outcome.Failed;
                }

                Plan = updater.Check(Release, deep);
                if (Plan.NothingToFetch)
                {
                    // Stale files are removed only once nothing is left to fetch.
                    if (Plan.Stale.Count > 0) { updater.Clean(Release, Plan); }
                    Updater.Remember(Release);
                    // Verified is true only after a deep check that found nothing to fetch.
                    Verified = deep;
                    return Outcome.Ready;
                }
                return EverInstalled ? Outcome.NeedUpdate : Outcome.NeedInstall;
            }
            catch (LauncherException error) { Failure = error; }
            catch (Exception error)
            {
                Log.Error("check", error);
                Failure = new LauncherException(Problem.Unknown, error);
            }
            return Outcome.Failed;
        }

        // Fetches the new launcher and puts it in the place of the running one.
        public bool UpdateLauncher()
        {
            try
            {
                Progress.Cancel = false;
                // A null Plan or Plan.Launcher throws here; like any other failure, it is logged
                // and turned into false.
                string fetched = updater.FetchLauncher(Plan.Launcher);
                return Updater.SwapLauncher(fetched);
            }
            catch (Exception error)
            {
                Log.Warn("launcher update: " + error.Message);
                return false;
            }
        }

        // Starts the updated launcher, telling it which version it was updated to.
        public Process Relaunch(string[] arguments)
        {
            var args = new List<string>(arguments);
            int at = args.IndexOf("--updated");
            // Drops the first earlier "--updated" and the value after it; Math.Min keeps the
            // removal within the list when "--updated" is the last argument. For example, ["--x",
            // "--updated", "5"] becomes ["--x", "--updated", "7"] for version 7.
            if (at >= 0) args.RemoveRange(at, Math.Min(2, args.Count - at));
            args.Add("--updated");
            args.Add(Plan.Launcher.Version.ToString());
            var info = new ProcessStartInfo(Paths.ExePath)
            {
                UseShellExecute = false,
                Arguments = Updater.Arguments(args),
                WorkingDirectory = Paths.ExeDir,
            };
            return Process.Start(info);
        }

        // Downloads and unpacks what the plan says, then looks through the files again.
        public Outcome Apply()
        {
            Failure = null;
            Progress.Cancel = false;
            // Read before anything is downloaded, so it reflects whether there was an install when
            // this run began.
            Installing = !EverInstalled;
            try
            {
                if (Plan == null || Release == null) { throw new LauncherException(Problem.Unknown); }
                updater.Apply(Release, Plan);
                // A shallow re-check after applying; anything still to fetch counts as a download
                // failure with "check" as its detail.
                Plan = updater.Check(Release, false);
                if (!Plan.NothingToFetch)
                { throw new LauncherException(Problem.Download, "check"); }
                return Outcome.Ready;
            }
            catch (LauncherException error) { Failure = error; }
            catch (Exception error)
            {
                Log.Error("update", error);
                Failure = new LauncherException(Problem.Unknown, error);
            }
            // Both catch blocks set Failure, so it is not null here; a cancel is not logged as a
            // failure.
            if (Failure.Problem != Problem.Cancelled)
            {
                Log.Warn("update failed: " + Failure.Message
                    + (Failure.InnerException != null ? " - " + Failure.InnerException.Message : ""));
            }
            return Outcome.Failed;
        }

        public Process Play(Settings settings)
        {
            // Let a pushed log land before the game starts.
            LogUpload.WaitBeforeGame(1500);
            return Updater.StartGame(Release, settings);
        }

        public static string FailureTitle(LauncherException error)
        {
            // Signature and Manifest share one title, as do Download and Corrupt; any unlisted
            // problem gets the unknown title.
            switch (error.Problem)
            {
                case Problem.Unreachable: return Strings.T("err.unreachable");
                case Problem.Signature: case Problem.Manifest: return Strings.T("state.untrusted");
                case Problem.Download: case Problem.Corrupt: return Strings.T("err.download");
                case Problem.Space: return Strings.T("err.space");
                case Problem.Write: return Strings.T("err.write");
                case Problem.Unpack: return Strings.T("err.unpack");
                case Problem.Start: return Strings.T("err.start");
                default: return Strings.T("err.unknown");
            }
        }

        public static string FailureDetail(LauncherException error)
        {
            // The first detail, usually the file or place involved, or an empty string when there
            // are none.
            string at = error.Details.Length > 0 ? error.Details[0] : "";
            switch (error.Problem)
            {
                case Problem.Unreachable: return Strings.T("err.unreachable.detail");
                case Problem.Signature: return Strings.T("err.signature.detail");
                case Problem.Manifest: return Strings.T("err.manifest.detail");
                case Problem.Download: return Strings.T("err.download.detail");
                case Problem.Corrupt: return Strings.T("err.corrupt.detail", at);
                case Problem.Space:
                {
                    long need, have;
                    // Space expects two numeric details, the bytes needed and the bytes free; if
                    // either is missing or not a number, both show as "?".
                    if (error.Details.Length >= 2 && long.TryParse(error.Details[0], out need)
                        && long.TryParse(error.Details[1], out have))
                    { return Strings.T("err.space.detail", Strings.Size(need), Strings.Size(have)); }
                    return Strings.T("err.space.detail", "?", "?");
                }
                case Problem.Write: return Strings.T("err.write.detail", at);
                case Problem.Unpack: return Strings.T("err.unpack.detail", at);
                case Problem.Start: return Strings.T("err.start.detail");
                default: return Strings.T("err.unknown.detail");
            }
        }
    }
}
