using System;
using System.Text;

using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides a base class for reading versioned trace details from a binary payload, offering methods for parsing various
/// components of trace data such as headers, method calls, queries, external calls, exceptions, external and threaded
/// calls, variables, HTTP details, tags, runtime details, return values, and metadata values.
/// </summary>
/// <remarks>VersionedTraceDetailsReaderBase is designed to facilitate the deserialization of trace details
/// stored in a compact, binary format. Derived classes must implement the abstract methods to provide concrete reading
/// logic for each component of the trace. This class also includes utility methods for reading common data types from
/// the payload. Instances are not thread-safe; each reader should be used by a single thread or synchronized
/// externally if shared between threads.</remarks>
public abstract class VersionedTraceDetailsReaderBase : IVersionedTraceDetailsReader
{
    /// <inheritdoc/>
    public abstract TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId);
    /// <inheritdoc/>
    public abstract void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadQueries(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadExternalCalls(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadThreadCalls(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadBlob(TraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadHttpDetails(HttpTraceDetails result, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadRuntimeDetails(TraceDetails trace, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadReturnValues(TraceDetails trace, ref byte[] payload, ref int offset);
    /// <inheritdoc/>
    public abstract void ReadMetadataValues(TraceDetails trace, ref byte[] payload, ref int offset);

    /// <summary>
    /// Reads a 16-bit signed integer from the specified byte array, starting at the given offset, and advances the
    /// offset by two bytes.
    /// </summary>
    /// <remarks>The method interprets the bytes at the specified offset as a 16-bit signed integer in the
    /// endianness of the system. The offset is advanced by two bytes after reading. The method does not perform bounds
    /// checking; ensure that the payload array contains at least two bytes starting at the specified offset to avoid
    /// exceptions.</remarks>
    /// <param name="payload">The byte array containing the data to read. Must contain at least two bytes starting at the specified offset.</param>
    /// <param name="offset">The position in the byte array from which to begin reading. The offset is incremented by two bytes after the
    /// read operation.</param>
    /// <returns>The 16-bit signed integer value read from the byte array at the specified offset.</returns>
    protected short ReadInt16(ref byte[] payload, ref int offset)
    {
        // BitConverter reads in the host's byte order. On little-endian hosts this matches the
        // writer's explicit little-endian helpers.
        var value = BitConverter.ToInt16(payload, offset);
        offset += sizeof(short);

        return value;
    }

    /// <summary>
    /// Reads an unsigned 16-bit integer from the specified byte array, starting at the given offset, and advances the
    /// offset by two bytes.
    /// </summary>
    /// <remarks>The bytes are interpreted in the endianness of the system. The offset is advanced by two
    /// bytes after the read operation, making it suitable for sequential parsing of binary data.</remarks>
    /// <param name="payload">The byte array containing the data to read from. Must contain at least two bytes starting at the specified offset.</param>
    /// <param name="offset">The position in the byte array from which to begin reading. The value is incremented by two after the read
    /// operation.</param>
    /// <returns>The unsigned 16-bit integer value read from the byte array at the specified offset.</returns>
    protected ushort ReadUInt16(ref byte[] payload, ref int offset)
    {
        // The bytes are read in host order, matching the ushort counts and offsets the tag section
        // writes through BinaryWriter on little-endian machines.
        var value = BitConverter.ToUInt16(payload, offset);
        offset += sizeof(ushort);

        return value;
    }

    /// <summary>
    /// Reads a 32-bit signed integer from the specified byte array, starting at the given offset, and advances the
    /// offset by four bytes.
    /// </summary>
    /// <remarks>The method interprets the four bytes at the specified offset as a signed integer in the
    /// endianness of the system.</remarks>
    /// <param name="payload">The byte array containing the data to read.</param>
    /// <param name="offset">The position in the byte array from which to begin reading. Must not exceed the bounds of the array minus four
    /// bytes.</param>
    /// <returns>The 32-bit signed integer value read from the byte array at the specified offset.</returns>
    protected int ReadInt32(ref byte[] payload, ref int offset)
    {
        var value = BitConverter.ToInt32(payload, offset);
        offset += sizeof(int);

        return value;
    }

    /// <summary>
    /// Reads a 64-bit signed integer from the specified byte array, starting at the given offset, and advances the
    /// offset by eight bytes.
    /// </summary>
    /// <remarks>The method interprets the bytes at the specified offset as a signed integer in the endianness
    /// of the system. The offset is advanced by eight bytes after reading, making it suitable for sequential parsing
    /// of binary data.</remarks>
    /// <param name="payload">The byte array containing the data to read. Must contain at least eight bytes starting at the specified offset.</param>
    /// <param name="offset">The position in the byte array from which to begin reading. The offset is incremented by eight bytes after the
    /// read operation.</param>
    /// <returns>The 64-bit signed integer value read from the byte array at the specified offset.</returns>
    protected long ReadInt64(ref byte[] payload, ref int offset)
    {
        var value = BitConverter.ToInt64(payload, offset);
        offset += sizeof(long);

        return value;
    }

    /// <summary>
    /// Reads an unsigned 64-bit integer from the specified byte array, starting at the given offset, and advances the
    /// offset by eight bytes.
    /// </summary>
    /// <remarks>The bytes are interpreted in the endianness of the system. The offset is advanced after
    /// reading to facilitate sequential reads.</remarks>
    /// <param name="payload">The byte array containing the data to read. Must contain at least eight bytes starting at the specified offset.</param>
    /// <param name="offset">The position in the byte array from which to begin reading. The offset is incremented by eight bytes after the
    /// method completes.</param>
    /// <returns>The unsigned 64-bit integer value read from the byte array at the specified offset.</returns>
    protected ulong ReadUInt64(ref byte[] payload, ref int offset)
    {
        // The value is read unsigned, so a field written from a negative long reads back as a
        // large positive number.
        var value = BitConverter.ToUInt64(payload, offset);
        offset += sizeof(ulong);

        return value;
    }

    /// <summary>
    /// Reads a 64-bit signed integer from the specified byte array at the given offset, interprets it as a DateTime
    /// value, and advances the offset.
    /// </summary>
    /// <remarks>The offset parameter is incremented by eight after reading, allowing sequential parsing of
    /// data. The underlying 64-bit integer holds the tick count of the DateTime value.</remarks>
    /// <param name="payload">The byte array containing the encoded DateTime value. Must contain at least eight bytes starting at the specified
    /// offset.</param>
    /// <param name="offset">The position within the byte array from which to begin reading. The offset is incremented by eight bytes after
    /// the read operation.</param>
    /// <returns>A DateTime value parsed from the byte array at the specified offset.</returns>
    protected DateTime ReadDateTime(ref byte[] payload, ref int offset)
    {
        long ticks = ReadInt64(ref payload, ref offset);

        // The tick count goes into a DateTime of unspecified kind. Any local or UTC meaning from
        // the writer is not carried over.
        return new DateTime(ticks);
    }

    /// <summary>
    /// Reads a Boolean value from the specified byte array at the given offset and advances the offset.
    /// </summary>
    /// <remarks>The method assumes the Boolean value is encoded in the byte array as described by
    /// BitConverter.ToBoolean. The offset is incremented by the size of a Boolean value after reading, making it
    /// suitable for sequential parsing of binary data.</remarks>
    /// <param name="payload">The byte array containing the data to read. Must not be null.</param>
    /// <param name="offset">The position in the array from which to begin reading. The offset is incremented by the size of a Boolean value
    /// after the read operation.</param>
    /// <returns>The Boolean value read from the specified position in the array.</returns>
    protected bool ReadBoolean(ref byte[] payload, ref int offset)
    {
        // Any nonzero byte reads as true, and WriteBoolean only writes 0 or 1.
        bool value = BitConverter.ToBoolean(payload, offset);
        offset += sizeof(bool);

        return value;
    }

    /// <summary>
    /// Reads a length-prefixed ASCII string from the specified byte array at the given offset and advances the offset.
    /// </summary>
    /// <remarks>This method assumes that the string is prefixed with its length as a 16-bit integer, followed
    /// by the ASCII-encoded string data. The offset parameter is updated to point to the next position in the array
    /// after reading. If the length prefix is -1, null is returned.</remarks>
    /// <param name="payload">The byte array containing the encoded string data. Must not be null and must contain the length prefix followed
    /// by the string bytes at the specified offset.</param>
    /// <param name="offset">The position within the byte array from which to begin reading the string. This value is incremented by the total
    /// number of bytes consumed.</param>
    /// <returns>The decoded ASCII string if the length prefix is valid; otherwise, null if the length indicates a null value.</returns>
    protected string? ReadString(ref byte[] payload, ref int offset)
    {
        short length = ReadInt16(ref payload, ref offset);
        string? value = null;

        switch (length)
        {
            // -1 means a null string, the same marker WriteString and the header key use.
            case -1:
                value = null;
                break;
            // The offset does not move past any text for 0, and an empty string, not null, is
            // returned.
            case 0:
                value = string.Empty;
                break;
            default:
                // Any other negative length falls through to here and throws in GetString, because
                // the count is out of range.
                value = Encoding.ASCII.GetString(payload, offset, length);
                // The offset moves by the byte count, which equals the char count because the text
                // is ASCII.
                offset += length;
                break;
        }

        return value;
    }

    /// <summary>
    /// Reads a single byte from the specified byte array at the given offset and advances the offset by one.
    /// </summary>
    /// <param name="payload">The byte array containing the data to read.</param>
    /// <param name="offset">The position in the array from which to read. The offset is incremented by one after the read operation.</param>
    /// <returns>The byte value located at the specified offset in the array.</returns>
    protected byte ReadByte(ref byte[] payload, ref int offset)
    {
        byte value = payload[offset];
        offset++;

        return value;
    }

    /// <summary>
    /// Reads a specified number of bytes from the given byte array, starting at the specified offset, and returns them
    /// as a new byte array.
    /// </summary>
    /// <remarks>The method advances the offset by the number of bytes read, making it suitable for
    /// sequential parsing of data. The caller is responsible for ensuring that the offset and length do not exceed the
    /// bounds of the source array.</remarks>
    /// <param name="payload">The byte array from which to read bytes.</param>
    /// <param name="offset">The position in the source array from which to begin reading. The offset is incremented by the number of bytes
    /// read.</param>
    /// <param name="length">The number of bytes to read from the source array.</param>
    /// <returns>A new byte array containing the specified number of bytes read from the source array.</returns>
    protected byte[] ReadBytes(ref byte[] payload, ref int offset, int length)
    {
        byte[] bytes = new byte[length];
        // Array.Copy throws if the range runs past the end of the payload. The offset is then left
        // where it was.
        Array.Copy(payload, offset, bytes, 0, length);
        offset += length;

        return bytes;
    }

    /// <summary>
    /// Reads a base method call from the specified payload and initializes the provided ProfiledCall instance with the
    /// parsed data.
    /// </summary>
    /// <remarks>This method advances the offset by the total number of bytes read to support sequential
    /// parsing of multiple method calls from a binary payload.</remarks>
    /// <param name="call">The ProfiledCall instance to populate with data from the payload.</param>
    /// <param name="payload">The byte array containing the serialized method call data to be read.</param>
    /// <param name="offset">A reference to the current position within the payload. This value is updated to reflect the position after
    /// reading the method call.</param>
    protected void ReadBaseCall(ProfiledCall call, ref byte[] payload, ref int offset)
    {
        // The fields are read in the order the writers put them: id, parent id, timestamp,
        // duration, 24 bytes in all.
        call.Id = ReadInt32(ref payload, ref offset);
        call.ParentId = ReadInt32(ref payload, ref offset);
        call.Timestamp = ReadInt64(ref payload, ref offset);
        call.Duration = ReadInt64(ref payload, ref offset);
    }
}
