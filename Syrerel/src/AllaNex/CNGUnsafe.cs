/*
 * Declares P/Invoke entry points into bcrypt.dll for hashing, ncrypt.dll for opening a stored key
 * and signing a hash, and StyxExt.dll for token, PIN and certificate operations, plus helpers that
 * read 4-byte CNG properties. CNG needs a hash to go in order: open an algorithm provider, read
 * the digest length with a property helper, create a hash, feed it data, then finish into a buffer
 * of that length. Most calls return the raw native status for the caller to check, while the
 * property helpers throw instead.
 */
using System;
using System.Runtime.InteropServices;
using Styx.CAPI;
using Styx.CNG;

namespace AllaNex
{
    /// <summary>
    /// Calls into Windows CNG (bcrypt.dll, ncrypt.dll) and the vendor's StyxExt.dll.
    /// </summary>
    public static class CNGUnsafe
    {
        /// <summary>
        /// Because this is a static constructor, the runtime runs it before the first use of any
        /// member of the class, extern declarations included, so the bootstrap call always comes
        /// before the first native call made through CNGUnsafe.
        /// </summary>
        static CNGUnsafe()
        {
            StyxCngBootstrap.EnsureStyxExtLoadedBeforeCng();
        }

        #region bcrypt.dll
        /// <summary>
        /// CharSet.Unicode marshals the algorithm id and implementation name as UTF-16, which is
        /// what CNG's wide-character entry points expect; on success phAlgorithm receives the
        /// opened provider.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 BCryptOpenAlgorithmProvider(ref SafeBCryptAlgorithmHandle phAlgorithm, String pszAlgId, String pszImplementation, UInt32 dwFlags);

        [DllImport("bcrypt.dll")]
        public static extern UInt32 BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, UInt32 dwFlags);

        /// <summary>
        /// It is private and typed as SafeHandle so that one declaration serves both algorithm and
        /// hash handles through GetInt32Property.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 BCryptGetProperty(SafeHandle hObject, String pszProperty, byte[] pbOutput, Int32 cbOutput, ref Int32 pcbResult, UInt32 dwFlags);

        /// <summary>
        /// Passing IntPtr.Zero and 0 for the hash object lets CNG allocate it itself; pbSecret and
        /// cbSecret carry an HMAC key and are zero for a plain hash.
        /// </summary>
        [DllImport("bcrypt.dll")]
        public static extern UInt32 BCryptCreateHash(SafeBCryptAlgorithmHandle hAlgorithm, ref SafeBCryptHashHandle phHash, IntPtr pbHashObject, UInt32 cbHashObject, IntPtr pbSecret, UInt32 cbSecret, UInt32 dwFlags);

        [DllImport("bcrypt.dll")]
        public static extern UInt32 BCryptHashData(SafeBCryptHashHandle hHash, byte[] pbInput, Int32 cbInput, UInt32 dwFlags);

        /// <summary>
        /// cbOutput must equal the digest length, which GetInt32HashProperty or GetInt32AlgProperty
        /// can read beforehand; after this call the hash object takes no more data.
        /// </summary>
        [DllImport("bcrypt.dll")]
        public static extern UInt32 BCryptFinishHash(SafeBCryptHashHandle hHash, byte[] pbOutput, Int32 cbOutput, UInt32 dwFlags);

        [DllImport("bcrypt.dll")]
        public static extern UInt32 BCryptDestroyHash(IntPtr hHash);

        /// <summary>
        /// A 4-byte property of an algorithm or hash object; a non-zero status is thrown as eight
        /// hex digits.
        /// </summary>
        private static Int32 GetInt32Property(SafeHandle hObject, String szProperty)
        {
            // Four bytes is the size of a DWORD property.
            byte[] value = new byte[4];
            Int32 cbResult = 0;
            UInt32 dwStatus = BCryptGetProperty(hObject, szProperty, value, value.Length, ref cbResult, 0);
            // A status of 13, for example, throws an Exception whose message is "0000000D".
            if (dwStatus != (UInt32)ECNGStatus.STATUS_SUCCESS)
                throw new Exception(dwStatus.ToString("X8"));
            // BitConverter reads the bytes in the machine's byte order, little-endian on the usual
            // Windows targets, which matches how CNG writes a DWORD.
            return BitConverter.ToInt32(value, 0);
        }

        public static Int32 GetInt32AlgProperty(SafeBCryptAlgorithmHandle hAlgorithm, String szProperty)
        {
            return GetInt32Property(hAlgorithm, szProperty);
        }

        /// <summary>
        /// The cast reinterprets the bits in the default unchecked context, so a property read as
        /// -1 comes back as 4294967295.
        /// </summary>
        public static UInt32 GetUInt32AlgProperty(SafeBCryptAlgorithmHandle hAlgorithm, String szProperty)
        {
            return (UInt32)GetInt32Property(hAlgorithm, szProperty);
        }

        public static Int32 GetInt32HashProperty(SafeBCryptHashHandle hHash, String szProperty)
        {
            return GetInt32Property(hHash, szProperty);
        }
        #endregion

        #region ncrypt.dll
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 NCryptOpenStorageProvider(ref SafeNCryptProvHandle phProvider, String pszProviderName, UInt32 dwFlags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 NCryptOpenKey(SafeNCryptProvHandle hProvider, ref SafeNCryptKeyHandle phKey, String pszKeyName, UInt32 dwLegacyKeySpec, UInt32 dwFlags);

        /// <summary>
        /// Following the CNG convention, a null pbSignature asks only for the required size, which
        /// arrives in pcbResult.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern UInt32 NCryptSignHash(SafeNCryptKeyHandle hKey, IntPtr pPaddingInfo, byte[] pbHashValue, UInt32 cbHashValue, byte[] pbSignature, UInt32 cbSignature, ref UInt32 pcbResult, UInt32 dwFlags);

        [DllImport("ncrypt.dll")]
        public static extern UInt32 NCryptFreeObject(IntPtr hObject);
        #endregion

        #region StyxExt.dll
        /// <summary>
        /// The LPStr attribute marshals the two names as ANSI strings, and the bool result is read
        /// as a four-byte Win32 BOOL, the default for a P/Invoke return.
        /// </summary>
        [DllImport("StyxExt.dll")]
        public static extern bool CryptDllVerifyEncodedSignature(UInt32 dwCertEncodingType, ref CERT_PUBLIC_KEY_INFO pPubKeyInfo, ref CRYPT_ALGORITHM_IDENTIFIER pSignatureAlgorithm, IntPtr pvReserved,
            [MarshalAs(UnmanagedType.LPStr)] String szAlgName, [MarshalAs(UnmanagedType.LPStr)] String szHashAlgName,
            byte[] pbComputedHash, UInt32 cbComputedHash, byte[] pbSignature, UInt32 cbSignature);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 Styx_SetAFRL(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbData, UInt32 cbData, Int32 dwProcessId);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 Styx_SetLCKW(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbData, UInt32 cbData, Int32 dwFlags);

        /// <summary>
        /// cbRawCert is passed by reference, so the native side can read the buffer size and write
        /// a count back.
        /// </summary>
        [DllImport("StyxExt.dll")]
        public static extern UInt32 Styx_SetECKV(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbData, UInt32 cbData, Int32 dwProcessId, byte[] pbRawCert, ref UInt32 cbRawCert, Int32 dwLocalMachine);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 Styx_SetECRV(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbData, UInt32 cbData, byte[] pbRawCert, Int32 dwLocalMachine);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 Styx_EjectToken(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, Int32 dwLocalMachine);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_EjectAllTokens(Int32 dwLocalMachine);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_ChkPIN(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_EncPIN(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbPIN, UInt32 cbPIN);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_DecPIN(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbPIN, UInt32 cbPIN, ref UInt32 pcbPIN);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_DelPIN(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial);

        /// <summary>
        /// pcbDispName is passed by reference for the same reason, as is pcbOut below.
        /// </summary>
        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_GetCerDispName(byte[] pbCert, UInt32 cbCert, byte[] pbDispName, ref UInt32 pcbDispName);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_CerPairToStyxPfx(byte[] pbCert, UInt32 cbCert, [MarshalAs(UnmanagedType.LPStr)] String szContName, [MarshalAs(UnmanagedType.LPStr)] String szProvName,
            UInt32 dwProvType, UInt32 dwKeySpec, Int32 dwLocalMachine, byte[] pbOut, UInt32 cbOut, ref UInt32 pcbOut);

        [DllImport("StyxExt.dll")]
        public static extern UInt32 SxU_MemBufToTokenEncMem(UInt32 dwTokenType, byte[] pbTokenSerial, UInt32 cbTokenSerial, byte[] pbIn, byte[] pbOut, UInt32 cbData, Int32 dwLocalMachine);
        #endregion
    }
}
