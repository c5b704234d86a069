using BelnoFen.GameEngine.Common.Cryptography;

namespace BelnoFen.Tests
{
    /// <summary>
    /// One RSA key pair for the test run: the public half is the game's key that TestGameInfo hands
    /// to the library, the private half signs what a master server would sign.
    /// </summary>
    public static class TestKeys
    {
        public static readonly string PrivateKeyXml;

        public static readonly string PublicKeyXml;

        static TestKeys()
        {
            RSACryptoProvider.GenerateRSACryptoKeys(out PrivateKeyXml, out PublicKeyXml, 1024);
        }
    }
}
