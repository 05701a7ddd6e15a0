using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Select dialog command parameter: the connection properties and the select statement
    /// (without a preceding LOAD) the dialog holds when the command runs.
    /// </summary>
    public class SelectDialogCommandParameters : IExecuteCommandParameters
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelectDialogCommandParameters"/> class.
        /// </summary>
        /// <param name="properties">The connection properties.</param>
        /// <param name="selectStatement">The select statement.</param>
        public SelectDialogCommandParameters(IConnectionProperties properties, string selectStatement)
        {
            Properties = properties;
            SelectStatement = selectStatement;
        }

        /// <summary>
        /// Gets the connection properties.
        /// </summary>
        public IConnectionProperties Properties { get; private set; }

        /// <summary>
        /// Gets the select statement.
        /// </summary>
        public string SelectStatement { get; private set; }
    }
}
