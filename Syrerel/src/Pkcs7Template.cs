/*
 * Builds a DER-encoded PKCS#7 signed-data message around a message and its signer certificate, and
 * checks signatures against a built-in public key. Generate fills a tree of Pkcs7 node objects:
 * the issuer name and serial, then the content type, signing time and message digest. It then
 * DER-encodes the attribute block, re-tags it and hashes it, and gets a 64-byte signature from one
 * of four paths, chosen by tokenType and by whether a card is present. The whole tree is encoded
 * with a zero-filled certificate slot, which is then found in the output and overwritten with the
 * certificate bytes. verify hashes data with StyxLIB and checks a 64-byte signature.
 */
using System;
using GS.SCard;
using System.Text;
using System.IO;
using org.bn.attributes;
using Syrerel.Libraries;
using static Syrerel.Libraries.Pkcs7;
using static Syrerel.Libraries.Pkcs7.Main.Seq;
using AllaNex.X509Certificates;
using static Syrerel.Libraries.Attributes;
using System.Runtime.InteropServices;
using BAIKToken;
using System.Security.Cryptography;

public class Pkcs7Template
{

#region DLL Imports
        /// <summary>
        /// Writes the digest into the caller's buffer. Every caller here passes a 32-byte buffer
        /// and parameter value 13.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hash([In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, [In]uint dwSize, [In] int param, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbHash);

        /// <summary>
        /// Writes the signature into the caller's buffer. The single caller passes a 64-byte buffer
        /// and a 16-byte key.
        /// </summary>
        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sign([In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbFileName, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbFingerPrint, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] data, [In]uint dwSize, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbSignature);

        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void generate_keypair([In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbFileName, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbPubKeyASN1);


        /// <summary>
        /// The StyxLIB functions work on a handle returned by an init call. verify uses them in the
        /// order set, reset, data, finish.
        /// </summary>
        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_ghash_init();

        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_set([In, Out]IntPtr hHashAlg, [In]uint sboxID);

        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void styx_ghash_reset([In, Out]IntPtr hHashAlg);

        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_data([In, Out]IntPtr hHashAlg, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbMsg, [In, Out]uint dwSize);

        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern void styx_ghash_finish([In, Out]IntPtr hHashAlg, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] pbHashValue);

        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr styx_gsign_init();

        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 styx_gsign_set_params([In, Out]IntPtr hSignAlg, [In]uint dwParamSetID);

        [DllImport("StyxLIB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 styx_gsign_setpubkey([In, Out]IntPtr hSignAlg, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbVecX, [In]UInt32 cbVecX, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbVecY, [In]UInt32 cbVecY);

        [DllImport("StyxLIB.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 styx_gsign_vfysign([In]IntPtr hSignAlg, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbDigest, [In]UInt32 cbDigest, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] pbSignature, [In]UInt32 cbSignature);
#endregion

        /// <summary>
        /// Returns the complete encoded message. message and cert must not be null, and the BAIK
        /// path also needs baik.
        /// </summary>
        public static Byte[] Generate(Byte[] message, X509Certificate2 cert, WinSCard scard, string tokenType, string filename, BAIKTokenBase baik)
        {
            Pkcs7 pkcs7Example = new Pkcs7();
            DataSeq dataSeq = new DataSeq();
            CertChainTag chainTag = new CertChainTag();
            SignerInfo signerInfo = new SignerInfo();
            SignerInfo.Seq signSeq = new SignerInfo.Seq();
            SignerInfo.IssuerSeq issuerSeq = new SignerInfo.IssuerSeq();
            SignerInfo.DigestTag digestTag = new SignerInfo.DigestTag();
            SignerInfo.SignatureSeq signatureSeq = new SignerInfo.SignatureSeq();
            Syrerel.Libraries.Pkcs7.SignerInfo.IssuerSeq.Seq innerSeq = new Syrerel.Libraries.Pkcs7.SignerInfo.IssuerSeq.Seq();
            Syrerel.Libraries.Pkcs7.SignerInfo.DigestTag.ContentType cntTyp = new SignerInfo.DigestTag.ContentType();
            Syrerel.Libraries.Pkcs7.SignerInfo.DigestTag.SigningTime signingTime = new SignerInfo.DigestTag.SigningTime();
            Syrerel.Libraries.Pkcs7.SignerInfo.DigestTag.SigningTime.Set innerSet1 = new SignerInfo.DigestTag.SigningTime.Set(); Syrerel.Libraries.Pkcs7.SignerInfo.DigestTag.MessageDigest msgDigest = new SignerInfo.DigestTag.MessageDigest();
            Syrerel.Libraries.Pkcs7.SignerInfo.DigestTag.MessageDigest.Set innerSet2 = new SignerInfo.DigestTag.MessageDigest.Set();

            //issuer serial - begin
            innerSeq.Node1 = new Syrerel.Libraries.Attributes.CommonSet();
            // Takes the issuer's common name. With "CN=Root, O=Org", this gives "Root".
            innerSeq.Node1.Node1 = new Syrerel.Libraries.Attributes.CommonName(cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true));

            // The issuer is identified only by a set holding its common name, not by the full
            // distinguished name.
            issuerSeq.Node1 = innerSeq;

            // Builds a DER INTEGER from the hex serial: tag 0x02, then the byte count. 32 hex
            // characters are 16 bytes, giving prefix 0210. 16 characters give 0208 and 8 give
            // 0204. Any other length gets its own byte count, 40 characters giving 0214.
            if (cert.SerialNumber.Length == 32)
                issuerSeq.CertSerial = Syrerel.Libraries.Helpers.HexToByteArray("0210" + cert.SerialNumber);
            else if (cert.SerialNumber.Length == 16)
                issuerSeq.CertSerial = Syrerel.Libraries.Helpers.HexToByteArray("0208" + cert.SerialNumber);
            else if (cert.SerialNumber.Length == 8)
                issuerSeq.CertSerial = Syrerel.Libraries.Helpers.HexToByteArray("0204" + cert.SerialNumber);
            else
                issuerSeq.CertSerial = Syrerel.Libraries.Helpers.HexToByteArray("02" + (cert.SerialNumber.Length / 2).ToString("X2") + cert.SerialNumber);

            signSeq.Node1 = issuerSeq;
            //issuer serial - end
            signSeq.Node2 = new SignerInfo.IssuerDigestSeq();

            cntTyp.Node1 = new SignerInfo.DigestTag.ContentType.Set();
            digestTag.Node1 = cntTyp;

            // The format gives a two-digit year through seconds in UTC, with Z copied literally at
            // the end.
            innerSet1.Time = DateTime.UtcNow.ToString("yyMMddHHmmssZ");
            signingTime.Node1 = innerSet1;
            digestTag.Node2 = signingTime;

            // The main sequence gets the digest set here, the data at Node2, the certificate slot
            // at Node3 and the signer info at Node4. All of these must be set before the final
            // encode.
            pkcs7Example.MainNode = new Main();
            pkcs7Example.MainNode.Node1 = new Main.Seq();
            pkcs7Example.MainNode.Node1.Node1 = new Main.Seq.DigestSet();
            pkcs7Example.MainNode.Node1.Node1.Node1 = new Main.Seq.DigestSet.DigestSeq();
            //Message stream - begin
            byte[] msgOctet = null;
            byte[] oStartValue = null;
            MemoryStream ms = new MemoryStream(0);

            //Calculate message length
            byte[] length = BitConverter.GetBytes(message.Length);
            // Reversing to big-endian puts the lowest byte at index 3. For example, 300 becomes 00
            // 00 01 2C, so the two-byte form reads length[2] and length[3].
            if (BitConverter.IsLittleEndian)
                Array.Reverse(length);

            int bodyLen = message.Length;

            // OCTET STRING header with a DER length. Under 128 bytes, the length is the single
            // second byte. For 200 bytes, the header is 04 81 C8. For 300 bytes, it is 04 82 01
            // 2C, taken from the low two bytes of the big-endian length, and longer messages take
            // three or four bytes of it.
            if (bodyLen > 127 && bodyLen <= 255)
                oStartValue = new byte[] { 0x04, 0x81, (byte)(message.Length) };
            else if (bodyLen > 255 && bodyLen <= 65535)
                oStartValue = new byte[] { 0x04, 0x82, length[2], length[3] };
            else if (bodyLen > 65535 && bodyLen <= 16777215)
                oStartValue = new byte[] { 0x04, 0x83, length[1], length[2], length[3] };
            else if (bodyLen > 16777215)
                oStartValue = new byte[] { 0x04, 0x84, length[0], length[1], length[2], length[3] };
            else oStartValue = new byte[] { 0x04, (byte)(message.Length) };

            // The outer context tag [0] wraps the OCTET STRING header as well as the message, so
            // its length counts the header bytes too.
            byte[] attstartlength = BitConverter.GetBytes(message.Length + oStartValue.Length);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(attstartlength);

            int attrLen = message.Length + oStartValue.Length;

            // For a 200-byte message the inner header is 3 bytes, so attrLen is 203 and the bytes
            // are A0 81 CB. For 100 bytes the inner header is 2 bytes, so the fallback's
            // message.Length + 2 equals attrLen: A0 66.
            if (attrLen > 127 && attrLen <= 255)
                msgOctet = new byte[] { 0xA0, 0x81, (byte)(message.Length + oStartValue.Length) };
            else
                if (attrLen > 255 && attrLen <= 65535)
                    msgOctet = new byte[] { 0xA0, 0x82, attstartlength[2], attstartlength[3] };
                else if (attrLen > 65535 && attrLen <= 16777215)
                    msgOctet = new byte[] { 0xA0, 0x83, attstartlength[1], attstartlength[2], attstartlength[3] };
                else if (attrLen > 16777215)
                    msgOctet = new byte[] { 0xA0, 0x84, attstartlength[0], attstartlength[1], attstartlength[2], attstartlength[3] };
                else
                    msgOctet = new byte[] { 0xA0, (byte)(message.Length + 2) };

            // The order is outer tag, then OCTET STRING header, then content. DataOctet receives
            // these pre-built bytes rather than letting the encoder wrap the message.
            ms.Write(msgOctet, 0, msgOctet.Length);
            ms.Write(oStartValue, 0, oStartValue.Length);
            ms.Write(message, 0, message.Length);

            dataSeq.DataOctet = ms.ToArray();
            //Message stream - end
            pkcs7Example.MainNode.Node1.Node2 = dataSeq;

            //Calculate hashvalue
            byte[] messageHash = new byte[32];
            // The digest covers only the raw message bytes, not the wrapping headers, and goes
            // into the messageDigest attribute.
            hash(message, (uint)message.Length, 13, messageHash);

            //Set digest in digest tag
            innerSet2.DigestOctet = messageHash;
            msgDigest.Node1 = innerSet2;
            // digestTag now holds the content type, the signing time and the digest. It must be
            // complete before it is encoded below, because the signature covers those encoded
            // bytes.
            digestTag.Node3 = msgDigest;

            //sign seqence - begin
            signSeq.Node3 = digestTag;
            // CBS gets one algorithm identifier, and every other token type gets the other.
            if (tokenType == "CBS")
                signatureSeq.SignatureOids = new org.bn.types.ObjectIdentifier("1.2.643.2.2.19");
            else signatureSeq.SignatureOids = new org.bn.types.ObjectIdentifier("1.2.860.3.15.1.1.2.1");
            signSeq.Node4 = signatureSeq;
            //sign seqence - end

            //Calculate hashvalue of the digestTag
            org.bn.IEncoder attrEncoder = org.bn.CoderFactory.getInstance().newEncoder("DER");
            MemoryStream memstr = new MemoryStream();
            attrEncoder.encode(digestTag, memstr);
            byte[] signedAttrs = memstr.ToArray();
            // The encoder writes the attribute block under its context tag. Swapping only the
            // first byte for the SET tag 0x31 keeps the length bytes valid, and the hash then
            // covers the SET form. The copy stored in the message keeps its original tag, because
            // digestTag is encoded again at the final encode.
            signedAttrs[0] = 0x31;

            byte[] attrHash = new byte[32];
            // attrHash is what the two card paths and the BAIK token sign.
            hash(signedAttrs, (uint)signedAttrs.Length, 13, attrHash);

            //Init signature buffer
            byte[] sigBuf = new byte[64];

            //Prepare signed data
            if (scard != null && tokenType == "BST")
            {
                // Two APDUs are sent. The first carries the 32-byte hash (Lc 0x20). The second
                // asks for 0x40 bytes, and the first 64 response bytes are taken as the signature.
                // Either reply without status 90 00 stops the signing.
                byte[] rspBuf = new byte[128];
                int rspLen = rspBuf.Length;
                // The five header bytes are CLA, INS, P1, P2 and Lc, so cmdBuf is 37 bytes: the
                // header followed by the 32 hash bytes.
                int cmdOffset = 5;

                byte[] cmdBuf = new byte[attrHash.Length + cmdOffset];
                Syrerel.Libraries.Helpers.SetBytes(0x00, cmdBuf, 0);
                Syrerel.Libraries.Helpers.SetBytes(0x06, cmdBuf, 1);
                Syrerel.Libraries.Helpers.SetBytes(0x00, cmdBuf, 2);
                Syrerel.Libraries.Helpers.SetBytes(0x00, cmdBuf, 3);
                Syrerel.Libraries.Helpers.SetBytes(0x20, cmdBuf, 4);

                int counter = 0;
                for (int i = cmdOffset; i < attrHash.Length + cmdOffset; i++)
                {
                    Buffer.SetByte(cmdBuf, i, attrHash[counter]);
                    counter = counter + 1;
                }


                scard.Transmit(cmdBuf, cmdBuf.Length, rspBuf, ref rspLen);
                Syrerel.Libraries.Helpers.CheckCardReply(rspBuf, rspLen, 0);

                // A fresh buffer and length keep bytes from the first reply out of the second.
                rspBuf = new byte[128];
                rspLen = rspBuf.Length;

                byte[] cmdBuf1 = { 0x00, 0x07, 0x00, 0x00, 0x00, 0x00, 0x40 };
                scard.Transmit(cmdBuf1, cmdBuf1.Length, rspBuf, ref rspLen);
                Syrerel.Libraries.Helpers.CheckCardReply(rspBuf, rspLen, 64);
                // Only the first 64 bytes are kept. The status bytes that follow the data are
                // dropped.
                Array.Copy(rspBuf, 0, sigBuf, 0, 64);
            }
            else
            if (scard != null && tokenType == "CBS")
            {
                // One APDU with class byte 0x80 both sends the hash and returns the signature. The
                // loop is bounded by messageHash.Length but copies attrHash, and both are 32 bytes.
                // This card takes the digest in reversed byte order, so attrHash is copied from its end.
                byte[] rspBuf = new byte[128];
                int rspLen = rspBuf.Length;
                int cmdOffset = 5;

                byte[] cmdBuf = new byte[messageHash.Length + cmdOffset];
                Syrerel.Libraries.Helpers.SetBytes(0x80, cmdBuf, 0);
                Syrerel.Libraries.Helpers.SetBytes(0x03, cmdBuf, 1);
                Syrerel.Libraries.Helpers.SetBytes(0x00, cmdBuf, 2);
                Syrerel.Libraries.Helpers.SetBytes(0x00, cmdBuf, 3);
                Syrerel.Libraries.Helpers.SetBytes(0x20, cmdBuf, 4);

                int counter = 0;
                for (int i = cmdOffset; i < messageHash.Length + cmdOffset; i++)
                {
                    Buffer.SetByte(cmdBuf, i, attrHash[attrHash.Length - 1 - counter]);
                    counter = counter + 1;
                }


                scard.Transmit(cmdBuf, cmdBuf.Length, rspBuf, ref rspLen);
                // The single reply must carry the full 64 signature bytes, which are copied from
                // its start.
                Syrerel.Libraries.Helpers.CheckCardReply(rspBuf, rspLen, 64);
                Array.Copy(rspBuf, 0, sigBuf, 0, 64);
            }
            else if (scard == null && tokenType == "BAIK")
            {
                // The second returned string fills the first 32 signature bytes and the first
                // string fills the last 32. Each must decode to at least 32 bytes, or Array.Copy
                // throws.
                string[] strArr = baik.GenerateSignature(attrHash);
                Array.Copy(Syrerel.Libraries.Helpers.HexToByteArray(strArr[1]), sigBuf, 32);
                Array.Copy(Syrerel.Libraries.Helpers.HexToByteArray(strArr[0]), 0, sigBuf, 32, 32);

            }
            else if (scard == null && tokenType != "BAIK")
            {
                // The key file's protection key comes from the KeyFileFingerPrint setting.
                string privKeyStr = Syrerel.Libraries.Helpers.KeyFileFingerPrint();

                byte[] pbPrivKey = new byte[16];

                // Only the first 16 decoded bytes are used, and a shorter decoded key makes
                // Array.Copy throw.
                Array.Copy(Syrerel.Libraries.Helpers.HexToByteArray(privKeyStr), pbPrivKey, 16);

                // This path passes the re-tagged attribute bytes themselves, not their hash, along
                // with the file name as zero-terminated UTF-8 bytes.
                sign(System.Text.Encoding.UTF8.GetBytes(filename + "\0"), pbPrivKey, signedAttrs, (uint)signedAttrs.Length, sigBuf);

            }

            // If no branch matched, for example a card present with tokenType BAIK, sigBuf keeps
            // its 64 zero bytes.
            signSeq.Signature = sigBuf;
            //Add signature to message
            byte[] certBuffer = cert.RawData;
            // The certificate field is a zero array of the exact certificate length, so the
            // encoder reserves the right space. The real bytes are written over it after encoding.
            chainTag.Certificate = new byte[certBuffer.Length];

            pkcs7Example.MainNode.Node1.Node3 = chainTag;

            signerInfo.Node1 = signSeq;

            pkcs7Example.MainNode.Node1.Node4 = signerInfo;

            //Finally encode the whole sequence
            org.bn.IEncoder encoder = org.bn.CoderFactory.getInstance().newEncoder("DER");
            MemoryStream stream = new MemoryStream();
            // This encodes digestTag a second time, inside the signer info, under its original
            // tag.
            encoder.encode(pkcs7Example, stream);
            byte[] bytesBuffer = stream.ToArray();
            //Bytesbuffer is the original PKCS7-ASN1 message
            //Now find the zero-filled certificate placeholder: the last run of zeros as long as
            //the certificate, searched from the end, as only the signer info follows it
            int certOffset = 0;
            int zeroRun = 0;
            // Scanning backwards, each zero extends the run and moves certOffset to the run's
            // start, and a nonzero byte resets both. With a 3-byte certificate and a tail of 05 00
            // 00 00 30, the scan skips 30, counts three zeros and breaks with certOffset on the
            // first 00.
            for (int i = bytesBuffer.Length - 1; i >= 0; i--)
            {
                if ((zeroRun > 0) && (bytesBuffer[i] != 0))
                {
                    zeroRun = 0;
                    certOffset = 0;
                }
                if (bytesBuffer[i] == 0x00)
                {
                    zeroRun++;
                    certOffset = i;
                }
                if (zeroRun == certBuffer.Length)
                    break;
            }


            // The overwrite is in place and of equal length, so every DER length already written
            // stays correct.
            System.Array.Copy(certBuffer, 0, bytesBuffer, certOffset, certBuffer.Length);


            return bytesBuffer;

        }

        /// <summary>
        /// Returns the native verification result unchanged. The signature is read as 64 bytes
        /// against a 32-byte digest.
        /// </summary>
        public static uint verify(Byte[] data, byte[] signature)
        {
            IntPtr hHashAlg = IntPtr.Zero;
            IntPtr hSignAlg = IntPtr.Zero;

            string PubKeyX = "9b0fff937f37e0f4dcb6f6daa824c03d0db0a8fc4631b4475608fa70441e5786";
            string PubKeyY = "c1af0748347bad0045111ab672c835f564c82d12c96b5ea9b50cb7b099490660";

            Byte[] x = new Byte[32];
            Byte[] y = new Byte[32];

            // Each 64-character hex string decodes to the 32 bytes of one public key coordinate.
            Array.Copy(Syrerel.Libraries.Helpers.HexToByteArray(PubKeyX), x, 32);
            Array.Copy(Syrerel.Libraries.Helpers.HexToByteArray(PubKeyY), y, 32);

            byte[] hashValue = new byte[32];
            // The hash uses the same parameter value 13 as the hash calls in Generate.
            hHashAlg = styx_ghash_init();
            styx_ghash_set(hHashAlg, 13);
            styx_ghash_reset(hHashAlg);
            styx_ghash_data(hHashAlg, data, (uint)data.Length);
            styx_ghash_finish(hHashAlg, hashValue);


            // The parameter set and the public key must be set on the handle before the verify
            // call reads them.
            hSignAlg = styx_gsign_init();
            styx_gsign_set_params(hSignAlg, 10);
            styx_gsign_setpubkey(hSignAlg, x, 32, y, 32);

            return styx_gsign_vfysign(hSignAlg, hashValue, 32, signature, 64);
        }
        private static void LogString(string strLog)
        {
        }


    }
