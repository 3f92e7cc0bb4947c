using System;

namespace Fenvafen.Launcher
{
    // What a dock looks like for each mode of the page: its title, detail, button
    // text and whether the button can be pressed.
    internal static class Docks
    {
        /// <summary>
        /// Unlike install, update and the other pressable modes, CanPress is not set here, so the
        /// button is not offered for pressing while files are being checked.
        /// </summary>
        public static DockState Checking()
        {
            return new DockState { Mode = Mode.Checking, Title = Strings.T("state.checking"), Button = Strings.T("btn.checking") };
        }

        public static DockState Install(long download, string folder)
        {
            return new DockState { Mode = Mode.Install, Title = Strings.T("state.install"), Detail = Strings.T("state.install.detail", Strings.Size(download), Shorten(folder)), Button = Strings.T("btn.install"), CanPress = true };
        }

        public static DockState Update(long download)
        {
            return new DockState { Mode = Mode.Update, Title = Strings.T("state.update"), Detail = Strings.T("state.update.detail", Strings.Size(download)), Button = Strings.T("btn.update"), CanPress = true };
        }

        // Progress of the current stage. Speed and time left are shown only while
        // data is being transferred, not while it is checked, unpacked or finished.
        public static DockState Working(Stage stage, string name, int index, int count, long done, long total, double speed, double left, bool installing, bool canPause)
        {
            DockState state = new DockState { Mode = Mode.Working, Button = Strings.T(installing ? "btn.installing" : "btn.updating") };
            switch (stage)
            {
                case Stage.Launcher: state.Title = Strings.T("stage.launcher"); break;
                case Stage.Program: state.Title = Strings.T("stage.program"); break;
                case Stage.Module:
                    // The "mobile-ui" module gets its own title; every other module shares one.
                    state.Title = Strings.T(name == "mobile-ui" ? "stage.interface" : "stage.module");
                    break;
                case Stage.Unpack:
                    state.Title = Strings.T("stage.unpack");
                    break;
                case Stage.Data:
                    state.Title = Strings.T(installing ? "stage.data.install" : "stage.data.update");
                    // Which archive this is among how many — not which file.
                    if (count > 0) state.Extra = Strings.T("stage.data.count", Number(Math.Min(index + 1, count)), Number(count));
                    break;
                case Stage.Verify:
                    state.Title = Strings.T("stage.verify");
                    // The button says that files are being checked, too.
                    state.Button = Strings.T("btn.checking");
                    if (count > 0) state.Extra = Strings.T("stage.verify.count", Number(Math.Min(index + 1, count)), Number(count));
                    break;
                case Stage.Finishing: state.Title = Strings.T("stage.finishing"); break;
                default: state.Title = Strings.T("state.checking"); break;
            }
            // With no known total, the fraction, percent and size detail stay unset and only the
            // title and button show.
            if (total > 0)
            {
                // Clamped to [0, 1], so done beyond total cannot overfill the bar. For example,
                // done 150 and total 100 give 1.0 and "100%".
                double fraction = Math.Max(0.0, Math.Min(1.0, (double)done / total));
                state.Fraction = fraction;
                // Floored, so 99.6% reads "99%" and "100%" appears only once done reaches total.
                state.Percent = ((int)Math.Floor(fraction * 100.0)) + "%";
                state.Detail = Strings.SizePair(Math.Min(done, total), total);
                if (speed > 1024.0 && stage != Stage.Verify && stage != Stage.Unpack && stage != Stage.Finishing)
                {
                    state.Detail += "   ·   " + Strings.Speed(speed);
                    // A negative `left` leaves out the time left while the speed still shows.
                    if (left >= 0) state.Detail += "   ·   " + Strings.T("progress.left", Remaining(left));
                }
            }
            if (canPause)
            {
                state.Side = Strings.T("btn.pause");
                state.SideIcon = Icons.Pause;
            }
            return state;
        }

        public static DockState Paused(long done, long total)
        {
            return new DockState
            {
                Mode = Mode.Paused,
                Title = Strings.T("state.paused"),
                Detail = Strings.T("state.paused.detail", Strings.Size(done), Strings.Size(total)),
                Fraction = total > 0 ? Math.Max(0.0, Math.Min(1.0, (double)done / total)) : 0.0,
                Button = Strings.T("btn.resume"),
                CanPress = true,
            };
        }

        public static DockState Ready(string published, bool verified)
        {
            return new DockState
            {
                Mode = Mode.Ready,
                Title = Strings.T(verified ? "state.verified" : "state.ready"),
                Detail = String.IsNullOrEmpty(published) ? "" : Strings.T("state.ready.detail", published),
                Button = Strings.T("btn.play"),
                CanPress = true,
            };
        }

        // Play offline. `untrusted` says that the files on disk could not be
        // checked, instead of reusing the sentence for checked files.
        public static DockState Offline(bool untrusted)
        {
            return new DockState
            {
                Mode = Mode.Offline,
                Title = Strings.T(untrusted ? "state.untrusted" : "state.offline"),
                Detail = Strings.T(untrusted ? "state.untrusted.detail" : "state.offline.detail"),
                Button = Strings.T("btn.play"),
                CanPress = true,
                Side = Strings.T("btn.retry"),
                SideIcon = Icons.Retry,
            };
        }

        public static DockState Error(LauncherException failure)
        {
            return new DockState
            {
                Mode = Mode.Error,
                Title = Session.FailureTitle(failure),
                Detail = Session.FailureDetail(failure),
                Button = Strings.T("btn.retry"),
                CanPress = true,
            };
        }

        // Between pressing the button and the game window existing. The dock is
        // disabled, so a second press cannot start a second game.
        public static DockState Starting()
        {
            return new DockState { Mode = Mode.Starting, Title = Strings.T("state.starting"), Button = Strings.T("btn.starting") };
        }

        private static string Number(int value)
        {
            return value.ToString("N0", Strings.Culture);
        }

        private static string Remaining(double seconds)
        {
            long total = (long)Math.Ceiling(seconds);
            // Rounded by size. 3725 s becomes 3720 (whole minutes, rounded down). 125 s becomes
            // 120 (nearest minute). 12 s becomes 15 (next 5 s). Anything under 5 s, including 0,
            // shows 5.
            if (total >= 3600) total = (total / 60) * 60;
            else if (total >= 90) total = ((total + 30) / 60) * 60;
            else total = Math.Max(5, ((total + 4) / 5) * 5);
            return Strings.Span(total, true);
        }

        public static string Shorten(string path)
        {
            // The detail line clips at its width, so a long path keeps its first two
            // and last two parts. It goes to this label and nowhere else.
            if (path.Length <= 44) return path;
            string[] parts = path.Split('\\');
            // A long path with fewer than five parts is returned whole. Otherwise a path such as
            // C:\Users\name\AppData\Local\Game becomes C:\Users\…\Local\Game.
            if (parts.Length < 5) return path;
            return parts[0] + "\\" + parts[1] + "\\…\\" + parts[parts.Length - 2] + "\\" + parts[parts.Length - 1];
        }
    }
}
