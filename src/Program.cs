using System;
using System.IO;

namespace TorriTec.Launcher
{
    /// <summary>
    /// The start: Launcher.exe COMMAND ..., one job a command.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: Launcher.exe language <game-root> [<code>] | install <game-root> [--language <code>]";

        private static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out);
        }

        /// <summary>
        /// Returns the exit code: 0 done, 1 refused, 2 a usage error.
        /// </summary>
        internal static int Run(string[] args, TextReader input, TextWriter output)
        {
            string command = args.Length > 0 ? args[0] : null;
            try
            {
                switch (command)
                {
                    case "language":
                        if (args.Length == 3)
                        {
                            GameLanguage.SaveCode(args[1], args[2]);
                        }
                        else if (args.Length != 2)
                        {
                            break;
                        }
                        ShowLanguage(args[1], output);
                        return 0;
                    case "install":
                        if (args.Length < 2)
                            break;
                        GameLanguage.SaveCode(args[1], GameLanguage.InstallerCode(args, args[1]));
                        ShowLanguage(args[1], output);
                        return 0;
                }
            }
            catch (ArgumentException exception)
            {
                output.WriteLine(exception.Message);
                return 1;
            }
            output.WriteLine(Usage);
            return 2;
        }

        private static void ShowLanguage(string root, TextWriter output)
        {
            GameLanguage saved = GameLanguage.FromCode(GameLanguage.LoadCode(root));
            output.WriteLine("language: " + saved.Code + " (" + saved.Label + ")");
            foreach (GameLanguage language in GameLanguage.Available(GameLanguage.Codes))
                output.WriteLine("available: " + language.Code + " (" + language.Label + ")");
        }
    }
}
