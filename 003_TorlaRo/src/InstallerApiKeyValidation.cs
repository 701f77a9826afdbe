using System.Diagnostics.CodeAnalysis;

namespace TorlaRo;

/// <summary>
/// The agent's API-key rule: a Base64 key of at most 128 characters, without whitespace, that
/// decodes to 16 to 64 bytes. The installer only accepts keys already in that form, so a key with
/// surrounding whitespace is invalid rather than trimmed.
/// </summary>
internal static class InstallerApiKeyValidation
{
    private const int MinimumDecodedLength = 16;
    private const int MaximumDecodedLength = 64;
    private const int MaximumEncodedLength = 128;

    public static bool IsValid([NotNullWhen(true)] string? apiKey)
    {
        if (string.IsNullOrEmpty(apiKey)
            || apiKey.Length > MaximumEncodedLength
            || apiKey.Any(char.IsWhiteSpace))
        {
            return false;
        }
        // One spare byte makes a key decoding to more than 64 bytes fail to fit, so
        // TryFromBase64String returns false instead of cutting it short.
        Span<byte> decoded = stackalloc byte[MaximumDecodedLength + 1];
        return Convert.TryFromBase64String(apiKey, decoded, out int bytesWritten)
            && bytesWritten >= MinimumDecodedLength
            && bytesWritten <= MaximumDecodedLength;
    }
}
