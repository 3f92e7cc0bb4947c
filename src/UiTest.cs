/*
 * Polls every 60 ms and moves a step counter through install, download, pause, resume, ready,
 * settings, background change and language change. At each step it waits for a controller mode or
 * a delay, saves a picture, notes the step, and presses the next button itself. Finish runs once,
 * on success, timeout, an unexpected state or the window closing, and writes the notes and the
 * environment to ui-test.json. The last step presses primary on the ready dock, which starts the
 * game and closes the window; the Closed handler then reports success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Threading;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The screenshot run: walks the window through install, download, pause,
    /// resume, ready, settings, a background change and a language change,
    /// takes a picture at each, and writes what it saw to ui-test.json.
    /// </summary>
    internal sealed class UiTest
    {
        private readonly MainWindow window;
        private readonly Controller controller;
        private readonly string folder;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly DispatcherTimer watch;
        private readonly List<object> steps = new List<object>();
        /// <summary>
        /// Captured when the object is built, before any language change the run makes.
        /// </summary>
        private readonly string firstLanguage = Strings.Language;
        private int step;
        private long fadeAt;
        private bool finished;

        public UiTest(MainWindow window, Controller controller, string folder)
        {
            this.window = window;
            this.controller = controller;
            this.folder = folder;
            Directory.CreateDirectory(folder);

            watch = new DispatcherTimer();
            watch.Interval = TimeSpan.FromMilliseconds(60);
            watch.Tick += delegate { Look(); };
            watch.Start();

            // Only a close after step 7 counts as success; an earlier close reports its step.
            window.Closed += delegate { Finish(step == 7, step == 7 ? "done" : "closed at step " + step); };
        }

        private void Note(string what)
        {
            steps.Add(new Dictionary<string, object>
            {
                { "at_ms", clock.ElapsedMilliseconds },
                { "step", what },
                { "mode", controller.Mode.ToString() },
            });
        }

        private void Picture(string name)
        {
            window.View.UpdateLayout();
            // Renders the view at its own size and at scale 1.0, whether or not the window is on
            // screen.
            Renderer.Save(window.View, new System.Windows.Size(window.View.Width, window.View.Height), 1.0,
                Path.Combine(folder, name + ".png"));
        }

        private void Look()
        {
            if (finished) return;
            // After 120 seconds the run fails. Finish comes before Close, so the Closed handler's
            // own Finish returns at once.
            if (clock.ElapsedMilliseconds > 120000)
            {
                Finish(false, "timeout at step " + step);
                window.Close();
                return;
            }
            Mode mode = controller.Mode;
            Progress progress = controller.Session.Progress;

            switch (step)
            {
                case 0:
                    // Only the install dock starts the run; an error, ready or offline dock fails
                    // it, and other modes keep waiting.
                    if (mode == Mode.Install)
                    {
                        Note("offered: Telepítés");
                        Picture("ui-1-install");
                        step = 1;
                        window.View.PressPrimary();
                    }
                    else if (mode == Mode.Error || mode == Mode.Ready || mode == Mode.Offline)
                    {
                        Finish(false, "unexpected first state " + mode);
                        window.Close();
                    }
                    break;

                case 1:
                    // Waits until 22 percent is done; with a Total of 1000 that is 220. The Side
                    // press should then cancel into a pause.
                    if (mode == Mode.Working && progress.Total > 0 && progress.Done >= progress.Total * 0.22)
                    {
                        Note("downloading, " + progress.Done + " of " + progress.Total);
                        Picture("ui-2-downloading");
                        step = 2;
                        Press(window.View, "Side");
                    }
                    else if (mode == Mode.Ready)
                    {
                        // The machine was fast enough that it was already
                        // done; "Paused" is then unreachable and said so.
                        Note("finished before a pause could be tried");
                        // Steps 2 and 3 are skipped, and step 4 takes the picture of the ready
                        // dock.
                        step = 4;
                    }
                    break;

                case 2:
                    if (mode == Mode.Paused)
                    {
                        Note("paused at " + progress.Done);
                        Picture("ui-3-paused");
                        step = 3;
                        window.View.PressPrimary();
                    }
                    else if (mode == Mode.Ready)
                    {
                        step = 4;
                    }
                    break;

                case 3:
                    if (mode == Mode.Working)
                    {
                        Note("resumed");
                        step = 4;
                    }
                    else if (mode == Mode.Ready)
                    {
                        step = 4;
                    }
                    break;

                case 4:
                    if (mode == Mode.Ready)
                    {
                        Note("ready");
                        Picture("ui-4-ready");
                        step = 5;
                        window.View.OpenSettings(true);
                    }
                    else if (mode == Mode.Error)
                    {
                        Finish(false, "error while installing");
                        window.Close();
                    }
                    break;

                case 5:
                    // Runs on the tick after settings were opened, with no wait condition.
                    Picture("ui-5-settings");
                    Note("settings open: " + window.View.AnythingOpen);
                    window.View.CloseOverlays();
                    window.View.NextPicture();
                    fadeAt = clock.ElapsedMilliseconds;
                    step = 6;
                    break;

                case 6:
                    // The background picture is taken 1100 ms after the change began. The language
                    // then switches to de when it is en, and to en otherwise.
                    if (clock.ElapsedMilliseconds - fadeAt < 1100) break;
                    Picture("ui-6-crossfade");
                    Note("background changing");
                    Press(window.View, "LanguageChosen", Strings.Language == "en" ? "de" : "en");
                    // 61 comes between 6 and 7; the end check asks for 7 itself, so it is met only
                    // after the language picture.
                    step = 61;
                    break;

                case 61:
                    // 2600 ms from fadeAt is 1500 ms after the language change.
                    if (clock.ElapsedMilliseconds - fadeAt < 2600) break;
                    Picture("ui-7-language");
                    Note("language " + Strings.Language);
                    step = 7;
                    window.View.PressPrimary();
                    break;
            }
        }

        /// <summary>The window's own private buttons, by what they are called.</summary>
        private static void Press(LauncherView view, string name, string argument = null)
        {
            // Looks up a private instance field by name on the view, such as the backing field of
            // a field-like event, and invokes its delegate. A missing field or an event with no
            // handlers does nothing.
            FieldInfo field = typeof(LauncherView).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            Delegate action = field == null ? null : field.GetValue(view) as Delegate;
            if (action == null) return;
            if (argument == null) action.DynamicInvoke();
            else action.DynamicInvoke(argument);
        }

        private void Finish(bool ok, string why)
        {
            // finished makes this run once, even when a timeout is followed by the window's Closed
            // handler.
            if (finished) return;
            finished = true;
            watch.Stop();
            Note(why);
            try
            {
                Dictionary<string, object> answer = new Dictionary<string, object>
                {
                    { "ok", ok },
                    { "why", why },
                    { "language", Strings.Language },
                    { "first_language", firstLanguage },
                    { "exe", Paths.ExePath },
                    { "show_requests", (long)window.ShowRequests },
                    { "shell", Shell.Describe() },
                    { "steps", steps },
                };
                // The JSON is written as UTF-8 without a byte order mark, and any write failure is
                // ignored.
                File.WriteAllText(Path.Combine(folder, "ui-test.json"), Json.WritePretty(answer) + "\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception)
            {
            }
        }
    }
}
