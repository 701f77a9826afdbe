/*
 * Holds one named, typed variable and its values, and converts it to and from a length-prefixed
 * binary form. Values live in `_valueStorage` in one of several shapes: null, a single object, a
 * list, a `SingleValueCollection`, or a marker that means a primitive scalar is packed into
 * `_typeAndValueBits` beside the type byte. Accessors that need a real object first turn the
 * packed or single shape into a boxed value or an `IList`; the `IList` members delegate to
 * `Values` for that reason. `ToBytes` sizes its buffer with `GetByteLength` and must write exactly
 * what it counts. `Parse` reads that layout back and recurses through `DecodeValues` for child
 * variables and nested arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Implements `IList&lt;object&gt;` over its values. Because a `VariableInfo` is itself an
    /// `IList&lt;object&gt;`, a single child `VariableInfo` kept directly in `_valueStorage` would
    /// look like a value list. The nested-value bit in `_typeAndValueBits` marks that case.
    /// </summary>
    public class VariableInfo : IList<object>
    {
        // Compact scalar representation: for common primitive scalar values, the
        // VariableType and value payload share one word and _valueStorage holds
        // this sentinel instead of a boxed object. Arrays & nested structures
        // still use the normal _valueStorage shape.
        private static readonly object ScalarValueMarker = new object();
        /// <summary>
        /// Null when there are no values. Otherwise it is one value object, an
        /// `IList&lt;object&gt;` of values, or `ScalarValueMarker`. Every reader has to check these
        /// shapes in the same order as `GetValue`.
        /// </summary>
        private object _valueStorage;
        /// <summary>
        /// Holds either a plain name string or a `NameAndClassName` pair. The pair is created only
        /// once a non-null class name is set.
        /// </summary>
        private object _nameStorage;
        /// <summary>
        /// Bits 0-7 always hold the `VariableType`. While a scalar is packed, bits 8-63 hold its
        /// payload. Otherwise bits 8-15 hold `TypeArgument`, and bit 63 is the nested-child flag.
        /// </summary>
        private ulong _typeAndValueBits;
        private const short MAX_STRING_LENGTH = 4096;
        /// <summary>
        /// Names longer than this are cut to this many ASCII bytes on write, so the name fits its
        /// one-byte length.
        /// </summary>
        private const int MAX_NAME_LENGTH = 200;
        /// <summary>
        /// Caps the element count written to the one-byte count field. Values past 255 are not
        /// serialized.
        /// </summary>
        private const int MAX_VALUE_COUNT = 255;
        /// <summary>
        /// Selects the type byte. Clearing with `~TypeMask` keeps everything above it.
        /// </summary>
        private const ulong TypeMask = 255UL;
        /// <summary>
        /// Largest unsigned value that still fits in the 56 bits above the type byte. Larger
        /// `ulong` values are boxed instead.
        /// </summary>
        private const ulong PackedScalarMask = 72057594037927935UL;
        /// <summary>
        /// Top bit of the word. It marks that `_valueStorage` holds one `VariableInfo` child rather
        /// than a value list.
        /// </summary>
        private const ulong NestedVariableValueMask = 9223372036854775808UL;
        /// <summary>
        /// Lower and upper bounds of a signed value that survives the shift left by 8 and the
        /// arithmetic shift back. `long` values outside this range are boxed.
        /// </summary>
        private const long MinPackedSignedScalar = -36028797018963968L;
        private const long MaxPackedSignedScalar = 36028797018963967L;

        public VariableInfo()
            : this(initializeValues: false)
        {
        }

        /// <summary>
        /// Passing true starts with an empty list, so the first `AddValue` appends to it instead of
        /// storing the value directly.
        /// </summary>
        internal VariableInfo(bool initializeValues)
        {
            if (initializeValues)
            {
                _valueStorage = new List<object>();
            }
        }

        public string Name
        {
            // Reads the name from whichever of the two storage shapes is present.
            get { return _nameStorage is NameAndClassName nc ? nc.Name : (string)_nameStorage; }
            set
            {
                // When a class name exists, the name is updated inside the pair so the class name
                // is kept.
                if (_nameStorage is NameAndClassName nc)
                {
                    nc.Name = value;
                    return;
                }

                _nameStorage = value;
            }
        }

        public VariableType Type
        {
            // Only the low byte is read, so packed payload bits never leak into the type.
            get { return (VariableType)(byte)_typeAndValueBits; }
            set
            {
                // Replaces only the low byte, keeping any packed payload or type argument in the
                // upper bits. `TrySetPackedAsciiString` and the `SetPacked*` helpers read this
                // byte, so the type has to be set before them.
                _typeAndValueBits = (_typeAndValueBits & ~TypeMask) | (byte)value;
            }
        }

        public string ClassName
        {
            get { return (_nameStorage as NameAndClassName)?.ClassName; }
            set
            {
                // Setting null on an existing pair collapses `_nameStorage` back to the plain name
                // string, so `ClassName` reads null again.
                if (_nameStorage is NameAndClassName nc)
                {
                    nc.ClassName = value;

                    if (value == null)
                    {
                        _nameStorage = nc.Name;
                    }
                }
                else if (value != null)
                {
                    _nameStorage = new NameAndClassName((string)_nameStorage, value);
                }
            }
        }

        public VariableType TypeArgument
        {
            // While a scalar is packed, bits 8-15 belong to its payload, so `VT_UNKNOWN` is
            // reported instead of a payload byte.
            get { return _valueStorage == ScalarValueMarker ? VariableType.VT_UNKNOWN : (VariableType)(byte)(_typeAndValueBits >> 8); }
            set
            {
                // The scalar is boxed into `_valueStorage` first, which clears the payload bits.
                // Writing the type argument over them would otherwise corrupt the value.
                if (_valueStorage == ScalarValueMarker)
                {
                    _valueStorage = MaterializeScalarValue();
                }

                // Replaces bits 8-15 only. The type byte and the nested flag in bit 63 are kept.
                _typeAndValueBits = (_typeAndValueBits & ~((ulong)0xff << 8)) | ((ulong)(byte)value << 8);
            }
        }

        public IList<object> Values
        {
            // Always returns a mutable `IList`, converting the storage as needed. A packed scalar,
            // a lone object, or a lone child `VariableInfo` is wrapped in a
            // `SingleValueCollection`. Null becomes an empty `List<object>`. Afterwards
            // `_valueStorage` is an `IList` without the nested flag, so `ValueCount` reads its
            // `Count`.
            get
            {
                if (_valueStorage == ScalarValueMarker)
                {
                    _valueStorage = new SingleValueCollection(MaterializeScalarValue());
                }
                else if (_valueStorage != null &&
                         (!(_valueStorage is IList<object>) || HasNestedVariableValue))
                {
                    // A lone child `VariableInfo` is wrapped here too, and the flag is cleared.
                    // The wrapper is now a real value list, so the flag would otherwise make
                    // `ValueCount` and `GetValue` treat the wrapper itself as the value.
                    _valueStorage = new SingleValueCollection(_valueStorage);
                    ClearNestedVariableValue();
                }

                return (IList<object>)(_valueStorage ?? (_valueStorage = new List<object>()));
            }
        }

        public object this[int index]
        {
            get
            {
                // The unsigned cast also rejects negative indexes with the same single comparison.
                if ((uint)index >= (uint)ValueCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return GetValue(index);
            }
            // Setting goes through `Values`, which first turns a packed or single value into a
            // list shape that supports assignment.
            set { Values[index] = value; }
        }

        /// <summary>
        /// Uses `ValueCount`, so reading the count never converts the storage the way `Values`
        /// does.
        /// </summary>
        public int Count { get { return ValueCount; } }
        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// The `IList` members below all go through `Values`. Calling any of them converts a packed
        /// scalar or a lone value into a list shape.
        /// </summary>
        public void Add(object item)
        {
            Values.Add(item);
        }

        public void Clear()
        {
            Values.Clear();
        }

        public bool Contains(object item)
        {
            return Values.Contains(item);
        }

        public void CopyTo(object[] array, int arrayIndex)
        {
            Values.CopyTo(array, arrayIndex);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int IndexOf(object item)
        {
            return Values.IndexOf(item);
        }

        public void Insert(int index, object item)
        {
            Values.Insert(index, item);
        }

        public bool Remove(object item)
        {
            return Values.Remove(item);
        }

        public void RemoveAt(int index)
        {
            Values.RemoveAt(index);
        }

        // Stores the first child as a direct object reference; further
        // children move everything into a List<object>. Most VariableInfos
        // hold 0 or 1 child so this avoids a list allocation in the common case.
        public void AddValue(object value)
        {
            if (value == null)
            {
                return;
            }

            // The first value is stored as-is. If it is a `VariableInfo`, the nested flag is set
            // so it is not mistaken for a value list.
            if (_valueStorage == null)
            {
                _valueStorage = value;
                if (value is VariableInfo)
                {
                    _typeAndValueBits |= NestedVariableValueMask;
                }
            }
            else if (!(_valueStorage is IList<object> list) || HasNestedVariableValue)
            {
                // A packed scalar is boxed first so the list holds a real object and not the
                // marker.
                var existing = _valueStorage == ScalarValueMarker ? MaterializeScalarValue() : _valueStorage;
                _valueStorage = new List<object>(2) { existing, value };
                ClearNestedVariableValue();
            }
            else
            {
                // The list may also be a `SingleValueCollection`, whose `Add` moves itself into an
                // internal list.
                list.Add(value);
            }
        }

        /// <summary>
        /// Adds a whole batch. A single stored value is kept first, followed by the batch. `Parse`
        /// relies on this method to store decoded values, which always arrive as a `List`.
        /// </summary>
        public void AddValues(List<object> values)
        {
            object existing;

            if (_valueStorage != null &&
                (!(_valueStorage is IList<object>) || HasNestedVariableValue))
            {
                existing = _valueStorage == ScalarValueMarker ? MaterializeScalarValue() : _valueStorage;

                var combined = new List<object>(values.Count + 1) { existing };
                combined.AddRange(values); // copies; do not retain the caller's list
                _valueStorage = combined;
                ClearNestedVariableValue();
                return;
            }

            // Empty storage gets a list sized to the batch. An empty batch therefore still leaves
            // an empty list, and `ValueCount` is 0.
            if (_valueStorage == null)
            {
                _valueStorage = new List<object>(values.Count);
                ClearNestedVariableValue();
            }

            if (_valueStorage is List<object> concrete)
            {
                concrete.AddRange(values);
            }
            else
            {
                // An `IList` that is not a `List<object>`, such as a `SingleValueCollection`, has
                // no `AddRange`, so items are added one at a time.
                foreach (var v in values)
                {
                    ((IList<object>)_valueStorage).Add(v);
                }
            }
        }

        /// <summary>
        /// Pre-sizes the value list before values are added. Zero or negative capacities are
        /// ignored.
        /// </summary>
        internal void SetValueCapacity(int capacity)
        {
            if (capacity <= 0)
            {
                return;
            }

            if (_valueStorage == null)
            {
                _valueStorage = new List<object>(capacity);
                ClearNestedVariableValue();
                return;
            }

            // A single stored value is moved into a new list with the requested capacity. The
            // count is then 1.
            if (!(_valueStorage is IList<object>) || HasNestedVariableValue)
            {
                var existing = _valueStorage == ScalarValueMarker ? MaterializeScalarValue() : _valueStorage;
                _valueStorage = new List<object>(capacity) { existing };
                ClearNestedVariableValue();
            }
            else if (_valueStorage is List<object> concrete)
            {
                // Assigning a `List` capacity below its current count throws
                // `ArgumentOutOfRangeException`.
                concrete.Capacity = capacity;
            }
        }

        public int ValueCount
        {
            // Counts without converting the storage. Null gives 0. A packed scalar, a lone object,
            // or a flagged child gives 1. Any other `IList` gives its `Count`.
            get
            {
                if (_valueStorage == null)
                {
                    return 0;
                }

                if (!(_valueStorage is IList<object> list) || HasNestedVariableValue)
                {
                    return 1;
                }

                return list.Count;
            }
        }

        public object GetValue(int index)
        {
            // A packed scalar is boxed on first read and stays boxed in `_valueStorage`. Later
            // reads return the same object and skip this branch.
            if (_valueStorage == ScalarValueMarker)
            {
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                _valueStorage = MaterializeScalarValue();
                return _valueStorage;
            }

            // The marker check above must come first. A negative packed signed scalar sets bit 63
            // too, so the nested flag is only meaningful once storage is no longer the marker.
            if (!(_valueStorage is IList<object> list) || HasNestedVariableValue)
            {
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return _valueStorage;
            }

            return list[index];
        }

        /// <summary>
        /// True when a single child `VariableInfo` is stored directly rather than in a list.
        /// </summary>
        private bool HasNestedVariableValue => (_typeAndValueBits & NestedVariableValueMask) != 0;

        private void ClearNestedVariableValue()
        {
            _typeAndValueBits &= ~NestedVariableValueMask;
        }

        /// <summary>
        /// Every `SetScalarValue` overload reads the current type byte and keeps it. Set `Type`
        /// beforehand so `BoxScalarValue` decodes the payload as the right type. Booleans are
        /// packed as 0 or 1.
        /// </summary>
        internal void SetScalarValue(bool value)
        {
            SetPackedSignedScalar(value ? 1 : 0);
        }

        internal void SetScalarValue(byte value)
        {
            SetPackedUnsignedScalar(value);
        }

        internal void SetScalarValue(short value)
        {
            SetPackedSignedScalar(value);
        }

        internal void SetScalarValue(ushort value)
        {
            SetPackedUnsignedScalar(value);
        }

        internal void SetScalarValue(int value)
        {
            SetPackedSignedScalar(value);
        }

        internal void SetScalarValue(uint value)
        {
            SetPackedUnsignedScalar(value);
        }

        /// <summary>
        /// Example: 5L is packed as `(5 &lt;&lt; 8)` plus the type byte, while `long.MaxValue` is
        /// out of range and is stored boxed.
        /// </summary>
        internal void SetScalarValue(long value)
        {
            if (value >= MinPackedSignedScalar && value <= MaxPackedSignedScalar)
            {
                SetPackedSignedScalar(value);
                return;
            }

            SetBoxedScalar(value);
        }

        internal void SetScalarValue(ulong value)
        {
            if (value <= PackedScalarMask)
            {
                SetPackedUnsignedScalar(value);
                return;
            }

            SetBoxedScalar(value);
        }

        /// <summary>
        /// The float is packed as its 32-bit pattern. It is sign-extended through `int` and
        /// restored by `Int32BitsToSingle` in `BoxScalarValue`, so NaN payloads and negative zero
        /// round-trip.
        /// </summary>
        internal void SetScalarValue(float value)
        {
            SetPackedSignedScalar(BitConverter.SingleToInt32Bits(value));
        }

        /// <summary>
        /// Doubles need all 64 bits, so they are never packed.
        /// </summary>
        internal void SetScalarValue(double value)
        {
            SetBoxedScalar(value);
        }

        /// <summary>
        /// Returns a shared box from the small cache, so repeated common values do not allocate a
        /// new box each time.
        /// </summary>
        internal static object GetBoxedIntegralValue(long value)
        {
            return BoxedIntegralValueCache.Get(value);
        }

        internal static object GetBoxedIntegralValue(ulong value)
        {
            return BoxedIntegralValueCache.Get(value);
        }

        /// <summary>
        /// Packs a short string whose payload is UTF-16 little-endian bytes. The payload must be 2
        /// to 14 bytes (1 to 7 characters), each with a zero high byte and a low byte from 1 to
        /// 127. It returns false, changing nothing, when any condition fails.
        /// </summary>
        internal bool TrySetPackedAsciiString(ReadOnlySpan<byte> payload)
        {
            if (payload.Length > 14 || payload.Length == 0 || (payload.Length & 1) != 0)
            {
                return false;
            }

            ulong packed = (byte)Type;

            for (int i = 0; i < payload.Length; i += 2)
            {
                byte value = payload[i];
                // Zero low bytes are rejected because `DecodePackedAsciiString` stops at the first
                // zero byte and would cut the string short. The 127 limit keeps bit 63 clear in
                // the seventh character slot.
                if (value > 127 || value == 0 || payload[i + 1] != 0)
                {
                    return false;
                }

                // Character k goes into bits 8+8k. Example: "Hi" as 48 00 69 00 gives the type
                // byte plus 0x48 << 8 plus 0x69 << 16.
                packed |= (ulong)value << (8 + ((i >> 1) * 8));
            }

            _typeAndValueBits = packed;
            _valueStorage = ScalarValueMarker;
            return true;
        }

        private void SetPackedSignedScalar(long value)
        {
            // Shifting left by 8 keeps the low bits for the type. Example: -5 becomes
            // `0xFFFF_FFFF_FFFF_FB00` plus the type byte, and `BoxScalarValue` restores it with an
            // arithmetic shift right.
            _typeAndValueBits = ((ulong)value << 8) | (byte)Type;
            _valueStorage = ScalarValueMarker;
        }

        private void SetPackedUnsignedScalar(ulong value)
        {
            _typeAndValueBits = (value << 8) | (byte)Type;
            _valueStorage = ScalarValueMarker;
        }

        private void SetBoxedScalar(object value)
        {
            // Keeps only the type byte. This also clears any old payload, type argument, or nested
            // flag before the boxed value is stored.
            _typeAndValueBits &= TypeMask;
            _valueStorage = value;
        }

        /// <summary>
        /// Boxes the packed payload, then clears the payload bits. The caller must replace
        /// `_valueStorage` at once, or the marker would point at a zeroed payload.
        /// </summary>
        private object MaterializeScalarValue()
        {
            var value = BoxScalarValue();
            _typeAndValueBits &= TypeMask;
            return value;
        }

        private object BoxScalarValue()
        {
            // The signed view sign-extends negative values for signed types. The unsigned view is
            // used for unsigned types and strings.
            long signedPayload = (long)_typeAndValueBits >> 8;
            ulong unsignedPayload = _typeAndValueBits >> 8;

            switch (Type)
            {
                case VariableType.VT_BOOLEAN:
                    return signedPayload != 0;
                case VariableType.VT_BYTE:
                    return (byte)unsignedPayload;
                case VariableType.VT_SHORT:
                    return (short)signedPayload;
                case VariableType.VT_UNSIGNED_SHORT:
                    return (ushort)unsignedPayload;
                case VariableType.VT_INT32:
                    return (int)signedPayload;
                case VariableType.VT_UNSIGNED_INT32:
                    return (uint)unsignedPayload;
                case VariableType.VT_LONG:
                    // 64-bit values go through the shared box cache. Smaller types are boxed
                    // directly.
                    return BoxedIntegralValueCache.Get(signedPayload);
                case VariableType.VT_UNSIGNED_LONG:
                    return BoxedIntegralValueCache.Get(unsignedPayload);
                case VariableType.VT_FLOAT:
                    return BitConverter.Int32BitsToSingle((int)signedPayload);
                // Packed strings are stored under `VT_STRING`, so `TrySetPackedAsciiString` is
                // expected to run with that type already set.
                case VariableType.VT_STRING:
                    return DecodePackedAsciiString(unsignedPayload);
                default:
                    // Types with no packed form, such as arrays and objects, must never hold the
                    // marker.
                    throw new InvalidOperationException($"{Type} does not have a primitive scalar value");
            }
        }

        private static string DecodePackedAsciiString(ulong value)
        {
            // Seven characters fill the 56 payload bits, matching the 14-byte limit in
            // `TrySetPackedAsciiString`.
            Span<char> chars = stackalloc char[7];
            int length = 0;

            // Reads the lowest byte first, which is the first character, and stops at the first
            // all-zero remainder.
            while (value != 0)
            {
                chars[length++] = (char)(byte)value;
                value >>= 8;
            }

            return new string(chars.Slice(0, length));
        }

        /// <summary>
        /// A fixed, lock-free table of boxed `long` and `ulong` values, indexed by a hash of the
        /// value. Each slot keeps only its latest box, so colliding values replace one another.
        /// </summary>
        private static class BoxedIntegralValueCache
        {
            // Keep this table bounded: frequent small values avoid boxing,
            // while high-cardinality values simply overwrite a slot.
            private const int CacheSize = 512;
            private static readonly object[] Values = new object[CacheSize];

            internal static object Get(long value)
            {
                // Both overloads share one table. The type check below keeps a cached `ulong` 5
                // from being returned for `long` 5.
                ref object slot = ref Values[GetIndex((ulong)value)];
                // The volatile read and write let threads share slots without locks. A race only
                // means an extra box is allocated, not a wrong value returned.
                object current = System.Threading.Volatile.Read(ref slot);

                if (current is long cachedValue && cachedValue == value)
                {
                    return current;
                }

                object boxedValue = value;
                System.Threading.Volatile.Write(ref slot, boxedValue);
                return boxedValue;
            }

            internal static object Get(ulong value)
            {
                ref object slot = ref Values[GetIndex(value)];
                object current = System.Threading.Volatile.Read(ref slot);

                if (current is ulong cachedValue && cachedValue == value)
                {
                    return current;
                }

                object boxedValue = value;
                System.Threading.Volatile.Write(ref slot, boxedValue);
                return boxedValue;
            }

            private static int GetIndex(ulong value)
            {
                // Folds the upper 32 bits into the lower, then shifts and multiplies to mix them.
                // The mask needs `CacheSize` to be a power of two, so the result is always 0-511.
                uint hash = (uint)value ^ (uint)(value >> 32);
                hash ^= hash >> 16;
                hash *= 0x85ebca6bU;
                hash ^= hash >> 13;
                return (int)hash & (CacheSize - 1);
            }
        }

        /// <summary>
        /// The output is a two-byte size prefix followed by the body counted by `GetByteLength`.
        /// Every branch here must write exactly the bytes that method counts, since the array is
        /// allocated to that size up front.
        /// </summary>
        public byte[] ToBytes()
        {
            // 2 bytes for size prefix
            // 1 byte type, 1 byte name length, 0-200 bytes for name
            // 1 byte attribute size
            // 1 + c bytes for each type
            //   1d | 2d | 4d-4f | 8d-8UL
            var size = GetByteLength();
            var result = new byte[size + 2];

            MemoryStream stream = new MemoryStream(result);

            // Writes the two bytes of the `short` size in `BitConverter`'s machine byte order. The
            // prefix does not count itself.
            stream.Write(BitConverter.GetBytes(size), 0, 2);
            stream.WriteByte((byte)Type);

            if (!string.IsNullOrEmpty(Name))
            {
                // Names are written as ASCII. Characters outside that range become whatever
                // `Encoding.ASCII` substitutes.
                var bytes = Encoding.ASCII.GetBytes(Name);
                var length = Math.Min(MAX_NAME_LENGTH, bytes.Length);
                stream.WriteByte((byte)length);
                stream.Write(bytes, 0, length);
            }
            else
            {
                stream.WriteByte(0);
            }

            // An array, object, struct or null object writes its header (type argument or class
            // name, and count) even when it has no elements, because Parse reads it.
            if (ValueCount > 0 || Type == VariableType.VT_ARRAY || Type == VariableType.VT_NULLOBJECT ||
                Type == VariableType.VT_OBJECT || Type == VariableType.VT_STRUCT)
            {
                // Child and element loops stop at this capped count, matching the one-byte count
                // field.
                var count = Math.Min(MAX_VALUE_COUNT, ValueCount);

                switch (Type)
                {
                    case VariableType.VT_BOOLEAN:
                        // Booleans are written as one byte from `BitConverter.GetBytes(bool)`.
                        stream.Write(BitConverter.GetBytes((bool)GetValue(0)), 0, 1);
                        break;
                    case VariableType.VT_BYTE:
                        stream.WriteByte((byte)GetValue(0));
                        break;
                    case VariableType.VT_SHORT:
                        stream.Write(BitConverter.GetBytes((short)GetValue(0)), 0, 2);
                        break;
                    case VariableType.VT_UNSIGNED_SHORT:
                        stream.Write(BitConverter.GetBytes((ushort)GetValue(0)), 0, 2);
                        break;
                    case VariableType.VT_INT32:
                        stream.Write(BitConverter.GetBytes((int)GetValue(0)), 0, 4);
                        break;
                    case VariableType.VT_UNSIGNED_INT32:
                        stream.Write(BitConverter.GetBytes((uint)GetValue(0)), 0, 4);
                        break;
                    case VariableType.VT_FLOAT:
                        stream.Write(BitConverter.GetBytes((float)GetValue(0)), 0, 4);
                        break;
                    case VariableType.VT_LONG:
                        stream.Write(BitConverter.GetBytes((long)GetValue(0)), 0, 8);
                        break;
                    case VariableType.VT_UNSIGNED_LONG:
                        stream.Write(BitConverter.GetBytes((ulong)GetValue(0)), 0, 8);
                        break;
                    case VariableType.VT_DOUBLE:
                        stream.Write(BitConverter.GetBytes((double)GetValue(0)), 0, 8);
                        break;
                    case VariableType.VT_STRING:
                        var s = (string)GetValue(0);
                        // The prefix is the byte count of the UTF-16 text, two per character,
                        // stored in a `short`.
                        stream.Write(BitConverter.GetBytes((short)(s.Length * 2)), 0, 2);
                        stream.Write(Encoding.Unicode.GetBytes(s), 0, s.Length * 2);
                        break;
                    case VariableType.VT_LARGESTRING:
                        var s2 = (string)GetValue(0);
                        // Same layout as `VT_STRING`, but with a four-byte length so longer text
                        // fits.
                        stream.Write(BitConverter.GetBytes(s2.Length * 2), 0, 4);
                        stream.Write(Encoding.Unicode.GetBytes(s2), 0, s2.Length * 2);
                        break;
                    case VariableType.VT_NULLOBJECT:
                        stream.Write(BitConverter.GetBytes((short)(ClassName?.Length ?? 0)), 0, 2);
                        stream.Write(Encoding.ASCII.GetBytes(ClassName ?? string.Empty), 0, ClassName?.Length ?? 0);
                        // A null object writes a zero member count, so `Parse` reads the same
                        // header layout as for an object.
                        stream.WriteByte(0);
                        break;
                    case VariableType.VT_STRUCT:
                    case VariableType.VT_OBJECT:
                        stream.Write(BitConverter.GetBytes((short)(ClassName?.Length ?? 0)), 0, 2);
                        stream.Write(Encoding.ASCII.GetBytes(ClassName ?? string.Empty), 0, ClassName?.Length ?? 0);
                        stream.WriteByte((byte)count);
                        for (var i = 0; i < count; ++i)
                        {
                            // Each child is serialized with its own size prefix. `DecodeValues`
                            // skips that prefix before calling `Parse` again.
                            var child = (VariableInfo)GetValue(i);
                            var bytes = child.ToBytes();
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        break;
                    case VariableType.VT_ARRAY:
                        // The element type and count bytes come first, even for an empty array.
                        // The elements follow with no per-element type bytes.
                        stream.WriteByte((byte)TypeArgument);
                        stream.WriteByte((byte)count);
                        switch (TypeArgument)
                        {
                            case VariableType.VT_BOOLEAN:
                                for (var i = 0; i < count; ++i)
                                    stream.WriteByte((byte)(((bool)GetValue(i)) ? 1 : 0));
                                break;
                            case VariableType.VT_BYTE:
                                for (var i = 0; i < count; ++i)
                                    stream.WriteByte((byte)GetValue(i));
                                break;
                            case VariableType.VT_SHORT:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((short)GetValue(i)), 0, 2);
                                }
                                break;
                            case VariableType.VT_UNSIGNED_SHORT:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((ushort)GetValue(i)), 0, 2);
                                }
                                break;
                            case VariableType.VT_INT32:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((int)GetValue(i)), 0, 4);
                                }
                                break;
                            case VariableType.VT_UNSIGNED_INT32:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((uint)GetValue(i)), 0, 4);
                                }
                                break;
                            case VariableType.VT_FLOAT:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((float)GetValue(i)), 0, 4);
                                }
                                break;
                            case VariableType.VT_LONG:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((long)GetValue(i)), 0, 8);
                                }
                                break;
                            case VariableType.VT_UNSIGNED_LONG:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((ulong)GetValue(i)), 0, 8);
                                }
                                break;
                            case VariableType.VT_DOUBLE:
                                for (var i = 0; i < count; ++i)
                                {
                                    stream.Write(BitConverter.GetBytes((double)GetValue(i)), 0, 8);
                                }
                                break;
                            // Nested arrays are `VariableInfo` children, each written with its own
                            // prefix like object members.
                            case VariableType.VT_ARRAY:
                                for (var i = 0; i < count; ++i)
                                {
                                    var child = (VariableInfo)GetValue(i);
                                    var bytes = child.ToBytes();
                                    stream.Write(bytes, 0, bytes.Length);
                                }
                                break;
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts the serialized body without the two-byte prefix, summing in a `short`. Example:
        /// `VT_INT32` named "x" gives 1 type + 1 length + 1 name + 4 value = 7, so `ToBytes`
        /// returns 9 bytes.
        /// </summary>
        internal short GetByteLength()
        {
            short size = 1; // type byte

            // name length byte + name characters
            size += (short)(1 + (string.IsNullOrEmpty(Name) ? 0 : Math.Min(MAX_NAME_LENGTH, Name.Length)));

            if (ValueCount > 0 || Type == VariableType.VT_ARRAY || Type == VariableType.VT_NULLOBJECT ||
                Type == VariableType.VT_OBJECT || Type == VariableType.VT_STRUCT)
            {
                var count = Math.Min(MAX_VALUE_COUNT, ValueCount);

                switch (Type)
                {
                    case VariableType.VT_BOOLEAN:
                        size += 1;
                        break;
                    case VariableType.VT_BYTE:
                        size += 1;
                        break;
                    case VariableType.VT_SHORT:
                        size += 2;
                        break;
                    case VariableType.VT_UNSIGNED_SHORT:
                        size += 2;
                        break;
                    case VariableType.VT_INT32:
                        size += 4;
                        break;
                    case VariableType.VT_UNSIGNED_INT32:
                        size += 4;
                        break;
                    case VariableType.VT_FLOAT:
                        size += 4;
                        break;
                    case VariableType.VT_LONG:
                        size += 8;
                        break;
                    case VariableType.VT_UNSIGNED_LONG:
                        size += 8;
                        break;
                    case VariableType.VT_DOUBLE:
                        size += 8;
                        break;
                    case VariableType.VT_STRING:
                        // Two bytes per character plus the two-byte length prefix.
                        size += (short)(((string)GetValue(0)).Length * 2 + 2);
                        break;
                    case VariableType.VT_LARGESTRING:
                        size += (short)(((string)GetValue(0)).Length * 2 + 4);
                        break;
                    case VariableType.VT_STRUCT:
                    case VariableType.VT_OBJECT:
                        // Two-byte class name length, the name, and one count byte, plus each
                        // child's body and its two-byte prefix.
                        size += (short)((ClassName?.Length ?? 0) + 3);
                        for (var i = 0; i < count; ++i)
                        {
                            var child = (VariableInfo)GetValue(i);
                            size += (short)(child.GetByteLength() + 2);
                        }
                        break;
                    case VariableType.VT_NULLOBJECT:
                        // Same header as an object with a zero count and no children.
                        size += (short)((ClassName?.Length ?? 0) + 3);
                        break;
                    case VariableType.VT_ARRAY:
                        // Element sizes below match what `ToBytes` writes per element for each
                        // type argument.
                        size += 2; // type + number of variables in array
                        switch (TypeArgument)
                        {
                            case VariableType.VT_BOOLEAN:
                                size += (short)count;
                                break;
                            case VariableType.VT_BYTE:
                                size += (short)count;
                                break;
                            case VariableType.VT_SHORT:
                                size += (short)(2 * count);
                                break;
                            case VariableType.VT_UNSIGNED_SHORT:
                                size += (short)(2 * count);
                                break;
                            case VariableType.VT_INT32:
                                size += (short)(4 * count);
                                break;
                            case VariableType.VT_UNSIGNED_INT32:
                                size += (short)(4 * count);
                                break;
                            case VariableType.VT_FLOAT:
                                size += (short)(4 * count);
                                break;
                            case VariableType.VT_LONG:
                                size += (short)(8 * count);
                                break;
                            case VariableType.VT_UNSIGNED_LONG:
                                size += (short)(8 * count);
                                break;
                            case VariableType.VT_DOUBLE:
                                size += (short)(8 * count);
                                break;
                            case VariableType.VT_ARRAY:
                                for (var i = 0; i < count; ++i)
                                {
                                    var child = (VariableInfo)GetValue(i);
                                    size += (short)(child.GetByteLength() + 2);
                                }
                                break;
                        }
                        break;
                }
            }

            return size;
        }

        /// <summary>
        /// The payload must start at the type byte. `Parse` does not read the two-byte size prefix
        /// `ToBytes` writes, so that prefix must be skipped first.
        /// </summary>
        public static VariableInfo Parse(byte[] payload)
        {
            var ms = new MemoryStream(payload);
            return Parse(ms);
        }

        /// <summary>
        /// Reads one variable from the stream's current position and leaves the stream just past
        /// it. This is how members and nested arrays are read in sequence.
        /// </summary>
        internal static VariableInfo Parse(MemoryStream ms)
        {
            var result = new VariableInfo();
            result.Type = (VariableType)ms.ReadByte();
            result.Name = ByteUtils.ReadShortAsciiString(ms);

            switch (result.Type)
            {
                case VariableType.VT_NULLOBJECT:
                    result.ClassName = ByteUtils.ReadAsciiString(ms);
                    // The member count written for a null object is read and discarded.
                    ByteUtils.ReadByte(ms); // number of variables
                    break;
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    result.ClassName = ByteUtils.ReadAsciiString(ms);
                    result.AddValues(DecodeValues(result, ms));
                    break;
                // These types carry no value bytes after the name.
                case VariableType.VT_VOID:
                case VariableType.VT_EMPTYSTRING:
                case VariableType.VT_NULLSTRING:
                    break;
                case VariableType.VT_ARRAY:
                default:
                    // Types with no case in `DecodeValues` yield an empty list, so only the type
                    // and name are kept.
                    result.AddValues(DecodeValues(result, ms));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the value bytes for `result.Type` into a new list. For arrays it also sets
        /// `result.TypeArgument`.
        /// </summary>
        private static List<object> DecodeValues(VariableInfo result, MemoryStream stream)
        {
            var list = new List<object>();

            switch (result.Type)
            {
                case VariableType.VT_BOOLEAN:
                    list.Add(ByteUtils.ReadBoolean(stream));
                    break;
                case VariableType.VT_BYTE:
                    list.Add(ByteUtils.ReadByte(stream));
                    break;
                case VariableType.VT_DOUBLE:
                    list.Add(BitConverter.ToDouble(ByteUtils.Read(stream, 8), 0));
                    break;
                case VariableType.VT_FLOAT:
                    list.Add(BitConverter.ToSingle(ByteUtils.Read(stream, 4), 0));
                    break;
                case VariableType.VT_INT32:
                    list.Add(ByteUtils.ReadInt32(stream));
                    break;
                case VariableType.VT_LONG:
                    list.Add(ByteUtils.ReadInt64(stream));
                    break;
                case VariableType.VT_SHORT:
                    list.Add(ByteUtils.ReadShort(stream));
                    break;
                case VariableType.VT_STRING:
                    list.Add(ByteUtils.ReadUnicodeString(stream));
                    break;
                case VariableType.VT_LARGESTRING:
                    // A four-byte byte count, then that many UTF-16 bytes.
                    var totalLength = ByteUtils.ReadInt32(stream);
                    // The length prefix is the byte count ToBytes wrote, so the whole string is read.
                    list.Add(Encoding.Unicode.GetString(ByteUtils.Read(stream, totalLength)));
                    break;
                case VariableType.VT_UNSIGNED_INT32:
                    list.Add(BitConverter.ToUInt32(ByteUtils.Read(stream, 4), 0));
                    break;
                case VariableType.VT_UNSIGNED_LONG:
                    list.Add(BitConverter.ToUInt64(ByteUtils.Read(stream, 8), 0));
                    break;
                case VariableType.VT_UNSIGNED_SHORT:
                    list.Add(BitConverter.ToUInt16(ByteUtils.Read(stream, 2), 0));
                    break;
                case VariableType.VT_STRUCT:
                case VariableType.VT_OBJECT:
                    // number of variables
                    var memberCount = ByteUtils.ReadByte(stream);

                    // The one-byte count limits members to 255, the same cap `ToBytes` uses.
                    for (var i = 0; i < memberCount; ++i)
                    {
                        // the member's 2-byte size prefix
                        stream.ReadByte();
                        stream.ReadByte();

                        list.Add(Parse(stream));
                    }
                    break;
                case VariableType.VT_ARRAY:
                    var arrayType = (VariableType)ByteUtils.ReadByte(stream);
                    // Set before any values are stored. Storage is still null here, so the setter
                    // has no packed scalar to box.
                    result.TypeArgument = arrayType;
                    var size = ByteUtils.ReadByte(stream);
                    // An unrecognised element type reads no elements, leaving the count's worth of
                    // element bytes unread in the stream.
                    switch (arrayType)
                    {
                        case VariableType.VT_BOOLEAN:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(ByteUtils.ReadBoolean(stream));
                            }
                            break;
                        case VariableType.VT_BYTE:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(ByteUtils.ReadByte(stream));
                            }
                            break;
                        case VariableType.VT_SHORT:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(ByteUtils.ReadShort(stream));
                            }
                            break;
                        case VariableType.VT_UNSIGNED_SHORT:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(BitConverter.ToUInt16(ByteUtils.Read(stream, 2), 0));
                            }
                            break;
                        case VariableType.VT_INT32:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(ByteUtils.ReadInt32(stream));
                            }
                            break;
                        case VariableType.VT_UNSIGNED_INT32:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(BitConverter.ToUInt32(ByteUtils.Read(stream, 4), 0));
                            }
                            break;
                        case VariableType.VT_FLOAT:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(BitConverter.ToSingle(ByteUtils.Read(stream, 4), 0));
                            }
                            break;
                        case VariableType.VT_LONG:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(ByteUtils.ReadInt64(stream));
                            }
                            break;
                        case VariableType.VT_UNSIGNED_LONG:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(BitConverter.ToUInt64(ByteUtils.Read(stream, 8), 0));
                            }
                            break;
                        case VariableType.VT_DOUBLE:
                            for (var i = 0; i < size; ++i)
                            {
                                list.Add(BitConverter.ToDouble(ByteUtils.Read(stream, 8), 0));
                            }
                            break;
                        case VariableType.VT_ARRAY:
                            for (var i = 0; i < size; ++i)
                            {
                                // Each nested array is preceded by its own two-byte size prefix,
                                // skipped here as for object members.
                                stream.ReadByte();
                                stream.ReadByte();
                                list.Add(Parse(stream));
                            }
                            break;
                    }
                    break;
                default:
                    break;
            }

            return list;
        }

        /// <summary>
        /// An `IList` over one value that switches to an internal `List` on its first `Add`,
        /// `Insert` or `Clear`. `_value` is used only while `_values` is null.
        /// </summary>
        private sealed class SingleValueCollection : IList<object>
        {
            private object _value;
            private List<object> _values;

            internal SingleValueCollection(object value)
            {
                _value = value;
            }

            public object this[int index]
            {
                get
                {
                    if (_values != null)
                    {
                        return _values[index];
                    }

                    if (index != 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(index));
                    }

                    return _value;
                }
                set
                {
                    if (_values != null)
                    {
                        _values[index] = value;
                        return;
                    }

                    if (index != 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(index));
                    }

                    _value = value;
                }
            }

            /// <summary>
            /// Without a list it always holds exactly one element, even when that element is null.
            /// </summary>
            public int Count => _values?.Count ?? 1;
            public bool IsReadOnly => false;

            public void Add(object item)
            {
                if (_values != null)
                {
                    _values.Add(item);
                    return;
                }

                // The existing value stays first and the new item second. `_value` is then unused.
                _values = new List<object>(2) { _value, item };
                _value = null;
            }

            public void Clear()
            {
                if (_values != null)
                {
                    _values.Clear();
                    return;
                }

                // Clearing switches to an empty list, because with no list the count would still
                // report 1.
                _value = null;
                _values = new List<object>();
            }

            public bool Contains(object item) => IndexOf(item) >= 0;

            public void CopyTo(object[] array, int arrayIndex)
            {
                if (_values != null)
                {
                    _values.CopyTo(array, arrayIndex);
                    return;
                }

                // Throws from the array indexer when `arrayIndex` is out of range, as a normal
                // copy would.
                array[arrayIndex] = _value;
            }

            public IEnumerator<object> GetEnumerator()
            {
                if (_values != null)
                {
                    return _values.GetEnumerator();
                }

                return EnumerateSingleValue().GetEnumerator();
            }

            public int IndexOf(object item)
            {
                if (_values != null)
                {
                    return _values.IndexOf(item);
                }

                // Uses default equality, so a stored null matches a null item.
                return EqualityComparer<object>.Default.Equals(_value, item) ? 0 : -1;
            }

            public void Insert(int index, object item)
            {
                if (_values != null)
                {
                    _values.Insert(index, item);
                    return;
                }

                // With one element, index 0 inserts before it and index 1 appends after it.
                // Anything else is out of range.
                if (index < 0 || index > 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                _values = index == 0 ? new List<object>(2) { item, _value } : new List<object>(2) { _value, item };
                _value = null;
            }

            public bool Remove(object item)
            {
                if (_values != null)
                {
                    return _values.Remove(item);
                }

                if (IndexOf(item) < 0)
                {
                    return false;
                }

                // Removing the only element goes through `Clear`, leaving an empty list and a
                // count of 0.
                Clear();
                return true;
            }

            public void RemoveAt(int index)
            {
                if (_values != null)
                {
                    _values.RemoveAt(index);
                    return;
                }

                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                Clear();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Lazily yields the single stored value once, read when enumeration starts.
            /// </summary>
            private IEnumerable<object> EnumerateSingleValue()
            {
                yield return _value;
            }
        }

        // Stored in `_nameStorage` only when a ClassName is set alongside the Name.
        private sealed class NameAndClassName
        {
            internal string Name;
            internal string ClassName;

            internal NameAndClassName(string name, string className)
            {
                Name = name;
                ClassName = className;
            }
        }

    }
}
