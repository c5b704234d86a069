/*
 * Encrypts and decrypts strings with a key and IV derived from a password and salt, returning or
 * accepting Base64 text. Both directions draw the key and then the IV from the same PBKDF2 byte
 * stream and encode text as UTF-16. They use the shared AES instance unless another
 * SymmetricAlgorithm is passed as the extension target. Text encrypted with one password, salt and
 * algorithm setting must be decrypted with the same ones.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelnoFen.GameEngine.Common.Helpers;

namespace BelnoFen.GameEngine.Common.Cryptography
{
    public static class CryptoUtility
    {
        /// <summary>
        /// One instance is shared by every default call; each call creates its own transform from
        /// it.
        /// </summary>
        private static readonly SymmetricAlgorithm DefaultAlgorithm = CreateDefaultCryptoProvider();

        public static string Decrypt(string text, string password, string salt)
        {
            return Decrypt(DefaultAlgorithm, text, password, salt);
        }

        public static string Decrypt(
            this SymmetricAlgorithm algorithm,
            string text,
            string password,
            string salt)
        {
            // The salt becomes UTF-16 bytes, and Rfc2898DeriveBytes rejects salts shorter than 8
            // bytes, so the salt needs at least 4 characters.
            var deriveBytes = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));
            var key = deriveBytes.GetBytes(algorithm.KeySize >> 3);
            // Drawn after the key from the same byte stream: with a 256-bit key and a 128-bit
            // block, the first 32 bytes are the key and the next 16 the IV, so this order must
            // match Encrypt.
            var iv = deriveBytes.GetBytes(algorithm.BlockSize >> 3);

            using (var transform = algorithm.CreateDecryptor(key, iv))
            {
                var buffer = Convert.FromBase64String(text);

                using (var stream = new MemoryStream(buffer))
                using (var crypto = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.Unicode))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static string Encrypt(string value, string password, string salt)
        {
            return Encrypt(DefaultAlgorithm, value, password, salt);
        }

        public static string Encrypt(
            this SymmetricAlgorithm algorithm,
            string value,
            string password,
            string salt)
        {
            var deriveBytes = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));
            var key = deriveBytes.GetBytes(algorithm.KeySize >> 3);
            var iv = deriveBytes.GetBytes(algorithm.BlockSize >> 3);

            using (var transform = algorithm.CreateEncryptor(key, iv))
            {
                using (var stream = new MemoryStream())
                {
                    // The writer and the CryptoStream are closed before ToArray so the final
                    // padded block is flushed; an empty value still yields one 16-byte block,
                    // which is 24 Base64 characters.
                    using (var crypto = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(crypto, Encoding.Unicode))
                    {
                        writer.Write(value);
                    }

                    var buffer = stream.ToArray();
                    return Convert.ToBase64String(buffer);
                }
            }
        }

        /// <summary>
        /// Same choice as in AESCryptoProvider: AesManaged under Mono, AesCryptoServiceProvider
        /// elsewhere.
        /// </summary>
        private static SymmetricAlgorithm CreateDefaultCryptoProvider()
        {
            SymmetricAlgorithm algorithm;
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
