/*
 * Computes message digests through a CNG (BCrypt) hash provider, keeping one open algorithm handle
 * and one reusable hash object per instance. A constructor opens the provider, either by
 * caller-supplied names or by mapping a certificate's public key OID to a hash name. It then calls
 * Reset to create the first hash object and reads the digest length from it. Data reaches that
 * object in pieces through HashData, or all at once through GetHash. FinishHash and GetHash return
 * the digest and call Reset, so the same instance can hash the next message. Dispose releases the
 * hash object and then the provider.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AllaNex.X509Certificates;
using Styx.CAPI;
using Styx.CNG;
using Styx.CNG.Primitives;

namespace AllaNex
{
    /// <summary>
    /// Объект управления алгоритмом хеширования
    /// </summary>
    public sealed class SxHashAlgorithm : IDisposable
    {
        /// <summary>
        /// Digest size in bytes, read once per constructor from the first hash object; every result
        /// buffer is sized from it and Reset never updates it.
        /// </summary>
        private int m_HashLength;
        /// <summary>
        /// Provider handle opened by a constructor and kept for the instance's life; every hash
        /// object Reset creates comes from it, so it must be open before the first Reset.
        /// </summary>
        [System.Security.SecurityCritical]
        private SafeBCryptAlgorithmHandle m_algorithmHandle = SafeBCryptAlgorithmHandle.InvalidHandle;
        /// <summary>
        /// The current hash object; Reset swaps it for a new one, so HashData, FinishHash and
        /// GetHash always act on the most recently created object.
        /// </summary>
        [System.Security.SecurityCritical]
        private SafeBCryptHashHandle m_hashHandle = SafeBCryptHashHandle.InvalidHandle;
        /// <summary>
        /// Kept only for the read-only name properties, and assigned only after the provider and
        /// the first hash object exist.
        /// </summary>
        private string m_AlgorithmName = "";
        private string m_Implementation = "";
        /// <summary>		
		/// This constructor creates a hash algorithm with the given algorithm name and implementation.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public SxHashAlgorithm (string szAlgorithm,string szImplementation)
        {
            UInt32 dwStatus = 0;

            // The provider has to be opened before Reset, because Reset reads the object length
            // from m_algorithmHandle and creates the hash object from it.
            dwStatus = CNGUnsafe.BCryptOpenAlgorithmProvider(ref m_algorithmHandle,
                                                             szAlgorithm,
                                                             szImplementation,
                                                             0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
			{
                // A failing status becomes the exception message as eight upper-case hex digits,
                // for example status 1 gives 00000001.
                throw new Exception(dwStatus.ToString("X8"));
			}

			// create hash object
            Reset();
            m_AlgorithmName = szAlgorithm;
            m_Implementation = szImplementation;
            // The digest length is read from the hash object rather than the provider, so it can
            // only be read after Reset has filled m_hashHandle.
            m_HashLength = CNGUnsafe.GetInt32HashProperty(m_hashHandle, BCrypt.BCRYPT_HASH_LENGTH);
        }

        /// <summary>
		/// Constructor for 'SxHashAlgorithm'.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public SxHashAlgorithm(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            UInt32 dwStatus = 0;
            // The implementation name is fixed here, unlike the other constructor, which takes it
            // from the caller.
            String szImplementation = "AllaNex Provider";
            String szProvHashName;

            // The certificate's public key OID picks the hash algorithm name. Only these three
            // OIDs are accepted, and any other key throws before any provider is opened.
            if (String.Compare("1.2.643.2.2.19", certificate.PublicKey.Oid.Value) == 0)
                szProvHashName = "GOST_R_34.11-94";
            else if (String.Compare("1.2.860.1.7.3", certificate.PublicKey.Oid.Value) == 0)
                szProvHashName = "UZDST_1106-A2";
            else if (String.Compare("1.2.860.3.15.1.1.2.1", certificate.PublicKey.Oid.Value) == 0)
                szProvHashName = "OZDST_1106-A2P1";
            else
                throw new Exception("Styx CNG not support certificates public key");

            // Here the hash name is the algorithm and the fixed provider name is the implementation.
            dwStatus = CNGUnsafe.BCryptOpenAlgorithmProvider(ref m_algorithmHandle,
                                                             szProvHashName,
                                                             szImplementation,
                                                             0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }

            // create hash object
            Reset();
            m_AlgorithmName = szProvHashName;
            m_Implementation = szImplementation;
            m_HashLength = CNGUnsafe.GetInt32HashProperty(m_hashHandle, BCrypt.BCRYPT_HASH_LENGTH);
        }
 
		/// <summary>
		/// Сброс хеш-объекта.
		/// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public void Reset()
        {
            // hHash stays invalid unless BCryptCreateHash succeeds, and the finally block relies
            // on that to decide what happens to pbHashObject.
            SafeBCryptHashHandle hHash = SafeBCryptHashHandle.InvalidHandle;
            IntPtr pbHashObject	= IntPtr.Zero;
            UInt32 dwStatus	= 0;

            try
            {
                // The provider reports how many bytes its hash object needs; that block is
                // allocated and passed to BCryptCreateHash with no secret and zero flags, so the
                // result is an unkeyed hash.
                UInt32 dwHashObject = CNGUnsafe.GetUInt32AlgProperty(m_algorithmHandle, BCrypt.BCRYPT_OBJECT_LENGTH);

                // Allocate memory 
                pbHashObject = Marshal.AllocCoTaskMem((int)dwHashObject);

                // create and initialize hash object
                dwStatus = CNGUnsafe.BCryptCreateHash(m_algorithmHandle,
                                                            ref hHash,
                                                            pbHashObject,
                                                            dwHashObject,
                                                            IntPtr.Zero,
                                                            0,
                                                            0);

                if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS )
                {
                    throw new Exception(dwStatus.ToString("X8"));
                }
            }
            finally
            {
                // On success the buffer is attached to the new handle through HashObject instead
                // of being freed. If creation failed, hHash is still invalid and the buffer is
                // freed here. If reading the length threw, nothing was allocated.
                if (pbHashObject != IntPtr.Zero)
                {
                    // Secure the new instance
                    if (!hHash.IsInvalid)
                    {
                        hHash.HashObject = pbHashObject;
                    }
                    else
                    {
                        // Free the new instance upon error
                        Marshal.FreeCoTaskMem(pbHashObject);
                    }
                }
            }

            // The old object is disposed only after a new one exists, so a failing Reset throws
            // before this point and leaves m_hashHandle as it was; any unfinished data in the old
            // object is discarded.
            if (!m_hashHandle.IsInvalid)
            {
                m_hashHandle.Dispose();
            }

            m_hashHandle = hHash;
        }

		/// <summary>
		/// Освобождает ресурсы, занимаемые объектом.
		/// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public void Dispose()
        {
            // The hash object is released before the provider handle it was created from.
            if (!m_hashHandle.IsInvalid)
            {
                m_hashHandle.Dispose();
            }

            if (!m_algorithmHandle.IsInvalid)
            {
                m_algorithmHandle.Dispose();
            }
        }

        /// <summary>
        /// Возвращает имя хеширования.
        /// </summary>
        public string HashAlgorithmName
        {
            get
            {
                return m_AlgorithmName;
            }
        }

        /// <summary>
        /// Возвращает имя поставщика криптографических услуг.
        /// </summary>
        public string HashImplementation
        {
            get
            {
                return m_Implementation;
            }
        }

        /// <summary>
        /// Возвращает размер хеша в байтах.
        /// </summary>
        public int HashLength
        {
            get
            {
                return m_HashLength;
            }
        }

        /// <summary>
        /// Вычисляет хэш-значении заранее определенных данных.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public void HashData(Byte[] pbPartData)
        {
            // Adds another chunk to the current hash object without finishing it; chunks
            // accumulate until FinishHash or GetHash, and an empty array adds nothing.
            if (pbPartData == null)
            {
                throw new ArgumentNullException("pbPartData");
            }

            UInt32 dwStatus = 0;

            dwStatus = CNGUnsafe.BCryptHashData(m_hashHandle, pbPartData, pbPartData.Length, 0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }
        }

        /// <summary>
        /// Вычисляет хэш-значения заранее определенных данных.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public void HashData(Byte[] pbPartData, int dwOffset, int dwSize)
        {
            if (pbPartData == null)
            {
                throw new ArgumentNullException("pbPartData");
            }

            // Check input parameters
            if (dwOffset < 0 || dwOffset > pbPartData.Length - dwSize)
            {
                // The offset is checked against Length - dwSize before dwSize itself is checked.
                // With Length 10 and dwSize 4, offsets 0 to 6 pass and 7 throws here. A dwSize
                // above 10 makes Length - dwSize negative, so any offset throws here. A negative
                // dwSize passes this test and is rejected by the next one.
                throw new ArgumentOutOfRangeException("dwOffset");
            }

            if (dwSize < 0 || dwSize > pbPartData.Length)
            {
                throw new ArgumentOutOfRangeException("dwSize");
            }


            // The range is copied into its own array so the single-array overload can hash it from
            // index 0.
            Byte[] data = new Byte[dwSize];
            Buffer.BlockCopy(pbPartData, dwOffset, data, 0, dwSize);
            HashData(data);
        }

        /// <summary>
        /// Проверяет состояние хэш-объекта и освобождает ресурсы, ассоциированные с хэш-объектом.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public Byte[] FinishHash()
        {
            UInt32 dwStatus = 0;
            // BCryptFinishHash fills this buffer with the digest of everything fed in since the
            // last Reset.
            Byte[] Hash = new Byte[m_HashLength];

            // get hash value
            dwStatus = CNGUnsafe.BCryptFinishHash(m_hashHandle, Hash, Hash.Length, 0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }

            // A finished hash object cannot take more data, so Reset creates a fresh one for the
            // next message. A failing finish throws before this call.
            Reset();

            return Hash;
        }

        /// <summary>
        /// Вычисляет хэш для заранее определенного массива данных.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public Byte[] GetHash(Byte[] pbData)
        {
            if (pbData == null)
            {
                throw new ArgumentNullException("pbData");
            }

            UInt32 dwStatus = 0;

            // Data goes into the same hash object that HashData uses, so chunks fed earlier and
            // not yet finished become part of this digest.
            dwStatus = CNGUnsafe.BCryptHashData(m_hashHandle, pbData, pbData.Length, 0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }

            // allocate hash
            Byte[] Hash = new Byte[m_HashLength];

            // get hash value
            dwStatus = CNGUnsafe.BCryptFinishHash(m_hashHandle, Hash, Hash.Length, 0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }

            Reset();

            return Hash;
        }

        /// <summary>
        /// Вычисляет хэш-значения заранее определенных данных.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public Byte[] GetHash(Byte[] pbFullData, int dwOffset, int dwSize)
        {
            if (pbFullData == null)
            {
                throw new ArgumentNullException("pbFullData");
            }

            // Check input parameters
            if (dwOffset < 0 || dwOffset > pbFullData.Length - dwSize)
            {
                // Same range rules as the HashData overload: the offset test runs first, then the
                // size test.
                throw new ArgumentOutOfRangeException("dwOffset");
            }

            if (dwSize < 0 || dwSize > pbFullData.Length)
            {
                throw new ArgumentOutOfRangeException("dwSize");
            }

            Byte[] data = new Byte[dwSize];
            Buffer.BlockCopy(pbFullData, dwOffset, data, 0, dwSize);
            return GetHash(data);
        }

        /// <summary>
        /// Вычисляет хэш строки текста (сообщения).
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public Byte[] GetHash(String szFullData)
        {
            if (szFullData == null)
            {
                throw new ArgumentNullException("szFullData");
            }

            // The text is hashed as its UTF-8 bytes, so "A" hashes the single byte 0x41 and an
            // empty string hashes zero bytes.
            Byte[] data = Encoding.UTF8.GetBytes (szFullData);
            return GetHash(data);
        }

        /// <summary>
        /// Вычисляет хэш массива данных.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public String GetHashHexLE(byte[] pbFullData)
        {
            if (pbFullData == null)
            {
                throw new ArgumentNullException("pbFullData");
            }

            Byte[] Hash = GetHash(pbFullData);

            // BitConverter writes upper-case hex pairs separated by dashes, in byte order; {0x0A,
            // 0xFF} becomes 0A-FF, and this method returns 0AFF.
            String szHashHexValue = BitConverter.ToString(Hash);

            // Not BitConverter.ToString return string in UTF8 format
            // it's return string in UTF16 format 
            // cut out the dashes in string
            return szHashHexValue.Replace("-", "");
        }

        /// <summary>
        /// Вычисляет хэш строки текста (сообщения).
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public String GetHashHexLE(String szFullData)
        {
            if (szFullData == null)
            {
                throw new ArgumentNullException("szFullData");
            }

            // Uses the same UTF-8 encoding as GetHash(String), followed by the same hex formatting
            // as the byte overload.
            Byte[] data = Encoding.UTF8.GetBytes(szFullData);
            Byte[] Hash = GetHash(data);

            String szHashHexValue = BitConverter.ToString(Hash);

            // Not BitConverter.ToString return string in UTF8 format
            // it's return string in UTF16 format
            // cut out the dashes in string
            return szHashHexValue.Replace("-", "");
        }

    }
}
