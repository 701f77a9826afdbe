/*
 * Extends a profiled call with the method's identity, arguments, return value and aggregation
 * statistics for merged repeat calls. Two fields keep it compact. _sourceAndTailCall packs the
 * Source value with the tail-call and operation flags. _data stores whichever of the arguments,
 * return value and AggregationInfo are present, using a MethodCallState holder only when more than
 * one is. Aggregation counters allocate nothing until a non-zero value is set or Add merges
 * another call.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledMethodCall : ProfiledCall
    {
        public ulong InstanceId { get; set; }
        public int FunctionId { get; set; }
        /// <summary>
        /// Holds null, a List&lt;VariableInfo&gt;, a VariableInfo, an AggregationInfo or a
        /// MethodCallState, and SetState keeps it in that form.
        /// </summary>
        private object _data;
        private int _sourceAndTailCall;

        [JsonIgnore]
        public bool HasOperationId
        {
            get => (_sourceAndTailCall & OperationOwnedMask) != 0;
            set => _sourceAndTailCall = value
                ? _sourceAndTailCall | OperationOwnedMask
                : _sourceAndTailCall & ~OperationOwnedMask;
        }

        public int ErrorCount
        {
            get => GetAggregationInfo()?.ErrorCount ?? 0;
            set
            {
                // Assigning zero when no aggregation exists does nothing, since the getter already
                // reports zero; the other counters follow the same rule.
                if (value != 0 || GetAggregationInfo() != null)
                {
                    GetOrCreateAggregationInfo().ErrorCount = value;
                }
            }
        }

        /// <summary>
        /// Bit 31 is the tail-call flag, bit 30 is the operation flag and the low 30 bits hold
        /// Source; Source 5 with IsTail set packs to 0x80000005.
        /// </summary>
        const int TailCallMask = unchecked((int)0x80000000);
        const int OperationOwnedMask = 0x40000000;
        const int SourceMask = 0x3fffffff;

        public MethodCallSource Source
        {
            get => (MethodCallSource)(_sourceAndTailCall & SourceMask);
            set
            {
                // Clears the old source bits and masks the new value to 30 bits, so both flags are
                // kept.
                _sourceAndTailCall =
                    (_sourceAndTailCall & ~SourceMask) | ((int)value & SourceMask);
            }
        }

        public List<VariableInfo> Arguments
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var data = _data;
                return data as List<VariableInfo> ??
                    (data as MethodCallState)?.Arguments;
            }
            // The aggregation info and return value are read first and passed along, so replacing
            // the arguments keeps them.
            set => SetState(value, GetAggregationInfo(), ReturnValue);
        }

        public VariableInfo ReturnValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var data = _data;
                return data as VariableInfo ??
                    (data as MethodCallState)?.ReturnValue;
            }
            set => SetState(Arguments, GetAggregationInfo(), value);
        }

        public int InstanceCount
        {
            get => GetAggregationInfo()?.InstanceCount ?? 0;
            set
            {
                if (value != 0 || GetAggregationInfo() != null)
                {
                    GetOrCreateAggregationInfo().InstanceCount = value;
                }
            }
        }

        public long ProcessingDuration
        {
            get => GetAggregationInfo()?.ProcessingDuration ?? 0L;
            set
            {
                if (value != 0L || GetAggregationInfo() != null)
                {
                    GetOrCreateAggregationInfo().ProcessingDuration = value;
                }
            }
        }

        public long MinDuration
        {
            get => GetAggregationInfo()?.MinDuration ?? 0L;
            set
            {
                if (value != 0L || GetAggregationInfo() != null)
                {
                    GetOrCreateAggregationInfo().MinDuration = value;
                }
            }
        }

        public long MaxDuration
        {
            get => GetAggregationInfo()?.MaxDuration ?? 0L;
            set
            {
                if (value != 0L || GetAggregationInfo() != null)
                {
                    GetOrCreateAggregationInfo().MaxDuration = value;
                }
            }
        }

        public bool IsTail
        {
            get => (_sourceAndTailCall & TailCallMask) != 0;
            // Clearing with int.MaxValue removes only bit 31.
            set => _sourceAndTailCall = value
                ? _sourceAndTailCall | TailCallMask
                : _sourceAndTailCall & int.MaxValue;
        }

        private sealed class AggregationInfo
        {
            internal int ErrorCount;
            internal int InstanceCount;
            internal long ProcessingDuration;
            internal long MinDuration;
            internal long MaxDuration;
        }

        private sealed class MethodCallState
        {
            internal MethodCallState(
                List<VariableInfo> arguments,
                AggregationInfo aggregationInfo,
                VariableInfo returnValue)
            {
                Arguments = arguments;
                AggregationInfo = aggregationInfo;
                ReturnValue = returnValue;
            }

            internal List<VariableInfo> Arguments { get; }
            internal AggregationInfo AggregationInfo { get; }
            internal VariableInfo ReturnValue { get; }
        }


        /// <summary>
        /// Add a call to the stats of this call where they have the same function and parent. Assumption is made that this is called in correct time order.
        /// </summary>
        /// <param name="call">A call to add to the metrics for this call.</param>
        public void Add(ProfiledMethodCall call)
        {
            // Merging a call at timestamp 150 lasting 20 into one at 100 lasting 10 gives Duration
            // 70, ProcessingDuration 30, MinDuration 10, MaxDuration 20 and InstanceCount 2.
            AggregationInfo aggregationInfo = GetOrCreateAggregationInfo();

            // Zero counters are seeded from this call's own Duration before that Duration is
            // overwritten below, so the first merge counts this call as one instance.
            if (aggregationInfo.InstanceCount == 0)
                aggregationInfo.InstanceCount = 1;

            if (aggregationInfo.ProcessingDuration == 0L)
                aggregationInfo.ProcessingDuration = Duration;

            if (aggregationInfo.MinDuration == 0L)
                aggregationInfo.MinDuration = Duration;

            if (aggregationInfo.MaxDuration == 0L)
                aggregationInfo.MaxDuration = Duration;

            // Duration becomes the span from this call's start to the end of the added call, which
            // depends on calls being added in time order.
            Duration = call.Timestamp - Timestamp + call.Duration;
            aggregationInfo.ProcessingDuration += call.Duration;
            aggregationInfo.ErrorCount += call.ErrorCount;

            aggregationInfo.MinDuration = Math.Min(aggregationInfo.MinDuration, call.Duration);
            aggregationInfo.MaxDuration = Math.Max(aggregationInfo.MaxDuration, call.Duration);
            aggregationInfo.InstanceCount++;
        }

        private AggregationInfo GetOrCreateAggregationInfo()
        {
            var aggregationInfo = GetAggregationInfo();
            if (aggregationInfo != null)
            {
                return aggregationInfo;
            }

            aggregationInfo = new AggregationInfo();
            // Arguments and ReturnValue are read before _data is replaced, so the existing values
            // move into the new state.
            SetState(Arguments, aggregationInfo, ReturnValue);
            return aggregationInfo;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private AggregationInfo GetAggregationInfo()
        {
            var data = _data;
            return data as AggregationInfo ??
                (data as MethodCallState)?.AggregationInfo;
        }

        private void SetState(
            List<VariableInfo> arguments,
            AggregationInfo aggregationInfo,
            VariableInfo returnValue)
        {
            // Arguments plus a return value give a count of 2 and a MethodCallState, while
            // arguments alone are stored as the list itself.
            var presentCount =
                (arguments == null ? 0 : 1) +
                (aggregationInfo == null ? 0 : 1) +
                (returnValue == null ? 0 : 1);
            _data = presentCount switch
            {
                0 => null,
                1 => (object)arguments ?? (object)aggregationInfo ?? returnValue,
                _ => new MethodCallState(arguments, aggregationInfo, returnValue)
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetParsedArguments(List<VariableInfo> arguments)
        {
            // Replaces _data outright, dropping any return value or aggregation info already held.
            _data = arguments;
        }
    }
}
