namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>
    /// Provides enum representing the "mode" or "location" from which request of connector host initiated from.
    /// </summary>
    /// <remarks>
    /// Used to indicate the mode. The main logger is launched under and the CustomConfigurator is reading is neccessary and acts accordingly.
    /// </remarks>
    public enum ExecutionMode
    {
        /// <summary>
        /// App client mode
        /// </summary>
        AppClient,

        /// <summary>
        /// Interactive mode
        /// </summary>
        Interactive,

        /// <summary>
        /// Service mode
        /// </summary>
        Service,

        /// <summary>
        /// AutoTest mode
        /// </summary>
        AutoTest,

        /// <summary>
        /// Help mode
        /// </summary>
        Help,

        /// <summary>
        /// gRPC execution mode
        /// </summary>
        Grpc,
    }
}
