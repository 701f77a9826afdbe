using Mindscape.Elrolix.APM.Messages.Binary;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides methods for serializing and writing trace details to a binary format, including support for tag indexing.
/// </summary>
/// <remarks>This class extends the functionality of its base class by introducing advanced tag serialization using
/// a tag index. It ensures that only tags present in the index are written, throwing exceptions if required tags are
/// missing. The class is suitable for scenarios where trace data must be compactly stored and efficiently retrieved,
/// such as diagnostics and telemetry systems. Thread safety is not guaranteed; callers should manage synchronization if
/// needed.</remarks>
public class TraceDetailsWriterVersionSeven : TraceDetailsWriterVersionSix
{
    /// <summary>
    /// Six zero bytes stand for three zero ushort counts: index entries, trace tags and tagged
    /// calls. A reader sees an empty section without any special case.
    /// </summary>
    private static readonly byte[] EmptyTagsSection = new byte[6]; // tagIndexCount(0) + tracelTagCount(0) + profiledCallTagCount(0)

    /// <inheritdoc/>
    public override byte[] WriteTags(ITraceDetails details)
    {
        // A null tag collection counts as no tags, the same as an empty one, through the
        // null-conditional comparison.
        bool detailsHasTags = details.Tags?.Count > 0;
        if (!detailsHasTags)
        {
            // Check if any calls have tags
            foreach (var call in details.Calls)
            {
                if (call.Tags?.Count > 0)
                {
                    detailsHasTags = true;
                    break;
                }
            }
        }

        if (!detailsHasTags)
        {
            // This returns a shared static array. Callers must not write into it, or every later
            // empty tag section changes too.
            return EmptyTagsSection;
        }

        // Rebuild the tag index from actual calls to maintain synchronization
        var tagIndex = BuildTagIndex(details);

        byte[] indexSection = WriteTagIndex(tagIndex, details);

        // Only calls that have tags are listed. A reader matches each entry to its call by the
        // call id written with it.
        var callsWithTags = details.Calls.Where(c => c.Tags?.Count > 0).ToList();

        using (var memory = new MemoryStream())
        using (var writer = new BinaryWriter(memory))
        {
            // The index comes first, so a reader can resolve each later ushort offset into a tag
            // string.
            writer.Write(indexSection);

            if (details.Tags != null)
            {
                var tags = details.Tags.TagSet;
                // The count is cast to ushort. A set with more than 65535 tags would wrap and no
                // longer match the offsets written after it.
                writer.Write((ushort)tags.Count);

                foreach (var tag in tags)
                {
                    int? tagOffset = tagIndex.GetTagOffset(tag);
                    if (!tagOffset.HasValue)
                    {
                        throw new InvalidOperationException("Encountered a trace tag that is not in the index. The tag cannot be written");
                    }
                    // Each tag is stored as its position in the index rather than its text. A tag
                    // repeated across many calls costs two bytes per use.
                    writer.Write((ushort)tagOffset.Value);
                }
            }
            else
            {
                // A null trace tag set still writes a zero count, so the tagged-call count always
                // sits at a fixed place in the section.
                writer.Write((ushort)0);
            }

            writer.Write((ushort)callsWithTags.Count);

            foreach (var call in callsWithTags)
            {
                var tags = call.Tags.TagSet;
                // The call id is written as a full integer through BinaryWriter, which writes
                // little-endian.
                writer.Write(call.Id);
                writer.Write((ushort)tags.Count);

                foreach (var tag in tags)
                {
                    int? tagOffset = tagIndex.GetTagOffset(tag);
                    if (!tagOffset.HasValue)
                    {
                        throw new InvalidOperationException("Encountered a call tag that is not in the index. The tag cannot be written");
                    }
                    writer.Write((ushort)tagOffset.Value);
                }
            }

            return memory.ToArray();
        }
    }

    /// <summary>
    /// Layout: a ushort entry count, then for each entry a ushort byte length and its UTF-8 bytes.
    /// The length is in bytes, not characters. For example, "é" writes length 2.
    /// </summary>
    private byte[] WriteTagIndex(TagIndex tagIndex, ITraceDetails details)
    {
        var tags = tagIndex.ToList();
        var tagsCount = (ushort)tags.Count();

        using (var memory = new MemoryStream())
        using (var writer = new BinaryWriter(memory))
        {
            writer.Write(tagsCount);
            // The loop bound is the truncated ushort count, so entries past 65535 would be dropped
            // while the offsets still point at them.
            for (int i = 0; i < tagsCount; i++)
            {
                string tag = tags[i];
                var buffer = System.Text.Encoding.UTF8.GetBytes(tag);
                writer.Write((ushort)buffer.Length);
                writer.Write(buffer);
            }

            return memory.ToArray();
        }
    }

    private TagIndex BuildTagIndex(ITraceDetails details)
    {
        var index = new TagIndex();
        // Call tags go in before trace tags, which fixes the order of the index entries and so the
        // offsets that point into it.
        IEnumerable<string> allTags = details.Calls.Where(c => c.Tags?.Count > 0).SelectMany(c => c.Tags.TagSet);

        if (details.Tags != null)
        {
            allTags = allTags.Concat(details.Tags.TagSet);
        }

        foreach (var tag in allTags)
        {
            // Duplicates across calls are passed to the index as they come. The index alone
            // decides how a repeated tag is offset.
            index.Add(tag);
        }

        return index;
    }
}
