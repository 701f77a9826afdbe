/*
 * Reads the tag section of the version-seven layout and takes every other section reader from the
 * version-six reader. The section has three parts, read in order through the shared offset: an
 * index of tag strings, the trace-level tags as two-byte positions into that index, and per-call
 * tag lists that refer to the same index.
 */
using System;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v0.7
/// </summary>
public class TraceDetailsReaderVersionSeven : TraceDetailsReaderVersionSix
{
    /// <summary>
    /// These are the byte widths of the two integer kinds read with BitConverter; offset is moved
    /// by hand after each read.
    /// </summary>
    private const int USHORT_BYTE_LENGTH = sizeof(ushort);
    private const int INT_BYTE_LENGTH = sizeof(int);

    /// <inheritdoc />
    public override void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset)
    {
        /*
        //
        // READ THE INDEX       
        //
        */

        var index = new TagIndex();

        // read how many tags we are going to read
        int tags_in_index = BitConverter.ToUInt16(payload, offset);
        offset += USHORT_BYTE_LENGTH;

        for (var i = 0; i < tags_in_index; ++i)
        {
            // read tag length
            int len = BitConverter.ToUInt16(payload, offset);
            offset += USHORT_BYTE_LENGTH;
            // Each tag string is checked to fit in the remaining bytes before it is decoded;
            // counts and lengths are unsigned two-byte values, so they are never negative.
            if (len > payload.Length - offset)
                throw new InvalidOperationException($"Tag of length {len} at offset {offset} exceeds payload of {payload.Length} byte(s)");

            // read the tag
            var tag = Encoding.UTF8.GetString(payload, offset, len);
            offset += len;

            index.Add(tag);
        }

        /*
        //
        // READ THE COLLECTION  
        //
        */

        ushort tags_in_collection = BitConverter.ToUInt16(payload, offset);
        offset += USHORT_BYTE_LENGTH;

        // Tags is replaced only when at least one trace-level tag follows; with a count of 0,
        // whatever the trace already held is kept.
        if (tags_in_collection > 0)
        {
            trace.Tags = new TagCollection();
        }

        for (var i = 0; i < tags_in_collection; ++i)
        {
            var twoByteIndex = BitConverter.ToUInt16(payload, offset);
            // A null from the index means the position has no tag, for example position 3 when
            // only 2 tags were read, and it stops reading with an exception.
            var tag = index.Get(twoByteIndex);
            if (tag == null) throw new InvalidOperationException($"Tag at {twoByteIndex} requested, but tag index has {index.Count} tag(s)");

            trace.Tags.Add(tag);
            offset += USHORT_BYTE_LENGTH;
        }

        /*
        //
        // READ THE CALLS       
        //
        */

        // each tagged call comprises:
        // call id, number of tags on this call, tags on this call...
        ushort taggedCalls = BitConverter.ToUInt16(payload, offset);
        offset += USHORT_BYTE_LENGTH;

        for (var i = 0; i < taggedCalls; ++i)
        {
            // Each tagged call is an Int32 call id, a two-byte tag count and that many two-byte
            // index positions; each resolved tag is attached to the call through TagCall.
            int callId = BitConverter.ToInt32(payload, offset);
            offset += INT_BYTE_LENGTH;

            int numTags = BitConverter.ToUInt16(payload, offset);
            offset += USHORT_BYTE_LENGTH;

            for (var j = 0; j < numTags; ++j)
            {
                var twoByteIndex = BitConverter.ToUInt16(payload, offset);
                var tag = index.Get(twoByteIndex);
                if (tag == null) throw new InvalidOperationException($"Tag at {twoByteIndex} requested, but tag index has {index.Count} tag(s)");
                offset += USHORT_BYTE_LENGTH;

                trace.TagCall(callId, tag);
            }
        }
    }
}
