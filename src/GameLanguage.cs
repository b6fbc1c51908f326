/*
 * Maps a fixed table of game-language codes to display labels and stores the chosen code as a
 * single "language=<code>" line in a preference file under a given root folder. FromCode is the
 * lookup that every other member goes through, so only codes in the built-in table are loaded,
 * saved or returned. LoadCode and SaveCode share the same line format, and InstallerCode puts
 * command-line and host-culture choices around LoadCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;

namespace TorriTec.Launcher
{
    // The saved game language. Only code and label are interpreted. A missing/corrupt file or
    // removed language falls back to English without rewriting the saved preference.
    internal sealed class GameLanguage
    {
        public const string DefaultCode = "en";
        public const string PreferenceFileName = "language.ini";
        /// <summary>
        /// Each code appears once, so FromCode returns one shared instance per code; Available
        /// relies on this when its reference-based Contains drops duplicates.
        /// </summary>
        private static readonly GameLanguage[] Languages = new GameLanguage[]
        {
            new GameLanguage("ru", "Русский"), new GameLanguage("en", "English"),
            new GameLanguage("de", "Deutsch"), new GameLanguage("es", "Español"),
            new GameLanguage("fr", "Français"), new GameLanguage("pl", "Polski"),
            new GameLanguage("pt", "Português"), new GameLanguage("tr", "Türkçe")
        };
        public static readonly string[] Codes = new string[] { "ru", "en", "de", "es", "fr", "pl", "pt", "tr" };
        public readonly string Code;
        public readonly string Label;
        private GameLanguage(string code, string label) { Code = code; Label = label; }
        public override string ToString() { return Label; }
        public static bool IsCode(string code) { return FromCode(code) != null; }
        /// <summary>
        /// Matches ordinally and case-sensitively, so "EN" or "en-US" yields null rather than
        /// English.
        /// </summary>
        public static GameLanguage FromCode(string code)
        {
            if (code == null) { return null; }
            foreach (GameLanguage language in Languages)
            {
                if (string.Equals(language.Code, code, StringComparison.Ordinal)) { return language; }
            }
            return null;
        }
        /// <summary>
        /// Keeps the caller's order and drops unknown and repeated codes, e.g. {"de", "xx", "de",
        /// "en"} gives Deutsch, English.
        /// </summary>
        public static List<GameLanguage> Available(string[] codes)
        {
            List<GameLanguage> result = new List<GameLanguage>();
            if (codes == null) { return result; }
            foreach (string code in codes)
            {
                GameLanguage language = FromCode(code);
                if (language != null && !result.Contains(language)) { result.Add(language); }
            }
            return result;
        }
        public static string LoadCode(string root)
        {
            string path = Path.Combine(root, PreferenceFileName);
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length > 64 || (info.Attributes & FileAttributes.ReparsePoint) != 0) { return DefaultCode; }
                // The strict UTF-8 decoder throws on invalid bytes; that exception derives from
                // ArgumentException, so it is caught below and gives English.
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
                // Only a single line is accepted: "language=de\r\n" reads as the one line
                // "language=de" and yields "de", while an extra line or an unknown code falls
                // through to English.
                if (lines.Length == 1 && lines[0].StartsWith("language=", StringComparison.Ordinal))
                {
                    string code = lines[0].Substring("language=".Length);
                    if (IsCode(code)) { return code; }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return DefaultCode;
        }
        // Installer-side choice: explicit --language argument, previously saved launcher
        // language, then host UI language, then English.
        public static string InstallerCode(string[] args, string root)
        {
            // The first "--language" followed by a known code wins, and a pair with an unknown
            // value is skipped, so {"--language","xx","--language","de"} gives "de".
            for (int i = 0; args != null && i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "--language", StringComparison.Ordinal) && IsCode(args[i + 1])) { return args[i + 1]; }
            }
            try
            {
                // Once the file exists, its LoadCode result is final, even when that result is the
                // English fallback for a corrupt file. The host culture is used only when there is
                // no file.
                if (root != null && File.Exists(Path.Combine(root, PreferenceFileName))) { return LoadCode(root); }
            }
            catch (ArgumentException) { }
            string host = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return IsCode(host) ? host : DefaultCode;
        }
        public static void SaveCode(string root, string code)
        {
            if (!IsCode(code)) { throw new ArgumentException("Unknown game language.", "code"); }
            string path = Path.Combine(root, PreferenceFileName);
            // Refuses to write through an existing reparse point. Writes BOM-less UTF-8 in exactly
            // the line format LoadCode parses.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Game language preference is a reparse point."); }
            File.WriteAllText(path, "language=" + code + "\r\n", new UTF8Encoding(false));
        }
    }
}
