/*
 * Checks the language command and how install picks the game language, running both through
 * StandIns.Start in a fresh directory. The choice is saved under the root in
 * GameLanguage.PreferenceFileName as one line language=code ended by CRLF.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    public class GameLanguageTests
    {
        [Fact]
        public void LanguageCommandSavesShowsAndRefusesUnknownCodes()
        {
            string root = StandIns.Directory();
            int code;
            StandIns.Start(out code, "language", root, "de");
            Assert.Equal(0, code);
            Assert.Contains("language: de (Deutsch)", StandIns.Start(out code, "language", root));
            // An unknown code exits 1 and leaves the saved de in place, as the file check below
            // shows.
            Assert.Contains("Unknown game language.", StandIns.Start(out code, "language", root, "xx"));
            Assert.Equal(1, code);
            Assert.Equal("language=de\r\n", File.ReadAllText(Path.Combine(root, GameLanguage.PreferenceFileName)));
        }

        [Fact]
        public void InstallTakesArgumentThenSavedFileEvenCorruptThenHostLanguage()
        {
            string root = StandIns.Directory();
            string file = Path.Combine(root, GameLanguage.PreferenceFileName);
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The UI culture is forced to fr-FR so the host fallback is known, and restored in
                // finally because it is state of the current thread.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                int code;
                Assert.Contains("language: pl", StandIns.Start(out code, "install", root, "--language", "pl"));
                // A file with an extra line is treated as corrupt yet still blocks the host
                // fallback: install gives en, not fr.
                File.WriteAllText(file, "language=fr\r\ntrailing\r\n");
                Assert.Contains("language: en", StandIns.Start(out code, "install", root));
                File.Delete(file);
                // With no file, an unknown --language value falls through to the host culture, fr.
                Assert.Contains("language: fr", StandIns.Start(out code, "install", root, "--language", "xx"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
