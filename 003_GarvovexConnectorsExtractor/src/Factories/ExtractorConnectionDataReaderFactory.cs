/*
 * Supplies the extractor's data readers and its default table query: Create wraps a source
 * connection and query descriptor in an ExtractorConnectorDataReader, and
 * GetDefaultQueryDescriptor turns a table's metadata into a single-table SELECT descriptor.
 */
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Extractor.Factories
{
    public class ExtractorConnectionDataReaderFactory : IConnectorSourceDataReaderFactory
    {
        public IConnectorSourceDataReader Create(ISourceConnection sourceConnection,
            SourceQueryDescriptor sourceQueryDescriptor, IEnumerable<Property> selectProperties = null)
        {
            return new ExtractorConnectorDataReader(sourceConnection, sourceQueryDescriptor);
        }

        public SourceQueryDescriptor GetDefaultQueryDescriptor(ICommandContext commandContext, TableInfo tableInfo, SourceInfoMetadata sourceInfoMetadata,
            GetFieldMetadataParameters parameters)
        {
            var query = "SELECT ";
            // Field names go in as they are, in array order, with a separator only between
            // neighbours: fields Id and Name of table Orders give "SELECT Id, Name FROM Orders".
            for (int i=0;i<tableInfo.Fields.Length;i++)
            {
                query += tableInfo.Fields[i].Name;
                if (i < tableInfo.Fields.Length - 1)
                {
                    query += ", ";
                }
            }

            query = query + " FROM " + tableInfo.TableName;

            // The descriptor carries the same table name, fields and qualifiers that the query
            // text was built from.
            return SourceQueryDescriptor.CreateSingleTableDescriptor(query, tableInfo.TableName, tableInfo.Fields, tableInfo.TableQualifiers, null, false, false);
        }
    }
}
