/*
 * Declares where assert and action results are stored and read, two event ids, and a logger on one
 * shared trace source. Write takes any AssertResult. Every read takes an id plus the same four
 * values: a last known partition key, a from timestamp, a to timestamp and a count. Get<T> and
 * both action reads return the base type, while GetResults<T> returns T itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SelbeLix.Data
{
    /// <summary>
    /// Where assert and action results are written and read back.
    /// </summary>
    public interface IAssertResultProvider
    {
        string AgentId { get; set; }

        string AgentRegionId { get; set; }

        void Write(AssertResult result);

        IEnumerable<AssertResult> Get<T>(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : AssertResult;

        IEnumerable<T> GetResults<T>(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : AssertResult;

        IEnumerable<SimpleRestAssertResult> GetSimpleRestAssertResults(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count);

        IEnumerable<FailureDurationAggregateAssertResult> GetFDAAssertResults(int assertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count);

        IEnumerable<ActionResultBase> GetActionResults<T>(int sourceActionId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase;

        /// <summary>
        /// Overload that also takes a sourceActionAssertId beside the source action id.
        /// </summary>
        IEnumerable<ActionResultBase> GetActionResults<T>(int sourceActionId, int sourceActionAssertId, string lastKnownPartitionKey, DateTime lastProcessedResultTimestamp, DateTime toTimeStamp, int count) where T : ActionResultBase;
    }

    public enum EventType
    {
        CloudCheckFailure = 1001,
        CloudCheckError = 1002
    }

    /// <summary>
    /// Writes the asserts' events to the "SelbeLix" trace source.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// SourceLevels.All lets every event type through the source's switch; what is kept depends
        /// on the listeners set up for the "SelbeLix" source. One instance serves every call to
        /// Write.
        /// </summary>
        private static readonly TraceSource Source = new TraceSource("SelbeLix", SourceLevels.All);

        public static void Write(TraceEventType eventType, int eventId, string message)
        {
            Source.TraceEvent(eventType, eventId, message);
        }
    }
}
