/*
 * Reads feature flags from the JSON text in EngineCallContext.FeatureFlags and gives a three-way
 * answer. The result is null when flags are unavailable or unreadable, false when the flag is
 * absent, and the flag's value when it is present. Two helpers pick the first "DC_" metadata tag
 * as a flag name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxroRa.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// FeatureFlagsResolver class
    /// </summary>
    public static class FeatureFlagsResolver
    {
        /// <summary>
        /// Get Feature Flag from Engine Call Context 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="featureName"></param>
        /// <returns>bool value</returns>
        public static bool? HasFeatureFlag(this EngineCallContext context, string featureName)
        {
            // "NA" and "NotInitialised" are treated like empty text: the flags are seen as
            // unavailable.
            if (string.IsNullOrEmpty(context.FeatureFlags) || new List<string> { "NA", "NotInitialised" }.Contains(context.FeatureFlags))
            {
                return null;
            }
            
            try
            {
                // A JSON null text deserializes to a null dictionary, which is treated as flags
                // never supplied, so the answer is null.
                var dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(context.FeatureFlags);
                if (dictionary == null)
                {
                    return null;
                }
                
                if (!dictionary.ContainsKey(featureName))
                {
                    // A flag that is missing from valid JSON gives false, which is not the same as
                    // the null for unavailable flags.
                    return false;
                }

                if (dictionary[featureName] is bool)
                {
                    return (bool)dictionary[featureName];
                }

                if (dictionary[featureName] is string val)
                {
                    // bool.TryParse ignores case, so "true" and "True" both work. Text such as
                    // "yes", or a number such as 1, falls through to null.
                    if (bool.TryParse(val, out var flag))
                    {
                        return flag;
                    }
                }
            }
            catch (JsonException e)
            {
                // Malformed JSON is logged and reported as unavailable rather than thrown.
                IxroRa.Qvx.QvxLibrary.Logging.QvxLogger.Error("Unable to deserialize the Feature flags object..", e);
                return null;
            }
           
            return null;
        }

        public static string GetFeatureFlagName(this DataContracts.Property property)
        {
            if (property == null)
            {
                return null;
            }

            // Returns the first matching tag, or null if there is none.
            return property.GetMetadatagNamesStartsWith("DC_").FirstOrDefault();
        }

        /// <summary>
        /// For example, the tag "x,DC_Foo,DC_Bar" gives "DC_Foo", and the match ignores case. A
        /// blank tag gives an empty string, while no match gives null.
        /// </summary>
        public static string GetFeatureFlagName(this DataContracts.NameValuePair option) => string.IsNullOrWhiteSpace(option.MetadataTag)
                ? string.Empty
                : option.MetadataTag.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(tag => tag.StartsWith("DC_", StringComparison.InvariantCultureIgnoreCase));
    }
}
