using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command parameters for get raw script command
    /// </summary>
    [DataContract]
    public class GetRawScriptCommandParameters : CommandParametersBase
    {
        /// <summary>
        /// Initializes an instance of <see cref="Garvovex.Connectors.SDK.Common.Commands.GetRawScriptCommandParameters"/>
        /// </summary>
        /// <param name="selectProperties"> Select properties</param>
        /// <param name="customParameters"> Custom Select parameters</param>
        /// <param name="connectionString">Connection string</param>
        /// <param name="userId">User Id</param>
        /// <param name="credentialsConnectionString">Credentials connection string</param>
        /// <param name="queryBuilderInfoList"> Metadatas to generate select script  </param>        
        public GetRawScriptCommandParameters(
            string connectionString,
            string userId,
            string credentialsConnectionString,
            List<Property> selectProperties,
            Dictionary<string, object> customParameters,
            List<QueryBuilderInfo> queryBuilderInfoList
        ) : base(connectionString, userId, credentialsConnectionString)
        {
            // The lists are stored by reference and are not copied.
            this.SelectProperties = selectProperties;
            this.CustomParameters = customParameters;
            this.QueryBuilderInfoList = queryBuilderInfoList;
        }

        /// <summary>
        /// Properties for building select
        /// </summary>
        [DataMember(Name = "selectProperties")]
        public List<Property> SelectProperties { get; internal set; }
        
        /// <summary>
        /// Custom Parameters for building select
        /// </summary>
        [DataMember(Name = "customParameters")]
        public Dictionary<string, object> CustomParameters { get; internal set; }

        /// <summary>
        /// Query builder infos list
        /// </summary>
        [DataMember(Name = "queryBuilderInfoList")]
        public List<QueryBuilderInfo> QueryBuilderInfoList { get; internal set; }
    }
}
