/*
 * Builds a DER-encoded signed-data structure around a message and returns its bytes, and
 * separately checks a 64-byte signature against one fixed public key. Generate fills a tree of
 * Pkcs7 nodes with the issuer name and serial, a signing time, a content-type attribute and a
 * 32-byte native hash of the message, and wraps the message in hand-built tag and length headers.
 * It then DER-encodes the attribute node, retags it as a SET and hashes it again. A smart card, a
 * BAIK token or a key file signs that result, chosen by tokenType and whether a card is given.
 * Finally the whole tree is encoded with a zero-filled certificate field, which the certificate
 * bytes overwrite afterwards.
 */
using Syrerel.Libraries.gost;
using GS;
using GS.SCard;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Syrerel.Libraries
{
    public class Pkcs7Template
    {
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hash([In, MarshalAs(UnmanagedType.LPArray)] byte[] data, [In] uint dwSize, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbHash);
        /// <summary>
        /// sign receives a null-terminated UTF-8 file name, a key fingerprint, the bytes to sign
        /// with their length, and a 64-byte output buffer that it fills.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sign([In, MarshalAs(UnmanagedType.LPArray)] byte[] pbFileName, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbFingerPrint, [In, MarshalAs(UnmanagedType.LPArray)] byte[] data, [In] uint dwSize, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature);
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void generate_keypair([In, MarshalAs(UnmanagedType.LPArray)] byte[] pbFileName, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbPubKeyASN1);

        /// <summary>
        /// The hash API is handle based: init returns the state, set selects a table by ID, reset
        /// clears it, data absorbs a buffer and finish writes the digest into a 32-byte caller
        /// buffer. Both methods below call them in that order.
        /// </summary>
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_ghash_init();
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_set([In, Out] IntPtr hHashAlg, [In] uint sboxID);
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_reset([In, Out] IntPtr hHashAlg);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_data([In, Out] IntPtr hHashAlg, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbMsg, [In, Out] uint dwSize);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_finish([In, Out] IntPtr hHashAlg, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbHashValue);

        /// <summary>
        /// The signature API follows the same handle pattern: init, a parameter set, the public key
        /// as separate X and Y coordinate buffers, then vfysign with a digest and a signature.
        /// </summary>
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_gsign_init();
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint styx_gsign_set_params([In, Out] IntPtr hSignAlg, [In] uint dwParamSetID);
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint styx_gsign_setpubkey([In, Out] IntPtr hSignAlg, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbVecX, [In] uint cbVecX, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbVecY, [In] uint cbVecY);
        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern uint styx_gsign_vfysign([In] IntPtr hSignAlg, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbDigest, [In] uint cbDigest, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature, [In] uint cbSignature);

        
        
        /// <summary>
        /// Returns the encoded structure. With a card, BST or CBS sends APDUs. Without a card, BAIK
        /// uses baik and any other type signs with the key file named by filename. message is
        /// embedded unchanged, and cert supplies the issuer name, the serial and the certificate
        /// bytes.
        /// </summary>
        public static Byte[] Generate(Byte[] message, AllaNex.X509Certificates.X509Certificate2 cert, WinSCard scard, String tokenType, String filename, BAIKToken.BAIKTokenBase baik)
        {
            // All nodes are created up front and wired together below. Nothing is encoded until
            // the attribute node is complete.
            Pkcs7 DescriptorNode = new Pkcs7();
            Pkcs7.Main.Seq.DataSeq DataSeqNode = new Pkcs7.Main.Seq.DataSeq();
            Pkcs7.Main.Seq.CertChainTag CertChainTag = new Pkcs7.Main.Seq.CertChainTag();
            Pkcs7.SignerInfo SignerInfoNode = new Pkcs7.SignerInfo();
            Pkcs7.SignerInfo.Seq SeqTagNode = new Pkcs7.SignerInfo.Seq();
            Pkcs7.SignerInfo.IssuerSeq IssuerSeqNode = new Pkcs7.SignerInfo.IssuerSeq();
            Pkcs7.SignerInfo.DigestTag DigestTagNode = new Pkcs7.SignerInfo.DigestTag();
            Pkcs7.SignerInfo.SignatureSeq SignatureSeqNode = new Pkcs7.SignerInfo.SignatureSeq();
            Pkcs7.SignerInfo.IssuerSeq.Seq IssuerSeqElementNode = new Pkcs7.SignerInfo.IssuerSeq.Seq();
            Pkcs7.SignerInfo.DigestTag.ContentType DigestTagElement1Node = new Pkcs7.SignerInfo.DigestTag.ContentType();
            Pkcs7.SignerInfo.DigestTag.SigningTime DigestTagElement2Node = new Pkcs7.SignerInfo.DigestTag.SigningTime();
            Pkcs7.SignerInfo.DigestTag.SigningTime.Set SigningSetNode = new Pkcs7.SignerInfo.DigestTag.SigningTime.Set();
            Pkcs7.SignerInfo.DigestTag.MessageDigest DigestTagElement3Node = new Pkcs7.SignerInfo.DigestTag.MessageDigest();
            Pkcs7.SignerInfo.DigestTag.MessageDigest.Set MessageDigestSetNode = new Pkcs7.SignerInfo.DigestTag.MessageDigest.Set();

            IssuerSeqElementNode.Node1 = new Attributes.CommonSet();
            // Takes the issuer's common name, whatever other attributes the issuer name holds.
            IssuerSeqElementNode.Node1.Node1 = new Attributes.CommonName(cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true));
            IssuerSeqNode.Node1 = IssuerSeqElementNode;

            // Adds an INTEGER tag and a length byte in front of the hex serial: 32 hex chars give
            // 16 bytes (0x10), 16 give 8, 8 give 4. Any other length gets its own byte count.
            if (cert.SerialNumber.Length == 32)
            {
                IssuerSeqNode.CertSerial = Helpers.HexToByteArray("0210" + cert.SerialNumber);
            }
            else if (cert.SerialNumber.Length == 16)
            {
                IssuerSeqNode.CertSerial = Helpers.HexToByteArray("0208" + cert.SerialNumber);
            }
            else if (cert.SerialNumber.Length == 8)
            {
                IssuerSeqNode.CertSerial = Helpers.HexToByteArray("0204" + cert.SerialNumber);
            }
            else
            {
                IssuerSeqNode.CertSerial = Helpers.HexToByteArray("02" + (cert.SerialNumber.Length / 2).ToString("X2") + cert.SerialNumber);
            }

            // SeqTagNode takes, in Node1 to Node4 order, the issuer and serial, a default
            // IssuerDigestSeq, the attribute node and the signature-algorithm node. Its Signature
            // is set last.
            SeqTagNode.Node1 = IssuerSeqNode;
            SeqTagNode.Node2 = new Pkcs7.SignerInfo.IssuerDigestSeq();

            DigestTagElement1Node.Node1 = new Pkcs7.SignerInfo.DigestTag.ContentType.Set();
            DigestTagNode.Node1 = DigestTagElement1Node;

            // The signing time comes from the UTC clock with a two-digit year down to seconds,
            // followed by a literal Z.
            SigningSetNode.Time = DateTime.UtcNow.ToString("yyMMddHHmmssZ");
            DigestTagElement2Node.Node1 = SigningSetNode;
            DigestTagNode.Node2 = DigestTagElement2Node;

            // The main sequence holds, as Node1 to Node4, the digest set, the data node, the
            // certificate node and the signer info. Node2 to Node4 are filled in further down.
            DescriptorNode.MainNode = new Pkcs7.Main();
            DescriptorNode.MainNode.Node1 = new Pkcs7.Main.Seq();
            DescriptorNode.MainNode.Node1.Node1 = new Pkcs7.Main.Seq.DigestSet();
            DescriptorNode.MainNode.Node1.Node1.Node1 = new Pkcs7.Main.Seq.DigestSet.DigestSeq();



            byte[] data = message;
            byte[] ao_id = null;
            byte[] length = null;


            MemoryStream ms = new MemoryStream(0);
            // GetBytes gives four bytes in machine order, and reversing them on little-endian
            // hardware makes them big-endian, so index 3 is the lowest byte. For 300 bytes the
            // array is 00 00 01 2C and the header becomes 04 82 01 2C.
            byte[] baData_Length = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(baData_Length);

            // Hand-builds the OCTET STRING header. Under 128 bytes it uses the short form, 128 to
            // 255 uses 0x81 and one length byte, and 256 to 65535 uses 0x82 and two big-endian
            // bytes. Above 65535 it uses 0x83 or 0x84 and three or four bytes.
            if (data.Length > 127 && data.Length <= 255)
            {
                length = new byte[] { 0x04, 0x81, (Byte)data.Length };
            }
            else if (data.Length > 255 && data.Length <= 65535)
            {
                length = new byte[] { 0x04, 0x82, baData_Length[2], baData_Length[3] };
            }
            else if (data.Length > 65535 && data.Length <= 16777215)
            {
                length = new byte[] { 0x04, 0x83, baData_Length[1], baData_Length[2], baData_Length[3] };
            }
            else if (data.Length > 16777215)
            {
                length = new byte[] { 0x04, 0x84, baData_Length[0], baData_Length[1], baData_Length[2], baData_Length[3] };
            }
            else
            {
                length = new byte[] { 0x04, (Byte)data.Length };
            }

            // The outer length also counts the octet header. A 200-byte message has the 3-byte
            // header 04 81 C8, so ao_idLen is 203 and the wrapper is A0 81 CB.
            int ao_idLen = data.Length + length.Length;
            byte[] baAo_IdLen = BitConverter.GetBytes(ao_idLen);
            if (BitConverter.IsLittleEndian) Array.Reverse(baAo_IdLen);

            // The [0] wrapper length covers the octet header plus the data, and the thresholds
            // test that sum. For example, a 100-byte message gives A0 66 04 64 followed by the
            // 100 data bytes.
            if (ao_idLen > 127 && ao_idLen <= 255)
            {
                ao_id = new byte[] { 0xA0, 0x81, (Byte)(data.Length + length.Length) };
            }
            else if (ao_idLen > 255 && ao_idLen <= 65535)
            {
                ao_id = new byte[] { 0xA0, 0x82, baAo_IdLen[2], baAo_IdLen[3] };
            }
            else if (ao_idLen > 65535 && ao_idLen <= 16777215)
            {
                ao_id = new byte[] { 0xA0, 0x83, baAo_IdLen[1], baAo_IdLen[2], baAo_IdLen[3] };
            }
            else if (ao_idLen > 16777215)
            {
                ao_id = new byte[] { 0xA0, 0x84, baAo_IdLen[0], baAo_IdLen[1], baAo_IdLen[2], baAo_IdLen[3] };
            }
            else
            {
                // Here the octet header is always two bytes, so data.Length + 2 equals ao_idLen.
                ao_id = new byte[] { 0xA0, (Byte)(data.Length + 2) };
            }

            // The wrapper, the octet header and the message are written in that order, giving the
            // bytes stored as DataOctet.
            ms.Write(ao_id, 0, ao_id.Length);
            ms.Write(length, 0, length.Length);
            ms.Write(data, 0, data.Length);

            DataSeqNode.DataOctet = ms.ToArray();
            
            DescriptorNode.MainNode.Node1.Node2 = DataSeqNode;
            // The message digest covers only the message bytes, not the headers built around them.
            // It must be set before the attribute node is encoded below.
            byte[] HashValue = new byte[32];
            IntPtr hHashAlg = styx_ghash_init();
            // The same handle serves both hashes. Resetting it before each use starts it afresh,
            // and table 0x0D stays selected.
            styx_ghash_set(hHashAlg, 0x0D);

            styx_ghash_reset(hHashAlg);
            styx_ghash_data(hHashAlg, data, (uint)data.Length);
            styx_ghash_finish(hHashAlg, HashValue);
            MessageDigestSetNode.DigestOctet = HashValue;

            DigestTagElement3Node.Node1 = MessageDigestSetNode;
            DigestTagNode.Node3 = DigestTagElement3Node;
            SeqTagNode.Node3 = DigestTagNode;

            // The signature-algorithm OID depends only on tokenType. CBS gets one value, and every
            // other type, BAIK and key files included, gets the other.
            if (tokenType == "CBS")
            {
                SignatureSeqNode.SignatureOids = new org.bn.types.ObjectIdentifier("1.2.643.2.2.19");
            }
            else
            {
                SignatureSeqNode.SignatureOids = new org.bn.types.ObjectIdentifier("1.2.860.3.15.1.1.2.1");
            }
            SeqTagNode.Node4 = SignatureSeqNode;
            var encoder = org.bn.CoderFactory.getInstance().newEncoder("DER");
            MemoryStream ms_of_node = new MemoryStream();
            // Only the attribute node is encoded here, before any signature exists. The first byte
            // is then replaced by 0x31, the universal SET tag, and the length bytes stay. The hash
            // and the signature therefore cover the attributes in SET form.
            encoder.encode(DigestTagNode, ms_of_node);
            Byte[] _Bytes = ms_of_node.ToArray();
            _Bytes[0] = 0x31;

            byte[] hashToSign = new byte[32];

            // hashToSign is the 32-byte digest of these SET bytes, and the card and BAIK paths
            // sign it.
            styx_ghash_reset(hHashAlg);
            styx_ghash_data(hHashAlg, _Bytes, (uint)_Bytes.Length);
            styx_ghash_finish(hHashAlg, hashToSign);

            // Every path fills 64 bytes. When no branch matches, for example a card with a token
            // type other than BST or CBS, the buffer stays zero-filled.
            Byte[] sign_buf = new Byte[64];

            // Sends two APDUs. The first loads the 32-byte attribute hash (Lc=32), and the second
            // asks for 64 bytes (Le=0x40), which are taken as the signature. Either reply without
            // status 90 00 stops the signing.
            if (scard != null && tokenType == "BST")
            {
                Byte[] _buf = new Byte[128];
                int _buf_len = _buf.Length;
                int cmdOffset = 5;
                Byte[] _arInputData = new Byte[hashToSign.Length + cmdOffset];

                // The header bytes are CLA 00, INS 06, P1 and P2 0, and Lc 32, the hash length.
                // The loop below puts the hash at offsets 5 to 36.
                Helpers.SetBytes(0, _arInputData, 0);
                Helpers.SetBytes(6, _arInputData, 1);
                Helpers.SetBytes(0, _arInputData, 2);
                Helpers.SetBytes(0, _arInputData, 3);
                Helpers.SetBytes(32, _arInputData, 4);

                int k = 0;
                for (int i = cmdOffset; i < hashToSign.Length + cmdOffset; i++)
                {
                    Buffer.SetByte(_arInputData, i, hashToSign[k]);
                    k++;
                }

                // _buf_len goes in by ref holding the buffer size. It is reset before the second
                // command, so each Transmit starts with the full 128 bytes.
                scard.Transmit(_arInputData, _arInputData.Length, _buf, ref _buf_len);
                Helpers.CheckCardReply(_buf, _buf_len, 0);

                _buf = new Byte[128];
                _buf_len = _buf.Length;
                // This command has no data field: CLA 00, INS 07, P1 and P2 0, then an extended Le
                // of 00 00 40 asking for 64 bytes.
                Byte[] _arSignData = new Byte[] { 0x00, 0x07, 0x00, 0x00, 0x00, 0x00, 0x40 };

                scard.Transmit(_arSignData, _arSignData.Length, _buf, ref _buf_len);
                Helpers.CheckCardReply(_buf, _buf_len, 64);

                // The signature is the first 64 reply bytes, ahead of the status word, kept in the
                // order the card returns them.
                Array.Copy(_buf, 0, sign_buf, 0, 64);
            }
            else if (scard != null && tokenType == "CBS")
            {
                Byte[] _buf = new Byte[128];
                int _buf_len = _buf.Length;
                int cmdOffset = 5;
                // The length is taken from HashValue, but the loop copies hashToSign. Both are 32
                // bytes. This card takes the digest in reversed byte order, so the loop copies the
                // attribute hash from its last byte.
                Byte[] _arInputData = new Byte[HashValue.Length + cmdOffset];

                // The header bytes are CLA 80, INS 03, P1 and P2 0, and Lc 32. This card needs no
                // second command, and its one reply carries the 64 signature bytes.
                Helpers.SetBytes(0x80, _arInputData, 0);
                Helpers.SetBytes(0x03, _arInputData, 1);
                Helpers.SetBytes(0, _arInputData, 2);
                Helpers.SetBytes(0, _arInputData, 3);
                Helpers.SetBytes(32, _arInputData, 4);

                int k = 0;
                for (int i = cmdOffset; i < HashValue.Length + cmdOffset; i++)
                {
                    Buffer.SetByte(_arInputData, i, hashToSign[hashToSign.Length - 1 - k]);
                    k++;
                }

                scard.Transmit(_arInputData, _arInputData.Length, _buf, ref _buf_len);
                Helpers.CheckCardReply(_buf, _buf_len, 64);
                // Unlike the digest, the returned signature is copied in the order the card gives
                // it.
                Array.Copy(_buf, 0, sign_buf, 0, 64);
            }
            else if (scard == null && tokenType == "BAIK")
            {
                // GenerateSignature returns hex strings. Element 1 fills bytes 0 to 31 and element
                // 0 fills bytes 32 to 63, so each must decode to at least 32 bytes.
                String[] garrBaikSignature = baik.GenerateSignature(hashToSign);
                
                Array.Copy(Helpers.HexToByteArray(garrBaikSignature[1]), sign_buf, 32);
                Array.Copy(Helpers.HexToByteArray(garrBaikSignature[0]), 0, sign_buf, 32, 32);
            }
            else if (scard == null && tokenType != "BAIK")
            {
                // The key-file path hands the raw SET-tagged attributes to the native signer, not
                // hashToSign. The native side is expected to hash them itself. The key file's
                // protection key comes from the KeyFileFingerPrint setting.
                byte[] filename_utf8 = Encoding.UTF8.GetBytes(filename + "\0");
                // The trailing zero lets the native side read the name as a C string. The
                // fingerprint is hex-decoded to bytes before the call.
                sign(filename_utf8, Helpers.HexToByteArray(Helpers.KeyFileFingerPrint()), _Bytes, (uint)_Bytes.Length, sign_buf);
            }

            

            // The signature joins the signer info only after every signing path has run, so the
            // full encoding below includes it.
            SeqTagNode.Signature = sign_buf;

            byte[] cert_raw_buf = cert.RawData;

            


            // The certificate field is encoded as zeros of the certificate's exact length. The DER
            // lengths around it are therefore already correct when the certificate bytes are
            // copied in at the end.
            CertChainTag.Certificate = new Byte[cert_raw_buf.Length];
            DescriptorNode.MainNode.Node1.Node3 = CertChainTag;


            SignerInfoNode.Node1 = SeqTagNode;
            DescriptorNode.MainNode.Node1.Node4 = SignerInfoNode;

            var encoder_pkcs7 = org.bn.CoderFactory.getInstance().newEncoder("DER");
            MemoryStream ms_of_node_pkcs7 = new MemoryStream();
            // The full tree is encoded once, with the signature in place and the certificate field
            // still zero.
            encoder_pkcs7.encode(DescriptorNode, ms_of_node_pkcs7);
            Byte[] _Bytes_pkcs7 = ms_of_node_pkcs7.ToArray();
            int place = 0;

            int size_zero = 0;

            // Searches from the end for a run of zero bytes as long as the certificate and takes
            // its start as the slot where the certificate goes. Only the signer info follows the
            // slot, so zeros in the data or a zero length byte before the slot are not taken.
            for (int i = _Bytes_pkcs7.Length - 1; i >= 0; i--)
            {
                // A nonzero byte ends the current run, so only contiguous zeros count. place holds
                // the lowest index of the run scanned so far.
                if (size_zero > 0 && _Bytes_pkcs7[i] != 0)
                {
                    size_zero = 0;
                    place = 0;
                }
                
                if(_Bytes_pkcs7[i] == 0)
                {
                    size_zero++;
                    place = i;
                }
                // For a 1000-byte certificate the loop stops at the thousandth consecutive zero,
                // with place on the run's first byte.
                if(size_zero == cert_raw_buf.Length)
                {
                    break;
                }
            }

            // Overwrites the zero run in place, so the array length and all encoded lengths are
            // unchanged.
            Array.Copy(cert_raw_buf, 0, _Bytes_pkcs7, place, cert_raw_buf.Length);

            return _Bytes_pkcs7;
        }

        /// <summary>
        /// Hashes data with the same table as Generate, loads the fixed key below with parameter
        /// set 0x0A, and returns the result of vfysign unchanged. signature must hold at least 64
        /// bytes, since that length is passed.
        /// </summary>
        public static uint verify(byte[] data, byte[] signature)
        {
            IntPtr hHashAlg = IntPtr.Zero;
            IntPtr hSignAlg = IntPtr.Zero;
            

            // The key is fixed as two 32-byte hex coordinates, X then Y, so every call checks
            // against this one key.
            String strPbPublicKeyX_Income = "9b0fff937f37e0f4dcb6f6daa824c03d0db0a8fc4631b4475608fa70441e5786";
            String strPbPublicKeyY_Income = "c1af0748347bad0045111ab672c835f564c82d12c96b5ea9b50cb7b099490660";
            byte[] pbPublicKeyX_Income = new byte[32];
            byte[] pbPublicKeyY_Income = new byte[32];

            Array.Copy(Helpers.HexToByteArray(strPbPublicKeyX_Income), pbPublicKeyX_Income, 32);
            Array.Copy(Helpers.HexToByteArray(strPbPublicKeyY_Income), pbPublicKeyY_Income, 32);

            byte[] PbFileHash = new byte[32];
            hHashAlg = styx_ghash_init();
            styx_ghash_set(hHashAlg, 0x0D);
            styx_ghash_reset(hHashAlg);
            // The digest is taken over data as given, with no SET retagging or attribute wrapping.
            styx_ghash_data(hHashAlg, data, (uint)data.Length);
            styx_ghash_finish(hHashAlg, PbFileHash);

            hSignAlg = styx_gsign_init();
            styx_gsign_set_params(hSignAlg, 0x0A);
            styx_gsign_setpubkey(hSignAlg, pbPublicKeyX_Income, 32, pbPublicKeyY_Income, 32);

            uint retVal = styx_gsign_vfysign(hSignAlg, PbFileHash, 32, signature, 64);

            return retVal;
        }

        private static void LogString(String strLog)
        {
        }
    }
}
