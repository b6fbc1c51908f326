/*
 * Signs and posts JSON requests to the launcher account API, falling back across a list of backend
 * origins. Origins come from an encoded pinned list or, when no pin decodes, from a developer
 * override, and verified mirrors are mapped onto the first origin's path; all of them sit in one
 * ordered, deduplicated list guarded by a lock. Endpoint methods build a small data-contract body
 * and hand it to Post. Post tries the origins in order, signs each attempt with a device key over
 * the path, timestamp, nonce and body hash, and reads a size-capped response. Gateway and edge
 * failures move on to the next origin and other errors stop at once, while a successful origin is
 * moved to the head so later calls try it first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using TorriTec.ClientRelease;
using TorriTec.Diagnostics;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Wire-protocol client for the launcher account API.
    /// Every call is signed with the device key and uses a hard timeout.
    /// </summary>
    internal sealed class LauncherAuthClient
    {
        /// <summary>
        /// Encoded pinned origin list; DecodeConfiguredOrigin turns it into the comma-separated
        /// source that ResolveBaseOriginsForRaw splits. A value starting with "__" is treated as no
        /// pin, and then the dev override is used instead.
        /// </summary>
        private const string ConfiguredOriginPlaceholder = "~58:qh6SAnWv3g2C8laE8lvGL54MeOFPtOJQtSlYhOxg1ES38SBPxDSYxSiOvCqT/mfWRLAZh+waiO1hkA==";
        // Domain separation prefix of the signed request message.
        private const string SignatureDomain = "dorvedor-launcher-auth-v1";
        /// <summary>
        /// Applied to both Timeout and ReadWriteTimeout of each origin attempt separately, so a
        /// pass over several unreachable origins can take several times this long.
        /// </summary>
        private const int TimeoutMilliseconds = 8000;
        /// <summary>
        /// 32 * 1024 = 32768 bytes; ReadBounded throws response_too_large as soon as a body would
        /// grow past this.
        /// </summary>
        private const int MaxResponseBytes = 32 * 1024;
        /// <summary>
        /// Guards _origins, which MergeVerifiedMirrors and PromoteOrigin reorder or extend while
        /// Post works from snapshots.
        /// </summary>
        private readonly object _originGate = new object();
        /// <summary>
        /// Ordered by preference: index 0 is tried first by Post. Entries are unique by OriginKey.
        /// </summary>
        private readonly List<Uri> _origins;
        /// <summary>
        /// Fixed at construction to the first origin; mirror merging and promotion never change it,
        /// and its path is the prefix that mirrors are mapped onto.
        /// </summary>
        private readonly Uri _storageOrigin;
        private readonly string _devKeyName;

        internal bool IsConfigured
        {
            // Reflects the current list, so it stays true once any origin was accepted at
            // construction.
            get { lock (_originGate) return _origins.Count > 0; }
        }

        /// <summary>The preferred (pinned or dev) backend origin.</summary>
        internal Uri BaseOrigin
        {
            // Can change over time because successful sends and preferred mirrors are promoted to
            // index 0.
            get { lock (_originGate) return _origins.Count > 0 ? _origins[0] : null; }
        }

        internal Uri StorageOrigin
        {
            get { return _storageOrigin; }
        }

        /// <summary>
        /// Returns a copy so Post can iterate without holding the lock while other calls reorder
        /// the live list.
        /// </summary>
        internal List<Uri> OriginsSnapshot()
        {
            lock (_originGate)
            {
                return new List<Uri>(_origins);
            }
        }

        /// <summary>
        /// A null origin yields an empty list, so IsConfigured is false and every Post throws
        /// auth_unconfigured.
        /// </summary>
        internal LauncherAuthClient(Uri baseOrigin, string devKeyName = "TorriTec.LauncherAuth.Dev.Slot.1")
            : this(baseOrigin == null ? new List<Uri>() : new List<Uri> { baseOrigin }, devKeyName)
        {
        }

        /// <summary>
        /// Entries are only deduplicated here; null or relative URIs are dropped by
        /// AddUniqueOrigin, but there is no scheme check like the one in TryParseOrigin.
        /// </summary>
        internal LauncherAuthClient(IList<Uri> origins, string devKeyName = "TorriTec.LauncherAuth.Dev.Slot.1")
        {
            _origins = new List<Uri>();
            if (origins != null)
            {
                foreach (Uri candidate in origins)
                {
                    AddUniqueOrigin(_origins, candidate);
                }
            }
            _storageOrigin = _origins.Count > 0 ? _origins[0] : null;
            _devKeyName = devKeyName;
        }

        /// <summary>
        /// Pinned primary origin wins over the dev override. Null when the
        /// launcher has no backend configured.
        /// </summary>
        internal static Uri ResolveBaseOrigin(string overrideUrl)
        {
            // Mirrors are not passed, so this yields only the first pinned or override entry.
            List<Uri> list = ResolveBaseOrigins(overrideUrl);
            return list.Count > 0 ? list[0] : null;
        }

        internal static List<Uri> ResolveBaseOrigins(string overrideUrl, IEnumerable<string> verifiedMirrors = null)
        {
            // The pin is decoded on every call, so no decoded value is cached between resolutions.
            return ResolveBaseOriginsForRaw(DecodeConfiguredOrigin(), overrideUrl, verifiedMirrors);
        }

        /// <summary>
        /// Testable core. <paramref name="verifiedMirrors"/> map to the host of
        /// each mirror plus the path of the first origin.
        /// </summary>
        internal static List<Uri> ResolveBaseOriginsForRaw(string pinned, string overrideUrl, IEnumerable<string> verifiedMirrors)
        {
            var origins = new List<Uri>();
            // When a pin decodes to anything, the override is ignored entirely, and parsing
            // switches to pin rules that refuse cleartext loopback.
            bool hasPinned = !string.IsNullOrEmpty(pinned);
            string source = hasPinned ? pinned : overrideUrl;
            if (string.IsNullOrEmpty(source))
            {
                return origins;
            }
            string[] entries = source.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                Uri candidate = TryParseOrigin(entries[i], hasPinned);
                if (candidate != null)
                {
                    AddUniqueOrigin(origins, candidate);
                }
            }
            // Mirrors need the first origin's path, so with no valid entry nothing is added at
            // all.
            if (origins.Count == 0)
            {
                return origins;
            }
            // hasPinned doubles as the loopback rule for mirrors: with a pin, loopback mirrors are
            // refused.
            AppendMirrorOrigins(origins, verifiedMirrors, origins[0].AbsolutePath, hasPinned);
            return origins;
        }

        /// <summary>
        /// Adds verified mirror origins without changing the storage origin,
        /// and promotes the preferred origin for later sends.
        /// </summary>
        internal void MergeVerifiedMirrors(IEnumerable<string> verifiedMirrors, Uri preferredOrigin = null)
        {
            lock (_originGate)
            {
                // A client built without origins never gains mirrors, so it stays unconfigured.
                if (_origins.Count == 0 || _storageOrigin == null)
                {
                    return;
                }

                bool requireNonLoopbackHttps =
                    !string.IsNullOrEmpty(DecodeConfiguredOrigin()) ||
                    (string.Equals(_storageOrigin.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                        !IsLoopbackUri(_storageOrigin));
                string pathPrefix = _storageOrigin.AbsolutePath;
                AppendMirrorOrigins(_origins, verifiedMirrors, pathPrefix, requireNonLoopbackHttps);
                if (preferredOrigin != null && preferredOrigin.IsAbsoluteUri)
                {
                    Uri preferred;
                    if (Uri.TryCreate(
                            preferredOrigin.GetLeftPart(UriPartial.Authority) + pathPrefix,
                            UriKind.Absolute,
                            out preferred))
                    {
                        PromoteOriginLocked(preferred);
                    }
                }
            }
        }

        /// <summary>
        /// Parses one pinned or override entry. It returns null for anything that is not an
        /// absolute https origin, or an http loopback origin from the override, without userinfo,
        /// query or fragment.
        /// </summary>
        private static Uri TryParseOrigin(string raw, bool fromPinned)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            string value = raw.Trim();
            if (!value.EndsWith("/", StringComparison.Ordinal))
            {
                value += "/";
            }
            Uri parsed;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed))
            {
                return null;
            }
            // Origins carrying credentials, a query or a fragment are rejected rather than
            // stripped.
            if (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) ||
                !string.IsNullOrEmpty(parsed.Fragment))
            {
                return null;
            }
            // https is always accepted here; plain http only when the host is loopback and the
            // entry came from the override.
            bool https = string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            // cleartext loopback only comes from the dev override, never the pin
            bool loopbackHttp = !fromPinned &&
                string.Equals(parsed.Scheme, "http", StringComparison.OrdinalIgnoreCase) && parsed.IsLoopback;
            if (!https && !loopbackHttp)
            {
                return null;
            }
            return parsed;
        }

        /// <summary>
        /// Loopback test for mirror filtering: it checks Uri.IsLoopback, then the literal host
        /// "localhost", then a parsed IP address. A null or relative URI counts as not loopback.
        /// </summary>
        private static bool IsLoopbackUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            if (uri.IsLoopback)
            {
                return true;
            }
            if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress parsed;
            return IPAddress.TryParse(uri.Host, out parsed) && IPAddress.IsLoopback(parsed);
        }

        private static void AppendMirrorOrigins(
            List<Uri> origins,
            IEnumerable<string> verifiedMirrors,
            string pathPrefix,
            bool requireNonLoopbackHttps)
        {
            // An empty prefix or a null mirror list adds nothing.
            if (verifiedMirrors == null || string.IsNullOrEmpty(pathPrefix))
            {
                return;
            }
            // Normalizes the prefix to start and end with a slash, e.g. "api" becomes "/api/", so
            // mapped origins resolve relative endpoints like TryParseOrigin's results.
            if (!pathPrefix.StartsWith("/", StringComparison.Ordinal))
            {
                pathPrefix = "/" + pathPrefix;
            }
            if (!pathPrefix.EndsWith("/", StringComparison.Ordinal))
            {
                pathPrefix += "/";
            }
            foreach (string raw in verifiedMirrors)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                Uri absolute;
                if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out absolute))
                {
                    continue;
                }
                // Mirrors must be https regardless of requireNonLoopbackHttps; that flag only adds
                // the loopback rejection below.
                if (!string.Equals(absolute.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(absolute.UserInfo) ||
                    !string.IsNullOrEmpty(absolute.Query) ||
                    !string.IsNullOrEmpty(absolute.Fragment))
                {
                    continue;
                }
                if (requireNonLoopbackHttps && IsLoopbackUri(absolute))
                {
                    continue;
                }
                Uri mapped;
                if (!Uri.TryCreate(
                        absolute.GetLeftPart(UriPartial.Authority) + pathPrefix,
                        UriKind.Absolute,
                        out mapped))
                {
                    continue;
                }
                AddUniqueOrigin(origins, mapped);
            }
        }

        /// <summary>
        /// Origin equality for mirror dedup (scheme host port path; no query).
        /// </summary>
        private static string OriginKey(Uri uri)
        {
            return uri.GetComponents(
                UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped).ToLowerInvariant() + uri.AbsolutePath;
        }

        /// <summary>
        /// The first occurrence wins, so earlier entries keep their place and later duplicates are
        /// ignored.
        /// </summary>
        private static void AddUniqueOrigin(List<Uri> list, Uri candidate)
        {
            if (candidate == null || !candidate.IsAbsoluteUri)
            {
                return;
            }
            string key = OriginKey(candidate);
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(OriginKey(list[i]), key, StringComparison.Ordinal))
                {
                    return;
                }
            }
            list.Add(candidate);
        }

        /// <summary>Move a confirmed origin to the head so later sends prefer it.</summary>
        private void PromoteOrigin(Uri origin)
        {
            if (origin == null)
            {
                return;
            }
            lock (_originGate)
            {
                PromoteOriginLocked(origin);
            }
        }

        /// <summary>
        /// The caller must hold _originGate. It moves the matching entry to index 0, e.g. [a, b, c]
        /// promoting c gives [c, a, b], and does nothing if the origin is absent or already first.
        /// </summary>
        private void PromoteOriginLocked(Uri origin)
        {
            string key = OriginKey(origin);
            for (int i = 0; i < _origins.Count; i++)
            {
                if (string.Equals(OriginKey(_origins[i]), key, StringComparison.Ordinal))
                {
                    if (i > 0)
                    {
                        Uri hit = _origins[i];
                        _origins.RemoveAt(i);
                        _origins.Insert(0, hit);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// True when the same logical request may be retried on another origin
        /// (gateway outage, edge challenge, rate-limit). False for business
        /// errors carried in a parsed response.
        /// </summary>
        internal static bool IsFailoverHttpStatus(int status, LauncherAuthResponse parsed)
        {
            // Gateway statuses fail over even when the body carries a business error.
            if (status == 502 || status == 503 || status == 504)
            {
                return true;
            }
            // The 520–526 range fails over unconditionally, like the gateway statuses above.
            if (status >= 520 && status <= 526)
            {
                return true;
            }
            // Without a parsed error, 403, 429, 500 and 502–530 also fail over. With one, e.g. 429
            // carrying "rate_limited", the method returns false and Post throws at once instead of
            // trying the next origin.
            if (parsed == null || string.IsNullOrEmpty(parsed.Error))
            {
                switch (status)
                {
                    case 403:
                    case 429:
                    case 500:
                        return true;
                    default:
                        return status >= 502 && status <= 530;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the decoded pin trimmed, or an empty string when the token is empty, starts with
        /// "__", or fails to decode. Callers read an empty result as no pin.
        /// </summary>
        internal static string DecodeConfiguredOrigin()
        {
            string token = ConfiguredOriginPlaceholder;
            if (string.IsNullOrEmpty(token) || token.StartsWith("__", StringComparison.Ordinal))
            {
                return "";
            }
            try
            {
                return (LauncherLogRecord.DecodeValue(token) ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Thin pass-through so callers can decode the front pass through this client.
        /// </summary>
        internal static bool TryDecodeFrontPass(string b64, out byte[] raw)
        {
            return LauncherAuthResponse.TryDecodeFrontPass(b64, out raw);
        }

        // ------------------------------------------------------------------
        //  Endpoint calls
        // ------------------------------------------------------------------

        internal LauncherAuthResponse Login(string identifier, string password, bool remember, string locale)
        {
            // A null locale is sent as "ru".
            var body = new LoginBody
            {
                Identifier = identifier,
                Password = password,
                Remember = remember,
                Locale = locale ?? "ru"
            };
            return Post("v1/auth/login", body);
        }

        internal LauncherAuthResponse VerifyDevice(string challengeId, string code, string displayLabel = null)
        {
            // Empty code or label becomes null, which EmitDefaultValue=false leaves out of the
            // JSON.
            var body = new VerifyDeviceBody
            {
                ChallengeId = challengeId,
                Code = string.IsNullOrEmpty(code) ? null : code,
                DisplayLabel = string.IsNullOrEmpty(displayLabel) ? null : displayLabel
            };
            return Post("v1/auth/verify-device", body);
        }

        internal LauncherAuthResponse ResendCode(string challengeId)
        {
            var body = new ChallengeOnlyBody { ChallengeId = challengeId };
            return Post("v1/auth/verify-device/resend", body);
        }

        internal LauncherAuthResponse RegisterStart(string email, string locale)
        {
            var body = new RegisterStartBody
            {
                Email = email,
                Locale = locale ?? "ru"
            };
            return Post("v1/auth/register/start", body);
        }

        internal LauncherAuthResponse RegisterVerify(string challengeId, string code)
        {
            var body = new RegisterVerifyBody { ChallengeId = challengeId, Code = code };
            return Post("v1/auth/register/verify", body);
        }

        /// <summary>
        /// Both password fields are sent as given; no matching check happens here.
        /// </summary>
        internal LauncherAuthResponse RegisterComplete(
            string challengeId, string password, string passwordRepeat, bool remember)
        {
            var body = new RegisterCompleteBody
            {
                ChallengeId = challengeId,
                Password = password,
                PasswordRepeat = passwordRepeat,
                Remember = remember
            };
            return Post("v1/auth/register/complete", body);
        }

        internal LauncherAuthResponse TelegramStart(bool remember, string locale)
        {
            var body = new TelegramStartBody { Remember = remember, Locale = locale ?? "ru" };
            return Post("v1/auth/telegram/start", body);
        }

        internal LauncherAuthResponse TelegramStatus(string challengeId)
        {
            var body = new ChallengeOnlyBody { ChallengeId = challengeId };
            return Post("v1/auth/telegram/status", body);
        }

        internal LauncherAuthResponse TelegramComplete(
            string challengeId, string password, string passwordRepeat, bool? remember)
        {
            // Empty strings and a null remember are omitted from the JSON, so the server sees
            // those fields as absent.
            var body = new TelegramCompleteBody
            {
                ChallengeId = challengeId,
                Password = string.IsNullOrEmpty(password) ? null : password,
                PasswordRepeat = string.IsNullOrEmpty(passwordRepeat) ? null : passwordRepeat,
                Remember = remember
            };
            return Post("v1/auth/telegram/complete", body);
        }

        internal LauncherAuthResponse RestoreSession(string sessionToken)
        {
            var body = new SessionTokenBody { SessionToken = sessionToken };
            return Post("v1/auth/session/restore", body);
        }

        /// <summary>
        /// Exchanges an already-issued session token for a fresh launch ticket.
        /// </summary>
        /// <param name="diagTools">External diagnostic tools detected on this
        /// machine; empty or null is sent as absent.</param>
        internal LauncherAuthResponse MintTicket(string sessionToken, string[] diagTools = null)
        {
            // An empty array is turned into null so the diagTools field is omitted rather than
            // sent as [].
            var body = new MintTicketBody
            {
                SessionToken = sessionToken,
                DiagTools = diagTools != null && diagTools.Length > 0 ? diagTools : null
            };
            return Post("v1/auth/ticket", body);
        }

        /// <summary>
        /// Sends detected external diagnostic tools together with the opaque
        /// front pass. Returns true only when the server answered; callers
        /// treat false as "retry later". No-op without a configured backend.
        /// </summary>
        internal bool SendEnvSignal(string frontPassBase64, string stage, string[] diagTools)
        {
            // Returns false without any request when unconfigured or when any input is missing or
            // empty.
            if (!IsConfigured || string.IsNullOrEmpty(frontPassBase64) ||
                string.IsNullOrEmpty(stage) || diagTools == null || diagTools.Length == 0)
            {
                return false;
            }
            try
            {
                var body = new EnvSignalBody
                {
                    FrontPass = frontPassBase64,
                    Stage = stage,
                    DiagTools = diagTools
                };
                // Post either returns a non-null response or throws, so this is true whenever the
                // server answered with a 2xx body; every failure, including API errors, becomes
                // false.
                return Post("v1/auth/env-signal", body) != null;
            }
            catch
            {
                return false;
            }
        }

        internal void Logout(string sessionToken)
        {
            // Skips the request without a backend or token; the surrounding try also swallows any
            // failure.
            if (!IsConfigured || string.IsNullOrEmpty(sessionToken))
            {
                return;
            }
            try
            {
                var body = new SessionTokenBody { SessionToken = sessionToken };
                Post("v1/auth/logout", body);
            }
            catch
            {
                // best effort: a stale session must never block sign-out
            }
        }

        // ------------------------------------------------------------------
        //  Transport
        // ------------------------------------------------------------------

        private LauncherAuthResponse Post<T>(string relativePath, T bodyObj)
        {
            // Works on a copy, so promotions made by concurrent calls do not change the order of
            // this call's attempts.
            List<Uri> origins = OriginsSnapshot();
            if (origins.Count == 0)
            {
                throw new LauncherAuthApiException(0, "auth_unconfigured");
            }
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing others; a
                // platform that rejects the flag is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
            // Serialized and hashed once; every origin attempt sends the same bytes and body hash.
            byte[] body = SerializeJson(bodyObj);
            try
            {
                string bodySha = Sha256Hex(body);
                LauncherAuthApiException lastNetworkError = null;
                LauncherAuthApiException lastFailoverStatus = null;
                for (int i = 0; i < origins.Count; i++)
                {
                    Uri origin = origins[i];
                    // On the last origin, any failure is thrown instead of continuing.
                    bool hasNextOrigin = i + 1 < origins.Count;
                    Uri endpoint = new Uri(origin, relativePath);
                    // The signed path is the full absolute path, e.g. /api/v1/auth/login, so each
                    // origin with a different prefix needs its own signature.
                    string canonicalPath = endpoint.AbsolutePath;
                    // A fresh timestamp and 32-hex-character nonce are made for every attempt,
                    // including failover retries of the same call.
                    long timestamp = UnixEpochSeconds();
                    string nonce = RandomLowerHex(16);
                    byte[] spki;
                    // The signer supplies the device SPKI to this callback. The signed message is
                    // the domain, POST, path, SPKI hash, timestamp, nonce and body hash, each
                    // followed by a newline, and the server has to rebuild exactly this text.
                    byte[] signature = SignRequest(delegate (byte[] deviceSpki)
                    {
                        string deviceSpkiSha = Sha256Hex(deviceSpki);
                        string message = SignatureDomain + "\n"
                            + "POST" + "\n"
                            + canonicalPath + "\n"
                            + deviceSpkiSha + "\n"
                            + timestamp.ToString(CultureInfo.InvariantCulture) + "\n"
                            + nonce + "\n"
                            + bodySha + "\n";
                        return Encoding.UTF8.GetBytes(message);
                    }, out spki);

                    var request = (HttpWebRequest)WebRequest.Create(endpoint);
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    // Redirects are not followed, so requests only reach origins in the list.
                    request.AllowAutoRedirect = false;
                    request.Timeout = TimeoutMilliseconds;
                    request.ReadWriteTimeout = TimeoutMilliseconds;
                    // Sends the body straight away instead of waiting for a 100 Continue reply.
                    request.ServicePoint.Expect100Continue = false;
                    request.ContentLength = body.Length;
                    // These headers carry the SPKI, timestamp, nonce and signature the server
                    // needs to rebuild and check the signed message.
                    request.Headers["X-Dorvedor-Device-Spki"] = Convert.ToBase64String(spki);
                    request.Headers["X-Dorvedor-Timestamp"] = timestamp.ToString(CultureInfo.InvariantCulture);
                    request.Headers["X-Dorvedor-Nonce"] = nonce;
                    request.Headers["X-Dorvedor-Signature"] = Convert.ToBase64String(signature);

                    int status = 0;
                    byte[] responseBytes = null;
                    bool networkFailure = false;
                    try
                    {
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(body, 0, body.Length);
                        }
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            status = (int)response.StatusCode;
                            responseBytes = ReadBounded(response.GetResponseStream(), MaxResponseBytes);
                        }
                    }
                    catch (WebException ex)
                    {
                        // A WebException with a response is an HTTP error status whose body is
                        // still read and judged below; without one it is a transport failure.
                        var errorResponse = ex.Response as HttpWebResponse;
                        if (errorResponse == null)
                        {
                            lastNetworkError = new LauncherAuthApiException(0, "network_error", ex.Status.ToString());
                            networkFailure = true;
                        }
                        else
                        {
                            // A failure while reading the error body is treated as a transport
                            // failure, so it also moves on to the next origin.
                            try
                            {
                                using (errorResponse)
                                {
                                    status = (int)errorResponse.StatusCode;
                                    responseBytes = ReadBounded(errorResponse.GetResponseStream(), MaxResponseBytes);
                                }
                            }
                            catch (IOException readIo)
                            {
                                lastNetworkError = new LauncherAuthApiException(
                                    0, "network_error", readIo.GetType().Name);
                                networkFailure = true;
                            }
                            catch (WebException readWeb)
                            {
                                lastNetworkError = new LauncherAuthApiException(
                                    0, "network_error", readWeb.Status.ToString());
                                networkFailure = true;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        lastNetworkError = new LauncherAuthApiException(0, "network_error", ex.GetType().Name);
                        networkFailure = true;
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        lastNetworkError = new LauncherAuthApiException(0, "network_error", ex.SocketErrorCode.ToString());
                        networkFailure = true;
                    }

                    // A transport failure moves on to the next origin. On the last origin, a
                    // failover status remembered from an earlier origin is thrown, else the error
                    // from that final attempt.
                    if (networkFailure)
                    {
                        if (!hasNextOrigin)
                        {
                            // E.g. origin A answers 503 and origin B times out: the 503 exception
                            // is thrown, not the timeout.
                            throw lastFailoverStatus ?? lastNetworkError;
                        }
                        continue;
                    }

                    // Returns null for an empty or malformed body, which IsFailoverHttpStatus
                    // treats as carrying no error.
                    LauncherAuthResponse parsed = DeserializeJson(responseBytes);

                    if (IsFailoverHttpStatus(status, parsed))
                    {
                        string httpError = parsed != null && !string.IsNullOrEmpty(parsed.Error)
                            ? parsed.Error
                            : "server_error";
                        // A limit is reported only when positive; zero or negative becomes null.
                        int? throttleLimit = parsed != null && parsed.Limit.HasValue && parsed.Limit.Value > 0
                            ? (int?)parsed.Limit.Value
                            : null;
                        lastFailoverStatus = new LauncherAuthApiException(
                            status, httpError, null, throttleLimit);
                        if (!hasNextOrigin)
                        {
                            throw lastFailoverStatus;
                        }
                        continue;
                    }

                    // Any other non-2xx status is a business error: it is thrown at once and the
                    // remaining origins are not tried.
                    if (status < 200 || status >= 300)
                    {
                        string httpError = parsed != null && !string.IsNullOrEmpty(parsed.Error)
                            ? parsed.Error
                            : "server_error";
                        int? throttleLimit = parsed != null && parsed.Limit.HasValue && parsed.Limit.Value > 0
                            ? (int?)parsed.Limit.Value
                            : null;
                        throw new LauncherAuthApiException(status, httpError, null, throttleLimit);
                    }
                    // A 2xx status with an unreadable body does not fail over; it stops with
                    // invalid_response.
                    if (parsed == null)
                    {
                        throw new LauncherAuthApiException(status, "invalid_response");
                    }
                    // Later calls start from the origin that just answered; the storage origin is
                    // untouched.
                    PromoteOrigin(origin);
                    return parsed;
                }
                throw lastFailoverStatus ?? lastNetworkError ?? new LauncherAuthApiException(0, "network_error");
            }
            finally
            {
                // Wipes the serialized request, which may contain passwords or tokens, after all
                // attempts, including when an exception leaves the loop.
                Array.Clear(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Returns the signature over the bytes built by messageForSpki, and hands back the device
        /// SPKI that the callback was given, for the header.
        /// </summary>
        private byte[] SignRequest(Func<byte[], byte[]> messageForSpki, out byte[] deviceSpki)
        {
            return GuardedLauncherMode3.SignDeviceProfile(
                1u,
                messageForSpki,
                out deviceSpki);
        }

        /// <summary>
        /// Member names come from the DataMember attributes, and EmitDefaultValue=false members are
        /// left out when null.
        /// </summary>
        private static byte[] SerializeJson<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns null for a null or empty body and for any parse failure, instead of throwing.
        /// </summary>
        private static LauncherAuthResponse DeserializeJson(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
            {
                return null;
            }
            try
            {
                using (var stream = new MemoryStream(raw, false))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LauncherAuthResponse));
                    return serializer.ReadObject(stream) as LauncherAuthResponse;
                }
            }
            catch
            {
                return null; // tolerate malformed bodies
            }
        }

        /// <summary>
        /// Reads 4 KiB chunks and throws once the total would pass maxBytes. With 32768 the limit,
        /// exactly 32768 bytes are accepted and one more byte throws. A null stream yields an empty
        /// array.
        /// </summary>
        private static byte[] ReadBounded(Stream stream, int maxBytes)
        {
            if (stream == null)
            {
                return new byte[0];
            }
            using (var result = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (result.Length + read > maxBytes)
                    {
                        throw new LauncherAuthApiException(0, "response_too_large");
                    }
                    result.Write(buffer, 0, read);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Lowercase hex of the SHA-256 digest, 64 characters, as used in the signed message.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Draws bytes from the cryptographic RNG; 16 bytes give a 32-character lowercase nonce.
        /// </summary>
        private static string RandomLowerHex(int byteCount)
        {
            var buffer = new byte[byteCount];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buffer);
            }
            var sb = new StringBuilder(byteCount * 2);
            foreach (byte b in buffer)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, truncated toward zero.
        /// </summary>
        private static long UnixEpochSeconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static readonly byte[] CanonicalSpkiPrefix =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
            0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };

        // ------------------------------------------------------------------
        //  Wire DTOs
        // ------------------------------------------------------------------

        [DataContract]
        private sealed class LoginBody
        {
            [DataMember(Name = "identifier")] public string Identifier;
            [DataMember(Name = "password")] public string Password;
            [DataMember(Name = "remember")] public bool Remember;
            [DataMember(Name = "locale")] public string Locale;
        }

        /// <summary>
        /// Code and displayLabel are omitted when null, so a request without a code sends only
        /// challengeId.
        /// </summary>
        [DataContract]
        private sealed class VerifyDeviceBody
        {
            [DataMember(Name = "challengeId")] public string ChallengeId;
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code;
            [DataMember(Name = "displayLabel", EmitDefaultValue = false)] public string DisplayLabel;
        }

        [DataContract]
        private sealed class ChallengeOnlyBody
        {
            [DataMember(Name = "challengeId")] public string ChallengeId;
        }

        [DataContract]
        private sealed class RegisterStartBody
        {
            [DataMember(Name = "email")] public string Email;
            [DataMember(Name = "locale")] public string Locale;
        }

        [DataContract]
        private sealed class RegisterVerifyBody
        {
            [DataMember(Name = "challengeId")] public string ChallengeId;
            [DataMember(Name = "code")] public string Code;
        }

        [DataContract]
        private sealed class RegisterCompleteBody
        {
            [DataMember(Name = "challengeId")] public string ChallengeId;
            [DataMember(Name = "password")] public string Password;
            [DataMember(Name = "passwordRepeat")] public string PasswordRepeat;
            [DataMember(Name = "remember")] public bool Remember;
        }

        [DataContract]
        private sealed class TelegramStartBody
        {
            [DataMember(Name = "remember")] public bool Remember;
            [DataMember(Name = "locale")] public string Locale;
        }

        [DataContract]
        private sealed class TelegramCompleteBody
        {
            [DataMember(Name = "challengeId")] public string ChallengeId;
            [DataMember(Name = "password", EmitDefaultValue = false)] public string Password;
            [DataMember(Name = "passwordRepeat", EmitDefaultValue = false)] public string PasswordRepeat;
            /// <summary>
            /// Only null is omitted; false is the non-default value for a nullable bool and is
            /// still sent.
            /// </summary>
            [DataMember(Name = "remember", EmitDefaultValue = false)] public bool? Remember;
        }

        [DataContract]
        private sealed class SessionTokenBody
        {
            [DataMember(Name = "sessionToken")] public string SessionToken;
        }

        [DataContract]
        private sealed class MintTicketBody
        {
            [DataMember(Name = "sessionToken")] public string SessionToken;
            /// <summary>
            /// Omitted when null, which MintTicket uses for an empty or missing array.
            /// </summary>
            [DataMember(Name = "diagTools", EmitDefaultValue = false)] public string[] DiagTools;
        }

        /// <summary>
        /// Unlike MintTicketBody, diagTools here is always emitted; SendEnvSignal refuses an empty
        /// array before building this.
        /// </summary>
        [DataContract]
        private sealed class EnvSignalBody
        {
            [DataMember(Name = "frontPass")] public string FrontPass;
            [DataMember(Name = "stage")] public string Stage;
            [DataMember(Name = "diagTools")] public string[] DiagTools;
        }
    }
}
