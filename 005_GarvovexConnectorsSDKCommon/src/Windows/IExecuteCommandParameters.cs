/*
 * Carries the connection properties passed to IEditorController.ExecuteCommand.
 */
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public interface IExecuteCommandParameters
    {
        IConnectionProperties Properties { get; }
    }
}
