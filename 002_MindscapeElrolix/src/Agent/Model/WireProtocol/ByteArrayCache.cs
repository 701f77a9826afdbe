using System;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
    /// <summary>
    /// Reuse the same byte array when reading fixed length singular values off the wire, or fixed length strings (short ASCII strings)
    /// This avoids Gen0 heap exhaustion
    /// </summary>
    /// <remarks>
    /// When changing the supported data types (e.g. changing the size of a value), don't forget to add a case in <see cref="FetchCachePrimitiveData"/>
    /// </remarks>
    public static class ByteArrayCache
    {
        #region data types

        public enum CachedDataTypes
        {
            Byte,
            Boolean,
            Short,
            UShort,
            Int32,
            Int64,
            UInt64,
            ShortASCIIString,
            ASCIIString,
            UnicodeString
        }

        #endregion

        #region caches

        /// <summary>
        /// Each thread gets its own buffers, so concurrent readers never share one. A caller must
        /// still finish with a buffer before asking for the same type again on that thread, because
        /// the fetch clears it.
        /// </summary>
        private static ThreadLocal<byte[]> ByteCache = new ThreadLocal<byte[]>(() => new byte[1]);
        private static ThreadLocal<byte[]> BooleanCache = new ThreadLocal<byte[]>(() => new byte[1]);
        private static ThreadLocal<byte[]> ShortCache = new ThreadLocal<byte[]>(() => new byte[2]);
        private static ThreadLocal<byte[]> UShortCache = new ThreadLocal<byte[]>(() => new byte[2]);
        private static ThreadLocal<byte[]> Int32Cache = new ThreadLocal<byte[]>(() => new byte[4]);
        private static ThreadLocal<byte[]> Int64Cache = new ThreadLocal<byte[]>(() => new byte[8]);
        private static ThreadLocal<byte[]> UInt64Cache = new ThreadLocal<byte[]>(() => new byte[8]);
        /// <summary>
        /// The three string buffers start at 100 bytes and are replaced by larger ones when needed.
        /// They never shrink, so each thread keeps the largest size it has asked for.
        /// </summary>
        private static ThreadLocal<byte[]> ShortASCIIStringCache = new ThreadLocal<byte[]>(() => new byte[100]);
        private static ThreadLocal<byte[]> ASCIIStringCache = new ThreadLocal<byte[]>(() => new byte[100]);
        private static ThreadLocal<byte[]> UnicodeStringCache = new ThreadLocal<byte[]>(() => new byte[100]);

        #endregion

        /// <summary>
        /// Fetch the byte array of the specified data type and clear the values in it prior to data transposition
        /// </summary>
        /// <param name="dataType">The data type of the byte array to fetch</param>
        /// <returns>The byte array or the cached specified type</returns>
        internal static byte[] FetchCachePrimitiveData(CachedDataTypes dataType)
        {
            byte[] cachedArray;

            switch (dataType)
            {
                case CachedDataTypes.Byte:
                    cachedArray = ByteCache.Value;
                    break;
                case CachedDataTypes.Boolean:
                    cachedArray = BooleanCache.Value;
                    break;
                case CachedDataTypes.Short:
                    cachedArray = ShortCache.Value;
                    break;
                case CachedDataTypes.UShort:
                    cachedArray = UShortCache.Value;
                    break;
                case CachedDataTypes.Int32:
                    cachedArray = Int32Cache.Value;
                    break;
                case CachedDataTypes.Int64:
                    cachedArray = Int64Cache.Value;
                    break;
                case CachedDataTypes.UInt64:
                    cachedArray = UInt64Cache.Value;
                    break;
                // String types must be fetched with FetchCacheStringData, so asking here for one
                // throws.
                default:
                    throw new InvalidOperationException($"FetchCachedData - Unsupported 'CachedDataType' supplied {dataType}");
            }

            // The whole array is cleared, not just the part about to be written, so no bytes from
            // an earlier read are left behind.
            Array.Clear(cachedArray, 0, cachedArray.Length);

            return cachedArray;
        }

        /// <summary>
        /// Fetch the byte array of the specified data type and bring it up to at least expectedLength and clear the values in it prior to data transposition
        /// </summary>
        /// <param name="dataType">The data type of the byte array to fetch</param>
        /// <param name="expectedLength">When fetching the array the size must be at least this big</param>
        /// <returns>The byte array or the cached specified type adjusted to be at least expected length and cleared</returns>
        internal static byte[] FetchCacheStringData(CachedDataTypes dataType, int expectedLength)
        {
            byte[] cachedArray;

            switch (dataType)
            {
                case CachedDataTypes.ShortASCIIString:
                    cachedArray = ShortASCIIStringCache.Value;
                    // The replacement is exactly expectedLength, so a later larger request
                    // allocates again. The array returned may be longer than requested, so callers
                    // must use their own length and not the array's.
                    if (cachedArray.Length < expectedLength)
                    {
                        ShortASCIIStringCache.Value = new byte[expectedLength];
                        cachedArray = ShortASCIIStringCache.Value;
                    }
                    break;
                case CachedDataTypes.ASCIIString:
                    cachedArray = ASCIIStringCache.Value;
                    if (cachedArray.Length < expectedLength)
                    {
                        ASCIIStringCache.Value = new byte[expectedLength];
                        cachedArray = ASCIIStringCache.Value;
                    }
                    break;
                case CachedDataTypes.UnicodeString:
                    cachedArray = UnicodeStringCache.Value;
                    if (cachedArray.Length < expectedLength)
                    {
                        UnicodeStringCache.Value = new byte[expectedLength];
                        cachedArray = UnicodeStringCache.Value;
                    }
                    break;
                default:
                    throw new InvalidOperationException($"FetchCacheStringData - Unsupported 'CachedDataType' supplied {dataType}");
            }

            // Clearing touches the full length, which can be far larger than expectedLength after
            // an earlier big read on this thread.
            Array.Clear(cachedArray, 0, cachedArray.Length);

            return cachedArray;
        }
    }
}
