// Stand-in for WPF's PresentationFramework, built off Windows only and laid beside the launcher:
// Mono has no WPF, and a job without a window still loads UninstallView (a Grid) for its
// uninstall sentence, and with it the types of its fields. It holds no more than those types;
// nothing here draws.
namespace System.Windows.Controls
{
    public class Grid
    {
    }

    public class Border
    {
    }

    public class StackPanel
    {
    }

    public class TextBlock
    {
    }
}
