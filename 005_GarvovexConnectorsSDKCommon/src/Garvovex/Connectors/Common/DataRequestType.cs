namespace Garvovex.Connectors.Common
{
    /// <summary>
    /// Specific values for qvxLib.Request.CommandName
    /// Treatment of requests to our interface by the connector process,
    /// is driven by the CommandName property of qvxLib.Request.
    /// Normally called "selectstatement", the "get data" requests are
    /// identified by this 'fixed' CommandName.
    /// </summary>
    public static class DataRequestType
    {
        /// <summary>
        /// Used to get data from the connected database.
        /// </summary>
        public const string GetData = "getdata";

        /// <summary>
        /// Used to request/download a file from a source.
        /// </summary>
        public const string Download = "download";

        /// <summary>
        /// Used to request to write/upload a file to a source.
        /// </summary>
        public const string Upload = "upload";
    }
}
