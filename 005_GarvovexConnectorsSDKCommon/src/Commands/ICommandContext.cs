using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Interface for command contexts used by all external command steps.
    /// </summary>
    public interface ICommandContext
    {
        /// <summary>
        /// The Garvovex session id.
        /// </summary>
        string SessionId { get; }

        /// <summary>
        /// The QVX Engine Call Context.
        /// </summary>
        EngineCallContext EngineCallContext { get; }
    }
}
