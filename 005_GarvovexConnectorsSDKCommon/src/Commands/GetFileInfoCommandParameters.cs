/*
 * Serializable request parameters for file information. Connection fields go to
 * CommandParametersBase, and this type adds the file path and a flag for whether the connection
 * string is JSON, both set once in the constructor.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class GetFileInfoCommandParameters : CommandParametersBase
    {
        public GetFileInfoCommandParameters(string connectionString, string userId, string credentialsConnectionString, bool isConnectionStringJson, string filePath)
            : base(connectionString, userId, credentialsConnectionString)
        {
            this.FilePath = filePath;
            this.IsConnectionStringJson = isConnectionStringJson;
        }

        [DataMember(Name = "filePath")]
        public string FilePath { get; private set; }

        [DataMember(Name = "isConnectionStringJson")]
        public bool IsConnectionStringJson { get; private set; }
    }
}
