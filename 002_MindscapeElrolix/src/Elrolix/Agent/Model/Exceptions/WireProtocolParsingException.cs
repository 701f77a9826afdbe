/*
 * Wraps a failed wire-protocol parse. It stores the offending bytes, serialized to JSON, under the
 * "Data" key of Exception.Data.
 */
using System;
using System.Text.Json;

namespace Elrolix.Agent.Model.Exceptions;

public sealed class WireProtocolParsingException : ApplicationException
{
    public WireProtocolParsingException(byte[] data, Exception innerException) : base("Wire Protocol Parsing failed", innerException)
    {
        // System.Text.Json writes a byte array as one base64 string.
        Data.Add("Data", JsonSerializer.Serialize(data));
    }
}
