using System;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// This class represents a field (column) description.
    /// </summary>
    [DataContract, Serializable]
    public class FieldInfo : MetadataInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldInfo"/> class.
        /// </summary>
        /// <param name="name">The field name.</param>
        /// <param name="fullName">The qualified field name, such as "Table.Field".</param>
        /// <param name="nativeType">The source type name, the key of the type mappings.</param>
        /// <param name="identifierName">The name that identifies the field in the source.</param>
        public FieldInfo(string name, string fullName = null, string nativeType = null, string identifierName = null)
        {
            Name = name;
            FullName = fullName;
            NativeType = nativeType;
            IdentifierName = identifierName;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "alias")]
        public string Alias { get; set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; private set; }

        [DataMember(Name = "nativeType")]
        public string NativeType { get; private set; }

        [DataMember(Name = "identifierName")]
        public string IdentifierName { get; private set; }
    }
}
