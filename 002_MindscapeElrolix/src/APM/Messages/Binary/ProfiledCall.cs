/*
 * Base record for one profiled call: an id, a start timestamp and durations, plus a parent id and
 * rarely used metadata. Tags, the ParentUpdated handlers and the removed flag share one object
 * field. That field is swapped with compare-and-exchange loops, so concurrent updates to different
 * parts do not overwrite each other. Changing ParentId notifies the handlers. The two Try methods
 * let a caller holding the sole handler change the parent or mark the call removed without that
 * notification.
 */
using System;
using System.Threading;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledCall
    {
        public int Id { get; set; }
        public long Timestamp { get; set; }
        public long Duration { get; set; }

        public long DurationExcludingChildren { get; set; }

        /// <summary>
        /// Holds null, a TagCollection, an EventHandler&lt;int&gt;, the RemovedMetadata marker or a
        /// CallMetadata, as chosen by CreateMetadata.
        /// </summary>
        private int _parentId;
        private object _metadata;

        /// <summary>
        /// Metadata is rarely used, so it is stored as an unlocked copy-on-write
        /// state. A tag collection is stored directly as a fast path, the removed
        /// state has no allocation, and mixed parent/removed state is allocated as
        /// a small immutable holder.
        /// </summary>
        public TagCollection Tags
        {
            get => GetTags(_metadata);
            set
            {
                TagCollection tags = value;
                object current;
                object next;

                // Rebuilds the state from the latest snapshot, keeping its handler and removed
                // flag, and retries if another thread replaced _metadata in between.
                do
                {
                    current = _metadata;
                    next = CreateMetadata(
                        tags,
                        GetParentUpdated(current),
                        GetRemoved(current));
                } while (Interlocked.CompareExchange(ref _metadata, next, current) != current);
            }
        }

        public int ParentId
        {
            get => _parentId;
            set
            {
                // The new value is stored before the handlers run, so they receive the old id as
                // the argument and can read the new one from the sender.
                var previous = _parentId;
                _parentId = value;
                GetParentUpdated(_metadata)?.Invoke(this, previous);
            }
        }

        public bool Removed
        {
            get => GetRemoved(_metadata);
            set
            {
                object current;
                object next;

                do
                {
                    current = _metadata;
                    // Returns early when the flag already matches, so no new state object is
                    // allocated.
                    if (GetRemoved(current) == value)
                    {
                        return;
                    }

                    next = CreateMetadata(
                        GetTags(current),
                        GetParentUpdated(current),
                        value);
                } while (Interlocked.CompareExchange(ref _metadata, next, current) != current);
            }
        }

        /// <summary>
        /// Marker for a removed call with no tags or handlers; all instances share it, so that
        /// state needs no allocation.
        /// </summary>
        private static readonly object RemovedMetadata = new object();

        public event EventHandler<int> ParentUpdated
        {
            add
            {
                object current;
                object next;
                do
                {
                    current = _metadata;
                    next = CreateMetadata(
                        GetTags(current),
                        (EventHandler<int>)System.Delegate.Combine(GetParentUpdated(current), value),
                        GetRemoved(current));
                } while (Interlocked.CompareExchange(ref _metadata, next, current) != current);
            }
            remove
            {
                object current;
                object next;
                do
                {
                    current = _metadata;
                    // When the last handler goes, Delegate.Remove yields null, and CreateMetadata
                    // collapses the state back to tags alone, the marker or null.
                    next = CreateMetadata(
                        GetTags(current),
                        (EventHandler<int>)System.Delegate.Remove(GetParentUpdated(current), value),
                        GetRemoved(current));
                } while (Interlocked.CompareExchange(ref _metadata, next, current) != current);
            }
        }

        /// <summary>
        /// Sets the parent without invoking handlers, but only when the attached handlers equal
        /// soleHandler; otherwise nothing changes and false is returned.
        /// </summary>
        internal bool TrySetParentIdWithoutNotification(int parentId, EventHandler<int> soleHandler)
        {
            if (GetParentUpdated(_metadata) != soleHandler)
            {
                return false;
            }

            _parentId = parentId;
            return true;
        }

        /// <summary>
        /// Succeeds only when _metadata is that very handler object, meaning there are no tags and
        /// the call is not removed. The swap to RemovedMetadata drops the handler, and ParentId
        /// becomes -1 with no notification.
        /// </summary>
        internal bool TryMarkRemovedWithoutNotification(EventHandler<int> soleHandler)
        {
            var current = _metadata;
            if (!ReferenceEquals(current, soleHandler))
            {
                return false;
            }

            // Fails if another thread changed the state after the check above.
            if (Interlocked.CompareExchange(ref _metadata, RemovedMetadata, current) != current)
            {
                return false;
            }

            _parentId = -1;
            return true;
        }

        private static TagCollection GetTags(object metadata)
        {
            return metadata is TagCollection tags
                ? tags
                : (metadata as CallMetadata)?.Tags;
        }

        private static bool GetRemoved(object metadata)
        {
            return ReferenceEquals(metadata, RemovedMetadata) ||
                (metadata as CallMetadata)?.Removed == true;
        }

        private static EventHandler<int> GetParentUpdated(object metadata)
        {
            return metadata is EventHandler<int> handler
                ? handler
                : (metadata as CallMetadata)?.ParentUpdated;
        }

        /// <summary>
        /// Picks the smallest form: tags alone store the TagCollection, a handler alone stores the
        /// delegate, removed with neither stores the marker, and any other mix allocates a
        /// CallMetadata; nothing at all yields null.
        /// </summary>
        private static object CreateMetadata(
            TagCollection tags,
            EventHandler<int> parentUpdated,
            bool removed)
        {
            if (removed)
            {
                return tags == null && parentUpdated == null
                    ? RemovedMetadata
                    : new CallMetadata(tags, parentUpdated, true);
            }

            if (tags == null)
            {
                return parentUpdated;
            }

            return parentUpdated == null
                ? tags
                : new CallMetadata(tags, parentUpdated, false);
        }

        /// <summary>
        /// Immutable holder, so a snapshot read by one thread never changes under it.
        /// </summary>
        private sealed class CallMetadata
        {
            internal CallMetadata(
                TagCollection tags,
                EventHandler<int> parentUpdated,
                bool removed)
            {
                Tags = tags;
                ParentUpdated = parentUpdated;
                Removed = removed;
            }

            internal TagCollection Tags { get; }
            internal EventHandler<int> ParentUpdated { get; }
            internal bool Removed { get; }
        }
    }
}
