/*
 * Turns short ASCII byte sequences into strings, reusing one string instance when the same bytes
 * recur. GetOrAdd hashes the bytes and picks a two-slot bucket in a static array that every
 * instance shares. It compares both slots against the bytes before decoding anything. On a miss it
 * decodes a new string, stores it in the first slot and moves the previous first entry into the
 * second.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Model.Conversion;

internal sealed class AsciiStringCache
{
    internal static readonly AsciiStringCache Shared = new();

    private const int CacheSize = 512;
    private const uint FnvOffsetBasis = 2166136261;
    private const uint FnvPrime = 16777619;

    /// <summary>
    /// Holds CacheSize buckets of two adjacent slots each; a null slot is empty and never matches.
    /// </summary>
    private static readonly string[] Entries = new string[CacheSize * 2];

    internal string GetOrAdd(ReadOnlySpan<byte> payload)
    {
        var hash = CalculateHash(payload);
        // Masking with 511 keeps the low nine bits, and doubling gives the bucket's first slot;
        // for a hash of 0x12345 the mask yields 325, so the slots are 650 and 651.
        var primaryIndex = (int)((hash & (CacheSize - 1)) * 2);

        ref var primary = ref Entries[primaryIndex];
        var primaryValue = Volatile.Read(ref primary);
        if (IsSameValue(payload, primaryValue))
            return primaryValue!;

        ref var secondary = ref Entries[primaryIndex + 1];
        var secondaryValue = Volatile.Read(ref secondary);
        if (IsSameValue(payload, secondaryValue))
            return secondaryValue!;

        var value = Encoding.ASCII.GetString(payload);
        // Moving the old primary into the secondary slot before overwriting it keeps the bucket's
        // two most recent strings and drops the older secondary.
        Volatile.Write(ref secondary, primaryValue);
        Volatile.Write(ref primary, value);
        return value;
    }

    private static uint CalculateHash(ReadOnlySpan<byte> payload)
    {
        // CRC32C hardware is used only for payloads of eight bytes or more. The hash is seeded
        // with the FNV basis mixed with the length, then takes 8-byte words, at most one 4-byte
        // word and then single bytes; a 13-byte payload uses one of each. The three paths give
        // different hashes, which only matters within this process because the hash only indexes
        // this array.
        if (payload.Length >= 8 && Crc32.Arm64.IsSupported)
        {
            var hash = unchecked(FnvOffsetBasis ^ (uint)payload.Length);
            var index = 0;
            for (; index <= payload.Length - 8; index += 8)
                hash = Crc32.Arm64.ComputeCrc32C(hash, BinaryPrimitives.ReadUInt64LittleEndian(payload[index..]));

            if (index <= payload.Length - 4)
            {
                hash = Crc32.ComputeCrc32C(hash, BinaryPrimitives.ReadUInt32LittleEndian(payload[index..]));
                index += 4;
            }

            while (index < payload.Length)
                hash = Crc32.ComputeCrc32C(hash, payload[index++]);

            return hash;
        }

        if (payload.Length >= 8 && Sse42.X64.IsSupported)
        {
            var hash = unchecked(FnvOffsetBasis ^ (uint)payload.Length);
            var index = 0;
            for (; index <= payload.Length - 8; index += 8)
                hash = (uint)Sse42.X64.Crc32(hash, BinaryPrimitives.ReadUInt64LittleEndian(payload[index..]));

            if (index <= payload.Length - 4)
            {
                hash = Sse42.Crc32(hash, BinaryPrimitives.ReadUInt32LittleEndian(payload[index..]));
                index += 4;
            }

            while (index < payload.Length)
                hash = Sse42.Crc32(hash, payload[index++]);

            return hash;
        }

        return CalculatePortableHash(payload);
    }

    private static uint CalculatePortableHash(ReadOnlySpan<byte> payload)
    {
        var hash = unchecked(FnvOffsetBasis ^ (uint)payload.Length);
        var index = 0;
        for (; index <= payload.Length - 8; index += 8)
        {
            var value = BinaryPrimitives.ReadUInt64LittleEndian(payload[index..]);
            // Folds both 32-bit halves of the word into the hash before each multiply.
            hash ^= (uint)value ^ (uint)(value >> 32);
            hash *= FnvPrime;
        }

        if (index <= payload.Length - 4)
        {
            hash ^= BinaryPrimitives.ReadUInt32LittleEndian(payload[index..]);
            hash *= FnvPrime;
            index += 4;
        }

        while (index < payload.Length)
        {
            hash ^= payload[index++];
            hash *= FnvPrime;
        }

        return hash;
    }

    internal static bool IsSameValue(ReadOnlySpan<byte> payload, string? value)
        => value is not null && Ascii.Equals(payload, value.AsSpan());
}
