/*
 * Supplies boxed objects for primitive values so that repeated values share one allocation. Each
 * numeric type keeps one remembered entry holding the last value's raw bits and its box. A call
 * with the same bits returns that box; otherwise the value is boxed, using a static box for a few
 * common values, and the entry is replaced. Booleans map to two static boxes.
 */
using System;
using System.Runtime.CompilerServices;

namespace Mindscape.Elrolix.Agent.Model.Conversion;

internal sealed class PrimitiveValueCache
{
    private static readonly object True = true;
    private static readonly object False = false;
    private static readonly object ByteZero = (byte)0;
    private static readonly object ByteMax = byte.MaxValue;
    private static readonly object Int32MinusOne = -1;
    private static readonly object Int32Zero = 0;
    private static readonly object Int32One = 1;
    private static readonly object Int32OneThousand = 1000;
    private static readonly object UInt32OneThousand = 1000u;
    private static readonly object UInt32Max = uint.MaxValue;
    private static readonly object UInt64Zero = 0UL;

    /// <summary>
    /// A default Entry has a null Value, which marks the slot as empty.
    /// </summary>
    private Entry _byte;
    private Entry _short;
    private Entry _unsignedShort;
    private Entry _int32;
    private Entry _unsignedInt32;
    private Entry _long;
    private Entry _unsignedLong;
    private Entry _float;
    private Entry _double;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(bool value) => value ? True : False;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(byte value)
    {
        // Checking Value first stops an empty slot, whose Bits are zero, from matching the value
        // zero.
        if (_byte.Value is not null && _byte.Bits == value)
        {
            return _byte.Value;
        }

        var boxed = value switch
        {
            0 => ByteZero,
            byte.MaxValue => ByteMax,
            _ => (object)value,
        };

        // The entry is replaced on every miss, so alternating values such as 1, 2, 1 box on each
        // call, while a run of 5, 5, 5 boxes once.
        _byte = new Entry(value, boxed);
        return boxed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(short value) => GetOrAdd(ref _short, unchecked((ulong)value), value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(ushort value) => GetOrAdd(ref _unsignedShort, value, value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(int value)
    {
        // Casting to ulong sign-extends, so -1 becomes all ones and each int keeps distinct bits.
        var bits = unchecked((ulong)value);
        if (_int32.Value is not null && _int32.Bits == bits)
        {
            return _int32.Value;
        }

        // Common values use static boxes shared by all instances, so a miss on 0 always returns
        // the same Int32Zero object.
        var boxed = value switch
        {
            -1 => Int32MinusOne,
            0 => Int32Zero,
            1 => Int32One,
            1000 => Int32OneThousand,
            _ => (object)value,
        };

        _int32 = new Entry(bits, boxed);
        return boxed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(uint value)
    {
        if (_unsignedInt32.Value is not null && _unsignedInt32.Bits == value)
        {
            return _unsignedInt32.Value;
        }

        var boxed = value switch
        {
            1000u => UInt32OneThousand,
            uint.MaxValue => UInt32Max,
            _ => (object)value,
        };

        _unsignedInt32 = new Entry(value, boxed);
        return boxed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(long value) => GetOrAdd(ref _long, unchecked((ulong)value), value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(ulong value)
    {
        if (_unsignedLong.Value is not null && _unsignedLong.Bits == value)
        {
            return _unsignedLong.Value;
        }

        var boxed = value == 0UL ? UInt64Zero : (object)value;
        _unsignedLong = new Entry(value, boxed);
        return boxed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(float value)
        => GetOrAdd(ref _float, unchecked((uint)BitConverter.SingleToInt32Bits(value)), value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal object GetOrAdd(double value)
        => GetOrAdd(ref _double, unchecked((ulong)BitConverter.DoubleToInt64Bits(value)), value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object GetOrAdd<T>(ref Entry entry, ulong bits, T value) where T : struct
    {
        if (entry.Value is not null && entry.Bits == bits)
        {
            return entry.Value;
        }

        var boxed = (object)value;
        entry = new Entry(bits, boxed);
        return boxed;
    }

    /// <summary>
    /// Pairs a value's raw bits with its box, so a lookup compares integers instead of unboxing.
    /// </summary>
    private readonly struct Entry
    {
        internal Entry(ulong bits, object value)
        {
            Bits = bits;
            Value = value;
        }

        internal ulong Bits { get; }

        internal object? Value { get; }
    }
}
