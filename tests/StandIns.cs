using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// The test classes share the user's one key store: run them one at a time, so that no two create
// the same device key at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriTec.Launcher.Tests
{
    /// <summary>
    /// The stand-ins stubs/hosts.sh starts, and the start as a user runs it.
    /// </summary>
    internal static class StandIns
    {
        internal const string ApiOrigin = "https://localhost:8443/";
        internal static readonly string State = Environment.GetEnvironmentVariable("TORRITEC_STUB_STATE") ?? "/var/tmp/torritec-stubs";

        /// <summary>Points the launcher at the stand-in API, as a user's NIKI_API_ORIGIN does.</summary>
        internal static void UseApi()
        {
            Environment.SetEnvironmentVariable("NIKI_API_ORIGIN", ApiOrigin);
        }

        internal static string Start(out int code, params string[] args)
        {
            UseApi();
            StringWriter output = new StringWriter();
            code = Program.Run(args, TextReader.Null, output);
            return output.ToString();
        }

        /// <summary>The value of a "name: value" line the start printed.</summary>
        internal static string Field(string output, string name)
        {
            Match match = Regex.Match(output, "^" + name + ": (.*)$", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value.TrimEnd('\r') : null;
        }

        internal static string Get(string url)
        {
            using (WebClient web = new WebClient())
                return web.DownloadString(url).Trim();
        }

        internal static string Directory()
        {
            string path = Path.Combine(Path.GetTempPath(), "launcher-tests", Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
