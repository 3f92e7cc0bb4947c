/*
 * Drives the launcher from start to game launch, keeping every decision on the UI thread and
 * running disk, network and process work through Background. Start fetches the side pane and runs
 * a check in parallel; the check result goes to Checked, which may first replace the launcher
 * itself, and then to Offer, which turns the stored outcome into a dock state via Show. Button
 * presses branch on the current mode into Apply, Check, Verify or Play, and each of these ends by
 * calling Show again. The flags working, applying, verifying, continueAfterCheck and closing, plus
 * outcome and mode, are shared by these callbacks. They are read and written only on the UI thread
 * because Background delivers its results through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The whole flow, on the UI thread, with the slow parts shouted out to
    /// worker threads. A window has one thread that draws it; making that thread
    /// wait for a disk, a socket or another process is the shortest way to a
    /// launcher that everybody thinks has frozen.
    /// </summary>
    internal sealed class Controller
    {
        private readonly MainWindow window;
        private readonly LauncherView view;
        private readonly Settings settings;
        /// <summary>
        /// letGo is called just before a newly swapped launcher is started, and updatedTo is what
        /// session.LauncherIsOld compares against.
        /// </summary>
        private readonly Action letGo;
        private readonly long updatedTo;
        private readonly string[] arguments;

        /// <summary>
        /// All four timers are started in the constructor and tick on the UI thread for the
        /// window's whole life.
        /// </summary>
        private readonly DispatcherTimer progressTimer;
        private readonly DispatcherTimer secondTimer;
        private readonly DispatcherTimer paneTimer;
        private readonly DispatcherTimer pictureTimer;

        private Mode mode;
        /// <summary>
        /// working lets the progress timer redraw the work dock; applying marks an install or
        /// update so the side button cancels it; verifying clears the installing flag on the work
        /// dock; continueAfterCheck makes Offer go straight into Apply; closing stops late
        /// background results from touching the window.
        /// </summary>
        private bool working, applying, verifying, continueAfterCheck, closing;
        private readonly Session session = new Session();
        /// <summary>
        /// Starting as Failed keeps the verify button off until the first check has finished.
        /// </summary>
        private Outcome outcome = Outcome.Failed;
        /// <summary>
        /// Pairs of (clock milliseconds, Progress.Net) form a short sliding window that ShowWork
        /// turns into a rate.
        /// </summary>
        private readonly Queue<KeyValuePair<long, long>> samples = new Queue<KeyValuePair<long, long>>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double speed;

        public event Action<Mode> ModeChanged;
        public Mode Mode { get { return mode; } }
        public Session Session { get { return session; } }
        public int ExitCode { get; private set; }

        public Controller(MainWindow window, Settings settings, Action letGo, long updatedTo, string[] arguments)
        {
            this.window = window;
            this.settings = settings;
            this.letGo = letGo;
            this.updatedTo = updatedTo;
            this.arguments = arguments;
            view = window.View;
            view.SetFooter(Strings.T("set.version", BuildInfo.Version));

            view.Primary += OnPrimary;
            view.Side += OnSide;
            view.CloseAsked += delegate { Close(); };
            view.VerifyAsked += Verify;
            view.FolderAsked += OpenFolder;
            view.SettingsChanged += delegate { settings.Save(); };
            view.DesktopShortcutAsked += delegate(bool on)
            {
                if (Shell.Registered) Shell.SetDesktopShortcut(on);
            };
            view.LanguageChosen += ChangeLanguage;
            view.Link += Open;
            window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Escape is consumed only when an overlay was actually closed; Enter always acts
                // as the primary button.
                if (e.Key == Key.Escape)
                {
                    if (view.CloseOverlays()) e.Handled = true;
                }
                else if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    view.PressPrimary();
                    e.Handled = true;
                }
            };
            // Cancelling here stops a running Apply when the window is closed by any route, and
            // closing makes pending Background callbacks do nothing.
            window.Closing += delegate
            {
                closing = true;
                session.Progress.Cancel = true;
            };

            // The progress redraw runs every 100 ms but only draws while working; the picture
            // change is skipped while the window is minimized.
            progressTimer = Timer(100, delegate { if (working) ShowWork(); });
            secondTimer = Timer(1000, delegate { view.Tick(); });
            paneTimer = Timer(60000, delegate { FetchPane(); });
            pictureTimer = Timer(14000, delegate { if (window.WindowState != WindowState.Minimized) view.NextPicture(); });
        }

        private static DispatcherTimer Timer(int milliseconds, EventHandler tick)
        {
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
            timer.Tick += tick;
            timer.Start();
            return timer;
        }

        // Threads, because opening and verifying local files and attempting a
        // network connection take noticeable time: doing it on the UI thread
        // freezes the window while it happens.
        private void Background<T>(Func<T> work, Action<T> done)
        {
            // Each call gets its own background thread, so work does not keep the process alive on
            // exit. Exceptions are caught on the worker and passed to Fail on the UI thread;
            // anything that is not a LauncherException is wrapped as Problem.Unknown.
            System.Threading.Thread thread = new System.Threading.Thread(delegate()
            {
                T result = default(T);
                Exception failure = null;
                try
                {
                    result = work();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                window.Dispatcher.BeginInvoke((Action)(delegate()
                {
                    // Once closing is set, neither done nor Fail runs, so nothing is drawn into a
                    // closing window.
                    if (closing) return;
                    if (failure != null)
                    {
                        Log.Error("background work", failure);
                        Fail(failure as LauncherException ?? new LauncherException(Problem.Unknown, failure));
                        return;
                    }
                    done(result);
                }));
            });
            thread.IsBackground = true;
            thread.Name = "Fenvafen work";
            thread.Start();
        }

        private void Show(DockState state)
        {
            // mode is set before the dock is drawn, so the verify rule and ModeChanged listeners
            // both see the new mode. Verify is offered only when idle, when the outcome is Ready
            // or NeedUpdate, when a release is known and when the game is not being started.
            mode = state.Mode;
            view.SetDock(state);
            view.SetCanVerify(!working && (outcome == Outcome.Ready || outcome == Outcome.NeedUpdate)
                && session.Release != null && mode != Mode.Starting);
            if (ModeChanged != null) ModeChanged(mode);
        }

        // ---- starting ---------------------------------------------------

        public void Start()
        {
            // The pane fetch and the first check run on separate threads and finish in either
            // order.
            Log.Info("launcher " + BuildInfo.Version + (BuildInfo.Test ? " (TEST)" : "") + " - " + session.BaseUrl + " - " + Paths.Root);
            FetchPane();
            Check(false);
        }

        private void Check(bool thenContinue)
        {
            // thenContinue is true on resume and on retries that have something to fetch, so Offer
            // goes into Apply without waiting for another press.
            continueAfterCheck = thenContinue;
            working = false;
            Show(Docks.Checking());
            Background(delegate { return session.Check(false); }, Checked);
        }

        private void Checked(Outcome result)
        {
            outcome = result;
            // A launcher self-update comes before anything is offered for the game. If the swap
            // does not happen, the outcome stored just above is offered as usual.
            if (session.LauncherIsOld(updatedTo))
            {
                BeginWork();
                Background(delegate { return session.UpdateLauncher(); }, delegate(bool swapped)
                {
                    working = false;
                    if (!swapped)
                    {
                        Offer();
                        return;
                    }
                    Log.Info("launcher update: starting the new launcher");
                    // letGo runs before the new launcher process is started, and the returned
                    // process handle is disposed at once.
                    letGo();
                    try
                    {
                        session.Relaunch(arguments).Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Error("the new launcher did not start", e);
                        // The window stays and shows the error, so the player is not left with no
                        // launcher.
                        Fail(new LauncherException(Problem.Unknown, e));
                        return;
                    }
                    // closing is set before Close so callbacks still queued are ignored.
                    closing = true;
                    window.Close();
                });
                return;
            }
            Offer();
        }

        private void Offer()
        {
            working = false;
            // NeedInstall and NeedUpdate open the install or update dock unless a continue was
            // asked for; Untrusted and OfflineReady both use the offline dock, told apart by its
            // flag, and every other outcome shows the session's failure.
            switch (outcome)
            {
                case Outcome.Ready:
                    Show(Docks.Ready(session.Release.Published, session.Verified));
                    break;
                case Outcome.NeedInstall:
                case Outcome.NeedUpdate:
                    if (continueAfterCheck)
                    {
                        continueAfterCheck = false;
                        Apply();
                        return;
                    }
                    Show(outcome == Outcome.NeedInstall
                        ? Docks.Install(session.Plan.Download, Paths.Root)
                        : Docks.Update(session.Plan.Download));
                    break;
                case Outcome.OfflineReady:
                    Show(Docks.Offline(false));
                    break;
                case Outcome.Untrusted:
                    Show(Docks.Offline(true));
                    break;
                default:
                    Show(Docks.Error(session.Failure ?? new LauncherException(Problem.Unknown)));
                    break;
            }
            // Cleared on every path, so a later plain check never applies by itself.
            continueAfterCheck = false;
        }

        private void BeginWork()
        {
            working = true;
            // Clearing the samples keeps the rate from a previous run out of the new one; the
            // first ShowWork then starts a fresh window.
            samples.Clear();
            speed = 0;
            ShowWork();
        }

        private void Apply()
        {
            applying = true;
            BeginWork();
            Background(delegate { return session.Apply(); }, delegate(Outcome result)
            {
                working = false;
                applying = false;
                outcome = result;
                // A finished apply refreshes the shell entries and shows Ready as not verified. A
                // cancel becomes a pause with outcome NeedUpdate, and pressing primary on the
                // paused dock resumes through Check(true).
                if (result == Outcome.Ready)
                {
                    Shell.Refresh(session.Release);
                    Show(Docks.Ready(session.Release.Published, false));
                }
                else if (session.Failure != null && session.Failure.Problem == Problem.Cancelled)
                {
                    outcome = Outcome.NeedUpdate;
                    Show(Docks.Paused(session.Progress.Done, session.Progress.Total));
                }
                else
                {
                    Fail(session.Failure);
                }
            });
        }

        private void Fail(LauncherException failure)
        {
            // Clears every work flag, so the timer stops redrawing the work dock and verify stays
            // off.
            working = applying = verifying = false;
            outcome = Outcome.Failed;
            Show(Docks.Error(failure ?? new LauncherException(Problem.Unknown)));
        }

        // ---- the work screen --------------------------------------------

        private void ShowWork()
        {
            Progress p = session.Progress;
            long now = clock.ElapsedMilliseconds;
            long net = p.Net;
            // A sample is added at most every 400 ms and only 9 are kept, so the window spans
            // about 3.2 s. The speed stays 0 until the oldest sample is 800 ms old. For example,
            // oldest (1000 ms, 2,000,000) and now (3000 ms, 6,000,000) give 4,000,000 × 1000 /
            // 2000 = 2,000,000 per second.
            if (samples.Count == 0 || now - LastSampleTime() >= 400)
            {
                samples.Enqueue(new KeyValuePair<long, long>(now, net));
                while (samples.Count > 9) samples.Dequeue();
                KeyValuePair<long, long> oldest = samples.Peek();
                speed = (now - oldest.Key) >= 800 ? (net - oldest.Value) * 1000.0 / (now - oldest.Key) : 0;
            }
            long done = p.Done;
            long total = p.Total;
            // The remaining-time estimate is given only above 1024 per second and while work
            // remains: 10,000,000 left at 2,000,000 per second gives 5 seconds; otherwise it is
            // -1.
            double eta = speed > 1024 && total > done ? (total - done) / speed : -1;
            Show(Docks.Working(p.Stage, p.Name, p.Index, p.Count, done, total, speed, eta,
                session.Installing && !verifying, applying));
        }

        private long lastSample;
        private long LastSampleTime()
        {
            // Queue exposes only its head, so the queue is walked to its tail to get the newest
            // sample time. On an empty queue the earlier value stays, but the Count check above
            // never calls this on an empty queue.
            foreach (KeyValuePair<long, long> sample in samples) lastSample = sample.Key;
            return lastSample;
        }

        // ---- pressing the buttons ----------------------------------------

        private void OnPrimary()
        {
            // Install creates the shell entries before downloading. A retry after an error
            // continues only when a plan exists with something left to fetch; other modes ignore
            // the press.
            switch (mode)
            {
                case Mode.Install:
                    Shell.Install(settings.DesktopShortcut, session.Release);
                    Apply();
                    break;
                case Mode.Update:
                    Apply();
                    break;
                case Mode.Paused:
                    Check(true);
                    break;
                case Mode.Error:
                    Check(session.Plan != null && !session.Plan.NothingToFetch);
                    break;
                case Mode.Ready:
                case Mode.Offline:
                    Play();
                    break;
            }
        }

        private void OnSide()
        {
            // The side button cancels only while an install or update is running, retries the
            // check when offline, and otherwise does nothing.
            if (mode == Mode.Working && applying)
            {
                session.Progress.Cancel = true;
            }
            else if (mode == Mode.Offline)
            {
                Check(false);
            }
        }

        private void Verify()
        {
            // Ignored while other work runs or before a release is known. A full check that finds
            // missing or changed files goes straight into Apply.
            if (working || session.Release == null) return;
            verifying = true;
            BeginWork();
            session.Progress.Set(Stage.Verify, 0, 0, "");
            Background(delegate { return session.Check(true); }, delegate(Outcome result)
            {
                working = false;
                verifying = false;
                outcome = result;
                if (result == Outcome.NeedInstall || result == Outcome.NeedUpdate)
                {
                    Apply();
                }
                else
                {
                    Offer();
                }
            });
        }

        private void Play()
        {
            // The Starting dock turns verify off. Settings are saved before session.Play receives
            // them, and the window closes 900 ms after the launch returns, even when no process
            // came back; disposing the handle only releases it.
            Show(Docks.Starting());
            settings.Save();
            Background(delegate { return session.Play(settings); }, delegate(Process game)
            {
                if (game != null) game.Dispose();
                DispatcherTimer leave = new DispatcherTimer();
                leave.Interval = TimeSpan.FromMilliseconds(900);
                leave.Tick += delegate
                {
                    leave.Stop();
                    closing = true;
                    window.Close();
                };
                leave.Start();
            });
        }

        private void Close()
        {
            // The same cancel and closing order as the window's own Closing handler.
            closing = true;
            session.Progress.Cancel = true;
            window.Close();
        }

        // ---- the side column and the footer ------------------------------

        private void FetchPane()
        {
            // The API address and language are captured on the UI thread. A result that arrives
            // after a language change is dropped, so an old-language pane never replaces a newer
            // one.
            string api = session.ApiUrl;
            string language = Strings.Language;
            Thread thread = new Thread(delegate()
            {
                PaneData data = PaneData.Fetch(api, language);
                window.Dispatcher.BeginInvoke((Action)(delegate()
                {
                    if (!closing && language == Strings.Language) view.SetPane(data);
                }));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void ChangeLanguage(string code)
        {
            // The setting is saved before the strings switch, then the labels are rebuilt and the
            // pane is fetched again in the new language.
            settings.Language = code;
            settings.Save();
            Strings.Use(code);
            view.SetFooter(Strings.T("set.version", BuildInfo.Version));
            view.Relabel();
            // What is on the dock now is rebuilt at once, in the new words.
            if (working) ShowWork();
            else if (mode == Mode.Checking) Show(Docks.Checking());
            else if (mode == Mode.Paused) Show(Docks.Paused(session.Progress.Done, session.Progress.Total));
            else if (mode == Mode.Starting) Show(Docks.Starting());
            else Offer();
            FetchPane();
        }

        private static void Open(string address)
        {
            // An empty result from WebAddress means no browser is opened, and a launch failure is
            // only logged.
            string full = PaneData.WebAddress(address);
            if (full.Length == 0) return;
            try
            {
                Process.Start(new ProcessStartInfo(full) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.Warn("the browser did not open: " + e.Message);
            }
        }

        private static void OpenFolder()
        {
            try
            {
                // The root folder is created first, so Explorer has a folder to open; the path is
                // quoted so spaces in it survive.
                Paths.EnsureDirectory(Paths.Root);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Paths.Root + "\"") { UseShellExecute = false });
            }
            catch (Exception e)
            {
                Log.Warn("the folder did not open: " + e.Message);
            }
        }
    }
}
