using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Fenvafen.Launcher;
using Fenvafen.Stubs;
using Xunit;

namespace Fenvafen.Tests
{
    // The rules the window rests on, in this process. They share the launcher's static state (the
    // language, the installation folder), so they run one at a time, with the installation under a
    // temp folder of their own.
    [CollectionDefinition("in-process", DisableParallelization = true)]
    public class InProcess
    {
        /// <summary>
        /// Runs once, before the first call to English(), which every test class in the collection
        /// makes in its constructor, so the variable is set before any test body runs.
        /// </summary>
        static InProcess()
        {
            // A fresh folder per test run, so files left by an earlier run are never read back.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "fenvafen-rules-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
        }

        /// <summary>
        /// A test may switch language (StringTests uses "de"), and the language is static, so each
        /// test class resets it first.
        /// </summary>
        public static void English() { Strings.Use("en"); }
    }

    [Collection("in-process")]
    public class DockTests
    {
        public DockTests() { InProcess.English(); }

        [Fact]
        public void WorkingTitlesFollowTheStage()
        {
            // The ninth argument picks install or update wording, the tenth offers Pause. A module
            // titled "mobile-ui" reads as the interface; any other module name reads as game data.
            Assert.Equal("Downloading the game program", Docks.Working(Stage.Program, "game.exe", 1, 3, 0, 0, 0, -1, true, false).Title);
            Assert.Equal("Updating the interface", Docks.Working(Stage.Module, "mobile-ui", 1, 3, 0, 0, 0, -1, true, false).Title);
            Assert.Equal("Downloading game data", Docks.Working(Stage.Module, "maps", 1, 3, 0, 0, 0, -1, true, false).Title);
            Assert.Equal("Downloading the game", Docks.Working(Stage.Data, "", 0, 3, 0, 0, 0, -1, true, false).Title);
            Assert.Equal("Updating the game", Docks.Working(Stage.Data, "", 0, 3, 0, 0, 0, -1, false, false).Title);
            DockState verify = Docks.Working(Stage.Verify, "", 4, 4, 0, 0, 0, -1, false, false);
            Assert.Equal("Verifying files", verify.Title);
            Assert.Equal("Checking…", verify.Button);
            // Verify shows the index as given (4 of 4), while Data adds one and groups digits:
            // index 1 of 1200 reads "game data 2 of 1,200".
            Assert.Equal("file 4 of 4", verify.Extra);
            Assert.Equal("game data 2 of 1,200", Docks.Working(Stage.Data, "", 1, 1200, 0, 0, 0, -1, true, false).Extra);
            Assert.Equal("Checking for updates…", Docks.Working(Stage.Checking, "", 0, 0, 0, 0, 0, -1, true, false).Title);
        }

        [Fact]
        public void WorkingMeasureShowsFlooredClampedPercentAndSpeedOnlyWhileDataMoves()
        {
            // 996 of 1000 is 99.6%, floored to 99% rather than rounded up to 100%. 1500 of 1000 is
            // clamped to 100% and a fraction of 1.0. A total of 0 gives no percent at all.
            DockState state = Docks.Working(Stage.Program, "", 1, 1, 996, 1000, 0, -1, true, false);
            Assert.Equal("99%", state.Percent);
            Assert.Equal("1 / 1 kB", state.Detail);
            state = Docks.Working(Stage.Program, "", 1, 1, 1500, 1000, 0, -1, true, false);
            Assert.Equal("100%", state.Percent);
            Assert.Equal(1.0, state.Fraction);
            Assert.Null(Docks.Working(Stage.Program, "", 1, 1, 5, 0, 0, -1, true, false).Percent);

            // 10 MB of 50 MB at 2 MB/s with 125 s left. Left at -1 drops the time, the Unpack
            // stage drops speed and time, and 1000 B/s is too slow for either to show.
            long total = 50L << 20, done = 10L << 20;
            Assert.Equal("10.0 / 50.0 MB   ·   2.0 MB/s   ·   about 2 min left",
                Docks.Working(Stage.Data, "", 0, 1, done, total, 2 << 20, 125, true, false).Detail);
            Assert.Equal("10.0 / 50.0 MB   ·   2.0 MB/s", Docks.Working(Stage.Data, "", 0, 1, done, total, 2 << 20, -1, true, false).Detail);
            Assert.Equal("10.0 / 50.0 MB", Docks.Working(Stage.Unpack, "", 0, 1, done, total, 2 << 20, 125, true, false).Detail);
            Assert.Equal("10.0 / 50.0 MB", Docks.Working(Stage.Data, "", 0, 1, done, total, 1000, 125, true, false).Detail);
        }

        [Fact]
        public void TimeLeftIsRoundedBySize()
        {
            // Worked roundings: 3725 s drops its seconds to "1 h 2 min", 125 s drops to "2 min",
            // 12 s goes up to 15 s, 0 s shows as 5 s, and 89 s becomes "1 min 30 s".
            string[] expected = { "about 1 h 2 min left", "about 2 min left", "about 15 s left", "about 5 s left", "about 1 min 30 s left" };
            double[] left = { 3725, 125, 12, 0, 89 };
            for (int i = 0; i < left.Length; i++)
            {
                string detail = Docks.Working(Stage.Program, "", 1, 1, 1, 2, 4096, left[i], true, false).Detail;
                // Adding 7 skips the separator, three spaces, a dot and three spaces, leaving only
                // the time text.
                Assert.Equal(expected[i], detail.Substring(detail.LastIndexOf("   ·   ", StringComparison.Ordinal) + 7));
            }
        }

        [Fact]
        public void PauseIsOfferedOnlyWhenAsked()
        {
            // Without the last flag there is no side button at all, not a disabled one.
            Assert.Null(Docks.Working(Stage.Program, "", 1, 1, 0, 0, 0, -1, true, false).Side);
            DockState state = Docks.Working(Stage.Program, "", 1, 1, 0, 0, 0, -1, true, true);
            Assert.Equal("Pause", state.Side);
            Assert.NotNull(state.SideIcon);
        }

        [Fact]
        public void StillDocksSayWhatCanBeDone()
        {
            // 512 kB of 2 MB gives a fraction of 0.25, and a paused dock stays pressable so the
            // download can go on.
            DockState paused = Docks.Paused(512 << 10, 2 << 20);
            Assert.Equal("512 kB of 2.0 MB downloaded – it will go on from where it stopped.", paused.Detail);
            Assert.Equal(0.25, paused.Fraction);
            Assert.True(paused.CanPress);

            Assert.Equal("Up to date – ready to play", Docks.Ready("2026-11-10", false).Title);
            Assert.Equal("Release: 2026-11-10", Docks.Ready("2026-11-10", false).Detail);
            // With the second flag set, the title and an empty detail come out the same whatever
            // release is given, here none.
            Assert.Equal("All files are in order", Docks.Ready("", true).Title);
            Assert.Equal("", Docks.Ready("", true).Detail);

            Assert.Equal("The update server cannot be reached right now", Docks.Offline(false).Title);
            Assert.Equal("The update was not accepted", Docks.Offline(true).Title);
            Assert.Equal("Retry", Docks.Offline(true).Side);
        }

        [Fact]
        public void ErrorsHaveTitleAndDetailPerProblem()
        {
            DockState corrupt = Docks.Error(new LauncherException(Problem.Corrupt, "a.bin"));
            Assert.Equal("The download failed", corrupt.Title);
            Assert.Equal("A downloaded file arrived damaged (a.bin). Press Retry.", corrupt.Detail);
            Assert.Equal("The update was not accepted", Docks.Error(new LauncherException(Problem.Manifest)).Title);
            Assert.Equal("The update list is faulty, so nothing was downloaded. Please try again later.", Docks.Error(new LauncherException(Problem.Manifest)).Detail);
            // Cancelled has no title of its own and falls back to the general one.
            Assert.Equal("Something unexpected happened", Docks.Error(new LauncherException(Problem.Cancelled)).Title);
            // The two extra strings are parsed as byte counts. Text that is not a number, or a
            // missing second value, shows as "?" instead of throwing.
            Assert.StartsWith("2.0 MB is needed, but only 512 kB is free", Docks.Error(new LauncherException(Problem.Space, (2L << 20).ToString(), (512L << 10).ToString())).Detail);
            Assert.StartsWith("? is needed, but only ? is free", Docks.Error(new LauncherException(Problem.Space, "lots")).Detail);
        }

        [Fact]
        public void ShortenKeepsTheEndsOfALongPath()
        {
            // A 36-character path is kept. A longer one keeps the first two and the last two parts
            // and replaces the middle with one ellipsis. A long path of only three parts has no
            // middle and is kept whole.
            Assert.Equal("C:\\Users\\name\\AppData\\Local\\Fenvafen", Docks.Shorten("C:\\Users\\name\\AppData\\Local\\Fenvafen"));
            Assert.Equal("C:\\Users\\…\\Local\\Fenvafen", Docks.Shorten("C:\\Users\\a-rather-long-user-name\\AppData\\Local\\Fenvafen"));
            Assert.Equal("C:\\a-rather-long-folder-name\\and-another-long-one", Docks.Shorten("C:\\a-rather-long-folder-name\\and-another-long-one"));
        }
    }

    [Collection("in-process")]
    public class StringTests
    {
        public StringTests() { InProcess.English(); }

        [Fact]
        public void SizesSpeedsAndSpansChangeUnitAtTheirBoundaries()
        {
            // Boundaries: 1536 B rounds to 2 kB. 1 MB shows one decimal and 100 MB none. One byte
            // under 999.5 MB still reads 999 MB, while one byte under 1000 MB already reads 0.98
            // GB.
            Assert.Equal("1023 B", Strings.Size(1023));
            Assert.Equal("2 kB", Strings.Size(1536));
            Assert.Equal("1.0 MB", Strings.Size(1L << 20));
            Assert.Equal("100 MB", Strings.Size(100L << 20));
            Assert.Equal("0.98 GB", Strings.Size(1000L << 20));
            Assert.Equal("0.98 GB", Strings.Size((1000L << 20) - 1));
            Assert.Equal("999 MB", Strings.Size(1999L * 512 * 1024 - 1));
            // Both sides of a pair use the unit of the larger value, so 512 MB next to 2 GB reads
            // 0.50.
            Assert.Equal("0.50 / 2.00 GB", Strings.SizePair(512L << 20, 2L << 30));
            Assert.Equal("50 / 150 MB", Strings.SizePair(50L << 20, 150L << 20));
            Assert.Equal("6.0 / 50.0 MB", Strings.SizePair(6L << 20, 50L << 20));
            Assert.Equal("0 / 0 kB", Strings.SizePair(0, 0));
            Assert.Equal("1.5 MB/s", Strings.Speed(1572864));
            Assert.Equal("500 kB/s", Strings.Speed(512000));
            Assert.Equal("59 s", Strings.Span(59, true));
            Assert.Equal("3 min 17 s", Strings.Span(197, true));
            Assert.Equal("3 min", Strings.Span(197, false));
            Assert.Equal("1 h", Strings.Span(3600, true));
            // Only the two largest units are shown: 1 d 23 h 59 min reads "1 d 23 h". Negative
            // spans read "0 s".
            Assert.Equal("1 d 23 h", Strings.Span(86400 + 23 * 3600 + 59 * 60, true));
            Assert.Equal("0 s", Strings.Span(-5, true));
        }

        [Fact]
        public void ALanguageWithADecimalCommaWritesItsOwnNumbers()
        {
            // The switch stays for the rest of this test only; the next class constructor puts
            // English back.
            Strings.Use("de");
            Assert.Equal("12,5 MB", Strings.Size(13107200));
            Assert.Equal("1,5 MB/s", Strings.Speed(1572864));
            Assert.Equal("0,50 / 2,00 GB", Strings.SizePair(512L << 20, 2L << 30));
            Assert.Equal("3 Min 17 Sek", Strings.Span(197, true));
        }

        [Fact]
        public void LookupsFallBackInsteadOfFailing()
        {
            // An unknown key comes back as itself. A format given fewer arguments than it has
            // placeholders comes back unformatted rather than throwing.
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
            Assert.Equal("{0} is needed, but only {1} is free on this drive. Free up some space and try again.", Strings.T("err.space.detail", "1 MB"));
            // Codes are matched regardless of case and stored in lower case.
            Strings.Use("EN");
            Assert.Equal("en", Strings.Language);

            // Each row of the private table holds one text per language, ten columns here. An
            // empty text in the current language falls back to the second column.
            Dictionary<string, string[]> table = (Dictionary<string, string[]>)typeof(Strings).GetField("Table", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            table["test.empty"] = new[] { "Magyarul", "In English", "", "", "", "", "", "", "", "" };
            Strings.Use("de");
            Assert.Equal("In English", Strings.T("test.empty"));
            // The row is taken out again, because the table is static and shared with the other
            // tests in this process.
            table.Remove("test.empty");
        }
    }

    [Collection("in-process")]
    public class DisplayTests
    {
        public DisplayTests() { InProcess.English(); }

        private static Display.Mode Size(int width, int height) { return new Display.Mode { Width = width, Height = height }; }

        [Fact]
        public void PickTakesTheScreensShapeFirstUpToTheLimitLargestFirst()
        {
            List<Display.Mode> modes = new List<Display.Mode>
            {
                Size(1920, 1200), Size(1920, 1080), Size(1680, 1050), Size(1600, 900), Size(1366, 768), Size(1280, 800), Size(1280, 720),
            };
            // With a 1920×1080 screen, modes of the same shape (1366×768 counts as one) come
            // first, largest first. Other shapes only fill places that are left, so three from the
            // first four modes bring in 1920×1200.
            Assert.Equal(new[] { Size(1920, 1080), Size(1600, 900), Size(1366, 768), Size(1280, 720) },
                Display.Pick(modes, Size(1920, 1080), 4));
            Assert.Equal(new[] { Size(1920, 1200), Size(1920, 1080), Size(1600, 900) }, Display.Pick(modes.GetRange(0, 4), Size(1920, 1080), 3).ToArray());
            Assert.Equal(new[] { Size(1920, 1080), Size(1600, 900) }, Display.Pick(modes, Size(1920, 1080), 2));
            // With a limit not below the number of modes, the very same list instance comes back.
            Assert.Same(modes, Display.Pick(modes, Size(1920, 1080), 7));
        }
    }

    [Collection("in-process")]
    public class FirstLanguageTests
    {
        public FirstLanguageTests() { InProcess.English(); }

        [Fact]
        public void FileNamesGiveTheLanguageAfterTheMark()
        {
            // The code after "_" or "-" is lower-cased, and a copy suffix like " (1)" or "(2)(13)"
            // is skipped, but not "(12345)". A name must have something before the mark, a dot is
            // no mark, and an unknown code gives null.
            Assert.Equal("hu", FirstLanguage.FromFileName("Setup_hu.exe"));
            Assert.Equal("de", FirstLanguage.FromFileName("Setup-DE.exe"));
            Assert.Equal("hu", FirstLanguage.FromFileName("Setup_hu (1).exe"));
            Assert.Equal("pl", FirstLanguage.FromFileName("Setup_pl(2)(13).exe"));
            Assert.Null(FirstLanguage.FromFileName("Setup_hu(12345).exe"));
            Assert.Equal("tr", FirstLanguage.FromFileName("a_tr.exe"));
            Assert.Null(FirstLanguage.FromFileName("_tr.exe"));
            Assert.Null(FirstLanguage.FromFileName("Setup.hu.exe"));
            Assert.Null(FirstLanguage.FromFileName("Setup_xx.exe"));
        }

        [Fact]
        public void DownloadRecordsAreBelievedOnTheSitesOwnHostOnly()
        {
            Assert.Equal("de", FirstLanguage.FromZone("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://www.fenvafen.com/de/download\r\nHostUrl=https://cdn.example/Setup_hu.exe\r\n"));
            Assert.Equal("hu", FirstLanguage.FromZone("ReferrerUrl=https://notfenvafen.com/de/\nHostUrl=https://cdn.example/Setup_hu.exe"));
            // The address is unescaped before the name is read, so %5F counts as the mark.
            Assert.Equal("it", FirstLanguage.FromZone("HostUrl=https://cdn.example/Setup%5Fit.exe"));
            // A language folder in the path counts only on the site's host. On any other host it
            // gives null.
            Assert.Equal("pl", FirstLanguage.FromZone("HostUrl=https://fenvafen.com/pl/Setup.exe"));
            Assert.Null(FirstLanguage.FromZone("HostUrl=https://cdn.example/pl/Setup.exe"));
            Assert.Null(FirstLanguage.FromZone("ReferrerUrl=file://fenvafen.com/de/"));
        }
    }

    [Collection("in-process")]
    public class PaneDataTests
    {
        public PaneDataTests() { InProcess.English(); }

        private static string Event(string type, long start, long end) { return "{\"type\": \"" + type + "\", \"value\": 2, \"start_at\": " + start + ", \"end_at\": " + end + "}"; }

        [Fact]
        public void ParseKeepsTheValidEventsAndNewsWithinTheirLimits()
        {
            // Events with an empty type or an end before their start are dropped. The 14 left are
            // ordered by start and cut to 12, and a type like "Double-XP!" keeps only its letters,
            // lower-cased. Players are capped at 10,000,000, and news with an empty title is
            // dropped before the cut to 8.
            List<string> events = new List<string> { Event("late", 500, 600), Event("Double-XP!", 100, 200), Event("", 1, 2), Event("backwards", 9, 3) };
            for (int i = 0; i < 12; i++) events.Add(Event("e" + i, 1000 + i, 2000));
            List<string> news = new List<string> { "{\"title\": \"\"}" };
            for (int i = 0; i < 9; i++) news.Add("{\"title\": \"n" + i + "\"}");
            PaneData data = PaneData.Parse("{\"online\": true, \"players\": 99999999, \"events\": [" + string.Join(",", events) + "], \"news\": [" + string.Join(",", news) + "]}", true);
            Assert.True(data.Online);
            Assert.Equal(10000000L, data.Players);
            Assert.Equal(12, data.Events.Count);
            Assert.Equal("doublexp", data.Events[0].Type);
            Assert.Equal("late", data.Events[1].Type);
            Assert.Equal(8, data.Items.Count);
            Assert.Equal("n0", data.Items[0].Title);
            // A missing player count reads -1, not 0.
            Assert.Equal(-1L, PaneData.Parse("{}", true).Players);
        }

        [Fact]
        public void NewsTextIsCleanedAndOnlyWebAddressesKept()
        {
            // Line breaks, tabs and U+2028 in a title become single spaces and the ends are
            // trimmed. The text keeps only what comes before the newline. A javascript: link is
            // emptied, and the image address gets its scheme and host lower-cased and its space
            // escaped.
            PaneData data = PaneData.Parse("{\"news\": [{\"title\": \"  One\\n\\r\\ttwo\\u2028three \", \"text\": \"" + new string('x', 399) + "\\nyz\", \"url\": \"javascript:alert(1)\", \"image\": \"HTTPS://Site.example/a b.png\"}]}", true);
            PaneData.News item = data.Items[0];
            Assert.Equal("One two three", item.Title);
            Assert.Equal(new string('x', 399), item.Text);
            Assert.Equal("", item.Url);
            Assert.Equal("https://site.example/a%20b.png", item.Image);
            // An address of more than 600 characters is refused as a whole, not cut.
            Assert.Equal("", PaneData.WebAddress("https://site.example/" + new string('a', 600)));
        }

        [Fact]
        public void TheClockOffsetComesFromALiveAnswerOnly()
        {
            long now = PaneData.Unix(DateTime.UtcNow);
            // The offset is taken only when the second argument is true. The range allows for
            // seconds passing between the two clock readings.
            Assert.InRange(PaneData.Parse("{\"now\": " + (now + 3600) + "}", true).ClockOffset, 3598, 3602);
            Assert.Equal(0L, PaneData.Parse("{\"now\": " + (now + 3600) + "}", false).ClockOffset);
        }

        [Fact]
        public void FetchKeepsTheLastAnswerForTheSameLanguage()
        {
            string api;
            using (Served served = new Served())
            {
                served.Put("public/launcher.json", "{\"players\": 42, \"news\": [{\"title\": \"Hello\"}]}");
                api = served.Server.Address;
                PaneData live = PaneData.Fetch(api, "en");
                Assert.True(live.Reached);
                Assert.Equal(42L, live.Players);
            }
            // Once the server is gone, the last answer for the same language comes back marked
            // stale. It keeps its news but not the live player count, and another language gets
            // nothing from it.
            PaneData kept = PaneData.Fetch(api, "en");
            Assert.True(kept.Stale);
            Assert.False(kept.Reached);
            Assert.Equal(-1L, kept.Players);
            Assert.Equal("Hello", kept.Items[0].Title);
            PaneData other = PaneData.Fetch(api, "de");
            Assert.False(other.Stale);
            Assert.Empty(other.Items);
        }
    }

    [Collection("in-process")]
    public class AddressTests
    {
        public AddressTests() { InProcess.English(); }

        [Fact]
        public void JoinTakesOnlyPlainPathsUnderTheBase()
        {
            Assert.Equal("https://dl.example/versions/7/game.exe", Http.Join("https://dl.example", "/versions/7/game.exe"));
            // Only paths that start with one slash and hold plain ASCII, with no dot segments,
            // backslash, query, fragment, escape, colon or space, are joined. Anything else,
            // including one of 401 characters, is refused as Manifest.
            foreach (string bad in new[] { null, "", "versions/a", "//evil.example/a", "/a/../b", "/a\\b", "/a?b", "/a#b", "/a%2e", "/a:b", "/a b", "/á", "/" + new string('a', 400) })
                Assert.Equal(Problem.Manifest, Assert.Throws<LauncherException>(() => Http.Join("https://dl.example", bad)).Problem);
        }

        [Fact]
        public void BasesAreHttpsOrLoopbackHttp()
        {
            Assert.Equal("https://dl.example/x", Http.CleanBase("  https://dl.example/x// "));
            Assert.Equal("http://127.0.0.1:8080", Http.CleanBase("http://127.0.0.1:8080/"));
            Assert.Equal("http://localhost:8080", Http.CleanBase("http://localhost:8080"));
            Assert.Null(Http.CleanBase("http://dl.example"));
            Assert.Null(Http.CleanBase("ftp://dl.example"));
            Assert.Null(Http.CleanBase("file:///c:/x"));
            Assert.Null(Http.CleanBase(" "));
            Assert.Null(Http.CleanBase("dl.example"));
            Assert.False(Http.Allowed(new Uri("/relative", UriKind.Relative)));
        }

        [Fact]
        public void ArgumentsAreQuotedTheWayWindowsSplitsThem()
        {
            // Quotes go only around empty arguments or ones with spaces. Backslashes are doubled
            // only where a quote follows, so "C:\x y\" ends in two backslashes before its closing
            // quote, while an unquoted C:\x\ is left as it is.
            Assert.Equal("--from-launcher \"two words\" \"\" C:\\x\\ \"C:\\x y\\\\\" \"say \\\"hi\\\"\" \"a\\\\\\\"b\"",
                Updater.Arguments(new[] { "--from-launcher", "two words", "", "C:\\x\\", "C:\\x y\\", "say \"hi\"", "a\\\"b" }));
        }
    }

    [Collection("in-process")]
    public class ReleaseTests
    {
        public ReleaseTests() { InProcess.English(); }

        /// <summary>
        /// Mixed case on purpose: the hash must be read back lower-cased.
        /// </summary>
        private const string Sha = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

        private static Release Read(string manifest)
        {
            // Signed with Served.Key and checked against Signature.PublicKey(). Those two must be
            // a pair, or every case here fails as Signature.
            return Release.Read(ReleaseServer.Signed(Encoding.UTF8.GetBytes(manifest), Served.Key), Signature.PublicKey());
        }

        private static Problem Refused(string manifest)
        {
            return Assert.Throws<LauncherException>(() => Read(manifest)).Problem;
        }

        private static string With(string file) { return "{\"run\": {\"exe\": \"game.exe\"}, \"files\": [" + file + "]}"; }

        [Fact]
        public void AGoodReleaseIsReadWhole()
        {
            // The backslash path splits into parts, and TotalBytes adds files, modules, pack files
            // and entry: 5 + 9 + 1 + 2 = 17.
            Release release = Read("{\"name\": \"Game\", \"published\": \"2026-11-10\", \"run\": {\"exe\": \"bin/game.exe\", \"args\": [\"--a\"]},"
                + "\"files\": [{\"path\": \"bin\\\\game.exe\", \"size\": 5, \"sha256\": \"" + Sha + "\", \"url\": \"/v/game.exe\"}],"
                + "\"mods\": [{\"name\": \"mobile-ui\", \"version\": 3, \"size\": 9, \"sha256\": \"" + Sha + "\", \"url\": \"/v/m.zip\"}],"
                + "\"pack\": {\"base\": \"/pack/7/\", \"files\": [{\"name\": \"a.bin\", \"size\": 1, \"sha256\": \"" + Sha + "\"}], \"entry\": [{\"name\": \"manifest.bin\", \"size\": 2, \"sha256\": \"" + Sha + "\"}]},"
                + "\"servers\": [1, 2]}");
            Assert.Equal(new[] { "bin", "game.exe" }, release.Files[0].Parts);
            Assert.Equal(Sha.ToLowerInvariant(), release.Files[0].Sha);
            Assert.Equal(3L, release.Mods[0].Version);
            Assert.Equal("/pack/7/", release.PackBase);
            Assert.Equal(17L, release.TotalBytes);
            Assert.Null(release.Launcher);
            Assert.Equal(2, Json.Arr(release.Servers).Count);
            // A release without a pack has a null PackBase, not an empty one.
            Assert.Null(Read(With("")).PackBase);
        }

        [Fact]
        public void ReleasesThatBreakARuleAreRefused()
        {
            // A document with no usable signature is refused as Manifest, not Signature.
            Assert.Equal(Problem.Manifest, Assert.Throws<LauncherException>(() => Release.Read(Encoding.UTF8.GetBytes("{\"manifest\": 1}"), Signature.PublicKey())).Problem);
            byte[] document = ReleaseServer.Signed(Encoding.UTF8.GetBytes(With("")), Served.Key);
            Dictionary<string, object> changed = Json.Obj(Json.Parse(Encoding.UTF8.GetString(document)));
            // The new manifest differs from the signed one by a single space, which is enough to
            // fail as Signature.
            changed["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(With(" ")));
            Assert.Equal(Problem.Signature, Assert.Throws<LauncherException>(() => Release.Read(Encoding.UTF8.GetBytes(Json.Write(changed)), Signature.PublicKey())).Problem);
            Assert.Equal(Problem.Manifest, Refused("{\"run\": "));
            // Parent, absolute and drive paths, dot and empty segments, and the userdata and pack
            // folders in any case are refused, as are ":" and "|".
            foreach (string path in new[] { "../game.exe", "/etc/x", "C:\\x", "a/./b", "userdata/x", "PACK\\x", "a:b", "a|b", "a//b" })
                Assert.Equal(Problem.Manifest, Refused(With("{\"path\": \"" + path.Replace("\\", "\\\\") + "\", \"size\": 1, \"sha256\": \"" + Sha + "\"}")));
            Assert.Equal(Problem.Manifest, Refused("{\"run\": {\"exe\": \"../game.exe\"}}"));
            Assert.Equal(Problem.Manifest, Refused(With("{\"path\": \"a\", \"size\": -1, \"sha256\": \"" + Sha + "\"}")));
            Assert.Equal(Problem.Manifest, Refused(With("{\"path\": \"a\", \"size\": 1, \"sha256\": \"" + Sha.Substring(1) + "g\"}")));
            Assert.Equal(Problem.Manifest, Refused(With("{\"path\": \"a\", \"size\": 1}")));
            Assert.Equal(Problem.Manifest, Refused("{\"run\": {\"exe\": \"a\"}, \"mods\": [{\"name\": \"a/b\", \"size\": 1, \"sha256\": \"" + Sha + "\"}]}"));
            Assert.Equal(Problem.Manifest, Refused("{\"run\": {\"exe\": \"a\"}, \"pack\": {\"files\": [{\"name\": \"..\", \"size\": 1, \"sha256\": \"" + Sha + "\"}]}}"));
        }
    }
}
