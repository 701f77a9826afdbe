/*
 * Decodes a binary variable record into a VariableInfo tree. Parse catches any failure, including
 * out-of-range reads on a truncated payload, and rethrows it together with the payload bytes.
 * ParseCore reads the type and name header and returns early for types that carry no value. It
 * recurses into the length-prefixed members of objects and structs and hands every other type to
 * DecodeValue, which reads scalars, strings or arrays. ParseArray calls back into ParseCore for
 * nested arrays, and the optional caches reuse name strings and boxed primitives across calls.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Agent.Model.Exceptions;

namespace Mindscape.Elrolix.Agent.Model.Conversion;

internal static class BinaryVariableInfoParser
{
    internal static VariableInfo Parse(
        ReadOnlySpan<byte> payload,
        AsciiStringCache? stringCache = null,
        PrimitiveValueCache? valueCache = null)
    {
        try
        {
            return ParseCore(payload, stringCache, valueCache);
        }
        catch (Exception ex)
        {
            // A span cannot be stored on an exception object, so the bytes are copied into an
            // array.
            throw new WireProtocolParsingException(payload.ToArray(), ex);
        }
    }

    private static VariableInfo ParseCore(
        ReadOnlySpan<byte> payload,
        AsciiStringCache? stringCache,
        PrimitiveValueCache? valueCache)
    {
        // The header is one type byte, one name-length byte and that many ASCII name bytes; for a
        // name of "abc" the bytes are type, 3, 'a', 'b', 'c', and the offset ends at 5.
        var offset = 0;
        var result = new VariableInfo(false)
        {
            Type = (VariableType)payload[offset++],
        };

        // A single length byte caps names at 255 bytes; a slice past the end throws, and Parse
        // wraps the exception.
        var nameLength = payload[offset++];
        result.Name = DecodeAscii(payload.Slice(offset, nameLength), stringCache);
        offset += nameLength;

        if (result.Type == VariableType.VT_VOID ||
            result.Type == VariableType.VT_NULLSTRING ||
            result.Type == VariableType.VT_NULLOBJECT ||
            result.Type == VariableType.VT_EMPTYSTRING)
        {
            return result;
        }

        if (result.Type == VariableType.VT_OBJECT || result.Type == VariableType.VT_STRUCT)
        {
            // An object or struct with nothing after its name ends here with no class name and no
            // members.
            if (offset >= payload.Length)
            {
                return result;
            }

            // After the class name come a one-byte member count and, for each member, a
            // little-endian int16 length followed by a complete nested record with its own header.
            var classLength = ReadInt16(payload, ref offset);
            result.ClassName = DecodeAscii(payload.Slice(offset, classLength), stringCache);
            offset += classLength;

            var valueCount = payload[offset++];
            SetValueCapacity(result, valueCount);
            for (var i = 0; i < valueCount; i++)
            {
                var valueLength = ReadInt16(payload, ref offset);
                // Each member is parsed from its own slice, so its offsets start at zero and
                // cannot run into the next member.
                result.AddValue(ParseCore(payload.Slice(offset, valueLength), stringCache, valueCache));
                offset += valueLength;
            }

            return result;
        }

        DecodeValue(result, payload.Slice(offset), stringCache, valueCache);
        return result;
    }

    private static void DecodeValue(
        VariableInfo result,
        ReadOnlySpan<byte> payload,
        AsciiStringCache? stringCache,
        PrimitiveValueCache? valueCache)
    {
        // Scalars are read little-endian from the start of the slice, and bytes beyond the value's
        // width are ignored; a type with no case adds no value.
        switch (result.Type)
        {
            case VariableType.VT_BOOLEAN:
                result.SetScalarValue(payload[0] != 0);
                break;
            case VariableType.VT_BYTE:
                result.SetScalarValue(payload[0]);
                break;
            case VariableType.VT_SHORT:
                result.SetScalarValue(BinaryPrimitives.ReadInt16LittleEndian(payload));
                break;
            case VariableType.VT_UNSIGNED_SHORT:
                result.SetScalarValue(BinaryPrimitives.ReadUInt16LittleEndian(payload));
                break;
            case VariableType.VT_INT32:
                result.SetScalarValue(BinaryPrimitives.ReadInt32LittleEndian(payload));
                break;
            case VariableType.VT_UNSIGNED_INT32:
                result.SetScalarValue(BinaryPrimitives.ReadUInt32LittleEndian(payload));
                break;
            case VariableType.VT_LONG:
                result.SetScalarValue(BinaryPrimitives.ReadInt64LittleEndian(payload));
                break;
            case VariableType.VT_UNSIGNED_LONG:
                result.SetScalarValue(BinaryPrimitives.ReadUInt64LittleEndian(payload));
                break;
            case VariableType.VT_FLOAT:
                result.SetScalarValue(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(payload)));
                break;
            case VariableType.VT_DOUBLE:
                result.SetScalarValue(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload)));
                break;
            case VariableType.VT_STRING:
                // A string is an int16 byte count followed by that many bytes; the packed ASCII
                // form is tried first, and UTF-16 is the fallback.
                var stringLength = BinaryPrimitives.ReadInt16LittleEndian(payload);
                var stringPayload = payload.Slice(2, stringLength);
                if (!result.TrySetPackedAsciiString(stringPayload))
                    result.AddValue(ReadUtf16String(stringPayload));
                break;
            case VariableType.VT_LARGESTRING:
                // The int32 is the full declared byte length, but at most 4096 bytes that are
                // actually present get decoded. With a declared 10000 and 4096 bytes present, the
                // value is a 2048-character preview followed by " (+ 5904 more bytes)".
                var largeStringLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
                var previewLength = Math.Min(4096, payload.Length - 4);
                var previewValue = ReadUtf16String(payload.Slice(4, previewLength));
                // Max clamps the count to zero when the declared length does not exceed the
                // preview, so no suffix is added.
                var remainingByteCount = Math.Max(0, largeStringLength - previewLength);
                if (remainingByteCount > 0)
                    previewValue += $" (+ {remainingByteCount} more bytes)";
                result.AddValue(previewValue);
                break;
            case VariableType.VT_ARRAY:
                ParseArray(result, payload, stringCache, valueCache);
                break;
        }
    }

    /// <summary>
    /// An array is an element-type byte and a one-byte count (up to 255), followed by the elements
    /// packed back to back; three VT_INT32 items take 12 bytes after the two header bytes.
    /// </summary>
    private static void ParseArray(
        VariableInfo result,
        ReadOnlySpan<byte> payload,
        AsciiStringCache? stringCache,
        PrimitiveValueCache? valueCache)
    {
        var offset = 0;
        result.TypeArgument = (VariableType)payload[offset++];
        var itemCount = payload[offset++];
        SetValueCapacity(result, itemCount);

        // Each case advances the offset by the element's fixed width; a read past the end throws,
        // and Parse wraps the exception.
        switch (result.TypeArgument)
        {
            case VariableType.VT_BOOLEAN:
                for (var i = 0; i < itemCount; i++)
                    result.AddValue(GetBoxedValue(payload[offset++] != 0, valueCache));
                break;
            case VariableType.VT_BYTE:
                for (var i = 0; i < itemCount; i++)
                    result.AddValue(GetBoxedValue(payload[offset++], valueCache));
                break;
            case VariableType.VT_SHORT:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadInt16LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 2;
                }
                break;
            case VariableType.VT_UNSIGNED_SHORT:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 2;
                }
                break;
            case VariableType.VT_INT32:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 4;
                }
                break;
            case VariableType.VT_UNSIGNED_INT32:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 4;
                }
                break;
            case VariableType.VT_FLOAT:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(offset))),
                        valueCache));
                    offset += 4;
                }
                break;
            case VariableType.VT_LONG:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 8;
                }
                break;
            case VariableType.VT_UNSIGNED_LONG:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(offset)),
                        valueCache));
                    offset += 8;
                }
                break;
            case VariableType.VT_DOUBLE:
                for (var i = 0; i < itemCount; i++)
                {
                    result.AddValue(GetBoxedValue(
                        BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(offset))),
                        valueCache));
                    offset += 8;
                }
                break;
            case VariableType.VT_ARRAY:
                for (var i = 0; i < itemCount; i++)
                {
                    // Nested arrays are the only element kind with an int16 length prefix, and
                    // each one is a full record with its own type and name header.
                    var valueLength = ReadInt16(payload, ref offset);
                    result.AddValue(ParseCore(payload.Slice(offset, valueLength), stringCache, valueCache));
                    offset += valueLength;
                }
                break;
            default:
                // Strings, objects and any other element types have no array encoding here; this
                // exception also reaches the caller wrapped by Parse.
                throw new InvalidDataException($"Unsupported array element type: {result.TypeArgument}");
        }
    }

    /// <summary>
    /// Each overload returns the cache's box when a cache is given and boxes the value directly
    /// otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(bool value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(byte value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(short value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(ushort value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(int value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(uint value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(long value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(ulong value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(float value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetBoxedValue(double value, PrimitiveValueCache? cache)
        => cache is { } boxedValueCache ? boxedValueCache.GetOrAdd(value) : value;

    private static void SetValueCapacity(VariableInfo result, int capacity)
        => result.SetValueCapacity(capacity);

    /// <summary>
    /// Reads a little-endian int16 at the offset and moves the offset past it, so callers can chain
    /// reads.
    /// </summary>
    private static short ReadInt16(ReadOnlySpan<byte> payload, ref int offset)
    {
        var value = BinaryPrimitives.ReadInt16LittleEndian(payload.Slice(offset));
        offset += 2;
        return value;
    }

    private static string ReadUtf16String(ReadOnlySpan<byte> payload)
    {
        // UTF-16 uses two bytes per code unit, so an odd byte count cannot be a complete string.
        if (payload.Length % 2 != 0)
            throw new InvalidDataException($"UTF-16 payload length must be even, but was {payload.Length}");

        return Encoding.Unicode.GetString(payload);
    }

    /// <summary>
    /// The cache's GetOrAdd returns a string, so the direct decode runs only when no cache was
    /// given.
    /// </summary>
    private static string DecodeAscii(ReadOnlySpan<byte> payload, AsciiStringCache? stringCache)
        => stringCache?.GetOrAdd(payload) ?? Encoding.ASCII.GetString(payload);
}
