// Stand-in for the launcher's decoder of its own hidden strings (the "~58:..." constants). It decodes
// nothing: every caller treats null as "no pinned value" and falls back to its setting.
namespace TorriTec.Diagnostics
{
    internal static class LauncherLogRecord
    {
        internal static string DecodeValue(string encoded)
        {
            return null;
        }
    }
}
