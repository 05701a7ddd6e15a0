/*
 * Builds the list of select prerequisite properties for a connector from its prerequisite type,
 * using the ConnectorMetadata factories or the caller's custom list.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    public class SelectMetadataPropertiesGenerator
    {
        /// <summary>
        /// Database gives the database property at index 0; Owner gives the owner at index 0;
        /// DatabaseAndOwner gives the database at 0 and the owner at 1; Custom adds
        /// customProperties when it is not null; any other value yields an empty list.
        /// </summary>
        public static IList<Property> CreateProperties(SelectPrerequisiteType selectPrerequisiteType, IList<Property> customProperties = null)
        {
            var properties = new List<Property>();

            if (selectPrerequisiteType == SelectPrerequisiteType.Database)
            {
                properties.Add(ConnectorMetadata.CreateDefaultDatabaseProperty());
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.Owner)
            {
                properties.Add(ConnectorMetadata.CreateDefaultOwnerProperty(0));
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner)
            {
                properties.Add(ConnectorMetadata.CreateDefaultDatabaseProperty());
                properties.Add(ConnectorMetadata.CreateDefaultOwnerProperty());
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.Custom && customProperties != null)
            {
                properties.AddRange(customProperties);
            }

            // Returns a Clone of each property rather than the instances added above.
            return properties.Select(p => p.Clone()).ToList();
        }
    }
}
