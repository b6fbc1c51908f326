/*
 * Checks the rules behind authentication and relay setup without touching the network: which host
 * strings count as plain IPv4, when a base64 front pass is accepted, how API origins are drawn
 * from a pin, an override list and mirrors, and which HTTP statuses make the client try the next
 * origin.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    public class AuthRulesTests
    {
        [Fact]
        public void CanonicalIPv4IsFourPlainOctets()
        {
            Assert.True(EndpointList.IsCanonicalIPv4("10.77.0.2"));
            Assert.True(EndpointList.IsCanonicalIPv4("255.0.0.0"));
            // Refused in turn: a leading zero, an octet over 255, three or five parts, a trailing
            // space, letters, an empty part, an IPv6 address and null.
            foreach (string host in new[] { "10.77.0.02", "256.1.1.1", "1.2.3", "1.2.3.4.5", "1.2.3.4 ", "a.b.c.d", "1..2.3", "::1", null })
                Assert.False(EndpointList.IsCanonicalIPv4(host));
        }

        [Fact]
        public void FrontPassDecodesOnlyToAWellFormedPass()
        {
            // A pass of FrontPassLength bytes holding the five-byte prefix followed by zeros is
            // well formed, and decoding gives those exact bytes back.
            byte[] pass = new byte[GameTlsRelay.FrontPassLength];
            new byte[] { (byte)'N', (byte)'K', (byte)'G', (byte)'1', 1 }.CopyTo(pass, 0);
            byte[] raw;
            Assert.True(LauncherAuthResponse.TryDecodeFrontPass(Convert.ToBase64String(pass), out raw));
            Assert.Equal(pass, raw);
            // A nonzero byte at index 6 is refused even though the length and prefix still match.
            pass[6] = 1;
            Assert.False(LauncherAuthResponse.TryDecodeFrontPass(Convert.ToBase64String(pass), out raw));
            Assert.False(LauncherAuthResponse.TryDecodeFrontPass("not base64!", out raw));
            // Text that is not base64, and 51 zero bytes, are refused as well.
            Assert.False(LauncherAuthResponse.TryDecodeFrontPass(Convert.ToBase64String(new byte[51]), out raw));
        }

        [Fact]
        public void PinWinsOverrideMayBeLoopbackHttpAndMirrorsTakeThePath()
        {
            // A pin wins over the override list; mirrors take the pin's path in place of their
            // own, while the mirror with a query and the loopback one are dropped, leaving
            // pin.example/api/ then m2.example/api/.
            List<Uri> pinned = LauncherAuthClient.ResolveBaseOriginsForRaw("https://pin.example/api", "https://dev.example/", new[] { "https://m.example/x?y", "https://127.0.0.1/", "https://m2.example/other" });
            Assert.Equal(new[] { new Uri("https://pin.example/api/"), new Uri("https://m2.example/api/") }, pinned.ToArray());
            List<Uri> dev = LauncherAuthClient.ResolveBaseOriginsForRaw("", "http://127.0.0.1:8080,https://a.example/?q,https://b.example", new[] { "https://localhost:9/" });
            Assert.Equal(new[] { new Uri("http://127.0.0.1:8080/"), new Uri("https://b.example/"), new Uri("https://localhost:9/") }, dev.ToArray());
            // A loopback http pin gives an empty list, so plain http on loopback is accepted only
            // from the override list.
            Assert.Empty(LauncherAuthClient.ResolveBaseOriginsForRaw("http://127.0.0.1/", null, null));
        }

        [Fact]
        public void FailoverOnGatewayStatusesAndOnErrorsWithoutACode()
        {
            LauncherAuthResponse coded = new LauncherAuthResponse { Error = "rate_limited" };
            // 503 and 522 fail over even when the body names an error code; 429 and 530 fail over
            // only when there is no code, and 501 and 401 do not fail over in these cases.
            Assert.True(LauncherAuthClient.IsFailoverHttpStatus(503, coded));
            Assert.True(LauncherAuthClient.IsFailoverHttpStatus(522, coded));
            Assert.True(LauncherAuthClient.IsFailoverHttpStatus(429, null));
            Assert.True(LauncherAuthClient.IsFailoverHttpStatus(530, new LauncherAuthResponse()));
            Assert.False(LauncherAuthClient.IsFailoverHttpStatus(429, coded));
            Assert.False(LauncherAuthClient.IsFailoverHttpStatus(501, null));
            Assert.False(LauncherAuthClient.IsFailoverHttpStatus(401, null));
        }
    }
}
