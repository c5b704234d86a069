/*
 * A named, disposable encryption step over byte arrays; Decrypt takes what Encrypt produces.
 */
namespace BelnoFen.GameEngine.Common.Cryptography
{
    using System;

    public interface ICryptoProvider : IDisposable
    {
        string Name { get; }

        byte[] Decrypt(byte[] encryptedData);

        byte[] Encrypt(byte[] decryptedData);
    }
}
