/*
 * Drives the PKCS#10 and PKCS#7 generators, in both their namespaced and global forms, either with
 * a key file or with a BST, CBS or BAIK device object that holds the fixed private key. Each test
 * then takes the DER output apart by position and checks its fields and signatures on its own.
 * Generate10 and Generate7 choose the form and build the device objects. Request splits a request
 * into its info, public key and signature, and Verifies hashes data and checks a signature against
 * a 66-byte public key. Each test instance owns one temporary key-file path, which that test's
 * calls share and Dispose removes, so key-file signing of a message depends on an earlier request
 * in the same test having created the key.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Syrerel.Libraries;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// PKCS#10 requests, PKCS#7 signed messages and their check, through both the
    /// Syrerel.Libraries templates and the root-level ones. Every signature is checked here with
    /// BouncyCastle's own GOST R 34.11-94 / 34.10-2001, not with the stand-ins.
    /// </summary>
    public class TemplateTests : IDisposable
    {
        /// <summary>
        /// All curve work here, point creation and verification alike, uses the same CryptoPro-A
        /// parameters, so the device key and the checked signatures sit on one curve.
        /// </summary>
        private static readonly ECDomainParameters CryptoProA = new ECDomainParameters(ECGost3410NamedCurves.GetByName("GostR3410-2001-CryptoPro-A"));
        /// <summary>
        /// The private scalar is the bytes 01 through 20 hex, read big-endian; the same bytes seed
        /// the card and BAIK objects, so DevicePublicKey predicts their key.
        /// </summary>
        private static readonly byte[] DevicePrivateKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        // Twenty-four bytes long: a name whose length is a multiple of 8 has no zero after it
        // unless the caller sends one.
        private readonly string keyFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N").Substring(0, 11) + "-key.pem");

        public void Dispose()
        {
            // xUnit builds a new instance for each test, so this removes only that test's key
            // file, and File.Delete does nothing when device signing never created one.
            File.Delete(keyFile);
        }

        private static Subject NewSubject()
        {
            return new Subject
            {
                commonName = "Иван Қодиров", street = "Mustaqillik 5", locality = "Тошкент", state = "Тошкент",
                country = "UZ", email = "ivan@example.uz", organisation = "ООО Ромашка", organisationUnit = "IT",
                uzINN = "123456789", uzPINFL = "30101900000000"
            };
        }

        private static byte[] Reverse(byte[] data)
        {
            return data.Reverse().ToArray();
        }

        /// <summary>
        /// Checks a 64-byte GOST R 34.10-2001 signature (s||r) of data's GOST R 34.11-94 digest
        /// against the CryptoPro public key 04 40 X Y (little-endian).
        /// </summary>
        private static bool Verifies(byte[] publicKey, byte[] data, byte[] signature)
        {
            var digest = new Gost3411Digest();
            byte[] hash = new byte[32];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            // Skip(2) drops the 04 40 header; bytes 2–33 are X and 34–65 are Y, each reversed from
            // little-endian before being read as an unsigned BigInteger.
            var point = CryptoProA.Curve.CreatePoint(new BigInteger(1, Reverse(publicKey.Skip(2).Take(32).ToArray())),
                new BigInteger(1, Reverse(publicKey.Skip(34).Take(32).ToArray())));
            var signer = new ECGost3410Signer();
            signer.Init(false, new ECPublicKeyParameters(point, CryptoProA));
            // The first 32 signature bytes are passed as s and the last 32 as r, matching the s||r
            // layout.
            return signer.VerifySignature(hash, new BigInteger(1, signature.Skip(32).ToArray()), new BigInteger(1, signature.Take(32).ToArray()));
        }

        private static byte[] DevicePublicKey()
        {
            var q = CryptoProA.G.Multiply(new BigInteger(1, DevicePrivateKey)).Normalize();
            // GetEncoded gives each 256-bit coordinate as 32 big-endian bytes; reversing them and
            // prefixing 04 40 yields the same 66-byte layout that Verifies reads.
            return new byte[] { 0x04, 0x40 }.Concat(Reverse(q.AffineXCoord.GetEncoded())).Concat(Reverse(q.AffineYCoord.GetEncoded())).ToArray();
        }

        private static Asn1Sequence Parse(byte[] der)
        {
            // The cast throws InvalidCastException if the top-level object is not a SEQUENCE,
            // which fails the test.
            return (Asn1Sequence)Asn1Object.FromByteArray(der);
        }

        private static GS.SCard.WinSCard Card(string tokenType, bool pinVerified)
        {
            // Token types other than BST and CBS get no card; pinVerified false is what makes the
            // card refuse in the refusal test.
            return tokenType == "BST" || tokenType == "CBS" ? new GS.SCard.WinSCard(DevicePrivateKey) { PinVerified = pinVerified } : null;
        }

        private static string Generate10(bool root, byte[] pubKey, string tokenType, string file, bool pinVerified = true)
        {
            var card = Card(tokenType, pinVerified);
            var baik = tokenType == "BAIK" ? new BAIKToken.BAIKTokenBase(DevicePrivateKey) : null;
            // root chooses the global template over the Syrerel.Libraries one; both take the same
            // arguments.
            return root ? global::Pkcs10Template.Generate(NewSubject(), pubKey, card, tokenType, file, baik)
                : Syrerel.Libraries.Pkcs10Template.Generate(NewSubject(), pubKey, card, tokenType, file, baik);
        }

        /// <summary>The request's info, its public key and its signature.</summary>
        private static Tuple<Asn1Sequence, byte[], byte[]> Request(string base64)
        {
            Asn1Sequence csr = Parse(Convert.FromBase64String(base64));
            var info = (Asn1Sequence)csr[0];
            // info[2] is the SubjectPublicKeyInfo and its second element the key bit string, whose
            // bytes are the 04 40 X Y block.
            byte[] publicKey = ((DerBitString)((Asn1Sequence)info[2])[1]).GetBytes();
            // csr[1] is the algorithm identifier and is skipped; only the signature bits are
            // returned.
            return Tuple.Create(info, publicKey, ((DerBitString)csr[2]).GetBytes());
        }

        [Fact]
        public void KeyFileRequestIsWellFormedAndSignedByTheNewKey()
        {
            var request = Request(Generate10(false, null, "", keyFile));
            Asn1Sequence info = request.Item1;

            Assert.Equal(0, ((DerInteger)info[0]).IntValueExact);
            // Each RDN contributes only the value of its first attribute, so the expected string
            // fixes both the field order and the Cyrillic values coming out in Latin letters.
            string subject = string.Join(",", ((Asn1Sequence)info[1]).Cast<Asn1Set>().Select(rdn => ((IAsn1String)((Asn1Sequence)rdn[0])[1]).GetString()));
            Assert.Equal("Ivan Qodirov,Mustaqillik 5,Toshkent,Toshkent,UZ,ivan@example.uz,OOO Romashka,IT,123456789,30101900000000", subject);
            Assert.Equal("1.2.860.3.15.1.1.2.1", ((Asn1Sequence)((Asn1Sequence)info[2])[0])[0].ToString());
            // info[3] is the [0]-tagged attributes block, whose first attribute must be the PKCS#9
            // extension request.
            var extensionRequest = (Asn1TaggedObject)info[3];
            Assert.Equal(0, extensionRequest.TagNo);
            Assert.Equal("1.2.840.113549.1.9.14", ((Asn1Sequence)extensionRequest.GetBaseObject())[0].ToString());
            // 66 = 2 header bytes + 32 bytes of X + 32 bytes of Y.
            Assert.Equal(66, request.Item2.Length);
            Assert.True(Verifies(request.Item2, info.GetDerEncoded(), request.Item3));

            // The root-level template signs with the same key file for the key it is given.
            var again = Request(Generate10(true, request.Item2, "", keyFile));
            // Only the encoded lengths are compared; the next line shows the second info was
            // signed by the key from the first request.
            Assert.Equal(info.GetDerEncoded().Length, again.Item1.GetDerEncoded().Length);
            Assert.True(Verifies(request.Item2, again.Item1.GetDerEncoded(), again.Item3));
        }

        [DllImport("data.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sign(byte[] fileName, byte[] key, byte[] data, uint size, byte[] signature);

        [Fact]
        public void KeyFileIsProtectedByTheKeyOfTheSetting()
        {
            Generate10(false, null, "", keyFile);
            byte[] signature = new byte[64];
            // The path gets a trailing zero for the native call; with a key other than the
            // configured fingerprint, the 64-byte output must stay all zero.
            sign(Encoding.UTF8.GetBytes(keyFile + "\0"), Syrerel.Libraries.Helpers.HexToByteArray("AABBCC11223344556677889900CCBBAA"), new byte[] { 1 }, 1, signature);
            Assert.Equal(new byte[64], signature);
            sign(Encoding.UTF8.GetBytes(keyFile + "\0"), Syrerel.Libraries.Helpers.HexToByteArray(System.Configuration.ConfigurationManager.AppSettings["KeyFileFingerPrint"]), new byte[] { 1 }, 1, signature);
            Assert.NotEqual(new byte[64], signature);
        }

        [Theory]
        [InlineData(false, "BST")]
        [InlineData(false, "CBS")]
        [InlineData(false, "BAIK")]
        [InlineData(true, "BST")]
        [InlineData(true, "CBS")]
        [InlineData(true, "BAIK")]
        public void DeviceRequestIsSignedByTheDevice(bool root, string tokenType)
        {
            var request = Request(Generate10(root, DevicePublicKey(), tokenType, keyFile));
            Assert.Equal(DevicePublicKey(), request.Item2);
            Assert.True(Verifies(request.Item2, request.Item1.GetDerEncoded(), request.Item3));
            // Device-signed requests must not write a key file to the given path.
            Assert.False(File.Exists(keyFile));
        }

        private static byte[] Generate7(bool root, byte[] message, string tokenType, string file, string certificateFile = "gost2001.cer", bool pinVerified = true)
        {
            // Certificates are read from the data folder next to the test binaries.
            var cert = new AllaNex.X509Certificates.X509Certificate2(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", certificateFile)));
            var card = Card(tokenType, pinVerified);
            var baik = tokenType == "BAIK" ? new BAIKToken.BAIKTokenBase(DevicePrivateKey) : null;
            return root ? global::Pkcs7Template.Generate(message, cert, card, tokenType, file, baik)
                : Syrerel.Libraries.Pkcs7Template.Generate(message, cert, card, tokenType, file, baik);
        }

        /// <summary>
        /// zeros zero bytes lead the message; gost2001-768.cer is 768 bytes (03 00) long, with a
        /// 20-byte serial.
        /// </summary>
        [Theory]
        [InlineData(false, "", 20, 0, "gost2001.cer")]
        [InlineData(false, "BST", 300, 0, "gost2001.cer")]
        [InlineData(false, "CBS", 20, 0, "gost2001.cer")]
        [InlineData(false, "BAIK", 200, 0, "gost2001.cer")]
        [InlineData(false, "BAIK", 69000, 1000, "gost2001-768.cer")]
        [InlineData(true, "", 200, 0, "gost2001.cer")]
        [InlineData(true, "BST", 20, 0, "gost2001.cer")]
        [InlineData(true, "CBS", 200, 0, "gost2001.cer")]
        [InlineData(true, "BAIK", 300, 0, "gost2001.cer")]
        [InlineData(true, "BAIK", 69000, 1000, "gost2001-768.cer")]
        public void SignedMessageHoldsMessageCertificateAndSignature(bool root, string tokenType, int length, int zeros, string certificateFile)
        {
            // With no token, a request is generated first to create the key file and learn its
            // public key, and Generate7 below then signs with that same keyFile.
            byte[] publicKey = tokenType == "" ? Request(Generate10(false, null, "", keyFile)).Item2 : DevicePublicKey();
            // For example, 1000 zeros plus 69000 'm' bytes give 70000 bytes (0x011170), which
            // needs a three-byte DER length.
            byte[] message = new byte[zeros].Concat(Encoding.ASCII.GetBytes(new string('m', length))).ToArray();
            byte[] certificate = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", certificateFile));

            Asn1Sequence contentInfo = Parse(Generate7(root, message, tokenType, keyFile, certificateFile));
            Assert.Equal("1.2.840.113549.1.7.2", contentInfo[0].ToString());
            // contentInfo[1] is the [0] wrapper around SignedData; index 1 of SignedData, the
            // digest algorithms, is not checked.
            var signedData = (Asn1Sequence)((Asn1TaggedObject)contentInfo[1]).GetBaseObject();
            Assert.Equal(1, ((DerInteger)signedData[0]).IntValueExact);
            var content = (Asn1Sequence)signedData[2];
            // content[1] is the [0] wrapper around the octet string that holds the message, so the
            // content is embedded rather than detached.
            Assert.Equal(message, ((Asn1OctetString)((Asn1TaggedObject)content[1]).GetBaseObject()).GetOctets());
            // The [0] certificates field must hold the certificate file byte for byte.
            Assert.Equal(certificate, ((Asn1TaggedObject)signedData[3]).GetBaseObject().ToAsn1Object().GetDerEncoded());

            var signer = (Asn1Sequence)((Asn1Set)signedData[4])[0];
            var issuerAndSerial = (Asn1Sequence)signer[1];
            X509Certificate x509 = new X509CertificateParser().ReadCertificate(certificate);
            // Only the first RDN of the signer's issuer name is compared, against the first issuer
            // CN of the certificate.
            Assert.Equal(x509.IssuerDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN)[0], ((IAsn1String)((Asn1Sequence)((Asn1Set)((Asn1Sequence)issuerAndSerial[0])[0])[0])[1]).GetString());
            Assert.Equal(x509.SerialNumber, ((DerInteger)issuerAndSerial[1]).Value);
            // signer[2] and signer[4], the digest and signature algorithms, are skipped; signer[3]
            // holds the implicitly [0]-tagged signed attributes.
            var signedAttributes = (Asn1TaggedObject)signer[3];
            byte[] attributes = signedAttributes.GetEncoded();
            // The signature covers the attributes encoded as a SET OF, so the A0 tag byte is
            // replaced with 31 before verifying.
            attributes[0] = 0x31;
            var digest = new Gost3411Digest();
            byte[] hash = new byte[32];
            digest.BlockUpdate(message, 0, message.Length);
            digest.DoFinal(hash, 0);
            // The message-digest attribute is expected at index 2, so the template's attribute
            // order matters to this test.
            var messageDigest = (Asn1Sequence)((Asn1Sequence)signedAttributes.GetBaseObject())[2];
            Assert.Equal(hash, ((Asn1OctetString)((Asn1Set)messageDigest[1])[0]).GetOctets());
            Assert.True(Verifies(publicKey, attributes, ((Asn1OctetString)signer[5]).GetOctets()));
        }

        [Theory]
        [InlineData(false, "BST")]
        [InlineData(false, "CBS")]
        [InlineData(true, "BST")]
        [InlineData(true, "CBS")]
        public void CardThatRefusesToSignStopsTheRequestAndTheMessage(bool root, string tokenType)
        {
            // With the PIN unverified, both the request and the signed message must fail with
            // exactly this message rather than return output.
            Assert.Equal("Card error: 69-82", Assert.Throws<Exception>(() => Generate10(root, DevicePublicKey(), tokenType, keyFile, false)).Message);
            Assert.Equal("Card error: 69-82", Assert.Throws<Exception>(() => Generate7(root, new byte[] { 1 }, tokenType, keyFile, "gost2001.cer", false)).Message);
        }

        [Fact]
        public void VerifyRefusesASignatureNotMadeByTheFixedKey()
        {
            byte[] data = Encoding.ASCII.GetBytes("data");
            // The bytes 07 through 46 hex stand in for a signature that no key made; verify must
            // return a nonzero result for it from both templates.
            byte[] signature = Enumerable.Range(7, 64).Select(i => (byte)i).ToArray();
            Assert.NotEqual(0u, Syrerel.Libraries.Pkcs7Template.verify(data, signature));
            Assert.NotEqual(0u, global::Pkcs7Template.verify(data, signature));
        }
    }
}
