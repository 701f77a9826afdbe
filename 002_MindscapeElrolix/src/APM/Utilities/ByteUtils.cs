/*
 * Reads and writes primitive values and length-prefixed strings on a stream in the machine's byte
 * order, through BitConverter, and formats bytes as text. End of stream and the caught I/O,
 * disposed-stream and overflow exceptions make Read return null. The typed readers turn that null
 * into 0, false or an empty string, so a failed read cannot be told apart from a stored zero.
 * Write(string) pairs with ReadAsciiString and ReadUnicodeString: a two-byte signed length, then
 * the UTF-8 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Mindscape.Elrolix.APM.Utilities;

public static class ByteUtils
{
    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until length bytes arrive. A
    /// zero return means the stream ended early and gives null. A negative length makes the array
    /// allocation throw OverflowException, which is also turned into null. A length of 0 returns an
    /// empty array.
    /// </summary>
    public static byte[] Read(Stream stream, int length)
    {
        try
        {
            var buffer = new byte[length];
            var totalRead = 0;

            while (totalRead < length)
            {
                var bytesRead = stream.Read(buffer, totalRead, length - totalRead);

                if (bytesRead == 0)
                {
                    return null;
                }

                totalRead += bytesRead;
            }

            return buffer;
        }
        catch (IOException)
        {
            return null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// These typed readers all work the same way: read a fixed byte count and fall back to the
    /// type's zero or false when Read returns null.
    /// </summary>
    public static byte ReadByte(Stream stream)
    {
        var bytes = Read(stream, 1);

        return (bytes == null || bytes.Length < 1) ? (byte)0 : bytes[0];
    }

    public static bool ReadBoolean(Stream stream)
    {
        var bytes = Read(stream, 1);

        return (bytes != null) && (bytes.Length >= 1) && BitConverter.ToBoolean(bytes, 0);
    }

    public static short ReadShort(Stream stream)
    {
        var bytes = Read(stream, 2);

        return (bytes == null || bytes.Length < 2) ? (short)0 : BitConverter.ToInt16(bytes, 0);
    }

    public static int ReadInt32(Stream stream)
    {
        var bytes = Read(stream, 4);

        return (bytes == null || bytes.Length < 4) ? 0 : BitConverter.ToInt32(bytes, 0);
    }

    public static long ReadInt64(Stream stream)
    {
        var bytes = Read(stream, 8);

        return (bytes == null || bytes.Length < 8) ? 0 : BitConverter.ToInt64(bytes, 0);
    }

    internal static ulong ReadUInt64(Stream stream)
    {
        var bytes = Read(stream, 8);

        return (bytes == null || bytes.Length < 8) ? 0 : BitConverter.ToUInt64(bytes, 0);
    }

    /// <summary>
    /// One length byte limits this form to 255 characters. A length of 0 reads no further bytes.
    /// </summary>
    public static string ReadShortAsciiString(Stream stream)
    {
        var length = ReadByte(stream);
        var text = string.Empty;
        if (length > 0)
        {
            var buffer = Read(stream, length);
            if (buffer != null && buffer.Length > 0)
            {
                text = Encoding.ASCII.GetString(buffer);
            }
        }

        return text;
    }

    public static string ReadAsciiString(Stream stream)
    {
        // The length is signed, so the -1 that Write(string) stores for null, or any other
        // negative value, reads back as an empty string.
        var length = ReadShort(stream);
        var text = string.Empty;
        if (length > 0)
        {
            var buffer = Read(stream, length);
            if (buffer != null && buffer.Length > 0)
            {
                text = Encoding.ASCII.GetString(buffer);
            }
        }

        return text;
    }

    /// <summary>
    /// No payload is read when the length is zero or negative, since the overload below would be
    /// asked for that many bytes.
    /// </summary>
    public static string ReadUnicodeString(Stream stream)
    {
        var length = ReadShort(stream);
        var text = string.Empty;
        if (length > 0)
        {
            text = ReadUnicodeString(stream, length);
        }

        return text;
    }

    /// <summary>
    /// Chooses the encoding by guessing from the second byte. "AB" as UTF-16 is 41 00 42 00, so
    /// bytes[1] is 0 and it decodes as Unicode. "AB" as UTF-8 is 41 42 and decodes as UTF-8. A
    /// single byte always goes to UTF-8.
    /// </summary>
    public static string ReadUnicodeString(Stream stream, short length)
    {
        var text = string.Empty;

        var bytes = Read(stream, length);
        if (bytes != null && bytes.Length > 0)
        {
            if (bytes.Length > 1 && bytes[1] == 0)
            {
                text = Encoding.Unicode.GetString(bytes);
            }
            else
            {
                text = Encoding.UTF8.GetString(bytes);
            }
        }

        return text;
    }

    public static void Write(Stream stream, bool value)
    {
        Write(stream, new[] { value ? (byte)1 : (byte)0 });
    }

    public static void Write(Stream stream, byte value)
    {
        Write(stream, new[] { value });
    }

    public static void Write(Stream stream, short value)
    {
        Write(stream, BitConverter.GetBytes(value));
    }

    public static void Write(Stream stream, int value)
    {
        Write(stream, BitConverter.GetBytes(value));
    }

    public static void Write(Stream stream, long value)
    {
        Write(stream, BitConverter.GetBytes(value));
    }

    /// <summary>
    /// Only Ticks is written, so the DateTime's Kind is not stored.
    /// </summary>
    public static void Write(Stream stream, DateTime value)
    {
        Write(stream, BitConverter.GetBytes(value.Ticks));
    }

    /// <summary>
    /// decimal.GetBits yields four ints. Each fills 4 bytes in order, giving 16 bytes in all.
    /// </summary>
    public static void Write(Stream stream, decimal value)
    {
        var bytes = new byte[16];
        var bits = decimal.GetBits(value);
        for (var i = 0; i < 4; i++)
        {
            BitConverter.GetBytes(bits[i]).CopyTo(bytes, i * 4);
        }

        Write(stream, bytes);
    }

    /// <summary>
    /// Embedded "\0" characters are removed before encoding. A null string writes only the length
    /// -1, with no payload.
    /// </summary>
    public static void Write(Stream stream, string value)
    {
        if (value == null)
        {
            Write(stream, (short)-1);
        }
        else
        {
            value = value.Replace("\0", "");
            // The readers take the byte count as a signed short, so text above 32767 bytes is cut
            // off before the first character that would not fit.
            var bytes = Encoding.UTF8.GetBytes(value);
            var length = Math.Min(bytes.Length, short.MaxValue);
            while (length < bytes.Length && (bytes[length] & 0xC0) == 0x80) length--;
            // Suppose a 3-byte character starts at index 32766. Then bytes[32767] is a
            // continuation byte, so length steps back to 32766 and that character is left out
            // whole.
            Write(stream, (short)length);
            if (value.Length > 0)
            {
                stream.Write(bytes, 0, length);
            }
        }
    }

    private static void Write(Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Covers printable ASCII from '!' to '~'; space and control bytes fall outside.
    /// </summary>
    public static bool IsAsciiText(byte value)
    {
        return value >= 0x21 && value <= 0x7E;
    }

    /// <summary>
    /// For example, 0x41 gives "A" and 0x0A gives the hex text "0A".
    /// </summary>
    public static string DecodeByte(byte value)
    {
        if (IsAsciiText(value))
        {
            return new string((char)value, 1);
        }

        return GetHexValue(value);
    }

    /// <summary>
    /// Each byte becomes two uppercase hex digits plus a space. { 0x0A, 0xFF } gives "0A FF ", with
    /// a trailing space.
    /// </summary>
    public static string GetHexValue(byte[] buf)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < buf.Length; i++)
        {
            // buf[i] / 16 is an int, so this calls the int overload once per hex digit.
            sb.Append(GetHexValue(buf[i] / 16));
            sb.Append(GetHexValue(buf[i] % 16));
            sb.Append(' ');
        }

        return sb.ToString();
    }

    public static string GetHexValue(byte val)
    {
        var sb = new StringBuilder();
        sb.Append(GetHexValue(val / 16));
        sb.Append(GetHexValue(val % 16));

        return sb.ToString();
    }

    /// <summary>
    /// Expects 0–15. For example, 11 gives (char)(65 + 1) = "B".
    /// </summary>
    public static string GetHexValue(int val)
    {
        if (val < 10)
        {
            return val.ToString();
        }

        // 10-15 maps to A-F
        return new string((char)(65 + (val - 10)), 1);
    }
}
