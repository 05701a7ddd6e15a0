/*
 * Turns loosely typed request dictionaries into typed parameter objects for owner, table and field
 * metadata lookups. Each Create method copies the keys it knows into properties, then passes every
 * other entry into CustomParameters through SetCustomParameters, which skips a per-class ignore
 * list. CustomParametersDictionary adds typed getters that convert stored objects through ToString
 * and Parse. The second GetFieldMetadataParameters.Create builds a three-key dictionary from table
 * parameters and reuses the first.
 */
using System;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.JSON;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    [Serializable]
    public abstract class MetadataParametersBase
    {
        protected MetadataParametersBase()
        {
            CustomParameters = new CustomParametersDictionary();
        }

        public CustomParametersDictionary CustomParameters { get; private set; }

        /// <summary>
        /// Uses Add, so each object is filled once from its Create method; a second call with
        /// overlapping keys would throw ArgumentException.
        /// </summary>
        protected void SetCustomParameters(IDictionary<string, object> parameters, List<string> ignoreList)
        {
            foreach (var parameter in parameters)
            {
                if (!ignoreList.Contains(parameter.Key))
                {
                    CustomParameters.Add(parameter.Key, parameter.Value);
                }
            }
        }

        /// <summary>
        /// Falls back to the default when the key is missing or its value is null; any other value
        /// goes through ToString, so a boxed 5 becomes "5".
        /// </summary>
        protected static string GetValueAsString(IDictionary<string, object> parameters, string key, string defaultValue)
        {
            if (!parameters.ContainsKey(key) || parameters[key] == null)
            {
                return defaultValue;
            }

            return parameters[key].ToString();
        }
    }

    [Serializable]
    public class CustomParametersDictionary : Dictionary<string, object>
    {
        public CustomParametersDictionary() { }
        /// <summary>
        /// Deserialization constructor that the Serializable Dictionary base needs.
        /// </summary>
        public CustomParametersDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context):base(info,context)
        {}

        /// <summary>
        /// Overloads the base TryGetValue with a string out value; it returns true whenever the key
        /// exists, even if the stored value is null, in which case keyValue is null.
        /// </summary>
        public bool TryGetValue(string key, out string keyValue)
        {
            keyValue = null;
            var result = ContainsKey(key);
            if (result)
            {
                var objectValue = base[key];
                if (objectValue != null)
                {
                    keyValue = objectValue is string
                        ? objectValue as string
                        : objectValue.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// The default applies only to a missing key; a key that is present with a null value
        /// returns null.
        /// </summary>
        public string GetStringValue(string key, string defaultValue = null)
        {
            var result = defaultValue;
            if (ContainsKey(key))
            {
                var raw = base[key];
                result = raw is string ? raw as string : raw != null ? raw.ToString() : null;
            }

            return result;
        }

        /// <summary>
        /// Non-bool values go through bool.Parse of their text, so "true" or "False" work in any
        /// case, while "1" or "yes" throw FormatException.
        /// </summary>
        public bool GetBooleanValue(string key, bool defaultValue = false)
        {
            var result = defaultValue;
            if (ContainsKey(key))
            {
                if (!(base[key] is bool))
                {
                    result = bool.Parse(base[key].ToString());
                }
                else
                {
                    result = (bool) base[key];
                }
            }
            return result;
        }

        /// <summary>
        /// Non-int values are parsed from their text: a boxed long 42 becomes 42, while "4.2"
        /// throws FormatException and values beyond int range throw OverflowException.
        /// </summary>
        public int GetIntValue(string key, int defaultValue = 0)
        {
            var result = defaultValue;
            if (ContainsKey(key))
            {
                if (!(base[key] is int))
                {
                    result = int.Parse(base[key].ToString());
                }
                else
                {
                    result = (int)base[key];
                }
            }

            return result;
        }
    }

    public class GetOwnerMetadataParameters : MetadataParametersBase
    {
        /// <summary>
        /// The name of the container in which the owner resides (e.g. the database name in which a table resides.  Some sources may not have 
        /// explicit container names and will use implicit container names (e.g. local machine?).
        /// </summary>
        public string ContainerName { get; set; }

        /// <summary>
        /// Only "database" is ignored, so every other key, including "owner", lands in
        /// CustomParameters.
        /// </summary>
        public static GetOwnerMetadataParameters Create(IDictionary<string, object> parameters)
        {
            var result = new GetOwnerMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null),
            };

            result.SetCustomParameters(parameters, new List<string>(new[] { "database" }));

            return result;
        }
    }

    /// <summary>
    /// Contains information about a table or file name, among other things, that is provided to IMetadataService.GetTableMetadata.
    /// </summary>
    [Serializable]
    public class GetTableMetadataParameters : MetadataParametersBase
    {
        public string ContainerName { get; set; }
        public string OwnerName { get; set; }

        public List<Property> SelectProperties { get; set; }

        /// <summary>
        /// SelectProperties is stored as passed and stays null if none are given.
        /// </summary>
        public static GetTableMetadataParameters Create(IDictionary<string, object> parameters, List<Property> selectProperties = null)
        {
            var result = new GetTableMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null),
                OwnerName = GetValueAsString(parameters, "owner", null),
                SelectProperties = selectProperties,
            };

            result.SetCustomParameters(parameters, new List<string>(new[] { "database", "owner" }));

            return result;
        }
    }

    /// <summary>
    /// Contains information about fields in a single table, which is provided to IMetadataService.GetFieldMetadata.
    /// </summary>
    public class GetFieldMetadataParameters : MetadataParametersBase
    {
        public string ContainerName { get; set; }
        public string OwnerName { get; set; }
        public string TableName { get; set; }
        public string TableKey { get; set; }

        public List<string> TableQualifiers { get; set; }

        public List<Property> TableProperties { get; set; }

        public List<Property> SelectProperties { get; set; }

        /// <summary>
        /// Table name and key default to empty strings rather than null. Qualifiers and table
        /// properties are parsed as JSON from the value's text, and a missing key gives an empty
        /// list. Only database, owner and table are ignored, so tableKey, tableQualifiers and
        /// tableProperties are also kept in CustomParameters.
        /// </summary>
        public static GetFieldMetadataParameters Create(IDictionary<string, object> parameters, List<Property> selectProperties = null)
        {
            var result = new GetFieldMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null),
                OwnerName = GetValueAsString(parameters, "owner", null),
                TableName = GetValueAsString(parameters, "table", string.Empty),
                TableKey = GetValueAsString(parameters, "tableKey", string.Empty),
                TableQualifiers = parameters.ContainsKey("tableQualifiers") && parameters["tableQualifiers"] != null
                    ? JsonUtils.ParseJson<List<string>>(parameters["tableQualifiers"].ToString())
                    : new List<string>(),
                TableProperties = parameters.ContainsKey("tableProperties") && parameters["tableProperties"] != null
                    ? JsonUtils.ParseJson<List<Property>>(parameters["tableProperties"].ToString())
                    : new List<Property>(),
                SelectProperties = selectProperties
            };

            result.SetCustomParameters(parameters, new List<string>(new[] { "database", "owner", "table" }));

            return result;
        }

        /// <summary>
        /// A null container or owner from the table parameters becomes a null property, because
        /// GetValueAsString returns the null default; TableKey ends up empty and both lists empty.
        /// </summary>
        public static GetFieldMetadataParameters Create(string tableName, GetTableMetadataParameters tableParameters)
        {
            return Create(new Dictionary<string, object>
            {
                { "database", tableParameters.ContainerName },
                { "owner", tableParameters.OwnerName },
                { "table", tableName }
            }, tableParameters.SelectProperties);
        }
    }
}
