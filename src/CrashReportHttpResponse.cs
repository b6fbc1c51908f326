/*
 * Status, content type and body of one upload reply; the HttpWebRequest client cuts the body at 64
 * KiB.
 */
namespace TorriTec.Diagnostics
{
    internal sealed class CrashReportHttpResponse
    {
        internal int StatusCode;
        internal string ContentType;
        internal byte[] Body;
    }
}
