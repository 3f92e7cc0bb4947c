/*
 * Drives the launcher's check, install, update, verify and play jobs. Each runs against a Served
 * release server and an Installation pointed at it with PointAt, then the test checks the JSON
 * report and the files left under game and launcher. Every test builds both fresh and disposes
 * them. PointAt has to come before any job, and install before update, verify or play.
 * UpdateFailureTests covers a digest that never matches, a release signed with an unknown key, and
 * a server gone after install, and both classes share Started to read what the launched game
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Fenvafen.Launcher;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Security;
using Xunit;

namespace Fenvafen.Tests
{
    // The update jobs through the launcher's own Session, Updater and Http, against the stand-in
    // server and game.
    public class UpdateTests
    {
        /// <summary>
        /// Reads a file by its path relative to the installation, resolved through the Installation
        /// indexer.
        /// </summary>
        internal static string Text(Installation install, string relative) { return File.ReadAllText(install[relative]); }

        [Fact]
        public void CheckWithNothingInstalledNeedsInstallAndWritesNothing()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                Dictionary<string, object> report = install.Run("check");
                Assert.Equal("NeedInstall", Json.Str(report, "result", null));
                Dictionary<string, object> plan = Json.Obj(Json.Get(report, "plan"));
                // The Sample release plans seven items: three manifest files, the mobile-ui module
                // and three pack files.
                Assert.Equal(7L, Json.Int(plan, "items", 0));
                // The expected byte count is every file the server holds except manifest.json. Any
                // file added to the server would therefore change it.
                long bytes = 0;
                foreach (string file in Directory.GetFiles(served.Dir, "*", SearchOption.AllDirectories))
                    if (!file.EndsWith("manifest.json")) bytes += new FileInfo(file).Length;
                Assert.Equal(bytes, Json.Int(plan, "bytes", 0));
                // The plan keeps this order, with manifest paths written using forward slashes and
                // the module and pack names using backslashes.
                Assert.Equal(new List<object> { "game.exe", "readme.txt", "data/config.txt", "mods\\mobile-ui", "pack\\a.bin", "pack\\b.bin", "pack\\manifest.bin" },
                    Json.Arr(Json.Get(plan, "names")));
                // check only plans. The game folder may be missing or empty, but it must hold no
                // entries.
                Assert.False(Directory.Exists(install["game"]) && Directory.GetFileSystemEntries(install["game"]).Length > 0);
            }
        }

        [Fact]
        public void InstallPlacesFilesModulePackAndKeepsTheRelease()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                int code;
                Dictionary<string, object> report = install.Run("install", out code);
                Assert.Equal(0, code);
                Assert.Equal("Ready", Json.Str(report, "result", null));
                Assert.Equal("quality=high\n", Text(install, "game/data/config.txt"));
                Assert.True(File.Exists(install["game/game.exe"]));
                // The module is unpacked under game/mods/mobile-ui, and its record under
                // launcher/mods holds a files key.
                Assert.Equal("dark\n", Text(install, "game/mods/mobile-ui/skin/colors.txt"));
                Assert.Contains("\"files\"", Text(install, "launcher/mods/mobile-ui.json"));
                // pack/a.bin must equal the served chunk from pack/1 byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(served.Dir, "pack/1/a.bin")), File.ReadAllBytes(install["game/pack/a.bin"]));
                Assert.True(File.Exists(install["game/pack/b.bin"]) && File.Exists(install["game/pack/manifest.bin"]));
                Assert.True(File.Exists(install["launcher/release.json"]) && File.Exists(install["launcher/install.json"]));
            }
        }

        [Fact]
        public void UpdateReplacesDropsKeepsThePlayersFilesAndResumesAPart()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                Assert.Equal("Ready", Json.Str(install.Run("install"), "result", null));
                // notes.txt belongs to no manifest, and the update must leave it untouched.
                File.WriteAllText(install["game/notes.txt"], "mine");

                // Release 2 adds 200000 seeded random bytes as big.bin, changes readme.txt, and
                // drops data/config.txt by swapping its manifest entry for big.bin.
                byte[] big = new byte[200000];
                new Random(7).NextBytes(big);
                served.Put("versions/2/big.bin", big);
                served.Put("versions/2/readme.txt", "The second release.\n");
                // The manifest is edited as text, so these Replace calls need exactly this spacing
                // in the Sample manifest. If a string stops matching, the manifest stays unchanged
                // and the asserts below fail.
                served.Put("manifest.json", File.ReadAllText(Path.Combine(served.Dir, "manifest.json"))
                    .Replace("\"/versions/1/readme.txt\"", "\"/versions/2/readme.txt\"")
                    .Replace("{ \"path\": \"data/config.txt\", \"url\": \"/versions/1/data/config.txt\" }",
                             "{ \"path\": \"big.bin\", \"url\": \"/versions/2/big.bin\" }"));
                // A big.bin.part holding the first 50000 correct bytes lies where a broken
                // download would leave it, so the update should fetch only the rest.
                byte[] part = new byte[50000];
                Array.Copy(big, part, part.Length);
                File.WriteAllBytes(install["game/big.bin.part"], part);

                Dictionary<string, object> report = install.Run("update");
                Assert.Equal("Ready", Json.Str(report, "result", null));
                Assert.Equal("The second release.\n", Text(install, "game/readme.txt"));
                Assert.Equal(big, File.ReadAllBytes(install["game/big.bin"]));
                Assert.False(File.Exists(install["game/data/config.txt"]));
                Assert.Equal("mine", Text(install, "game/notes.txt"));
                // net counts the bytes fetched. That is 20 for the new readme ("The second
                // release.\n") plus 200000 − 50000 for the rest of big.bin, so 150020.
                Assert.Equal(20L + 200000 - 50000, Json.Int(report, "net", -1));
            }
        }

        [Fact]
        public void VerifyFindsAChunkTheQuickCheckPasses()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                install.Run("install");
                byte[] chunk = File.ReadAllBytes(install["game/pack/a.bin"]);
                // Flipping every bit of byte 100 keeps the file's size, so check still says Ready
                // and only verify plans a.bin again.
                chunk[100] ^= 0xFF;
                File.WriteAllBytes(install["game/pack/a.bin"], chunk);

                Assert.Equal("Ready", Json.Str(install.Run("check"), "result", null));
                Dictionary<string, object> report = install.Run("verify");
                Assert.Equal(new List<object> { "pack\\a.bin" }, Json.Arr(Json.Get(Json.Obj(Json.Get(report, "plan")), "names")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(served.Dir, "pack/1/a.bin")), File.ReadAllBytes(install["game/pack/a.bin"]));
                // A second verify finds nothing to fetch and reports verified true.
                report = install.Run("verify");
                Assert.Equal("Ready", Json.Str(report, "result", null));
                Assert.True(Json.Bool(report, "verified", false));
            }
        }

        // The stand-in game writes game-started.txt once it runs; the launcher does not wait for it.
        internal static string[] Started(Installation install)
        {
            // Polls for game-started.txt up to 100 times, 100 ms apart, then waits 200 ms more for
            // the write to finish. If the file never appears, ReadAllText throws and the test
            // fails.
            for (int i = 0; i < 100 && !File.Exists(install["game/game-started.txt"]); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            // The trailing newline is trimmed first so the split yields no empty last element.
            return File.ReadAllText(install["game/game-started.txt"]).TrimEnd('\n').Split('\n');
        }

        [Fact]
        public void PlayStartsTheGameWithItsArgumentsAndFiles()
        {
            using (Served served = new Served().Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                install.Run("install");
                Dictionary<string, object> report = install.Run("play");
                Assert.True(Json.Bool(report, "started", false));
                // The first line is the folder the game ran in, and the rest are the arguments the
                // launcher passed.
                Assert.Equal(new[] { "folder " + install["game"], "--from-launcher", "--window title" }, Started(install));
                Dictionary<string, object> options = Json.Obj(Json.Parse(Text(install, "game/userdata/launcher.json")));
                Assert.Equal("en", Json.Str(options, "language", null));
                Assert.Equal("2026-12-01", Json.Str(options, "release", null));
                Assert.Contains("\"localhost\"", Text(install, "game/userdata/serverlist.json"));
                Assert.Equal("1252 en\r\n", Text(install, "game/locale.cfg"));
                // The display file has no fixed name here, so it is taken as the .cfg that is not
                // locale.cfg.
                string display = Array.Find(Directory.GetFiles(install["game"], "*.cfg"), f => !f.EndsWith("locale.cfg"));
                Assert.StartsWith("WIDTH\t1920\r\nHEIGHT\t1080\r\nWINDOWED\t0\r\n", File.ReadAllText(display));
            }
        }
    }

    // What goes wrong: a file that never matches, a release signed with another key, no server.
    public class UpdateFailureTests
    {
        [Fact]
        public void AFileThatNeverMatchesFailsAsCorrupt()
        {
            // A bare Served without Sample, so the manifest put below is the whole release.
            using (Served served = new Served())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                served.Put("v/game.exe", "12345");
                // The sha256 given is 64 zeros, which the served 12345 does not hash to. The job
                // must therefore exit 2 with problem Corrupt and place no game.exe.
                served.Put("manifest.json", "{\"run\": {\"exe\": \"game.exe\"}, \"files\": [{\"path\": \"game.exe\", \"url\": \"/v/game.exe\", \"size\": 5, \"sha256\": \"" + new string('0', 64) + "\"}]}");
                int code;
                Dictionary<string, object> report = install.Run("install", out code);
                Assert.Equal(2, code);
                Assert.Equal("Failed", Json.Str(report, "result", null));
                Assert.Equal("Corrupt", Json.Str(report, "problem", null));
                Assert.False(File.Exists(install["game/game.exe"]));
            }
        }

        [Fact]
        public void AReleaseSignedWithAnotherKeyFailsAsSignature()
        {
            // A freshly generated P-256 key signs this release instead of the key the launcher
            // accepts, so install fails with Signature before any game folder exists.
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            using (Served served = new Served(generator.GenerateKeyPair().Private).Sample())
            using (Installation install = new Installation())
            {
                install.PointAt(served);
                int code;
                Dictionary<string, object> report = install.Run("install", out code);
                Assert.Equal(2, code);
                Assert.Equal("Signature", Json.Str(report, "problem", null));
                Assert.False(Directory.Exists(install["game"]));
            }
        }

        [Fact]
        public void WithTheServerDownAnInstalledGameStillPlays()
        {
            using (Installation install = new Installation())
            {
                // The inner using disposes the server right after install, so check and play below
                // find no server.
                using (Served served = new Served().Sample())
                {
                    install.PointAt(served);
                    install.Run("install");
                }
                // With no server but a complete install, check reports OfflineReady and play still
                // starts the game. The second line the game wrote is its first argument.
                Assert.Equal("OfflineReady", Json.Str(install.Run("check"), "result", null));
                Dictionary<string, object> report = install.Run("play");
                Assert.Equal("OfflineReady", Json.Str(report, "result", null));
                Assert.True(Json.Bool(report, "started", false));
                Assert.Equal("--from-launcher", UpdateTests.Started(install)[1]);
            }
        }
    }
}
