using System;
using System.Windows;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The way in. One instance at a time: a named event is shared, and a
    /// second start only signals the first window to come to the front.
    /// </summary>
    internal static class App
    {
        public static void ShowTheOther(string id)
        {
            try
            {
                // Opening the first instance's event and setting it is the whole of a second
                // start; if none exists the error is ignored.
                using (System.Threading.EventWaitHandle other = System.Threading.EventWaitHandle.OpenExisting("Local\\" + id + "-show"))
                {
                    other.Set();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <param name="uiTest">
        /// A screenshot run: the window is shown off screen, walked through
        /// its states, and the results are written to this folder as pictures
        /// and JSON.
        /// </param>
        public static int Run(string id, Action letGo, long updatedTo, string[] arguments, string uiTest, string language)
        {
            Application app = new Application();
            // Closing the main window ends the app, including hidden test and timer windows.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Log.Error("the window", e.Exception);
                // UI errors are logged and swallowed so one failing handler does not close the
                // launcher.
                e.Handled = true;
            };

            Settings settings = Settings.Load();
            // Only a language the string table knows replaces the saved one.
            if (Strings.IndexOf(language) >= 0) settings.Language = language; // a test override
            Strings.Use(settings.Language);
            // Runs before the window opens, so leftovers of a launcher update are cleared before a
            // new check.
            Updater.CleanAfterUpdate();
            if (Shell.Registered) settings.DesktopShortcut = Shell.HasDesktopShortcut();

            MainWindow window = new MainWindow(settings, uiTest != null);
            Controller controller = new Controller(window, settings, letGo, updatedTo, arguments);
            UiTest screenshots = uiTest == null ? null : new UiTest(window, controller, uiTest);

            // Auto reset: each Set wakes the listener once, so every second start raises the
            // window once.
            System.Threading.EventWaitHandle signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\" + id + "-show");
            System.Threading.Thread listener = new System.Threading.Thread(delegate()
            {
                while (signal.WaitOne())
                {
                    // Marshalled to the UI thread, since the listener thread must not touch the
                    // window.
                    window.Dispatcher.BeginInvoke((Action)window.BringToFront);
                }
            });
            listener.IsBackground = true;
            listener.Start();

            window.Loaded += delegate { controller.Start(); };
            app.Run(window);
            // Keeps the screenshot run alive until the app ends; only its timer and handlers hold
            // it otherwise.
            GC.KeepAlive(screenshots);
            return controller.ExitCode;
        }

    }
}
