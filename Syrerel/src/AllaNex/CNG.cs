/*
 * Interop declarations for Windows CryptoAPI and CNG: sequential structs that mirror certificate
 * public-key info, status codes, and SafeHandle wrappers. The wrappers free BCrypt and NCrypt
 * handles through the native close functions when they are disposed or finalized. Each wrapper
 * treats 0 and -1 as invalid, so ReleaseHandle runs only for handles that a native call actually
 * filled in. The property-name constants are the strings passed when asking for object, hash or
 * signature sizes.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Styx.CAPI
{
    /// <summary>
    /// CRYPT_OBJID_BLOB: encoded bytes held in unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_OBJID_BLOB
    {
        public UInt32 cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_BIT_BLOB
    {
        public UInt32 cbData;
        public IntPtr pbData;
        /// <summary>
        /// Count of padding bits in the last byte, e.g. 1023 meaningful bits in 128 bytes gives 1.
        /// </summary>
        public UInt32 cUnusedBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        /// <summary>
        /// Marshalled as a pointer to an ANSI string, matching the char* OID field of the native
        /// struct.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public String pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }
}

namespace Styx.CNG
{
    public enum ECNGStatus : uint
    {
        STATUS_SUCCESS = 0x00000000,
        STATUS_INVALID_HANDLE = 0xC0000008,
        STATUS_INVALID_PARAMETER = 0xC000000D,
        STATUS_NOT_FOUND = 0xC0000225,
    }

    public sealed class SafeBCryptAlgorithmHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// true marks the handle as owned, so the runtime calls ReleaseHandle for it.
        /// </summary>
        public SafeBCryptAlgorithmHandle() : base(true) { }

        public static SafeBCryptAlgorithmHandle InvalidHandle
        {
            // Returns a new wrapper each time, with a zero handle, so IsInvalid is true and
            // nothing is ever released for it.
            get { return new SafeBCryptAlgorithmHandle(); }
        }

        protected override bool ReleaseHandle()
        {
            // Reports success only for a zero status; any other code makes ReleaseHandle return
            // false.
            return AllaNex.CNGUnsafe.BCryptCloseAlgorithmProvider(handle, 0) == 0;
        }
    }

    /// <summary>
    /// A hash object handle; it owns the HashObject buffer the hash was created in and frees it
    /// with the handle.
    /// </summary>
    public sealed class SafeBCryptHashHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeBCryptHashHandle() : base(true) { }

        public static SafeBCryptHashHandle InvalidHandle
        {
            get { return new SafeBCryptHashHandle(); }
        }

        public IntPtr HashObject { get; set; }

        protected override bool ReleaseHandle()
        {
            // The hash is destroyed before its object buffer is freed, because the native hash
            // state lives in that buffer.
            bool released = AllaNex.CNGUnsafe.BCryptDestroyHash(handle) == 0;
            if (HashObject != IntPtr.Zero)
            {
                // Freed with FreeCoTaskMem, so whoever sets HashObject must allocate it with
                // AllocCoTaskMem; it is then zeroed so it is not freed twice.
                Marshal.FreeCoTaskMem(HashObject);
                HashObject = IntPtr.Zero;
            }
            return released;
        }
    }

    public sealed class SafeNCryptProvHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeNCryptProvHandle() : base(true) { }

        public static SafeNCryptProvHandle InvalidHandle
        {
            get { return new SafeNCryptProvHandle(); }
        }

        protected override bool ReleaseHandle()
        {
            // Provider and key handles both release through NCryptFreeObject.
            return AllaNex.CNGUnsafe.NCryptFreeObject(handle) == 0;
        }
    }

    public sealed class SafeNCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeNCryptKeyHandle() : base(true) { }

        public static SafeNCryptKeyHandle InvalidHandle
        {
            get { return new SafeNCryptKeyHandle(); }
        }

        protected override bool ReleaseHandle()
        {
            return AllaNex.CNGUnsafe.NCryptFreeObject(handle) == 0;
        }
    }
}

namespace Styx.CNG.Primitives
{
    /// <summary>
    /// CNG property names.
    /// </summary>
    public static class BCrypt
    {
        public const String BCRYPT_OBJECT_LENGTH = "ObjectLength";
        public const String BCRYPT_HASH_LENGTH = "HashDigestLength";
        public const String BCRYPT_SIGNATURE_LENGTH = "SignatureLength";
    }
}
