using System;
using System.Globalization;

namespace TorriTec.Launcher
{
    /// <summary>
    /// An account API call that did not succeed. Status is 0 when no server answered.
    /// </summary>
    internal sealed class LauncherAuthApiException : Exception
    {
        internal readonly int Status;
        internal readonly string Error;
        internal readonly string Detail;
        internal readonly int? Limit;

        internal LauncherAuthApiException(int status, string error, string detail = null, int? limit = null)
            : base(error + " (HTTP " + status.ToString(CultureInfo.InvariantCulture) + ")"
                + (detail == null ? "" : ": " + detail))
        {
            Status = status;
            Error = error;
            Detail = detail;
            Limit = limit;
        }
    }
}
