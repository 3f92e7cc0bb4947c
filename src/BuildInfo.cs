/*
 * Holds fixed build identifiers and a test flag derived from the install path.
 */
using System;

namespace Fenvafen.Launcher
{
    internal static class BuildInfo
    {
        public const int Version = 451432;
        public const string Built = "2026-11-10 12:52";
        /// <summary>
        /// Set once at type initialization when the base directory path contains content.test in
        /// any letter case.
        /// </summary>
        public static readonly bool Test =
            AppDomain.CurrentDomain.SetupInformation.ApplicationBase.IndexOf(
                string.Concat("content.", "test"), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
