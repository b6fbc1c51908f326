using System;
using System.Runtime.Serialization;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Every answer of the account API. Each call fills only the fields it has.
    /// </summary>
    [DataContract]
    internal sealed class LauncherAuthResponse
    {
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "challengeId")] public string ChallengeId;
        [DataMember(Name = "sessionToken")] public string SessionToken;
        [DataMember(Name = "ticket")] public string Ticket;
        /// <summary>Base64 of the 52-byte front pass the gate takes.</summary>
        [DataMember(Name = "frontPass")] public string FrontPass;
        /// <summary>The Telegram confirmation link.</summary>
        [DataMember(Name = "link")] public string Link;
        [DataMember(Name = "error")] public string Error;
        [DataMember(Name = "limit")] public int? Limit;

        internal static bool TryDecodeFrontPass(string b64, out byte[] raw)
        {
            raw = null;
            if (string.IsNullOrEmpty(b64))
                return false;
            try
            {
                raw = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                return false;
            }
            if (GameTlsRelay.IsValidFrontPassBytes(raw))
                return true;
            raw = null;
            return false;
        }
    }
}
