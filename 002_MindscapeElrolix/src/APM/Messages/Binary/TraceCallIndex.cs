/*
 * Maps call ids to calls in two tiers. Non-negative ids that are small compared with the number of
 * Set calls made so far go into a doubling array indexed by id. Negative ids and ids that jump far
 * ahead go into a dictionary that is created only when first needed. TryGetValue checks the array
 * slot first and then the dictionary. Set keeps each id in one tier only, and Remove clears an
 * array slot without shrinking the array.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Keeps lookup performance in the routinely dense positive-id range while retaining a compact
    /// fallback for traces that contain large or negative identifiers.
    /// </summary>
    internal sealed class TraceCallIndex
    {
        const int InitialDenseCapacity = 8;
        /// <summary>
        /// An id counts as dense when it is at most four times the number of Set calls plus this
        /// gap. For the first Set, id 20 passes because 1*4+16 = 20, while id 21 goes to the
        /// dictionary.
        /// </summary>
        const int MaximumDenseGap = 16;

        ProfiledCall[] _denseCalls = System.Array.Empty<ProfiledCall>();
        Dictionary<int, ProfiledCall> _sparseCalls;
        int _setCount;

        public ProfiledCall this[int id]
        {
            get
            {
                if (!TryGetValue(id, out var call))
                {
                    throw new KeyNotFoundException($"Call identifier {id} was not found.");
                }

                return call;
            }

            set => Set(id, value);
        }

        public void EnsureCapacity(int capacity)
        {
            if (capacity <= 0)
            {
                return;
            }

            // One extra slot is reserved so that ids 0 through capacity all fit in the array.
            EnsureDenseCapacity(capacity + 1);
        }

        public void Set(int id, ProfiledCall call)
        {
            // Every Set increments this count, overwrites included, so repeated writes widen the
            // dense window. Clear resets it.
            _setCount++;

            if (id >= 0 && (id < _denseCalls.Length || id <= _setCount * 4 + MaximumDenseGap))
            {
                EnsureDenseCapacity(id + 1);
                _denseCalls[id] = call;
                // An id that once went to the dictionary can move to the array after the array
                // grows, so its dictionary entry is dropped to keep a single copy.
                _sparseCalls?.Remove(id);
                return;
            }

            _sparseCalls ??= [];
            _sparseCalls[id] = call;
        }

        public bool TryGetValue(int id, out ProfiledCall call)
        {
            // The uint cast sends negative ids straight past the array check. A null slot still
            // falls through to the dictionary, because ids stored there before the array grew now
            // lie inside its range.
            if ((uint)id < (uint)_denseCalls.Length)
            {
                call = _denseCalls[id];
                if (call is not null)
                {
                    return true;
                }
            }

            if (_sparseCalls is not null && _sparseCalls.TryGetValue(id, out call))
            {
                return true;
            }

            call = null;
            return false;
        }

        public bool ContainsKey(int id)
        {
            return TryGetValue(id, out _);
        }

        public bool Remove(int id)
        {
            if ((uint)id < (uint)_denseCalls.Length &&
                _denseCalls[id] is not null)
            {
                _denseCalls[id] = null;
                return true;
            }

            return _sparseCalls is not null && _sparseCalls.Remove(id);
        }

        public void Clear()
        {
            // The array keeps its length and only its slots are nulled, so the dense window stays
            // as wide after Clear.
            System.Array.Clear(_denseCalls);
            _sparseCalls?.Clear();
            _setCount = 0;
        }

        private void EnsureDenseCapacity(int requiredCapacity)
        {
            if (_denseCalls.Length >= requiredCapacity)
            {
                return;
            }

            // Growth starts at 8 and doubles. For example, a required capacity of 21 from an empty
            // array goes 8, then 16, then 32.
            int capacity = System.Math.Max(_denseCalls.Length, InitialDenseCapacity);
            while (capacity < requiredCapacity)
            {
                capacity *= 2;
            }

            System.Array.Resize(ref _denseCalls, capacity);
        }
    }
}
