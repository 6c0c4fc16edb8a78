// Stand-in for Windows CNG, which Mono leaves unimplemented: only the members Signing calls,
// CngKey.Import of an ECC public blob and ECDsaCng.VerifyData, with the math handed on to
// BouncyCastle. Compiled into the program off Windows only (README); Windows uses its own.
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    sealed class CngKey : IDisposable
    {
        internal readonly ECPublicKeyParameters Key;

        CngKey(ECPublicKeyParameters key) { Key = key; }

        // The blob is BCRYPT_ECCKEY_BLOB for P-256: magic "ECS1", key length 32, then X and Y.
        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob == null || blob.Length != 72 ||
                BitConverter.ToInt32(blob, 0) != 0x31534345 || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("Not a P-256 public key blob.");
            var curve = NistNamedCurves.GetByName("P-256");
            try
            {
                var point = curve.Curve.ValidatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32));
                return new CngKey(new ECPublicKeyParameters(point, new ECDomainParameters(curve)));
            }
            catch (ArgumentException) { throw new CryptographicException("The key is not a point on the P-256 curve."); }
        }

        public void Dispose() { }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        // The signature is CNG's raw form, r then s, 32 bytes each.
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256 || signature.Length != 64)
                throw new CryptographicException("Only a 64-byte P-256 signature over SHA-256 is checked.");
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var verifier = new ECDsaSigner();
            verifier.Init(false, key.Key);
            return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
