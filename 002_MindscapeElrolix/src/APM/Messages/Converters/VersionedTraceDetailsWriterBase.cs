using Mindscape.Elrolix.APM.Messages.Binary;

using System;
using System.Buffers.Binary;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Serves as the base class for writing versioned trace details to a binary payload, providing methods for
/// serializing various components of trace information such as headers, method calls, queries, and metadata.
/// </summary>
/// <remarks>VersionedTraceDetailsWriterBase defines the contract and utility methods for writing trace
/// details in a version-specific binary format. It is intended to be subclassed by concrete implementations that handle
/// serialization for specific trace details versions. The class provides helper methods for writing primitive data
/// types and strings in a consistent format. All operations are designed to be thread-safe if the underlying data
/// structures are not modified during serialization.</remarks>
public abstract class VersionedTraceDetailsWriterBase : IVersionedTraceDetailsWriter
{
    /// <summary>
    /// The two zero bytes read back as a length or count of 0. The same instance is shared by every
    /// section that returns it.
    /// </summary>
    private byte[] _emptyHeader = new byte[sizeof(short)];

    /// <inheritdoc/>
    public abstract byte[] WriteHeader(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteMethods(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteQueries(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteExternals(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteExceptions(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteMethodCalls(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteExceptionCalls(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteQueryCalls(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteThreadCalls(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteExternalCalls(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteVariables(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteHttpDetails(HttpTraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteBlob(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteTags(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteRuntimeDetails(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteReturnValues(ITraceDetails details);

    /// <inheritdoc/>
    public abstract byte[] WriteMetadata(ITraceDetails details);

    /// <inheritdoc/>
    public byte[] EmptyHeader
    {
        get
        {
            // This returns the same array each time, so callers must not change it.
            return _emptyHeader;
        }
    }

    /// <summary>
    /// Writes a string value to the specified byte array at the given offset, encoding the string length followed by
    /// its ASCII bytes and updating the offset accordingly.
    /// </summary>
    /// <remarks>The method supports null strings by writing a length prefix of -1 and no subsequent bytes,
    /// which is useful for representing nullable strings in binary protocols. For empty strings, a length prefix of 0
    /// is written. The offset parameter is incremented by the total number of bytes written, allowing sequential string
    /// writes.</remarks>
    /// <param name="value">The string to write. May be null or empty. Only ASCII-encodable characters are supported.</param>
    /// <param name="payload">The byte array to which the string data will be written. Must be large enough to accommodate the writes.</param>
    /// <param name="offset">The zero-based position in the byte array at which to begin writing. This value is incremented by the total
    /// number of bytes written.</param>
    protected void WriteString(string? value, ref byte[] payload, ref int offset)
    {
        if (string.IsNullOrEmpty(value))
        {
            // The null and empty cases write only the two-byte marker and no text.
            WriteInt16(value == null ? (short)-1 : (short)0, payload, ref offset);
            return;
        }

        // The reader takes the length as a signed short, so text beyond 32767 chars is cut off
        // and the buffer, sized for the whole text, shrinks by the part left out.
        var length = Math.Min(value.Length, short.MaxValue);
        if (length < value.Length) Array.Resize(ref payload, payload.Length - (value.Length - length));
        WriteInt16((short)length, payload, ref offset);
        // The target span is exactly length bytes, so the buffer must have room for two plus the
        // char count from the current offset.
        Encoding.ASCII.GetBytes(value.AsSpan(0, length), payload.AsSpan(offset, length));
        offset += length;
    }

    /// <summary>
    /// Writes a 16-bit signed integer to the specified byte array at the given offset in little-endian format and
    /// advances the offset by two bytes.
    /// </summary>
    /// <remarks>The offset parameter is incremented by two bytes after the write operation, allowing
    /// sequential writes to the buffer. The caller is responsible for ensuring that the buffer has sufficient space at
    /// the specified offset.</remarks>
    /// <param name="value">The 16-bit signed integer to write to the byte array.</param>
    /// <param name="payload">The byte array to which the integer value will be written.</param>
    /// <param name="offset">The position within the byte array at which to begin writing. This value is incremented by two after the operation
    /// completes.</param>
    protected static void WriteInt16(short value, byte[] payload, ref int offset)
    {
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(offset), value);
        offset += 2;
    }

    /// <summary>
    /// Writes a 16-bit unsigned integer to the specified byte array at the given offset in little-endian order and
    /// advances the offset by two bytes.
    /// </summary>
    /// <remarks>The value is stored using little-endian byte order regardless of the system's native
    /// endianness. The offset parameter is incremented by two bytes after the write operation, allowing sequential
    /// writes to the buffer.</remarks>
    /// <param name="value">The 16-bit unsigned integer to write to the byte array.</param>
    /// <param name="payload">The byte array to which the integer value will be written. Must be large enough to accommodate the value at the
    /// specified offset.</param>
    /// <param name="offset">The zero-based position in the byte array at which to write the integer. This value is incremented by two after
    /// the operation completes.</param>
    protected static void WriteUInt16(ushort value, byte[] payload, ref int offset)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(offset), value);
        offset += 2;
    }

    /// <summary>
    /// Writes a 32-bit signed integer to the specified byte array at the given offset in little-endian format and
    /// advances the offset by four bytes.
    /// </summary>
    /// <remarks>The method always writes the value in little-endian order, regardless of the system's native
    /// architecture. This is useful for protocols or file formats that require consistent byte ordering. The caller is
    /// responsible for ensuring that the byte array has sufficient space at the specified offset.</remarks>
    /// <param name="value">The 32-bit signed integer to write to the byte array.</param>
    /// <param name="payload">The byte array to which the integer will be written. Must be large enough to accommodate the value at the
    /// specified offset.</param>
    /// <param name="offset">The position in the byte array at which to begin writing. This value is incremented by the number of bytes
    /// written.</param>
    protected static void WriteInt32(int value, byte[] payload, ref int offset)
    {
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(offset), value);
        offset += 4;
    }

    /// <summary>
    /// Writes an 64-bit integer to the specified byte array at the given offset, converting it to little-endian format
    /// if necessary.
    /// </summary>
    /// <remarks>The offset parameter is incremented by eight bytes after the write operation, making it
    /// suitable for sequential writes. The method handles endianness conversion automatically, ensuring
    /// platform-independent serialization.</remarks>
    /// <param name="value">The 64-bit integer to write to the byte array.</param>
    /// <param name="payload">The byte array to which the integer will be written. Must not be null.</param>
    /// <param name="offset">The zero-based position in the byte array at which to begin writing. This value is incremented by eight bytes
    /// after the operation.</param>
    protected static void WriteInt64(long value, byte[] payload, ref int offset)
    {
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(offset), value);
        offset += 8;
    }

    /// <summary>
    /// Writes a 64-bit unsigned integer to the specified byte array at the given offset, converting it to little-endian
    /// order if necessary.
    /// </summary>
    /// <remarks>The method handles endianness conversion automatically, ensuring that the integer is always
    /// written in little-endian format regardless of the system's native architecture. The offset parameter is
    /// incremented by eight bytes after the operation, allowing sequential writes to the buffer.</remarks>
    /// <param name="value">The 64-bit unsigned integer to write to the byte array. This value will be stored in little-endian order.</param>
    /// <param name="payload">The byte array to which the integer will be written. Must not be null and must have enough space to accommodate the
    /// value at the specified offset.</param>
    /// <param name="offset">The zero-based position in the byte array at which to begin writing the integer. This value is incremented by
    /// eight bytes after the operation completes.</param>
    protected static void WriteUInt64(ulong value, byte[] payload, ref int offset)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(offset), value);
        offset += 8;
    }

    /// <summary>
    /// Writes a Boolean value to the specified byte array at the given offset, encoded as a single byte (1 for true, 0
    /// for false), and advances the offset by one.
    /// </summary>
    /// <param name="value">The Boolean value to write to the byte array. True is encoded as 1; false as 0.</param>
    /// <param name="payload">The byte array in which the Boolean value is to be written. Must not be null and must have enough space to
    /// accommodate the value at the specified offset.</param>
    /// <param name="offset">The zero-based index in the byte array at which to write the Boolean value. This value is incremented by one
    /// after the write operation.</param>
    protected static void WriteBoolean(bool value, byte[] payload, ref int offset)
    {
        // The byte is written at the current position and the offset then moves on by one.
        payload[offset++] = value ? (byte)1 : (byte)0;
    }

    /// <summary>
    /// Represents a profiled call along with its associated serialized tracing data.
    /// </summary>
    /// <remarks>This structure is used to encapsulate information about a specific method or function call
    /// and its associated binary trace data. It is typically used in diagnostics or profiling scenarios where linking
    /// call metadata with serialized trace information is required.</remarks>
    /// <param name="callId">The unique identifier of the profiled call.</param>
    /// <param name="value">The serialized binary data representing trace information for the specified call. The contents are
    /// application-specific and may include performance metrics, call stack details, or diagnostic data.</param>
    protected readonly struct SerializedCallValue(int callId, byte[] value)
    {
        public int CallId { get; } = callId;

        public byte[] Value { get; } = value;
    }
}
