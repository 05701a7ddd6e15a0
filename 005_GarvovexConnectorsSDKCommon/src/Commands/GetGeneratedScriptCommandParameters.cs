using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Parameters for the GetGeneratedScriptCommand
    /// </summary>
    /// <seealso cref="Garvovex.Connectors.SDK.Common.Commands.ICommandRequestParameters"/>
    [DataContract]
    public class GetGeneratedScriptCommandParameters : CommandParametersBase
    {
        #region Constructors

        /// <summary>
        /// Initializes GetGeneratedScriptCommandParameters with the given connection settings TableName
        /// </summary>
        /// <param name="connectionString">A json string containig the connection settings</param>
        /// <param name="userId">Current user identifier</param>
        /// <param name="credentialsConnectionString">Json formatted string contining credentials connection settings </param>
        /// <param name="parametersDictionary">Collecion of connection properties</param>
        /// <param name="selectProperties">Collection of properties for the metadata command</param>
        /// <param name="queryString">The user query string</param>
        /// <param name="queryBuilderInfoList">List of the query builder infor for each table filed selection</param>
        /// <param name="forQDL">Flag to include the log</param>
        public GetGeneratedScriptCommandParameters(string connectionString, string userId,
            string credentialsConnectionString, IDictionary<string, string> parametersDictionary,
            List<Property> selectProperties, string queryString, List<QueryBuilderInfo> queryBuilderInfoList, bool forQDL)
            : base(connectionString, userId, credentialsConnectionString)
        {
            // parametersDictionary holds the select properties as name to value pairs, and the
            // same properties also arrive as a list in selectProperties.
            this.ParametersDictionary = parametersDictionary;
            this.SelectProperties = selectProperties;
            this.QueryString = queryString;
            this.QueryBuilderInfoList = queryBuilderInfoList;
            // Passed to the query builder with the generated load request.
            this.ForQDL = forQDL;
        }

        #endregion

        [DataMember(Name = "parametersDictionary")]
        public IDictionary<string, string> ParametersDictionary { get; set; }

        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; set; }

        [DataMember(Name="queryString")]
        public string QueryString { get; set; }

        [DataMember(Name="queryBuilderInfoList")]
        public List<QueryBuilderInfo> QueryBuilderInfoList { get; internal set; }

            [DataMember(Name="forQDL")]
        public bool ForQDL { get; set; }
    }
}
