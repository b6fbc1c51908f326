/*
 * Relays game traffic from loopback to a remote IPv4 endpoint over TLS. Start binds five loopback
 * listeners on OS-chosen ports, and each listener's accept thread gives every connection its own
 * thread. That thread dials the endpoint, completes a TLS handshake with a per-listener SNI,
 * optionally writes a gate preamble, and then pumps bytes in both directions until one side
 * closes. The static probes run the same connect-and-handshake steps once to report reachability
 * and connect time. All instances and probes share one preferred protocol set, which drops from
 * TLS 1.2+1.3 to TLS 1.2 after a qualifying TLS 1.3 failure; Dispose stops the listeners, closes
 * every tracked connection and wipes the pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Local loopback bridge that relays game connections over TLS to the endpoint,
    /// optionally through the front gate.
    /// </summary>
    internal sealed class GameTlsRelay : IDisposable
    {
        public const int PortSpan = 5;
        public const int FrontPassLength = 52;
        /// <summary>
        /// The preamble is the 52-byte pass, then a one-byte listener offset, then three zero
        /// bytes: 56 bytes in all.
        /// </summary>
        public const int GatePreambleLength = FrontPassLength + 4;
        /// <summary>
        /// Offset byte that ProbeGate sends in place of a listener offset, which otherwise ranges
        /// from 0 to 4.
        /// </summary>
        private const byte GateProbeOffset = 0xff;
        public const int ConnectTimeoutMs = 10000;
        public const int HandshakeTimeoutMs = 10000;
        private const int CopyBufferBytes = 16384;

        /// <summary>
        /// Guards _activeClients and _frontPass, which Dispose clears while connection threads may
        /// still be using them.
        /// </summary>
        private readonly object _sessionsGate = new object();
        /// <summary>
        /// Static and accessed with volatile reads and writes, so a downgrade made by any probe or
        /// connection applies to every later handshake in the process. Nothing in this class sets
        /// it back to include TLS 1.3.
        /// </summary>
        private static int _preferredProtocols = ProtocolTls12 | ProtocolTls13;

        /// <summary>
        /// These equal the SslProtocols.Tls12 and Tls13 values, so the stored int can be cast
        /// straight to SslProtocols.
        /// </summary>
        private const int ProtocolTls12 = 0x0C00;
        private const int ProtocolTls13 = 0x3000;
        public readonly GameEndpoint Endpoint;
        /// <summary>
        /// OS-chosen ports, indexed by listener offset. The offset of the listener a game connects
        /// to selects the SNI or the preamble byte.
        /// </summary>
        public readonly ushort[] LocalPorts;
        private readonly IPAddress _targetIp;
        private readonly TcpListener[] _listeners;
        private readonly Thread[] _acceptThreads;
        private readonly bool _useGate;
        /// <summary>
        /// The relay's own copy of the caller's pass; Dispose wipes and nulls it under
        /// _sessionsGate. It is null when the gate is not used.
        /// </summary>
        private byte[] _frontPass;
        /// <summary>
        /// Every local and upstream client that a connection thread has open, so Dispose can close
        /// them and unblock their pumps.
        /// </summary>
        private readonly List<TcpClient> _activeClients = new List<TcpClient>();
        /// <summary>
        /// Volatile because accept and connection threads read it without taking the lock.
        /// </summary>
        private volatile bool _disposed;

        private GameTlsRelay(GameEndpoint endpoint, IPAddress targetIp, TcpListener[] listeners, ushort[] localPorts, bool useGate, byte[] frontPass)
        {
            Endpoint = endpoint;
            _targetIp = targetIp;
            _listeners = listeners;
            LocalPorts = localPorts;
            _useGate = useGate;
            _frontPass = frontPass;
            _acceptThreads = new Thread[listeners.Length];
            for (int offset = 0; offset < listeners.Length; offset++)
            {
                // The for variable is one variable shared by all closures, so each thread captures
                // its own copy; without it, the threads could see a later value.
                int capturedOffset = offset;
                Thread acceptThread = new Thread(delegate() { AcceptLoop(capturedOffset); });
                acceptThread.IsBackground = true;
                acceptThread.Name = "DorvedorTlsRelay-" + offset.ToString(CultureInfo.InvariantCulture);
                _acceptThreads[offset] = acceptThread;
                acceptThread.Start();
            }
        }

        public bool UsesGate { get { return _useGate; } }

        /// <summary>
        /// Checks for length 52, a fixed four-byte ASCII prefix, byte 4 at least 1, and bytes 6 and
        /// 7 zero. No other bytes are inspected.
        /// </summary>
        public static bool IsValidFrontPassBytes(byte[] pass)
        {
            return pass != null && pass.Length == FrontPassLength &&
                pass[0] == (byte)'N' && pass[1] == (byte)'K' && pass[2] == (byte)'G' && pass[3] == (byte)'1' &&
                pass[4] >= 1 && pass[6] == 0 && pass[7] == 0;
        }

        public static GameTlsRelay Start(GameEndpoint endpoint) { return Start(endpoint, null); }

        public static GameTlsRelay Start(GameEndpoint endpoint, byte[] frontPass)
        {
            if (endpoint == null || endpoint.Port < 1 || endpoint.Port > 65531)
            {
                throw new InvalidOperationException("Endpoint does not support TLS relay.");
            }
            // The gate is used only when the endpoint offers one and the pass is valid. Otherwise
            // plain TLS is required, so an invalid pass falls back to TLS instead of failing.
            bool useGate = endpoint.HasGate && IsValidFrontPassBytes(frontPass);
            if (!useGate && !endpoint.HasTls)
            {
                throw new InvalidOperationException("Endpoint does not support TLS 443 or front-gate relay.");
            }
            IPAddress targetIp;
            if (!TryParseTargetIp(endpoint.Host, out targetIp))
            {
                throw new InvalidOperationException("Endpoint host is not a valid IPv4 target.");
            }
            // Cloned so the relay owns a copy that the caller can wipe independently; the clone is
            // cleared on any startup failure below.
            byte[] passCopy = useGate ? (byte[])frontPass.Clone() : null;
            TcpListener[] listeners = new TcpListener[PortSpan];
            ushort[] localPorts = new ushort[PortSpan];
            try
            {
                for (int offset = 0; offset < PortSpan; offset++)
                {
                    // Port 0 lets the OS pick a free port. The socket option has to be set before
                    // Start, and the backlog allows 16 pending connections.
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                    listener.Start(16);
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    if (port <= 0 || port > 65535)
                    {
                        throw new IOException("Loopback listener bound an invalid port.");
                    }
                    listeners[offset] = listener;
                    localPorts[offset] = (ushort)port;
                }

                return new GameTlsRelay(endpoint, targetIp, listeners, localPorts, useGate, passCopy);
            }
            catch
            {
                // Any failure, including a later listener failing to bind, stops the listeners
                // already started and rethrows the original exception unchanged.
                if (passCopy != null) { Array.Clear(passCopy, 0, passCopy.Length); }
                for (int i = 0; i < listeners.Length; i++)
                {
                    if (listeners[i] != null)
                    {
                        try { listeners[i].Stop(); } catch { }
                    }
                }
                throw;
            }
        }

        public string GatewayDialAddress
        {
            get { return "127.0.0.1:" + LocalPorts[0].ToString(CultureInfo.InvariantCulture); }
        }

        public static EndpointProbeResult ProbeEndpoint(GameEndpoint endpoint, bool preferTls)
        {
            return ProbeEndpoint(endpoint, preferTls, null);
        }

        /// <summary>
        /// Tries the gate first, then direct TLS only when preferTls is set, then
        /// EndpointChooser.DirectProbe; each TLS step has a 3000 ms budget. A gate success also
        /// reports UsedTls. A null endpoint returns a result with default field values.
        /// </summary>
        public static EndpointProbeResult ProbeEndpoint(GameEndpoint endpoint, bool preferTls, byte[] frontPass)
        {
            EndpointProbeResult result = new EndpointProbeResult();
            if (endpoint == null)
            {
                return result;
            }
            int gateRtt;
            if (endpoint.HasGate && IsValidFrontPassBytes(frontPass) &&
                ProbeGate(endpoint, frontPass, 3000, out gateRtt))
            {
                result.Reachable = true;
                result.UsedTls = true;
                result.RttMs = gateRtt;
                return result;
            }
            int rttMs;
            if (preferTls && endpoint.HasTls && Probe(endpoint, 3000, out rttMs))
            {
                result.Reachable = true;
                result.UsedTls = true;
                result.RttMs = rttMs;
                return result;
            }

            return EndpointChooser.DirectProbe(endpoint);
        }

        /// <summary>
        /// Connects and handshakes with the gate SNI, sends a preamble whose offset byte is 0xff,
        /// half-closes, and counts as passed once the write succeeds. The one-byte read only waits
        /// up to 500 ms, and its outcome is not checked. The reported RTT is the TCP connect time
        /// only, at least 1 ms.
        /// </summary>
        public static bool ProbeGate(GameEndpoint endpoint, byte[] frontPass, int timeoutMs, out int rttMs)
        {
            rttMs = -1;
            if (endpoint == null || !endpoint.HasGate || !IsValidFrontPassBytes(frontPass) || timeoutMs <= 0)
            {
                return false;
            }
            IPAddress ip;
            if (!TryParseTargetIp(endpoint.Host, out ip))
            {
                return false;
            }
            string sniHost = endpoint.GateSni;
            if (string.IsNullOrEmpty(sniHost))
            {
                return false;
            }
            Stopwatch total = Stopwatch.StartNew();
            // A second pass runs only after the first handshake failed with TLS 1.3 requested and
            // ShouldDowngradeToTls12 agreed. Every other outcome returns during the first pass.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int remainingMs = timeoutMs - (int)total.ElapsedMilliseconds;
                if (remainingMs <= 0)
                {
                    return false;
                }
                TcpClient client = null;
                SslStream ssl = null;
                SslProtocols requested = (SslProtocols)Thread.VolatileRead(ref _preferredProtocols);
                try
                {
                    client = new TcpClient(AddressFamily.InterNetwork);
                    client.NoDelay = true;
                    Stopwatch connectClock = Stopwatch.StartNew();
                    if (!ConnectWithTimeout(client, ip, endpoint.GatePort, remainingMs))
                    {
                        return false;
                    }
                    int protocolRtt = (int)Math.Max(1L, connectClock.ElapsedMilliseconds);
                    int remainingAfterConnect = timeoutMs - (int)total.ElapsedMilliseconds;
                    // The handshake gets at least 200 ms even when the budget is spent, so the
                    // probe can overrun timeoutMs: with 3000 ms and a 2900 ms connect, the
                    // handshake still gets 200 ms.
                    if (remainingAfterConnect < 200) { remainingAfterConnect = 200; }
                    ssl = new SslStream(client.GetStream(), false, ValidateServerCertificate);
                    if (!AuthenticateWithTimeout(ssl, client, sniHost, requested, remainingAfterConnect))
                    {
                        return false;
                    }
                    if (!IsModernTls(ssl.SslProtocol))
                    {
                        return false;
                    }
                    int remainingForRead = timeoutMs - (int)total.ElapsedMilliseconds;
                    if (remainingForRead < 200) { remainingForRead = 200; }
                    client.SendTimeout = remainingForRead;
                    // A new byte array is zero-filled, so bytes 53 to 55 form the zero padding.
                    byte[] preamble = new byte[GatePreambleLength];
                    try
                    {
                        Buffer.BlockCopy(frontPass, 0, preamble, 0, FrontPassLength);
                        preamble[FrontPassLength] = GateProbeOffset;
                        ssl.Write(preamble, 0, preamble.Length);
                        ssl.Flush();
                    }
                    finally
                    {
                        Array.Clear(preamble, 0, preamble.Length);
                    }
                    // Half-closing the send side tells the gateway that no more data follows,
                    // while the read below can still receive.
                    SafeShutdownSend(client);
                    // Wait briefly for the gateway's answer; a reset or close here is tolerated.
                    int remainingForAuth = timeoutMs - (int)total.ElapsedMilliseconds;
                    if (remainingForAuth > 0)
                    {
                        client.ReceiveTimeout = Math.Min(remainingForAuth, 500);
                        byte[] answer = new byte[1];
                        try { ssl.Read(answer, 0, 1); }
                        catch (IOException) { }
                        catch (SocketException) { }
                    }
                    rttMs = protocolRtt;
                    return true;
                }
                catch (Exception ex) when (attempt == 0 && ShouldDowngradeToTls12(requested, ex))
                {
                    // The finally block disposes this attempt's stream and client before continue
                    // dials again with TLS 1.2 only.
                    Thread.VolatileWrite(ref _preferredProtocols, ProtocolTls12);
                    continue;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    SafeDispose(ssl);
                    SafeCloseClient(client);
                }
            }
            return false;
        }

        /// <summary>
        /// Same connect, handshake and downgrade steps as ProbeGate, but against TlsPort with the
        /// offset-0 SNI, and nothing is sent after the handshake.
        /// </summary>
        public static bool Probe(GameEndpoint endpoint, int timeoutMs, out int rttMs)
        {
            rttMs = -1;
            if (endpoint == null || !endpoint.HasTls || timeoutMs <= 0)
            {
                return false;
            }
            IPAddress ip;
            if (!TryParseTargetIp(endpoint.Host, out ip))
            {
                return false;
            }
            string sniHost = endpoint.TlsSniForOffset(0);
            if (string.IsNullOrEmpty(sniHost))
            {
                return false;
            }
            Stopwatch total = Stopwatch.StartNew();
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int remainingMs = timeoutMs - (int)total.ElapsedMilliseconds;
                if (remainingMs <= 0)
                {
                    return false;
                }
                TcpClient client = null;
                SslStream ssl = null;
                SslProtocols requested = (SslProtocols)Thread.VolatileRead(ref _preferredProtocols);
                try
                {
                    client = new TcpClient(AddressFamily.InterNetwork);
                    client.NoDelay = true;
                    Stopwatch connectClock = Stopwatch.StartNew();
                    if (!ConnectWithTimeout(client, ip, endpoint.TlsPort, remainingMs))
                    {
                        return false;
                    }
                    int protocolRtt = (int)Math.Max(1L, connectClock.ElapsedMilliseconds);
                    int remainingAfterConnect = timeoutMs - (int)total.ElapsedMilliseconds;
                    if (remainingAfterConnect < 200)
                    {
                        remainingAfterConnect = 200;
                    }
                    ssl = new SslStream(client.GetStream(), false, ValidateServerCertificate);
                    if (!AuthenticateWithTimeout(ssl, client, sniHost, requested, remainingAfterConnect))
                    {
                        return false;
                    }
                    if (!IsModernTls(ssl.SslProtocol))
                    {
                        return false;
                    }
                    rttMs = protocolRtt;
                    return true;
                }
                catch (Exception ex) when (attempt == 0 && ShouldDowngradeToTls12(requested, ex))
                {
                    Thread.VolatileWrite(ref _preferredProtocols, ProtocolTls12);
                    continue;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    SafeDispose(ssl);
                    SafeCloseClient(client);
                }
            }
            return false;
        }

        /// <summary>
        /// Only a request that included TLS 1.3 can downgrade. The loop walks the InnerException
        /// chain because handshake errors can arrive wrapped inside other exceptions.
        /// </summary>
        private static bool ShouldDowngradeToTls12(SslProtocols requested, Exception ex)
        {
            if ((requested & (SslProtocols)ProtocolTls13) == 0 || ex == null)
            {
                return false;
            }
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is ArgumentException || current is NotSupportedException)
                {
                    return true;
                }
                Win32Exception win32 = current as Win32Exception;
                if (win32 != null)
                {
                    // SEC_E_UNSUPPORTED_FUNCTION / SEC_E_ALGORITHM_MISMATCH from Schannel/SSPI.
                    int code = win32.NativeErrorCode;
                    if (code == unchecked((int)0x80090302) || code == unchecked((int)0x80090331))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses exact comparison: a negotiated protocol is a single value, and anything other than
        /// TLS 1.2 or 1.3 is rejected.
        /// </summary>
        internal static bool IsModernTls(SslProtocols protocol)
        {
            int value = (int)protocol;
            return value == ProtocolTls12 || value == ProtocolTls13;
        }

        private static bool TryParseTargetIp(string host, out IPAddress address)
        {
            address = null;
            if (!EndpointList.IsCanonicalIPv4(host))
            {
                return false;
            }
            IPAddress parsed;
            if (!IPAddress.TryParse(host, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            if (IPAddress.IsLoopback(parsed))
            {
                return false;
            }
            address = parsed;
            return true;
        }

        /// <summary>
        /// Accepts only when the platform's chain and host-name checks against the SNI host
        /// reported no error, and a certificate is present.
        /// </summary>
        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None && certificate != null;
        }

        /// <summary>
        /// A refused or failed connect surfaces as an exception from EndConnect, which callers
        /// handle. Only a timeout returns false, after the client has been closed.
        /// </summary>
        internal static bool ConnectWithTimeout(TcpClient client, IPAddress ip, int port, int timeoutMs)
        {
            IAsyncResult result = client.BeginConnect(ip, port, null, null);
            WaitHandle handle = result.AsyncWaitHandle;
            if (!handle.WaitOne(timeoutMs))
            {
                // Closing the client abandons the pending connect. EndConnect is then never
                // called, and the handle stays open: the abandoned connect still signals it.
                SafeCloseClient(client);
                return false;
            }
            using (handle)
            {
                client.EndConnect(result);
                return client.Connected;
            }
        }

        /// <summary>
        /// Sets socket timeouts so blocking reads and writes inside the handshake cannot outlast
        /// timeoutMs. Revocation checking is off and no client certificate is offered.
        /// EndAuthenticateAsClient rethrows a handshake failure, and that is how callers receive
        /// errors that can trigger a downgrade.
        /// </summary>
        private static bool AuthenticateWithTimeout(SslStream ssl, TcpClient client, string sniHost, SslProtocols requested, int timeoutMs)
        {
            client.ReceiveTimeout = timeoutMs;
            client.SendTimeout = timeoutMs;
            IAsyncResult result = ssl.BeginAuthenticateAsClient(sniHost, null, requested, false, null, null);
            using (WaitHandle handle = result.AsyncWaitHandle)
            {
                if (!handle.WaitOne(timeoutMs))
                {
                    SafeCloseClient(client);
                    return false;
                }
                ssl.EndAuthenticateAsClient(result);
            }
            return ssl.IsAuthenticated && ssl.IsEncrypted;
        }

        /// <summary>
        /// Runs until Dispose. A transient SocketException pauses 25 ms and retries, while a
        /// stopped listener ends the loop.
        /// </summary>
        private void AcceptLoop(int offset)
        {
            TcpListener listener = _listeners[offset];
            while (!_disposed)
            {
                TcpClient local = null;
                try
                {
                    local = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    if (_disposed)
                    {
                        break;
                    }
                    Thread.Sleep(25);
                    continue;
                }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) { break; }

                if (_disposed)
                {
                    SafeCloseClient(local);
                    break;
                }

                // Starts one thread per accepted connection; the listener offset goes with it to
                // pick the SNI or the preamble byte.
                Thread t = new Thread(
                    delegate() { HandleConnection(local, offset); });
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>
        /// Owns both sockets of one relayed session and closes them on every exit path. Any
        /// exception, including ObjectDisposedException from TrackClient after Dispose, is
        /// swallowed and ends the session.
        /// </summary>
        private void HandleConnection(TcpClient localClient, int offset)
        {
            TcpClient upstream = null;
            SslStream upstreamSsl = null;
            NetworkStream localStream = null;
            Thread localToUpstream = null;
            try
            {
                localClient.NoDelay = true;
                TrackClient(localClient);

                // With the gate, every offset dials the same gate port and SNI and is told apart
                // only by the preamble byte. Without the gate, each offset uses its own SNI on the
                // TLS port.
                int port = _useGate ? Endpoint.GatePort : Endpoint.TlsPort;
                string sniHost = _useGate ? Endpoint.GateSni : Endpoint.TlsSniForOffset(offset);
                if (port <= 0 || string.IsNullOrEmpty(sniHost) || offset < 0 || offset >= PortSpan)
                {
                    return;
                }
                // On a qualifying TLS 1.3 failure, the first attempt discards its stream and
                // socket and dials again. On the second attempt the filter is false, so a
                // handshake exception reaches the outer catch.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    SslProtocols requested = (SslProtocols)Thread.VolatileRead(ref _preferredProtocols);
                    upstream = new TcpClient(AddressFamily.InterNetwork);
                    upstream.NoDelay = true;
                    // Tracked before connecting, so Dispose can close the socket at any stage of
                    // connect or handshake.
                    TrackClient(upstream);
                    if (!ConnectWithTimeout(upstream, _targetIp, port, ConnectTimeoutMs))
                    {
                        return;
                    }
                    upstreamSsl = new SslStream(upstream.GetStream(), false, ValidateServerCertificate);
                    try
                    {
                        if (!AuthenticateWithTimeout(upstreamSsl, upstream, sniHost, requested, HandshakeTimeoutMs))
                        {
                            return;
                        }
                        if (!IsModernTls(upstreamSsl.SslProtocol))
                        {
                            return;
                        }
                        break;
                    }
                    catch (Exception ex) when (attempt == 0 && ShouldDowngradeToTls12(requested, ex))
                    {
                        Thread.VolatileWrite(ref _preferredProtocols, ProtocolTls12);
                        SafeDispose(upstreamSsl);
                        upstreamSsl = null;
                        UntrackAndClose(upstream);
                        upstream = null;
                        continue;
                    }
                }
                if (upstreamSsl == null || upstream == null)
                {
                    return;
                }
                // The preamble is written inside the TLS stream before any game bytes, so the gate
                // receives it first.
                if (_useGate)
                {
                    byte[] preamble = new byte[GatePreambleLength];
                    try
                    {
                        if (!TryFillGatePreamble(preamble, (byte)offset))
                        {
                            return;
                        }
                        upstreamSsl.Write(preamble, 0, preamble.Length);
                        upstreamSsl.Flush();
                    }
                    finally
                    {
                        Array.Clear(preamble, 0, preamble.Length);
                    }
                }

                // The handshake left 10-second socket timeouts; setting them to 0 removes them, so
                // an idle game session is not cut off.
                upstream.ReceiveTimeout = 0;
                upstream.SendTimeout = 0;
                localClient.ReceiveTimeout = 0;
                localClient.SendTimeout = 0;

                localStream = localClient.GetStream();
                // This thread copies game-to-server data and then half-closes the upstream send
                // side, while the current thread copies server-to-game data. When either direction
                // ends, its peer sees end of stream.
                localToUpstream = new Thread(
                    delegate()
                    {
                        try
                        {
                            Pump(localStream, upstreamSsl);
                        }
                        catch (Exception) { }
                        finally
                        {
                            SafeShutdownSend(upstream);
                        }
                    });
                localToUpstream.IsBackground = true;
                localToUpstream.Start();

                Pump(upstreamSsl, localStream);
                SafeShutdownSend(localClient);
                // Waits up to 2 s for the other direction to drain. The finally then closes both
                // sockets, which ends a pump still blocked in Read.
                localToUpstream.Join(2000);
            }
            catch (Exception) { }
            finally
            {
                SafeDispose(upstreamSsl);
                SafeDispose(localStream);
                UntrackAndClose(upstream);
                UntrackAndClose(localClient);
                if (localToUpstream != null && localToUpstream.IsAlive)
                {
                    try { localToUpstream.Join(1000); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0 at the peer's end of stream. A failed Write
        /// ends the copy the same way a failed Read does.
        /// </summary>
        private static void Pump(Stream source, Stream destination)
        {
            byte[] buffer = new byte[CopyBufferBytes];
            try
            {
                for (;;)
                {
                    int read = source.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    destination.Write(buffer, 0, read);
                }
            }
            catch (IOException) { /* expected when the peer aborts mid-transfer */ }
            catch (SocketException) { /* expected when the peer aborts mid-transfer */ }
            catch (ObjectDisposedException) { /* expected when the peer aborts mid-transfer */ }
            catch (InvalidOperationException) { /* expected when the peer aborts mid-transfer */ }
        }

        /// <summary>
        /// Copies the pass under the lock so it never reads one that Dispose is wiping, and returns
        /// false once disposed. Offset 2, for example, gives byte 52 = 2 and bytes 53 to 55 = 0.
        /// </summary>
        private bool TryFillGatePreamble(byte[] preamble, byte offsetByte)
        {
            lock (_sessionsGate)
            {
                if (_disposed || _frontPass == null || _frontPass.Length != FrontPassLength)
                {
                    return false;
                }
                Buffer.BlockCopy(_frontPass, 0, preamble, 0, FrontPassLength);
            }
            // The byte after the pass carries the listener offset; the rest is zero padding.
            preamble[FrontPassLength] = offsetByte;
            preamble[FrontPassLength + 1] = 0;
            preamble[FrontPassLength + 2] = 0;
            preamble[FrontPassLength + 3] = 0;
            return true;
        }

        /// <summary>
        /// The check and the Add share the lock with Dispose's snapshot, so each client either
        /// lands in that snapshot or is closed here with ObjectDisposedException.
        /// </summary>
        private void TrackClient(TcpClient client)
        {
            lock (_sessionsGate)
            {
                if (_disposed)
                {
                    SafeCloseClient(client);
                    throw new ObjectDisposedException("GameTlsRelay");
                }
                _activeClients.Add(client);
            }
        }

        /// <summary>
        /// Accepts null. The socket is closed only after the lock is released.
        /// </summary>
        private void UntrackAndClose(TcpClient client)
        {
            if (client == null)
            {
                return;
            }
            lock (_sessionsGate)
            {
                _activeClients.Remove(client);
            }
            SafeCloseClient(client);
        }

        /// <summary>
        /// Half-closes the socket, which signals end of stream to the peer while reads continue. It
        /// is skipped for unconnected sockets, and any error is ignored.
        /// </summary>
        private static void SafeShutdownSend(TcpClient client)
        {
            if (client == null)
            {
                return;
            }
            try
            {
                Socket socket = client.Client;
                if (socket != null && socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Send);
                }
            }
            catch { }
        }

        private static void SafeDispose(IDisposable resource)
        {
            if (resource == null)
            {
                return;
            }
            try { resource.Dispose(); } catch { }
        }

        private static void SafeCloseClient(TcpClient client)
        {
            if (client == null)
            {
                return;
            }
            try { client.Close(); } catch { }
        }

        /// <summary>
        /// A second call returns at once. Listeners stop first so no new sessions start; then the
        /// pass is wiped, and the client snapshot is closed outside the lock. Each accept thread
        /// gets up to 500 ms to finish, while connection threads are not joined and end as their
        /// sockets close.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Stopping the listeners wakes every accept loop parked in AcceptTcpClient.
            for (int i = 0; i < _listeners.Length; i++)
            {
                if (_listeners[i] != null)
                {
                    try { _listeners[i].Stop(); } catch { }
                }
            }
            TcpClient[] active;
            lock (_sessionsGate)
            {
                active = _activeClients.ToArray();
                _activeClients.Clear();
                if (_frontPass != null)
                {
                    Array.Clear(_frontPass, 0, _frontPass.Length);
                    _frontPass = null;
                }
            }
            for (int i = 0; i < active.Length; i++)
            {
                SafeCloseClient(active[i]);
            }
            for (int i = 0; i < _acceptThreads.Length; i++)
            {
                if (_acceptThreads[i] != null && _acceptThreads[i].IsAlive)
                {
                    try { _acceptThreads[i].Join(500); } catch { }
                }
            }
        }
    }
}
