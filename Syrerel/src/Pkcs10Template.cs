/*
 * Builds an ASN.1 certification request from a subject's name fields, a public key and a key-usage
 * extension, signs it, and returns the whole request as Base64 of its DER encoding. When no public
 * key is passed in, a native routine creates a key pair in a file protected by a 16-byte
 * fingerprint and supplies a 66-byte public key. The request info is DER-encoded once, and those
 * exact bytes are signed. Depending on the caller, the signing is done by the native key-file
 * routine, by smart-card commands, or by a BAIK token object, the last two working on a 32-byte
 * digest. The resulting 64-byte signature is then stored in the request, and the full structure is
 * encoded again to produce the returned string.
 */
using BAIKToken;
using Syrerel.Libraries;
using GS.SCard;
using Helpers = Syrerel.Libraries.Helpers;
using org.bn;
using org.bn.attributes;
using org.bn.coders;
using org.bn.types;
using Pkcs10 = Syrerel.Libraries.Pkcs10;
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using UnidecodeSharpFork;

public class Pkcs10Template
{

    /// <summary>
    /// Generate passes a null-terminated file name, a 16-byte fingerprint and a 66-byte buffer that
    /// the routine fills with the public key.
    /// </summary>
    [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static void generate_keypair([In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 0)] byte[] pbFileName,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 0)] byte[] pbFingerPrint,
            [Out, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 0)] byte[] pbPubKeyASN1);

    /// <summary>
    /// Every call in Generate passes 13 as param and a 32-byte buffer as pbHash, so the digest is
    /// expected to fit in 32 bytes.
    /// </summary>
    [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static void hash([In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 1)] byte[] data,
        UInt32 dwSize,
        int param,
        [Out, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbHash);

    /// <summary>
    /// Generate passes the null-terminated key-file name, the 16-byte fingerprint and the DER bytes
    /// with their length, and the routine writes into a 64-byte signature buffer.
    /// </summary>
    [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static void sign(
        [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 0)] byte[] pbFileName,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 0)] byte[] pbFingerPrint,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] data,
        UInt32 dwSize,
        [Out, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 4)] byte[] pbSignature);

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static System.IntPtr styx_ghash_init();

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static void styx_ghash_set([In, Out] System.IntPtr hHashAlg, [In] UInt32 sboxID);

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static void styx_ghash_reset([In, Out] System.IntPtr hHashAlg);

    /// <summary>
    /// This entry has no CallingConvention, so the DllImport default (Winapi) applies here, unlike
    /// the Cdecl entries around it.
    /// </summary>
    [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
    extern static void styx_ghash_data([In, Out] System.IntPtr hHashAlg,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbMsg,
        [In, Out] UInt32 dwSize);

    [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
    extern static void styx_ghash_finish([In, Out] System.IntPtr hHashAlg,
            [Out, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 1)] byte[] pbHashValue);

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static IntPtr styx_gsign_init();

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static uint styx_gsign_set_params([In, Out] IntPtr hSignAlg, [In] uint dwParamSetID);

    [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static uint styx_gsign_setpubkey([In, Out] IntPtr hSignAlg,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbVecX, [In] uint cbVecX,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 4)] byte[] pbVecY, [In] uint cbVecY);

    [DllImport("StyxLib.dll", CallingConvention = CallingConvention.Cdecl)]
    extern static uint styx_gsign_setpubkey_be([In, Out] IntPtr hSignAlg,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbVecX, [In] uint cbVecX,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 4)] byte[] pbVecY, [In] uint cbVecY);

    [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
    extern static uint styx_gsign_vfysign([In] IntPtr hSignAlg,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbDigest, [In] uint cbDigest,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 4)] byte[] pbSignature, [In] uint cbSignature);

    [DllImport("StyxLib.dll", CharSet = CharSet.Unicode)]
    extern static uint styx_gsign_vfysign_be([In] IntPtr hSignAlg,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 2)] byte[] pbDigest, [In] uint cbDigest,
            [In, MarshalAs(UnmanagedType.LPArray,
                SizeParamIndex = 4)] byte[] pbSignature, [In] uint cbSignature);

    /// <summary>
    /// A null pubKey makes the key be generated into filename. scard set to null with any tokenType
    /// other than BAIK selects key-file signing, and baik is read only in the BAIK case. The result
    /// is Base64 with no PEM header lines.
    /// </summary>
    public static string Generate(Subject subject, byte[] pubKey, WinSCard scard, string tokenType, string filename, BAIKTokenBase baik)
    {
        Pkcs10 Request = new Pkcs10();
        Pkcs10.SignatureAlgSeq SignatureAlg = new Pkcs10.SignatureAlgSeq();

        if (tokenType == "CBS")
        {
            SignatureAlg.SignatureOids = new ObjectIdentifier("1.2.860.3.15.1.1.2.2.2.2");
        }
        else
        {
            SignatureAlg.SignatureOids = new ObjectIdentifier("1.2.860.3.15.1.1.2.2.2.2");
        }

        Request.Node2 = SignatureAlg;

        Pkcs10.CertificationRequestInfo cr = new Pkcs10.CertificationRequestInfo();

        Attributes Attributes_ = new Attributes();
        Attributes_.Node1 = new Attributes.CommonSet();
        Attributes_.Node3 = new Attributes.StreetSet();
        Attributes_.Node4 = new Attributes.LocalitySet();
        Attributes_.Node5 = new Attributes.StateSet();
        Attributes_.Node6 = new Attributes.CountrySet();
        Attributes_.Node7 = new Attributes.EmailSet();
        Attributes_.Node8 = new Attributes.OrganisationSet();
        Attributes_.Node9 = new Attributes.OrganisationUnitSet();
        Attributes_.Node10 = new Attributes.uzINNSet();
        Attributes_.Node11 = new Attributes.uzPINFLSet();
       
        // Unidecode transliterates these fields to ASCII, while country, email, uzINN and uzPINFL
        // are stored exactly as given.
        Attributes_.Node1.Node1 = new Attributes.CommonName(subject.commonName.Unidecode());
        Attributes_.Node3.Node1 = new Attributes.StreetName(subject.street.Unidecode());
        Attributes_.Node4.Node1 = new Attributes.LocalityName(subject.locality.Unidecode());
        Attributes_.Node5.Node1 = new Attributes.StateName(subject.state.Unidecode());
        Attributes_.Node6.Node1 = new Attributes.CountryName(subject.country);
        Attributes_.Node7.Node1 = new Attributes.EmailName(subject.email);
        Attributes_.Node8.Node1 = new Attributes.OrganisationName(subject.organisation.Unidecode());
        Attributes_.Node9.Node1 = new Attributes.OrganisationUnitName(subject.organisationUnit.Unidecode());
        Attributes_.Node10.Node1 = new Attributes.uzINNName(subject.uzINN);
        Attributes_.Node11.Node1 = new Attributes.uzPINFLName(subject.uzPINFL);

        Pkcs10.PublicKey subjectPublicKeyInfo = null;

        if (tokenType == "CBS")
        {
            subjectPublicKeyInfo = new Pkcs10.PublicKey();
            Pkcs10.PublicKey.Alg alg = new Pkcs10.PublicKey.Alg();
            var pk = new Pkcs10.PublicKey.Alg.Seq();
            alg.Node1 = pk;
            subjectPublicKeyInfo.Node1 = alg;
        }
        else
        {
            subjectPublicKeyInfo = new Pkcs10.PublicKey();
            Pkcs10.PublicKey.Alg alg = new Pkcs10.PublicKey.Alg();
            var pk = new Pkcs10.PublicKey.Alg.Seq();
            alg.Node1 = pk;
            subjectPublicKeyInfo.Node1 = alg;
        }

        org.bn.types.BitString publicKeyBits = new org.bn.types.BitString();

        // A generated key and a passed-in key both end up in publicKeyBits, and the X and Y
        // slicing near the end reads from it in either case.
        if (pubKey == null)
        {

            // The key file's protection key comes from the KeyFileFingerPrint setting.
            string fingerPrint = Helpers.KeyFileFingerPrint();
            byte[] bFingerPrint = new byte[16];
            // If the converted fingerprint holds fewer than 16 bytes, Array.Copy throws; any bytes
            // past the 16th are dropped.
            Array.Copy(Helpers.HexToByteArray(fingerPrint), bFingerPrint, 16);
            byte[] bPubKey = new byte[66];

            // The trailing "\0" gives the native code a C-style terminated string.
            generate_keypair(Encoding.UTF8.GetBytes(filename + "\0"), bFingerPrint, bPubKey);
            publicKeyBits.Value = bPubKey;


        }
        else
        {
            publicKeyBits.Value = pubKey;
        }

        if (tokenType == "CBS")
        {
            subjectPublicKeyInfo.PublicKeyBits = publicKeyBits;
        }
        else
        {
            subjectPublicKeyInfo.PublicKeyBits = publicKeyBits;
        }

        // KeyUsage and ExtKeyUsage are left at their default-constructed values and are nested as
        // extension, then sequence, then set, then sequence.
        Pkcs10.Extension extension = new Pkcs10.Extension();
        Pkcs10.Extension.Seq seq2 = new Pkcs10.Extension.Seq();
        Pkcs10.Extension.Set set2 = new Pkcs10.Extension.Set();
        Pkcs10.Extension.Set.Seq2 seq3 = new Pkcs10.Extension.Set.Seq2();
        Pkcs10.Extension.Set.Seq2.KeyUsage keyUsage = new Pkcs10.Extension.Set.Seq2.KeyUsage();
        Pkcs10.Extension.Set.Seq2.ExtKeyUsage extKeyUsage = new Pkcs10.Extension.Set.Seq2.ExtKeyUsage();

        seq3.Node1 = keyUsage;
        seq3.Node2 = extKeyUsage;
        set2.Node1 = seq3;
        seq2.Node1 = set2;
        extension.Node1 = seq2;



        cr.AttributeNode = Attributes_;
        cr.ExtensionNode = extension;


        if (tokenType == "CBS")
        {
            cr.PublicKeyNode = subjectPublicKeyInfo;
        }
        else
        {
            cr.PublicKeyNode = subjectPublicKeyInfo;
        }

        Request.Node1 = cr;

        // The same DER encoder serves both for the bytes that get signed and for the final
        // request.
        var encoder = CoderFactory.getInstance().newEncoder("DER");
        var toBeSigned = new MemoryStream();

        // Only cr is encoded here, and these bytes are what gets hashed or signed. Any change made
        // to cr after this point would not be covered by the signature.
        encoder.encode(cr, toBeSigned);

        // MemoryStream.ToArray returns a new copy on each call, so each of the later ToArray calls
        // passes the same content.
        var length = toBeSigned.ToArray().Length;
        byte[] signature = new byte[64];
        byte[] digest = new byte[32];

        // For example, scard null with tokenType "BST" signs through the key file, while tokenType
        // "BAIK" always takes the switch, even when scard is null.
        if (scard == null && tokenType != "BAIK")
        {
                String fingerprint = Helpers.KeyFileFingerPrint();
                byte[] bFingerPrint = new byte[16];
                Array.Copy(Helpers.HexToByteArray(fingerprint), bFingerPrint, 16);
                sign(Encoding.UTF8.GetBytes(filename + "\0"), bFingerPrint, toBeSigned.ToArray(), (uint)length, signature);
        }
        else
        {

            switch (tokenType)
            {
                case "BST":
                    try
                    {
                        hash(toBeSigned.ToArray(), (uint)length, 13, digest);
                    }
                    catch (Exception bstEx)
                    {
                        throw;
                    }

                    // The command is 5 header bytes followed by the 32-byte digest, 37 bytes in
                    // all. Header byte 4 is 32, matching the digest length. Replies go into a
                    // 128-byte buffer, and finLen1 passes its capacity and receives the reply
                    // length.
                    byte[] vAllaNex = new byte[128];
                    int finLen1 = vAllaNex.Length;
                    int cmdOffset = 5;
                    byte[] vAllaNex2;
                    vAllaNex2 = new byte[digest.Length + cmdOffset];
                    Helpers.SetBytes(0x00, vAllaNex2, 0);
                    Helpers.SetBytes(0x06, vAllaNex2, 1);
                    Helpers.SetBytes(0x00, vAllaNex2, 2);
                    Helpers.SetBytes(0x00, vAllaNex2, 3);
                    Helpers.SetBytes(32, vAllaNex2, 4);
                    int digestIndex = 0;
                    // This copies digest[0..31] into positions 5 to 36 of the command.
                    for (int i = cmdOffset; i < digest.Length + cmdOffset; i++)
                    {
                        Buffer.SetByte(vAllaNex2, i, digest[digestIndex]);
                        digestIndex++;
                    }

                    // The reply to this first command must be status 90 00. The buffer is
                    // replaced right after, and only the second exchange supplies the signature.
                    scard.Transmit(vAllaNex2, vAllaNex2.Length, vAllaNex, ref finLen1);
                    Helpers.CheckCardReply(vAllaNex, finLen1, 0);

                    vAllaNex = new byte[128];
                    finLen1 = vAllaNex.Length;
                    // The last byte, 64, asks for 64 bytes back, and those 64 bytes are copied
                    // into signature once the reply is checked to hold them and status 90 00.
                    byte[] vAllaNex3 = { 0, 7, 0, 0, 0, 0, 64 };
                    scard.Transmit(vAllaNex3, vAllaNex3.Length, vAllaNex, ref finLen1);
                    Helpers.CheckCardReply(vAllaNex, finLen1, 64);
                    Array.Copy(vAllaNex, 0, signature, 0, 64);
                    break;

                case "CBS":
                    hash(toBeSigned.ToArray(), (uint)length, 13, digest);

                    byte[] ba = digest;
                    // Array.Reverse works on digest in place, because ba is the same array. The
                    // card therefore receives the digest in reversed byte order, and hashHex only
                    // holds its hex form.
                    Array.Reverse(ba);
                    StringBuilder hash_str = new StringBuilder(ba.Length * 2);
                    foreach (byte b in ba)
                        hash_str.AppendFormat("{0:x2}", b);
                    var hashHex = hash_str.ToString();

                    // The layout matches the BST command (5 header bytes, a length byte of 32,
                    // then 32 digest bytes), but the header starts with 0x80 0x03 and the digest
                    // bytes are in reversed order.
                    byte[] vAllaNex1 = new byte[128];
                    int finLen2 = vAllaNex1.Length;
                    int cmdOffset1 = 5;
                    byte[] vAllaNex4;
                    vAllaNex4 = new byte[digest.Length + cmdOffset1];
                    Helpers.SetBytes(0x80, vAllaNex4, 0);
                    Helpers.SetBytes(0x03, vAllaNex4, 1);
                    Helpers.SetBytes(0x00, vAllaNex4, 2);
                    Helpers.SetBytes(0x00, vAllaNex4, 3);
                    Helpers.SetBytes(32, vAllaNex4, 4);
                    int digestIndex1 = 0;
                    for (int i = cmdOffset1; i < digest.Length + cmdOffset1; i++)
                    {
                        Buffer.SetByte(vAllaNex4, i, digest[digestIndex1]);
                        digestIndex1++;
                    }

                    // The signature is taken from this single reply, once it is checked to hold
                    // 64 bytes and status 90 00.
                    scard.Transmit(vAllaNex4, vAllaNex4.Length, vAllaNex1, ref finLen2);
                    Helpers.CheckCardReply(vAllaNex1, finLen2, 64);
                    Array.Copy(vAllaNex1, 0, signature, 0, 64);

                    break;

                case "BAIK":
                    hash(toBeSigned.ToArray(), (uint)length, 13, digest);
                    // GenerateSignature is given the 32-byte digest and returns hex strings, and
                    // the next two lines read entries 0 and 1 from them.
                    var s = baik.GenerateSignature(digest);

                    // The signature holds s[1] in bytes 0 to 31 and s[0] in bytes 32 to 63. Each
                    // hex string must decode to at least 32 bytes, or Array.Copy throws.
                    Array.Copy(Helpers.HexToByteArray(s[1]), signature, 32);
                    Array.Copy(Helpers.HexToByteArray(s[0]), 0, signature, 32, 32);

                    break;
            }
        }

        // This call overwrites digest with the hash of the same DER bytes. That also replaces the
        // reversed order left by the CBS case.
        hash(toBeSigned.ToArray(), (uint)length, 13, digest);

        IntPtr hAlg = IntPtr.Zero;
        byte[] X = new byte[32];
        byte[] Y = new byte[32];

        // For a 66-byte key, X takes bytes 2 to 33 and Y takes bytes 34 to 65. A key shorter than
        // 66 bytes makes Array.Copy throw here.
        Array.Copy(publicKeyBits.Value, 2, X, 0, 32);
        Array.Copy(publicKeyBits.Value, 34, Y, 0, 32);

        // The 64 signature bytes, from whichever path produced them, are stored in the request
        // next to the request info and the algorithm set earlier.
        Request.SignatureBits = new org.bn.types.BitString(signature, 0);
        var toBeEncoded = new MemoryStream();
        // Request, which holds the request info, the algorithm and the signature, is encoded as a
        // whole with the same DER encoder.
        encoder.encode(Request, toBeEncoded);

        return Convert.ToBase64String(toBeEncoded.ToArray());
    }
}
