/*
 * Shows UninstallView in a borderless, centred window and blocks in app.Run until the window
 * closes. A Remove request runs Uninstaller.Run on a background STA thread, then hands the result
 * back to the UI thread through the dispatcher to update the view and the flags. While busy is
 * set, Escape, the view's close requests and the Closing event cannot close the window. The
 * result's ExeLeft is kept in selfDelete, so SelfDelete runs only after the message loop has
 * ended.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenvafen.Launcher
{
    // Runs the uninstall window on its own and removes the game when asked.
    internal static class UninstallApp
    {
        public static int Run(bool alone)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // UI-thread exceptions are logged and marked handled, so the window stays open rather
            // than the app ending.
            app.DispatcherUnhandledException += (s, e) => { Log.Error("the uninstall window", e.Exception); e.Handled = true; };
            Strings.Use(Settings.Load(false).Language);

            var view = new UninstallView();
            var window = new Window
            {
                Title = Strings.T("uninst.title"), WindowStyle = WindowStyle.None,
                AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, Width = view.Width, Height = view.Height,
                UseLayoutRounding = true, SnapsToDevicePixels = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = view
            };
            // A missing icon is ignored and the window keeps the default one.
            try { window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/art/icon.png")); }
            catch (Exception) { }

            bool removed = false, selfDelete = false, busy = false;

            view.DragAsked += (sender, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { window.DragMove(); } catch (InvalidOperationException) { } };
            view.CloseAsked += () => { if (!busy) window.Close(); };
            window.PreviewKeyDown += (sender, e) => { if (e.Key == Key.Escape && !busy) window.Close(); };

            view.RemoveAsked += keep =>
            {
                // Repeat clicks are ignored while busy and after a successful removal.
                if (busy || removed) return;
                busy = true;
                view.ShowWorking();
                var thread = new Thread(() =>
                {
                    var result = Uninstaller.Run(keep, alone);
                    window.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        busy = false;
                        removed = result.Kind == Uninstaller.Kind.Done;
                        selfDelete = result.ExeLeft;
                        // Every kind but Done is shown as trouble; Remove is offered again only
                        // after Running or Failed, so Refused ends with just a Close button.
                        view.ShowResult(UninstallView.Sentence(result, keep), result.Kind != Uninstaller.Kind.Done,
                            result.Kind == Uninstaller.Kind.Running || result.Kind == Uninstaller.Kind.Failed);
                    }));
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
            };

            window.Closing += (sender, e) => { if (busy) e.Cancel = true; };
            app.Run(window);

            // The window is gone; remove the launcher itself if that is left.
            if (selfDelete)
                Uninstaller.SelfDelete();
            return 0;
        }
    }
}
