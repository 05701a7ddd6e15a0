/*
 * Serializable pair of a filter type and a filter clause, written as filterType and filterClause.
 * The clause defaults to an empty string when the constructor is given only a type.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableFilterInfo
    {
        public TableFilterInfo(FilterType filterType, string filterClause = "")
        {
            this.FilterType = filterType;
            this.FilterClause = filterClause;
        }

        [DataMember(Name = "filterType")]
        public FilterType FilterType { get; set; }

        [DataMember(Name = "filterClause")]
        public string FilterClause { get; set; }
    }
}
