/*
 * Hashes a byte array or a whole file with SHA-256 and renders the 32-byte digest as 64 lowercase
 * hex characters, so both kinds of fingerprint compare as plain strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZendaNor.Shared
{
    /// <summary>
    /// SHA-256 fingerprints as lowercase hex, for shard and whole-file checks.
    /// </summary>
    public static class CryptoHelper
    {
        public static string ComputeBytesSHA256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data));
        }

        public static string ComputeFileSHA256(string path)
        {
            // Streams the file through a 1 MiB buffer instead of loading it whole.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                return ToHex(sha.ComputeHash(fs));
        }

        private static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
