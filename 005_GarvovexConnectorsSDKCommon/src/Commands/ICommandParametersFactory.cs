namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Provides a way to create command request parameter
    /// </summary>
    public interface ICommandParametersFactory
    {
        /// <summary>
        /// Create command request parameters
        /// </summary>
        /// <param name="s">represents connection string</param>
        /// <param name="userId">username</param>
        /// <param name="credentialsConnectionString">credentials connection string</param>
        /// <param name="userParameters">Is ignored but needed for backwards compatibility</param>
        /// <returns>ICommandRequestParameters</returns>
        ICommandRequestParameters Create(string s, string userId, string credentialsConnectionString, string[] userParameters);
    }
}
