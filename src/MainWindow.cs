/*
 * Hosts the launcher view in a borderless, transparent window of fixed size that fades in, can be
 * dragged by the view and can only be minimized. In a screenshot run it is placed far off screen
 * and never activates. BringToFront raises the visible window and counts every request.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Fenvafen.Launcher
{
    /// <summary>
    /// The launcher's window: no caption and no edge.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        public readonly LauncherView View;
        private readonly bool offScreen;

        public MainWindow(Settings settings, bool offScreen)
        {
            Title = BuildInfo.Test ? "Fenvafen – TESZT" : "Fenvafen";
            WindowStyle = WindowStyle.None;
            // WPF allows a transparent window only with WindowStyle.None, set just above.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;
            Width = 1160;
            Height = 720;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            try
            {
                // A missing or unreadable icon is ignored and the window keeps the default icon.
                Icon = BitmapFrame.Create(new Uri("pack://application:,,,/art/icon.png"));
            }
            catch (Exception)
            {
            }

            View = new LauncherView(settings);
            Content = View;

            View.DragAsked += delegate(object sender, MouseButtonEventArgs e)
            {
                // DragMove throws unless the left button is down, so the state is checked first
                // and a late release is caught.
                if (e.ButtonState != MouseButtonState.Pressed) return;
                try
                {
                    DragMove();
                }
                catch (System.InvalidOperationException)
                {
                }
            };
            View.Minimize += delegate { WindowState = WindowState.Minimized; };

            this.offScreen = offScreen;
            // Off screen the method returns before the fade, so Opacity stays 1 for the
            // screenshots.
            if (offScreen)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -32000;
                Top = -32000;
                ShowInTaskbar = false;
                ShowActivated = false;
                Focusable = false;
                return;
            }

            Opacity = 0;
            Loaded += delegate { Motion.To(this, OpacityProperty, 1, 260); };
        }

        /// <summary>
        /// How many times somebody asked for the window after it was shown
        /// the first time.
        /// </summary>
        public int ShowRequests { get; private set; }

        public void BringToFront()
        {
            // Counted even off screen, so a test run can see that the show signal arrived.
            ShowRequests += 1;
            if (offScreen) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            // Setting Topmost on and off pushes the window above others without leaving it always
            // on top.
            Topmost = true;
            Topmost = false;
        }
    }
}
