using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fenvafen.Launcher
{
    // The launcher's own settings file. An unreadable one behaves like no file: defaults,
    // and the language chosen as on a first start.
    internal sealed class Settings
    {
        public int Width;
        public int Height;
        public string Language = "en";
        public bool Fullscreen = true;
        public string HandedLanguage = "";
        public bool DesktopShortcut = true;
        public string UiScale = "medium";

        // How the language was chosen this time, for the log. It never goes back to disk.
        public string LanguageSource = "saved";

        public static readonly string[] UiScales = { "small", "medium", "large" };

        /// <summary>
        /// The usual load: a first-start language is logged and saved.
        /// </summary>
        public static Settings Load() { return Load(true); }

        // remember: a language chosen on a first start is logged and saved.
        public static Settings Load(bool remember)
        {
            var settings = new Settings();
            // The screen's current size, unless the file holds a usable one.
            var desk = Display.Current();
            settings.Width = desk.Width;
            settings.Height = desk.Height;
            bool languageSaved = false;

            try
            {
                // A missing file leaves every default. A failure part way through keeps what was
                // already read.
                if (File.Exists(Paths.SettingsFile))
                {
                    var root = Json.Obj(Json.Parse(File.ReadAllText(Paths.SettingsFile, Encoding.UTF8)));
                    string language = Json.Str(root, "language", null);
                    // Only a language Strings.IndexOf finds counts as saved; any other leaves the
                    // choice to FirstLanguage. An unknown handed language stays empty.
                    if (Strings.IndexOf(language) >= 0) { settings.Language = language; languageSaved = true; }
                    string handedLanguage = Json.Str(root, "handed_language", "");
                    if (Strings.IndexOf(handedLanguage) >= 0) { settings.HandedLanguage = handedLanguage; }
                    settings.Fullscreen = Json.Bool(root, "fullscreen", true);
                    settings.DesktopShortcut = Json.Bool(root, "desktop_shortcut", true);
                    string scale = Json.Str(root, "ui_scale", "medium");
                    if (Array.IndexOf(UiScales, scale) >= 0) { settings.UiScale = scale; }
                    long width = Json.Int(root, "width", 0), height = Json.Int(root, "height", 0);
                    // Both sides must fit their ranges. For example, 800 × 300 is refused whole
                    // and the screen's size stays.
                    if (width >= 640 && width <= 16384 && height >= 480 && height <= 16384)
                    { settings.Width = (int)width; settings.Height = (int)height; }
                }
            }
            catch (Exception error) { Log.Warn("settings: not readable - " + error.Message); }

            if (!languageSaved)
            {
                // First start (or a broken settings file): FirstLanguage decides. A settings
                // file with its own saved language never reaches this branch.
                string source;
                settings.Language = FirstLanguage.Decide(out source);
                settings.LanguageSource = source;
                // With remember false, the decision holds for this run only and is neither logged
                // nor written.
                if (remember)
                {
                    Log.Info("language: " + settings.Language + " (first start: " + source + ", "
                             + Path.GetFileName(Paths.ExePath) + ")");
                    settings.Save();
                }
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                Paths.EnsureDirectory(Paths.Launcher);
                // Written as UTF-8 without a byte order mark, ending in a newline. A failure is
                // only logged.
                File.WriteAllText(Paths.SettingsFile, Json.WritePretty(new Dictionary<string, object>
                {
                    { "language", Language }, { "fullscreen", Fullscreen },
                    { "width", (long)Width }, { "height", (long)Height },
                    { "ui_scale", UiScale }, { "desktop_shortcut", DesktopShortcut },
                    { "handed_language", HandedLanguage },
                }) + "\n", new UTF8Encoding(false));
            }
            catch (Exception error) { Log.Warn("settings: not saved - " + error.Message); }
        }
    }
}
