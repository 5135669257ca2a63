using System;
using System.Security.Cryptography;

namespace AllaNex.X509Certificates
{
    /// <summary>
    /// The framework's X509Certificate2 with the native certificate context at hand.
    /// </summary>
    public class X509Certificate2 : System.Security.Cryptography.X509Certificates.X509Certificate2
    {
        public X509Certificate2(byte[] rawData) : base(rawData) { }

        public X509Certificate2(IntPtr certContext) : base(certContext) { }

        public IntPtr CertContext
        {
            get { return Handle; }
        }
    }

    public static class X509Utils
    {
        /// <summary>
        /// Fills csp with the provider and container of the certificate's private key; false when
        /// the certificate has none, or its key is not held by a provider.
        /// </summary>
        public static bool GetPrivateKeyInfo(IntPtr certContext, ref CspParameters csp)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(certContext);
                ICspAsymmetricAlgorithm key = cert.PrivateKey as ICspAsymmetricAlgorithm;
                if (key == null)
                    return false;
                CspKeyContainerInfo info = key.CspKeyContainerInfo;
                csp.ProviderName = info.ProviderName;
                csp.ProviderType = info.ProviderType;
                csp.KeyContainerName = info.KeyContainerName;
                csp.KeyNumber = (int)info.KeyNumber;
                if (info.MachineKeyStore)
                    csp.Flags |= CspProviderFlags.UseMachineKeyStore;
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
