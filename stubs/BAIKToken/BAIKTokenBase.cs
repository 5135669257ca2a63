// A stand-in for the BAIK token library, written from its callers in Syrerel: a token that
// signs digests with a GOST key of its own.
using System;
using Stubs;

namespace BAIKToken
{
    public class BAIKTokenBase
    {
        private readonly GostKey key;

        /// <summary>
        /// privateKey is the token's GOST R 34.10-2001 key d (CryptoPro-A), 32 bytes big-endian.
        /// </summary>
        public BAIKTokenBase(byte[] privateKey)
        {
            key = new GostKey(privateKey);
        }

        /// <summary>
        /// Signs a 32-byte digest. Element 0 is r and element 1 is s, each 32 bytes big-endian as
        /// 64 hex digits.
        /// </summary>
        public String[] GenerateSignature(byte[] digest)
        {
            byte[] signature = key.Sign(digest);
            return new String[]
            {
                BitConverter.ToString(signature, 32, 32).Replace("-", ""),
                BitConverter.ToString(signature, 0, 32).Replace("-", "")
            };
        }
    }
}
