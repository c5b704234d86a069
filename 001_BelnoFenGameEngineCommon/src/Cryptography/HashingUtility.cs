/*
 * Computes a SHA-256 hash of a byte array and returns it as lowercased Base64, using one hash
 * object shared by all callers.
 */
using System;
using System.Security.Cryptography;

namespace BelnoFen.GameEngine.Common.Cryptography
{
    public static class HashingUtility
    {
        private static readonly HashAlgorithm algorithm;

        static HashingUtility()
        {
            try
            {
                algorithm = new SHA256Managed();
            }
            catch (InvalidOperationException)
            {
                // Use CNG on FIPS-compliant systems
                algorithm = new SHA256Cng();
            }
        }

        public static string GetHash(byte[] data)
        {
            byte[] result;
            // HashAlgorithm instances keep state between calls, so the shared one is locked around
            // ComputeHash.
            lock (algorithm)
            {
                result = algorithm.ComputeHash(data);
            }

            // 32 hash bytes give 44 Base64 characters; because of the lowercasing, a result
            // matches other GetHash output but not plain Base64 of the same hash.
            return Convert.ToBase64String(result).ToLowerInvariant();
        }
    }
}
