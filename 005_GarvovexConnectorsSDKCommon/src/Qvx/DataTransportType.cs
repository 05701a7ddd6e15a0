namespace Garvovex.Connectors.SDK.Common.Qvx
{
    /// <summary>
    /// Provides enum specifying type of transport between qvx library and a Connector Host process.
    /// </summary>
    public enum DataTransportType
    {
        /// <summary> Enum specifying default transport type (String) earlier used for QVX. </summary>
        Unknown,

        /// <summary> Enum specifying transport type String for QVX</summary>
        QVX,

        /// <summary> Enum specifying transport type gRPC</summary>
        gRPC
    }
}
