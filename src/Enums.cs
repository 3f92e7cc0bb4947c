/*
 * Declares the enums for launcher stages, problems, check outcomes and display modes, each
 * numbered from zero in declaration order.
 */
namespace Fenvafen.Launcher
{
    internal enum Stage
    {
        Checking,
        Launcher,
        Program,
        Module,
        Unpack,
        Data,
        Verify,
        Finishing
    }

    /// <summary>
    /// Unknown is zero, so it is the default value of any unset Problem.
    /// </summary>
    internal enum Problem
    {
        Unknown,
        Unreachable,
        Signature,
        Manifest,
        Download,
        Corrupt,
        Space,
        Write,
        Unpack,
        Start,
        Cancelled
    }

    internal enum Outcome
    {
        Ready,
        NeedInstall,
        NeedUpdate,
        OfflineReady,
        Untrusted,
        Failed
    }

    internal enum Mode
    {
        Checking,
        Install,
        Update,
        Working,
        Paused,
        Ready,
        Offline,
        Error,
        Starting
    }
}
