/*
 * Keeps the launcher's shared plumbing: website addresses with a language slot, a size-capped text
 * log, a coded exception, HTTP helpers limited to HTTPS (or loopback HTTP), and the data shown in
 * the launcher's pane. LogUpload acts once per launcher start. If a run marker or a log request is
 * left in the user data folder and the game is not running, it reads the tails of the game's log
 * files, scrubs profile paths and names from them and deletes the marker and request. It then
 * posts the result on a background thread, which the caller can wait for before starting the game.
 * Http.Fetch and Http.Download share Request and Response, and PaneData.Fetch reads through
 * Http.Fetch, falling back to a cached body.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Fenvafen.Launcher
{
    // The websites the launcher points at, kept in one place so a site change is one fix.
    internal static class Links
    {
        // The website the launcher opens. The language part of the address is `{lang}`, filled in on
        // every open with the language the player has chosen.
        public const string Website = "https://site.example/{lang}";
        /// <summary>
        /// Filled in through For in the same way as Website.
        /// </summary>
        public const string Help = "https://site.example/{lang}";
        // Left empty, its controls hide.
        public static readonly string Discord = "";

        // The website's language from what the player has chosen.
        public static string For(string address)
        {
            return address.Replace("{lang}", Strings.Language);
        }
    }

    // One launcher log, next to the settings. There is no console: the launcher is a window, so a
    // player whose game would not start can be asked to send one file.
    internal static class Log
    {
        /// <summary>
        /// Write runs the size check, the move and the append under this lock as one step, because
        /// the sender thread in LogUpload logs at the same time as the window does.
        /// </summary>
        private static readonly object Gate = new object();
        // So a launcher that runs for years on a PC does not keep it forever: past this the file is
        // moved to `log.txt.1`, replacing the previous one (there is never more than two).
        private const long Limit = 512 * 1024;
        /// <summary>
        /// Once set, every later write returns before touching the file; volatile so a change made
        /// on another thread is seen by the next write.
        /// </summary>
        public static volatile bool Off;

        /// <summary>
        /// Each level is a two-character mark after the time ("  ", "! ", "X "), so messages line
        /// up in one column.
        /// </summary>
        public static void Info(string text)
        {
            Write("  ", text);
        }

        public static void Warn(string text)
        {
            Write("! ", text);
        }

        public static void Error(string text, Exception error)
        {
            // With an exception, its ToString (type, message and stack) follows " - "; with null,
            // only the text is written.
            Write("X ", text + (error == null ? "" : " - " + error));
        }

        private static void Write(string mark, string text)
        {
            lock (Gate)
            {
                if (Off)
                {
                    return;
                }
                try
                {
                    // The folder is made on every write, because a log line may be the first thing
                    // the launcher writes.
                    Paths.EnsureDirectory(Paths.Launcher);
                    string path = Paths.LogFile;
                    System.IO.FileInfo info = new System.IO.FileInfo(path);
                    // The size is checked before the append, so the file can pass Limit by one
                    // entry: at 524,289 bytes it is moved aside and the line starts a new file.
                    if (info.Exists && info.Length > Limit)
                    {
                        string previous = path + ".1";
                        // File.Move throws when the target exists, so the older copy has to be
                        // deleted first.
                        if (System.IO.File.Exists(previous))
                        {
                            System.IO.File.Delete(previous);
                        }
                        System.IO.File.Move(path, previous);
                    }
                    // The time is local, in the invariant culture, and the text is UTF-8 with no
                    // byte-order mark.
                    System.IO.File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
                        + " " + mark + text + Environment.NewLine,
                        new System.Text.UTF8Encoding(false));
                }
                catch (Exception)
                {
                    // A log that cannot be written changes nothing the player asked for.
                }
            }
        }
    }

    // A problem, in code rather than in a language: the text is looked up where it is shown,
    // everywhere else it is a word in the log.
    internal sealed class LauncherException : Exception
    {
        /// <summary>
        /// The code the display side turns into text; Details holds the words that go with it.
        /// </summary>
        public readonly Problem Problem;
        public readonly string[] Details;

        /// <summary>
        /// The message is the problem's name followed by the details joined with ", ", so
        /// Problem.Manifest with "url" reads "Manifest: url". A null details array becomes an empty
        /// one, so Details is never null.
        /// </summary>
        public LauncherException(Problem problem, params string[] details)
            : base(problem + (details == null || details.Length == 0 ? "" : ": " + string.Join(", ", details)))
        {
            Problem = problem;
            Details = details ?? new string[0];
        }

        /// <summary>
        /// The same message as the constructor above, with the failure that caused it kept as the
        /// inner exception.
        /// </summary>
        public LauncherException(Problem problem, Exception inner, params string[] details)
            : base(problem + (details == null || details.Length == 0 ? "" : ": " + string.Join(", ", details)),
                inner)
        {
            Problem = problem;
            Details = details ?? new string[0];
        }
    }

    /// <summary>
    /// Sends the log of an earlier run once per launcher start. Start decides and collects, Send
    /// posts on its own thread, and Wait and WaitBeforeGame let the caller hold the game start
    /// until the post ends.
    /// </summary>
    internal static class LogUpload
    {
        // What the launcher carries along: the tail of the game's own log, the tail of each of the
        // side files, and the whole mark of the run.
        public const int LogTail = 96 * 1024;
        /// <summary>
        /// The tail kept of each side file (crash report, fatal error, stderr and the game's own
        /// request), which stays the same whatever happens to the game log's tail.
        /// </summary>
        public const int SideTail = 16 * 1024;
        /// <summary>
        /// The largest body Collect returns, in bytes after UTF-8 encoding.
        /// </summary>
        public const int MaxBody = 200 * 1024;
        /// <summary>
        /// Milliseconds, used for both the connect and the read/write timeout of the post.
        /// </summary>
        public const int SendTimeout = 8000;
        /// <summary>
        /// Sent as X-Reason: Reason when a run marker is found, RequestReason when there is only a
        /// log request.
        /// </summary>
        public const string Reason = "unclean";
        public const string RequestReason = "maploadfail";

        private static readonly object Gate = new object();
        /// <summary>
        /// Makes Start act only on its first call in the process; later calls return at once.
        /// </summary>
        private static bool started;
        /// <summary>
        /// The thread that posts the log, set by Start; it stays null when nothing is sent.
        /// </summary>
        private static System.Threading.Thread sender;

        // What happened, for the tests (and nothing else reads it).
        public static volatile string Outcome = "not looked at";
        /// <summary>
        /// The HTTP code of the answer and the number of bytes posted, both 0 until an answer
        /// arrives.
        /// </summary>
        public static volatile int Status;
        public static volatile int Sent;
        /// <summary>
        /// How many milliseconds WaitBeforeGame held the game start.
        /// </summary>
        public static volatile int WaitedForGameStart;

        public static string MarkerPath { get { return System.IO.Path.Combine(Paths.UserData, "run.marker"); } }
        public static string RequestPath { get { return System.IO.Path.Combine(Paths.UserData, "log.request"); } }

        /// <summary>
        /// A line in log-url.txt beside the exe takes precedence over the update base, and "off" in
        /// any case returns null, which turns sending off. When LineBesideExe gives null, the
        /// update base is used. CleanBase also returns null for an address that is empty or not
        /// allowed, which turns sending off in the same way.
        /// </summary>
        public static string Address(string updateBase)
        {
            string line = Paths.LineBesideExe("log-url.txt");
            if (line == null)
            {
                return Http.CleanBase(updateBase);
            }
            if (line.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return Http.CleanBase(line);
        }

        public static void Start(string updateBase)
        {
            // The lock guards only the flag; the rest of Start runs outside it.
            lock (Gate)
            {
                if (started)
                {
                    return;
                }
                started = true;
            }
            try
            {
                string marker = MarkerPath;
                bool markerExists = System.IO.File.Exists(marker);
                bool requestExists = System.IO.File.Exists(RequestPath);
                if (!markerExists && !requestExists)
                {
                    // Before the marker code existed, or after a run that ended cleanly.
                    Outcome = "clean: no marker";
                    return;
                }

                // When both files exist, the marker is the one read for the pid and the start
                // time. Only its first 512 bytes are read.
                string markerText = ReadSmall(markerExists ? marker : RequestPath);
                if (GameIsRunning(markerText))
                {
                    // A running game is never disturbed.
                    Outcome = "the game is running";
                    return;
                }

                // The marker decides the reason, so a run with both files is reported as unclean.
                string reason = markerExists ? Reason : RequestReason;
                string address = Address(updateBase);
                // Collect reads the request file as one of its sections, so the files are deleted
                // only afterwards. They are deleted before the checks below, so the same marker is
                // not handled again on the next start, whether or not anything is sent.
                byte[] body = Collect(markerText, requestExists);
                try
                {
                    // Each file is deleted in its own try, so a marker that cannot be deleted does
                    // not keep the request.
                    if (markerExists)
                    {
                        System.IO.File.Delete(marker);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (requestExists)
                    {
                        System.IO.File.Delete(RequestPath);
                    }
                }
                catch (Exception)
                {
                }

                if (address == null)
                {
                    Outcome = reason + ": sending is off";
                    Log.Info("log of the run before: not sent (off)");
                    return;
                }
                if (body == null)
                {
                    Outcome = reason + ": no log to send";
                    Log.Info("log of the run before: there is none");
                    return;
                }
                Outcome = reason + ": sending " + body.Length + " bytes";
                Log.Info((markerExists ? "the run before did not end cleanly"
                              : "the game asked for its log")
                         + ": its log (" + body.Length + " bytes) goes to the server");

                // A background thread, so a post still running does not keep the launcher's
                // process alive when it exits.
                System.Threading.Thread thread = new System.Threading.Thread(() => Send(address, body, reason));
                thread.IsBackground = true;
                thread.Name = "Fenvafen-log";
                sender = thread;
                thread.Start();
            }
            catch (Exception error)
            {
                // Failures are recorded in Outcome and the log and never reach the caller.
                Outcome = "failed: " + error.Message;
                Log.Warn("log of the run before: " + error.Message);
            }
        }

        // Gives the sender up to `milliseconds` to finish.
        public static void Wait(int milliseconds)
        {
            // Join returns when the thread ends or the time is up, whichever comes first; a send
            // still running is left to go on.
            System.Threading.Thread thread = sender;
            if (thread == null)
            {
                return;
            }
            try
            {
                thread.Join(milliseconds);
            }
            catch (Exception)
            {
            }
        }

        // Just before the game starts: a fast sender is hardly waited for; a slow one is, up to
        // `milliseconds`, and the wait is logged when it was noticeable.
        public static void WaitBeforeGame(int milliseconds)
        {
            // Nothing was sent, so nothing is waited for and WaitedForGameStart stays 0.
            if (sender == null)
            {
                return;
            }
            long begin = System.Diagnostics.Stopwatch.GetTimestamp();
            Wait(milliseconds);
            // Stopwatch ticks are turned into milliseconds, multiplying first so nothing is lost
            // to rounding. With a frequency of 10,000,000, a difference of 1,200,000 ticks gives
            // 120 ms, which is over 50 and so is logged.
            WaitedForGameStart = (int)((System.Diagnostics.Stopwatch.GetTimestamp() - begin) * 1000
                                       / System.Diagnostics.Stopwatch.Frequency);
            if (WaitedForGameStart > 50)
            {
                Log.Info("log of the run before: the game start waited " + WaitedForGameStart + " ms for it");
            }
        }

        /// <summary>
        /// Reads at most 512 bytes as ASCII, sharing read, write and delete so a file the game
        /// still holds can be read. A missing or unreadable file gives "".
        /// </summary>
        private static string ReadSmall(string path)
        {
            try
            {
                using (System.IO.FileStream file = new System.IO.FileStream(path,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    byte[] bytes = new byte[(int)Math.Min(file.Length, 512)];
                    int got = file.Read(bytes, 0, bytes.Length);
                    return System.Text.Encoding.ASCII.GetString(bytes, 0, got);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Looks for a line of the form `key=digits`, with trailing spaces or a carriage return
        /// allowed, so "pid=4312\r\n" gives 4312. At most 18 digits keep the number inside a long,
        /// and NumberStyles.None refuses signs. A missing or malformed line gives 0.
        /// </summary>
        private static long MarkerNumber(string marker, string key)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(marker,
                "(?m)^" + key + "=(\\d{1,18})\\s*$");
            long value;
            return match.Success && long.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // The process the marker names, if it still runs from the game folder. Without a pid in the
        // marker, any process running from the game folder counts.
        private static bool GameIsRunning(string marker)
        {
            // Exactly one trailing backslash, so a game in C:\G does not match a program in
            // C:\Games.
            string folder = Paths.Game.TrimEnd('\\') + "\\";
            long pid = MarkerNumber(marker, "pid");
            try
            {
                if (pid > 0)
                {
                    // GetProcessById throws when no process has that id, and the catch below
                    // treats that as not running. A process with that id that runs from elsewhere
                    // is a reused id and does not count.
                    using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)pid))
                    {
                        if (!process.HasExited && InFolder(process, folder))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // With a pid, the answer above is final and the full scan below is skipped.
            if (pid > 0)
            {
                // The game's own marker is the sure answer, and it names its process.
                return false;
            }

            try
            {
                // Each process is disposed as it is checked. Processes whose modules cannot be
                // read count as not in the folder, through InFolder.
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
                {
                    using (process)
                    {
                        if (InFolder(process, folder))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static bool InFolder(System.Diagnostics.Process process, string folder)
        {
            try
            {
                // Reading MainModule can throw, for example for processes that are protected from
                // this one; such a process counts as outside the folder.
                return process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The body: the launcher's build and the system, when the run began, then each file's tail;
        // past the limit the game log's tail is made smaller and the whole body built again.
        private static byte[] Collect(string marker, bool withRequest)
        {
            // Up to four tries, with the game log's tail at 96, 48, 24 and then 12 KB while each
            // side file keeps 16 KB. When all four are over MaxBody, nothing is sent.
            string folder = Paths.Game;
            long gameLimit = LogTail;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.Append("=== Windows launcher ===\nlauncher ")
                    .Append(BuildInfo.Version.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(", Windows ").Append(Environment.OSVersion.Version)
                    .Append(Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
                // The marker's start time is Unix seconds and is shown in UTC; without it, the
                // header line ends after the OS.
                long started = MarkerNumber(marker, "started");
                if (started > 0)
                {
                    text.Append(", the run began ")
                        .Append(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(started)
                            .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))
                        .Append(" UTC");
                }
                text.Append('\n');
                // Stays false when no file had content, and then null is returned so that only a
                // header is never sent.
                bool any = false;
                if (withRequest)
                {
                    any |= Section(text, "the game's own report", RequestPath, SideTail);
                }
                // The game log is the only section whose tail shrinks between tries.
                any |= Section(text, "the run before", System.IO.Path.Combine(folder, "log.txt"), gameLimit);
                any |= Section(text, "crash report", System.IO.Path.Combine(folder, "ErrorLog.txt"), SideTail);
                any |= Section(text, "fatal error", System.IO.Path.Combine(folder, "FatalError.txt"), SideTail);
                any |= Section(text, "stderr", System.IO.Path.Combine(folder, "syserr.txt"), SideTail);
                if (!any)
                {
                    return null;
                }
                // The size is measured after the scrubbing and encoding done in Section, because
                // those can change the length of the text.
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(text.ToString());
                if (bytes.Length <= MaxBody)
                {
                    return bytes;
                }
                // Everything kept in full would go past the limit: keep a smaller tail instead - the
                // end of a run is more useful than its middle.
                gameLimit /= 2;
            }
            return null;
        }

        /// <summary>
        /// Appends one file's tail under a heading and returns whether it did. A missing, empty or
        /// unreadable file appends nothing and returns false.
        /// </summary>
        private static bool Section(System.Text.StringBuilder text, string heading, string path, long limit)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return false;
                }
                byte[] bytes;
                long size;
                long start;
                using (System.IO.FileStream file = new System.IO.FileStream(path,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    size = file.Length;
                    // With a limit of 16,384 and a file of 50,000 bytes, reading starts at 33,616;
                    // a smaller file is read from 0.
                    start = Math.Max(0, size - limit);
                    file.Seek(start, System.IO.SeekOrigin.Begin);
                    bytes = new byte[size - start];
                    int got = 0;
                    // Read may return fewer bytes than asked, so it is repeated until the buffer
                    // is full or the file ends.
                    while (got < bytes.Length)
                    {
                        int n = file.Read(bytes, got, bytes.Length - got);
                        if (n <= 0)
                        {
                            break;
                        }
                        got += n;
                    }
                    // A file that shrank after its length was read gives fewer bytes, and the
                    // array is cut to match.
                    if (got < bytes.Length)
                    {
                        Array.Resize(ref bytes, got);
                    }
                }
                if (bytes.Length == 0)
                {
                    return false;
                }
                // The decoder does not throw, so a tail cut in the middle of a character decodes
                // with a replacement character.
                string content = new System.Text.UTF8Encoding(false, false).GetString(bytes);
                if (start > 0)
                {
                    // A tail cut mid-file drops its broken first line, so "ial line\nnext\n"
                    // becomes "next\n". Text with no newline, or with only one at its very end, is
                    // kept whole.
                    int cut = content.IndexOf('\n');
                    if (cut >= 0 && cut < content.Length - 1)
                    {
                        content = content.Substring(cut + 1);
                    }
                }
                content = Scrub(content);
                // For example "=== crash report (ErrorLog.txt, 50000 bytes, the last 16384) ===".
                // The file's full size and the count of bytes read are both shown, and the content
                // always ends with a newline.
                text.Append("=== ").Append(heading).Append(" (").Append(System.IO.Path.GetFileName(path))
                    .Append(", ").Append(size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" bytes")
                    .Append(start > 0 ? ", the last "
                                        + bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
                    .Append(") ===\n").Append(content).Append(content.EndsWith("\n") ? "" : "\n");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The profile paths, user name and machine name a log usually carries, replaced by plain words.
        public static string Scrub(string text)
        {
            // The two application-data folders are replaced before the profile folder. They
            // usually lie inside the profile, and replacing the profile first would leave them as
            // "%USERPROFILE%\AppData\...".
            text = Replace(text, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%");
            text = Replace(text, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%");
            text = Replace(text, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
            string user = Environment.UserName;
            // Only names of five or more characters are replaced, so a short name is not replaced
            // inside ordinary words. The match ignores case.
            if (user != null && user.Length >= 5)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text,
                    System.Text.RegularExpressions.Regex.Escape(user), "<user>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            string machine = Environment.MachineName;
            // The same rule applies to the machine name, with six characters as the shortest one
            // replaced.
            if (machine != null && machine.Length >= 6)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text,
                    System.Text.RegularExpressions.Regex.Escape(machine), "<pc>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// Replaces one folder in three spellings, ignoring case: with doubled backslashes (as
        /// inside escaped strings), as is, and with forward slashes. "C:\Users\x\AppData\Local"
        /// thus becomes "%LOCALAPPDATA%" in each form.
        /// </summary>
        private static string Replace(string text, string folder, string by)
        {
            // A folder under four characters, such as a bare drive, is left alone, since it would
            // match far too much.
            if (string.IsNullOrEmpty(folder) || folder.Length < 4)
            {
                return text;
            }
            folder = folder.TrimEnd('\\');
            foreach (string spelling in new[]
            {
                folder.Replace("\\", "\\\\"),
                folder,
                folder.Replace('\\', '/')
            })
            {
                // The folder is escaped so its characters match literally, and `$` is doubled
                // because the replacement text gives it a meaning of its own.
                text = System.Text.RegularExpressions.Regex.Replace(text,
                    System.Text.RegularExpressions.Regex.Escape(spelling), by.Replace("$", "$$"),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return text;
        }

        // Which build of which OS, in printable ASCII.
        private static string Device()
        {
            // Every character outside the printable ASCII range (space to `~`) becomes "?", so the
            // value can go in an HTTP header.
            string version = "PC / Windows " + Environment.OSVersion.Version
                             + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            return System.Text.RegularExpressions.Regex.Replace(version, "[^ -~]", "?");
        }

        // One POST to `<api>/client/log`, best effort: no redirect, no keep-alive, every failure only
        // logged. The whole body is one file; the server decides what it keeps.
        private static void Send(string address, byte[] body, string reason)
        {
            try
            {
                Uri target = new Uri(address + "/client/log");
                // The address is checked again here, just before the request goes out.
                if (!Http.Allowed(target))
                {
                    Outcome = reason + ": address not allowed";
                    return;
                }
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(target);
                request.Method = "POST";
                request.UserAgent = Http.UserAgent;
                request.ContentType = "text/plain; charset=utf-8";
                // ContentLength is set before the request stream is opened, so the body goes out
                // with a known length.
                request.ContentLength = body.Length;
                request.Timeout = SendTimeout;
                request.ReadWriteTimeout = SendTimeout;
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                request.Headers.Add("X-Reason", reason);
                request.Headers.Add("X-Device", Device());
                request.Headers.Add("X-Build", "win-" + BuildInfo.Version.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                // Writing the body opens the connection, so a connect timeout surfaces here and
                // ends in the outer catch.
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                int code;
                // HttpWebRequest throws for an error status, but the exception still carries the
                // answer, so any HTTP answer counts as sent and its code is recorded. Only a
                // failure with no answer is rethrown.
                try
                {
                    using (System.Net.HttpWebResponse answer = (System.Net.HttpWebResponse)request.GetResponse())
                    {
                        code = (int)answer.StatusCode;
                    }
                }
                catch (System.Net.WebException failure)
                {
                    System.Net.HttpWebResponse answer = failure.Response as System.Net.HttpWebResponse;
                    if (answer == null)
                    {
                        throw;
                    }
                    code = (int)answer.StatusCode;
                    answer.Close();
                }
                Status = code;
                Sent = body.Length;
                Outcome = reason + ": sent, HTTP " + code;
                Log.Info("log of the run before sent (" + body.Length + " bytes): HTTP " + code);
            }
            catch (Exception error)
            {
                Outcome = reason + ": not sent (" + error.Message + ")";
                Log.Warn("log of the run before not sent: " + error.Message);
            }
        }
    }

    internal static class Http
    {
        /// <summary>
        /// Milliseconds: ConnectTimeout is the usual timeout given to Request, and ReadTimeout
        /// applies to every read.
        /// </summary>
        public const int ConnectTimeout = 12000;
        public const int ReadTimeout = 25000;
        public static readonly string UserAgent;

        /// <summary>
        /// Runs once, before Http is first used, and sets process-wide ServicePointManager values:
        /// eight connections per host, and no `Expect: 100-continue` round trip before a POST body.
        /// </summary>
        static Http()
        {
            UserAgent = "Fenvafen-Launcher/" + BuildInfo.Version
                        + " (Windows)";
            System.Net.ServicePointManager.DefaultConnectionLimit = 8;
            System.Net.ServicePointManager.Expect100Continue = false;
            // A zero setting, which leaves the protocol to the system, is kept; any other value is
            // replaced with TLS 1.2.
            if (System.Net.ServicePointManager.SecurityProtocol != (System.Net.SecurityProtocolType)0)
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
        }

        // A base address, trimmed and without trailing slashes: nothing for a missing, empty or
        // not allowed one.
        public static string CleanBase(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            string address = line.Trim();
            while (address.EndsWith("/"))
            {
                address = address.Substring(0, address.Length - 1);
            }
            Uri parsed;
            if (!Uri.TryCreate(address, UriKind.Absolute, out parsed) || !Allowed(parsed))
            {
                return null;
            }
            return address;
        }

        // HTTPS, or plain HTTP to this machine for the tests. Anything else (file, ftp...) is refused.
        public static bool Allowed(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                return true;
            }
            return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        }

        // base + a path from `/versions/`: those are characters only (no scheme, no "//", no "?"...),
        // so joining cannot move the request anywhere but under the base address.
        public static string Join(string baseUrl, string path)
        {
            // "/versions/1.2/game.pak" passes, while "//host/x", "/a/../b" and anything with a
            // backslash, colon, query, fragment or percent sign is refused as a manifest problem.
            // A path longer than 400 characters is refused too.
            if (string.IsNullOrEmpty(path) || path[0] != '/' || path.StartsWith("//")
                || path.Length > 400 || path.IndexOf('\\') >= 0
                || path.IndexOf("..", StringComparison.Ordinal) >= 0
                || path.IndexOf(':') >= 0 || path.IndexOf('?') >= 0 || path.IndexOf('#') >= 0
                || path.IndexOf('%') >= 0)
            {
                throw new LauncherException(Problem.Manifest, "url");
            }
            foreach (char c in path)
            {
                // Each character must be printable ASCII other than space.
                if (c <= ' ' || c > '~')
                {
                    throw new LauncherException(Problem.Manifest, "url");
                }
            }
            return baseUrl + path;
        }

        /// <summary>
        /// Builds a GET with `timeout` for the connect and ReadTimeout for reads, and refuses
        /// addresses that Allowed rejects. Redirects are not followed, no decompression is asked
        /// for, so the sizes below count the bytes that actually arrive, and no cache is used.
        /// </summary>
        private static System.Net.HttpWebRequest Request(string url, int timeout)
        {
            Uri parsed = new Uri(url);
            if (!Allowed(parsed))
            {
                throw new System.IO.IOException("address not allowed: " + parsed.Scheme + "://" + parsed.Host);
            }
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(parsed);
            request.Method = "GET";
            request.UserAgent = UserAgent;
            request.Timeout = timeout;
            request.ReadWriteTimeout = ReadTimeout;
            request.AllowAutoRedirect = false;
            request.KeepAlive = true;
            request.AutomaticDecompression = System.Net.DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        // A 2xx gives the response; any other HTTP answer throws HttpStatusException with its code (so
        // the callers that want one answer by code - the 416 of a range asked past the file's end - can
        // tell it), everything else throws an IOException with the text.
        private static System.Net.HttpWebResponse Response(System.Net.HttpWebRequest request)
        {
            try
            {
                return (System.Net.HttpWebResponse)request.GetResponse();
            }
            catch (System.Net.WebException failure)
            {
                // An HTTP error answer is closed at once and only its code is kept.
                System.Net.HttpWebResponse answered = failure.Response as System.Net.HttpWebResponse;
                if (answered != null)
                {
                    int answer = (int)answered.StatusCode;
                    answered.Close();
                    throw new HttpStatusException(answer);
                }
                // No answer at all (DNS, connect, TLS, timeout) keeps the failure's status name in
                // the message.
                throw new System.IO.IOException(failure.Status + ": " + failure.Message, failure);
            }
        }

        public static byte[] Fetch(string url, int maxBytes, int timeout)
        {
            System.Net.HttpWebRequest request = Request(url, timeout);
            using (System.Net.HttpWebResponse response = Response(request))
            {
                // Only 200 is accepted here; a 206 or an unfollowed redirect also throws with its
                // code.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new HttpStatusException((int)response.StatusCode);
                }
                // ContentLength is -1 when the server does not send it, so this only catches a
                // declared size. The loop below catches the rest.
                if (response.ContentLength > maxBytes)
                {
                    throw new System.IO.IOException("the answer is too long");
                }
                using (System.IO.Stream stream = response.GetResponseStream())
                using (System.IO.MemoryStream collected = new System.IO.MemoryStream())
                {
                    byte[] buffer = new byte[32 * 1024];
                    int got;
                    while ((got = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The limit is checked before each piece is kept, so at most maxBytes are
                        // ever held in memory.
                        if (collected.Length + got > maxBytes)
                        {
                            throw new System.IO.IOException("the answer is too long");
                        }
                        collected.Write(buffer, 0, got);
                    }
                    return collected.ToArray();
                }
            }
        }

        // Downloads `url` into `part` (appended to what is there) - `size` bytes in all - reporting
        // every piece read through `moved`, and bytes taken back (a part that has to start over) as a
        // negative amount. Resumed whenever the server honours it. `cancelled` is checked between pieces.
        public static void Download(string url, string part, long size, Action<long> moved, Func<bool> cancelled)
        {
            // The part file on disk is the only resume state: its length is where the download
            // continues.
            long already = 0;
            if (System.IO.File.Exists(part))
            {
                already = new System.IO.FileInfo(part).Length;
                if (already > size)
                {
                    // Something longer than the file would make the server refuse the resume forever;
                    // starting over is the only way out.
                    System.IO.File.Delete(part);
                    // The amount reported through `moved` is taken back, so the caller's progress
                    // total drops by the length of the part.
                    moved(-already);
                    already = 0;
                }
            }
            if (already == size)
            {
                // Finished on an earlier attempt and the rename died: nothing to download.
                return;
            }

            System.Net.HttpWebRequest request = Request(url, ConnectTimeout);
            if (already > 0)
            {
                // Asks for bytes from `already` to the end of the file.
                request.AddRange(already);
            }
            System.Net.HttpWebResponse response;
            try
            {
                response = Response(request);
            }
            catch (HttpStatusException failure)
            {
                // A 416 for a resumed download deletes the part and takes its bytes back before
                // rethrowing, so the caller's next attempt starts from 0.
                if (failure.Code == 416 && already > 0)
                {
                    // Whatever the part is, it is not a prefix of this file: drop it so the next
                    // attempt starts over.
                    System.IO.File.Delete(part);
                    moved(-already);
                }
                throw;
            }
            using (response)
            {
                bool resumed = false;
                // A 206 is accepted only for a resumed download whose Content-Range starts at the
                // length asked for, such as "bytes 1000-" after 1000 bytes. A 206 for a download
                // that asked for no range ends in the HttpStatusException below.
                if (response.StatusCode == System.Net.HttpStatusCode.PartialContent && already > 0)
                {
                    string range = response.Headers["Content-Range"] ?? "";
                    if (!range.StartsWith("bytes " + already.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.IO.IOException("the server answered with another range: " + range);
                    }
                    resumed = true;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (already > 0)
                    {
                        // Did not honour the range: everything already there is dead weight.
                        moved(-already);
                        // With `resumed` still false, the part is opened with FileMode.Create
                        // below and so starts over from empty.
                        already = 0;
                    }
                }
                else
                {
                    throw new HttpStatusException((int)response.StatusCode);
                }

                long length = response.ContentLength;
                // The bytes already on disk plus the answer's length must equal the expected size:
                // with 5000 expected and 1000 on disk, 4000 bytes are needed. An unknown length
                // (-1) skips this check.
                if (length >= 0 && already + length != size)
                {
                    throw new LauncherException(Problem.Corrupt,
                        System.IO.Path.GetFileName(part).Replace(".part", ""));
                }

                using (System.IO.Stream from = response.GetResponseStream())
                using (System.IO.FileStream into = new System.IO.FileStream(part,
                    resumed ? System.IO.FileMode.Append : System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.Read, 64 * 1024))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int got;
                    while (true)
                    {
                        // Cancellation is checked before each read. The part written so far stays
                        // on disk for a later resume.
                        if (cancelled())
                        {
                            throw new LauncherException(Problem.Cancelled);
                        }
                        got = from.Read(buffer, 0, buffer.Length);
                        if (got <= 0)
                        {
                            break;
                        }
                        // Nothing past `size` is ever written, so the part can never grow longer
                        // than the file.
                        if (already + got > size)
                        {
                            throw new LauncherException(Problem.Corrupt,
                                System.IO.Path.GetFileName(part).Replace(".part", ""));
                        }
                        into.Write(buffer, 0, got);
                        already += got;
                        moved(got);
                    }
                }
            }

            // A stream that ends early leaves the part in place, so the next attempt resumes from
            // its length.
            if (already != size)
            {
                throw new System.IO.IOException("the connection closed early (" + already + " of " + size + " bytes)");
            }
        }
    }

    // An HTTP answer that was not 200/206, kept as its number (WebException hides it behind Response).
    internal sealed class HttpStatusException : System.IO.IOException
    {
        /// <summary>
        /// The status number of the answer, such as 416 or 404.
        /// </summary>
        public readonly int Code;

        public HttpStatusException(int code) : base("HTTP " + code)
        {
            Code = code;
        }
    }

    internal sealed class PaneData
    {
        /// <summary>
        /// Type is limited to a short lower-case word by Word; Start and End are Unix seconds, and
        /// only events whose End is after Start are kept.
        /// </summary>
        public sealed class Event
        {
            public string Type = "";
            public long Value;
            public long Value2;
            public long Start;
            public long End;
        }

        /// <summary>
        /// Every text field is cut to one line by Plain, and Url and Image are empty unless they
        /// are HTTP or HTTPS addresses.
        /// </summary>
        public sealed class News
        {
            public string Title = "";
            public string Date = "";
            public string Text = "";
            public string Url = "";
            public string Image = "";
        }

        /// <summary>
        /// The largest pane answer Http.Fetch accepts, in bytes.
        /// </summary>
        public const int MaxBytes = 512 * 1024;
        /// <summary>
        /// -1 means the count is unknown: no answer, a kept answer, or no count in the answer.
        /// </summary>
        public long Players = -1;
        public bool Online;
        public readonly List<Event> Events = new List<Event>();
        public readonly List<News> Items = new List<News>();
        // Whether the server answered this time, or the data is what was kept from an earlier answer;
        // and how far the server's clock is from this one's.
        public bool Reached;
        public bool Stale;
        /// <summary>
        /// Seconds to add to this machine's clock to get the server's; it stays 0 unless a live
        /// answer carried `now`.
        /// </summary>
        public long ClockOffset;

        public long ServerNow
        {
            // With a ClockOffset of 30, this is the local Unix time plus 30 seconds.
            get { return Unix(DateTime.UtcNow) + ClockOffset; }
        }

        public static long Unix(DateTime utc)
        {
            // Whole seconds since 1970 UTC, with the fraction dropped.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string Address(string apiBase, string language)
        {
            return apiBase + "/public/launcher?lang=" + language;
        }

        // The fresh answer, or what was kept from an earlier one (`Stale`, none at all when nothing has
        // ever been kept) - never a missing pane.
        public static PaneData Fetch(string apiBase, string language)
        {
            try
            {
                // Eight seconds to connect, and no more than MaxBytes of answer.
                byte[] bytes = Http.Fetch(Address(apiBase, language), MaxBytes, 8000);
                // This decoder throws on invalid UTF-8, so a damaged answer falls back to the kept
                // copy, as does a body Parse refuses.
                string text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
                PaneData data = Parse(text, true);
                data.Reached = true;
                // The cache is written only after a successful parse. It holds the raw body with
                // its language, and failing to write it does not affect the result.
                try
                {
                    Paths.EnsureDirectory(Paths.Launcher);
                    System.IO.File.WriteAllText(Paths.PaneCache, Json.Write(new Dictionary<string, object>
                    {
                        { "language", language },
                        { "body", System.Text.Encoding.UTF8.GetString(bytes) }
                    }), new System.Text.UTF8Encoding(false));
                }
                catch (Exception)
                {
                }
                return data;
            }
            catch (Exception error)
            {
                Log.Warn("pane: no answer from " + apiBase + " - " + error.Message);
                return Kept(language);
            }
        }

        /// <summary>
        /// A kept body is used only when it was stored for the same language; otherwise the result
        /// is an empty pane with Players at -1 and both flags false.
        /// </summary>
        private static PaneData Kept(string language)
        {
            try
            {
                if (System.IO.File.Exists(Paths.PaneCache))
                {
                    Dictionary<string, object> kept = Json.Obj(Json.Parse(
                        System.IO.File.ReadAllText(Paths.PaneCache, System.Text.Encoding.UTF8)));
                    if (Json.Str(kept, "language", "") == language)
                    {
                        PaneData data = Parse(Json.Str(kept, "body", "{}"), false);
                        data.Reached = false;
                        data.Stale = true;
                        // A kept player count would be out of date, so it is shown as unknown.
                        data.Players = -1;
                        return data;
                    }
                }
            }
            catch (Exception)
            {
            }
            return new PaneData();
        }

        public static PaneData Parse(string text, bool live)
        {
            // Anything other than a JSON object throws, and the callers fall back on it.
            Dictionary<string, object> root = Json.Obj(Json.Parse(text));
            if (root == null)
            {
                throw new FormatException("not an object");
            }
            PaneData data = new PaneData();
            data.Online = Json.Bool(root, "online", false);
            // The count is held between -1 and 10,000,000, so 25,000,000 becomes 10,000,000 and -7
            // becomes -1.
            data.Players = Math.Max(-1L, Math.Min(10000000L, Json.Int(root, "players", -1)));
            long now = Json.Int(root, "now", 0);
            // Only a live answer sets the clock offset; a kept one would give an offset from an
            // old time.
            if (live && now > 0)
            {
                data.ClockOffset = now - Unix(DateTime.UtcNow);
            }
            List<object> events = Json.Arr(Json.Get(root, "events"));
            if (events != null)
            {
                foreach (object item in events)
                {
                    Dictionary<string, object> value = Json.Obj(item);
                    // At most 12 events are kept; entries that are not objects are skipped.
                    if (value == null || data.Events.Count >= 12)
                    {
                        continue;
                    }
                    Event e = new Event();
                    e.Type = Word(Json.Str(value, "type", ""));
                    e.Value = Json.Int(value, "value", 0);
                    e.Value2 = Json.Int(value, "value2", 0);
                    e.Start = Json.Int(value, "start_at", 0);
                    e.End = Json.Int(value, "end_at", 0);
                    if (e.Type.Length > 0 && e.End > e.Start)
                    {
                        data.Events.Add(e);
                    }
                }
            }
            // Events are sorted by start time; List.Sort does not keep the order of events that
            // start at the same time.
            data.Events.Sort(delegate (Event a, Event b) { return a.Start.CompareTo(b.Start); });
            List<object> news = Json.Arr(Json.Get(root, "news"));
            if (news != null)
            {
                foreach (object item in news)
                {
                    Dictionary<string, object> value = Json.Obj(item);
                    // At most 8 news items are kept, and an item needs a title to be added.
                    if (value == null || data.Items.Count >= 8)
                    {
                        continue;
                    }
                    News n = new News();
                    n.Title = Plain(Json.Str(value, "title", ""), 140);
                    n.Date = Plain(Json.Str(value, "date", ""), 24);
                    n.Text = Plain(Json.Str(value, "text", ""), 400);
                    n.Url = WebAddress(Json.Str(value, "url", ""));
                    n.Image = WebAddress(Json.Str(value, "image", ""));
                    if (n.Title.Length > 0)
                    {
                        data.Items.Add(n);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// "Double-XP!" becomes "doublexp": lower-case letters a to z, digits and underscores are
        /// kept, all else is dropped, and the result is cut at 16 characters.
        /// </summary>
        private static string Word(string text)
        {
            System.Text.StringBuilder word = new System.Text.StringBuilder();
            foreach (char c in text.ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')
                {
                    if (word.Length < 16)
                    {
                        word.Append(c);
                    }
                }
            }
            return word.ToString();
        }

        /// <summary>
        /// Makes one line of at most `limit` characters. Control characters and Unicode line and
        /// paragraph separators are dropped, and each run of them between two words becomes one
        /// space, so "Hello\r\n\r\nWorld" becomes "Hello World".
        /// </summary>
        private static string Plain(string text, int limit)
        {
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            bool breakSeen = false;
            foreach (char c in text.Trim())
            {
                if (line.Length >= limit)
                {
                    break;
                }
                if (c < ' ' || c == '\u2028' || c == '\u2029')
                {
                    breakSeen = true;
                    continue;
                }
                // A break at the start of the text adds no space, because nothing comes before it.
                if (breakSeen && line.Length > 0)
                {
                    // The space and the character after it must both fit within the limit.
                    if (line.Length + 2 > limit)
                    {
                        break;
                    }
                    line.Append(' ');
                }
                breakSeen = false;
                line.Append(c);
            }
            return line.ToString();
        }

        public static string WebAddress(string text)
        {
            Uri parsed;
            // Empty text, text over 600 characters or text that is not an absolute address gives
            // "".
            if (string.IsNullOrWhiteSpace(text) || text.Length > 600
                || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out parsed))
            {
                return "";
            }
            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            {
                return "";
            }
            // Returns the address in the normalized form Uri gives it, not the text as it arrived.
            return parsed.AbsoluteUri;
        }
    }
}
