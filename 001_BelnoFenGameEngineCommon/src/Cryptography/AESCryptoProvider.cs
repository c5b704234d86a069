/*
 * Encrypts and decrypts byte arrays with AES behind ICryptoProvider, using a key and IV fixed at
 * construction. GenerateCryptoKeys makes a fresh key and IV, and both sides must hold the same
 * pair. Each Encrypt or Decrypt call builds a new transform from the stored key and IV, so calls
 * share no cipher state.
 */
using System.IO;
using System.Security.Cryptography;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Helpers;

namespace BelnoFen.GameEngine.Common.Cryptography
{
    public class AESCryptoProvider : ICryptoProvider
    {
        private readonly Aes aes;

        private bool isDisposed;

        public AESCryptoProvider(byte[] sharedKey, byte[] cryptoIV)
        {
            this.aes = CreateCryptoProvider();
            // Assigning Key also sets KeySize to the key's length, so the 256 from
            // CreateCryptoProvider is replaced by whatever length the key has.
            this.aes.Key = sharedKey;
            this.aes.IV = cryptoIV;
        }

        public string Name => "AES";

        public static void GenerateCryptoKeys(out byte[] cryptoSharedKey, out byte[] cryptoSharedIV)
        {
            using (var aes = CreateCryptoProvider())
            {
                // Gives a 16-byte key; the IV is 16 bytes because the block size is 128 bits.
                aes.KeySize = 128;
                aes.GenerateKey();
                aes.GenerateIV();

                cryptoSharedKey = aes.Key;
                cryptoSharedIV = aes.IV;
            }
        }

        public byte[] Decrypt(byte[] encryptedData)
        {
            byte[] decryptedData;
            using (var decryptor = this.aes.CreateDecryptor(this.aes.Key, this.aes.IV))
            using (var stream = new MemoryStream(encryptedData))
            using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
            using (var reader = new BinaryReader(cryptoStream))
            {
                // The CryptoStream decrypts as it is read and drops the padding of the final
                // block.
                decryptedData = reader.ReadAllBytes();
            }

            return decryptedData;
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            this.aes.Clear();
        }

        public byte[] Encrypt(byte[] decryptedData)
        {
            byte[] encryptedData;
            using (var encryptor = this.aes.CreateEncryptor(this.aes.Key, this.aes.IV))
            using (var stream = new MemoryStream())
            {
                // This inner using must close the CryptoStream before ToArray, since closing
                // flushes the last padded block; with the default PKCS7 padding, 20 input bytes
                // become 32.
                using (var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                using (var writer = new BinaryWriter(cryptoStream))
                {
                    writer.Write(decryptedData);
                }

                encryptedData = stream.ToArray();
            }

            return encryptedData;
        }

        public override string ToString()
        {
            return this.Name;
        }

        private static Aes CreateCryptoProvider()
        {
            Aes algorithm;
            // Picks AesManaged when MonoHelper.IsMono is true and AesCryptoServiceProvider
            // otherwise; both get the same key and block sizes.
            if (!MonoHelper.IsMono)
            {
                algorithm = new AesCryptoServiceProvider();
            }
            else
            {
                algorithm = new AesManaged();
            }

            algorithm.KeySize = 256;
            algorithm.BlockSize = 128;
            return algorithm;
        }
    }
}
