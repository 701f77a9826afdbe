namespace Mindscape.Elrolix.APM.Utilities;

/// <summary>
/// CRC-32C (Castagnoli) of a byte range, as the trace details frame stores it; the table work is
/// done by one shared <see cref="Crc32CProxy"/>.
/// </summary>
internal static class Crc32CAlgorithm
{
    private static readonly Crc32CProxy Proxy = new();

    public static uint Compute(byte[] input, int offset, int length) => Proxy.Append(0, input, offset, length);
}
