using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    /// <summary>
    /// Enum listing the types of invalid connect and select.
    /// </summary>
    public enum InvalidConnectAndSelectReason
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// The connection is invalid.
        /// </summary>
        Connect,
        /// <summary>
        /// The script is invalid.
        /// </summary>
        ScriptSyntax,
        /// <summary>
        /// The connection settings are invalid.
        /// </summary>
        ConnectionSettings
    }
}
