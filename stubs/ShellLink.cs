// Stand-in for the Windows shell link object (COM), which these machines do not have: off Windows,
// Shell's ShellLink is this managed class. What is set is kept, Save writes it to the link file as
// plain lines, Load reads them back and GetPath gives the path; the members nothing calls throw
// NotImplementedException. Shell's Marshal here stands in for the COM release of the object: a
// managed link holds nothing to release.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Fenvafen.Launcher
{
    internal static partial class Shell
    {
        private sealed class ShellLink : IShellLinkW, IPersistFile
        {
            // The path, the working folder, the icon, the icon's index and the description.
            private readonly string[] lines = { "", "", "", "0", "" };

            public void SetPath(string file) { lines[0] = file; }
            public void SetWorkingDirectory(string folder) { lines[1] = folder; }
            public void SetIconLocation(string path, int index) { lines[2] = path; lines[3] = index.ToString(); }
            public void SetDescription(string name) { lines[4] = name; }

            public void GetPath(StringBuilder file, int size, IntPtr data, int flags)
            {
                file.Append(lines[0].Length < size ? lines[0] : lines[0].Substring(0, size - 1));
            }

            public void Save(string link, bool remember) { File.WriteAllLines(link, lines, new UTF8Encoding(false)); }

            public void Load(string link, int mode)
            {
                string[] read = File.ReadAllLines(link, Encoding.UTF8);
                Array.Copy(read, lines, Math.Min(read.Length, lines.Length));
            }

            public void GetIDList(out IntPtr list) { throw new NotImplementedException(); }
            public void SetIDList(IntPtr list) { throw new NotImplementedException(); }
            public void GetDescription(StringBuilder name, int size) { throw new NotImplementedException(); }
            public void GetWorkingDirectory(StringBuilder folder, int size) { throw new NotImplementedException(); }
            public void GetArguments(StringBuilder arguments, int size) { throw new NotImplementedException(); }
            public void SetArguments(string arguments) { throw new NotImplementedException(); }
            public void GetHotkey(out short key) { throw new NotImplementedException(); }
            public void SetHotkey(short key) { throw new NotImplementedException(); }
            public void GetShowCmd(out int show) { throw new NotImplementedException(); }
            public void SetShowCmd(int show) { throw new NotImplementedException(); }
            public void GetIconLocation(StringBuilder path, int size, out int index) { throw new NotImplementedException(); }
            public void SetRelativePath(string path, int reserved) { throw new NotImplementedException(); }
            public void Resolve(IntPtr window, int flags) { throw new NotImplementedException(); }
            public void GetClassID(out Guid id) { throw new NotImplementedException(); }
            public int IsDirty() { throw new NotImplementedException(); }
            public void SaveCompleted(string link) { throw new NotImplementedException(); }
            public void GetCurFile(out string link) { throw new NotImplementedException(); }
        }

        private static class Marshal
        {
            public static int FinalReleaseComObject(object link) { return 0; }
        }
    }
}
