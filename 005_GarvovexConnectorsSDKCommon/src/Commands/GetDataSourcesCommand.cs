/*
 * Lists a connector's data sources for the caller. Execute maps each configuration whose value is
 * not "default" to a DataSourceInfo through the overridable CreateDataSourceInfo. If that leaves
 * nothing, it returns one entry built from the first configuration. When that first
 * configuration's value is "default", the entry uses the connector's Id and TitleFragment instead.
 * The parameters factory carries only the connection string, user id and credentials, and drops
 * any user parameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class GetDataSourcesCommandParametersFactory : ICommandParametersFactory
    {
        public ICommandRequestParameters Create(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            return new GetDataSourcesCommandParameters(connectionString, userId, credentialsConnectionString);
        }
    }

    [DataContract]
    public class GetDataSourcesCommandParameters : CommandParametersBase
    {
        public GetDataSourcesCommandParameters(string connectionStringJson, string userId, string credentialsConnectionString) : base(connectionStringJson, userId, credentialsConnectionString)
        {
        }
    }

    public class GetDataSourcesCommand : IConnectorCommand
    {
        protected readonly IConnectorMetadataService connectorMetadataService;
        private readonly FileHostingProviderResolver fileHostingProviderResolver;

        public GetDataSourcesCommand(IConnectorMetadataService connectorMetadataService, FileHostingProviderResolver fileHostingProviderResolver)
        {
            this.connectorMetadataService = connectorMetadataService;
            this.fileHostingProviderResolver = fileHostingProviderResolver;
        }

        /// <summary>
        /// The source-type property name is requested once and passed into every DataSourceInfo, so
        /// all entries share the same value.
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            var sourceTypePropertyName = this.connectorMetadataService.GetSourceConfigurationSetId();

            var exeName = GetConnectionStringCommand.GetExecutableName();

            // ret is a deferred LINQ query. Count() below runs it and calls CreateDataSourceInfo
            // for each entry, and any later enumeration of the response runs it again.
            var ret = this.connectorMetadataService.GetConfigurations().Where(nvp => nvp.Value != "default").Select(nvp => this.CreateDataSourceInfo(nvp.Value, nvp.Name, exeName, this.connectorMetadataService.Title, sourceTypePropertyName));

            // If the only configurations are "default" ones, this fallback still gives the caller
            // one selectable entry. For example, [{Name "A", Value "default"}] yields one entry
            // with the connector's Id and TitleFragment. With no configurations at all, ret stays
            // empty.
            if (ret.Count() == 0)
            {
                var inactiveConfig = this.connectorMetadataService.GetConfigurations().FirstOrDefault(); //if connector has no activated configurations we can't select them, so return the first unactive one.
                if (inactiveConfig != null)
                {
                    string configurationValue = inactiveConfig.Value;
                    string configurationName = inactiveConfig.Name;

                    if(configurationValue == "default") //pointing to the default source; use the connector's name for it
                    {
                        configurationValue = this.connectorMetadataService.Id;
                        configurationName = this.connectorMetadataService.TitleFragment;
                    }

                    ret = new DataSourceInfo[] { this.CreateDataSourceInfo(configurationValue, configurationName, exeName, this.connectorMetadataService.Title, sourceTypePropertyName) };
                }
            }

            return new Response(sourceTypePropertyName, ret);
        }

        /// <summary>
        /// Virtual so derived commands can return a customised DataSourceInfo. Both the normal path
        /// and the fallback go through it.
        /// </summary>
        public virtual DataSourceInfo CreateDataSourceInfo(string dataSourceId, string dataSourceName, string exeName, string providerName, string sourceTypePropertyName)
        {
            return new DataSourceInfo(dataSourceId, dataSourceName, exeName, providerName, sourceTypePropertyName);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(string sourceTypePropertyName, IEnumerable<DataSourceInfo> dataSources)
            {
                this.DataSources = dataSources;
                this.Success = true;
            }

            [DataMember(Name = "dataSources")]
            public IEnumerable<DataSourceInfo> DataSources
            {
                get;
                internal set;
            }
        }
    }
}
