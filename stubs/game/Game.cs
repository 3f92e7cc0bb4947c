// Stand-in for the game client, which these machines do not have: it writes the arguments it was
// given and its working folder to game-started.txt there, one a line, and exits.
using System;
using System.IO;

namespace Fenvafen.Stubs
{
    internal static class Game
    {
        private static int Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            File.WriteAllText(Path.Combine(folder, "game-started.txt"), "folder " + folder + "\n" + string.Join("\n", args) + "\n");
            return 0;
        }
    }
}
