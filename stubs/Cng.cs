// Stand-in for Windows CNG (CngKey, ECDsaCng), which Mono does not implement. Only the members the
// launcher calls are here: P-256 keys and ECDSA over SHA-256 through BouncyCastle, a persisted key
// being one file a key name under the user's local application data folder. Compiled in only when
// the launcher is not built on Windows, where the framework's own CNG is used.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    internal sealed class CngAlgorithm
    {
        internal static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm("ECDSA_P256");
        internal static readonly CngAlgorithm Sha256 = new CngAlgorithm("SHA256");
        internal readonly string Algorithm;
        private CngAlgorithm(string algorithm) { Algorithm = algorithm; }
    }

    internal sealed class CngKeyBlobFormat
    {
        /// <summary>"ECS1", the key length 32 little-endian, then X and Y of 32 bytes each.</summary>
        internal static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
        private CngKeyBlobFormat() { }
    }

    internal sealed class CngKey : IDisposable
    {
        private static readonly ECDomainParameters Domain = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
        internal readonly ECPrivateKeyParameters PrivateKey;
        internal readonly ECPublicKeyParameters PublicKey;

        private CngKey(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
        {
            PrivateKey = privateKey;
            PublicKey = publicKey;
        }

        private static string KeyPath(string keyName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CngKeys", keyName);
        }

        internal static bool Exists(string keyName)
        {
            return File.Exists(KeyPath(keyName));
        }

        /// <summary>
        /// A key name with no file ends in a file-system exception from ReadAllText here, where the
        /// framework's CngKey.Open throws CryptographicException.
        /// </summary>
        internal static CngKey Open(string keyName)
        {
            BigInteger d = new BigInteger(File.ReadAllText(KeyPath(keyName), Encoding.ASCII).Trim(), 16);
            return new CngKey(new ECPrivateKeyParameters(d, Domain),
                new ECPublicKeyParameters(Domain.G.Multiply(d).Normalize(), Domain));
        }

        /// <summary>
        /// Any algorithm but ECDSA P-256 throws NotSupportedException, and an existing key name has
        /// its file overwritten, where the framework's CngKey.Create throws CryptographicException
        /// for a name that already exists.
        /// </summary>
        internal static CngKey Create(CngAlgorithm algorithm, string keyName)
        {
            if (algorithm != CngAlgorithm.ECDsaP256)
                throw new NotSupportedException("Only ECDSA P-256 keys are supported.");
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            CngKey key = new CngKey((ECPrivateKeyParameters)pair.Private, (ECPublicKeyParameters)pair.Public);
            if (keyName != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath(keyName)));
                File.WriteAllText(KeyPath(keyName), key.PrivateKey.D.ToString(16), Encoding.ASCII);
            }
            return key;
        }

        internal static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || keyBlob == null || keyBlob.Length != 72
                || Encoding.ASCII.GetString(keyBlob, 0, 4) != "ECS1" || BitConverter.ToInt32(keyBlob, 4) != 32)
            {
                throw new CryptographicException("Not a P-256 public key blob.");
            }
            BigInteger x = new BigInteger(1, keyBlob, 8, 32);
            BigInteger y = new BigInteger(1, keyBlob, 40, 32);
            // CreatePoint does not check the curve equation; IsValid does.
            Org.BouncyCastle.Math.EC.ECPoint point = Domain.Curve.CreatePoint(x, y);
            if (!point.IsValid())
                throw new CryptographicException("The public key is not on P-256.");
            return new CngKey(null, new ECPublicKeyParameters(point, Domain));
        }

        internal byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob)
                throw new NotSupportedException("Only the ECC public blob is supported.");
            byte[] blob = new byte[72];
            Encoding.ASCII.GetBytes("ECS1", 0, 4, blob, 0);
            blob[4] = 32;
            // GetEncoded gives each coordinate at the field's full 32 bytes, leading zeros kept.
            PublicKey.Q.AffineXCoord.GetEncoded().CopyTo(blob, 8);
            PublicKey.Q.AffineYCoord.GetEncoded().CopyTo(blob, 40);
            return blob;
        }

        /// <summary>
        /// Frees nothing in this stub; the framework's CngKey releases its native key handle here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey _key;
        internal CngAlgorithm HashAlgorithm = CngAlgorithm.Sha256;

        internal ECDsaCng(CngKey key)
        {
            _key = key;
        }

        /// <summary>The signature is r then s, 32 bytes each.</summary>
        internal byte[] SignData(byte[] data)
        {
            ISigner signer = NewSigner();
            signer.Init(true, new ParametersWithRandom(_key.PrivateKey, new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        internal bool VerifyData(byte[] data, byte[] signature)
        {
            ISigner signer = NewSigner();
            signer.Init(false, _key.PublicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private ISigner NewSigner()
        {
            // Any hash but SHA-256 throws NotSupportedException at sign or verify time, where the
            // framework's ECDsaCng also accepts SHA-384 and SHA-512.
            if (HashAlgorithm != CngAlgorithm.Sha256)
                throw new NotSupportedException("Only SHA-256 is supported.");
            return SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        }

        public void Dispose()
        {
        }
    }
}
