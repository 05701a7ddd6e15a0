/*
 * Finds the serialized name of the collection property that holds source configurations on a model
 * type.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class PropertyMetadataUtils
    {
        /// <summary>
        /// Has some additional logic for older datasources that do not have the sourceCollectionIdentifier attribute set
        /// and are using their own IDatasource interface implmentation
        /// </summary>
        /// <param name="modelType"></param>
        public static string GetSourceConfigurationCollectionPropertyName(Type modelType)
        {
            var datasourcePropertyName = string.Empty;

            // DeclaredOnly leaves out properties inherited from base types.
            using (var providerEnumerator = modelType.GetProperties(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance).AsEnumerable().GetEnumerator())
            {
                while (providerEnumerator.MoveNext())
                {
                    var propInfo = providerEnumerator.Current;

                    var sourceDataMember = propInfo.GetCustomAttributes(typeof(DataMemberAttribute), false);

                    if (sourceDataMember.Length == 0)
                    {
                        // A property that has the collection attribute but no DataMember is
                        // skipped.
                        continue;
                    }

                    var metadataName = propInfo.GetCustomAttributes(typeof(SourceConfigurationIdentifierCollectionAttribute), false);

                    if (metadataName.Length != 0)
                    {
                        // This is the name from the DataMember attribute, not the C# property
                        // name.
                        datasourcePropertyName = (sourceDataMember[0] as DataMemberAttribute).Name;
                        break;
                    }
                    
                }
            }

            return datasourcePropertyName;
        }

    }
}
