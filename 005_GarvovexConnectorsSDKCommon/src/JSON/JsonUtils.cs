/*
 * JSON helpers: two extension methods read and write data-contract types with
 * DataContractJsonSerializer using one fixed date format, and a Json.NET reader flattens a
 * name/value array into a dictionary.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public static class JsonUtils
    {   public static T ParseJson<T>(this string json)
        {
            try
            {
                // Any failure, including null input or malformed JSON, is rethrown as
                // JsonParserException with the original as inner exception.
                var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ssZ") });
                return (T)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            }
            catch (Exception ex)
            {
                throw new JsonParserException("Invalid json data", ex);
            }
        }

        public static string ToJson(this object data)
        {
            // Unlike ParseJson, nothing is wrapped here; null data throws from GetType.
            var serializer = new DataContractJsonSerializer(data.GetType(), new DataContractJsonSerializerSettings() { DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ssZ") });
            var stream = new MemoryStream();
            serializer.WriteObject(stream, data);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static Dictionary<string, string> GetPropertyMap(string json)
        {
            var properties = new Dictionary<string,string>();
            // A top-level value that is not an array, such as an object, yields an empty map;
            // elements are read by "name" and "value", and a repeated name keeps its last value.
            var array = JsonConvert.DeserializeObject(json) as JArray;
            if (array == null)
                return properties;
            foreach (var jp in array)
                properties[jp["name"].ToString()] = jp["value"].ToString();

            return properties;
        }
    }
}
