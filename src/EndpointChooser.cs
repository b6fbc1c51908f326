/*
 * Tests whether a game endpoint accepts a plain TCP connect, and records how long that connect
 * takes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TorriTec.Launcher
{
    internal static class EndpointChooser
    {
        private const int DirectProbeTimeoutMs = 3000;

        /// <summary>
        /// A plain TCP connect to Host:Port. The RTT is the connect time, at least 1 ms.
        /// </summary>
        internal static EndpointProbeResult DirectProbe(GameEndpoint endpoint)
        {
            // A fresh result means unreachable with RttMs at -1, which every early return keeps.
            EndpointProbeResult result = new EndpointProbeResult();
            IPAddress address;
            // Only a literal IP address passes, since TryParse does no DNS lookup. A host name, or
            // a port outside 1..65535, returns unreachable without touching the network.
            if (endpoint == null || !IPAddress.TryParse(endpoint.Host, out address)
                || endpoint.Port < 1 || endpoint.Port > 65535)
            {
                return result;
            }
            // The client takes the address's own family, so an IPv6 literal connects as well as an
            // IPv4 one.
            using (TcpClient client = new TcpClient(address.AddressFamily))
            {
                Stopwatch clock = Stopwatch.StartNew();
                try
                {
                    // A false return or a SocketException leaves the result unreachable, with
                    // RttMs still -1.
                    if (!GameTlsRelay.ConnectWithTimeout(client, address, endpoint.Port, DirectProbeTimeoutMs))
                        return result;
                }
                catch (SocketException)
                {
                    return result;
                }
                result.Reachable = true;
                // The clamp stops a sub-millisecond local connect from reading as 0: 0 ms becomes
                // 1, so a reachable endpoint always has an RTT of at least 1.
                result.RttMs = (int)Math.Max(1L, clock.ElapsedMilliseconds);
            }
            return result;
        }
    }
}
