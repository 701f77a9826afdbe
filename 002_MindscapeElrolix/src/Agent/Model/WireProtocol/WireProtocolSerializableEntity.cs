/*
 * Gives wire-protocol types two families of primitive readers. The MemoryStream overloads consume
 * bytes in sequence from the stream's position, fill scratch buffers from ByteArrayCache through
 * Read, and return 0, false or an empty string when the stream runs short. The ReadOnlySpan
 * overloads decode a span the caller has already sliced to the field, so a span that is too short
 * throws instead. Both use native byte order, matching the BitConverter.GetBytes calls in the
 * command writers. The UTF-16 readers throw InvalidDataException on odd lengths.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
    /// <summary>
    /// Provides convenience methods for common data types used when packing and parsing structures that are transmitted
    /// to the Elrolix back-end service via the profiling agent.
    /// </summary>
    public abstract class WireProtocolSerializableEntity
    {
        /// <summary>
        /// Returns the filled array, or null when fewer than length bytes were available or the
        /// stream threw an I/O, disposed or overflow exception. With a buffer, the data lands in
        /// that array's first length bytes and the same array is returned.
        /// </summary>
        protected static byte[] Read(MemoryStream stream, int length, byte[] buffer = null)
        {
            try
            {
                var data = buffer ?? new byte[length];

                var count = stream.Read(data, 0, length);
                // A short read has still advanced the stream past the bytes it did consume.
                return count < length ? null : data;
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            catch (OverflowException) { return null; }
        }

        #region Read Oriented Methods for New MemoryStream

        internal byte ReadByte(MemoryStream payload)
        {
            // An exhausted stream yields 0, which cannot be told apart from a real zero byte.
            var data = Read(payload, 1, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Byte));

            if (data is { Length: > 0 })
            {
                return data[0];
            }

            return 0;
        }

        internal bool ReadBoolean(MemoryStream payload)
        {
            var data = Read(payload, 1, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Boolean));

            // Any nonzero byte decodes as true, and a missing byte gives false.
            return data is { Length: > 0 } && BitConverter.ToBoolean(data, 0);
        }

        internal short ReadShort(MemoryStream payload)
        {
            var data = Read(payload, 2, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Short));

            if (data is { Length: > 0 })
            {
                return BitConverter.ToInt16(data, 0);
            }

            return 0;
        }

        internal ushort ReadUShort(MemoryStream payload)
        {
            var data = Read(payload, 2, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.UShort));

            if (data is { Length: > 0 })
            {
                return BitConverter.ToUInt16(data, 0);
            }

            return 0;
        }

        internal int ReadInt32(MemoryStream payload)
        {
            var data = Read(payload, 4, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Int32));

            if (data is { Length: > 0 })
            {
                return BitConverter.ToInt32(data, 0);
            }

            return 0;
        }

        internal long ReadInt64(MemoryStream payload)
        {
            var data = Read(payload, 8, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.Int64));

            if (data is { Length: > 0 })
            {
                return BitConverter.ToInt64(data, 0);
            }

            return 0;
        }

        internal ulong ReadUInt64(MemoryStream payload)
        {
            var data = Read(payload, 8, ByteArrayCache.FetchCachePrimitiveData(ByteArrayCache.CachedDataTypes.UInt64));

            if (data is { Length: > 0 })
            {
                return BitConverter.ToUInt64(data, 0);
            }

            return 0;
        }

        /// <summary>
        /// Layout is one length byte followed by up to 255 ASCII bytes. A zero length or a short
        /// read yields an empty string; in the short case the partial bytes are still consumed.
        /// </summary>
        internal string ReadShortAsciiString(MemoryStream payload)
        {
            var length = ReadByte(payload);

            var value = string.Empty;

            if (length > 0)
            {
                var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.ShortASCIIString, length);
                var data = Read(payload, length, buffer);

                if (data is { Length: > 0 })
                {
                    // Only the first length bytes are decoded, so any extra bytes in a reused
                    // buffer are ignored.
                    value = Encoding.ASCII.GetString(data, 0, length);
                }
            }

            return value;
        }

        /// <summary>
        /// Same as ReadShortAsciiString but with a 2-byte length; a zero or negative length yields
        /// an empty string and reads nothing further.
        /// </summary>
        internal string ReadAsciiString(MemoryStream payload)
        {
            var length = ReadShort(payload);

            var value = string.Empty;

            if (length > 0)
            {
                var buffer = ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.ASCIIString, length);
                var data = Read(payload, length, buffer);

                if (data is { Length: > 0 })
                {
                    value = Encoding.ASCII.GetString(data, 0, length);
                }
            }

            return value;
        }

        #endregion

        #region Read Oriented Methods for Span<T>

        /// <summary>
        /// Throws IndexOutOfRangeException on an empty span, unlike ReadBoolean, which returns
        /// false.
        /// </summary>
        internal byte ReadByte(ReadOnlySpan<byte> payload) => payload[0];

        internal bool ReadBoolean(ReadOnlySpan<byte> payload) => !payload.IsEmpty && MemoryMarshal.Read<bool>(payload);

        /// <summary>
        /// MemoryMarshal.Read takes the value from the start of the span and throws
        /// ArgumentOutOfRangeException if the span is shorter than the type; bytes past the value
        /// are ignored.
        /// </summary>
        internal short ReadShort(ReadOnlySpan<byte> payload) => MemoryMarshal.Read<short>(payload);

        internal ushort ReadUShort(ReadOnlySpan<byte> payload) => MemoryMarshal.Read<ushort>(payload);

        internal int ReadInt32(ReadOnlySpan<byte> payload) => MemoryMarshal.Read<int>(payload);

        internal long ReadInt64(ReadOnlySpan<byte> payload) => MemoryMarshal.Read<long>(payload);

        internal ulong ReadUInt64(ReadOnlySpan<byte> payload) => MemoryMarshal.Read<ulong>(payload);

        internal string ReadAsciiString(ReadOnlySpan<byte> payload) => Encoding.ASCII.GetString(payload);

        /// <summary>
        /// Example: "GET" as UTF-16 starts G, zero, E, zero, so the zero second byte selects
        /// UTF-16; as UTF-8 the second byte is E and UTF-8 is used. Payloads shorter than two bytes
        /// always take the UTF-8 path.
        /// </summary>
        internal string ReadUnicodeString(ReadOnlySpan<byte> payload)
        {
            // Unfortunately, the profiling agent sometimes sends payloads that have been
            // encoded as UTF-8, even when the command says its UTF-16. Try to detect these here.
            if (payload.Length >= 2 && payload[1] == 0)
            {
                // If the second byte is zero, it's unlikely to be UTF-8 but rather UTF-16...
                return Encoding.Unicode.GetString(payload);
            }

            // Otherwise, assume it's UTF-8, which appears to be how the profiling agent
            // sometimes encodes data it's asked to as UTF-16.
            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// The length comes from the caller, not the stream; zero or negative returns an empty
        /// string without reading.
        /// </summary>
        internal string ReadUtf16String(MemoryStream payload, short length)
        {
            if (length <= 0)
            {
                return string.Empty;
            }

            if ((length % 2) != 0)
            {
                throw new InvalidDataException(
                    $"UTF-16 payload length must be even, but was {length}");
            }

            var data = Read(payload, length, ByteArrayCache.FetchCacheStringData(ByteArrayCache.CachedDataTypes.UnicodeString, length));

            // Unlike the ASCII readers, a short read throws here instead of producing an empty
            // string.
            if (data == null)
            {
                throw new InvalidDataException(
                    $"UTF-16 payload was shorter than its declared length of {length}");
            }

            return Encoding.Unicode.GetString(data, 0, length);
        }

        /// <summary>
        /// An empty span passes the even check and decodes to an empty string.
        /// </summary>
        internal string ReadUtf16String(ReadOnlySpan<byte> payload)
        {
            if ((payload.Length % 2) != 0)
            {
                throw new InvalidDataException(
                    $"UTF-16 payload length must be even, but was {payload.Length}");
            }

            return Encoding.Unicode.GetString(payload);
        }

        /// <summary>
        /// Layout is one EncodingType byte, a 2-byte length, then that many bytes, as
        /// SqlInformationCommand writes them. Example: UTF8, 3, "abc" is 6 bytes in total and
        /// decodes to "abc".
        /// </summary>
        internal string ReadEncodedString(ReadOnlySpan<byte> payload)
        {
            if (payload.Length < 3)
            {
                return string.Empty;
            }

            var type = (EncodingType)ReadByte(payload[..1]);
            var length = ReadShort(payload.Slice(1, 2));

            // A negative length, or one longer than the bytes after the 3-byte prefix, decodes
            // nothing and gives an empty string rather than throwing; bytes past length are
            // ignored.
            var byteData = length >= 0 && payload.Slice(3).Length >= length
                ? payload.Slice(3, length)
                : ReadOnlySpan<byte>.Empty;

            // Any type value not listed falls back to Encoding.Unicode, that is little-endian
            // UTF-16.
            return type switch
            {
                EncodingType.UTF8 => Encoding.UTF8.GetString(byteData),
                EncodingType.UTF32 => Encoding.UTF32.GetString(byteData),
                EncodingType.ASCII => Encoding.ASCII.GetString(byteData),
                EncodingType.BigEndianUnicode => Encoding.BigEndianUnicode.GetString(byteData),
                _ => Encoding.Unicode.GetString(byteData)
            };
        }

        #endregion
    }
}
