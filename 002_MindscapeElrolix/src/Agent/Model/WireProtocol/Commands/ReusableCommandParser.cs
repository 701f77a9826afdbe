/*
 * Turns binary wire-protocol payloads into command objects, reusing one long-lived command
 * instance per command type instead of allocating one per message. Parse reads the command type
 * and may ask a CachedMethodInfoResolver for known class and method names. It then hands the
 * payload to a shell kept in a field: frequent types live directly on the parser, and the rest
 * live in a lazily built RareCommandShells. The Reusable* subclasses overwrite their own fields on
 * every Parse and return themselves. When the incoming bytes match a supplied or previous string,
 * they reuse that instance; otherwise they use AsciiStringCache.Shared or ReadAsciiString. Shells
 * and caches are plain fields with no locking, so one parser instance serves one caller at a time,
 * and a Reusable* command returned earlier is overwritten by the next payload of its type.
 */
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    internal sealed class ReusableCommandParser
    {
        /// <summary>
        /// Shells for the most frequent command types, built once in the constructor and handed to
        /// CommandParser.Parse on every matching payload.
        /// </summary>
        private readonly ReusableBeginCallCommand _beginCall;
        private readonly ReusableEndCallCommand _endCall;
        private readonly ReusableMethodInfoCommand _methodInfo;
        private readonly ProcessFrequencyCommand _processFrequency;
        private readonly ReusableProcessTypeCommand _processType;
        private readonly ThreadEndCommand _threadEnd;
        /// <summary>
        /// Optional; when null, Parse skips the name lookup and method-info commands fall back to
        /// comparing against the names from their previous parse.
        /// </summary>
        private readonly CachedMethodInfoResolver _cachedMethodInfoResolver;
        /// <summary>
        /// Null until the first rare command or CT_METHODINFO_2 payload arrives, so a stream of
        /// only frequent commands never allocates it.
        /// </summary>
        private RareCommandShells _rareCommands;

        /// <summary>
        /// Holds one lazily created shell per less frequent command type; each field stays null
        /// until ParseRareCommand, or ParseMethodInfo2 for MethodInfo2, first needs it.
        /// </summary>
        private sealed class RareCommandShells
        {
            internal ExceptionRaisedCommand ExceptionRaised;
            internal ReusableExceptionRaisedWithDetailsCommand ExceptionRaisedWithDetails;
            internal HttpIncomingRequestInformationCommand HttpIncoming;
            internal HttpOutgoingRequestInformationCommand HttpOutgoing;
            internal ReusableMethodInfo2Command MethodInfo2;
            internal ProcessStartedCommand ProcessStarted;
            internal ProcessEndedCommand ProcessEnded;
            internal ProfilerSamplingCommand ProfilerSampling;
            internal ReusableProfilerVersionCommand ProfilerVersion;
            internal SqlInformationCommand SqlInformation;
            internal ThreadStartCommand ThreadStart;
            internal UnwindCallCommand UnwindCall;
            internal DiscardTraceCommand DiscardTrace;
            internal ReusableBeginTransactionCommand BeginTransaction;
            internal EndTransactionCommand EndTransaction;
            internal ReusableThreadStart2Command ThreadStart2;
        }

        internal ReusableCommandParser(CachedMethodInfoResolver cachedMethodInfoResolver = null)
        {
            _cachedMethodInfoResolver = cachedMethodInfoResolver;
            // One PrimitiveValueCache is shared by the begin-call and end-call shells, so argument
            // values and return values both go through the same cache.
            var values = new PrimitiveValueCache();
            _beginCall = new ReusableBeginCallCommand(AsciiStringCache.Shared, values);
            _endCall = new ReusableEndCallCommand(AsciiStringCache.Shared, values);
            _methodInfo = new ReusableMethodInfoCommand(AsciiStringCache.Shared);
            _processFrequency = new ProcessFrequencyCommand();
            _processType = new ReusableProcessTypeCommand(AsciiStringCache.Shared);
            _threadEnd = new ThreadEndCommand();
        }

        internal ICommand Parse(ReadOnlySpan<byte> payload)
        {
            // A payload whose command type can't be read yields null rather than an exception.
            if (!CommandParser.TryGetCommandType(payload, out var commandType))
                return null;

            // The length check of 27 covers the process id at offset 3 and the function id at offset 19,
            // both four bytes, before either is read.
            if ((commandType == CommandType.CT_METHODINFO || commandType == CommandType.CT_METHODINFO_2)
                && payload.Length >= 27
                && _cachedMethodInfoResolver is not null)
            {
                var processId = BitConverter.ToInt32(payload.Slice(3, 4));
                var functionId = BitConverter.ToInt32(payload.Slice(19, 4));
                // A resolver hit supplies names for this process and function, so the method-info
                // parse can reuse those string instances when the payload bytes match. A miss
                // falls through to the switch below, which parses with no supplied names.
                if (_cachedMethodInfoResolver(processId, functionId, out var cachedClassName, out var cachedMethodName))
                {
                    return commandType == CommandType.CT_METHODINFO
                        ? ParseMethodInfo(payload, cachedClassName, cachedMethodName)
                        : ParseMethodInfo2(payload, cachedClassName, cachedMethodName);
                }
            }

            // Frequent types are matched here directly; every other type, including one with no
            // case at all, goes to ParseRareCommand.
            return commandType switch
            {
                CommandType.CT_BEGIN or CommandType.CT_BEGIN_2 => CommandParser.Parse(payload, _beginCall),
                CommandType.CT_END => CommandParser.Parse(payload, _endCall),
                CommandType.CT_METHODINFO => ParseMethodInfo(payload, cachedClassName: null, cachedMethodName: null),
                CommandType.CT_METHODINFO_2 => ParseMethodInfo2(payload, cachedClassName: null, cachedMethodName: null),
                CommandType.CT_PROCESS_FREQUENCY => CommandParser.Parse(payload, _processFrequency),
                CommandType.CT_PROCESS_TYPE => CommandParser.Parse(payload, _processType),
                CommandType.CT_THREAD_END => CommandParser.Parse(payload, _threadEnd),
                _ => ParseRareCommand(payload, commandType)
            };
        }

        /// <summary>
        /// NoInlining keeps this larger switch from being inlined into Parse. RareCommandShells is
        /// created on first use, and each shell on the first payload of its type. Types with no
        /// case here go to CommandParser.Parse(payload) without a shell.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ICommand ParseRareCommand(ReadOnlySpan<byte> payload, CommandType commandType)
        {
            var rare = _rareCommands ??= new RareCommandShells();
            return commandType switch
            {
                CommandType.CT_EXCEPTION_THROWN => CommandParser.Parse(payload, rare.ExceptionRaised ??= new ExceptionRaisedCommand()),
                CommandType.CT_EXCEPTION_THROWN_2 => CommandParser.Parse(payload, rare.ExceptionRaisedWithDetails ??= new ReusableExceptionRaisedWithDetailsCommand(AsciiStringCache.Shared)),
                CommandType.CT_HTTP_INCOMING_INFORMATION => CommandParser.Parse(payload, rare.HttpIncoming ??= new HttpIncomingRequestInformationCommand()),
                CommandType.CT_HTTP_OUTGOING_INFORMATION => CommandParser.Parse(payload, rare.HttpOutgoing ??= new HttpOutgoingRequestInformationCommand()),
                CommandType.CT_PROCESS_START => CommandParser.Parse(payload, rare.ProcessStarted ??= new ProcessStartedCommand()),
                CommandType.CT_PROCESS_END => CommandParser.Parse(payload, rare.ProcessEnded ??= new ProcessEndedCommand()),
                CommandType.CT_PROFILER_SAMPLING => CommandParser.Parse(payload, rare.ProfilerSampling ??= new ProfilerSamplingCommand()),
                CommandType.CT_PROFILER_VERSION => CommandParser.Parse(payload, rare.ProfilerVersion ??= new ReusableProfilerVersionCommand()),
                CommandType.CT_SQL_INFORMATION => CommandParser.Parse(payload, rare.SqlInformation ??= new SqlInformationCommand()),
                CommandType.CT_THREAD_START => CommandParser.Parse(payload, rare.ThreadStart ??= new ThreadStartCommand()),
                CommandType.CT_EXCEPTION_FRAME => CommandParser.Parse(payload, rare.UnwindCall ??= new UnwindCallCommand()),
                CommandType.CT_DISCARD_TRACE => CommandParser.Parse(payload, rare.DiscardTrace ??= new DiscardTraceCommand()),
                CommandType.CT_BEGIN_TRANSACTION => CommandParser.Parse(payload, rare.BeginTransaction ??= new ReusableBeginTransactionCommand(AsciiStringCache.Shared)),
                CommandType.CT_END_TRANSACTION => CommandParser.Parse(payload, rare.EndTransaction ??= new EndTransactionCommand()),
                CommandType.CT_THREAD_START_2 => CommandParser.Parse(payload, rare.ThreadStart2 ??= new ReusableThreadStart2Command()),
                _ => CommandParser.Parse(payload)
            };
        }

        /// <summary>
        /// Parses with names the caller already has, skipping the resolver. Only the two
        /// method-info types use them. Any other type, or a payload whose type can't be read (which
        /// then yields null), goes through Parse(payload).
        /// </summary>
        internal ICommand Parse(ReadOnlySpan<byte> payload, string cachedClassName, string cachedMethodName)
        {
            if (!CommandParser.TryGetCommandType(payload, out var commandType))
                return Parse(payload);

            return commandType switch
            {
                CommandType.CT_METHODINFO => ParseMethodInfo(payload, cachedClassName, cachedMethodName),
                CommandType.CT_METHODINFO_2 => ParseMethodInfo2(payload, cachedClassName, cachedMethodName),
                _ => Parse(payload)
            };
        }

        /// <summary>
        /// Names are set before every parse, including null on a resolver miss, so names supplied
        /// for one payload never carry over to the next. With null, the command compares against
        /// its previous ClassName and MethodName instead.
        /// </summary>
        private ICommand ParseMethodInfo(ReadOnlySpan<byte> payload, string cachedClassName, string cachedMethodName)
        {
            _methodInfo.SetCachedNames(cachedClassName, cachedMethodName);
            return CommandParser.Parse(payload, _methodInfo);
        }

        /// <summary>
        /// Same as ParseMethodInfo, but the shell lives in RareCommandShells and is created on
        /// first use.
        /// </summary>
        private ICommand ParseMethodInfo2(ReadOnlySpan<byte> payload, string cachedClassName, string cachedMethodName)
        {
            var rare = _rareCommands ??= new RareCommandShells();
            var command = rare.MethodInfo2 ??= new ReusableMethodInfo2Command(AsciiStringCache.Shared);
            command.SetCachedNames(cachedClassName, cachedMethodName);
            return CommandParser.Parse(payload, command);
        }
    }

    /// <summary>
    /// Begin-call parser. After the header come a four-byte function id at 19 and an eight-byte
    /// instance id at 23. CT_BEGIN_2 adds an eight-byte operation id at 31. Then come an
    /// argument-count byte and, per argument, a two-byte length followed by that many bytes.
    /// </summary>
    internal sealed class ReusableBeginCallCommand : BeginCallCommand
    {
        private readonly AsciiStringCache _stringCache;
        private readonly PrimitiveValueCache _valueCache;
        /// <summary>
        /// A new list is allocated on every parse with arguments, so a list handed to an earlier
        /// ProfiledMethodCall is not changed by later payloads; null when the count is zero.
        /// </summary>
        private List<Mindscape.Elrolix.APM.Messages.Binary.VariableInfo> _binaryArguments;

        internal ReusableBeginCallCommand(AsciiStringCache stringCache, PrimitiveValueCache valueCache)
        {
            _stringCache = stringCache;
            _valueCache = valueCache;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            FunctionId = ReadInt32(payload[19..23]);
            InstanceId = ReadUInt64(payload[23..31]);

            var pos = 31;
            // Reset so that a CT_BEGIN payload after a CT_BEGIN_2 does not keep the earlier
            // operation id.
            OperationId = 0;
            if (Type == CommandType.CT_BEGIN_2)
            {
                // 40 is the offset just past the argument-count byte at 39, checked before the
                // operation id and count are read.
                ThrowOnLengthMismatch(40, payload.Length);
                OperationId = ReadUInt64(payload[pos..(pos + sizeof(ulong))]);
                pos += sizeof(ulong);
            }

            var argumentCount = ReadByte(payload[pos..(pos + 1)]);
            pos += 1;
            // Arguments is left empty; the parsed values are kept only in _binaryArguments and
            // reach callers through GetProfiledMethodCall.
            Arguments = [];
            _binaryArguments = argumentCount == 0 ? null : new List<Mindscape.Elrolix.APM.Messages.Binary.VariableInfo>(argumentCount);
            for (var i = 0; i < argumentCount; i++)
            {
                var argumentPayloadLength = ReadShort(payload[pos..]);
                pos += 2;
                _binaryArguments.Add(BinaryVariableInfoParser.Parse(payload.Slice(pos, argumentPayloadLength), _stringCache, _valueCache));
                pos += argumentPayloadLength;
            }

            // Example: CT_BEGIN_2 with one argument of 5 bytes gives pos 39 after the operation
            // id, 40 after the count, 42 after the length and 47 after the argument, so the
            // payload must be exactly 47 bytes long.
            ThrowOnExactLengthMismatch(pos, payload.Length);
            return this;
        }

        /// <summary>
        /// Copies the parsed fields into a new ProfiledMethodCall. Only whether an operation id was
        /// present (a nonzero OperationId) is passed on, not its value.
        /// </summary>
        public override ProfiledMethodCall GetProfiledMethodCall()
        {
            var methodCall = new ProfiledMethodCall
            {
                FunctionId = FunctionId,
                InstanceId = InstanceId,
                HasOperationId = OperationId != 0,
                Timestamp = Timestamp
            };

            methodCall.SetParsedArguments(_binaryArguments);
            return methodCall;
        }
    }

    /// <summary>
    /// End-call parser: function id at 19, a tail-call flag byte at 23, a two-byte return-value
    /// length at 24 and the return value from 26.
    /// </summary>
    internal sealed class ReusableEndCallCommand : EndCallCommand
    {
        private readonly AsciiStringCache _stringCache;
        private readonly PrimitiveValueCache _valueCache;
        private Mindscape.Elrolix.APM.Messages.Binary.VariableInfo _binaryReturnValue;

        internal ReusableEndCallCommand(AsciiStringCache stringCache, PrimitiveValueCache valueCache)
        {
            _stringCache = stringCache;
            _valueCache = valueCache;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            FunctionId = ReadInt32(payload[19..23]);
            IsTail = ReadBoolean(payload[23..24]);
            var returnValueLength = ReadShort(payload[24..26]);
            // The total must equal the fixed part plus the declared return-value length; a zero
            // length means no return value and leaves _binaryReturnValue null.
            ThrowOnExactLengthMismatch(MinimumPayloadLength + returnValueLength, payload.Length);

            // ReturnValue is cleared; the parsed value is exposed only through
            // GetBinaryReturnValue.
            ReturnValue = null;
            _binaryReturnValue = returnValueLength > 0
                ? BinaryVariableInfoParser.Parse(payload.Slice(26, returnValueLength), _stringCache, _valueCache)
                : null;

            return this;
        }

        internal override Mindscape.Elrolix.APM.Messages.Binary.VariableInfo GetBinaryReturnValue() => _binaryReturnValue;
    }

    /// <summary>
    /// Method-info parser: function id at 19, then a class name and a method name, each prefixed by
    /// a two-byte length, ending exactly at the payload end.
    /// </summary>
    internal sealed class ReusableMethodInfoCommand : MethodInfoCommand
    {
        private readonly AsciiStringCache _stringCache;
        private string _cachedClassName;
        private string _cachedMethodName;

        internal ReusableMethodInfoCommand(AsciiStringCache stringCache)
        {
            _stringCache = stringCache;
        }

        internal void SetCachedNames(string className, string methodName)
        {
            _cachedClassName = className;
            _cachedMethodName = methodName;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            FunctionId = ReadInt32(payload[19..23]);

            var pos = 23;
            var classNameLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            var classNameSpan = payload.Slice(pos, classNameLength);
            // Compares against the supplied name or, if none was supplied, the name from the
            // previous parse. On a match that instance is reused; otherwise the bytes go through
            // the shared string cache. Example: two consecutive payloads for the same class get
            // the same string without a cache lookup.
            var cachedClassName = _cachedClassName ?? ClassName;
            ClassName = AsciiStringCache.IsSameValue(classNameSpan, cachedClassName)
                ? cachedClassName
                : _stringCache.GetOrAdd(classNameSpan);
            pos += classNameLength;

            var methodNameLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            var methodNameSpan = payload.Slice(pos, methodNameLength);
            // Same reuse rule as for the class name above.
            var cachedMethodName = _cachedMethodName ?? MethodName;
            MethodName = AsciiStringCache.IsSameValue(methodNameSpan, cachedMethodName)
                ? cachedMethodName
                : _stringCache.GetOrAdd(methodNameSpan);
            pos += methodNameLength;

            ThrowOnExactLengthMismatch(pos, payload.Length);
            return this;
        }
    }

    /// <summary>
    /// Process-type parser: technology type at 19, then a process type, then an optional API key,
    /// each prefixed by a two-byte length.
    /// </summary>
    internal sealed class ReusableProcessTypeCommand : ProcessTypeCommand
    {
        private readonly AsciiStringCache _stringCache;

        internal ReusableProcessTypeCommand(AsciiStringCache stringCache)
        {
            _stringCache = stringCache;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            // The two bytes at the start of the payload give its declared size, used below to spot
            // a payload that ends right after the technology type.
            var payloadSize = ReadShort(payload);
            var pos = 19;
            // Captured before ApiKey is cleared, so an unchanged key can keep its existing string
            // instance.
            var previousApiKey = ApiKey;
            var technologyTypeLength = ReadShort(payload[pos..]);
            pos += sizeof(ushort);
            TechnologyType = _stringCache.GetOrAdd(payload.Slice(pos, technologyTypeLength));
            pos += technologyTypeLength;
            ApiKey = null;

            // A node.js payload may stop after the technology type. It then gets the fixed process
            // type NodeJS and returns without the final length check. Example: with a technology
            // length of 7, pos is 28 when compared with the declared size.
            if (pos == payloadSize && TechnologyType.Equals("node.js", StringComparison.OrdinalIgnoreCase))
            {
                ProcessType = "NodeJS";
                return this;
            }

            var processTypeLength = ReadShort(payload[pos..]);
            pos += sizeof(short);
            ProcessType = _stringCache.GetOrAdd(payload.Slice(pos, processTypeLength));
            pos += processTypeLength;

            // The API key is present only when bytes remain after the process type; otherwise
            // ApiKey stays null from the reset above.
            if (pos < payload.Length)
            {
                var apiKeyLength = ReadShort(payload[pos..]);
                pos += sizeof(short);
                var apiKeySpan = payload.Slice(pos, apiKeyLength);
                // A changed key is read with ReadAsciiString rather than added to the shared
                // string cache.
                ApiKey = AsciiStringCache.IsSameValue(apiKeySpan, previousApiKey)
                    ? previousApiKey
                    : ReadAsciiString(apiKeySpan);
                pos += apiKeyLength;
            }

            ThrowOnExactLengthMismatch(pos, payload.Length);
            return this;
        }
    }

    /// <summary>
    /// Same layout and name reuse as ReusableMethodInfoCommand, plus one byte after the method name
    /// that is read as the MethodCallSource.
    /// </summary>
    internal sealed class ReusableMethodInfo2Command : MethodInfo2Command
    {
        private readonly AsciiStringCache _stringCache;
        private string _cachedClassName;
        private string _cachedMethodName;

        internal ReusableMethodInfo2Command(AsciiStringCache stringCache)
        {
            _stringCache = stringCache;
        }

        internal void SetCachedNames(string className, string methodName)
        {
            _cachedClassName = className;
            _cachedMethodName = methodName;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            FunctionId = ReadInt32(payload[19..23]);

            var pos = 23;
            var classNameLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            var classNameSpan = payload.Slice(pos, classNameLength);
            var cachedClassName = _cachedClassName ?? ClassName;
            ClassName = AsciiStringCache.IsSameValue(classNameSpan, cachedClassName)
                ? cachedClassName
                : _stringCache.GetOrAdd(classNameSpan);
            pos += classNameLength;

            var methodNameLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            var methodNameSpan = payload.Slice(pos, methodNameLength);
            var cachedMethodName = _cachedMethodName ?? MethodName;
            MethodName = AsciiStringCache.IsSameValue(methodNameSpan, cachedMethodName)
                ? cachedMethodName
                : _stringCache.GetOrAdd(methodNameSpan);
            pos += methodNameLength;
            Source = (MethodCallSource)ReadByte(payload[pos..(pos + 1)]);

            return this;
        }
    }

    /// <summary>
    /// Exception-with-details parser: an eight-byte object id at 19, then a class name and a
    /// correlation id, each prefixed by a two-byte length.
    /// </summary>
    internal sealed class ReusableExceptionRaisedWithDetailsCommand : ExceptionRaisedWithDetailsCommand
    {
        private readonly AsciiStringCache _stringCache;

        internal ReusableExceptionRaisedWithDetailsCommand(AsciiStringCache stringCache)
        {
            _stringCache = stringCache;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            ObjectId = ReadUInt64(payload[19..]);

            var pos = 27;
            var classNameLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            // Class names are interned in the shared cache. The correlation id below is compared
            // with the previous one and re-read only when it differs, without going into the
            // cache.
            ClassName = _stringCache.GetOrAdd(payload.Slice(pos, classNameLength));
            pos += classNameLength;

            var correlationIdLength = ReadShort(payload[pos..(pos + 2)]);
            pos += 2;
            var correlationIdSpan = payload.Slice(pos, correlationIdLength);
            if (!AsciiStringCache.IsSameValue(correlationIdSpan, CorrelationId))
            {
                CorrelationId = ReadAsciiString(correlationIdSpan);
            }
            pos += correlationIdLength;

            ThrowOnExactLengthMismatch(pos, payload.Length);
            return this;
        }
    }

    /// <summary>
    /// Begin-transaction parser: API key at 19, then technology type and process type, each
    /// prefixed by a two-byte length, then an optional span id when bytes remain.
    /// </summary>
    internal sealed class ReusableBeginTransactionCommand : BeginTransactionCommand
    {
        private readonly AsciiStringCache _stringCache;

        internal ReusableBeginTransactionCommand(AsciiStringCache stringCache)
        {
            _stringCache = stringCache;
        }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            var pos = 19;
            var apiKeyLength = ReadShort(payload[pos..(pos + sizeof(short))]);
            pos += sizeof(short);
            var apiKeySpan = payload.Slice(pos, apiKeyLength);
            // The API key keeps its previous instance when unchanged and is otherwise read without
            // the shared cache; the two type names below are interned.
            if (!AsciiStringCache.IsSameValue(apiKeySpan, ApiKey))
            {
                ApiKey = ReadAsciiString(apiKeySpan);
            }
            pos += apiKeyLength;

            var technologyTypeLength = ReadShort(payload[pos..(pos + sizeof(short))]);
            pos += sizeof(short);
            TechnologyType = _stringCache.GetOrAdd(payload.Slice(pos, technologyTypeLength));
            pos += technologyTypeLength;

            var processTypeLength = ReadShort(payload[pos..(pos + sizeof(short))]);
            pos += sizeof(short);
            ProcessType = _stringCache.GetOrAdd(payload.Slice(pos, processTypeLength));
            pos += processTypeLength;

            // SpanId is cleared first so that a payload without a span id does not keep the
            // previous one.
            var previousSpanId = SpanId;
            SpanId = null;
            if (pos < payload.Length)
            {
                var spanIdLength = ReadShort(payload[pos..(pos + sizeof(short))]);
                pos += sizeof(short);
                var spanIdSpan = payload.Slice(pos, spanIdLength);
                SpanId = AsciiStringCache.IsSameValue(spanIdSpan, previousSpanId)
                    ? previousSpanId
                    : ReadAsciiString(spanIdSpan);
            }

            return this;
        }
    }

    /// <summary>
    /// Unlike ThreadStart2Command.Parse, this requires the payload to be exactly
    /// MinimumPayloadLength (23) bytes, so the parent thread id at 19 is always read; a value of
    /// zero or less throws.
    /// </summary>
    internal sealed class ReusableThreadStart2Command : ThreadStart2Command
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            ThrowOnExactLengthMismatch(MinimumPayloadLength, payload.Length);
            ParentThreadId = ReadInt32(payload[19..]);
            if (ParentThreadId <= 0)
                throw new System.IO.InvalidDataException("ParentThreadId cannot be equal or less than zero");
            return this;
        }
    }

    /// <summary>
    /// Checks the 21 bytes up to and including the two-byte length at 19 before reading that
    /// length, then requires exactly 21 plus that length. The version string keeps its previous
    /// instance when the bytes match.
    /// </summary>
    internal sealed class ReusableProfilerVersionCommand : global::Elrolix.Agent.Model.WireProtocol.Commands.ProfilerVersionCommand
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ThrowOnLengthMismatch(21, payload.Length);

            ParseHeader(payload);
            var profilerVersionLength = ReadShort(payload[19..(19 + sizeof(short))]);
            ThrowOnExactLengthMismatch(21 + profilerVersionLength, payload.Length);

            const int profilerVersionOffset = 19 + sizeof(short);
            var profilerVersionSpan = payload.Slice(profilerVersionOffset, profilerVersionLength);
            if (!AsciiStringCache.IsSameValue(profilerVersionSpan, ProfilerVersion))
            {
                ProfilerVersion = ReadAsciiString(profilerVersionSpan);
            }

            return this;
        }
    }
}
