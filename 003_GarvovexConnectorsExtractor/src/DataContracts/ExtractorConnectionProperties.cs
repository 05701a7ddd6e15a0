/*
 * Defines the extractor's connection properties, which carry a fixed list of language choices for
 * a select list, and the factory that builds them. CreateFromJson parses the JSON into the
 * extractor type, pulls its values through the base GetValues, and hands them with the encrypted
 * name-value string to CreateFromPropertyMap. CreateFromPropertyMap always builds a fresh instance
 * and lets the base Initialize fill it from the map. So the object returned from JSON is not the
 * parsed one: its language list starts from the constructor's table.
 */
namespace Garvovex.Connectors.Extractor.DataContracts
{
    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Factories;
    using Garvovex.Connectors.SDK.Common.JSON;
    using Garvovex.Connectors.SDK.Common.Services;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization of this class.
    /// </summary>
    [DataContract]
    public class ExtractorConnectionProperties : ConnectionProperties
    {
        public ExtractorConnectionProperties()
        {
            // Set in the constructor, so every instance has the same list, system-default entry
            // first, whether created directly or by the factory.
            this.LanguageSelectlistInputOptions = new NameValuePair[]
                {
                    new NameValuePair("SAP System Default", "system_default"),
                    new NameValuePair("Afrikaans", "a"),
                    new NameValuePair("Arabic", "A"),
                    new NameValuePair("Bulgarian", "W"),
                    new NameValuePair("Catalan", "c"),
                    new NameValuePair("Chinese", "1"),
                    new NameValuePair("Chinese trad.", "M"),
                    new NameValuePair("Croatian", "6"),
                    new NameValuePair("Customer reserve", "Z"),
                    new NameValuePair("Czech", "C"),
                    new NameValuePair("Danish", "K"),
                    new NameValuePair("Dutch", "N"),
                    new NameValuePair("English", "E"),
                    new NameValuePair("Estonian", "9"),
                    new NameValuePair("Finnish", "U"),
                    new NameValuePair("French", "F"),
                    new NameValuePair("German", "D"),
                    new NameValuePair("Greek", "G"),
                    new NameValuePair("Hebrew", "B"),
                    new NameValuePair("Hungarian", "H"),
                    new NameValuePair("Icelandic", "b"),
                    new NameValuePair("Indonesian", "i"),
                    new NameValuePair("Italian", "I"),
                    new NameValuePair("Japanese", "J"),
                    new NameValuePair("Korean", "3"),
                    new NameValuePair("Latvian", "Y"),
                    new NameValuePair("Lithuanian", "X"),
                    new NameValuePair("Malaysian", "7"),
                    new NameValuePair("Norwegian", "O"),
                    new NameValuePair("Polish", "L"),
                    new NameValuePair("Portuguese", "P"),
                    new NameValuePair("Romanian", "4"),
                    new NameValuePair("Russian", "R"),
                    new NameValuePair("Serbian", "0"),
                    new NameValuePair("Serbian (Latin)", "d"),
                    new NameValuePair("Slovakian", "Q"),
                    new NameValuePair("Slovenian", "5"),
                    new NameValuePair("Spanish", "S"),
                    new NameValuePair("Swedish", "V"),
                    new NameValuePair("Thai", "2"),
                    new NameValuePair("Turkish", "T"),
                    new NameValuePair("Ukrainian", "8"),
                };
        }

        /// <summary>
        /// The Name fixes the serialized key, so renaming the property leaves the key unchanged,
        /// but changing Name changes it.
        /// </summary>
        [DataMember(Name = "languageSelectlistInputOptions")]
        public NameValuePair[] LanguageSelectlistInputOptions { get; set; }
    }

    /// <summary>
    /// Overrides both creation paths so the base factory yields this extractor type instead of the
    /// default properties type.
    /// </summary>
    public class ExtractorConnectionPropertiesFactory : DefaultConnectionPropertiesFactory
    {
        /// <summary>
        /// Only forwards the metadata service; all setup logic lives in the base class.
        /// </summary>
        public ExtractorConnectionPropertiesFactory(IConnectorMetadataService connectorMetadataService)
            : base(connectorMetadataService)
        {
        }

        public override ConnectionProperties CreateFromJson(string json, string userId, string credentialsConnectionString)
        {
            // Parsing into the derived type keeps its extra data members; the parsed instance is
            // used only as a value source.
            var properties = JsonUtils.ParseJson<ExtractorConnectionProperties>(json);
            var map = this.GetValues(properties);

            // Routing through CreateFromPropertyMap keeps a single place where the instance is
            // built and initialized.
            return this.CreateFromPropertyMap(map.Values, userId, credentialsConnectionString, map.GetEncryptedNameValuePairsString());
        }

        public override ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
        {
            // A new instance gets the constructor's language list before Initialize applies the
            // map.
            var properties = new ExtractorConnectionProperties();

            this.Initialize(properties, map, userId, credentialsConnectionString, nvpCredentialsString);

            return properties;
        }
    }
}
