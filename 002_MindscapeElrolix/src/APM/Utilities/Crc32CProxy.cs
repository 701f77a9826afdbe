/*
 * Computes CRC-32C checksums using sixteen 256-entry lookup tables, built once per instance.
 * Append folds 16 input bytes per round through those tables, then handles any remaining bytes one
 * at a time.
 */
namespace Mindscape.Elrolix.APM.Utilities;

internal class Crc32CProxy
{
    private const uint Poly = 0x82f63b78; // CRC-32C Castagnoli

    private readonly uint[] _table = new uint[16 * 256];
    
    internal Crc32CProxy()
    {
        Init(Poly);
    }
    
    /// <summary>
    /// Row t holds byte i's CRC after it has been shifted through t further zero bytes. In one
    /// round, each of 16 bytes is looked up in the row matching how many bytes follow it.
    /// </summary>
    protected void Init(uint poly)
    {
        var table = _table;
        for (uint i = 0; i < 256; i++)
        {
            var res = i;
            for (var t = 0; t < 16; t++)
            {
                for (var k = 0; k < 8; k++)
                    res = (res & 1) == 1 ? poly ^ (res >> 1) : (res >> 1);
                table[t*256 + i] = res;
            }
        }
    }

    /// <summary>
    /// The crc argument is a previous result, or 0 to start. XOR with all ones at entry and exit
    /// undoes and reapplies the final inversion. So Append(Append(0, a), b) equals the checksum of
    /// a followed by b.
    /// </summary>
    public uint Append(uint crc, byte[] input, int offset, int length)
    {
        var crcLocal = uint.MaxValue ^ crc;
        var table = _table;
        while (length >= 16)
        {
            var a = table[(3 * 256) + input[offset + 12]]
                  ^ table[(2 * 256) + input[offset + 13]]
                  ^ table[(1 * 256) + input[offset + 14]]
                  ^ table[(0 * 256) + input[offset + 15]];

            var b = table[(7 * 256) + input[offset + 8]]
                  ^ table[(6 * 256) + input[offset + 9]]
                  ^ table[(5 * 256) + input[offset + 10]]
                  ^ table[(4 * 256) + input[offset + 11]];

            var c = table[(11 * 256) + input[offset + 4]]
                  ^ table[(10 * 256) + input[offset + 5]]
                  ^ table[(9 * 256) + input[offset + 6]]
                  ^ table[(8 * 256) + input[offset + 7]];

            // Only the first four bytes of a block overlap the running register, so only they are
            // mixed with crcLocal.
            var d = table[(15 * 256) + ((crcLocal ^ input[offset]) & 0xff)]
                  ^ table[(14 * 256) + (((crcLocal >> 8) ^ input[offset + 1]) & 0xff)]
                  ^ table[(13 * 256) + (((crcLocal >> 16) ^ input[offset + 2]) & 0xff)]
                  ^ table[(12 * 256) + (((crcLocal >> 24) ^ input[offset + 3]) & 0xff)];

            crcLocal = d ^ c ^ b ^ a;
            offset += 16;
            length -= 16;
        }

        // The 0–15 leftover bytes use row 0, the plain byte-at-a-time table. A zero length skips
        // this loop.
        while (--length >= 0)
            crcLocal = table[(int)(crcLocal ^ input[offset++]) & 0xff] ^ crcLocal >> 8;

        return crcLocal ^ uint.MaxValue;
    }
}
