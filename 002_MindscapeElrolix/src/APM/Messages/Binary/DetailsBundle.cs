/*
 * Groups one primary trace and a list of thread traces under a shared key, process id and API key,
 * and converts them to and from a compact binary payload. ToBytes serializes each trace through
 * TraceDetailsWriter using the bundle's Schema, then frames it with a length prefix after a fixed
 * five-byte header and the ASCII API key. Parse walks the same layout and hands each framed slice
 * to TraceDetailsReader. It returns null whenever the payload is too short for what its header
 * declares. Aggregate properties read from the primary trace first and fall back to the thread
 * traces, while their setters write to every trace.
 */
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.Elrolix.APM.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;
using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class DetailsBundle : ISerializableBundle
    {
        private List<ITraceDetails> _threadTraces;

        /// <summary>
        /// Header layout: bytes 0-1 hold the schema, byte 2 the primary flag, byte 3 the thread
        /// count and byte 4 the API key length, so MinimumLength is 5 and the API key starts at
        /// offset 5.
        /// </summary>
        internal const int Ordinal_Schema = 0;
        internal const int Ordinal_IsPrimary = Ordinal_Schema + sizeof(Int16);
        internal const int Ordinal_ThreadCount = Ordinal_IsPrimary + sizeof(byte);
        internal const int Ordinal_ApiKeyLength = Ordinal_ThreadCount + sizeof(byte);
        public const int MinimumLength = Ordinal_ApiKeyLength + sizeof(byte);

        public DetailsBundle()
        {
            // This is the schema used when serializing a bundle that was built rather than parsed;
            // Parse's object initializer overwrites it with the schema read from the payload.
            Schema = 10;
        }

        public DetailsBundle(ITraceDetails primary) : this()
        {
            if (primary == null)
            {
                throw new ArgumentNullException(nameof(primary));
            }

            // The primary is always marked Root. A zero Duration is filled from the entry point's
            // duration, or left as 0 when there is no entry point.
            primary.ThreadType = TraceThreadType.Root;

            if (primary.Duration == 0)
            {
                primary.Duration = primary.EntryPoint?.Duration ?? 0L;
            }

            PrimaryTrace = primary;
            Key = primary.Key;
            ProcessId = primary.ProcessId;
            ApiKey = primary.ApiKey;
        }

        public DetailsBundle(ITraceDetails primary, List<ITraceDetails> threads) : this(primary)
        {
            // Items are copied into the bundle's own list, so later changes to the caller's list
            // are not reflected. The trace objects themselves are shared, and each is marked
            // Child.
            if (threads != null)
            {
                (_threadTraces ?? (_threadTraces = new List<ITraceDetails>())).AddRange(threads);
                threads.ForEach(t => t.ThreadType = TraceThreadType.Child);
            }
        }

        public string ApiKey { get; private set; }
        public string Key { get; private set; }
        public int ProcessId { get; private set; }

        public ITraceDetails PrimaryTrace { get; set; }

        public List<ITraceDetails> ThreadTraces
        {
            // Created on first read so callers can add to it directly; the serialization and
            // aggregate members read _threadTraces itself and never allocate the list.
            get => _threadTraces ?? (_threadTraces = new List<ITraceDetails>());
            set => _threadTraces = value;
        }

        public Int16 Schema { get; set; }

        //Aggregate properties 
        public ProcessType ProcessType
        {
            get
            {
                // Undefined is returned without looking further only when there are no traces at
                // all; otherwise the primary's value wins, and the first thread trace is used when
                // there is no primary.
                if (PrimaryTrace == null && (_threadTraces?.Count ?? 0) == 0)
                {
                    return ProcessType.Undefined;
                }
                return PrimaryTrace?.ProcessType ?? _threadTraces[0].ProcessType;
            }
            set
            {
                if (PrimaryTrace != null)
                {
                    PrimaryTrace.ProcessType = value;
                }
                if (_threadTraces != null && _threadTraces.Count > 0)
                {
                    _threadTraces.ForEach(t => t.ProcessType = value);
                }
            }
        }

        public Dictionary<string, string> Metadata
        {
            get
            {
                if (PrimaryTrace?.Metadata != null && PrimaryTrace.Metadata.Count > 0)
                {
                    return PrimaryTrace.Metadata;
                }

                if (_threadTraces != null && _threadTraces.Any(x => x.Metadata != null && x.Metadata.Count > 0))
                {
                    return _threadTraces.First(x => x.Metadata != null && x.Metadata.Count > 0).Metadata;
                }

                // The fallback dictionary is new on each call and attached to no trace, so adding
                // entries to it changes nothing; assign Metadata to store values.
                return new Dictionary<string, string>();
            }
            set
            {
                // Every trace receives the same dictionary instance, so a later change made
                // through one trace is seen by all of them.
                if (PrimaryTrace != null)
                {
                    PrimaryTrace.Metadata = value;
                }
                if (_threadTraces != null && _threadTraces.Count > 0)
                {
                    _threadTraces.ForEach(t => t.Metadata = value);
                }
            }
        }

        public bool IsTransactional => PrimaryTrace?.InTransaction ?? false;

        /// <summary>
        /// Yields the primary first when present, then the thread traces in list order.
        /// </summary>
        public IEnumerable<ITraceDetails> Traces
        {
            get
            {
                if (PrimaryTrace != null)
                {
                    yield return PrimaryTrace;
                }

                if (_threadTraces != null)
                {
                    foreach (var thread in _threadTraces)
                    {
                        yield return thread;
                    }
                }
            }
        }

        public byte[] ToBytes()
        {
            var primaryTraceBytes = PrimaryTrace == null
                ? null
                : TraceDetailsWriter.Write(PrimaryTrace, Schema);

            byte[][] threadTraceBytes = null;
            if (_threadTraces != null && _threadTraces.Count > 0)
            {
                threadTraceBytes = new byte[_threadTraces.Count][];
                for (var i = 0; i < _threadTraces.Count; i++)
                {
                    threadTraceBytes[i] = TraceDetailsWriter.Write(_threadTraces[i], Schema);
                }
            }

            // The length counts characters, and ASCII encoding writes one byte per character.
            var apiKeyLength = ApiKey?.Length ?? 0;
            // With a 3-character key, one 100-byte primary and one 40-byte thread trace, the total
            // is 5 + 3 + (4 + 100) + (4 + 40) = 156; checked makes an oversized total throw
            // OverflowException.
            var totalLength = MinimumLength + apiKeyLength;
            if (primaryTraceBytes != null)
            {
                totalLength = checked(totalLength + 4 + primaryTraceBytes.Length);
            }
            if (threadTraceBytes != null)
            {
                for (var i = 0; i < threadTraceBytes.Length; i++)
                {
                    totalLength = checked(totalLength + 4 + threadTraceBytes[i].Length);
                }
            }

            // The buffer is not zeroed, and that is acceptable because the header, the key and the
            // length-prefixed traces together cover each byte exactly once.
            var payload = GC.AllocateUninitializedArray<byte>(totalLength, pinned: false);
            var output = payload.AsSpan();

            BinaryPrimitives.WriteInt16LittleEndian(output, Schema);
            payload[Ordinal_IsPrimary] = (byte)(PrimaryTrace == null ? 0 : 1);
            // The thread count and the key length each occupy a single byte in the header.
            payload[Ordinal_ThreadCount] = (byte)(_threadTraces?.Count ?? 0);
            payload[Ordinal_ApiKeyLength] = (byte)apiKeyLength;

            var offset = MinimumLength;
            if (ApiKey != null)
            {
                Encoding.ASCII.GetBytes(
                    ApiKey.AsSpan(),
                    output.Slice(offset, apiKeyLength));
                offset += apiKeyLength;
            }

            if (primaryTraceBytes != null)
            {
                WriteTrace(output, primaryTraceBytes, ref offset);
            }

            if (threadTraceBytes != null)
            {
                for (var i = 0; i < threadTraceBytes.Length; i++)
                {
                    WriteTrace(output, threadTraceBytes[i], ref offset);
                }
            }

            return payload;
        }

        private static void WriteTrace(Span<byte> payload, byte[] traceBytes, ref int offset)
        {
            // Each trace is framed as a little-endian Int32 length followed by the trace bytes,
            // and offset is advanced past both for the next write.
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(offset), traceBytes.Length);
            offset += sizeof(int);
            traceBytes.CopyTo(payload.Slice(offset));
            offset += traceBytes.Length;
        }

        /// <summary>
        /// Returns null for a null payload and for any payload whose header, key or trace lengths
        /// claim more bytes than are present; bytes after the last declared trace are ignored.
        /// </summary>
        public static DetailsBundle Parse(byte[] payload)
        {
            if (payload == null)
            {
                return null;
            }

            if (payload.Length < MinimumLength)
            {
                // can't be a profiled call message (unless you're in a legacy version)
                return null;
            }

            // Only the exact value 1 marks a primary trace.
            var hasPrimary = payload[Ordinal_IsPrimary] == 1;

            var details = new DetailsBundle
            {
                Schema = BitConverter.ToInt16(payload, Ordinal_Schema),
                ThreadTraces = new List<ITraceDetails>()
            };

            if (payload.Length < MinimumLength + payload[Ordinal_ApiKeyLength])
            {
                // We need more data for parsing the trace
                return null;
            }

            if (payload[Ordinal_ApiKeyLength] != 0)
            {
                details.ApiKey = Encoding.ASCII.GetString(payload, MinimumLength, payload[Ordinal_ApiKeyLength]);
            }

            // A key length of 3 puts the first trace's length prefix at offset 8 and its bytes at
            // offset 12.
            var offset = MinimumLength + payload[Ordinal_ApiKeyLength];

            if (hasPrimary)
            {
                if (payload.Length - offset < sizeof(Int32))
                {
                    return null;
                }

                var traceLength = BitConverter.ToInt32(payload, offset);
                offset += sizeof(Int32);
                // A negative length, or one reaching past the end of the payload, rejects the
                // whole bundle instead of reading partial data.
                if (traceLength < 0 || traceLength > payload.Length - offset)
                {
                    return null;
                }

                var traceBytes = new byte[traceLength];
                Array.Copy(payload, offset, traceBytes, 0, traceLength);

                details.SetPrimaryTrace(TraceDetailsReader.Read(traceBytes, details.Schema));
                // Key and ProcessId come from the decoded primary, so a bundle without a primary
                // leaves them unset.
                details.ProcessId = details.PrimaryTrace.ProcessId;
                details.Key = details.PrimaryTrace.Key;

                offset += traceLength;
            }

            if (payload[Ordinal_ThreadCount] > 0)
            {
                for (var i = 0; i < payload[Ordinal_ThreadCount]; i++)
                {
                    if (payload.Length - offset < sizeof(Int32))
                    {
                        return null;
                    }

                    var traceLength = BitConverter.ToInt32(payload, offset);
                    offset += sizeof(Int32);
                    if (traceLength < 0 || traceLength > payload.Length - offset)
                    {
                        return null;
                    }

                    var traceBytes = new byte[traceLength];
                    Array.Copy(payload, offset, traceBytes, 0, traceLength);

                    details.ThreadTraces.Add(TraceDetailsReader.Read(traceBytes, details.Schema));

                    offset += traceLength;
                }
            }

            // A payload with a schema below 8 that yields no process type is treated as IIS, and
            // the setter applies this to every trace.
            if (details.Schema < 8 && details.ProcessType == ProcessType.Undefined)
            {
                details.ProcessType = ProcessType.IIS;
            }

            return details;
        }

        /// <summary>
        /// Throws on null and marks the trace Root; unlike the constructor, it does not copy Key,
        /// ProcessId or ApiKey from the trace.
        /// </summary>
        public void SetPrimaryTrace(ITraceDetails trace)
        {
            if (trace == null)
            {
                throw new ArgumentException(nameof(trace));
            }

            PrimaryTrace = trace;
            PrimaryTrace.ThreadType = TraceThreadType.Root;
        }

        /// <summary>
        /// Replaces the key that the next ToBytes call writes.
        /// </summary>
        public void ResetApiKey(string apiKey)
        {
            ApiKey = apiKey;
        }

        /// <summary>
        /// Requires PrimaryTrace to be set, because its entry timestamp is the reference point. The
        /// result is the largest value, over every trace, of that trace's start offset from the
        /// primary plus its own duration, in microseconds.
        /// </summary>
        public long CalculateTotalDurationMicroseconds()
        {
            return Traces.Select(x => CalculateThreadDurationPlusOffset(x, PrimaryTrace.EntryPoint?.Timestamp ?? 0)).Max();
        }

        internal long CalculateThreadDurationPlusOffset(ITraceDetails threadTrace, long primaryTraceStart)
        {
            if (threadTrace == null) throw new ArgumentNullException(nameof(threadTrace));
            if (primaryTraceStart < 0) throw new ArgumentException("Offset must be greater than or equal to zero", nameof(primaryTraceStart));

            // Each trace needs a non-zero Frequency, because TimeUtils uses it to convert
            // timestamp values to microseconds.
            var frequency = threadTrace.Frequency;
            if (frequency == 0)
            {
                throw new InvalidOperationException("Frequency has not been set on this trace");
            }

            // A trace without an entry point is treated as starting at timestamp 0.
            var threadStart = threadTrace.EntryPoint?.Timestamp ?? 0;

            var differenceInTimestampMicroseconds = TimeUtils.DifferenceInMicroseconds(threadStart,
                primaryTraceStart, frequency);

            return differenceInTimestampMicroseconds +
                TimeUtils.ConvertToMicroseconds(threadTrace.Duration, frequency);
        }
    }
}
