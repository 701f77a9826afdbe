/*
 * Describes the monitored process with up to three length-prefixed ASCII strings after the header:
 * technology type, process type and API key. Parse accepts two shorter forms. A node.js technology
 * type with nothing after it gives the process type "NodeJS"; a payload that ends after the
 * process type leaves ApiKey unset. ToBytes follows the same rules, so its output parses back
 * through the same branch.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ProcessTypeCommand : CommandBase
    {
        /// <summary>
        /// 23 = 19 header + two 2-byte length prefixes, i.e. technology and process type both
        /// empty.
        /// </summary>
        internal const int MinimumPayloadLength = 23;

        public string TechnologyType { get; set; } = null!;

        public string ProcessType { get; set; } = null!;

        public string ApiKey { get; set; } = null!;
        
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // The declared length read from the first two bytes; ParseHeader has already checked
            // it equals payload.Length.
            var payloadLength = ReadShort(payload);
            var index = 19;
            var technologyTypeLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            TechnologyType = ReadAsciiString(payload.Slice(index, technologyTypeLength));
            index += technologyTypeLength;

            // Older profiler versions don't send a process type
            if (index == payloadLength && TechnologyType.Equals("node.js", StringComparison.OrdinalIgnoreCase))
            {
                ProcessType = "NodeJS";
                return this;
            }

            var processTypeLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            ProcessType = ReadAsciiString(payload.Slice(index, processTypeLength));
            index += processTypeLength;

            // The API key is optional and is read only when bytes remain after the process type.
            if (index < payload.Length)
            {
                var apiKeyLength = ReadShort(payload.Slice(index, 2));
                index += 2;
                ApiKey = ReadAsciiString(payload.Slice(index, apiKeyLength));
                index += apiKeyLength;
            }

            // Any bytes left after the API key, or a key length shorter than what remains, fail
            // this check.
            ThrowOnExactLengthMismatch(index, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] payload;

            using (var payloadStream = new MemoryStream())
            {
                WriteHeaderFields(payloadStream, CommandType.CT_PROCESS_TYPE);
                var technologyBytes = Encoding.ASCII.GetBytes(TechnologyType);
                payloadStream.Write(BitConverter.GetBytes((short)technologyBytes.Length), 0, sizeof(short));
                payloadStream.Write(technologyBytes, 0, technologyBytes.Length);

                // An empty ProcessType is skipped only where Parse tolerates the omission: for
                // node.js with no API key after it. Otherwise an empty one is written as length 0.
                if (!string.IsNullOrEmpty(ProcessType) || !string.IsNullOrEmpty(ApiKey) ||
                    !TechnologyType.Equals("node.js", StringComparison.OrdinalIgnoreCase))
                {
                    // Writes an empty process type as length 0 rather than failing on null.
                    var processBytes = Encoding.ASCII.GetBytes(ProcessType ?? string.Empty);
                    payloadStream.Write(BitConverter.GetBytes((short)processBytes.Length), 0, sizeof(short));
                    payloadStream.Write(processBytes, 0, processBytes.Length);
                }

                // An empty API key is left out rather than written as length 0, so it parses back
                // as unset.
                if (!string.IsNullOrEmpty(ApiKey))
                {
                    var apiKeyBytes = Encoding.ASCII.GetBytes(ApiKey);
                    payloadStream.Write(BitConverter.GetBytes((short)apiKeyBytes.Length), 0, sizeof(short));
                    payloadStream.Write(apiKeyBytes, 0, apiKeyBytes.Length);
                }

                payload = payloadStream.ToArray();
            }

            // Patches the real total over the default 19-byte header length.
            BitConverter.GetBytes((short)payload.Length).CopyTo(payload, 0);
            return payload;
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Process Type '{TechnologyType}' - '{ProcessType}'";
        }
    }
}
