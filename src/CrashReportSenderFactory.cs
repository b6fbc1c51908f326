using System;

namespace TorriTec.Diagnostics
{
    internal static class CrashReportSenderFactory
    {
        /// <summary>
        /// Returns "https://host[:port]/" for an absolute https URI with an empty or "/" path and no
        /// user info, query or fragment. Anything else throws ArgumentException.
        /// </summary>
        internal static Uri RequireHttpsOrigin(string value)
        {
            Uri parsed;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out parsed)
                || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || parsed.AbsolutePath != "/" || !string.IsNullOrEmpty(parsed.UserInfo)
                || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
            {
                throw new ArgumentException("An https origin is required.", "value");
            }
            return new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        }
    }
}
