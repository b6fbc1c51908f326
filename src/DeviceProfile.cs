/*
 * Collects a hashed device profile before the game starts, signs it with a device key, posts it to
 * the configured API origins, and throws when the server reports the device as banned.
 * RunBeforeGameStart builds a runtime of delegates for collecting, signing, posting and reading
 * the clock, then hands it to Run, which runs RunUnbounded on a background thread under a time
 * budget. RunUnbounded validates the collected fields and has the signer sign a canonical message
 * built from the signer's own public key. It then checks that signature locally, serializes the
 * JSON body and posts it within whatever budget is left. Posting tries the origins in order, fails
 * over on transport and gateway errors, and turns the reply into a short result token. Internal
 * helpers hash identifiers, summarize network adapters, parse raw SMBIOS data and persist an
 * install ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.Diagnostics;
using TorriTec.ClientRelease;

namespace TorriTec.Launcher
{
    /// <summary>
    /// All state here is constant or read-only, so every method can be called from any thread,
    /// including the worker thread that Run starts.
    /// </summary>
    internal static class DeviceProfile
    {
        /// <summary>
        /// Encoded origin list. An empty value, or one whose first character is an underscore,
        /// leaves the list empty and disables posting. Any other value is decoded by
        /// LauncherLogRecord.DecodeValue in ConfiguredOrigins.
        /// </summary>
        private const string ApiOrigin = "~58:qh6SAnWv3g2C8laE8lvGL54MeOFPtOJQtSlYhOxg1ES38SBPxDSYxSiOvCqT/mfWRLAZh+waiO1hkA==";
        internal const int Schema = 1;
        internal const int CollectorSchemaVersion = 1;
        internal const int LauncherProtocolVersion = 1;
        /// <summary>
        /// Sent in the body and also signed as its own line of the canonical message, so the server
        /// can tell which HMAC key produced the hashed identifiers.
        /// </summary>
        internal const string FingerprintKeyId = "niki-fp-2026-09-a";
        internal const string ConsentVersion = "devprofile-2026-09-29";
        /// <summary>
        /// First line of every signed message, so a signature made for this profile cannot pass as
        /// a signature over some other kind of message from the same device key.
        /// </summary>
        internal const string MessageDomain = "niki-device-profile-v1";
        /// <summary>
        /// Resolved against each origin with no leading slash, so an origin whose path is /test/
        /// keeps that segment in front of the endpoint.
        /// </summary>
        internal const string EndpointPath = "v1/device/profile";
        internal const string OsFamily = "windows";
        /// <summary>
        /// One budget covers collection, signing and posting together; posting gets only what
        /// collection and signing left.
        /// </summary>
        internal const int BudgetMilliseconds = 3000;
        /// <summary>
        /// Checked after the whole JSON body is serialized; a larger body is not sent and the run
        /// reports body-too-large.
        /// </summary>
        internal const int MaximumBodyBytes = 8192;
        internal const string InstallIdFileName = "install-id";
        /// <summary>
        /// HMAC-SHA256 key for all identifier hashes. HmacHex decodes it into a fresh buffer on
        /// each call and clears that buffer afterwards.
        /// </summary>
        private const string FingerprintKeyHex =
            "9aced80ff3d71960b6d58c7af1e678def6cf71c3a590f7d4e03de54269017be2";
        /// <summary>
        /// When false, RunBeforeGameStart returns "disabled" at once, without collecting or logging
        /// anything.
        /// </summary>
        private static readonly bool EnabledFlag = true;
        /// <summary>
        /// 91 bytes is the 27-byte CanonicalSpkiPrefix followed by 64 bytes of key coordinates,
        /// which VerifySignature copies into a CNG public key blob.
        /// </summary>
        private const int SpkiBytes = 91;
        /// <summary>
        /// Besides the signature length, 64 is also used as the hex length of every SHA-256 value,
        /// since 32 bytes give 64 hex digits.
        /// </summary>
        private const int SignatureBytes = 64;
        /// <summary>
        /// Every accepted device SPKI must begin with exactly these bytes. RequireCanonicalSpki
        /// compares them one by one and rejects any mismatch.
        /// </summary>
        internal static readonly byte[] CanonicalSpkiPrefix = {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce,
            0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d,
            0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };

        /// <summary>
        /// Lowercased adapter descriptions that contain any of these substrings are treated as
        /// virtual, and such adapters add no MAC to the profile.
        /// </summary>
        private static readonly string[] VirtualAdapterMarkers = {
            "hyper-v", "vmware", "virtualbox", "wintun", "wireguard", "npcap",
            "bluetooth", "virtual"
        };

        /// <summary>
        /// Matched as substrings of the lowercased manufacturer and product joined by a space.
        /// </summary>
        private static readonly string[] VirtualMachineVendorMarkers = {
            "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen",
            "parallels", "bochs", "bhyve", "virtual machine"
        };

        /// <summary>
        /// Three-byte MAC prefixes. An accepted adapter whose MAC starts with one of them sets
        /// AdapterSummary.VirtualMachineOui.
        /// </summary>
        private static readonly byte[][] VirtualMachineOuis = {
            new byte[] { 0x00, 0x05, 0x69 },
            new byte[] { 0x00, 0x0c, 0x29 },
            new byte[] { 0x00, 0x1c, 0x14 },
            new byte[] { 0x00, 0x50, 0x56 },
            new byte[] { 0x08, 0x00, 0x27 },
            new byte[] { 0x00, 0x15, 0x5d },
            new byte[] { 0x52, 0x54, 0x00 },
            new byte[] { 0x00, 0x16, 0x3e }
        };

        /// <summary>
        /// Entry point for the launcher. It returns the result token for the caller to use or log,
        /// and throws LauncherBannedException only for a confirmed ban.
        /// </summary>
        internal static string RunBeforeGameStart(string gameRoot, uint deviceSlot)
        {
            if (!EnabledFlag)
                return "disabled";

            DeviceProfileOutcome outcome;
            try
            {
                // ProductionRuntime itself runs inside this try. A malformed origin setting makes
                // RequireHttpsApiBases throw ArgumentException, which ends up here as
                // internal-error with that exception type name.
                outcome = Run(true, ProductionRuntime(gameRoot, deviceSlot), BudgetMilliseconds);
            }
            catch (Exception exception)
            {
                outcome = DeviceProfileOutcome.Failed("internal-error", exception.GetType().Name);
            }

            try
            {
                // Logging runs in its own try, and any failure there is swallowed so that
                // diagnostics can never block or change the start decision.
                LauncherDiagnosticSession.Event("device-profile", outcome.LogText());
            }
            catch
            {
            }

            // Only "banned" stops the start. Timeouts, unreachable servers and all other tokens
            // come back as plain strings.
            if (string.Equals(outcome.Result, "banned", StringComparison.Ordinal))
                throw new LauncherBannedException();
            return outcome.Result;
        }

        /// <summary>
        /// Runs the profile under a hard wall-clock limit. Every exit path returns an outcome, with
        /// ElapsedMilliseconds set, instead of throwing.
        /// </summary>
        internal static DeviceProfileOutcome Run(bool enabled, DeviceProfileRuntime runtime,
            int budgetMilliseconds)
        {
            if (!enabled)
                return DeviceProfileOutcome.Failed("disabled", null);
            if (runtime == null)
                return DeviceProfileOutcome.Failed("unconfigured", null);

            Stopwatch clock = Stopwatch.StartNew();
            object gate = new object();
            DeviceProfileOutcome finished = null;
            // The work runs on its own thread so a hung collector, signer or request cannot hold
            // the caller past the budget; Join simply gives up waiting.
            Thread worker = new Thread(delegate()
            {
                DeviceProfileOutcome result;
                try
                {
                    result = RunUnbounded(runtime, clock, budgetMilliseconds);
                }
                catch (Exception exception)
                {
                    result = DeviceProfileOutcome.Failed("internal-error", exception.GetType().Name);
                }
                lock (gate)
                    finished = result;
            });
            // A background thread that is still busy after a timeout does not keep the process
            // alive when the launcher exits.
            worker.IsBackground = true;
            worker.Name = "Niki device profile";
            worker.Start();

            // Negative budgets are clamped to zero, so Join returns at once and the run reports a
            // timeout unless the worker has already finished.
            bool done = worker.Join(Math.Max(0, budgetMilliseconds));
            DeviceProfileOutcome outcome;
            // The lock makes the worker's write visible here. When Join timed out, any result the
            // worker stores later is ignored, even if it arrives a moment after.
            lock (gate)
                outcome = done ? finished : null;
            if (outcome == null)
                outcome = DeviceProfileOutcome.Failed("timeout", null);
            // Measured from before the thread started, so thread start-up time is part of the
            // reported elapsed time.
            outcome.ElapsedMilliseconds = clock.ElapsedMilliseconds;
            return outcome;
        }

        /// <summary>
        /// The steps run in a fixed order: collect, validate, sign, verify, serialize, post. Each
        /// failure returns a distinct token, and once fields exist they are attached with With so
        /// they appear in the log.
        /// </summary>
        private static DeviceProfileOutcome RunUnbounded(DeviceProfileRuntime runtime,
            Stopwatch clock, int budgetMilliseconds)
        {
            DeviceProfileFields fields;
            byte[] spki;
            byte[] signature;
            byte[] body;
            int remaining;
            DeviceProfilePostResult posted;
            DeviceProfileOutcome outcome;
            try
            {
                fields = runtime.Collect();
            }
            catch (DeviceProfileSkipException exception)
            {
                // A collector can skip the profile on purpose by throwing
                // DeviceProfileSkipException; its Reason becomes the result token instead of
                // collect-failed.
                return DeviceProfileOutcome.Failed(exception.Reason, null);
            }
            catch (Exception exception)
            {
                return DeviceProfileOutcome.Failed("collect-failed", exception.GetType().Name);
            }

            // The fingerprint and installation hash are required and must be 64 lowercase hex
            // digits. The MAC-set hash is optional but, when present, must have the same form.
            if (fields == null
                || !IsLowerHex(fields.DeviceFingerprint, SignatureBytes)
                || !IsLowerHex(fields.InstallationIdHmac, SignatureBytes)
                || (fields.MacSetHmac != null && !IsLowerHex(fields.MacSetHmac, SignatureBytes)))
            {
                return DeviceProfileOutcome.Failed("collect-failed", null);
            }

            string keyId = null;
            byte[] message = null;
            try
            {
                // The signer supplies its public key to the callback, so the message is built
                // around the exact key that signs it. Its key ID is therefore part of the signed
                // content.
                signature = runtime.Sign(delegate(byte[] deviceSpki)
                {
                    keyId = DeviceKeyId(deviceSpki);
                    // IssuedAt is stamped inside the callback, at signing time, so the same value
                    // goes into both the signed message and the body.
                    fields.IssuedAt = runtime.UnixNow();
                    message = CanonicalMessage(keyId, fields);
                    // The signer gets a copy, so the bytes verified below are the ones built here
                    // even if the signer changes the buffer it was given.
                    return (byte[])message.Clone();
                }, out spki);
            }
            catch (Exception exception)
            {
                return DeviceProfileOutcome.Failed("key-unavailable", exception.GetType().Name).With(fields);
            }

            // The returned SPKI must hash to the key ID that was signed into the message, and the
            // signature must verify locally before anything is sent.
            if (message == null || keyId == null || spki == null
                || !string.Equals(keyId, DeviceKeyId(spki), StringComparison.Ordinal)
                || signature == null || signature.Length != SignatureBytes
                || !VerifySignature(spki, message, signature))
            {
                return DeviceProfileOutcome.Failed("signature-invalid", null).With(fields);
            }

            body = BuildBody(fields, spki, signature);
            if (body.Length > MaximumBodyBytes)
                return DeviceProfileOutcome.Failed("body-too-large", null).With(fields);

            // Elapsed time is capped at int.MaxValue before the cast. For example, with a 3000 ms
            // budget and 2200 ms already used, posting gets 800 ms.
            remaining = budgetMilliseconds - (int)Math.Min(clock.ElapsedMilliseconds, int.MaxValue);
            if (remaining <= 0)
                return DeviceProfileOutcome.Failed("timeout", null).With(fields);
            try
            {
                posted = runtime.Post(body, remaining, keyId);
            }
            catch (Exception exception)
            {
                return DeviceProfileOutcome.Failed("unreachable", exception.GetType().Name).With(fields);
            }

            if (posted == null)
                return DeviceProfileOutcome.Failed("unreachable", null).With(fields);
            // The posted token becomes the outcome's Result whether the post succeeded or not:
            // "recorded", "banned", "http-404" and so on.
            outcome = DeviceProfileOutcome.Failed(posted.Result, posted.Error).With(fields);
            outcome.HttpStatus = posted.StatusCode;
            return outcome;
        }

        /// <summary>
        /// Returns null when no origin is configured, which Run reports as "unconfigured". The
        /// origin list is read once and captured by the Post delegate.
        /// </summary>
        private static DeviceProfileRuntime ProductionRuntime(string gameRoot, uint deviceSlot)
        {
            List<Uri> origins = ConfiguredOrigins();
            if (origins.Count == 0)
                return null;
            return new DeviceProfileRuntime
            {
                Collect = delegate()
                {
                    return DeviceProfileCollector.Collect(
                        gameRoot, DataDirectory(), LauncherPath());
                },
                Sign = delegate(Func<byte[], byte[]> messageForSpki, out byte[] deviceSpki) {
                    return GuardedLauncherMode3.SignDeviceProfile(
                        deviceSlot, messageForSpki, out deviceSpki);
                },
                Post = delegate(byte[] body, int timeoutMilliseconds, string deviceKeyId) {
                    // ServicePointManager.SecurityProtocol is process-wide. It is set to TLS 1.2
                    // only, just before posting, when any origin uses HTTPS.
                    for (int i = 0; i < origins.Count; i++) {
                        if (string.Equals(origins[i].Scheme, Uri.UriSchemeHttps,
                                StringComparison.OrdinalIgnoreCase)) {
                            ServicePointManager.SecurityProtocol =
                                SecurityProtocolType.Tls12;
                            break;
                        }
                    }
                    return PostProfileToOrigins(origins, body,
                        new HttpWebRequestCrashReportClient(), timeoutMilliseconds, deviceKeyId);
                },
                UnixNow = UnixNow
            };
        }

        private static List<Uri> ConfiguredOrigins()
        {
            // An empty value, or one marked by a leading underscore, means no origin list at all,
            // and that disables posting.
            if (string.IsNullOrEmpty(ApiOrigin) || ApiOrigin[0] == '_')
                return new List<Uri>();
            // Where the pinned origin gives no value, the NIKI_API_ORIGIN setting names the origins.
            string configured = LauncherLogRecord.DecodeValue(ApiOrigin);
            if (string.IsNullOrEmpty(configured))
                configured = Environment.GetEnvironmentVariable("NIKI_API_ORIGIN");
            // Throws on an empty or malformed list. That exception travels up to
            // RunBeforeGameStart and is logged as internal-error.
            List<Uri> origins = RequireHttpsApiBases(configured);
            PromotePreferredOrigin(origins);
            return origins;
        }

        // Promotes a preferred origin only when it is already listed.
        private static void PromotePreferredOrigin(List<Uri> origins)
        {
            // With fewer than two origins there is nothing to reorder.
            if (origins == null || origins.Count < 2)
                return;
            string value = null;
            // Reading the environment can throw; in that case the order is left as it was.
            try
            {
                value = Environment.GetEnvironmentVariable(
                    "NIKI_PREFERRED_API_ORIGIN");
            }
            catch
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(value))
                return;
            Uri preferred;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out preferred)
                || !string.Equals(preferred.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only the scheme, host and port are compared, lowercased, so a preferred value with
            // any path matches a listed origin on the same server.
            string preferredOrigin = preferred.GetComponents(
                UriComponents.SchemeAndServer, UriFormat.SafeUnescaped).ToLowerInvariant();
            // Starts at 1 because an origin already in first place needs no move. The first match
            // is moved to the front, and the rest keep their order.
            for (int i = 1; i < origins.Count; i++)
            {
                string candidate = origins[i].GetComponents(
                    UriComponents.SchemeAndServer, UriFormat.SafeUnescaped).ToLowerInvariant();
                if (string.Equals(candidate, preferredOrigin, StringComparison.Ordinal))
                {
                    Uri selected = origins[i];
                    origins.RemoveAt(i);
                    origins.Insert(0, selected);
                    break;
                }
            }
        }

        // Validates comma-separated HTTPS API origins with an optional /test/
        // path. Duplicates are dropped by case-insensitive URI comparison.
        internal static List<Uri> RequireHttpsApiBases(string value)
        {
            // The character check runs on the whole value before splitting, so whitespace around
            // commas is rejected rather than trimmed.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Device profile API base is required.", "value");
            foreach (char character in value)
            {
                if (char.IsWhiteSpace(character) || character == '\\'
                    || character == '?' || character == '#')
                {
                    throw new ArgumentException(
                        "Device profile API base contains an invalid character.",
                        "value");
                }
            }

            // A trailing or doubled comma produces an empty token, which makes RequireHttpsApiBase
            // throw.
            string[] tokens = value.Split(',');
            List<Uri> bases = new List<Uri>(tokens.Length);
            string path = null;
            foreach (string token in tokens)
            {
                Uri parsed = RequireHttpsApiBase(token);
                // The first token fixes the path. Every later token must have the same
                // AbsolutePath, so plain and /test/ bases can never be mixed in one list.
                if (path == null)
                    path = parsed.AbsolutePath;
                else if (!string.Equals(parsed.AbsolutePath, path, StringComparison.Ordinal))
                    throw new ArgumentException(
                        "Device profile API bases must not mix / and /test/.", "value");

                bool duplicate = false;
                for (int i = 0; i < bases.Count; i++)
                {
                    if (string.Equals(bases[i].AbsoluteUri, parsed.AbsoluteUri,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                    bases.Add(parsed);
            }
            return bases;
        }

        /// <summary>
        /// Accepts one base whose path is empty, "/" or "/test/". Scheme and host checks are left
        /// to CrashReportSenderFactory.RequireHttpsOrigin.
        /// </summary>
        internal static Uri RequireHttpsApiBase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Device profile API base is required.", "value");
            foreach (char character in value)
            {
                if (char.IsWhiteSpace(character) || character == '\\'
                    || character == '?' || character == '#')
                {
                    throw new ArgumentException(
                        "Device profile API base contains an invalid character.",
                        "value");
                }
            }

            // The path is taken as everything from the first slash after "://". When there is no
            // "://", the path is treated as empty and the whole value goes to RequireHttpsOrigin.
            int authorityStart = value.IndexOf("://", StringComparison.Ordinal);
            int pathStart = authorityStart < 0 ? -1
                : value.IndexOf('/', authorityStart + 3);
            string submittedPath = pathStart < 0 ? "" : value.Substring(pathStart);
            if (submittedPath != "" && submittedPath != "/" && submittedPath != "/test/")
            {
                throw new ArgumentException(
                    "Device profile API base must use / or /test/.", "value");
            }

            // For /test/, the five characters "test/" are removed so that only the origin is
            // normalized, and then "test/" is resolved back onto the result.
            bool testPath = submittedPath == "/test/";
            Uri normalizedOrigin = CrashReportSenderFactory.RequireHttpsOrigin(
                testPath ? value.Substring(0, value.Length - "test/".Length) : value);
            if (!testPath)
                return normalizedOrigin;
            return new Uri(normalizedOrigin, "test/");
        }

        /// <summary>
        /// Returns null when the local application data folder cannot be determined, so callers
        /// must allow for a null directory.
        /// </summary>
        internal static string DataDirectory()
        {
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrEmpty(localData) ? null : Path.Combine(localData, "TorriTec");
        }

        /// <summary>
        /// Returns null when the assembly location cannot be read, instead of throwing.
        /// </summary>
        private static string LauncherPath()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().Location;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; this value becomes IssuedAt.
        /// </summary>
        internal static long UnixNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Hashes the tagged, newline-separated fields. A missing SMBIOS UUID hashes as an empty
        /// line, so a fingerprint can still be made from the machine GUID alone.
        /// </summary>
        internal static string DeviceFingerprint(string machineGuid, string smbiosUuid)
        {
            if (string.IsNullOrEmpty(machineGuid))
                throw new ArgumentException("machine GUID is required");
            return HmacHex("niki-fp-v1\n" + machineGuid + "\n" + (smbiosUuid ?? "") + "\n");
        }

        /// <summary>
        /// Uses a different domain tag from DeviceFingerprint, so the same GUID text hashes to
        /// different values in the two functions.
        /// </summary>
        internal static string InstallationIdHmac(string installGuid)
        {
            if (string.IsNullOrEmpty(installGuid))
                throw new ArgumentException("install GUID is required");
            return HmacHex("niki-install-v1\n" + installGuid + "\n");
        }

        /// <summary>
        /// Duplicates are dropped and the MACs sorted ordinally before hashing, so neither adapter
        /// order nor repeats change the result. An empty or null input gives null, and any
        /// malformed MAC throws.
        /// </summary>
        internal static string MacSetHmac(IEnumerable<string> macs)
        {
            List<string> canonical = new List<string>();
            if (macs != null)
            {
                foreach (string mac in macs)
                {
                    if (!IsLowerHex(mac, 12))
                        throw new ArgumentException("a MAC must be 12 lowercase hex digits");
                    if (!canonical.Contains(mac))
                        canonical.Add(mac);
                }
            }
            if (canonical.Count == 0)
                return null;
            canonical.Sort(StringComparer.Ordinal);
            return HmacHex("niki-macset-v1\n" + string.Join(",", canonical.ToArray()) + "\n");
        }

        /// <summary>
        /// The message is seven newline-terminated lines: domain, key ID, fingerprint, installation
        /// hash, MAC-set hash, fingerprint key ID and IssuedAt in invariant digits. Absent hashes
        /// become empty lines.
        /// </summary>
        internal static byte[] CanonicalMessage(string deviceKeyId, DeviceProfileFields fields)
        {
            if (!IsLowerHex(deviceKeyId, SignatureBytes)
                || fields == null
                || !IsLowerHex(fields.DeviceFingerprint, SignatureBytes))
            {
                throw new ArgumentException("device profile message input");
            }
            string message = MessageDomain + "\n"
                + deviceKeyId + "\n"
                + fields.DeviceFingerprint + "\n"
                + (fields.InstallationIdHmac ?? "") + "\n"
                + (fields.MacSetHmac ?? "") + "\n"
                + FingerprintKeyId + "\n"
                + fields.IssuedAt.ToString(CultureInfo.InvariantCulture) + "\n";
            // Strict UTF-8 without a BOM, which throws on an unpaired surrogate instead of
            // silently replacing it.
            return new UTF8Encoding(false, true).GetBytes(message);
        }

        /// <summary>
        /// The key ID is the lowercase hex SHA-256 of the full 91-byte SPKI. A non-canonical key
        /// throws before anything is hashed.
        /// </summary>
        internal static string DeviceKeyId(byte[] spki)
        {
            RequireCanonicalSpki(spki);
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(spki));
        }

        internal static void RequireCanonicalSpki(byte[] spki)
        {
            // Both the length and the prefix must match. Together they leave exactly 64 bytes of
            // key material after the prefix.
            if (spki == null || spki.Length != SpkiBytes)
                throw new ArgumentException("device SPKI must be 91 bytes");
            for (int index = 0; index < CanonicalSpkiPrefix.Length; index++)
            {
                if (spki[index] != CanonicalSpkiPrefix[index])
                    throw new ArgumentException("device SPKI is not canonical P-256");
            }
        }

        /// <summary>
        /// Returns false for any bad input or any CNG failure, so callers only ever see a plain yes
        /// or no.
        /// </summary>
        internal static bool VerifySignature(byte[] spki, byte[] message, byte[] signature)
        {
            try
            {
                RequireCanonicalSpki(spki);
                if (message == null || signature == null || signature.Length != SignatureBytes)
                    return false;
                // The blob is an 8-byte CNG public key header followed by the 64 bytes of X and Y
                // coordinates.
                byte[] blob = new byte[8 + SignatureBytes];
                blob[0] = (byte)'E';
                blob[1] = (byte)'C';
                blob[2] = (byte)'S';
                blob[3] = (byte)'1';
                // The key length 32 is stored little-endian in bytes 4 to 7. Bytes 5 to 7 stay
                // zero from array initialization.
                blob[4] = 32;
                // Copies the 64 coordinate bytes that follow the 27-byte prefix into the blob
                // after its header.
                Buffer.BlockCopy(spki, CanonicalSpkiPrefix.Length, blob, 8, SignatureBytes);
                using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                {
                    // The message is hashed with SHA-256, and the 64-byte signature is checked as
                    // r followed by s, 32 bytes each.
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    return ecdsa.VerifyData(message, signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the fields in a fixed order. Invalid hashes become JSON null, negative counts
        /// become 0, and free text is clipped to 32, 64 or 128 characters.
        /// </summary>
        internal static byte[] BuildBody(DeviceProfileFields fields, byte[] spki, byte[] signature)
        {
            RequireCanonicalSpki(spki);
            if (fields == null || signature == null || signature.Length != SignatureBytes)
                throw new ArgumentException("device profile body input");

            JsonObjectWriter body = new JsonObjectWriter();
            body.Number("schema", Schema);
            body.Number("collector_schema_version", CollectorSchemaVersion);
            body.Text("fingerprint_key_id", FingerprintKeyId);
            body.Text("consent_version", ConsentVersion);
            body.Text("device_fingerprint", fields.DeviceFingerprint);
            body.Text("installation_id_hmac", fields.InstallationIdHmac);
            // The MAC-set hash is sent only when it is 64 lowercase hex digits; otherwise the
            // field is null.
            body.Text("mac_set_hmac", IsLowerHex(fields.MacSetHmac, SignatureBytes) ? fields.MacSetHmac : null);
            body.Number("network_adapter_count", Math.Max(0, fields.NetworkAdapterCount));
            body.Number("physical_adapter_count", Math.Max(0, fields.PhysicalAdapterCount));
            body.Number("virtual_machine", fields.VirtualMachine ? 1 : 0);
            body.Text("os_family", OsFamily);
            body.Text("os_edition", Clip(fields.OsEdition, 64));
            body.Text("os_version", Clip(fields.OsVersion, 64));
            body.Text("os_build", Clip(fields.OsBuild, 64));
            body.Text("os_arch", Clip(fields.OsArch, 64));
            body.Text("cpu_vendor", Clip(fields.CpuVendor, 128));
            body.Text("cpu_model", Clip(fields.CpuModel, 128));
            body.Text("cpu_arch", Clip(fields.CpuArch, 128));
            // Negative or missing core and memory values become JSON null rather than 0.
            body.NullableNumber("cpu_logical_cores",
                fields.CpuLogicalCores.HasValue && fields.CpuLogicalCores.Value >= 0
                    ? (long?)fields.CpuLogicalCores.Value : null);
            body.NullableNumber("memory_bytes",
                fields.MemoryBytes.HasValue && fields.MemoryBytes.Value >= 0
                    ? fields.MemoryBytes : null);
            body.Text("system_locale", Clip(fields.SystemLocale, 64));
            body.Text("ui_language", Clip(fields.UiLanguage, 64));
            body.Text("timezone_id", Clip(fields.TimezoneId, 64));
            body.Number("launcher_protocol_version", LauncherProtocolVersion);
            body.Text("launcher_version", Clip(fields.LauncherVersion, 64));
            body.Text("launcher_build_sha256", LowerHexOrNull(fields.LauncherBuildSha256));
            body.Text("client_executable_sha256", LowerHexOrNull(fields.ClientExecutableSha256));
            body.Text("client_manifest_sha256", LowerHexOrNull(fields.ClientManifestSha256));
            body.Text("client_version", Clip(fields.ClientVersion, 32));
            body.Number("issued_at", fields.IssuedAt);

            JsonObjectWriter mode3 = new JsonObjectWriter();
            mode3.Text("device_key_spki", Convert.ToBase64String(spki));
            mode3.Text("signature", Convert.ToBase64String(signature));
            // The key and signature travel base64-encoded in a nested "mode3" object, which is
            // inserted as raw JSON.
            body.Raw("mode3", mode3.Close());
            return Encoding.ASCII.GetBytes(body.Close());
        }

        /// <summary>
        /// Control characters become spaces and lone surrogates become '?'. The text is then
        /// trimmed and cut to at most maximum characters. For example, "ab cdef" with maximum 3
        /// gives "ab ", then "ab" after TrimEnd. An empty result becomes null.
        /// </summary>
        internal static string Clip(string value, int maximum)
        {
            if (value == null)
                return null;
            StringBuilder text = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (char.IsHighSurrogate(character))
                {
                    if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                    {
                        text.Append(character);
                        text.Append(value[index + 1]);
                        index++;
                    }
                    else
                    {
                        text.Append('?');
                    }
                }
                else if (char.IsLowSurrogate(character))
                {
                    text.Append('?');
                }
                else if (character < 0x20 || character == 0x7f)
                {
                    text.Append(' ');
                }
                else
                {
                    text.Append(character);
                }
            }
            string clipped = text.ToString().Trim();
            if (clipped.Length > maximum)
            {
                int end = maximum;
                // When the cut would fall between a high and a low surrogate, it moves back one
                // character so no half pair is kept.
                if (end > 0 && char.IsHighSurrogate(clipped[end - 1]))
                    end--;
                clipped = clipped.Substring(0, end).TrimEnd();
            }
            return clipped.Length == 0 ? null : clipped;
        }

        /// <summary>
        /// Only wired Ethernet variants and 802.11 wireless count as physical adapter types.
        /// </summary>
        internal static bool IsAcceptedAdapterType(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Ethernet
                || type == NetworkInterfaceType.GigabitEthernet
                || type == NetworkInterfaceType.FastEthernetFx
                || type == NetworkInterfaceType.FastEthernetT
                || type == NetworkInterfaceType.Ethernet3Megabit
                || type == NetworkInterfaceType.Wireless80211;
        }

        /// <summary>
        /// Besides the substring markers, a standalone word "tap" counts as virtual. "TAP-Windows"
        /// splits into tap and windows and matches, but "Desktop" is one word and does not.
        /// </summary>
        internal static bool IsVirtualAdapterDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
                return false;
            string lower = description.ToLowerInvariant();
            foreach (string marker in VirtualAdapterMarkers)
            {
                if (lower.IndexOf(marker, StringComparison.Ordinal) >= 0)
                    return true;
            }

            StringBuilder token = new StringBuilder();
            // The loop runs one step past the end and uses a space there, so the last word is
            // checked as well.
            for (int index = 0; index <= lower.Length; index++)
            {
                char character = index < lower.Length ? lower[index] : ' ';
                if (char.IsLetterOrDigit(character))
                {
                    token.Append(character);
                    continue;
                }
                if (string.Equals(token.ToString(), "tap", StringComparison.Ordinal))
                    return true;
                token.Length = 0;
            }
            return false;
        }

        internal static bool IsVirtualMachineVendor(string manufacturer, string product)
        {
            string value = ((manufacturer ?? "") + " " + (product ?? "")).ToLowerInvariant();
            foreach (string marker in VirtualMachineVendorMarkers)
            {
                if (value.IndexOf(marker, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// NetworkAdapterCount counts every non-null, non-loopback adapter. PhysicalAdapterCount
        /// counts only the distinct, globally unique MACs of accepted adapters.
        /// </summary>
        internal static AdapterSummary SummarizeAdapters(IEnumerable<AdapterProbe> adapters)
        {
            AdapterSummary summary = new AdapterSummary();
            if (adapters == null)
                return summary;
            foreach (AdapterProbe adapter in adapters)
            {
                if (adapter == null || adapter.Type == NetworkInterfaceType.Loopback)
                    continue;
                summary.NetworkAdapterCount++;
                byte[] mac = adapter.Mac;
                // Adapters of other types, virtual-looking descriptions, MACs that are not 6
                // bytes, and all-zero MACs are counted but add no MAC.
                if (!IsAcceptedAdapterType(adapter.Type)
                    || IsVirtualAdapterDescription(adapter.Description)
                    || mac == null || mac.Length != 6
                    || IsAllZero(mac))
                {
                    continue;
                }
                // The virtual-machine prefix flag is checked before the address-bit filter, so it
                // is set even when the MAC is then left out.
                if (HasVirtualMachineOui(mac))
                    summary.VirtualMachineOui = true;
                // Bit 0 of the first octet marks multicast and bit 1 marks locally administered. A
                // first octet of 0x02, for example, is skipped.
                if ((mac[0] & 0x03) != 0)
                    continue;
                string canonical = Hex(mac);
                if (!summary.Macs.Contains(canonical))
                    summary.Macs.Add(canonical);
            }
            summary.Macs.Sort(StringComparer.Ordinal);
            summary.PhysicalAdapterCount = summary.Macs.Count;
            return summary;
        }

        internal static bool HasVirtualMachineOui(byte[] mac)
        {
            if (mac == null || mac.Length < 3)
                return false;
            foreach (byte[] oui in VirtualMachineOuis)
            {
                if (mac[0] == oui[0] && mac[1] == oui[1] && mac[2] == oui[2])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks raw SMBIOS data to the first type 1 structure and reads its UUID, manufacturer and
        /// product. It returns false on truncated or malformed data, or when there is no type 1
        /// structure.
        /// </summary>
        internal static bool ParseSmbiosSystem(byte[] raw, out string uuid,
            out string manufacturer, out string product)
        {
            // The UUID defaults to an empty string, and DeviceFingerprint hashes that as an empty
            // line.
            uuid = "";
            manufacturer = null;
            product = null;
            if (raw == null || raw.Length < 8)
                return false;

            int major = raw[1];
            int minor = raw[2];
            // The header is 8 bytes: the SMBIOS major and minor versions are in bytes 1 and 2, and
            // the table length is a 32-bit value at byte 4. The table must fit inside the buffer.
            long tableLength = BitConverter.ToUInt32(raw, 4);
            if (tableLength > raw.Length - 8)
                return false;

            int tableEnd = 8 + (int)tableLength;
            int offset = 8;
            while (offset + 4 <= tableEnd)
            {
                int type = raw[offset];
                int length = raw[offset + 1];
                // A structure needs at least a 4-byte header, and its formatted area must stay
                // inside the table.
                if (length < 4 || offset + length > tableEnd)
                    return false;
                int stringStart = offset + length;
                int next = stringStart;
                // The string set after the formatted area ends at two consecutive zero bytes. A
                // structure with no strings is just those two zeros.
                while (next + 1 < tableEnd && (raw[next] != 0 || raw[next + 1] != 0))
                    next++;
                if (next + 1 >= tableEnd)
                    return false;
                next += 2;

                if (type == 1)
                {
                    // The 16 UUID bytes sit at offset 8, so the formatted area must be long enough
                    // to hold them.
                    if (length >= 25)
                        uuid = FormatSmbiosUuid(raw, offset + 8, major, minor);
                    // Bytes 4 and 5 of the formatted area hold the 1-based numbers of the
                    // manufacturer and product strings.
                    if (length > 4)
                        manufacturer = SmbiosString(raw, stringStart, next, raw[offset + 4]);
                    if (length > 5)
                        product = SmbiosString(raw, stringStart, next, raw[offset + 5]);
                    return true;
                }
                // Type 127 marks the end of the table, so the search stops there.
                if (type == 127)
                    break;
                offset = next;
            }
            return false;
        }

        private static string FormatSmbiosUuid(byte[] raw, int offset, int major, int minor)
        {
            // A UUID of all zero bytes or all 0xff bytes is treated as unset and gives an empty
            // string.
            bool zero = true;
            bool ones = true;
            for (int index = 0; index < 16; index++)
            {
                zero = zero && raw[offset + index] == 0;
                ones = ones && raw[offset + index] == 0xff;
            }
            if (zero || ones)
                return "";

            // From SMBIOS 2.6 on, the first three UUID fields are little-endian and are
            // byte-reversed here. Version 2.6 maps raw bytes 3,2,1,0 to the first group, while
            // version 2.5 keeps the raw order.
            bool littleEndianFields = major > 2 || (major == 2 && minor >= 6);
            int[] byteOrder = littleEndianFields
                ? new[] { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 }
                : new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            StringBuilder text = new StringBuilder(36);
            for (int index = 0; index < 16; index++)
            {
                // Dashes go before bytes 4, 6, 8 and 10, which gives the 8-4-4-4-12 layout in
                // uppercase hex.
                if (index == 4 || index == 6 || index == 8 || index == 10)
                    text.Append('-');
                text.Append(raw[offset + byteOrder[index]].ToString(
                    "X2", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// String numbers start at 1, and 0 means the field has no string. Bytes outside printable
        /// ASCII become '?'.
        /// </summary>
        private static string SmbiosString(byte[] raw, int start, int end, int number)
        {
            if (number <= 0)
                return null;
            int current = 1;
            int offset = start;
            // An empty string, meaning a zero right at the current position, ends the set, so a
            // number past the last string returns null.
            while (offset < end && raw[offset] != 0)
            {
                int next = offset;
                while (next < end && raw[next] != 0)
                    next++;
                if (current == number)
                {
                    StringBuilder text = new StringBuilder(next - offset);
                    for (int index = offset; index < next; index++)
                        text.Append(raw[index] >= 0x20 && raw[index] < 0x7f
                            ? (char)raw[index] : '?');
                    return text.ToString();
                }
                current++;
                offset = next + 1;
            }
            return null;
        }

        // Only a validated canonical ID is persisted. Every fallback returns
        // an ephemeral GUID that is not stored.
        internal static string LoadOrCreateInstallGuid(string directory, out string state)
        {
            // The possible states are ephemeral, persisted, created and regenerated. The GUID is
            // generated first so that every early return has a value to hand back.
            string generated = Guid.NewGuid().ToString("D");
            state = "ephemeral";
            string staging = null;
            try
            {
                if (string.IsNullOrEmpty(directory))
                    return generated;
                directory = Path.GetFullPath(directory);
                Directory.CreateDirectory(directory);
                // A directory that is a reparse point is not written to, so the ID stays
                // ephemeral.
                if (IsReparsePoint(directory))
                    return generated;
                string idPath = Path.Combine(directory, InstallIdFileName);
                // An existing file or directory at the ID path means an invalid ID will be
                // replaced rather than newly created.
                bool replacing = File.Exists(idPath) || Directory.Exists(idPath);
                if (replacing)
                {
                    if (IsReparsePoint(idPath))
                        return generated;
                    string current = TryReadInstallGuid(idPath);
                    if (current != null)
                    {
                        state = "persisted";
                        return current;
                    }
                }

                // The staging name is unique and made with CreateNew, so concurrent launchers
                // never write into the same temporary file.
                staging = idPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                byte[] value = Encoding.ASCII.GetBytes(generated + "\n");
                // Write-through plus Flush(true) puts the bytes on disk before the file is
                // published under the real name.
                using (FileStream output = new FileStream(staging, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    output.Write(value, 0, value.Length);
                    output.Flush(true);
                }
                try
                {
                    // Replace swaps an existing invalid file in one step. Move fails with
                    // IOException when another process has published a file in the meantime.
                    if (replacing)
                        File.Replace(staging, idPath, null);
                    else
                        File.Move(staging, idPath);
                    // Once the staging file has been renamed, clearing the name stops the finally
                    // block from deleting the file that was just published.
                    staging = null;
                }
                catch (IOException)
                {
                    // After a failed publish, an ID some other writer stored is used if it is
                    // valid; otherwise the run falls back to the ephemeral GUID.
                    string current = TryReadInstallGuid(idPath);
                    if (current != null)
                    {
                        state = "persisted";
                        return current;
                    }
                    return generated;
                }
                // The published file is read back so that only a value that parses from disk is
                // reported as stored.
                string published = TryReadInstallGuid(idPath);
                if (published == null)
                    return generated;
                state = replacing ? "regenerated" : "created";
                return published;
            }
            catch
            {
                state = "ephemeral";
                return generated;
            }
            finally
            {
                // Cleans up a staging file left behind by any failed path. Delete errors are
                // ignored.
                if (staging != null)
                {
                    try
                    {
                        File.Delete(staging);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only the exact lowercase "D" form after trimming. An uppercase GUID parses, but
        /// it is not equal to its canonical text, so it returns null.
        /// </summary>
        internal static string TryReadInstallGuid(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Sizes from 36 to 128 bytes are allowed, so a trailing newline or padding is
                // tolerated while large files are never read.
                if (!info.Exists || info.Length < 36 || info.Length > 128 || IsReparsePoint(path))
                    return null;
                string raw = Encoding.ASCII.GetString(File.ReadAllBytes(path)).Trim();
                Guid parsed;
                if (!Guid.TryParseExact(raw, "D", out parsed))
                    return null;
                string canonical = parsed.ToString("D");
                return string.Equals(canonical, raw, StringComparison.Ordinal)
                    ? canonical : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsReparsePoint(string path)
        {
            // Throws when the path does not exist. Every caller runs inside a try that turns that
            // into a fallback.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        internal static DeviceProfilePostResult PostProfile(Uri origin, byte[] body,
            ICrashReportHttpClient http, int timeoutMilliseconds,
            string expectedDeviceKeyId)
        {
            return PostProfileSingle(origin, body, http, timeoutMilliseconds,
                expectedDeviceKeyId);
        }

        /// <summary>
        /// Splits the remaining time among the origins still to try, giving each at least 1000 ms.
        /// For example, 3 origins and 1500 ms left give the first try min(1500, max(1000, 500)) =
        /// 1000 ms.
        /// </summary>
        internal static DeviceProfilePostResult PostProfileToOrigins(
            IList<Uri> origins, byte[] body, ICrashReportHttpClient http,
            int timeoutMilliseconds, string expectedDeviceKeyId)
        {
            if (origins == null || origins.Count == 0 || body == null || http == null)
                return DeviceProfilePostResult.Of("unconfigured", 0, null);
            if (timeoutMilliseconds <= 0)
                return DeviceProfilePostResult.Of("timeout", 0, null);
            // With one origin there is no failover, and that origin gets the whole timeout.
            if (origins.Count == 1)
                return PostProfileSingle(origins[0], body, http, timeoutMilliseconds,
                    expectedDeviceKeyId);

            Stopwatch overall = Stopwatch.StartNew();
            DeviceProfilePostResult failed = null;
            for (int i = 0; i < origins.Count; i++)
            {
                int remaining = timeoutMilliseconds - (int)Math.Min(
                    overall.ElapsedMilliseconds, int.MaxValue);
                if (remaining <= 0) break;
                int attemptsRemaining = origins.Count - i;
                int attemptBudget = attemptsRemaining <= 1
                    ? remaining
                    : Math.Min(remaining, Math.Max(1000, remaining / attemptsRemaining));
                DeviceProfilePostResult posted = PostProfileSingle(origins[i], body,
                    http, attemptBudget, expectedDeviceKeyId);
                // A result that does not call for failover, including a ban or an
                // application-level error, is returned at once without trying later origins.
                if (!ShouldFailover(posted))
                    return posted;
                failed = posted;
            }
            // The last failed attempt is returned. A timeout is reported only when time ran out
            // before any attempt was made.
            return failed ?? DeviceProfilePostResult.Of("timeout", 0, null);
        }

        private static bool ShouldFailover(DeviceProfilePostResult attempt)
        {
            if (attempt == null)
                return true;
            if (string.Equals(attempt.Result, "unreachable", StringComparison.Ordinal)
                || string.Equals(attempt.Result, "timeout", StringComparison.Ordinal)) {
                return true;
            }
            // Gateway-style statuses 502 to 504 and 520 to 526 fail over even when the reply is
            // JSON.
            if (attempt.StatusCode == 502 || attempt.StatusCode == 503
                || attempt.StatusCode == 504 || (attempt.StatusCode >= 520
                    && attempt.StatusCode <= 526)) {
                return true;
            }
            // Non-JSON 403, 429, 500 and 502 to 530 responses are treated as coming from an
            // intermediary and fail over. A JSON 403, such as a ban reply, does not.
            return !attempt.IsJsonResponse
                && (attempt.StatusCode == 403 || attempt.StatusCode == 429
                    || attempt.StatusCode == 500
                    || (attempt.StatusCode >= 502 && attempt.StatusCode <= 530));
        }

        private static DeviceProfilePostResult PostProfileSingle(Uri origin, byte[] body,
            ICrashReportHttpClient http, int timeoutMilliseconds,
            string expectedDeviceKeyId)
        {
            if (origin == null || body == null || http == null)
                return DeviceProfilePostResult.Of("unconfigured", 0, null);
            if (timeoutMilliseconds <= 0)
                return DeviceProfilePostResult.Of("timeout", 0, null);

            // Resolved relative to the origin, so the origin's own path, either / or /test/, stays
            // in front of the endpoint path.
            Uri endpoint = new Uri(origin, EndpointPath);
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            using (MemoryStream bodyStream = new MemoryStream(body, false))
            {
                // The token cancels after the timeout, which bounds the request even if the client
                // ignores the Wait limit below.
                cancellation.CancelAfter(timeoutMilliseconds);
                Task<CrashReportHttpResponse> task;
                try
                {
                    // A fresh random bearer value is generated for every request.
                    task = http.SendAsync(new CrashReportHttpRequest("POST", endpoint,
                        NewBearerSecret(), "application/json", bodyStream, body.Length),
                        null, cancellation.Token);
                }
                catch (Exception exception)
                {
                    return DeviceProfilePostResult.Of(
                        cancellation.IsCancellationRequested ? "timeout" : "unreachable",
                        0, exception.GetType().Name);
                }

                CrashReportHttpResponse response;
                try
                {
                    // An extra 250 ms of waiting lets the client's own cancellation surface first,
                    // so it can be reported through the catch below.
                    if (!task.Wait(timeoutMilliseconds + 250))
                    {
                        cancellation.Cancel();
                        return DeviceProfilePostResult.Of("timeout", 0, null);
                    }
                    response = task.Result;
                }
                catch (Exception exception)
                {
                    // Task.Wait wraps failures in AggregateException; the inner exception is
                    // unwrapped so that cancellation is recognized as a timeout.
                    Exception failure = exception is AggregateException
                        && exception.InnerException != null
                        ? exception.InnerException : exception;
                    return DeviceProfilePostResult.Of(
                        cancellation.IsCancellationRequested || failure is OperationCanceledException
                            ? "timeout" : "unreachable",
                        0, failure.GetType().Name);
                }

                return Classify(response, expectedDeviceKeyId);
            }
        }

        /// <summary>
        /// A body is parsed only when the reply is labelled JSON. A ban needs a 403 together with a
        /// matching key ID, and success needs a 200 with state "recorded" for the same key.
        /// Everything else becomes "http-" plus the status.
        /// </summary>
        internal static DeviceProfilePostResult Classify(CrashReportHttpResponse response,
            string expectedDeviceKeyId)
        {
            if (response == null)
                return DeviceProfilePostResult.Of("unreachable", 0, null);
            int status = response.StatusCode;
            bool json = IsJson(response.ContentType);
            DeviceProfileReply reply = json ? ParseReply(response.Body) : null;
            // The server's error text is kept only when it passes SafeToken, so the logs never
            // carry arbitrary response content.
            string error = reply == null ? null : SafeToken(reply.Error);

            // A ban counts only when the reply names this device's key ID and the expected ID is a
            // valid 64-digit hex value.
            if (status == 403 && reply != null && IsLowerHex(expectedDeviceKeyId, SignatureBytes)
                && string.Equals(reply.State, "banned", StringComparison.Ordinal)
                && string.Equals(reply.DeviceKeyId, expectedDeviceKeyId, StringComparison.Ordinal))
            {
                return DeviceProfilePostResult.Of("banned", status, null, json);
            }
            if (status == 200)
            {
                if (reply != null && string.Equals(reply.State, "recorded", StringComparison.Ordinal)
                    && string.Equals(reply.DeviceKeyId, expectedDeviceKeyId, StringComparison.Ordinal))
                {
                    return DeviceProfilePostResult.Of("recorded", 200, null, json);
                }
                // A 200 without a matching "recorded" reply is reported as invalid-response rather
                // than success.
                return DeviceProfilePostResult.Of("invalid-response", 200, error, json);
            }
            // For example, a 404 becomes "http-404" and carries any safe error token from the
            // reply.
            return DeviceProfilePostResult.Of("http-" + status.ToString(CultureInfo.InvariantCulture),
                status, error, json);
        }

        private static DeviceProfileReply ParseReply(byte[] body)
        {
            if (body == null || body.Length == 0)
                return null;
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                    typeof(DeviceProfileReply));
                // Parse failures and empty bodies give null instead of an exception.
                using (MemoryStream stream = new MemoryStream(body, false))
                    return serializer.ReadObject(stream) as DeviceProfileReply;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsJson(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;
            // Parameters after ';' are ignored, so "application/json; charset=utf-8" still counts
            // as JSON.
            int parameter = contentType.IndexOf(';');
            string type = (parameter < 0 ? contentType
                : contentType.Substring(0, parameter)).Trim();
            return string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeToken(string value)
        {
            // Accepts up to 48 characters made of lowercase letters, digits and underscores;
            // anything else gives null.
            if (string.IsNullOrEmpty(value) || value.Length > 48)
                return null;
            foreach (char c in value)
            {
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
                    return null;
            }
            return value;
        }

        internal static string NewBearerSecret()
        {
            // 32 random bytes give a 64-digit lowercase hex string.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Hex(bytes);
        }

        private static string HmacHex(string text)
        {
            // The key is decoded into a new array on each call and cleared in finally, even when
            // hashing throws.
            byte[] key = FromHex(FingerprintKeyHex);
            try
            {
                using (HMACSHA256 hmac = new HMACSHA256(key))
                    return Hex(hmac.ComputeHash(new UTF8Encoding(false, true).GetBytes(text)));
            }
            finally
            {
                Array.Clear(key, 0, key.Length);
            }
        }

        /// <summary>
        /// Always produces lowercase hex, two digits per byte; a null array throws.
        /// </summary>
        internal static string Hex(byte[] value)
        {
            StringBuilder builder = new StringBuilder(value.Length * 2);
            foreach (byte b in value)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        private static byte[] FromHex(string text)
        {
            // Reads two digits per byte; with an odd-length input, the last character is ignored.
            byte[] output = new byte[text.Length / 2];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture);
            }
            return output;
        }

        /// <summary>
        /// Requires the exact length and only the digits 0 to 9 and a to f; uppercase letters fail.
        /// </summary>
        internal static bool IsLowerHex(string value, int length)
        {
            if (value == null || value.Length != length)
                return false;
            foreach (char c in value)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        private static string LowerHexOrNull(string value)
        {
            return IsLowerHex(value, SignatureBytes) ? value : null;
        }

        /// <summary>
        /// An empty array counts as all zero.
        /// </summary>
        private static bool IsAllZero(byte[] value)
        {
            foreach (byte b in value)
            {
                if (b != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one JSON object with escaping. Members appear in call order, and Close adds the
        /// closing brace and returns the text.
        /// </summary>
        private sealed class JsonObjectWriter
        {
            private readonly StringBuilder _text = new StringBuilder(2048);
            /// <summary>
            /// Tracks whether a comma is needed before the next member name.
            /// </summary>
            private bool _first = true;

            internal JsonObjectWriter()
            {
                _text.Append('{');
            }

            internal void Text(string name, string value)
            {
                Name(name);
                if (value == null)
                    _text.Append("null");
                else
                    Quote(value);
            }

            internal void Number(string name, long value)
            {
                Name(name);
                _text.Append(value.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// A missing value is written as JSON null.
            /// </summary>
            internal void NullableNumber(string name, long? value)
            {
                if (value.HasValue)
                    Number(name, value.Value);
                else
                    Text(name, null);
            }

            /// <summary>
            /// The value is appended unescaped, so it must already be valid JSON, such as the text
            /// from another writer's Close.
            /// </summary>
            internal void Raw(string name, string json)
            {
                Name(name);
                _text.Append(json);
            }

            internal string Close()
            {
                _text.Append('}');
                return _text.ToString();
            }

            private void Name(string name)
            {
                if (!_first)
                    _text.Append(',');
                _first = false;
                Quote(name);
                _text.Append(':');
            }

            private void Quote(string value)
            {
                _text.Append('"');
                foreach (char c in value)
                {
                    switch (c)
                    {
                        case '"': _text.Append("\\\""); break;
                        case '\\': _text.Append("\\\\"); break;
                        case '\n': _text.Append("\\n"); break;
                        case '\r': _text.Append("\\r"); break;
                        case '\t': _text.Append("\\t"); break;
                        case '\b':
                        case '\f':
                            AppendUnicode(c); break;
                        default:
                            if (c < 0x20 || c > 0x7e)
                                AppendUnicode(c);
                            else
                                _text.Append(c);
                            break;
                    }
                }
                _text.Append('"');
            }

            private void AppendUnicode(char c)
            {
                _text.Append("\\u");
                _text.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
        }
    }
}
