/*
 * Keeps a small set of distinct positive child ids, holding the first two in plain fields and
 * allocating a list only once a third distinct id arrives. Add fills _first, then _second, then
 * the list. Remove closes the gap by shifting later ids forward, so insertion order is kept and an
 * occupied slot never follows an empty one. Count, CopyTo and the enumerator all rely on that
 * ordering. Because this is a mutable struct, changes must be made on the stored instance rather
 * than a copy: a copy gets its own two fields but shares the list with the original.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    internal struct ChildIdCollection
    {
        /// <summary>
        /// Zero means the slot is empty, which is why Add rejects ids of zero or below.
        /// </summary>
        private int _first;
        private int _second;
        private List<int> _additional;

        /// <summary>
        /// Derived from the fill order: with ids 4, 9 and 12 added, _first is 4, _second is 9, the
        /// list holds one entry, and Count is 2 + 1 = 3.
        /// </summary>
        public int Count => _first == 0
            ? 0
            : _second == 0
                ? 1
                : 2 + (_additional?.Count ?? 0);

        public int OnlyChildId => Count == 1
            ? _first
            : throw new InvalidOperationException("Expected a child identifier.");

        /// <summary>
        /// Returns false and changes nothing when the id is already present, so callers can use the
        /// result to detect duplicates.
        /// </summary>
        public bool Add(int childId)
        {
            if (childId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(childId));
            }

            if (_first == 0)
            {
                _first = childId;
                return true;
            }

            if (_first == childId)
            {
                return false;
            }

            if (_second == 0)
            {
                _second = childId;
                return true;
            }

            if (_second == childId)
            {
                return false;
            }

            _additional ??= new List<int>();
            if (_additional.Contains(childId))
            {
                return false;
            }

            _additional.Add(childId);
            return true;
        }

        public bool Remove(int childId)
        {
            if (_first == childId)
            {
                // Shifts _second into the first slot, then pulls the oldest list entry into
                // _second: removing 4 from [4, 9, 12] leaves [9, 12].
                _first = _second;
                _second = 0;
                PromoteAdditionalChild();
                return true;
            }

            if (_second == childId)
            {
                _second = 0;
                PromoteAdditionalChild();
                return true;
            }

            if (_additional == null)
            {
                return false;
            }

            var index = _additional.IndexOf(childId);
            if (index < 0)
            {
                return false;
            }

            _additional.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Writes ids in the order the enumerator yields them, starting at index 0; destination
        /// needs at least Count elements.
        /// </summary>
        public void CopyTo(int[] destination)
        {
            var index = 0;
            if (_first != 0)
            {
                destination[index++] = _first;
            }

            if (_second != 0)
            {
                destination[index++] = _second;
            }

            if (_additional == null)
            {
                return;
            }

            for (var i = 0; i < _additional.Count; i++)
            {
                destination[index++] = _additional[i];
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        private void PromoteAdditionalChild()
        {
            if (_additional == null || _additional.Count == 0)
            {
                return;
            }

            _second = _additional[0];
            _additional.RemoveAt(0);
        }

        internal struct Enumerator
        {
            private readonly int _first;
            private readonly int _second;
            private readonly List<int> _additional;
            private int _index;

            public int Current { get; private set; }

            /// <summary>
            /// Copies the two fields but shares the list, so list changes made after creation show
            /// up during enumeration while changes to the first two slots do not.
            /// </summary>
            internal Enumerator(ChildIdCollection children)
            {
                _first = children._first;
                _second = children._second;
                _additional = children._additional;
                _index = -1;
                Current = 0;
            }

            public bool MoveNext()
            {
                _index++;

                if (_index == 0 && _first != 0)
                {
                    Current = _first;
                    return true;
                }

                if (_index == 1 && _second != 0)
                {
                    Current = _second;
                    return true;
                }

                // Positions 0 and 1 map to the two fields and later positions to list entries; an
                // empty field at position 0 or 1 ends enumeration because this index is then below
                // zero.
                var index = _index - 2;
                if (_additional != null && index >= 0 && index < _additional.Count)
                {
                    Current = _additional[index];
                    return true;
                }

                return false;
            }
        }
    }
}
