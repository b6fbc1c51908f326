/*
 * Tests the device profile sent before the game starts: how it is collected on this machine,
 * signed with a device key kept per slot, posted across the HTTPS API origins and classified, plus
 * the parsers and normalizers it relies on. RunBeforeGameStart is run after StandIns.UseApi, and
 * the ban-list file under StandIns.State decides a ban by device key id. Posting and classifying
 * are also checked offline through FakeHttp and Reply, which build a JSON answer with state and
 * device_key_id fields. The SMBIOS, adapter, clipping and install-id helpers get fixed inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.ClientRelease;
using TorriTec.Diagnostics;
using Xunit;

namespace TorriTec.Launcher.Tests
{
    public class DeviceProfileTests
    {
        /// <summary>
        /// Sixty-four lowercase hex characters, the shape of a device key id; Classify compares it
        /// with the id in a reply.
        /// </summary>
        private const string KeyId = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

        [Fact]
        public void BeforeGameStartTheProfileIsRecorded()
        {
            StandIns.UseApi();
            // Slot 1 has a key nobody has banned, so the profile is recorded.
            Assert.Equal("recorded", DeviceProfile.RunBeforeGameStart(StandIns.Directory(), 1));
        }

        [Fact]
        public void ABannedDeviceKeyStopsTheGame()
        {
            byte[] spki;
            // Signing once fixes the key of slot 9 and gives its SPKI before RunBeforeGameStart
            // signs with that slot; the delegate simply returns the bytes it is given as the
            // message.
            GuardedLauncherMode3.SignDeviceProfile(9, delegate(byte[] key) { return key; }, out spki);
            // Appending the key id to ban-list makes the API refuse this device, which
            // RunBeforeGameStart turns into LauncherBannedException.
            File.AppendAllText(Path.Combine(StandIns.State, "ban-list"), DeviceProfile.DeviceKeyId(spki) + "\n");
            StandIns.UseApi();
            Assert.Throws<LauncherBannedException>(delegate() { DeviceProfile.RunBeforeGameStart(StandIns.Directory(), 9); });
        }

        [Fact]
        public void DeviceKeySignatureVerifiesAndTheSlotKeepsItsKey()
        {
            byte[] message = Encoding.UTF8.GetBytes("niki-device-profile-v1\nmessage\n");
            byte[] spki;
            byte[] signature = GuardedLauncherMode3.SignDeviceProfile(5, delegate(byte[] key) { return message; }, out spki);
            // The signature is 64 bytes, and VerifySignature accepts it only for the message it
            // was made over.
            Assert.Equal(64, signature.Length);
            Assert.True(DeviceProfile.VerifySignature(spki, message, signature));
            Assert.False(DeviceProfile.VerifySignature(spki, Encoding.UTF8.GetBytes("other"), signature));
            byte[] again;
            // Signing again with slot 5 yields the same SPKI, so a slot's key persists between
            // calls rather than being made anew.
            GuardedLauncherMode3.SignDeviceProfile(5, delegate(byte[] key) { return message; }, out again);
            Assert.Equal(spki, again);
        }

        [Fact]
        public void CollectReadsThisMachineAndPersistsTheInstallId()
        {
            string root = StandIns.Directory();
            string data = StandIns.Directory();
            // The root holds only manifest.json with fixed content and no client executable, so
            // the manifest hash is a known constant and the executable hash is null.
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{}");
            // The launcher build hash is taken from the file at the given path, here the assembly
            // that holds Program.
            DeviceProfileFields fields = DeviceProfileCollector.Collect(root, data, typeof(Program).Assembly.Location);
            Assert.True(DeviceProfile.IsLowerHex(fields.DeviceFingerprint, 64));
            // Collect writes the install GUID into the data directory, and the fields carry its
            // HMAC as computed by InstallationIdHmac.
            string installGuid = File.ReadAllText(Path.Combine(data, DeviceProfile.InstallIdFileName)).Trim();
            Assert.Equal(DeviceProfile.InstallationIdHmac(installGuid), fields.InstallationIdHmac);
            Assert.Equal("44136fa355b3678a1146ad16f7e8649e94fb4fc21fe77e8310c060f61caaff8a", fields.ClientManifestSha256);
            Assert.Null(fields.ClientExecutableSha256);
            Assert.True(DeviceProfile.IsLowerHex(fields.LauncherBuildSha256, 64));
        }

        [Fact]
        public void ClassifyBansOnlyAJson403ForTheSignedKey()
        {
            // Only a 403 with JSON content whose device_key_id equals the signed key id counts as
            // banned; a different id, or a text/plain 403, is just http-403.
            Assert.Equal("banned", DeviceProfile.Classify(Reply(403, "application/json", "banned", KeyId), KeyId).Result);
            Assert.Equal("http-403", DeviceProfile.Classify(Reply(403, "application/json", "banned", KeyId.Replace('a', 'b')), KeyId).Result);
            Assert.Equal("http-403", DeviceProfile.Classify(Reply(403, "text/plain", "banned", KeyId), KeyId).Result);
            // A content type with parameters still counts as JSON.
            Assert.Equal("recorded", DeviceProfile.Classify(Reply(200, "application/json; charset=utf-8", "recorded", KeyId), KeyId).Result);
            // A 200 with no key id is invalid-response rather than recorded.
            Assert.Equal("invalid-response", DeviceProfile.Classify(Reply(200, "application/json", "recorded", null), KeyId).Result);
        }

        [Fact]
        public void PostFailsOverGatewayErrorsButStopsAtAJsonBan()
        {
            List<Uri> origins = DeviceProfile.RequireHttpsApiBases("https://a.example/,https://b.example/");
            FakeHttp http = new FakeHttp(delegate(Uri uri)
            {
                // a.example answers 503 with HTML, so the post has to move on to b.example.
                return uri.Host == "a.example" ? Reply(503, "text/html", null, null) : Reply(200, "application/json", "recorded", KeyId);
            });
            Assert.Equal("recorded", DeviceProfile.PostProfileToOrigins(origins, new byte[] { 1 }, http, 3000, KeyId).Result);
            // Each request goes to the base joined with v1/device/profile, origins tried in list
            // order.
            Assert.Equal(new[] { "https://a.example/v1/device/profile", "https://b.example/v1/device/profile" }, http.Sent.ToArray());

            FakeHttp banning = new FakeHttp(delegate(Uri uri) { return Reply(403, "application/json", "banned", KeyId); });
            // A JSON ban from the first origin ends the loop, so only one request goes out.
            Assert.Equal("banned", DeviceProfile.PostProfileToOrigins(origins, new byte[] { 1 }, banning, 3000, KeyId).Result);
            Assert.Single(banning.Sent);
        }

        [Fact]
        public void ApiBasesAreHttpsOriginsOfOnePathWithoutDuplicates()
        {
            // Hosts are compared without regard to case, so the second entry is a duplicate and is
            // dropped; an explicit port is allowed.
            List<Uri> bases = DeviceProfile.RequireHttpsApiBases("https://a.example/test/,https://A.example/test/,https://b.example:8443/test/");
            Assert.Equal(new[] { new Uri("https://a.example/test/"), new Uri("https://b.example:8443/test/") }, bases.ToArray());
            // All bases must share one path, so mixing / and /test/ throws.
            Assert.Throws<ArgumentException>(delegate() { DeviceProfile.RequireHttpsApiBases("https://a.example/,https://b.example/test/"); });
            // Plain http, user info, the /api/ path and the empty entry left by a trailing comma
            // each throw ArgumentException.
            Assert.Throws<ArgumentException>(delegate() { DeviceProfile.RequireHttpsApiBases("http://a.example/"); });
            Assert.Throws<ArgumentException>(delegate() { DeviceProfile.RequireHttpsApiBases("https://user@a.example/"); });
            Assert.Throws<ArgumentException>(delegate() { DeviceProfile.RequireHttpsApiBases("https://a.example/api/"); });
            Assert.Throws<ArgumentException>(delegate() { DeviceProfile.RequireHttpsApiBases("https://a.example/,"); });
        }

        [Fact]
        public void SmbiosSystemStructureGivesUuidAndVendor()
        {
            // Type 1 header: type 1, length 27, handle 0, manufacturer string 1, product string 2,
            // version and serial 0; the 16 UUID bytes follow at offset 8, then three more bytes
            // fill the 27.
            List<byte> table = new List<byte> { 1, 27, 0, 0, 1, 2, 0, 0 };
            for (int i = 0; i < 16; i++)
                table.Add((byte)(i * 0x11));
            table.AddRange(new byte[] { 0, 0, 0 });
            // The string set follows the structure, ended by a double zero, then a type 127
            // end-of-table structure of length 4.
            table.AddRange(Encoding.ASCII.GetBytes("QEMU\0Standard PC\0\0"));
            table.AddRange(new byte[] { 127, 4, 0, 0, 0, 0 });
            // Raw firmware-table header: four bytes with major version 3, then the table length as
            // a 32-bit integer, then the table itself.
            List<byte> raw = new List<byte> { 0, 3, 0, 0 };
            raw.AddRange(BitConverter.GetBytes(table.Count));
            raw.AddRange(table);
            string uuid, manufacturer, product;
            Assert.True(DeviceProfile.ParseSmbiosSystem(raw.ToArray(), out uuid, out manufacturer, out product));
            // The first three UUID fields are stored little-endian and come out reversed: 00 11 22
            // 33 becomes 33221100, 44 55 becomes 5544, 66 77 becomes 7766; the last eight bytes
            // keep their order, in uppercase hex.
            Assert.Equal("33221100-5544-7766-8899-AABBCCDDEEFF", uuid);
            Assert.Equal("QEMU", manufacturer);
            Assert.Equal("Standard PC", product);
            // Removing the last 8 bytes leaves the declared length longer than the data, so
            // parsing fails and uuid is given as empty.
            raw.RemoveRange(raw.Count - 8, 8);
            Assert.False(DeviceProfile.ParseSmbiosSystem(raw.ToArray(), out uuid, out manufacturer, out product));
            Assert.Equal("", uuid);
        }

        [Fact]
        public void AdapterSummaryKeepsBurnedInMacsAndFlagsVirtualMachineOuis()
        {
            // Seven adapters give a count of 6, so loopback is not counted; the Ethernet and Wi-Fi
            // adapters sharing one MAC give one entry, and the 02 locally administered, TAP and
            // PPP MACs are left out.
            AdapterSummary summary = DeviceProfile.SummarizeAdapters(new[]
            {
                Adapter(NetworkInterfaceType.Loopback, "00:00:00:00:00:00", "lo"),
                Adapter(NetworkInterfaceType.Ethernet, "08:00:27:01:02:03", "Intel"),
                Adapter(NetworkInterfaceType.Wireless80211, "08:00:27:01:02:03", "Wi-Fi"),
                Adapter(NetworkInterfaceType.Ethernet, "02:00:00:01:02:03", "local bit"),
                Adapter(NetworkInterfaceType.Ethernet, "00:11:22:33:44:55", "TAP-Windows Adapter"),
                Adapter(NetworkInterfaceType.Ethernet, "00:11:22:33:44:56", "Laptop NIC"),
                Adapter(NetworkInterfaceType.Ppp, "00:11:22:33:44:57", "dial-up")
            });
            Assert.Equal(6, summary.NetworkAdapterCount);
            // MACs are distinct, sorted and written as hex without separators; the 08:00:27 prefix
            // is what sets VirtualMachineOui.
            Assert.Equal(new[] { "001122334456", "080027010203" }, summary.Macs.ToArray());
            Assert.Equal(2, summary.PhysicalAdapterCount);
            Assert.True(summary.VirtualMachineOui);
        }

        [Fact]
        public void ClipReplacesControlsAndBrokenSurrogatesAndCutsWhole()
        {
            // A tab becomes a space and the trailing space is trimmed.
            Assert.Equal("ab c", DeviceProfile.Clip("ab\tc ", 64));
            // A lone high surrogate is replaced with ?.
            Assert.Equal("a?b", DeviceProfile.Clip("a\ud800b", 64));
            // With a limit of 2, "a" plus the surrogate pair would need 3 chars, so the pair is
            // dropped whole rather than split.
            Assert.Equal("a", DeviceProfile.Clip("a\ud83d\ude00", 2));
            // Text made only of whitespace and controls gives null.
            Assert.Null(DeviceProfile.Clip(" \n ", 64));
        }

        [Fact]
        public void InstallGuidIsCreatedKeptAndReplacedWhenCorrupt()
        {
            string data = StandIns.Directory();
            string state;
            string created = DeviceProfile.LoadOrCreateInstallGuid(data, out state);
            Assert.Equal("created", state);
            Assert.Equal(created, DeviceProfile.LoadOrCreateInstallGuid(data, out state));
            Assert.Equal("persisted", state);
            // The same GUID in uppercase counts as corrupt, so only the lowercase form is kept and
            // a new GUID replaces it.
            File.WriteAllText(Path.Combine(data, DeviceProfile.InstallIdFileName), created.ToUpperInvariant());
            Assert.NotEqual(created, DeviceProfile.LoadOrCreateInstallGuid(data, out state));
            Assert.Equal("regenerated", state);
            // With no data directory nothing can be stored, and the state is ephemeral.
            DeviceProfile.LoadOrCreateInstallGuid(null, out state);
            Assert.Equal("ephemeral", state);
        }

        private static AdapterProbe Adapter(NetworkInterfaceType type, string mac, string description)
        {
            // PhysicalAddress.Parse takes dash-separated uppercase hex, hence the replace and
            // ToUpperInvariant.
            return new AdapterProbe { Type = type, Mac = PhysicalAddress.Parse(mac.Replace(':', '-').ToUpperInvariant()).GetAddressBytes(), Description = description };
        }

        private static CrashReportHttpResponse Reply(int status, string contentType, string state, string keyId)
        {
            // Built by concatenation, so a null state is written as an empty string while a null
            // keyId becomes JSON null.
            string json = "{\"state\":\"" + state + "\",\"device_key_id\":" + (keyId == null ? "null" : "\"" + keyId + "\"") + "}";
            return new CrashReportHttpResponse { StatusCode = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(json) };
        }

        private sealed class FakeHttp : ICrashReportHttpClient
        {
            private readonly Func<Uri, CrashReportHttpResponse> _answer;
            /// <summary>
            /// The absolute URI of every request in send order, for checking failover order.
            /// </summary>
            internal readonly List<string> Sent = new List<string>();

            internal FakeHttp(Func<Uri, CrashReportHttpResponse> answer) { _answer = answer; }

            public Task<CrashReportHttpResponse> SendAsync(CrashReportHttpRequest request, IProgress<long> progress, CancellationToken cancellationToken)
            {
                Sent.Add(request.Uri.AbsoluteUri);
                // Answers at once with the delegate's response; progress and cancellation are not
                // used.
                return Task.FromResult(_answer(request.Uri));
            }
        }
    }
}
