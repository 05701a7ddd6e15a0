using System.Collections.Generic;
using System.Runtime.Serialization;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;

namespace Garvovex.Connectors.Extractor.JSON
{
    public class GetExtractorConnectionInfoCommand<T> : IConnectorCommand
		where T : ConnectionProperties
	{
		private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService _connectorMetadataService;

        public GetExtractorConnectionInfoCommand(IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
		{
			this.connectionPropertiesFactory = connectionPropertiesFactory;
            _connectorMetadataService = connectorMetadataService;
        }

		public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
		{
            var parameters = requestParameters as GetConnectionInfoCommandParameters;
            // An empty or whitespace connection string gives an empty property map instead of
            // being parsed.
            var dict = string.IsNullOrWhiteSpace(parameters.ConnectionStringJson)
                ? new Dictionary<string, string>()
                : ConnectionStringParser.Parse(parameters.ConnectionStringJson);
            // The cast yields null if the factory returns another properties type, and the display
            // name then becomes null through the null-conditional access.
            var connectionProperties = connectionPropertiesFactory.CreateFromPropertyMap(dict,
                parameters.IncludeCredentials ? parameters.UserId : null,
                parameters.IncludeCredentials ? parameters.CredentialsConnectionString : null) as T;

            return new Response<T>(connectionProperties?.SetKeyDisplayName,
                connectionProperties, _connectorMetadataService.VersionTag);
		}

        [DataContract]
        internal class Response<T2> : DataContractResponse
        {
            public Response(string displayName, T2 properties, string versionTag)
            {
                DisplayName = displayName;
                Properties = properties;
                // Joins the application version and the connector's version tag with a space, e.g.
                // "2.1.0 SR1".
                Version = string.Format("{0} {1}", VersionUtils.GetApplicationVersion(), versionTag);
                Revision = VersionUtils.GetRevision().ToString();
                CopyrightNotice = LocalizableResourcesUI.CopyrightNotice;
                Success = true;
            }

            [DataMember(Name = "displayName")]
            public string DisplayName { get; private set; }

            [DataMember(Name = "properties")]
            public T2 Properties { get; set; }

            [DataMember(Name = "version")]
            public string Version { get; private set; }

            [DataMember(Name = "revision")]
            public string Revision { get; private set; }

            [DataMember(Name = "copyrightNotice")]
            public string CopyrightNotice { get; private set; }

            [DataMember(Name = "propertyMemberNames")]
            public IList<string> PropertyMemberNames
            {
                get { return CodeGenerationUtils.GetDataMemberNames(typeof(T2)); }
                private set { }
            }
        }
    }
}
