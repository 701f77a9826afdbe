/*
 * Translates traces between two forms. In the binary form, each trace holds a flat list of calls
 * linked by parent ids, plus separate tables of methods, queries, external calls and exceptions,
 * with times in ticks. In the message form, calls nest as a tree, with times in microseconds.
 * Outbound, BuildCallTree links the flat calls into a tree, the side tables are copied entry by
 * entry, and thread traces have their offsets shifted onto the primary trace's entry point.
 * Inbound, the method table is rebuilt from the tree first so that function ids exist, then
 * CollapseCallTree flattens the tree and the timings are turned back into ticks. No static state
 * is kept; each conversion uses its own TraceMetadataHolder and counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public static class BundleConverter
    {
        public static TraceBundle Convert(DetailsBundle binary)
        {
            // A bundle without a primary trace converts to null rather than to a bundle holding
            // thread traces alone.
            if (binary.PrimaryTrace == null)
            {
                return null;
            }

            // A missing thread list becomes an empty array. Each thread trace is given the gap
            // between its entry point timestamp and the primary's, in ticks. For example, entry
            // points at 1000 and 1500 ticks give a delta of 500. BuildCallTree converts that delta
            // with the thread trace's Frequency and adds it to every call offset, so thread
            // offsets are measured from the primary trace's entry point instead of their own.
            var threadTraces = binary.ThreadTraces == null
                ? new TraceMessage[0]
                : binary.ThreadTraces
                    .Select(s => ConvertTraceToMessage(s, s.EntryPoint.Timestamp - binary.PrimaryTrace.EntryPoint.Timestamp)).ToArray();

            // The API key sits on the bundle in message form but on each trace in binary form; the
            // reverse Convert hands it back to every trace.
            return new TraceBundle(
                ConvertTraceToMessage(binary.PrimaryTrace, timestampDelta: 0), 
                threadTraces)
            {
                ApiKey = binary.ApiKey
            };
        }

        /// <summary>
        /// The bundle's ApiKey is passed into each trace's constructor, because binary traces carry
        /// it individually. Thread traces are converted with no offset adjustment, so their call
        /// offsets are used exactly as the message holds them.
        /// </summary>
        public static DetailsBundle Convert(TraceBundle message)
        {
            if (message.PrimaryTrace == null)
            {
                return null;
            }

            // A missing thread list becomes an empty list rather than null.
            var threadTraces = message.ThreadTraces == null
                ? new List<ITraceDetails>()
                : message.ThreadTraces.Select(s => ConvertMessageToTrace(s, message.ApiKey)).ToList();

            return new DetailsBundle(
                ConvertMessageToTrace(message.PrimaryTrace, message.ApiKey),
                threadTraces);
        }

        /// <summary>
        /// Copies the header fields and converts Duration from ticks to microseconds with the
        /// trace's own Frequency. Only HttpTraceDetails get a Transaction, and it stays null when
        /// the URL is null, in which case the reverse conversion rebuilds a plain TraceDetails. The
        /// call tree receives the message so that calls whose parent cannot be found can go into
        /// its Orphans list. Queries, external calls and exceptions are copied one to one and keep
        /// their ids, so call nodes can refer to them.
        /// </summary>
        private static TraceMessage ConvertTraceToMessage(ITraceDetails details, long timestampDelta)
        {
            if (details == null)
            {
                return null;
            }

            var message = new TraceMessage
                          {
                              ProcessId = details.ProcessId,
                              ThreadId = details.ThreadId,
                              OwnerThreadId = details.OwnerThreadId,
                              Timestamp = details.Timestamp,
                              SequenceNo = details.SequenceNo,
                              Frequency = details.Frequency,
                              TerminationReason = details.TerminationReason,
                              TimeInMicroseconds = details.Duration.ConvertToMicroseconds(details.Frequency),
                              ThreadingStyle = details.ThreadingStyle,
                              ProcessType = details.ProcessType,
                              LanguageType = details.LanguageType,
                              Metadata = details.Metadata
                          };

            if (details is HttpTraceDetails httpDetails)
            {
                message.Transaction = BuildTransactionMessage(httpDetails);
            }

            message.Call = BuildCallTree(details, timestampDelta, message);

            foreach (var profiledQuery in details.Queries)
            {
                message.Queries.Add(BuildQueryMessage(profiledQuery));
            }

            foreach (var externalCall in details.ExternalCalls)
            {
                message.ExternalCalls.Add(BuildExternalCallMessage(externalCall));
            }

            foreach (var exception in details.Exceptions)
            {
                message.Exceptions.Add(BuildExceptionMessage(exception));
            }

            return message;
        }

        /// <summary>
        /// The presence of a Transaction decides the concrete type; both branches set the same
        /// header fields. The steps must run in this order. Method infos are extracted before
        /// CollapseCallTree, because its default branch resolves each method call to a FunctionId
        /// by class and method name. Timings are converted only after collapsing, because
        /// AppendTimingData leaves Timestamp and Duration in microseconds.
        /// </summary>
        private static ITraceDetails ConvertMessageToTrace(TraceMessage message, string apiKey)
        {
            if (message == null)
            {
                return null;
            }

            TraceDetails details;

            if (message.Transaction != null)
            {
                details = new HttpTraceDetails(message.ProcessId, message.ThreadId, message.SequenceNo, apiKey)
                                    {
                                        Frequency = message.Frequency,
                                        Timestamp = message.Timestamp,
                                        TerminationReason = message.TerminationReason,
                                        ThreadingStyle = message.ThreadingStyle,
                                        OwnerThreadId = message.OwnerThreadId,
                                        ProcessType = message.ProcessType,
                                        LanguageType = message.LanguageType,
                                        Metadata = message.Metadata,
                                    };
            }
            else
            {
                details = new TraceDetails(message.ProcessId, message.ThreadId, message.SequenceNo, apiKey)
                                    {
                                        Frequency = message.Frequency,
                                        Timestamp = message.Timestamp,
                                        TerminationReason = message.TerminationReason,
                                        ThreadingStyle = message.ThreadingStyle,
                                        OwnerThreadId = message.OwnerThreadId,
                                        ProcessType = message.ProcessType,
                                        LanguageType = message.LanguageType,
                                        Metadata = message.Metadata,
                                    };
            }

            var traceMetadata = new TraceMetadataHolder();

            // Ids start at 1, and the counter is passed by reference so every recursion level
            // draws from the same sequence.
            var nextFunctionId = 1;
            traceMetadata.MethodInfos.AddRange(ExtractMethodInfos(message.Call, ref nextFunctionId));

            traceMetadata.QueryInfos.AddRange(ConvertQueryInfos(message.Queries));

            traceMetadata.ExternalCallInfos.AddRange(ConvertExternalCallInfos(message.ExternalCalls));

            traceMetadata.Exceptions.AddRange(ConvertExceptionDetails(message.Exceptions));

            // Returns the calls flattened parent first, each with ParentId set and its times still
            // in microseconds.
            var calls = CollapseCallTree(traceMetadata, message.Call);

            foreach (var call in calls)
            {
                // Duration and Timestamp arrive in microseconds from AppendTimingData and are
                // scaled back to ticks with the trace's Frequency. Timestamp came from the call's
                // Offset, so it ends up measured from the entry point, plus any thread delta,
                // rather than as an absolute tick value.
                call.Duration = call.Duration.ConvertToTicks(details.Frequency);
                call.Timestamp = call.Timestamp.ConvertToTicks(details.Frequency);

                details.Add(call);
            }

            // The type test always succeeds here, because a non-null Transaction is exactly the
            // case in which HttpTraceDetails was created above.
            if (message.Transaction != null && details is HttpTraceDetails httpDetails)
            {
                httpDetails.Verb = message.Transaction.HttpMethod;
                httpDetails.StatusCode = message.Transaction.StatusCode;
                httpDetails.Url = message.Transaction.Url;
                httpDetails.WildcardedUrl = message.Transaction.WildcardedUrl;
            }

            // The side tables are attached last, in the shape that BuildCallTree and
            // ConvertQueryCallToMessage read on the way out.
            details.Methods.AddRange(traceMetadata.MethodInfos);
            details.Queries.AddRange(traceMetadata.QueryInfos);
            details.ExternalCalls.AddRange(traceMetadata.ExternalCallInfos);
            details.Exceptions.AddRange(traceMetadata.Exceptions);

            return details;
        }

        /// <summary>
        /// Collects one method entry per distinct class and method name pair in the subtree, with
        /// the parent's entry ahead of its descendants'. nextFunctionId is shared across the recursion so
        /// the ids keep counting up.
        /// </summary>
        private static List<ProfiledMethodInfo> ExtractMethodInfos(TraceCallMessage call, ref int nextFunctionId)
        {
            var allMethods = new List<ProfiledMethodInfo>();

            if (call == null)
            {
                return allMethods;
            }

            // Only these seven call types describe a method. Query, external API, exception and
            // thread nodes add no entry of their own, though their children are still walked
            // below. A node of any other type finds a method entry only if another node with the
            // same names added one; otherwise ConvertCallMessageToProfiledCall drops it together
            // with its subtree.
            if (call.Type == TraceCallType.Method ||
                call.Type == TraceCallType.System ||
                call.Type == TraceCallType.KnownLibrary ||
                call.Type == TraceCallType.WaitForUserInput ||
                call.Type == TraceCallType.WaitForSyncronization ||
                call.Type == TraceCallType.JITCompilation ||
                call.Type == TraceCallType.GarbageCollection)
            {
                // allMethods is still empty at this point, so the node's own entry is always added
                // and takes the next id.
                var existingMethodInfo = allMethods.SingleOrDefault(r => r.ClassName == call.ClassName && r.MethodName == call.MethodName);
                if (existingMethodInfo == null)
                {
                    allMethods.Add(
                        new ProfiledMethodInfo
                        {
                            FunctionId = nextFunctionId++,
                            ClassName = call.ClassName,
                            MethodName = call.MethodName
                        });
                }                
            }

            // Each child subtree numbers its own entries before they are merged, so a duplicate of
            // an entry already here is discarded after its id was taken. For example, a root A
            // with children B and B gives A id 1 and the first B id 2. The second B's recursion
            // takes id 3, which is then dropped, so the ids kept are 1 and 2 and the counter moves
            // on to 4. The merge keeps each name pair unique, which the SingleOrDefault lookup in
            // ConvertCallMessageToProfiledCall relies on.
            foreach (var child in call.Children)
            {
                foreach (var childMethodInfo in ExtractMethodInfos(child, ref nextFunctionId))
                {
                    var existingChildMethodInfo = allMethods.SingleOrDefault(r => r.ClassName == childMethodInfo.ClassName && r.MethodName == childMethodInfo.MethodName);
                    if (existingChildMethodInfo == null)
                    {
                        allMethods.Add(childMethodInfo);
                    }
                }
            }

            return allMethods;
        }

        /// <summary>
        /// Database is read back from the "DB" parameter that BuildQueryMessage writes, and is null
        /// when the query has no parameter collection.
        /// </summary>
        private static List<ProfiledQueryInfo> ConvertQueryInfos(List<TraceQueryMessage> queries)
        {
            var queryInfos = new List<ProfiledQueryInfo>();
            foreach (var query in queries)
            {
                queryInfos.Add(
                    new ProfiledQueryInfo
                    {
                        QueryId = query.Id,
                        Host = query.Host,
                        Database = query.Parameters == null ? null : query.Parameters.FirstOrDefault(p => p.Key == "DB").Value,
                        Provider = query.Provider,
                        CommandText = query.CommandText,
                        WildcardedCommandText = query.WildcardedCommandText,
                    });
            }
            return queryInfos;
        }

        /// <summary>
        /// Copies each external call entry field for field; the message's Uri becomes Url here.
        /// </summary>
        private static List<ProfiledExternalCallInfo> ConvertExternalCallInfos(List<TraceExternalApiMessage> externalCalls)
        {
            var externalCallInfos = new List<ProfiledExternalCallInfo>();
            foreach (var externalCall in externalCalls)
            {
                externalCallInfos.Add(
                    new ProfiledExternalCallInfo
                    {
                        CallId = externalCall.Id,
                        HttpVerb = externalCall.HttpVerb,
                        StatusCode = externalCall.StatusCode,
                        Url = externalCall.Uri,
                    });
            }
            return externalCallInfos;
        }
        /// <summary>
        /// Only the id and class name of each exception are carried, in either direction.
        /// </summary>
        private static IEnumerable<ProfiledExceptionDetails> ConvertExceptionDetails(List<TraceExceptionMessage> exceptions)
        {
            var exceptionDetails = new List<ProfiledExceptionDetails>();
            foreach (var exception in exceptions)
            {
                exceptionDetails.Add(
                    new ProfiledExceptionDetails
                    {
                        ExceptionId = exception.Id,
                        ClassName = exception.ClassName,
                    });
            }
            return exceptionDetails;
        }

        /// <summary>
        /// Returns null when the URL is missing. Such HTTP traces then lose their verb and status
        /// code in message form and come back as plain TraceDetails.
        /// </summary>
        private static TraceTransactionMessage BuildTransactionMessage(HttpTraceDetails trace)
        {
            if (trace == null || trace.Url == null)
            {
                return null;
            }

            return new TraceTransactionMessage
                   {
                       Url = trace.Url,
                       WildcardedUrl = trace.WildcardedUrl,
                       HttpMethod = trace.Verb,
                       StatusCode = trace.StatusCode,
                   };
        }

        /// <summary>
        /// Links the flat Calls list into a tree rooted at the entry point. Offsets are in
        /// microseconds from the entry point's timestamp, plus timestampDelta. A parent is found
        /// only if it was converted earlier in the list, so Calls must list parents before
        /// children. A call whose parent id is not yet in callLookup goes to the message's Orphans
        /// list. Calls with a negative ParentId are recorded in callLookup but attached nowhere.
        /// </summary>
        private static TraceCallMessage BuildCallTree(ITraceDetails details, long timestampDelta, TraceMessage traceMessage)
        {
            // Null traces and traces without calls yield no tree, leaving the message's Call null.
            if (details == null || details.Calls.Count == 0)
            {
                return null;
            }

            var offset = timestampDelta.ConvertToMicroseconds(details.Frequency);

            // callLookup maps a call Id to its message node and doubles as the set of calls
            // already converted. methodLookup maps FunctionId to method info, and its Add throws
            // on a duplicate FunctionId in Methods.
            var callLookup = new Dictionary<int, TraceCallMessage>();
            var methodLookup = new Dictionary<int, ProfiledMethodInfo>();

            details.Methods.ForEach(m =>
                                    {
                                        methodLookup.Add(m.FunctionId, m);
                                    });

            // The entry point anchors every offset. A missing entry point, or one whose FunctionId
            // is not in Methods, stops the conversion with NotSupportedException.
            if (details.EntryPoint == null)
            {
                throw new NotSupportedException("Traces without entry points are not supported for conversion");
            }

            if (!methodLookup.ContainsKey(details.EntryPoint.FunctionId))
            {
                throw new NotSupportedException(string.Format("Entrypoint is an unknown method: {0}", details.EntryPoint.FunctionId));
            }

            // The root's own offset is 0 before the delta, since its timestamp is measured against
            // itself.
            var root = ConvertMethodCallToMessage(details, details.EntryPoint, methodLookup[details.EntryPoint.FunctionId]);
            root.Offset += offset;
            // Registering the root first makes the loop skip the entry point if it also appears in
            // Calls.
            callLookup.Add(details.EntryPoint.Id, root); 

            foreach (var call in details.Calls)
            {
                // Calls whose Id is already registered, including repeats of an Id, are skipped,
                // which also keeps the Add below from throwing. Removed calls are never
                // registered.
                if (!callLookup.ContainsKey(call.Id) && !call.Removed)
                {
                    var callMessage = BuildCallMessage(details, call, methodLookup);

                    if (callMessage != null) 
                    {
                        callMessage.Offset += offset;

                        if (call.ParentId >= 0)
                        {
                            // Example: the entry point has id 1, and Calls holds A (id 2, parent
                            // 1), R (id 3, parent 2, Removed) and B (id 4, parent 3). A becomes a
                            // child of the root, R is skipped, and B lands in Orphans because id 3
                            // was never registered.
                            if (callLookup.TryGetValue(call.ParentId, out TraceCallMessage parentCall))
                            {
                                parentCall.Children.Add(callMessage);
                            }
                            else
                            {
                                // Orphans is created only when needed, so it stays null for a
                                // fully linked tree.
                                if (traceMessage.Orphans == null)
                                {
                                    traceMessage.Orphans = new List<TraceCallMessage>();
                                }

                                traceMessage.Orphans.Add(callMessage);
                            }
                        }

                        callLookup.Add(call.Id, callMessage);
                    }
                }
            }

            return root;
        }

        /// <summary>
        /// The root gets parent id 0.
        /// </summary>
        private static List<ProfiledCall> CollapseCallTree(TraceMetadataHolder metadata, TraceCallMessage message)
        {
            var seqNo = 1;
            return CollapseCallTree(metadata, message, 0, ref seqNo);
        }

        /// <summary>
        /// Flattens the tree in pre-order: a node is added before its children, and each child's
        /// ParentId is the Id its parent carried in the message. A node that converts to null is
        /// left out together with its whole subtree, so its descendants never appear in the flat
        /// list.
        /// </summary>
        private static List<ProfiledCall> CollapseCallTree(TraceMetadataHolder metadata, TraceCallMessage message, int parentId, ref int seqNo)
        {
            var calls = new List<ProfiledCall>();

            if (message == null)
            {
                return calls;
            }

            var profiledCall = ConvertCallMessageToProfiledCall(metadata, message, ref seqNo);

            if (profiledCall != null)
            {
                profiledCall.ParentId = parentId;
                calls.Add(profiledCall);

                foreach (var child in message.Children)
                {
                    calls.AddRange(CollapseCallTree(metadata, child, profiledCall.Id, ref seqNo));
                }
            }

            return calls;
        }

        private static ProfiledCall ConvertCallMessageToProfiledCall(TraceMetadataHolder metadata, TraceCallMessage message, ref int seqNo)
        {
            // The concrete message class is taken from Type with an as cast, so Type must match
            // the subclass; the converters in this file create them in matching pairs.
            switch (message.Type)
            {
                // Query, external API and exception nodes keep only the ids linking them to their
                // side tables, whose text and URLs are rebuilt separately.
                case TraceCallType.Query:
                    {
                        var queryMessage = message as TraceQueryCallMessage;

                        var queryCall = new ProfiledQueryCall
                        {
                            Id = queryMessage.Id,
                            QueryId = queryMessage.QueryId,
                        };

                        return AppendTimingData(message, queryCall);
                    }

                case TraceCallType.ExternalApi:
                    {
                        var externalApiMessage = message as TraceExternalApiCallMessage;

                        var externalCall = new ProfiledExternalCall
                        {
                            Id = externalApiMessage.Id,
                            CallId = externalApiMessage.CallId,
                        };

                        return AppendTimingData(message, externalCall);
                    }

                case TraceCallType.Exception:
                    {
                        var exceptionMessage = message as TraceExceptionCallMessage;

                        var exceptionCall = new ProfiledExceptionCall
                        {
                            Id = exceptionMessage.Id,
                            ExceptionId = exceptionMessage.ExceptionId,
                            CorrelationId = exceptionMessage.CorrelationId,
                        };

                        return AppendTimingData(message, exceptionCall);
                    }

                // Thread nodes carry the id and sequence number of the thread trace they refer to.
                case TraceCallType.Thread:
                    {
                        var threadMessage = message as TraceThreadCallMessage;
                        var threadCall = new ProfiledThreadCall()
                        {
                            Id = threadMessage.Id,
                            ThreadId = threadMessage.ThreadId,
                            SequenceNo = threadMessage.SequenceNo,
                        };

                        return AppendTimingData(message, threadCall);
                    }
                // Every other type is treated as a method call. It is resolved by class and method
                // name to the FunctionId assigned in ExtractMethodInfos; with no match, the node
                // and its subtree are dropped.
                default:
                    {
                        var associatedMethod = metadata.MethodInfos
                            .SingleOrDefault(m => m.ClassName == message.ClassName && m.MethodName == message.MethodName);

                        if (associatedMethod == null)
                        {
                            return null;
                        }

                        var methodCall = new ProfiledMethodCall
                                         {
                                             Id = message.Id,
                                             InstanceId = message.InstanceId,
                                             FunctionId = associatedMethod.FunctionId,
                                             ErrorCount = message.ErrorCount,
                                             InstanceCount = message.InstanceCount,
                                             ProcessingDuration = message.ProcessingTimeInMicroseconds,
                                             MinDuration = message.MinTimeInMicroseconds,
                                             MaxDuration = message.MaxTimeInMicroseconds,
                                         };
                        // The call type is stored as a source so the outbound direction can
                        // restore it; types other than the six special ones become UserCode.
                        methodCall.Source = CallTypeToMethodCallSource(message.Type);

                        return AppendTimingData(message, methodCall);
                    }
            }
        }

        /// <summary>
        /// Times are left in microseconds: Timestamp takes the offset from the entry point and
        /// Duration the elapsed time. ConvertMessageToTrace converts both to ticks after
        /// collapsing.
        /// </summary>
        private static ProfiledCall AppendTimingData(TraceCallMessage message, ProfiledCall call)
        {
            call.Timestamp = message.Offset;
            call.Duration = message.TimeInMicroseconds;
            return call;
        }

        /// <summary>
        /// Dispatches on the runtime type of the call and returns null for any other kind, which
        /// BuildCallTree then leaves out. A method call's FunctionId must be in methodLookup, or
        /// the indexer throws.
        /// </summary>
        private static TraceCallMessage BuildCallMessage(ITraceDetails details, ProfiledCall call, Dictionary<int, ProfiledMethodInfo> methodLookup)
        {
            if (call == null)
            {
                return null;
            }

            if (call is ProfiledQueryCall query)
            {
                return ConvertQueryCallToMessage(details, query);
            }

            if (call is ProfiledExternalCall externalCall)
            {
                return ConvertExternalCallToMessage(details, externalCall);
            }

            if (call is ProfiledExceptionCall exceptionCall)
            {
                return ConvertExceptionCallToMessage(details, exceptionCall);
            }

            if (call is ProfiledThreadCall threadCall)
            {
                return ConvertThreadCallToMessage(details, threadCall);
            }

            if (call is ProfiledMethodCall methodCall)
            {
                return ConvertMethodCallToMessage(details, methodCall, methodLookup[methodCall.FunctionId]);
            }

            return null;
        }

        /// <summary>
        /// The database name travels as a "DB" parameter and is written only when non-empty, so a
        /// null or empty name is not sent at all.
        /// </summary>
        private static TraceQueryMessage BuildQueryMessage(ProfiledQueryInfo query)
        {
            var queryMessage = new TraceQueryMessage
                               {
                                   Id = query.QueryId,
                                   Provider = query.Provider,
                                   Host = query.Host,
                                   CommandText = query.CommandText,
                                   WildcardedCommandText = query.WildcardedCommandText,
                               };
            if (!string.IsNullOrEmpty(query.Database))
            {
                queryMessage.Parameters["DB"] = query.Database;
            }

            return queryMessage;
        }

        private static TraceExternalApiMessage BuildExternalCallMessage(ProfiledExternalCallInfo externalCall)
        {
            return new TraceExternalApiMessage
                   {
                       Id = externalCall.CallId,
                       HttpVerb = externalCall.HttpVerb,
                       StatusCode = externalCall.StatusCode, 
                       Uri = externalCall.Url,
                   };
        }

        private static TraceExceptionMessage BuildExceptionMessage(ProfiledExceptionDetails ex)
        {
            return new TraceExceptionMessage
            {
                Id = ex.ExceptionId,
                ClassName = ex.ClassName,
            };
        }

        /// <summary>
        /// Offset is the call's timestamp measured from the entry point's timestamp, and every
        /// duration is converted with the trace's Frequency. The class name passes through
        /// ParseClassName, and a missing return value stays null.
        /// </summary>
        private static TraceCallMessage ConvertMethodCallToMessage(ITraceDetails details, ProfiledMethodCall call, ProfiledMethodInfo associatedMethod)
        {
            var callMessage = new TraceCallMessage
                              {
                                  Id = call.Id,
                                  Type = MethodCallSourceToCallType(call.Source),
                                  ClassName = ParseClassName(associatedMethod.ClassName),
                                  MethodName = associatedMethod.MethodName,
                                  InstanceId = call.InstanceId,
                                  ErrorCount = call.ErrorCount,
                                  Offset = call.Timestamp.DifferenceInMicroseconds(details.EntryPoint.Timestamp, details.Frequency), 
                                  TimeInMicroseconds = call.Duration.ConvertToMicroseconds(details.Frequency),
                                  ProcessingTimeInMicroseconds = call.ProcessingDuration.ConvertToMicroseconds(details.Frequency),
                                  MinTimeInMicroseconds = call.MinDuration.ConvertToMicroseconds(details.Frequency),
                                  MaxTimeInMicroseconds = call.MaxDuration.ConvertToMicroseconds(details.Frequency),
                                  InstanceCount = call.InstanceCount,
                                  ReturnValue = call.ReturnValue != null ? BuildVariableMessage(call.ReturnValue) : null,
                              };

            // Arguments are converted in order; a null argument becomes a null entry.
            if (call.Arguments != null && call.Arguments.Count > 0)
            {
                foreach (var argument in call.Arguments)
                {
                    callMessage.Arguments.Add(BuildVariableMessage(argument));
                }
            }

            return callMessage;
        }

        /// <summary>
        /// Blanks class names that are null, empty, or wrapped in percent signs with something
        /// between them. For example, "%abc%" becomes empty, while "%%" (length 2) and "%abc" are
        /// returned unchanged.
        /// </summary>
        internal static string ParseClassName(string className)
        {
            if (string.IsNullOrEmpty(className))
            {
                return string.Empty;
            }

            if (className.Length > 2 && className[0] == '%' && className[className.Length - 1] == '%')
            {
                return string.Empty;
            }

            return className;
        }

        /// <summary>
        /// Looks up the query by id to copy its text, host and database; SingleOrDefault throws if
        /// Queries holds two entries with that id. The method name shows the wildcarded text, falls
        /// back to the raw text, and is empty when the query is not found.
        /// </summary>
        private static TraceCallMessage ConvertQueryCallToMessage(ITraceDetails details, ProfiledQueryCall call)
        {
            var query = details.Queries.SingleOrDefault(q => q.QueryId == call.QueryId);
            return new TraceQueryCallMessage
                   {
                       Id = call.Id,
                       QueryId = call.QueryId,
                       CommandText = query?.CommandText,
                       Host = query?.Host,
                       Database = query?.Database,
                       MethodName = query != null ? query.WildcardedCommandText ?? query.CommandText : string.Empty,
                       Offset = call.Timestamp.DifferenceInMicroseconds(details.EntryPoint.Timestamp, details.Frequency),
                       TimeInMicroseconds = call.Duration.ConvertToMicroseconds(details.Frequency),
                   };
        }

        /// <summary>
        /// Only the external call id is sent; the verb, status and URL travel in the message's
        /// ExternalCalls list.
        /// </summary>
        private static TraceCallMessage ConvertExternalCallToMessage(ITraceDetails details, ProfiledExternalCall call)
        {
            return new TraceExternalApiCallMessage
                   {
                       Id = call.Id,
                       CallId = call.CallId,
                       Offset = call.Timestamp.DifferenceInMicroseconds(details.EntryPoint.Timestamp, details.Frequency),
                       TimeInMicroseconds = call.Duration.ConvertToMicroseconds(details.Frequency)
                   };
        }

        /// <summary>
        /// The exception id links to the message's Exceptions list, and the correlation id is
        /// passed through as it is.
        /// </summary>
        private static TraceCallMessage ConvertExceptionCallToMessage(ITraceDetails details, ProfiledExceptionCall call)
        {
            return new TraceExceptionCallMessage
            {
                Id = call.Id,
                ExceptionId = call.ExceptionId,
                CorrelationId = call.CorrelationId,
                Offset = call.Timestamp.DifferenceInMicroseconds(details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = call.Duration.ConvertToMicroseconds(details.Frequency)
            };
        }

        /// <summary>
        /// The label shows the target thread id; a ThreadId of 7 gives "Callback to #7".
        /// </summary>
        private static TraceCallMessage ConvertThreadCallToMessage(ITraceDetails details, ProfiledThreadCall call)
        {
            return new TraceThreadCallMessage
            {
                Id = call.Id,
                ThreadId = call.ThreadId,
                SequenceNo = call.SequenceNo,
                MethodName = $"Callback to #{call.ThreadId}",
                Offset = call.Timestamp.DifferenceInMicroseconds(details.EntryPoint.Timestamp, details.Frequency),
                TimeInMicroseconds = call.Duration.ConvertToMicroseconds(details.Frequency)
            };
        }

        /// <summary>
        /// Six sources map to call types of the same name; any other source, such as UserCode,
        /// becomes Method.
        /// </summary>
        private static TraceCallType MethodCallSourceToCallType(MethodCallSource source)
        {
            switch (source)
            {
                case MethodCallSource.KnownLibrary:
                    return TraceCallType.KnownLibrary;

                case MethodCallSource.WaitForSyncronization:
                    return TraceCallType.WaitForSyncronization;

                case MethodCallSource.WaitForUserInput:
                    return TraceCallType.WaitForUserInput;

                case MethodCallSource.System:
                    return TraceCallType.System;

                case MethodCallSource.GarbageCollection:
                    return TraceCallType.GarbageCollection;

                case MethodCallSource.JITCompilation:
                    return TraceCallType.JITCompilation;

                default:
                    return TraceCallType.Method;
            }
        }

        /// <summary>
        /// Inverse of MethodCallSourceToCallType. Anything else becomes UserCode, so a round trip
        /// keeps the six special sources and turns every other source into UserCode.
        /// </summary>
        private static MethodCallSource CallTypeToMethodCallSource(TraceCallType callType)
        {
            switch (callType)
            {
                case TraceCallType.KnownLibrary:
                    return MethodCallSource.KnownLibrary;

                case TraceCallType.WaitForSyncronization:
                    return MethodCallSource.WaitForSyncronization;

                case TraceCallType.WaitForUserInput:
                    return MethodCallSource.WaitForUserInput;

                case TraceCallType.System:
                    return MethodCallSource.System;

                case TraceCallType.GarbageCollection:
                    return MethodCallSource.GarbageCollection;

                case TraceCallType.JITCompilation:
                    return MethodCallSource.JITCompilation;

                default:
                    return MethodCallSource.UserCode;
            }
        }

        /// <summary>
        /// Builds a typed message for one variable. The scalar cases unbox the first entry of
        /// Values, so Values must be non-empty and that entry must be boxed as exactly the target
        /// type; a boxed int under VT_LONG, for instance, throws InvalidCastException. Types not
        /// listed here yield null.
        /// </summary>
        private static TraceVariableMessage BuildVariableMessage(VariableInfo arg)
        {
            TraceVariableMessage variableMessage = null;
            if (arg == null)
            {
                return null;
            }

            switch (arg.Type)
            {
                // Arrays are sent with their name and type only; no elements are copied.
                case VariableType.VT_ARRAY:
                    variableMessage = new NamedVariableMessage<List<object>>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                      };
                    break;

                case VariableType.VT_BOOLEAN:
                    variableMessage = new NamedVariableMessage<bool>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (bool)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_BYTE:
                    variableMessage = new NamedVariableMessage<byte>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (byte)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_DOUBLE:
                    variableMessage = new NamedVariableMessage<double>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (double)arg.Values.First()
                                      };
                    break;

                // Empty and null strings need no stored value, because the type alone fixes it.
                case VariableType.VT_EMPTYSTRING:
                    variableMessage = new NamedVariableMessage<string>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = string.Empty
                                      };
                    break;

                case VariableType.VT_FLOAT:
                    variableMessage = new NamedVariableMessage<float>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (float)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_INT32:
                    variableMessage = new NamedVariableMessage<int>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (int)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_LONG:
                    variableMessage = new NamedVariableMessage<long>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (long)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_NULLOBJECT:
                    variableMessage = new NamedVariableMessage<object>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = null
                                      };
                    break;

                case VariableType.VT_NULLSTRING:
                    variableMessage = new NamedVariableMessage<string>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = null
                                      };
                    break;

                // Objects recurse into each non-null entry of Values, and each such entry must be
                // a VariableInfo. Null entries are skipped rather than kept as null members.
                case VariableType.VT_OBJECT:
                    var objectMessage = new NamedVariableMessage<List<TraceVariableMessage>>
                                        {
                                            Name = arg.Name,
                                            Type = arg.Type,
                                        };
                    objectMessage.Value = new List<TraceVariableMessage>();
                    foreach (var value in arg.Values)
                    {
                        if (value != null)
                            objectMessage.Value.Add(BuildVariableMessage((VariableInfo)value));
                    }
                    variableMessage = objectMessage;
                    break;

                case VariableType.VT_SHORT:
                    variableMessage = new NamedVariableMessage<short>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (short)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_STRING:
                    variableMessage = new NamedVariableMessage<string>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (string)arg.Values.First()
                                      };
                    break;

                // Structs, like arrays, carry only their name and type.
                case VariableType.VT_STRUCT:
                    variableMessage = new NamedVariableMessage
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                      };
                    break;

                case VariableType.VT_UNSIGNED_INT32:
                    variableMessage = new NamedVariableMessage<uint>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (uint)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_UNSIGNED_LONG:
                    variableMessage = new NamedVariableMessage<ulong>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (ulong)arg.Values.First()
                                      };
                    break;

                case VariableType.VT_UNSIGNED_SHORT:
                    variableMessage = new NamedVariableMessage<ushort>
                                      {
                                          Name = arg.Name,
                                          Type = arg.Type,
                                          Value = (ushort)arg.Values.First()
                                      };
                    break;

                // A void with no name becomes a bare TraceVariableMessage, so no empty name is
                // sent.
                case VariableType.VT_VOID:
                    if (string.IsNullOrEmpty(arg.Name))
                    {
                        variableMessage = new TraceVariableMessage
                                          {
                                              Type = arg.Type
                                          };
                    }
                    else
                    {
                        variableMessage = new NamedVariableMessage
                                          {
                                              Name = arg.Name,
                                              Type = arg.Type,
                                          };
                    }
                    break;
            }

            return variableMessage;
        }

        /// <summary>
        /// Collects the tables rebuilt for one inbound trace. MethodInfos must be filled before
        /// CollapseCallTree reads it, and all four lists are copied onto the details at the end.
        /// </summary>
        private class TraceMetadataHolder
        {
            public TraceMetadataHolder()
            {
                MethodInfos = new List<ProfiledMethodInfo>();
                QueryInfos = new List<ProfiledQueryInfo>();
                ExternalCallInfos = new List<ProfiledExternalCallInfo>();
                Exceptions = new List<ProfiledExceptionDetails>();
            }
            public List<ProfiledMethodInfo> MethodInfos { get; private set; }
            public List<ProfiledQueryInfo> QueryInfos { get; private set; }
            public List<ProfiledExternalCallInfo> ExternalCallInfos { get; private set; }
            public List<ProfiledExceptionDetails> Exceptions { get; private set; }
        }
    }
}
