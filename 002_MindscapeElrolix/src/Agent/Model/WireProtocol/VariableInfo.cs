/*
 * Decodes one profiled variable from the binary wire format, read from either a MemoryStream or a
 * ReadOnlySpan, into a type tag, a name, an optional class name and its values. Parse reads the
 * header and hands the rest to DecodeValues. DecodeValues calls back into Parse for struct, object
 * and nested array members, so one call builds a whole tree of VariableInfo objects. The span path
 * reads each member's length prefix and slices exactly that many bytes. The stream path skips the
 * prefix and relies on the stream position instead. Storage is kept compact: the name and class
 * name share one field, and a single value stays unwrapped until Values is first read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Elrolix.Agent.Model.Exceptions;
using Mindscape.Elrolix.APM.Messages;
using static Mindscape.Elrolix.APM.Messages.Binary.VariableInfo;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
    /// <summary>
    /// Used to capture variable information for use in a profiled traces <see cref="ProfiledMethodInfo" />
    /// </summary>
    public partial class VariableInfo : WireProtocolSerializableEntity
    {
        #region fields

        /// <summary>
        /// Pre-boxed values handed out by the GetBoxedValue overloads and the boolean cases.
        /// Decoding frequent values such as 0, 1 or true then returns a shared object instead of
        /// allocating a new box each time.
        /// </summary>
        private static readonly object True = true;
        private static readonly object False = false;
        private static readonly object ByteZero = (byte)0;
        private static readonly object ByteMax = (byte)255;
        private static readonly object Int32MinusOne = -1;
        private static readonly object Int32Zero = 0;
        private static readonly object Int32One = 1;
        private static readonly object Int32OneThousand = 1000;
        private static readonly object UInt32OneThousand = 1000u;
        private static readonly object UInt32Max = uint.MaxValue;

        /// <summary>
        /// Upper bound on the bytes taken for a VT_LARGESTRING payload; longer strings are cut to
        /// this many bytes and FormatLargeString appends the remainder count. Because it is at most
        /// 4096, it also fits the short cast in the stream decoder.
        /// </summary>
        internal const short MAX_STRING_LENGTH = 4096;
        /// <summary>
        /// Used only by the span parser to turn name and class name byte slices into strings
        /// through GetOrAdd.
        /// </summary>
        private static readonly AsciiStringCache ParsedNameCache = AsciiStringCache.Shared;

        /// <summary>
        /// Holds null (no values parsed, as for VT_VOID), a single boxed value, or an object[];
        /// Values, ValueCount and GetValue each handle all three shapes.
        /// </summary>
        private object _valueStorage;
        /// <summary>
        /// Holds either a plain string name, or a NameAndClassName once a non-null ClassName is
        /// set, so variables without a class name need no extra object.
        /// </summary>
        private object _nameStorage;

        #endregion

        #region helper classes

        /// <summary>
        /// Second shape of _nameStorage, kept only while ClassName is non-null.
        /// </summary>
        private sealed class NameAndClassName
        {
            internal string Name;
            internal string ClassName;

            internal NameAndClassName(string name, string className)
            {
                this.Name = name;
                this.ClassName = className;
            }
        }

        #endregion

        #region properties
        /// <summary>
        /// The Name of the profiled variable (if the variable is a method parameter then this will likely be the name of the parameter in the methods code)
        /// </summary>
        public string Name
        {
            // Reads the name from whichever shape _nameStorage has, so Name stays valid whether or
            // not a class name is set.
            get => _nameStorage is NameAndClassName nameAndClass ? nameAndClass.Name : (string)_nameStorage;
            set
            {
                // Writes into the existing pair so that a class name already set is kept.
                if (_nameStorage is NameAndClassName nameAndClass)
                    nameAndClass.Name = value;
                else
                    _nameStorage = value;
            }
        }
        /// <summary>
        /// The type of the value held in the variable.
        /// If the variable was an array then this property will show <see cref="VariableType.VT_ARRAY"/>, and the <see cref="TypeArgument"/>
        /// proerty will show the type of the items held in the array
        /// </summary>

        public VariableType Type { get; set; }

        /// <summary>
        /// If the variable <see cref="Type"/> is an object then this will contain the type of the object, 
        /// including namespace (in CLR terms this is the variable's <see cref="Type.FullName" />) 
        /// </summary>
        public string ClassName
        {
            // Gives null whenever _nameStorage is a plain string or null.
            get => (_nameStorage as NameAndClassName)?.ClassName;
            set
            {
                if (_nameStorage is NameAndClassName nameAndClass)
                {
                    nameAndClass.ClassName = value;
                    // Clearing the class name collapses storage back to the plain name string and
                    // drops the pair object.
                    if (value == null)
                    {
                        _nameStorage = nameAndClass.Name;
                    }
                }

                else if (value != null)
                {
                    // The first non-null class name wraps the current name, which may itself be
                    // null, into a pair. Setting null when no pair exists changes nothing.
                    _nameStorage = new NameAndClassName((string)_nameStorage, value);
                }
            }
        }
        /// <summary>
        /// The captured value(s) for this varible
        /// </summary>
        public object[] Values
        {
            get
            {
                // Null storage returns null, not an empty array, so callers must check for it. A
                // single stored value is wrapped into a one-element array and written back, so
                // later reads return that same array; for example a stored boxed 5 becomes {5}.
                if (_valueStorage == null || _valueStorage is object[])
                    return (object[])_valueStorage;
                else
                    return (object[])(_valueStorage = new[] { _valueStorage });
            }
        }
        /// <summary>
        /// The Type of the elements stored in the variable's <see cref="Values" /> property if the <see cref="Type" /> property
        /// is equal to <see cref="VT_ARRAY" />
        /// </summary>
        public VariableType TypeArgument { get; set; }

        /// <summary>
        /// Internal method for serialization library
        /// </summary>
        /// <param name="values">An array of values</param>
        public void AddValues(object[] values)
        {
            // Replaces any stored value or array with this reference, so later changes to the
            // caller's array show through Values.
            _valueStorage = values;
        }

        /// <summary>
        /// Counts without going through Values, so a single value is never wrapped: null gives 0,
        /// an array gives its length, and anything else gives 1.
        /// </summary>
        internal int ValueCount => _valueStorage is null ? 0
            : _valueStorage is object[] array ? array.Length
            : 1;

        /// <summary>
        /// An array is indexed directly. A lone value is reachable only at index 0; any other
        /// index, or null storage, throws ArgumentOutOfRangeException.
        /// </summary>
        internal object GetValue(int index) => _valueStorage is object[] array ? array[index]
            : index == 0 && _valueStorage is object value ? value
            : throw new ArgumentOutOfRangeException(nameof(index));
        #endregion


        #region serialization
        /// <summary>
        /// Stores the decoded result as it is, a single boxed value or an object[], without the
        /// wrapping that Values does.
        /// </summary>
        private void SetParsedValues(object valueStorage)
        {
            this._valueStorage = valueStorage;
        }
		
        /// <summary>
        /// Stream entry point starting at depth 0; unlike the span overload, it does not wrap
        /// failures in WireProtocolParsingException.
        /// </summary>
        internal static VariableInfo Parse(MemoryStream stream)
        {
            return Parse(stream, 0);
        }

        internal static VariableInfo Parse(ReadOnlySpan<byte> payload)
        {
            try
            {
                return Parse(payload, 0);
            }
            catch (Exception ex)
            {
                // Any failure in the recursive parse is rethrown with a copy of the whole payload,
                // alongside the original exception.
                throw new WireProtocolParsingException(payload.ToArray(), ex);
            }
        }

        private static VariableInfo Parse(MemoryStream stream, int depth)
        {
            // Throws InsufficientExecutionStackException before deeply nested members can overflow
            // the stack. Depth itself is only incremented and passed on; it is never compared to a
            // limit.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            var result = new VariableInfo();

            // Header order is type byte, then name, then the class name for struct and object,
            // then the values; reading out of this order would misalign every later field.
            result.Type = (VariableType)result.ReadByte(stream);
            result.Name = result.ReadShortAsciiString(stream);

            switch (result.Type)
            {
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    result.ClassName = result.ReadAsciiString(stream);
                    result.SetParsedValues(DecodeValues(result, stream, depth));
                    break;

                // These types carry no value bytes, so _valueStorage stays null, Values returns
                // null and ValueCount is 0.
                case VariableType.VT_VOID:
                case VariableType.VT_UNKNOWN:
                case VariableType.VT_NULLSTRING:
                    break;
                default:
                    result.SetParsedValues(DecodeValues(result, stream, depth));
                    break;
            }

            return result;
        }

        private static VariableInfo Parse(ReadOnlySpan<byte> payload, int depth)
        {
            // Same stack guard as the stream parser, needed because members recurse through
            // DecodeStructuredValues and DecodeArrayValues.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            var result = new VariableInfo();
            var offset = 0;

            // Span header layout is type byte, name length byte, then name bytes. For example a
            // name length of 3 leaves offset at 5. The one-byte length limits names to 255 bytes.
            result.Type = (VariableType)result.ReadByte(payload.Slice(0, 1));
            offset++;
            byte nameLength = result.ReadByte(payload.Slice(offset, 1));
            offset++;
            result.Name = ParsedNameCache.GetOrAdd(payload.Slice(offset, nameLength));
            offset += nameLength;
			
            switch (result.Type)
            {
                case VariableType.VT_VOID:
                case VariableType.VT_UNKNOWN:
                case VariableType.VT_NULLSTRING:
                    break;
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    // A struct or object payload that ends right after its name is accepted and
                    // returned with no class name and null Values.
                    if (offset >= payload.Length)
                        return result;

                    // The class name is a two-byte length at offset followed by that many bytes;
                    // the member list after it goes to DecodeStructuredValues.
                    short classNameLength = result.ReadShort(payload.Slice(offset, 2));
                    offset += 2;
                    result.ClassName = ParsedNameCache.GetOrAdd(payload.Slice(offset, classNameLength));
                    offset += classNameLength;
                    result.SetParsedValues(DecodeValues(result, payload.Slice(offset), depth));
                    break;
                default:
                    // Every byte after the name goes to DecodeValues, which reads from the start
                    // of the slice.
                    result.SetParsedValues(DecodeValues(result, payload.Slice(offset), depth));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Stream decoder: reads the value for result.Type at the current stream position and
        /// returns either one boxed value or an object[].
        /// </summary>
        private static object DecodeValues(VariableInfo result, MemoryStream stream, int depth)
        {
            switch (result.Type)
            {
                case VariableType.VT_BOOLEAN:
                    // Booleans return the shared True and False boxes.
                    return result.ReadBoolean(stream) ? True : False;
                case VariableType.VT_BYTE:
                    return GetBoxedValue(result.ReadByte(stream));
                case VariableType.VT_DOUBLE:
                    // BitConverter uses the machine's byte order.
                    return BitConverter.ToDouble(Read(stream, 8));
                case VariableType.VT_FLOAT:
                    return BitConverter.ToSingle(Read(stream, 4));
                case VariableType.VT_INT32:
                    return GetBoxedValue(result.ReadInt32(stream));
                case VariableType.VT_LONG:
                    return GetBoxedIntegralValue(result.ReadInt64(stream));
                case VariableType.VT_SHORT:
                    return result.ReadShort(stream);
                case VariableType.VT_STRING:
                    short stringLength = result.ReadShort(stream);
                    return result.ReadUtf16String(stream, stringLength);
                case VariableType.VT_LARGESTRING:
                    // The declared original length is read but does not size the read: whatever
                    // bytes remain in the stream, up to MAX_STRING_LENGTH, are taken. For example,
                    // with 10000 declared and 6000 bytes left, 4096 are read and FormatLargeString
                    // reports 5904 more.
                    var originalStringLength = result.ReadInt32(stream);
                    var availableStringBytes = stream.Length - stream.Position;
                    // The cast to short cannot overflow because the minimum is at most 4096.
                    var capturedStringLength = (short)Math.Min(MAX_STRING_LENGTH, availableStringBytes);
                    var capturedString = result.ReadUtf16String(stream, capturedStringLength);
                    return FormatLargeString(capturedString, originalStringLength, capturedStringLength);
                case VariableType.VT_UNSIGNED_INT32:
                    return GetBoxedValue(BitConverter.ToUInt32(Read(stream, 4)));
                case VariableType.VT_UNSIGNED_LONG:
                    return GetBoxedIntegralValue(BitConverter.ToUInt64(Read(stream, 8)));
                case VariableType.VT_UNSIGNED_SHORT:
                    return BitConverter.ToUInt16(Read(stream, 2));
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    // The member count is one byte, so at most 255 members; each member is a full
                    // VariableInfo parsed one level deeper.
                    byte complexTypeItemCount = result.ReadByte(stream);
                    var complexDepth = depth + 1;
                    var complexValues = new object[complexTypeItemCount];

                    for (int i = 0; i < complexTypeItemCount; i++)
                    {
                        // Each member's two-byte length is skipped because Parse reads the member
                        // itself. Removing these reads would shift every following
                        // field.
                        stream.ReadByte(); // member length, low byte
                        stream.ReadByte(); // member length, high byte
                        complexValues[i] = Parse(stream, complexDepth);
                    }
                    return complexValues;
                case VariableType.VT_ARRAY:
                    // Array layout is element type byte, count byte (at most 255), then the
                    // elements; the element type is also kept in TypeArgument.
                    var arrayElementType = (VariableType)result.ReadByte(stream);
                    result.TypeArgument = arrayElementType;
                    byte arrayItemCount = result.ReadByte(stream);
                    var arrayValues = new object[arrayItemCount];
                    switch (arrayElementType)
                    {
                        // Array elements are boxed directly here, without the shared boxes used
                        // for single values.
                        case VariableType.VT_BOOLEAN:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadBoolean(stream);
                            break;
                        case VariableType.VT_BYTE:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadByte(stream);
                            break;
                        case VariableType.VT_SHORT:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadShort(stream);
                            break;
                        case VariableType.VT_UNSIGNED_SHORT:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadUShort(stream);
                            break;
                        case VariableType.VT_INT32:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadInt32(stream);
                            break;
                        case VariableType.VT_UNSIGNED_INT32:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = BitConverter.ToUInt32(Read(stream, 4));
                            break;
                        case VariableType.VT_FLOAT:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = BitConverter.ToSingle(Read(stream, 4));
                            break;
                        case VariableType.VT_LONG:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadInt64(stream);
                            break;
                        case VariableType.VT_UNSIGNED_LONG:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = result.ReadUInt64(stream);
                            break;
                        case VariableType.VT_DOUBLE:
                            for (int i = 0; i < arrayItemCount; i++)
                                arrayValues[i] = BitConverter.ToDouble(Read(stream, 8));
                            break;
                        // Nested arrays have the same two-byte prefix as struct members and are
                        // parsed as full VariableInfo objects one level deeper.
                        case VariableType.VT_ARRAY:
                            for (int i = 0; i < arrayItemCount; i++)
                            {
                                stream.ReadByte(); // element length, low byte
                                stream.ReadByte(); // element length, high byte
                                arrayValues[i] = Parse(stream, depth + 1);
                            }
                            break;
                        default:
                            // Element types not listed, including string, struct and object, are
                            // tolerated only when the array is empty; an empty array of any type
                            // returns a zero-length object[].
                            if (arrayItemCount > 0)
                                throw new InvalidDataException($"Unsupported array element type: {arrayElementType}");
                            break;
                    }
                    return arrayValues;
                default:
                    // Any other type yields an empty array rather than null.
                    return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Span decoder matching the stream one. The payload starts exactly at the value bytes.
        /// Struct, object and array types go to helpers that walk an index through the slice.
        /// </summary>
        private static object DecodeValues(VariableInfo result, ReadOnlySpan<byte> payload, int depth)
        {
            switch (result.Type)
            {
                case VariableType.VT_BOOLEAN:
                    return result.ReadBoolean(payload) ? True : False;
                case VariableType.VT_BYTE:
                    return GetBoxedValue(result.ReadByte(payload));
                case VariableType.VT_DOUBLE:
                    return BitConverter.ToDouble(payload.Slice(0, 8));
                case VariableType.VT_FLOAT:
                    return BitConverter.ToSingle(payload.Slice(0, 4));
                case VariableType.VT_INT32:
                    return GetBoxedValue(result.ReadInt32(payload));
                case VariableType.VT_LONG:
                    return GetBoxedIntegralValue(result.ReadInt64(payload));
                case VariableType.VT_SHORT:
                    return result.ReadShort(payload);
                case VariableType.VT_STRING:
                    // A two-byte length is followed by that many string bytes; the length is used
                    // as a slice size, so it counts bytes.
                    var stringLength = result.ReadShort(payload.Slice(0, 2));
                    return result.ReadUtf16String(payload.Slice(2, stringLength));
                case VariableType.VT_LARGESTRING:
                    var originalStringLength = result.ReadInt32(payload);
                    // No short cast is needed here: all bytes after the four-byte declared length,
                    // up to MAX_STRING_LENGTH, are taken.
                    var capturedStringLength = Math.Min(MAX_STRING_LENGTH, payload.Length - 4);
                    var capturedString = result.ReadUtf16String(payload.Slice(4, capturedStringLength));
                    return FormatLargeString(capturedString, originalStringLength, capturedStringLength);
                case VariableType.VT_UNSIGNED_INT32:
                    return GetBoxedValue(BitConverter.ToUInt32(payload.Slice(0, 4)));
                case VariableType.VT_UNSIGNED_LONG:
                    return GetBoxedIntegralValue(BitConverter.ToUInt64(payload.Slice(0, 8)));
                case VariableType.VT_UNSIGNED_SHORT:
                    return BitConverter.ToUInt16(payload.Slice(0, 2));
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    return DecodeStructuredValues(result, payload, depth);
                case VariableType.VT_ARRAY:
                    return DecodeArrayValues(result, payload, depth);
                default:
                    return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Layout is a count byte at index 0, then for each member a two-byte length and exactly
        /// that many bytes, parsed one level deeper. For example, with count 2 and a first length
        /// of 10, the first member is slice(3, 10) and the second length is read at index 13.
        /// </summary>
        private static object[] DecodeStructuredValues(VariableInfo result, ReadOnlySpan<byte> payload, int depth)
        {
            byte complexTypeItemCount = result.ReadByte(payload);
            int index = 1;
            var complexDepth = depth + 1;
            var complexValues = new object[complexTypeItemCount];

            for (int i = 0; i < complexTypeItemCount; i++)
            {
                short propertyPayloadLength = result.ReadShort(payload.Slice(index));
                index += 2;
                complexValues[i] = Parse(payload.Slice(index, propertyPayloadLength), complexDepth);
                index += propertyPayloadLength;
            }

            return complexValues;
        }

        /// <summary>
        /// Layout is element type at 0, count at 1, and elements from index 2; index advances by
        /// each element's fixed size. For example, three VT_INT32 items occupy bytes 2 to 13 and
        /// leave index at 14.
        /// </summary>
        private static object[] DecodeArrayValues(VariableInfo result, ReadOnlySpan<byte> payload, int depth)
        {
            var arrayElementType = (VariableType)result.ReadByte(payload);
            result.TypeArgument = arrayElementType;
            byte arrayItemCount = result.ReadByte(payload.Slice(1));
            int index = 2;
            var arrayValues = new object[arrayItemCount];

            switch (arrayElementType)
            {
                case VariableType.VT_BOOLEAN:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadBoolean(payload.Slice(index));
                        index++;
                    }
                    break;
                case VariableType.VT_BYTE:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadByte(payload.Slice(index));
                        index++;
                    }
                    break;
                case VariableType.VT_SHORT:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadShort(payload.Slice(index));
                        index += 2;
                    }
                    break;
                case VariableType.VT_UNSIGNED_SHORT:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadUShort(payload.Slice(index));
                        index += 2;
                    }
                    break;
                case VariableType.VT_INT32:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadInt32(payload.Slice(index));
                        index += 4;
                    }
                    break;
                case VariableType.VT_UNSIGNED_INT32:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        // BitConverter takes only the first four bytes of the longer slice.
                        arrayValues[i] = BitConverter.ToUInt32(payload.Slice(index));
                        index += 4;
                    }
                    break;
                case VariableType.VT_FLOAT:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = BitConverter.ToSingle(payload.Slice(index));
                        index += 4;
                    }
                    break;
                case VariableType.VT_LONG:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadInt64(payload.Slice(index));
                        index += 8;
                    }
                    break;
                case VariableType.VT_UNSIGNED_LONG:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = result.ReadUInt64(payload.Slice(index));
                        index += 8;
                    }
                    break;
                case VariableType.VT_DOUBLE:
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        arrayValues[i] = BitConverter.ToDouble(payload.Slice(index));
                        index += 8;
                    }
                    break;
                case VariableType.VT_ARRAY:
                    var nestedDepth = depth + 1;
                    for (int i = 0; i < arrayItemCount; i++)
                    {
                        // Each nested array is length-prefixed like a struct member and parsed
                        // from exactly that slice.
                        short nestedPayloadLength = result.ReadShort(payload.Slice(index));
                        index += 2;
                        arrayValues[i] = Parse(payload.Slice(index, nestedPayloadLength), nestedDepth);
                        index += nestedPayloadLength;
                    }
                    break;
                default:
                    // Same rule as the stream decoder: unsupported element types are accepted only
                    // with a count of zero.
                    if (arrayItemCount > 0)
                        throw new InvalidDataException($"Unsupported array element type: {arrayElementType}");
                    break;
            }

            return arrayValues;
        }
        #endregion

        #region value boxing

        /// <summary>
        /// Returns a shared box for 0 and 255; any other byte gets a new box.
        /// </summary>
        private static object GetBoxedValue(byte value)
        {
            return value switch
            {
                0 => ByteZero,
                255 => ByteMax,
                _ => value
            };
        }

        /// <summary>
        /// Shared boxes for -1, 0, 1 and 1000; any other int is boxed afresh.
        /// </summary>
        private static object GetBoxedValue(int value)
        {
            return value switch
            {
                -1 => Int32MinusOne,
                0 => Int32Zero,
                1 => Int32One,
                1000 => Int32OneThousand,
                _ => value
            };
        }

        /// <summary>
        /// Shared boxes only for 1000 and uint.MaxValue.
        /// </summary>
        private static object GetBoxedValue(uint value)
        {
            return value switch
            {
                1000 => UInt32OneThousand,
                uint.MaxValue => UInt32Max,
                _ => value
            };
        }

        /// <summary>
        /// Appends the count of bytes not captured when the declared length exceeds the captured
        /// one; a declared length at or below it returns the string unchanged. For example, 5000
        /// and 4096 give "(+ 904 more bytes)".
        /// </summary>
        private static string FormatLargeString(string value, int originalLength, int capturedLength)
        {
            var missingChars = Math.Max(0, originalLength - capturedLength);
            return missingChars == 0 ? value : $"{value} (+ {missingChars} more bytes)";
        }

        #endregion
    }
}
