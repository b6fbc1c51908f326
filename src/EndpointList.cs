/*
 * Checks host text for exactly one strict dotted-decimal IPv4 form.
 */
namespace TorriTec.Launcher
{
    internal static class EndpointList
    {
        /// <summary>
        /// Four dot-separated decimal octets of 0..255 without leading zeros, and nothing else.
        /// </summary>
        internal static bool IsCanonicalIPv4(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            string[] octets = host.Split('.');
            if (octets.Length != 4)
                return false;
            foreach (string octet in octets)
            {
                // The length and leading-zero tests come first, so "01" and "0255" fail here,
                // while a lone "0" passes.
                if (octet.Length == 0 || octet.Length > 3 || (octet.Length > 1 && octet[0] == '0'))
                    return false;
                int value = 0;
                foreach (char c in octet)
                {
                    if (c < '0' || c > '9')
                        return false;
                    // An octet has at most three digits, so value tops out at 999 and cannot
                    // overflow; "256" builds 256 and then fails the range test.
                    value = value * 10 + (c - '0');
                }
                if (value > 255)
                    return false;
            }
            return true;
        }
    }
}
