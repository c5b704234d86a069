/*
 * STAND-IN for the master-token library (BelnoFen.Common.MasterToken) that the engine imports and
 * that is not available. Only the members the engine calls are here. A token is signed text
 * issued by the master server; this stand-in holds no private key and makes no token: it only
 * reads a serialized token and verifies its RSA (SHA-1) signature against the game's public key,
 * the way the engine's own RSACryptoProvider signs and verifies.
 */
namespace BelnoFen.Common.MasterToken
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// A token as issued by the master server: its text entries and their signature.
    /// </summary>
    public struct MasterTokenFile
    {
        public MasterTokenFile(string[] entries, byte[] signature)
        {
            this.Entries = entries;
            this.Signature = signature;
        }

        public string[] Entries { get; }

        public byte[] Signature { get; }
    }

    public static class MasterTokenFileUtility
    {
        private const char EntriesSeparator = '\n';

        private const char SignatureSeparator = '|';

        /// <summary>
        /// Entries this client adds to its token requests (for example "SteamUserID=42").
        /// </summary>
        public static string[] LocalEntries { get; private set; } = new string[0];

        /// <summary>
        /// Reads a serialized token and verifies its signature over the entries and the game key;
        /// throws when the text or the signature is not valid.
        /// </summary>
        public static MasterTokenFile FromString(string serialized, string publicKeyXml, string gameKey)
        {
            var parts = serialized.Split(SignatureSeparator);
            if (parts.Length != 2)
            {
                throw new FormatException("Not a master token");
            }

            var entriesText = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
            var signature = Convert.FromBase64String(parts[1]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(GetSignedData(entriesText, gameKey), new SHA1CryptoServiceProvider(), signature))
                {
                    throw new CryptographicException("Master token signature is not valid");
                }
            }

            return new MasterTokenFile(entriesText.Split(EntriesSeparator), signature);
        }

        public static string Serialize(MasterTokenFile masterTokenFile)
        {
            var entriesText = string.Join(EntriesSeparator.ToString(), masterTokenFile.Entries);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(entriesText))
                   + SignatureSeparator
                   + Convert.ToBase64String(masterTokenFile.Signature);
        }

        public static void Setup(params string[] entries)
        {
            LocalEntries = entries ?? new string[0];
        }

        private static byte[] GetSignedData(string entriesText, string gameKey)
        {
            return Encoding.UTF8.GetBytes(gameKey + EntriesSeparator + entriesText);
        }
    }
}
