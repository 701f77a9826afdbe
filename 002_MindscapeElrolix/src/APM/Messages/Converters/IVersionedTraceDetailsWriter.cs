/*
 * Numbers the sections of the binary trace format and defines a writer that encodes a trace one
 * section at a time. Each write method turns one section of an ITraceDetails into its own byte
 * array rather than filling a shared buffer. HTTP details need the HttpTraceDetails subtype.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  /// <summary>
  /// Values run from 0 to 16 without gaps, but the writer lists its methods in a different order,
  /// e.g. ExceptionCalls (8) comes before QueryCalls (6).
  /// </summary>
  public enum TraceDetailsSections
  {
    Header = 0,
    MethodInfo = 1,
    QueryInfo = 2,
    ExternalInfo = 3,
    ExceptionsInfo = 4,
    MethodCalls = 5,
    QueryCalls = 6,
    ExternalCalls = 7,
    ExceptionCalls = 8,
    ThreadCalls = 9,
    Variables = 10,
    HttpDetails = 11,
    Blob = 12,
    Tags = 13,
    RuntimeDetails = 14,
    ReturnValues = 15,
    Metadata = 16
  }

  public interface IVersionedTraceDetailsWriter
  {
    byte[] EmptyHeader { get; }

    byte[] WriteHeader(ITraceDetails details);
    byte[] WriteMethods(ITraceDetails details);
    byte[] WriteQueries(ITraceDetails details);
    byte[] WriteExternals(ITraceDetails details);
    byte[] WriteExceptions(ITraceDetails details);
    byte[] WriteMethodCalls(ITraceDetails details);
    byte[] WriteExceptionCalls(ITraceDetails details);
    byte[] WriteQueryCalls(ITraceDetails details);
    byte[] WriteThreadCalls(ITraceDetails details);
    byte[] WriteExternalCalls(ITraceDetails details);
    byte[] WriteVariables(ITraceDetails details);
    byte[] WriteHttpDetails(HttpTraceDetails details);
    byte[] WriteBlob(ITraceDetails details);
    byte[] WriteTags(ITraceDetails details);
    byte[] WriteRuntimeDetails(ITraceDetails details);
    byte[] WriteReturnValues(ITraceDetails details);
    byte[] WriteMetadata(ITraceDetails details);
  }
}
