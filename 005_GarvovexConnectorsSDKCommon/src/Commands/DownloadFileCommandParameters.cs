/*
 * Serializable request parameters for downloading a file. The connection fields go to
 * CommandParametersBase, and this type adds the file path and a flag for whether the connection
 * string is JSON, each serialized under a camel-case data member name.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class DownloadFileCommandParameters : CommandParametersBase
    {
        public DownloadFileCommandParameters(string connectionString, string userId, string credentialsConnectionString, bool isConnectionStringJson, string filePath)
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
