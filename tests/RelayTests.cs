/*
 * Runs GameTlsRelay against the game host and checks what each local port reaches. The host sends
 * one line describing the connection it received, then echoes the bytes it gets; Exchange reads
 * both for one local port. Start takes the endpoint and, for the gate, a front pass; ProbeEndpoint
 * reports reachability, whether TLS was used and a round-trip time in milliseconds.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    /// <summary>
    /// Against the game host stand-in at 10.77.0.2: echo on 7000, TLS on 7443, the gate on 9443.
    /// No host answers at 10.77.0.3 on its link.
    /// </summary>
    public class RelayTests
    {
        /// <summary>
        /// tls or gate false sets that port to 0, which turns the mode off; the five SNIs go one to
        /// each port offset.
        /// </summary>
        private static GameEndpoint Endpoint(bool tls, bool gate)
        {
            return new GameEndpoint
            {
                Host = "10.77.0.2",
                Port = 7000,
                TlsPort = tls ? 7443 : 0,
                TlsSnis = new[] { "g0.game.test", "g1.game.test", "g2.game.test", "g3.game.test", "g4.game.test" },
                GatePort = gate ? 9443 : 0,
                GateSni = "gate.game.test"
            };
        }

        private static byte[] FrontPass()
        {
            // The first six bytes are set and the rest stay zero.
            byte[] pass = new byte[GameTlsRelay.FrontPassLength];
            Encoding.ASCII.GetBytes("NKG1\u0001\u0005").CopyTo(pass, 0);
            return pass;
        }

        /// <summary>Connects to the relay's port for offset, and gives the first line and the echo.</summary>
        private static string Exchange(GameTlsRelay relay, int offset)
        {
            // Each offset has its own local port, taken from LocalPorts.
            using (TcpClient client = new TcpClient("127.0.0.1", relay.LocalPorts[offset]))
            {
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                StringBuilder text = new StringBuilder();
                // Reads one byte at a time up to the newline so none of the echo that follows is
                // consumed.
                for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';)
                    text.Append((char)b);
                byte[] sent = Encoding.ASCII.GetBytes("payload " + offset);
                stream.Write(sent, 0, sent.Length);
                byte[] echoed = new byte[sent.Length];
                // Read can return fewer bytes than asked, so it loops until the whole echo has
                // arrived.
                for (int read = 0; read < echoed.Length;)
                    read += stream.Read(echoed, read, echoed.Length - read);
                return text + "|" + Encoding.ASCII.GetString(echoed);
            }
        }

        [Fact]
        public void TlsRelayUsesTheSniOfEachPortsOffset()
        {
            using (GameTlsRelay relay = GameTlsRelay.Start(Endpoint(true, false)))
            {
                Assert.False(relay.UsesGate);
                // Every offset in PortSpan must reach the host with its own SNI: offset n gives
                // gn.game.test.
                for (int offset = 0; offset < GameTlsRelay.PortSpan; offset++)
                    Assert.Equal("sni=g" + offset + ".game.test|payload " + offset, Exchange(relay, offset));
            }
        }

        [Fact]
        public void GateRelaySendsThePassAndTheOffset()
        {
            // With a gate port and a pass the relay goes through the gate, and the host reports
            // the port offset, 3 here.
            using (GameTlsRelay relay = GameTlsRelay.Start(Endpoint(true, true), FrontPass()))
            {
                Assert.True(relay.UsesGate);
                Assert.Equal("gate offset=3|payload 3", Exchange(relay, 3));
            }
        }

        [Fact]
        public void ProbePrefersTheGateThenTlsThenDirect()
        {
            // Only the gate is set and prefer-TLS is false, yet the probe uses the gate and
            // reports TLS.
            EndpointProbeResult gate = GameTlsRelay.ProbeEndpoint(Endpoint(false, true), false, FrontPass());
            Assert.True(gate.Reachable && gate.UsedTls && gate.RttMs >= 1);
            Assert.True(GameTlsRelay.ProbeEndpoint(Endpoint(true, false), true).UsedTls);
            // With TLS available but not preferred, the probe goes direct.
            EndpointProbeResult direct = GameTlsRelay.ProbeEndpoint(Endpoint(true, false), false);
            Assert.True(direct.Reachable && !direct.UsedTls);
            GameEndpoint closed = Endpoint(false, false);
            // Nothing listens on port 7001, so the probe fails and RttMs is -1.
            closed.Port = 7001;
            Assert.Equal(-1, GameTlsRelay.ProbeEndpoint(closed, true).RttMs);
            // As the program: the test host ignores an exception left on a pool thread, the program dies of it.
            ProcessStartInfo start = new ProcessStartInfo(typeof(GameTlsRelay).Assembly.Location,
                "probe --host 10.77.0.3 --port 7000 --tls-port 7443 --sni g0,g1,g2,g3,g4 --prefer-tls");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process probe = Process.Start(start))
            {
                Assert.StartsWith("reachable: no", probe.StandardOutput.ReadToEnd());
                probe.WaitForExit();
                Assert.Equal(1, probe.ExitCode);
            }
        }

        [Fact]
        public void DisposedRelayRefusesConnections()
        {
            GameTlsRelay relay = GameTlsRelay.Start(Endpoint(true, false));
            relay.Dispose();
            // After Dispose the listeners are closed, so every former port refuses the connection.
            foreach (ushort port in relay.LocalPorts)
                Assert.Throws<SocketException>(delegate() { new TcpClient("127.0.0.1", port).Close(); });
        }
    }
}
