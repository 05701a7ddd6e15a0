/*
 * Loads connector metadata from an XML resource embedded in the assembly defining the model type;
 * xmlNamespacePath must be the full manifest resource name.
 */
using System;
using System.Reflection;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
	public static class TemplateUtils
	{
		public static ConnectorMetadata CreateConnectorMetadata(string xmlNamespacePath, Type connectorModelType)
		{
			return ConnectorMetadataFactory.Create(Assembly.GetAssembly(connectorModelType).GetManifestResourceStream(xmlNamespacePath));
		}
    }
}
