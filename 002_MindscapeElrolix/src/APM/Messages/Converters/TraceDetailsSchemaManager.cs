/*
 * Maps a schema version number to its section order, its reader and writer instances, and the
 * smallest payload it can produce. TraceDetailsReader and TraceDetailsWriter both ask it for the
 * section list using the same version, so both sides walk the sections in the same order. Every
 * public lookup first passes the version through ValidateVersion, which replaces any number
 * outside 1 to 10 with version 10 instead of failing. Reader and writer objects are created once
 * in static dictionaries and shared by every call.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public static class TraceDetailsSchemaManager
    {
        private const short Version1 = 1;
        private const short Version2 = 2;
        private const short Version3 = 3;
        private const short Version4 = 4;
        private const short Version5 = 5;
        private const short Version6 = 6;
        private const short Version7 = 7;
        private const short Version8 = 8;
        private const short Version9 = 9;
        private const short Version10 = 10;

        /// <summary>
        /// ValidateVersion also uses this value as the fallback for out-of-range versions.
        /// </summary>
        public const short DefaultVersion = Version10;
        public const short MinimumVersion = 1;
        public const short MaximumVersion = Version10;
        /// <summary>
        /// These are the eight bytes before the section data: a 32-bit data length at 0 and a
        /// 32-bit checksum at 4, as written by TraceDetailsWriter.
        /// </summary>
        internal const int PayloadHeaderLength = 8;

        /// <summary>
        /// Each value is the minimum byte size of the header section alone, named by the version it
        /// first applies to. Version 5 reaches 47, the position where the API key begins.
        /// </summary>
        internal const int HeaderMinimumLengthV1 = 35;
        internal const int HeaderMinimumLengthV3 = 39;
        internal const int HeaderMinimumLengthV5 = 47;
        internal const int HeaderMinimumLengthV6 = 55;
        internal const int HeaderMinimumLengthV7 = 55;
        internal const int HeaderMinimumLengthV8 = 57;
        /// <summary>
        /// This is added to the minimum for schemas that include the Tags section.
        /// </summary>
        internal const int TagsSectionMinimumHeaderLength = 4;

        /// <summary>
        /// Versions 1 through 6 share this list of thirteen sections; HttpDetails is present even
        /// for non-HTTP traces.
        /// </summary>
        private static readonly TraceDetailsSections[] Version1SchemaSections =
            {
                TraceDetailsSections.Header,
                TraceDetailsSections.MethodInfo,
                TraceDetailsSections.QueryInfo,
                TraceDetailsSections.ExternalInfo,
                TraceDetailsSections.ExceptionsInfo,
                TraceDetailsSections.MethodCalls,
                TraceDetailsSections.QueryCalls,
                TraceDetailsSections.ExternalCalls,
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob
            };

        /// <summary>
        /// This is the version 1 layout with Tags appended at the end.
        /// </summary>
        private static readonly TraceDetailsSections[] Version7SchemaSections =
            { 
                TraceDetailsSections.Header,
                TraceDetailsSections.MethodInfo,
                TraceDetailsSections.QueryInfo,
                TraceDetailsSections.ExternalInfo,
                TraceDetailsSections.ExceptionsInfo,
                TraceDetailsSections.MethodCalls,
                TraceDetailsSections.QueryCalls,
                TraceDetailsSections.ExternalCalls,
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob,
                TraceDetailsSections.Tags
            };

        /// <summary>
        /// RuntimeDetails is inserted directly after Header, which shifts every later section.
        /// </summary>
        private static readonly TraceDetailsSections[] Version8SchemaSections =
            {
                TraceDetailsSections.Header,
                TraceDetailsSections.RuntimeDetails,
                TraceDetailsSections.MethodInfo,
                TraceDetailsSections.QueryInfo,
                TraceDetailsSections.ExternalInfo,
                TraceDetailsSections.ExceptionsInfo,
                TraceDetailsSections.MethodCalls,
                TraceDetailsSections.QueryCalls,
                TraceDetailsSections.ExternalCalls,
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob,
                TraceDetailsSections.Tags
            };

        /// <summary>
        /// ReturnValues sits after Variables and after MethodCalls, which its reader needs already
        /// loaded.
        /// </summary>
        private static readonly TraceDetailsSections[] Version9SchemaSections =
            {
                TraceDetailsSections.Header,
                TraceDetailsSections.RuntimeDetails,
                TraceDetailsSections.MethodInfo,
                TraceDetailsSections.QueryInfo,
                TraceDetailsSections.ExternalInfo,
                TraceDetailsSections.ExceptionsInfo,
                TraceDetailsSections.MethodCalls,
                TraceDetailsSections.QueryCalls,
                TraceDetailsSections.ExternalCalls,
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.ReturnValues,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob,
                TraceDetailsSections.Tags
            };

        /// <summary>
        /// This is the version 9 layout with Metadata as the last section.
        /// </summary>
        private static readonly TraceDetailsSections[] Version10SchemaSections =
            {
                TraceDetailsSections.Header,
                TraceDetailsSections.RuntimeDetails,
                TraceDetailsSections.MethodInfo,
                TraceDetailsSections.QueryInfo,
                TraceDetailsSections.ExternalInfo,
                TraceDetailsSections.ExceptionsInfo,
                TraceDetailsSections.MethodCalls,
                TraceDetailsSections.QueryCalls,
                TraceDetailsSections.ExternalCalls,
                TraceDetailsSections.ExceptionCalls,
                TraceDetailsSections.ThreadCalls,
                TraceDetailsSections.Variables,
                TraceDetailsSections.ReturnValues,
                TraceDetailsSections.HttpDetails,
                TraceDetailsSections.Blob,
                TraceDetailsSections.Tags,
                TraceDetailsSections.Metadata
            };

        /// <summary>
        /// One reader instance exists per version, shared across all decodes.
        /// </summary>
        private static readonly IDictionary<short, IVersionedTraceDetailsReader> VersionedTraceDetailsReaders
            = new Dictionary<short, IVersionedTraceDetailsReader>
            {
                { Version1, new TraceDetailsReaderVersionOne() },
                { Version2, new TraceDetailsReaderVersionTwo() },
                { Version3, new TraceDetailsReaderVersionThree() },
                { Version4, new TraceDetailsReaderVersionFour() },
                { Version5, new TraceDetailsReaderVersionFive() },
                { Version6, new TraceDetailsReaderVersionSix() },
                { Version7, new TraceDetailsReaderVersionSeven() },
                { Version8, new TraceDetailsReaderVersionEight() },
                { Version9, new TraceDetailsReaderVersionNine() },
                { Version10, new TraceDetailsReaderVersionTen() }
            };

        private static readonly IDictionary<short, IVersionedTraceDetailsWriter> VersionedTraceDetailsWriters
            = new Dictionary<short, IVersionedTraceDetailsWriter>
            {
                { Version1, new TraceDetailsWriterVersionOne() },
                { Version2, new TraceDetailsWriterVersionTwo() },
                { Version3, new TraceDetailsWriterVersionThree() },
                { Version4, new TraceDetailsWriterVersionFour() },
                { Version5, new TraceDetailsWriterVersionFive() },
                { Version6, new TraceDetailsWriterVersionSix() },
                { Version7, new TraceDetailsWriterVersionSeven() },
                { Version8, new TraceDetailsWriterVersionEight() },
                { Version9, new TraceDetailsWriterVersionNine() },
                { Version10, new TraceDetailsWriterVersionTen() }
            };

        /// <summary>
        /// Versions 1 to 6 share one layout and differ only in how their readers and writers encode
        /// each section.
        /// </summary>
        public static TraceDetailsSections[] GetSchema(short version)
        {
            version = ValidateVersion(version);
            return version switch
            {
                Version1 => Version1SchemaSections,
                Version2 => Version1SchemaSections,
                Version3 => Version1SchemaSections,
                Version4 => Version1SchemaSections,
                Version5 => Version1SchemaSections,
                Version6 => Version1SchemaSections,
                Version7 => Version7SchemaSections,
                Version8 => Version8SchemaSections,
                Version9 => Version9SchemaSections,
                Version10 => Version10SchemaSections,
                _ => throw new NotSupportedException($"Non supported version: {version} encountered")
            };
        }

        public static IVersionedTraceDetailsReader GetReader(short version)
        {
            // Validation guarantees that the key exists, so this lookup finds an entry for any
            // input.
            version = ValidateVersion(version);
            return VersionedTraceDetailsReaders[version];
        }

        public static IVersionedTraceDetailsWriter GetWriter(short version)
        {
            version = ValidateVersion(version);
            return VersionedTraceDetailsWriters[version];
        }

        public static int GetMinimumLength(short version)
        {
            version = ValidateVersion(version);
            // The base reserves two bytes for every section after the header, plus the 8-byte
            // frame. Example: version 10 has 17 sections, so 8 + 2 × 16 = 40; adding 57 for the
            // header and 4 for tags gives 101. Version 1 has 13 sections, giving 8 + 24 + 35 = 67.
            int baseLength = PayloadHeaderLength + (2 * (GetSchema(version).Length - 1));
            return version switch
            {
                Version1 => baseLength + HeaderMinimumLengthV1,
                Version2 => baseLength + HeaderMinimumLengthV1,
                Version3 => baseLength + HeaderMinimumLengthV3,
                Version4 => baseLength + HeaderMinimumLengthV3,
                Version5 => baseLength + HeaderMinimumLengthV5,
                Version6 => baseLength + HeaderMinimumLengthV6,
                Version7 => baseLength + HeaderMinimumLengthV7 + TagsSectionMinimumHeaderLength,
                Version8 => baseLength + HeaderMinimumLengthV8 + TagsSectionMinimumHeaderLength,
                Version9 => baseLength + HeaderMinimumLengthV8 + TagsSectionMinimumHeaderLength,
                Version10 => baseLength + HeaderMinimumLengthV8 + TagsSectionMinimumHeaderLength,
                _ => throw new NotSupportedException($"Non supported version: {version} encountered")
            };
        }

        private static short ValidateVersion(short version)
        {
            // Example: 0 and 11 both become 10, so a request for an unknown version silently uses
            // the newest layout.
            if (version < MinimumVersion || version > MaximumVersion)
            {
                version = DefaultVersion;
            }

            return version;
        }
    }
}
