// Part of the device stand-ins (GS.SCard.WinSCard, BAIKToken.BAIKTokenBase), written from their
// callers in Syrerel: the GOST R 34.10-2001 key on the CryptoPro-A curve they sign with.
using System;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;

namespace Stubs
{
    internal class GostKey
    {
        private readonly ECPrivateKeyParameters key;

        /// <summary>
        /// privateKey is d, 32 bytes big-endian.
        /// </summary>
        public GostKey(byte[] privateKey)
        {
            if (privateKey == null || privateKey.Length != 32)
            {
                throw new ArgumentException("A GOST R 34.10-2001 private key is 32 bytes");
            }
            key = new ECPrivateKeyParameters("ECGOST3410", new BigInteger(1, privateKey),
                ECGost3410NamedCurves.GetOid("GostR3410-2001-CryptoPro-A"));
        }

        /// <summary>
        /// Signs a 32-byte digest, read little-endian as the number e, and returns s||r, each 32
        /// bytes big-endian, as OpenSSL's GOST engine does.
        /// </summary>
        public byte[] Sign(byte[] digest)
        {
            if (digest == null || digest.Length != 32)
            {
                throw new ArgumentException("A GOST R 34.11-94 digest is 32 bytes");
            }
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(true, key);
            BigInteger[] rs = signer.GenerateSignature(digest);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[1]),
                BigIntegers.AsUnsignedByteArray(32, rs[0]));
        }
    }
}
