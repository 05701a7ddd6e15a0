namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// Settings of gRPC mode: reload capacity and its allowances, session reuse, the REST port and the health
    /// check deadline (seconds). A MaxActiveReloads of 0 or less means no limit; a RestPort of 0 or less means
    /// no REST API.
    /// </summary>
    public class GrpcConfigInfo
    {
        public int MaxActiveReloads { get; set; }
        public int ReloadsAboveMaxAllowance { get; set; }
        public int FileTransferAboveMaxAllowance { get; set; }
        public bool ReuseReloadSession { get; set; }
        public int ReloadSessionLife { get; set; }
        public int RestPort { get; set; }
        public double HealthCheckDeadline { get; set; }
    }
}
