using System;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// Base of the metadata items (tables, fields, type metadata): a description and custom
    /// properties that a connector attaches to them.
    /// </summary>
    [DataContract, Serializable]
    public abstract class MetadataInfo
    {
        protected MetadataInfo()
        {
            CustomProperties = new CustomParametersDictionary();
        }

        /// <summary>
        /// Gets the connector-specific properties of the item; never null.
        /// </summary>
        [DataMember(Name = "customProperties")]
        public CustomParametersDictionary CustomProperties { get; private set; }

        /// <summary>
        /// Gets or sets the description of the item.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
