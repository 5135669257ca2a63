/*
 * Signs and verifies precomputed hash values for a certificate, using CNG NCrypt for signing and a
 * native verification call for checking. The constructor maps the certificate's public key OID to
 * three values: a signature algorithm name, a hash algorithm name and a signature OID. It opens a
 * BCrypt provider to learn the signature length and copies the key parameters and key value into
 * unmanaged memory held in m_PubKeyInfo. When the certificate has a private key, it also opens the
 * NCrypt storage provider and the named key container. SignHash is the one signing path; the other
 * signing methods only convert hex or UTF-8 input or output around it. All verification ends in
 * one VerifySignature overload, and Dispose frees both unmanaged buffers and the three handles.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using AllaNex.X509Certificates;
using Styx.CAPI;
using Styx.CNG;
using Styx.CNG.Primitives;

namespace AllaNex
{
    /// <summary>
    /// Объект управления алгоритмом подписи документов
    /// </summary>
    public sealed class SxSignAlgorithm : IDisposable
    {
        /// <summary>
        /// Used only in the constructor, to read the signature length; it is released in Dispose.
        /// </summary>
        [System.Security.SecurityCritical]
        private SafeBCryptAlgorithmHandle m_BCryptSigAlgHandle = SafeBCryptAlgorithmHandle.InvalidHandle;
        /// <summary>
        /// These two stay invalid unless the certificate has a private key; SignHash passes
        /// m_NCryptKeyHandle straight to NCryptSignHash.
        /// </summary>
        [System.Security.SecurityCritical]
        private SafeNCryptProvHandle m_NCryptProvHandle = SafeNCryptProvHandle.InvalidHandle;
        [System.Security.SecurityCritical]
        private SafeNCryptKeyHandle m_NCryptKeyHandle = SafeNCryptKeyHandle.InvalidHandle;

        /// <summary>
        /// Set only after both the storage provider and the key have been opened successfully.
        /// </summary>
        private bool m_HasPrivKey = false;
        private String m_AlgName = "";
        private String m_HashAlgName = "";
        /// <summary>
        /// Signature algorithm OID, used only as the algorithm identifier in VerifySignature.
        /// </summary>
        private String m_SigAlgOID = "";
        private String m_Impl = "";
        /// <summary>
        /// Signature size reported by the algorithm provider; every array SignHash returns has
        /// exactly this many bytes.
        /// </summary>
        private int m_SignLength = 0;
        private String m_PrivKeyProvName = "";
        private String m_PrivKeyContName = "";
        /// <summary>
        /// Passed by reference to verification. Its two pbData pointers refer to unmanaged copies
        /// made in the constructor and freed in Dispose.
        /// </summary>
        CERT_PUBLIC_KEY_INFO m_PubKeyInfo;

        /// <summary>
        /// Конструктор для 'SxSignAlgorithm'.
        /// </summary>
        public SxSignAlgorithm(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            UInt32 dwStatus = 0;

            m_Impl = "AllaNex Provider";

            // Each accepted OID fixes three values together: the signature algorithm opened below,
            // the hash name passed to verification, and the signature OID. Any other OID throws
            // before anything is opened or allocated.
            if (String.Compare("1.2.643.2.2.19", certificate.PublicKey.Oid.Value) == 0)
            {
                m_AlgName = "GOST_R_34.10-2001";
                m_HashAlgName = "GOST_R_34.11-94";
                m_SigAlgOID = "1.2.643.2.2.3";
            }
            else if (String.Compare("1.2.860.1.7.3", certificate.PublicKey.Oid.Value) == 0)
            {
                m_AlgName = "UZDST_1092-A2";
                m_HashAlgName = "UZDST_1106-A2";
                m_SigAlgOID = "1.2.860.1.7.5";
            }
            else if (String.Compare("1.2.860.3.15.1.1.2.1", certificate.PublicKey.Oid.Value) == 0)
            {
                m_AlgName = "OZDST_1092-A2/OZDST_1106-A2P1";
                m_HashAlgName = "OZDST_1106-A2P1";
                m_SigAlgOID = "1.2.860.3.15.1.1.2.2.2.2";
            }
            else
                throw new Exception("Styx CNG not support certificates public key");

            // The provider is opened by algorithm name with the fixed implementation name; a
            // failing status throws with its code as eight hex digits.
            dwStatus = CNGUnsafe.BCryptOpenAlgorithmProvider(ref m_BCryptSigAlgHandle,
                                                             m_AlgName,
                                                             m_Impl,
                                                             0);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }

            // Set the algorithm parameter
            m_PubKeyInfo.Algorithm.pszObjId = certificate.PublicKey.Oid.Value;

            // Allocate memory to store the parameter. 
            m_PubKeyInfo.Algorithm.Parameters.cbData = (UInt32)(certificate.PublicKey.EncodedParameters.RawData.Length);
            // The encoded parameters and key bytes are copied into unmanaged blocks so the
            // structure can be handed to native verification later; each block's size is the
            // length of the certificate's encoded data.
            m_PubKeyInfo.Algorithm.Parameters.pbData = Marshal.AllocHGlobal((int)m_PubKeyInfo.Algorithm.Parameters.cbData);
            Marshal.Copy(certificate.PublicKey.EncodedParameters.RawData, 0, m_PubKeyInfo.Algorithm.Parameters.pbData, (int)m_PubKeyInfo.Algorithm.Parameters.cbData);

            // Allocate memory for the public key information
            m_PubKeyInfo.PublicKey.cUnusedBits = 0;
            m_PubKeyInfo.PublicKey.cbData = (UInt32)(certificate.PublicKey.EncodedKeyValue.RawData.Length);
            m_PubKeyInfo.PublicKey.pbData = Marshal.AllocHGlobal((int)m_PubKeyInfo.PublicKey.cbData);
            Marshal.Copy(certificate.PublicKey.EncodedKeyValue.RawData, 0, m_PubKeyInfo.PublicKey.pbData, (int)m_PubKeyInfo.PublicKey.cbData);

            // The length is read from the algorithm provider, not from a key, so it is set even
            // when the certificate has no private key.
            m_SignLength = CNGUnsafe.GetInt32AlgProperty(m_BCryptSigAlgHandle, BCrypt.BCRYPT_SIGNATURE_LENGTH);

            if (certificate.HasPrivateKey)
            {
                CspParameters csp = new CspParameters();
                // Fills csp with the provider and container names that hold the certificate's key;
                // on failure the last Win32 error is reported in hex.
                if (!X509Utils.GetPrivateKeyInfo (certificate.CertContext, ref csp))
                    throw new Exception(Marshal.GetLastWin32Error().ToString("X8"));

                // Only a provider type of 0 is accepted; any other value throws before NCrypt is
                // called.
                if (csp.ProviderType != 0)
                {
                    throw new Exception("Styx CNG not support certificates private key");
                }

                UInt32 dwFlags = 0x40; // NCRYPT_SILENT_FLAG

                // For example, a machine-store key gives 0x40 | 0x20 = 0x60, and a user key keeps
                // 0x40.
                if (CspProviderFlags.UseMachineKeyStore == (csp.Flags & CspProviderFlags.UseMachineKeyStore))
                    dwFlags |= 0x20; // NCRYPT_MACHINE_KEY_FLAG

                // The storage provider is opened by the name found above with flags 0; dwFlags is
                // used only when the key is opened.
                dwStatus = CNGUnsafe.NCryptOpenStorageProvider(ref 
                                                               m_NCryptProvHandle, 
                                                               csp.ProviderName,
                                                               0);

                if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
                    throw new Exception(dwStatus.ToString("X8"));

                // The key is looked up by container name with key spec 0 and the flags built
                // above.
                dwStatus = CNGUnsafe.NCryptOpenKey(m_NCryptProvHandle,
                                                   ref m_NCryptKeyHandle,
                                                   csp.KeyContainerName,
                                                   0, // KeySpec
                                                   dwFlags);

                if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
                    throw new Exception(dwStatus.ToString("X8"));

                // The names are recorded only after both opens succeed, so the properties stay
                // empty for a certificate without a private key.
                m_HasPrivKey = true;
                m_PrivKeyProvName = csp.ProviderName;
                m_PrivKeyContName = csp.KeyContainerName;
            }
        }

        /// <summary>
        /// Освобождает ресурсы, занимаемые объектом.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecurityTreatAsSafe]
        public void Dispose()
        {
            // Each pointer is zeroed after it is freed so a second Dispose does not free it again.
            // The key handle is released before the storage provider it was opened from.
            if (m_PubKeyInfo.PublicKey.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_PubKeyInfo.PublicKey.pbData);
                m_PubKeyInfo.PublicKey.pbData = IntPtr.Zero;
            }

            if (m_PubKeyInfo.Algorithm.Parameters.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_PubKeyInfo.Algorithm.Parameters.pbData);
                m_PubKeyInfo.Algorithm.Parameters.pbData = IntPtr.Zero;
            }

            if (!m_NCryptKeyHandle.IsInvalid)
            {
                m_NCryptKeyHandle.Dispose();
            }

            if (!m_NCryptProvHandle.IsInvalid)
            {
                m_NCryptProvHandle.Dispose();
            }

            if (!m_BCryptSigAlgHandle.IsInvalid)
            {
                m_BCryptSigAlgHandle.Dispose();
            }
        }

        /// <summary>
        /// The crypto provider name.
        /// </summary>
        public string PubKeyAlgorithmName
        {
            get
            {
                return m_AlgName;
            }
        }

        /// <summary>
        /// The crypto provider implementation.
        /// </summary>
        public string PubKeyImplementation
        {
            get
            {
                return m_Impl;
            }
        }

        /// <summary>
        /// The hash algorithm name.
        /// </summary>
        public string HashAlgorithmName
        {
            get
            {
                return m_HashAlgName;
            }
        }

        /// <summary>
        /// Indicates whether or not a private key is associated with a certificate..
        /// </summary>
        public bool HasPrivateKey
        {
            get
            {
                return m_HasPrivKey;
            }
        }

        /// <summary>
        /// CSP key container provider name.
        /// </summary>
        public string PrivKeyProiderName
        {
            get
            {
                return m_PrivKeyProvName;
            }
        }

        /// <summary>
        /// CSP key container name.
        /// </summary>
        public string PrivKeyContainerName
        {
            get
            {
                return m_PrivKeyContName;
            }
        }

        /// <summary>
        /// Gets the signature length (in bytes).
        /// </summary>
        public int SignatureLength
        {
            get
            {
                return m_SignLength;
            }
        }

        /// <summary>
        /// Подсчет подписи хэшированного сообщения.
        /// </summary>
        public Byte[] SignHash(byte[] pbHashValue)
        {
            if (pbHashValue == null)
            {
                throw new ArgumentNullException("pbHashValue");
            }

            UInt32 dwStatus = 0;

            // The output is sized from SignatureLength and returned at that length, whatever count
            // NCryptSignHash writes to dwResult; no padding info is passed and the flags are 0.
            Byte[] pbSignature = new Byte[m_SignLength];
            UInt32 dwResult = 0;
            UInt32 dwFlags = 0;

            dwStatus = CNGUnsafe.NCryptSignHash(m_NCryptKeyHandle,
                                                IntPtr.Zero,
                                                pbHashValue,
                                                (UInt32)pbHashValue.Length,
                                                pbSignature,
                                                (UInt32)pbSignature.Length,
                                                ref dwResult,
                                                dwFlags);

            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
            {
                throw new Exception(dwStatus.ToString("X8"));
            }
            return pbSignature;
        }
 
        /// <summary>
        /// Подсчет подписи хэшированного сообщения.
        /// </summary>
        public Byte[] SignHash(String szHashValue)
        {
            if (szHashValue == null)
            {
                throw new ArgumentNullException("szHashValue");
            }

            // The string's UTF-8 bytes are signed as the hash without hex decoding: "AB" signs the
            // bytes 0x41 0x42, whereas SignHashHexLE("AB") signs the single byte 0xAB.
            Byte[] data = Encoding.UTF8.GetBytes(szHashValue);
            return SignHash(data);
        }
 
       /// <summary>
        /// Подсчет подписи хэшированного сообщения.
        /// </summary>
        public Byte[] SignHashHexLE(String szHashHexValue)
        {
            if (szHashHexValue == null)
            {
                throw new ArgumentNullException("pbHashValue");
            }

            // Each pair of hex digits, in either case, becomes one byte in order, so "0aFF" gives
            // {0x0A, 0xFF}. An odd length makes Substring throw at the last character, and an
            // empty string signs an empty array.
            int dwLength = szHashHexValue.Length;

            Byte[] HashValue = new Byte[dwLength / 2];

            for (int i = 0; i < dwLength; i += 2)
            {
                HashValue[i / 2] = Convert.ToByte(szHashHexValue.Substring(i, 2), 16);
            }

            return SignHash(HashValue);
        }

        /// <summary>
        /// Подсчет подписи хэшированного сообщения.
        /// </summary>
        public String GetSignHexLE_ByHash(byte[] pbHashValue)
        {
            if (pbHashValue == null)
            {
                throw new ArgumentNullException("pbHashValue");
            }

            // The signature is returned as dash-free upper-case hex in byte order, so {0x1F, 0x20}
            // becomes 1F20.
            Byte[] Signature = SignHash(pbHashValue);

            String szSignHexValue = BitConverter.ToString(Signature);

			// Not BitConverter.ToString return string in UTF8 format
			// it's return string in UTF16 format 
			// cut out the dashes in string
			return szSignHexValue.Replace("-", "");			
        }

        /// <summary>
        /// Вычисляет подпись хэшированного сообщения.
        /// </summary>
        public String GetSignHexLE_ByHash(String szHashValue)
        {
            if (szHashValue == null)
            {
                throw new ArgumentNullException("szHashValue");
            }

            // Signs the UTF-8 bytes of the text, as SignHash(String) does, then formats the result
            // as hex.
            Byte[] data = Encoding.UTF8.GetBytes(szHashValue);
            Byte[] Signature = SignHash(data);

            String szSignHexValue = BitConverter.ToString(Signature);

            // Not BitConverter.ToString return string in UTF8 format
            // it's return string in UTF16 format
            // cut out the dashes in string
            return szSignHexValue.Replace("-", "");
        }

        /// <summary>
        /// Вычисляет подпись хэшированного сообщения.
        /// </summary>
        public String GetSignHexLE_ByHashHexLE(String szHashHexValue)
        {
            if (szHashHexValue == null)
            {
                throw new ArgumentNullException("szHashHexValue");
            }

            // Decodes the hex, signs it and encodes it back, so the output always has twice
            // SignatureLength characters; an odd-length input throws while decoding.
            int dwLength = szHashHexValue.Length;

            Byte[] HashValue = new Byte[dwLength / 2];

            for (int i = 0; i < dwLength; i += 2)
            {
                HashValue[i / 2] = Convert.ToByte(szHashHexValue.Substring(i, 2), 16);
            }

            Byte[] symSign = SignHash(HashValue);

            String szSignHexValue = BitConverter.ToString(symSign);

            // Not BitConverter.ToString return string in UTF8 format
            // it's return string in UTF16 format 
            // cut out the dashes in string
            return szSignHexValue.Replace("-", "");
        }
 
        /// <summary>
        /// Вычисляет подпись хэшированного сообщения.
        /// </summary>
        public Byte[] GetSign_ByHashHexLE(String szHashHexValue)
        {
            if (szHashHexValue == null)
            {
                throw new ArgumentNullException("szHashHexValue");
            }

            int dwLength = szHashHexValue.Length;

            // Decodes and signs exactly as SignHashHexLE does, returning the raw signature bytes.
            Byte[] HashValue = new Byte[dwLength / 2];

            for (int i = 0; i < dwLength; i += 2)
            {
                HashValue[i / 2] = Convert.ToByte(szHashHexValue.Substring(i, 2), 16);
            }

            return SignHash(HashValue);
        }

        /// <summary>
        /// Проверяет соответствие подписи хэшированного сообщения.
        /// </summary>
        public bool VerifySignature(byte[] pbComputedHash, byte[] pbSignature)
        {
            if (pbComputedHash == null) throw new ArgumentNullException("pbComputedHash");
            if (pbSignature == null) throw new ArgumentNullException("pbSignature");

            // Verification uses only the public key info copied in the constructor, so it works
            // for certificates without a private key.
            bool Verified = false;

            UInt32 dwEncType = 0x00010001; // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
            CRYPT_ALGORITHM_IDENTIFIER algID = new CRYPT_ALGORITHM_IDENTIFIER();
            // The signature algorithm is identified by m_SigAlgOID alone, with empty parameters.
            algID.pszObjId = m_SigAlgOID;
            algID.Parameters.pbData = IntPtr.Zero;
            algID.Parameters.cbData = 0;

            // The native result is returned as it is, and this method adds no status check of its
            // own; the hash and signature lengths come straight from the arrays.
            Verified = CNGUnsafe.CryptDllVerifyEncodedSignature(dwEncType,
                                             ref m_PubKeyInfo,
                                             ref algID,
                                             IntPtr.Zero,
                                             m_AlgName,
                                             m_HashAlgName,
                                             pbComputedHash,
                                             (UInt32)pbComputedHash.Length,
                                             pbSignature,
                                             (UInt32)pbSignature.Length);

            return Verified;
        }

        /// <summary>
        /// Проверяет соответствие подписи хэшированного сообщения.
        /// </summary>
        public bool VerifySignature(String szComputedHash, byte[] pbSignature)
        {
            if (szComputedHash == null) throw new ArgumentNullException("szComputedHash");

            // The hash text is UTF-8 encoded, not hex decoded; a null signature is rejected by the
            // byte overload.
            Byte[] data = Encoding.UTF8.GetBytes(szComputedHash);
            return VerifySignature(data, pbSignature);
        }

        /// <summary>
        /// Проверяет соответствие подписи хэшированного сообщения.
        /// </summary>
        public bool VerifySignature(byte[] pbComputedHash, String szSignature)
        {
            if (szSignature == null) throw new ArgumentNullException("szSignature");

            // The signature text is UTF-8 encoded, not hex decoded, before being passed on as
            // bytes.
            Byte[] data = Encoding.UTF8.GetBytes(szSignature);
            return VerifySignature(pbComputedHash, data);
        }

        /// <summary>
        /// Both strings are UTF-8 encoded; hex text is decoded only by VerifySignatureHexLE.
        /// </summary>
        public bool VerifySignature(String szComputedHash, String szSignature)
        {
            if (szComputedHash == null) throw new ArgumentNullException("szComputedHash");
            if (szSignature == null) throw new ArgumentNullException("szSignature");

            Byte[] dataHash = Encoding.UTF8.GetBytes(szComputedHash);
            Byte[] dataSgnt = Encoding.UTF8.GetBytes(szSignature);
            return VerifySignature(dataHash, dataSgnt);
        }

        /// <summary>
        /// Проверяет соответствие подписи хэшированного сообщения.
        /// </summary>
        public bool VerifySignatureHexLE(String szComputedHashHexLE, String szSignatureHexLE)
        {
            if (szComputedHashHexLE == null) throw new ArgumentNullException("szComputedHashHexLE");
            if (szSignatureHexLE == null) throw new ArgumentNullException("szSignatureHexLE");

            // Both strings are hex decoded two digits per byte, as in SignHashHexLE, so "0AFF"
            // becomes {0x0A, 0xFF}; an odd length in either string throws before verification.
            int dwLength = szComputedHashHexLE.Length;

            Byte[] HashValue = new Byte[dwLength / 2];

            for (int i = 0; i < dwLength; i += 2)
            {
                HashValue[i / 2] = Convert.ToByte(szComputedHashHexLE.Substring(i, 2), 16);
            }

            dwLength = szSignatureHexLE.Length;

            Byte[] Signature = new Byte[dwLength / 2];

            for (int i = 0; i < dwLength; i += 2)
            {
                Signature[i / 2] = Convert.ToByte(szSignatureHexLE.Substring(i, 2), 16);
            }

            return VerifySignature(HashValue, Signature);
        }
    }
}
