/*
 * DataContract types that record one data load's source, state, result, timing, error and row and
 * byte progress for its JSON answer, plus the options of a single data request.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// State and outcome of one data load, answered to progress queries as JSON.
    /// </summary>
    [DataContract]
    public class ExecuteInfo
    {
        [DataMember] public string DataSourceId { get; set; }
        [DataMember] public ExecuteState State { get; set; }
        [DataMember] public ExecuteResult Result { get; set; }
        [DataMember] public int ColumnCount { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public DateTime EndTime { get; set; }
        [DataMember] public string Error { get; set; }
        [DataMember] public bool IsConnectAndSelectValid { get; set; }
        [DataMember] public string SelectStatement { get; set; }
        /// <summary>
        /// Starts as an empty object, so counters can be added without a null check. The private
        /// setter keeps callers from replacing it.
        /// </summary>
        [DataMember] public ExecuteProgress Progress { get; private set; } = new ExecuteProgress();

        /// <summary>
        /// These are not DataMembers, so the exception and connection string stay out of the JSON
        /// answer.
        /// </summary>
        public Exception Exception { get; set; }
        public string ConnectionString { get; set; }

        /// <summary>
        /// Uses the round-trip "o" format in the invariant culture, independent of the thread
        /// culture.
        /// </summary>
        public string StartTimeString => StartTime.ToString("o", CultureInfo.InvariantCulture);
        public string EndTimeString => EndTime.ToString("o", CultureInfo.InvariantCulture);
    }

    [DataContract]
    public class ExecuteProgress
    {
        [DataMember] public ulong RowsRead { get; set; }
        [DataMember] public ulong BytesRead { get; set; }
    }

    /// <summary>
    /// Options of one data request; a RowLimit of -1 means no limit.
    /// </summary>
    public class GetDataOptions
    {
        public long RowLimit { get; set; } = -1;
    }
}
