/*
 * Decodes the version-eight trace header and runtime-details section, taking every other section
 * reader from the version-seven reader. The header is read field by field through the shared
 * offset and now ends with process-type and language-type bytes before the API key.
 * ReadRuntimeDetails switches on the LanguageType that the header read stored, so the same trace
 * must have its header decoded first.
 */
using System;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v0.8
/// </summary>
public class TraceDetailsReaderVersionEight : TraceDetailsReaderVersionSeven
{
    /// <inheritdoc />
    public override TraceDetails CreateInstanceFromHeader(
        ref byte[] payload, ref int offset, out int entryPointId)
    {
        TraceDetails trace;

        // The type byte and ids come first because both constructors need them; 0x01 builds an
        // HttpTraceDetails, and any other value builds a plain TraceDetails.
        var isHttp = ReadByte(ref payload, ref offset);
        var processId = ReadInt32(ref payload, ref offset);
        var threadId = ReadInt32(ref payload, ref offset);
        var seqNo = ReadInt32(ref payload, ref offset);
        if (isHttp == 0x01)
        {
            trace = new HttpTraceDetails(processId, threadId, seqNo, null);
        }
        else
        {
            trace = new TraceDetails(processId, threadId, seqNo, null);
        }

        trace.Timestamp = ReadDateTime(ref payload, ref offset);
        trace.Frequency = ReadInt64(ref payload, ref offset);
        entryPointId = ReadInt32(ref payload, ref offset);
        trace.TerminationReason = (TerminationReason)ReadInt32(ref payload, ref offset);
        trace.ThreadingStyle = (ThreadingStyle)ReadInt32(ref payload, ref offset);
        trace.OwnerThreadId = ReadInt32(ref payload, ref offset);
        trace.Duration = ReadInt64(ref payload, ref offset);
        trace.ProcessType = (ProcessType)ReadByte(ref payload, ref offset);
        trace.LanguageType = (LanguageType)ReadByte(ref payload, ref offset);

        // A length of zero or below, such as -1, gives no key and leaves offset just past the
        // length field; a length of 5 reads five ASCII bytes and moves offset on by 5.
        var len = ReadInt16(ref payload, ref offset);
        var apiKey = len > 0 ? Encoding.ASCII.GetString(payload, offset, len) : null;

        if (apiKey != null)
        {
            trace.ApiKey = apiKey;
            offset += apiKey.Length;
        }

        return trace;
    }

    /// <inheritdoc />
    public override void ReadRuntimeDetails(TraceDetails trace, ref byte[] payload, ref int offset)
    {
        // A zero length means no runtime details were sent, so RuntimeDetails is left untouched
        // and nothing more is read.
        var runtimeSectionLength = ReadInt16(ref payload, ref offset);
        if (runtimeSectionLength == 0)
        {
            return;
        }

        switch (trace.LanguageType)
        {
            case LanguageType.DotNet:
                if (runtimeSectionLength != 6)
                    // As of 8 we expect the 2-byte length to equal 6 (2x3-byte major/minor/patch version numbers)
                {
                    throw new InvalidOperationException(
                        $"Invalid length of {runtimeSectionLength} for DotNet runtime details section encountered");
                }

                var dotNetRuntimeDetails = new DotNetRuntimeDetails();

                // Major, minor and build are Int16 values filling the 6 bytes; 4, 8, -1 becomes
                // Version 4.8 and 4, 7, 2 becomes Version 4.7.2.
                var majorVersion = ReadInt16(ref payload, ref offset);
                var minorVersion = ReadInt16(ref payload, ref offset);
                var buildVersion = ReadInt16(ref payload, ref offset);
                // A version with no build part was written with a build of -1.
                dotNetRuntimeDetails.RuntimeVersion = buildVersion < 0 ? new Version(majorVersion, minorVersion) : new Version(majorVersion, minorVersion, buildVersion);

                trace.RuntimeDetails = dotNetRuntimeDetails;
                break;
            case LanguageType.DotNetCore:
                // The DotNetCore section is two Int16 values, major and minor, so its length must
                // be 4, and 3 and 1 become Version 3.1.
                if (runtimeSectionLength != 4)
                    // As of 8 we expect the 2-byte length to equal 4 (2x2-byte major/minor version numbers)
                {
                    throw new InvalidOperationException(
                        $"Invalid length of {runtimeSectionLength} for DotNetCore runtime details section encountered");
                }

                var dotNetCoreRuntimeDetails = new DotNetCoreRuntimeDetails();

                var coreMajorVersion = ReadInt16(ref payload, ref offset);
                var coreMinorVersion = ReadInt16(ref payload, ref offset);
                dotNetCoreRuntimeDetails.RuntimeVersion = new Version(coreMajorVersion, coreMinorVersion);

                trace.RuntimeDetails = dotNetCoreRuntimeDetails;
                break;
            default:
                // Any other language with a non-zero length is rejected, and its section bytes are
                // not skipped.
                throw new NotSupportedException(
                    $"Invalid runtime details section with length {runtimeSectionLength} for language {trace.LanguageType} encountered where none was expected");
        }
    }
}
