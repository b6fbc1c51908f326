using System;

namespace TorriTec.Launcher
{
    /// <summary>
    /// The steps of one device profile run, so Run can be driven by the real machine or by others.
    /// </summary>
    internal sealed class DeviceProfileRuntime
    {
        /// <summary>
        /// Signs the message that messageForSpki builds for the signer's SPKI, and hands that SPKI
        /// back.
        /// </summary>
        internal delegate byte[] Signer(Func<byte[], byte[]> messageForSpki, out byte[] deviceSpki);

        internal Func<DeviceProfileFields> Collect;
        internal Signer Sign;
        /// <summary>Body, timeout in milliseconds and the expected device key id.</summary>
        internal Func<byte[], int, string, DeviceProfilePostResult> Post;
        internal Func<long> UnixNow;
    }
}
