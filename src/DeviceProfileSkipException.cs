using System;

namespace TorriTec.Launcher
{
    /// <summary>
    /// The collector cannot make a profile on this machine; Reason becomes the run's result.
    /// </summary>
    internal sealed class DeviceProfileSkipException : Exception
    {
        internal readonly string Reason;

        internal DeviceProfileSkipException(string reason) : base(reason)
        {
            Reason = reason;
        }
    }
}
