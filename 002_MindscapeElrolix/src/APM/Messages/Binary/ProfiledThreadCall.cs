namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Call that marks work on another thread, with the ids used to correlate it with the thread
    /// that spawned it.
    /// </summary>
    public class ProfiledThreadCall : ProfiledCall
    {
        public int ThreadId { get; set; }

        public int SequenceNo { get; set; }

        public ulong ExecutionContextId { get; set; }
        public ulong CallbackId { get; set; }
        public ulong ContinuationId { get; set; }
        public ulong CompletedTaskId { get; set; }

        public string SourceMethod { get; set; }

        /// <summary>
        /// Length of time between the beginning of this thread call and the next one begin
        /// that isn't the child of this thread call.
        /// </summary>
        public long DurationToNextNeighbour { get; set; }

        public ThreadingStyle ThreadingStyle { get; set; }

        public TraceDetails OwningThread { get; set; }

        public bool CorrelatesWithASingleThread { get; set; }

        public bool MatchedWithEntryPoint { get; set; }

        private string _threadCorrelator;

        /// <summary>
        /// Correlation identifier linking this child thread with its parent thread.
        /// </summary>
        public string ThreadCorrelator
        {
            // Cached on first read, so later direct changes to ExecutionContextId or CallbackId do
            // not show up. Use UpdateThreadCorrelator instead.
            get { return _threadCorrelator ?? (_threadCorrelator = $"{ExecutionContextId}:{CallbackId}"); }
        }

        /// <summary>
        /// Allow updating of correlation id after profiled call instantiation, e.g. if you have one set of ids at
        /// field-deserialisation-time but need to transform the ids to match another thread call ahead of deciding
        /// whether this one should be included or is a child thread etc.
        /// </summary>
        public void UpdateThreadCorrelator(ulong executionContextId, ulong callbackId)
        {
            ExecutionContextId = executionContextId;
            CallbackId = callbackId;
            // Clears the cache so the next read rebuilds the correlator from the new ids.
            _threadCorrelator = null;
        }
    }
}
