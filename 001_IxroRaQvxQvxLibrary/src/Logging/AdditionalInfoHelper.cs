/*
 * Builds string dictionaries of properties to attach to log entries. GetAdditionalInfo copies
 * identity fields from an EngineCallContext and adds caller-supplied extras. The GetReloadInfo
 * overloads describe a reload's state, and GetReloadSummaryInfo extends the basic reload info with
 * counters, times, error text and result. Each call returns a new dictionary that the caller may
 * change.
 */
using System;
using System.Collections.Generic;

namespace IxroRa.Qvx.QvxLibrary.Logging
{
    public static class AdditionalInfoHelper
    {
        public static IDictionary<string, string> GetAdditionalInfo(string pipeName, string source,
            EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties = null)
        {
            // engineCallContext is dereferenced without a check, so it must not be null. The
            // entries added unconditionally may hold null values, which Dictionary accepts.
            var additionalInfo = new Dictionary<string, string>();
            additionalInfo.Add("PipeName", pipeName);
            additionalInfo.Add("Source", source);
            additionalInfo.Add("ReloadId", engineCallContext.ReloadId);
            additionalInfo.Add("TenantId", engineCallContext.TenantId);
            additionalInfo.Add("UserIdType", engineCallContext.UserIdType);
            additionalInfo.Add("UserId", engineCallContext.UserId);
            additionalInfo.Add("EngineSessionId", engineCallContext.EngineSessionId);
            additionalInfo.Add("AppId", engineCallContext.AppId);
            additionalInfo.Add("RequestGuid", engineCallContext.RequestGuid);
            // These two keys are added only when non-empty, so consumers cannot assume they exist.
            if(!string.IsNullOrEmpty(engineCallContext.DataSourceId))
                additionalInfo.Add("DataSourceId", engineCallContext.DataSourceId);
            if (!string.IsNullOrEmpty(engineCallContext.ClientSessionId))
                additionalInfo.Add("ClientSessionId", engineCallContext.ClientSessionId);
            if (customLogProperties != null)
                foreach (KeyValuePair<string, string> item in customLogProperties)
                {
                    // Built-in keys win over custom ones: a custom 'UserId' is dropped rather than
                    // overwriting. Custom entries cannot clash with each other, since they come
                    // from one dictionary.
                    if (!additionalInfo.ContainsKey(item.Key))
                        additionalInfo.Add(item.Key, item.Value);
                }
            return additionalInfo;
        }
        
        public static IDictionary<string, string> GetReloadInfo(ExecuteInfo executeInfo)
        {
            return AdditionalInfoHelper.GetReloadInfo(executeInfo.DataSourceId, executeInfo.State);
        }
        
        public static IDictionary<string, string> GetReloadInfo(string dataSourceId, ExecuteState executeState)
        {
            var additionalInfo = new Dictionary<string, string>();
            additionalInfo.Add("DataSourceId", dataSourceId);
            additionalInfo.Add("ExecuteState", executeState.ToString());
            return additionalInfo;
        }

        public static IDictionary<string, string> GetReloadInfo(string dataSourceId, ExecuteState executeState, int activeReloads)
        {
            var additionalInfo = new Dictionary<string, string>();
            additionalInfo.Add("DataSourceId", dataSourceId);
            additionalInfo.Add("ExecuteState", executeState.ToString());
            additionalInfo.Add("ActiveReloads", activeReloads.ToString());
            return additionalInfo;
        }

        public static IDictionary<string, string> GetReloadSummaryInfo(int activeReloads, ExecuteInfo executeInfo)
        {
            // A null executeInfo returns null rather than an empty dictionary, so callers must
            // check.
            if (executeInfo is null)
                return null;

            // Starts from the two-entry reload info, so DataSourceId and ExecuteState come first.
            // None of the keys added below is in it, so Add cannot collide.
            IDictionary<string, string> additionalInfo = GetReloadInfo(executeInfo);
            additionalInfo.Add("ActiveReloads", activeReloads.ToString());
            additionalInfo.Add("ExecuteResult", executeInfo.Result.ToString());
            additionalInfo.Add("ColumnCount", executeInfo.ColumnCount.ToString());
            additionalInfo.Add("StartTime", executeInfo.StartTimeString);
            additionalInfo.Add("EndTime", executeInfo.EndTimeString);
            additionalInfo.Add("Error", executeInfo.Error);
            additionalInfo.Add("IsConnectAndSelectValid", executeInfo.IsConnectAndSelectValid.ToString());
            additionalInfo.Add("RowsRead", executeInfo.Progress.RowsRead.ToString());
            additionalInfo.Add("BytesRead", executeInfo.Progress.BytesRead.ToString());

            if (executeInfo.Exception != null)
                additionalInfo.Add("ReloadException", executeInfo.Exception.GetType().Name);

            return additionalInfo;
        }
    }
}
