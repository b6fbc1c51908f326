/*
 * Reachability, TLS use, and round-trip time of one endpoint probe.
 */
namespace TorriTec.Launcher
{
    internal sealed class EndpointProbeResult
    {
        internal bool Reachable;
        internal bool UsedTls;
        /// <summary>-1 while unreachable.</summary>
        internal int RttMs = -1;
    }
}
