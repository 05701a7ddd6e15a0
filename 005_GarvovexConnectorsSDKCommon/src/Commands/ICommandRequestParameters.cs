namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Marks the parameters of a connector command, built by its ICommandParametersFactory and
    /// cast back by the command to its own parameters type.
    /// </summary>
    public interface ICommandRequestParameters
    {
    }
}
