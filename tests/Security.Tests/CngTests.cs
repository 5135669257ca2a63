/*
 * Checks the GOST R 34.11-94 hash and GOST 2001 signature wrappers against values fixed in
 * advance: the known digest of "abc", and a message, hash and signature read from gost2001-sig.txt
 * in the data folder beside the test binaries. Hash and sign objects are built either from an
 * algorithm and provider name or from a certificate, whose public key picks the algorithm.
 * Failures are checked by exact exception type and message text, such as the "C0000225" that
 * unknown algorithm names, another provider name and the uzdst-key certificate give. One test
 * resets the bootstrap's private static flag by reflection and reads /proc/self/maps, so it needs
 * Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AllaNex;
using AllaNex.X509Certificates;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// GOST hashing and signature checks through the AllaNex Provider (SxHashAlgorithm,
    /// SxSignAlgorithm, StyxCngBootstrap). Data: data/README.md.
    /// </summary>
    public class CngTests
    {
        private const string Provider = "AllaNex Provider";
        private const string Gost94 = "GOST_R_34.11-94";
        // openssl dgst -engine gost -md_gost94 of "abc"
        private const string AbcDigest = "B285056DBF18D7392D7677369524DD14747459ED8143997E163B2986F92FD42C";

        /// <summary>
        /// Paths are built from the base directory rather than the working directory, so the data
        /// is found however the test runner starts.
        /// </summary>
        private static string DataFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        private static X509Certificate2 Cert(string name)
        {
            return new X509Certificate2(File.ReadAllBytes(DataFile(name)));
        }

        /// <summary>message, hash (hex) and signature (hex) made once with openssl.</summary>
        private static string Fixed(string field)
        {
            // Each line of the file is "field: value"; Single throws unless exactly one line
            // starts with the field, and Substring drops the field and its two-character
            // separator, so for "hash" the value starts at index 6.
            return File.ReadAllLines(DataFile("gost2001-sig.txt"))
                .Single(l => l.StartsWith(field + ": ")).Substring(field.Length + 2);
        }

        private static byte[] FromHex(string hex)
        {
            // Two hex digits per byte: "B285" gives { 0xB2, 0x85 }; an odd trailing digit is
            // dropped by the integer division.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        private static string Hex(byte[] data)
        {
            // BitConverter writes "B2-85"; removing the dashes gives "B285", the uppercase form
            // AbcDigest is written in.
            return BitConverter.ToString(data).Replace("-", "");
        }

        [Fact]
        public void HashOfAbcIsMdGost94WholeOrInParts()
        {
            using (var hash = new SxHashAlgorithm(Gost94, Provider))
            {
                Assert.Equal(AbcDigest, hash.GetHashHexLE("abc"));

                // Fed in parts: "ab", then one byte at offset 1 of "xcx", which is "c", so
                // FinishHash covers "abc" and must give the same digest as the one-shot call.
                hash.HashData(Encoding.ASCII.GetBytes("ab"));
                hash.HashData(Encoding.ASCII.GetBytes("xcx"), 1, 1);
                Assert.Equal(AbcDigest, Hex(hash.FinishHash()));
                // The same object hashes again after FinishHash, with no new instance.
                Assert.Equal(AbcDigest, Hex(hash.GetHash(Encoding.ASCII.GetBytes("abc"))));
            }
        }

        [Fact]
        public void BootstrapHasRunOnceCngIsUsedAndLoadsTheLibrariesItFinds()
        {
            // Hashing once makes sure the bootstrap has run before its flag is read.
            using (var hash = new SxHashAlgorithm(Gost94, Provider))
                hash.GetHash(new byte[0]);

            // _flag is private and static, so it is read and set by reflection; 1 is expected once
            // the bootstrap has run.
            FieldInfo flag = typeof(StyxCngBootstrap).GetField("_flag", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(1, (int)flag.GetValue(null));

            // A library that nothing else loads, put among the candidates, is mapped by LoadLibrary.
            string candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StyxCpB.dll");
            // Copies LoadLibrary.so under the candidate name StyxCpB.dll; true overwrites a copy
            // left by an earlier run.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LoadLibrary.so"), candidate, true);
            try
            {
                // Clearing the flag makes the bootstrap run as if for the first time.
                flag.SetValue(null, 0);
                StyxCngBootstrap.EnsureStyxExtLoadedBeforeCng();
                // /proc/self/maps lists the files mapped into this process, so a line ending in
                // the candidate's path shows it was loaded.
                Assert.Contains(File.ReadAllLines("/proc/self/maps"), line => line.EndsWith("/StyxCpB.dll"));
            }
            finally
            {
                // The copy is removed even when the assert fails, so it is not among the
                // candidates on later runs.
                File.Delete(candidate);
            }
        }

        [Fact]
        public void CertificateKeyOidPicksTheHash()
        {
            // Built from a certificate, the hash follows its public key: the GOST 2001 key gives
            // the same 34.11-94 digest of "abc".
            using (var hash = new SxHashAlgorithm(Cert("gost2001.cer")))
                Assert.Equal(AbcDigest, hash.GetHashHexLE("abc"));

            // Assert.Throws wants exactly Exception, not a subclass, so the wrapper must throw the
            // base type; an ECDSA key gives a text message, a UZDST key the code.
            Exception unsupported = Assert.Throws<Exception>(() => new SxHashAlgorithm(Cert("ecdsa-p256.cer")));
            Assert.Equal("Styx CNG not support certificates public key", unsupported.Message);
            Assert.Equal("C0000225", Assert.Throws<Exception>(() => new SxHashAlgorithm(Cert("uzdst-key.cer"))).Message);
        }

        [Theory]
        [InlineData("UZDST_1106-A2", Provider)]
        [InlineData("OZDST_1106-A2P1", Provider)]
        [InlineData(Gost94, "Another Provider")]
        public void AlgorithmsOutsideTheProviderAreNotFound(string algorithm, string implementation)
        {
            // Two algorithm names the provider lacks, and the right name under another provider
            // name, all give the same code.
            Assert.Equal("C0000225", Assert.Throws<Exception>(() => new SxHashAlgorithm(algorithm, implementation)).Message);
        }

        [Fact]
        public void SignatureFromOpensslVerifiesAndOneChangedByteFails()
        {
            // The stored hash is first checked against the provider's hash of the stored message,
            // so the checks below run on a digest the provider itself yields.
            byte[] digest = FromHex(Fixed("hash"));
            byte[] signature = FromHex(Fixed("signature"));
            using (var hash = new SxHashAlgorithm(Gost94, Provider))
                Assert.Equal(digest, hash.GetHash(Fixed("message")));

            using (var sign = new SxSignAlgorithm(Cert("gost2001.cer")))
            {
                Assert.Equal(64, sign.SignatureLength);
                Assert.True(sign.VerifySignature(digest, signature));
                Assert.True(sign.VerifySignatureHexLE(Fixed("hash"), Fixed("signature")));

                byte[] badSignature = (byte[])signature.Clone();
                // One bit flipped in byte 17 of the signature, inside its first 32-byte half, and
                // the top bit of the digest's first byte; each change alone must make verification
                // fail.
                badSignature[17] ^= 0x01;
                byte[] badDigest = (byte[])digest.Clone();
                badDigest[0] ^= 0x80;
                Assert.False(sign.VerifySignature(digest, badSignature));
                Assert.False(sign.VerifySignature(badDigest, signature));
                Assert.False(sign.VerifySignatureHexLE(Fixed("hash"), Hex(badSignature)));
            }
        }

        [Fact]
        public void SignAlgorithmErrors()
        {
            using (var sign = new SxSignAlgorithm(Cert("gost2001.cer")))
                Assert.Equal("80090026", Assert.Throws<Exception>(() => sign.SignHash(FromHex(Fixed("hash")))).Message);

            Assert.Equal("C0000225", Assert.Throws<Exception>(() => new SxSignAlgorithm(Cert("uzdst-key.cer"))).Message);
            Assert.Equal("Styx CNG not support certificates public key",
                Assert.Throws<Exception>(() => new SxSignAlgorithm(Cert("ecdsa-p256.cer"))).Message);
        }
    }
}
