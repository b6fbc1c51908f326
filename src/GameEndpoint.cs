namespace TorriTec.Launcher
{
    /// <summary>
    /// A game server: the plain port, the TLS port with the SNI of each of the relay's five
    /// listener offsets, and the front gate. A port of 0 means the endpoint has no such service.
    /// </summary>
    internal sealed class GameEndpoint
    {
        internal string Host;
        internal int Port;
        internal int TlsPort;
        internal string[] TlsSnis;
        internal int GatePort;
        internal string GateSni;

        internal bool HasTls
        {
            get { return TlsPort > 0 && TlsPort <= 65535 && !string.IsNullOrEmpty(TlsSniForOffset(0)); }
        }

        internal bool HasGate
        {
            get { return GatePort > 0 && GatePort <= 65535 && !string.IsNullOrEmpty(GateSni); }
        }

        /// <summary>Null outside 0..4 or where no SNI is given.</summary>
        internal string TlsSniForOffset(int offset)
        {
            if (TlsSnis == null || offset < 0 || offset >= GameTlsRelay.PortSpan || offset >= TlsSnis.Length)
                return null;
            return TlsSnis[offset];
        }
    }
}
