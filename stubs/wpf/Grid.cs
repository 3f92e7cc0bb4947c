// Stand-in for WPF's PresentationFramework, built off Windows only and laid beside the launcher:
// Mono has no WPF, and a job without a window still loads UninstallView (a Grid) for its
// uninstall sentence. It holds no more than that base class; nothing here draws.
namespace System.Windows.Controls
{
    public class Grid
    {
    }
}
