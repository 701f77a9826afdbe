/*
 * Turns a raw payload into a command object. The type byte at offset 2, right after the two-byte
 * length, selects a fresh command class, and that class's Parse reads the rest. Payloads shorter
 * than 3 bytes, and type values with no mapped class, give null rather than an exception.
 * Out-of-range slices inside a command's Parse surface as WireProtocolParsingException carrying a
 * copy of the payload, while InvalidDataException from the length checks passes through unchanged.
 */
using System;
using System.Buffers.Binary;
using Elrolix.Agent.Model.Exceptions;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public static class CommandParser
    {
        /// <summary>
        /// Two length bytes plus the one type byte, which is all that is needed to pick a class.
        /// </summary>
        private const int MinimumPayloadLength = 3;

        public static ICommand Parse(ReadOnlySpan<byte> payload)
        {
            if (!TryGetCommandType(payload, out var commandType))
            {
                // Callers must handle null for both a too-short payload and an unmapped type.
                return null;
            }

            var command = CreateCommand(commandType);

            if (command == null)
            {
                return null;
            }

            return Parse(payload, command);
        }

        internal static ICommand Parse(ReadOnlySpan<byte> payload, CommandBase command)
        {
            try
            {
                // Subclass Parse methods slice at fixed offsets and at declared string lengths, so
                // a length running past the end throws ArgumentOutOfRangeException here.
                return command.Parse(payload);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                // ToArray copies the bytes, so the exception still holds them after the span's
                // memory is reused.
                throw new WireProtocolParsingException(payload.ToArray(), exception);
            }
        }

        internal static bool TryGetCommandType(ReadOnlySpan<byte> payload, out CommandType commandType)
        {
            if (payload.IsEmpty || payload.Length < MinimumPayloadLength)
            {
                commandType = CommandType.CT_UNKNOWN;
                return false;
            }

            // No range check on the cast; a value outside the mapping falls through to null in
            // CreateCommand.
            commandType = (CommandType)payload[2];
            return true;
        }

        private static CommandBase? CreateCommand(CommandType commandType)
        {
            // A new instance is built for every payload, so parsed fields are never shared between
            // payloads. Both CT_BEGIN and CT_BEGIN_2 map to BeginCallCommand.
            return commandType switch
            {
                CommandType.CT_BEGIN => new BeginCallCommand(),
                CommandType.CT_BEGIN_2 => new BeginCallCommand(),
                CommandType.CT_END => new EndCallCommand(),
                CommandType.CT_METHODINFO => new MethodInfoCommand(),
                CommandType.CT_METHODINFO_2 => new MethodInfo2Command(),
                CommandType.CT_THREAD_START => new ThreadStartCommand(),
                CommandType.CT_THREAD_START_2 => new ThreadStart2Command(),
                CommandType.CT_THREAD_END => new ThreadEndCommand(),
                CommandType.CT_PROCESS_START => new ProcessStartedCommand(),
                CommandType.CT_PROCESS_END => new ProcessEndedCommand(),
                CommandType.CT_PROCESS_FREQUENCY => new ProcessFrequencyCommand(),
                CommandType.CT_EXCEPTION_THROWN => new ExceptionRaisedCommand(),
                CommandType.CT_EXCEPTION_FRAME => new UnwindCallCommand(),
                CommandType.CT_PROCESS_TYPE => new ProcessTypeCommand(),
                CommandType.CT_DISCARD_TRACE => new DiscardTraceCommand(),
                CommandType.CT_PROFILER_SAMPLING => new ProfilerSamplingCommand(),
                CommandType.CT_SQL_INFORMATION => new Model.WireProtocol.ExtendedCommands.SqlInformationCommand(),
                CommandType.CT_HTTP_INCOMING_INFORMATION => new Model.WireProtocol.ExtendedCommands.HttpIncomingRequestInformationCommand(),
                CommandType.CT_HTTP_OUTGOING_INFORMATION => new Model.WireProtocol.ExtendedCommands.HttpOutgoingRequestInformationCommand(),
                CommandType.CT_BEGIN_TRANSACTION => new BeginTransactionCommand(),
                CommandType.CT_END_TRANSACTION => new EndTransactionCommand(),
                CommandType.CT_EXCEPTION_THROWN_2 => new ExceptionRaisedWithDetailsCommand(),
                CommandType.CT_PROFILER_VERSION => new global::Elrolix.Agent.Model.WireProtocol.Commands.ProfilerVersionCommand(),
                _ => null
            };
        }
    }

}
