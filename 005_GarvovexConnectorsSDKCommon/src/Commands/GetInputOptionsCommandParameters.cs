/*
 * Serializable request parameters for input options. Connection fields go to
 * CommandParametersBase, plus the select properties, the name of the property whose options are
 * wanted, and an optional table key that defaults to null. SelectProperties is stored as given, so
 * it may be null, and all three properties have internal setters.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetInputOptionsCommandParameters : CommandParametersBase
    {
        public GetInputOptionsCommandParameters(string connectionString, string userId, string credentialsConnectionString, List<Property> selectProperties, string propertyName, string tableKey = null)
            : base(connectionString, userId, credentialsConnectionString)
        {
            SelectProperties = selectProperties;
            PropertyName = propertyName;
            TableKey = tableKey;
        }

        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; internal set; }

        [DataMember(Name = "propertyName")]
        public string PropertyName { get; internal set; }

        [DataMember(Name = "tableKey")]
        public string TableKey { get; internal set; }
    }
}
