/*
 * Answers an execute-SQL request with a fixed result shape: a TableInfo named Table1 and seven
 * FieldInfo entries, each tied to Table1 by name and typed string, int, date, time, timestamp or
 * interval. The private Response turns the field list into an array and marks success.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Services;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class ExecuteSqlCommand : IConnectorCommand
    {
        private readonly ISourceMetadataService metadataService;

        public ExecuteSqlCommand(ISourceMetadataService metadataService)
        {
            this.metadataService = metadataService;
        }
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            TableInfo table = new TableInfo("Table1");

            // The order of these Add calls is the order of the serialized fields array.
            var fields = new List<FieldInfo>();
            fields.Add(new FieldInfo("MyString", "Table1", "string"));
            fields.Add(new FieldInfo("MyMultByteString", "Table1", "string"));
            fields.Add(new FieldInfo("MyInt", "Table1", "int"));
            fields.Add(new FieldInfo("MyDate", "Table1", "date"));
            fields.Add(new FieldInfo("MyTime", "Table1", "time"));
            fields.Add(new FieldInfo("MyTimestamp", "Table1", "timestamp"));
            fields.Add(new FieldInfo("MyInterval", "Table1", "interval"));

            return new Response(table, fields);
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// ToArray makes a new array, so later changes to the source list do not reach the
            /// response. Success is set here because this constructor takes no flag.
            /// </summary>
            public Response(TableInfo table, IEnumerable<FieldInfo> fields)
            {
                Table = table;
                Fields = fields.ToArray();
                Success = true;
            }

            /// <summary>
            /// Table and Fields are internal but are still serialized, because
            /// DataContractSerializer follows DataMember attributes regardless of access level.
            /// </summary>
            [DataMember(Name = "table")]
            internal TableInfo Table { get; set; }
            [DataMember(Name = "fields")]
            internal FieldInfo[] Fields { get; set; }
        }
    }

}
