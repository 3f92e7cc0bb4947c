namespace Fenvafen.Launcher
{
    // What the dock shows: Docks fills it, LauncherView draws it.
    internal sealed class DockState
    {
        public Mode Mode;
        // "" until set: the view compares and upper-cases them.
        public string Title = "";
        public string Detail = "";
        public string Button = "";
        // Null: not shown.
        public string Extra;
        public string Percent;
        public string Side;
        public string SideIcon;
        public bool CanPress;
        public double Fraction;
    }
}
