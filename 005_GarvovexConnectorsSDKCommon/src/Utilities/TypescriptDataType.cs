namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Supported Typescript datatypes.
    /// </summary>
    public enum TypeScriptDataType
    {
        /// <summary>
        /// Support for TypeScriptDataType.Any
        /// </summary>
        Any,
        /// <summary>
        /// Support for TypeScriptDataType.String
        /// </summary>
        String,
        /// <summary>
        /// Support for TypeScriptDataType.Boolean
        /// </summary>
        Boolean,
        /// <summary>
        /// Support for TypeScriptDataType.Number
        /// </summary>
        Number,
        /// <summary>
        /// Support for TypeScriptDataType.Array
        /// </summary>
        Array,
        /// <summary>
        /// Support for TypeScriptDataType.Enum
        /// </summary>
        Enum,
        /// <summary>
        /// Support for TypeScriptDataType.Interface
        /// </summary>
        Interface
    }
}
