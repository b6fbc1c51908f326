using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    public class GameLanguageTests
    {
        private static string Start(out int code, params string[] args)
        {
            StringWriter output = new StringWriter();
            code = Program.Run(args, TextReader.Null, output);
            return output.ToString();
        }

        [Fact]
        public void LanguageCommandSavesShowsAndRefusesUnknownCodes()
        {
            string root = Scratch.Directory();
            int code;
            Start(out code, "language", root, "de");
            Assert.Equal(0, code);
            Assert.Contains("language: de (Deutsch)", Start(out code, "language", root));
            Assert.Contains("Unknown game language.", Start(out code, "language", root, "xx"));
            Assert.Equal(1, code);
            Assert.Equal("language=de\r\n", File.ReadAllText(Path.Combine(root, GameLanguage.PreferenceFileName)));
        }

        [Fact]
        public void InstallTakesArgumentThenSavedFileEvenCorruptThenHostLanguage()
        {
            string root = Scratch.Directory();
            string file = Path.Combine(root, GameLanguage.PreferenceFileName);
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                int code;
                Assert.Contains("language: pl", Start(out code, "install", root, "--language", "pl"));
                File.WriteAllText(file, "language=fr\r\ntrailing\r\n");
                Assert.Contains("language: en", Start(out code, "install", root));
                File.Delete(file);
                Assert.Contains("language: fr", Start(out code, "install", root, "--language", "xx"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }

    internal static class Scratch
    {
        internal static string Directory()
        {
            string path = Path.Combine(Path.GetTempPath(), "launcher-tests", Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
