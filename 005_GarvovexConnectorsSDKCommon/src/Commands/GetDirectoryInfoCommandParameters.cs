/*
 * Serializable request parameters for reading directory information. Connection fields go to
 * CommandParametersBase, and this type adds a location, an id and a flag for whether the
 * connection string is JSON. Each is set once in the constructor and serialized under a camel-case
 * name.
 */
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetDirectoryInfoCommandParameters : CommandParametersBase
    {
        public GetDirectoryInfoCommandParameters(string connectionString, string userId, string credentialsConnectionString, bool isConnectionStringJson, string location, string id)
            : base(connectionString, userId, credentialsConnectionString)
        {
            this.Location = location;
            this.Id = id;
            this.IsConnectionStringJson = isConnectionStringJson;
        }

        [DataMember(Name = "location")]
        public string Location { get; private set; }

        [DataMember(Name = "id")]
        public string Id { get; private set; }

        [DataMember(Name = "isConnectionStringJson")]
        public bool IsConnectionStringJson { get; private set; }
    }
}
