namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Connection defining string and flags.
    /// </summary>
    /// <remarks>
    /// For connectors that support white lists, additional metadata is passed by the client. It should take the form of
    /// when calling CONNECT metadata(N) or TAB ( which is used by REST client)
    ///      Node id (e.g. regional, ui1, sgroot1)
    ///      Cluster name (arbitrary or something used by ops to group nodes) 
    ///      Server name (arbitrary, might be easier for the ops team to reference.  A server can contain multiple nodes.
    ///      Host (aka the machines fully qualified name)
    ///      Session Id 
    ///      Tenant Id (future) 
    /// When the Whitelist service is uninstalled on the client, any "metadata" data passed will be ignored by the client and ok to send.
    /// </remarks>
    public struct ConnectionParameters
    {
        /// <summary>
        /// Connection string.
        /// </summary>
        public string ConnectionString;

        /// <summary>
        /// User id [optional]
        /// </summary>
        public string UserId;

        /// <summary>
        /// Credentials connection string [optional]
        /// </summary>
        public string CredentialsString;

        /// <summary>
        /// If true, then the connection string is JSON.
        /// </summary>
        public bool IsConnectionStringJson;

        /// <summary>
        /// If true, then the connection is an instance or pooled.
        /// </summary>
        public bool IsConnectionInstance;
    }
}
