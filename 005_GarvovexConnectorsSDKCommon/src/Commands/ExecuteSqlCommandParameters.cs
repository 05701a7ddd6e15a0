/*
 * Request parameters for SQL execution. They pass the connection fields to CommandParametersBase
 * and expose the script text under the data member name scriptText.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    public class ExecuteSqlCommandParameters : CommandParametersBase
    {
        public ExecuteSqlCommandParameters(string connectionString, string userId, string credentialsConnectionString, string jsonParameters)
            : base(connectionString, userId, credentialsConnectionString)
        {
            // ScriptText is set to a fixed query string here. Code in the same assembly can
            // replace it through the internal setter.
            ScriptText = @"SELECT ""nchar"", ""nvarchar"", ""uniqueidentifier"", ""time"", ""date"", ""datetime2"", ""datetimeoffset"" FROM  orders LIMIT 100";
        }

        [DataMember(Name = "scriptText")]
        public string ScriptText { get; internal set; }
    }
}
