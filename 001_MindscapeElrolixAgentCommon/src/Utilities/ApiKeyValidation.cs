/*
 * Checks that an API key, once trimmed, is a single base64 token of at most 128 characters that
 * decodes to 16–64 bytes. The trimmed text is returned through the out parameter even when the
 * check fails.
 */
using System;
using System.Buffers;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class ApiKeyValidation
    {
        private const int MinimumDecodedLength = 16;
        private const int MaximumDecodedLength = 64;
        private const int MaximumEncodedLength = 128;

        public static bool TryNormalize(string value, out string normalized)
        {
            normalized = value?.Trim() ?? string.Empty;
            if (normalized.Length == 0
                || normalized.Length > MaximumEncodedLength
                || normalized.Any(char.IsWhiteSpace)) {
                return false;
            }

            // The buffer is one byte over the maximum, so a longer decode either fails for lack of
            // room or reports 65 bytes, and both are rejected. For example, 24 padded characters
            // decode to 16 bytes, the smallest length accepted.
            Span<byte> decoded = stackalloc byte[MaximumDecodedLength + 1];
            return Convert.TryFromBase64String(
                       normalized,
                       decoded,
                       out int bytesWritten)
                   && bytesWritten >= MinimumDecodedLength
                   && bytesWritten <= MaximumDecodedLength;
        }
    }
}
