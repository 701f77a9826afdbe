/*
 * Header-only command marking the end of a transaction. Parse runs only the header checks, so
 * bytes beyond 19 are accepted when the declared length counts them; ToBytes writes the 19 header
 * bytes.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

public class EndTransactionCommand : CommandBase
{
    public override ICommand Parse(ReadOnlySpan<byte> payload)
    {
        ParseHeader(payload);
        return this;
    }

    public override byte[] ToBytes()
    {
        using var payloadStream = new MemoryStream();
        WriteHeaderFields(payloadStream, CommandType.CT_END_TRANSACTION);
        return payloadStream.ToArray();
    }

    public override string ToString()
    {
        return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Transaction ended.";
    }
}
