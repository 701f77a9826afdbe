/*
 * Maps an API key to a blacklist file name built from the SHA-256 of a fixed prefix plus the key,
 * so the name does not contain the key. It also recognises file names of that exact shape.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class BlacklistUtils
    {
        private const string DigestDomain = "elrolix-apm-blacklist:v1\0";

        public static string GetBlacklistFilePath(IAgentPathConfiguration configuration, string apiKey)
        {
            return Path.Combine(
                configuration.BlacklistDirectoryPath,
                GetBlacklistFileName(apiKey));
        }

        public static string GetBlacklistFileName(string apiKey)
        {
            ValidateApiKey(apiKey);
            // Convert.ToHexString yields 64 upper-case digits for the 32-byte digest; lower-casing
            // them matches what IsLowerHex requires.
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(DigestDomain + apiKey));
            return "v1-" + Convert.ToHexString(digest).ToLowerInvariant() + ".txt";
        }

        public static bool IsOwnedBlacklistFileName(string fileName)
        {
            // 71 is "v1-" (3) plus 64 hex digits plus ".txt" (4). Only the shape is checked; the
            // name cannot be traced back to a key.
            if (fileName == null || fileName.Length != 71) {
                return false;
            }
            return fileName.StartsWith("v1-", StringComparison.Ordinal)
                && fileName.EndsWith(".txt", StringComparison.Ordinal)
                && IsLowerHex(fileName.AsSpan(3, 64));
        }

        private static bool IsLowerHex(ReadOnlySpan<char> value)
        {
            foreach (char character in value) {
                bool decimalDigit = character >= '0' && character <= '9';
                bool lowerHexLetter = character >= 'a' && character <= 'f';
                if (!decimalDigit && !lowerHexLetter) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects keys with surrounding whitespace even when they trim to a valid key, so the hash
        /// always covers the exact text given.
        /// </summary>
        private static void ValidateApiKey(string apiKey)
        {
            if (!ApiKeyValidation.TryNormalize(apiKey, out string normalized)
                || !string.Equals(apiKey, normalized, StringComparison.Ordinal)) {
                throw new ArgumentException(
                    "The API key has an invalid blacklist identity format.",
                    nameof(apiKey));
            }
        }

        /// <summary>
        /// Constructing a DirectoryInfo neither creates nor checks the folder.
        /// </summary>
        public static DirectoryInfo GetBlacklistFolder(IAgentPathConfiguration configuration)
        {
            return new DirectoryInfo(configuration.BlacklistDirectoryPath);
        }
    }
}
