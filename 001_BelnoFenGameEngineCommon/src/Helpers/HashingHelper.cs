/*
 * Hashes a string's ASCII bytes with HashingUtility; non-ASCII characters become '?' first, so "é"
 * and "ü" hash alike.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class HashingHelper
    {
        public static string GetHash(string valueToHash)
        {
            return Cryptography.HashingUtility.GetHash(Encoding.ASCII.GetBytes(valueToHash));
        }
    }
}
