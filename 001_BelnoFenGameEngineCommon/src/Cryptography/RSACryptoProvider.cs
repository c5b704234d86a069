/*
 * Does RSA encryption and signing behind ICryptoProvider, built from XML key strings. The instance
 * imports the private key when one is given, otherwise the public key. Decrypt demands a private
 * key string and Encrypt a public key string, so a holder of the public key alone can encrypt and
 * verify, while a holder of the private key can decrypt and sign. GenerateRSACryptoKeys produces a
 * matching pair of XML strings.
 */
using System;
using System.Security.Cryptography;

namespace BelnoFen.GameEngine.Common.Cryptography
{
    public class RSACryptoProvider : ICryptoProvider
    {
        private readonly string privateKeyXml;

        private readonly string publicKeyXml;

        private readonly RSACryptoServiceProvider rsa;

        private bool isDisposed;

        public RSACryptoProvider(string privateKeyXml, string publicKeyXml)
        {
            this.privateKeyXml = privateKeyXml;
            this.publicKeyXml = publicKeyXml;
            // The 2048 size is replaced by the size of the imported key; PersistKeyInCsp false
            // keeps the key out of the machine's key container.
            this.rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            this.rsa.FromXmlString(privateKeyXml ?? publicKeyXml);
        }

        public string Name => "RSA";

        public string PublicKeyXml => this.publicKeyXml;

        // ReSharper disable once InconsistentNaming
        public static void GenerateRSACryptoKeys(
            out string cryptoPrivateKeyXml,
            out string cryptoPublicKeyXml,
            int keySize = 2048)
        {
            using (var rsaProvider = new RSACryptoServiceProvider(keySize))
            {
                cryptoPrivateKeyXml = rsaProvider.ToXmlString(includePrivateParameters: true);
                cryptoPublicKeyXml = rsaProvider.ToXmlString(includePrivateParameters: false);

                rsaProvider.PersistKeyInCsp = false;
            }
        }

        public byte[] Decrypt(byte[] encryptedData)
        {
            // Checks the stored string, not which key was imported.
            if (this.privateKeyXml == null)
            {
                throw new Exception("Don't have RSA private key");
            }

            return this.rsa.Decrypt(encryptedData, fOAEP: true);
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            this.rsa.Clear();
        }

        public byte[] Encrypt(byte[] decryptedData)
        {
            // When only privateKeyXml was supplied this throws, even though the imported private
            // key also holds the public parameters.
            if (this.publicKeyXml == null)
            {
                throw new Exception("Don't have RSA public key");
            }

            // OAEP with SHA-1 caps the input at the key size in bytes minus 42, which is 214 bytes
            // for a 2048-bit key.
            return this.rsa.Encrypt(decryptedData, fOAEP: true);
        }

        public byte[] SignData(byte[] data)
        {
            // Signs a SHA-1 digest of the data and needs the private key to have been imported.
            return this.rsa.SignData(data, new SHA1CryptoServiceProvider());
        }

        public override string ToString()
        {
            return this.Name;
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            return this.rsa.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
        }
    }
}
