/*
 * A pass-through ICryptoProvider for when no encryption is wanted: Encrypt and Decrypt return the
 * very array they were given, and Dispose has nothing to release. The constructor is protected, so
 * callers use the shared Instance.
 */
namespace BelnoFen.GameEngine.Common.Cryptography
{
    public class EmptyCryptoProvider : ICryptoProvider
    {
        public static readonly ICryptoProvider Instance = new EmptyCryptoProvider();

        protected EmptyCryptoProvider()
        {
        }

        public string Name => "no encryption";

        public byte[] Decrypt(byte[] encryptedData)
        {
            return encryptedData;
        }

        public void Dispose()
        {
        }

        public byte[] Encrypt(byte[] decryptedData)
        {
            return decryptedData;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
