namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Specifies the mode of installation for the connector
    /// </summary>
    public enum InstallationMode
    {
        /// <summary>
        /// installationmode for when the connector is on desktop side
        /// </summary>
        Desktop,

        /// <summary>
        /// installationmode for when the connector is on the server side
        /// </summary>
        Enterprise,

        /// <summary>
        /// installationmode for when the connector is on the ixrora desktop
        /// </summary>
        IxroRa
    }
}
