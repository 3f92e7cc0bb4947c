using System.Runtime.InteropServices;

namespace Fenvafen.Launcher
{
    // Shell's other part: the Windows shell link object, reached through COM.
    internal static partial class Shell
    {
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
