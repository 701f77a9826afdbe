/*
 * Defines how one version of the binary trace format is read back into a TraceDetails. The header
 * call creates the trace, or yields null, and reports its entry point id. The section calls then
 * fill that trace in place. Every method takes the payload array and the offset by reference, so a
 * call can move the caller's offset and the next call carries on from there.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
  public interface IVersionedTraceDetailsReader
  {
    /// <summary>
    /// This class takes the byte[] as input to generate a TraceDetails Header with no child nodes. 
    /// </summary>
    /// <remarks>This method should _only_ be called by TraceDetailsReader, but it is necessarily public.</remarks>
    TraceDetails? CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId);
    
    /// <summary>
    /// Section reads return nothing and put their results into the trace passed in; because payload
    /// is also passed by reference, an implementation may swap the array the caller holds.
    /// </summary>
    void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadQueries(TraceDetails result,  ref byte[] payload, ref int offset);
    void ReadExternals(TraceDetails result,  ref byte[] payload, ref int offset);
    void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadExternalCalls(TraceDetails result,  ref byte[] payload, ref int offset);
    void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadThreadCalls(TraceDetails result,  ref byte[] payload, ref int offset);
    void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset);
    void ReadBlob(TraceDetails result,  ref byte[] payload, ref int offset);
    void ReadHttpDetails(HttpTraceDetails result,  ref byte[] payload,  ref int offset);
    void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset);
    void ReadRuntimeDetails(TraceDetails trace, ref byte[] payload, ref int offset);
    void ReadReturnValues(TraceDetails trace, ref byte[] payload, ref int offset);
    void ReadMetadataValues(TraceDetails trace, ref byte[] payload, ref int offset);
  }
}
