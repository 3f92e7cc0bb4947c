// Stand-in for WPF's PresentationCore, built off Windows only and laid beside the launcher, for the
// same reason as the PresentationFramework stand-in: the type of one of UninstallView's fields.
namespace System.Windows.Input
{
    public delegate void MouseButtonEventHandler(object sender, EventArgs e);
}
