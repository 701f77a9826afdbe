/*
 * Carries the profiler's version string over the wire. The payload is a 19-byte header, then a
 * two-byte version length at offset 19, then that many ASCII bytes from offset 21. ToBytes writes
 * the same layout and then stamps the total length into the first two bytes.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Model.WireProtocol.Commands;

public class ProfilerVersionCommand : CommandBase
{
    private const short MinimumPayloadLength = 21;

    public string ProfilerVersion { get; set; } = "Profiler Version Not Set";

    public override ICommand Parse(ReadOnlySpan<byte> payload)
    {
        ThrowOnLengthMismatch(MinimumPayloadLength, payload.Length);

        ParseHeader(payload);

        var versionLength = ReadShort(payload.Slice(19, 2));
        // The total is then checked against 21 plus the declared length, so a 5-character version
        // needs a 26-byte payload.
        ThrowOnExactLengthMismatch(MinimumPayloadLength + versionLength, payload.Length);

        ProfilerVersion = ReadAsciiString(payload.Slice(21, versionLength));

        return this;
    }

    public override byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // The header is written before the total size is known. The first two bytes are
        // overwritten once the message is complete.
        WriteHeaderFields(writer, CommandType.CT_PROFILER_VERSION, CommandBaseConstants.HeaderLength);

        var versionBytes = System.Text.Encoding.ASCII.GetBytes(ProfilerVersion);
        writer.Write((short)versionBytes.Length);
        writer.Write(versionBytes);

        // Fix up the total length field at the start of the message
        var data = stream.ToArray();
        // BinaryWriter writes little-endian, and BitConverter uses the machine's order. The
        // stamped length fills the same two bytes that the readers take as the command's total
        // length.
        var lengthValue = BitConverter.GetBytes((short)data.Length);
        lengthValue.CopyTo(data, 0);

        return data;
    }

    public override string ToString()
    {
        return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Profiler Version {ProfilerVersion}";
    }
}
