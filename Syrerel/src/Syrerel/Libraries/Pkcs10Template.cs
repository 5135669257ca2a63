/*
 * Builds a PKCS#10 certificate signing request and returns it as Base64 text of its DER encoding.
 * Generate fills a BinaryNotes object tree with the signature algorithm, the subject names, the
 * public key and the key-usage extensions. It then DER-encodes the request info, signs those bytes
 * and encodes the whole request with the signature attached. The public key is either passed in or
 * created by native code in a key file. The signature comes from a native software signer over the
 * key file, or from a hash sent to a BST card, a CBS card or a BAIK token, chosen by the token
 * type and whether a smart-card handle is given.
 */
using org.bn;
using org.bn.attributes;
using org.bn.types;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnidecodeSharpFork;

namespace Syrerel.Libraries
{
    public class Pkcs10Template
    {
        /// <summary>
        /// Generate calls this with a zero-terminated UTF-8 file name, a 16-byte fingerprint and a
        /// 66-byte output buffer that receives the public key bits.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void generate_keypair(
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbFileName,
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbFingerPrint,
                [Out][MarshalAs(UnmanagedType.LPArray)] byte[] pbPubKeyASN1);
        /// <summary>
        /// Generate passes the whole DER-encoded request info with its length, the selector 13 and
        /// a 32-byte buffer that receives the digest.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hash(
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] data,
                [In] uint dwSize,
                [In] int param,
                [Out][MarshalAs(UnmanagedType.LPArray)] byte[] pbHash);
        /// <summary>
        /// Called only on the software path: takes the key file name, the fingerprint bytes and the
        /// raw data with its length, and fills a 64-byte signature buffer.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sign(
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbFileName,
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbFingerPrint,
                [In][MarshalAs(UnmanagedType.LPArray)] byte[] data,
                [In] uint dwSize,
                [Out][MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature);

        #region StyxLIB API
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_ghash_init();
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_set([In, Out] IntPtr hHashAlg,
                                                  [In] UInt32 sboxID);
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_reset([In, Out] IntPtr hHashAlg);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_data([In, Out] IntPtr hHashAlg,
                                                   [In, Out][MarshalAs(UnmanagedType.LPArray)] byte[] pbMsg,
                                                   [In, Out] UInt32 dwSize);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_finish([In, Out] IntPtr hHashAlg,
                                                     [Out][MarshalAs(UnmanagedType.LPArray)] byte[] pbHashValue);
        #endregion

        #region GOST Signing API
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_gsign_init();
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 styx_gsign_set_params([In, Out] IntPtr hSignAlg,
                                                     [In] UInt32 dwParamSetID);
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 styx_gsign_setpubkey([In, Out] IntPtr hSignAlg,
                                                     [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbVecX,
                                                     [In] UInt32 cbVecX,
                                                     [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbVecY,
                                                     [In] UInt32 cbVecY);
        [DllImport("StyxLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 styx_gsign_setpubkey_be([In, Out] IntPtr hSignAlg,
                                                    [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbVecX,
                                                    [In] UInt32 cbVecX,
                                                    [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbVecY,
                                                    [In] UInt32 cbVecY);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 styx_gsign_vfysign([In] IntPtr hSignAlg,
                                                   [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbDigest,
                                                   [In] UInt32 cbDigest,
                                                   [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
                                                   [In] UInt32 cbSignature);
        [DllImport("StyxLib.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 styx_gsign_vfysign_be([In] IntPtr hSignAlg,
                                                  [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbDigest,
                                                  [In] UInt32 cbDigest,
                                                  [In][MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
                                                  [In] UInt32 cbSignature);
        #endregion

        /// <summary>
        /// pubKey may be null, and then a key pair is generated into filename. scard is used by the
        /// BST and CBS paths and baik only by the BAIK path. tokenType picks the signing path, and
        /// the result is the Base64 of the DER-encoded request.
        /// </summary>
        public static String Generate(
            Subject subject,
            byte[] pubKey,
            GS.SCard.WinSCard scard,
            String tokenType,
            String filename,
            BAIKToken.BAIKTokenBase baik)
        {
            // Top-level request: Node2 receives the signature algorithm, Node1 the request info
            // and SignatureBits the 64-byte signature, set in that order below.
            var csr = new Pkcs10();

            var csrSignatureAlg = new Pkcs10.SignatureAlgSeq();
            if (tokenType == "CBS")
            {
                csrSignatureAlg.SignatureOids = new ObjectIdentifier("1.2.860.3.15.1.1.2.2.2.2");
            }
            else
            {
                csrSignatureAlg.SignatureOids = new ObjectIdentifier("1.2.860.3.15.1.1.2.2.2.2");
            }
            csr.Node2 = csrSignatureAlg;

            var csrInfo = new Pkcs10.CertificationRequestInfo();

            //subject
            var csrSubject = new Attributes();
            // Each subject field lives in its own set wrapper whose Node1 holds the value, so the
            // wrappers must exist before the values are assigned below.
            csrSubject.Node1 = new Attributes.CommonSet();
            csrSubject.Node3 = new Attributes.StreetSet();
            csrSubject.Node4 = new Attributes.LocalitySet();
            csrSubject.Node5 = new Attributes.StateSet();
            csrSubject.Node6 = new Attributes.CountrySet();
            csrSubject.Node7 = new Attributes.EmailSet();
            csrSubject.Node8 = new Attributes.OrganisationSet();
            csrSubject.Node9 = new Attributes.OrganisationUnitSet();
            csrSubject.Node10 = new Attributes.uzINNSet();
            csrSubject.Node11 = new Attributes.uzPINFLSet();


            // Free-text fields are transliterated to ASCII with Unidecode; country, email, uzINN
            // and uzPINFL are copied as given.
            csrSubject.Node1.Node1 = new Attributes.CommonName(Unidecoder.Unidecode(subject.commonName));
            csrSubject.Node3.Node1 = new Attributes.StreetName(Unidecoder.Unidecode(subject.street));
            csrSubject.Node4.Node1 = new Attributes.LocalityName(Unidecoder.Unidecode(subject.locality));
            csrSubject.Node5.Node1 = new Attributes.StateName(Unidecoder.Unidecode(subject.state));
            csrSubject.Node6.Node1 = new Attributes.CountryName(subject.country);
            csrSubject.Node7.Node1 = new Attributes.EmailName(subject.email);
            csrSubject.Node8.Node1 = new Attributes.OrganisationName(Unidecoder.Unidecode(subject.organisation));
            csrSubject.Node9.Node1 = new Attributes.OrganisationUnitName(Unidecoder.Unidecode(subject.organisationUnit));

            csrSubject.Node10.Node1 = new Attributes.uzINNName(subject.uzINN);
            csrSubject.Node11.Node1 = new Attributes.uzPINFLName(subject.uzPINFL);

            

            //SubjectPublicKeyInfo 
            Pkcs10.PublicKey PublicKey = null;

            if (tokenType == "CBS")
            {
                // The key's algorithm node holds an empty Seq; the key bits are attached once the
                // key source is known.
                PublicKey = new Pkcs10.PublicKey();
                Pkcs10.PublicKey.Alg PublicKey_Node = new Pkcs10.PublicKey.Alg();
                Pkcs10.PublicKey.Alg.Seq seq = new Pkcs10.PublicKey.Alg.Seq();
                PublicKey_Node.Node1 = seq;
                PublicKey.Node1 = PublicKey_Node;
            }
            else
            {
                PublicKey = new Pkcs10.PublicKey();
                Pkcs10.PublicKey.Alg PublicKey_Node = new Pkcs10.PublicKey.Alg();
                Pkcs10.PublicKey.Alg.Seq seq = new Pkcs10.PublicKey.Alg.Seq();
                PublicKey_Node.Node1 = seq;
                PublicKey.Node1 = PublicKey_Node;

            }

            // Holds the public key bits from either source; both branches leave bs.Value set
            // before it is attached to PublicKey.
            BitString bs = new BitString();
            if (pubKey == null)
            {
                #region CREATE PUBLIC KEY
                // The key file's protection key comes from the KeyFileFingerPrint setting.
                String fingerPrint = Helpers.KeyFileFingerPrint();
                byte[] bFingerPrint = new byte[16];
                // Array.Copy throws if the decoded fingerprint is shorter than 16 bytes; any bytes
                // past the first 16 are dropped.
                Array.Copy(Helpers.HexToByteArray(fingerPrint), bFingerPrint, 16);
                byte[] publickey_asn1 = new byte[66];

                // The file name goes to native code as zero-terminated UTF-8 bytes.
                // The call returns nothing, so a failure here cannot be seen from managed code.
                generate_keypair(System.Text.Encoding.UTF8.GetBytes(filename + "\0"), bFingerPrint, publickey_asn1);
                bs.Value = publickey_asn1;

                #endregion
            }
            else
            {
                bs.Value = pubKey;
            }

            if (tokenType == "CBS")
            {
                PublicKey.PublicKeyBits = bs;
            }
            else
            {
                PublicKey.PublicKeyBits = bs;
            }
            

            //Extension
            Pkcs10.Extension extensions = new Pkcs10.Extension();
            // Extension tree: extensions, then Seq, then Set, then Seq2, whose two children are
            // the key usage and extended key usage nodes with their default contents.
            Pkcs10.Extension.Seq extension = new Pkcs10.Extension.Seq();
            Pkcs10.Extension.Set extensionSetNode = new Pkcs10.Extension.Set();
            Pkcs10.Extension.Set.Seq2 extensionSeq2 = new Pkcs10.Extension.Set.Seq2();
            Pkcs10.Extension.Set.Seq2.KeyUsage extensionKeyUsage = new Pkcs10.Extension.Set.Seq2.KeyUsage();
            Pkcs10.Extension.Set.Seq2.ExtKeyUsage extensionExtKeyUsage = new Pkcs10.Extension.Set.Seq2.ExtKeyUsage();
            extensionSeq2.Node1 = extensionKeyUsage;
            extensionSeq2.Node2 = extensionExtKeyUsage;
            extensionSetNode.Node1 = extensionSeq2;
            extension.Node1 = extensionSetNode;
            extensions.Node1 = extension;

            csrInfo.AttributeNode = csrSubject;
            csrInfo.ExtensionNode = extensions;
            if (tokenType == "CBS")
                csrInfo.PublicKeyNode = PublicKey;
            else
                csrInfo.PublicKeyNode = PublicKey;
            // The info must be complete before the first encode, because the signature is computed
            // over exactly those DER bytes.
            csr.Node1 = csrInfo;

            // The same DER encoder is used twice: first for the info to be signed, then for the
            // complete request.
            IEncoder encoder = CoderFactory.getInstance().newEncoder("DER");
            MemoryStream outputStream = new MemoryStream();
            encoder.encode(csrInfo, outputStream);

            // ks is the byte length of the encoded info; each signing path below hashes or signs
            // these ks bytes.
            int ks = outputStream.ToArray().Length;
            // Every signing path writes its 64-byte result into signature; the hardware paths
            // first reduce the info to a 32-byte digest.
            byte[] signature = new byte[64];
            byte[] digest = new byte[32];
            // With no card handle and a type other than BAIK, the file-based software signer is
            // used; otherwise tokenType picks BST, CBS or BAIK, and BAIK uses the baik object even
            // when scard is null.
            if (scard == null && tokenType != "BAIK")
            {
                // The software signer takes the full encoded info, not a digest, and signs with
                // the key in the file, opened with the same key it was stored under.
                sign(System.Text.Encoding.UTF8.GetBytes(filename + "\0"), Helpers.HexToByteArray(Helpers.KeyFileFingerPrint()), outputStream.ToArray(), (uint)ks, signature);
            }
            else
            {
                if (tokenType == "BST")
                {
                    try
                    {
                        hash(outputStream.ToArray(), (uint)ks, 13, digest);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    byte[] respbuf = new byte[128];
                    int resplen = respbuf.Length;
                    int pos = 5;
                    // First APDU: 5 header bytes plus the 32-byte digest, 37 bytes in all; the
                    // fifth byte 0x20 is 32, the length of the data that follows.
                    byte[] cmd = new byte[digest.Length + pos];
                    Helpers.SetBytes(0x00, cmd, 0);
                    Helpers.SetBytes(0x06, cmd, 1);
                    Helpers.SetBytes(0x00, cmd, 2);
                    Helpers.SetBytes(0x00, cmd, 3);
                    Helpers.SetBytes(0x20, cmd, 4);

                    int i = 0;
                    // Copies the digest into cmd[5..36]: j=5 gets digest[0] and j=36 gets
                    // digest[31].
                    for (int j = pos; j < digest.Length + pos; j++)
                    {
                        Buffer.SetByte(cmd, j, digest[i]);
                        i++;
                    }
                    // Transmit updates resplen through ref; CheckCardReply is told to expect 0
                    // data bytes from this first step.
                    scard.Transmit(cmd, cmd.Length, respbuf, ref resplen);
                    Helpers.CheckCardReply(respbuf, resplen, 0);

                    // The second APDU sends no data and asks for Le=0x40, so the card returns the
                    // 64-byte signature. Its reply must end in status 90 00.
                    respbuf = new byte[128];
                    // resplen is reset because the previous Transmit overwrote it with the first
                    // reply's length.
                    resplen = respbuf.Length;
                    cmd = new byte[] { 0x00, 0x07, 0x00, 0x00, 0x00, 0x00, 0x40 };
                    scard.Transmit(cmd, cmd.Length, respbuf, ref resplen);
                    Helpers.CheckCardReply(respbuf, resplen, 64);

                    Array.Copy(respbuf, 0, signature, 0, 64);
                }
                else if (tokenType == "CBS")
                {
                    hash(outputStream.ToArray(), (uint)ks, 13, digest);
                    // The card receives the digest with its byte order reversed, last hash byte
                    // first.
                    Array.Reverse(digest);
                    StringBuilder sb = new StringBuilder(digest.Length * 2);
                    foreach (byte b in digest) sb.AppendFormat("{0:x2}", b);
                    String hashHex = sb.ToString();
                    byte[] respbuf = new byte[128];
                    int resplen = respbuf.Length;
                    int pos = 5;
                    // Single APDU of 37 bytes: a 5-byte header whose length byte is 0x20 (32),
                    // then the reversed digest; the reply itself must carry the 64-byte signature.
                    byte[] cmd = new byte[digest.Length + pos];
                    Helpers.SetBytes(0x80, cmd, 0);
                    Helpers.SetBytes(0x03, cmd, 1);
                    Helpers.SetBytes(0x00, cmd, 2);
                    Helpers.SetBytes(0x00, cmd, 3);
                    Helpers.SetBytes(0x20, cmd, 4);
                    int i = 0;
                    for (int j = pos; j < digest.Length + pos; j++)
                    {
                        Buffer.SetByte(cmd, j, digest[i]);
                        i++;
                    }

                    scard.Transmit(cmd, cmd.Length, respbuf, ref resplen);
                    Helpers.CheckCardReply(respbuf, resplen, 64);
                    Array.Copy(respbuf, 0, signature, 0, 64);
                }
                else if (tokenType == "BAIK")
                {
                    hash(outputStream.ToArray(), (uint)ks, 13, digest);
                    // GenerateSignature returns hex strings; elements 0 and 1 must each decode to
                    // at least 32 bytes.
                    String[] respbuf = baik.GenerateSignature(digest);
                    // Signature layout: element 1 fills bytes 0 to 31 and element 0 fills bytes 32
                    // to 63.
                    Array.Copy(Helpers.HexToByteArray(respbuf[1]), signature, 32);
                    Array.Copy(Helpers.HexToByteArray(respbuf[0]), 0, signature, 32, 32);
                }
            }
            // Signature data
            csr.SignatureBits = new BitString(signature, 0);


            //call encode into output stream
            MemoryStream output = new MemoryStream();
            // The second encode covers the whole request: info, signature algorithm and signature.
            encoder.encode(csr, output);

            return Convert.ToBase64String(output.ToArray());
        }
    }
}
