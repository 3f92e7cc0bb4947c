/*
 * Runs the launcher's offline jobs through Installation.Run and reads back the JSON report each
 * one prints. The jobs covered are sigcheck on a signed manifest and then on one with a changed
 * byte, language taken from the setup file name, and root-check on an empty temporary folder. Each
 * test works in its own disposable Installation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Fenvafen.Launcher;
using Fenvafen.Stubs;
using Xunit;

namespace Fenvafen.Tests
{
    // The jobs that need no server: the signature check, the first language, the root check.
    public class StartTests
    {
        [Fact]
        public void SigcheckAcceptsTheDevelopmentKeyAndRefusesAChangedManifest()
        {
            using (Installation install = new Installation())
            {
                byte[] manifest = Encoding.UTF8.GetBytes("{\"name\": \"Game\"}");
                // The manifest is signed with Served.Key, the key the launcher accepts, so
                // sigcheck must exit 0 and report signature true.
                File.WriteAllBytes(install["good.json"], ReleaseServer.Signed(manifest, Served.Key));
                int code;
                Dictionary<string, object> report = install.Run("sigcheck", out code, "--file", install["good.json"]);
                Assert.Equal(0, code);
                Assert.True(Json.Bool(report, "signature", false));

                // The signed file is JSON whose manifest field holds the manifest in base64.
                // Flipping the low bit of byte 3 (the 'a' of name, which becomes '`') and
                // rewriting only that field keeps the old signature, so sigcheck must exit 2 and
                // report signature false.
                Dictionary<string, object> document = Json.Obj(Json.Parse(File.ReadAllText(install["good.json"])));
                manifest[3] ^= 1;
                document["manifest"] = Convert.ToBase64String(manifest);
                File.WriteAllText(install["bad.json"], Json.Write(document));
                report = install.Run("sigcheck", out code, "--file", install["bad.json"]);
                Assert.Equal(2, code);
                Assert.False(Json.Bool(report, "signature", true));
            }
        }

        [Fact]
        public void LanguageComesFromTheSetupName()
        {
            using (Installation install = new Installation("Setup_de.exe"))
            {
                // The setup name Setup_de.exe gives de, reported with source name and also written
                // into launcher/settings.json.
                Dictionary<string, object> report = install.Run("language");
                Assert.Equal("de", Json.Str(report, "language", null));
                Assert.Equal("name", Json.Str(report, "language_source", null));
                Dictionary<string, object> settings = Json.Obj(Json.Parse(File.ReadAllText(install["launcher/settings.json"])));
                Assert.Equal("de", Json.Str(settings, "language", null));
            }
        }

        [Fact]
        public void RootCheckRefusesAFolderThatIsNoInstallation()
        {
            using (Installation install = new Installation())
            {
                // A new folder under the temp path, made unique by a GUID, holds nothing of an
                // installation. It is deleted before the asserts, so a failing assert does not
                // leave it behind.
                string folder = Path.Combine(Path.GetTempPath(), "fenvafen-nothing-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                Dictionary<string, object> report = install.Run("root-check", "--root", folder);
                Directory.Delete(folder);
                Assert.True(Json.Bool(report, "refused", false));
                // The empty default makes a missing why field fail the assert just like an empty
                // one.
                Assert.NotEqual("", Json.Str(report, "why", ""));
            }
        }
    }
}
