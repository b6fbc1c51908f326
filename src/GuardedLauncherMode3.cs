using System;
using System.Globalization;
using System.Security.Cryptography;
using TorriTec.Launcher;

namespace TorriTec.ClientRelease
{
    /// <summary>
    /// The device keys: one persisted P-256 key a slot, which signs the device profile and the
    /// account API's requests.
    /// </summary>
    internal static class GuardedLauncherMode3
    {
        internal const string DeviceKeyNamePrefix = "TorriTec.LauncherAuth.Dev.Slot.";

        /// <summary>
        /// The key is opened when it exists and created otherwise, so a slot keeps its key across
        /// runs. messageForSpki sees the key's 91-byte SPKI before the message is signed; the
        /// signature is 64 bytes, r then s.
        /// </summary>
        internal static byte[] SignDeviceProfile(uint slot, Func<byte[], byte[]> messageForSpki,
            out byte[] deviceSpki)
        {
            string name = DeviceKeyNamePrefix + slot.ToString(CultureInfo.InvariantCulture);
            using (CngKey key = CngKey.Exists(name) ? CngKey.Open(name) : CngKey.Create(CngAlgorithm.ECDsaP256, name))
            {
                // The public blob is "ECS1", a 4-byte key length, then X and Y, 32 bytes each.
                byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
                byte[] spki = new byte[DeviceProfile.CanonicalSpkiPrefix.Length + 64];
                Buffer.BlockCopy(DeviceProfile.CanonicalSpkiPrefix, 0, spki, 0, DeviceProfile.CanonicalSpkiPrefix.Length);
                Buffer.BlockCopy(blob, 8, spki, DeviceProfile.CanonicalSpkiPrefix.Length, 64);
                byte[] message = messageForSpki((byte[])spki.Clone());
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    deviceSpki = spki;
                    return ecdsa.SignData(message);
                }
            }
        }
    }
}
