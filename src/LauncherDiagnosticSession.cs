using System;
using System.Globalization;
using System.IO;
using TorriTec.Launcher;

namespace TorriTec.Diagnostics
{
    /// <summary>
    /// The launcher's log: one line an event, UTC time, category and text, appended to a file in the
    /// launcher's local data folder.
    /// </summary>
    internal static class LauncherDiagnosticSession
    {
        internal const string LogFileName = "launcher.log";
        private static readonly object Gate = new object();

        internal static string LogPath
        {
            get { return Path.Combine(DeviceProfile.DataDirectory(), LogFileName); }
        }

        internal static void Event(string category, string text)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                + " " + category + " " + text + Environment.NewLine;
            // One lock for the process, so lines from several threads never interleave.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, line);
            }
        }
    }
}
