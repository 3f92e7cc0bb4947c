// Stand-in for Windows' CNG (CngKey, ECDsaCng), which Mono does not have: off Windows it declares
// just what Signature.Verify calls and hands the ECDSA P-256 verification on to BouncyCastle.
// These source types win over System.Core's (warning CS0436).
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngKey : IDisposable
    {
        // The public point of a BCRYPT_ECCPUBLIC_BLOB: "ECS1", the key length 32, then X and Y.
        public readonly ECPublicKeyParameters Point;

        private CngKey(ECPublicKeyParameters point)
        {
            Point = point;
        }

        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob.Length != 72 || blob[0] != 'E' || blob[1] != 'C' || blob[2] != 'S' || blob[3] != '1' || blob[4] != 32)
                throw new CryptographicException("not a P-256 public key blob");
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            BigInteger x = new BigInteger(1, blob, 8, 32), y = new BigInteger(1, blob, 40, 32);
            return new CngKey(new ECPublicKeyParameters(curve.Curve.CreatePoint(x, y), domain));
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key)
        {
            this.key = key;
        }

        // The signature is r and s, 32 bytes each.
        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature.Length != 64) return false;
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(false, key.Point);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose()
        {
        }
    }
}
