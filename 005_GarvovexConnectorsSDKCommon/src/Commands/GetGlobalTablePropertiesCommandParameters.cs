/*
 * Serializable request parameters for global table properties. Connection fields go to
 * CommandParametersBase, and the select properties are kept as a list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetGlobalTablePropertiesCommandParameters : CommandParametersBase
    {
        public GetGlobalTablePropertiesCommandParameters(string connectionString, string userId, string credentialsConnectionString, List<Property> selectProperties)
            : base(connectionString, userId, credentialsConnectionString)
        {
            // A null list is replaced with an empty one, so SelectProperties is not null after
            // construction.
            SelectProperties = selectProperties ?? new List<Property>();
        }

        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; private set; }
    }
}
