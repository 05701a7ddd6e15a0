namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The engine's ids for one call, carried into log entries and connector calls.
    /// </summary>
    public class EngineCallContext
    {
        /// <summary>
        /// Used where no engine call is at hand; its ids read "NA" and it is never changed.
        /// </summary>
        public static readonly EngineCallContext UnavailableEngineCallContext = new EngineCallContext
        {
            AppId = "NA", ReloadId = "NA", TenantId = "NA", UserId = "NA", UserIdType = "NA",
            EngineSessionId = "NA", RequestGuid = "NA", FeatureFlags = "NA"
        };

        public string AppId { get; internal set; }
        public string ReloadId { get; internal set; }
        public string TenantId { get; internal set; }
        public string UserId { get; internal set; }
        public string UserIdType { get; internal set; }
        public string EngineSessionId { get; internal set; }
        public string RequestGuid { get; internal set; }
        public string FeatureFlags { get; internal set; }
        public string DataSourceId { get; set; }
        public string ClientSessionId { get; set; }
    }
}
