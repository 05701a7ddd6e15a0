using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// This class represents a connector manifest.
    /// </summary>
    [DataContract]
    public class SourceConfiguration
    {
        /// <summary>
        /// Read-only field holding the collection built in the constructor; PropertiesList exposes
        /// it without a setter, so callers change its contents but never swap the instance.
        /// </summary>
        private readonly ICollection<Property> propertiesList;
        
        /// <summary>
        /// Always starts empty; entries are added through TypeMapping, which hands out this same
        /// dictionary.
        /// </summary>
        private readonly IDictionary<string, TypeMappingInfo> typeMappingDictionary;

        /// <summary>
        /// The properties argument must not be null, because the Collection wrapper built below
        /// rejects a null list.
        /// </summary>
        public SourceConfiguration(string id, string displayName, SelectPrerequisiteType selectPrerequisiteType, bool allowSelectEdit, 
            IList<Property> properties, bool deferTableDescriptionLoad = false, IList<NameValuePair> selectCtrlOptions = null, string connectorTag = null)
        {
            Id = id;
            DisplayName = displayName;
            ConnectorTag = connectorTag;
            SelectPrerequisiteType = selectPrerequisiteType;
            AllowSelectEdit = allowSelectEdit;
            DeferTableDescriptionLoad = deferTableDescriptionLoad;

            // Collection<T> wraps the given list instead of copying it, so later adds or removes
            // on either the caller's list or PropertiesList show up in both.
            propertiesList = new Collection<Property>(properties);
            typeMappingDictionary = new Dictionary<string, TypeMappingInfo>();
            // Null is kept as is, so readers of SelectControlOptions must allow for a missing
            // list.
            SelectControlOptions = selectCtrlOptions;         
        }

        /// <summary>
        /// Gets or sets the connector (parameter dependent) unique identifier as a string.
        /// </summary>
        /// <value>
        /// The connector (parameter dependent) unique identifier.
        /// </value>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the connector friendly name.
        /// </summary>
        /// <value>
        /// The connector name.
        /// </value>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the connector tag.
        /// </summary>
        /// <value>
        /// The connector tag which will be used as a prefix as part of script generation
        /// </value>
        [DataMember(Name = "connectorTag")]
        public string ConnectorTag { get; set; }

        /// <summary>
        /// Defines how many properties in Select stage should be filled in order for being able to Select tables.
        /// </summary>
        /// <value>
        /// Can be None, One or All
        /// </value>
        [DataMember(Name = "selectPrerequisiteType")]
        public SelectPrerequisiteType SelectPrerequisiteType { get; set; }

        /// <summary>
        /// Indicates if the user can use the Select stage to edit properties that are already filled in.
        /// If false, once all properties are filled in, the connector will jump to the Select stage automatically.
        /// </summary>
        /// <value>
        /// If true the user can go back in the wizard to the Select stage.
        /// </value>
        [DataMember(Name = "allowSelectEdit")]
        public bool AllowSelectEdit { get; set; }

        /// <summary>
        /// If true, the connector will not attempt to load the content of table and field descriptions
        /// until a specific search is performed. This allows connectors with very large tables and
        /// table/field descriptions to connect faster. Client applications should perform a lazy load
        /// of all table/field descriptions if this is specified.  
        /// </summary>
        /// <value>
        ///   <c>true</c> if [defer table description load]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "deferTableDescriptionLoad")]
        public bool DeferTableDescriptionLoad { get; set; }

        /// <summary>
        /// Typically _Database or _DB, but any name can be used as a custom name for the Database text box in GarvovexSense UI.
        /// </summary>
        [DataMember(Name = "databaseTitle")]
        public string DatabaseTitle { get; set; }

        /// <summary>
        /// The hint text in the Database text box.
        /// </summary>
        [DataMember(Name = "databasePlaceholder")]
        public string DatabasePlaceholder { get; set; }

        /// <summary>
        /// Gets or sets the display name of the owner field title.
        /// </summary>
        /// <value>
        /// The owner title.
        /// </value>
        [DataMember(Name = "ownerTitle")]
        public string OwnerTitle { get; set; }

        /// <summary>
        /// Gets or sets the display text for the owner field input value.
        /// </summary>
        /// <value>
        /// The owner placeholder.
        /// </value>
        [DataMember(Name = "ownerPlaceholder")]
        public string OwnerPlaceholder { get; set; }

        /// <summary>
        /// List of properties that must be set in order to "jump to Select stage automatically" 
        /// (only if allowSelectEdit = false).
        /// If set, this will not take into account the SelectPrerequisiteType property.
        /// </summary>
        [DataMember(Name = "requiredSelectProperties")]
        public IList<Property> RequiredSelectProperties { get; set; }

        /// <summary>
        /// List of items that will be displayed in the Select control:
        /// Beside this options, the control will simultaneously display all the tables retrieved from GetMetadata.
        /// </summary>
        [DataMember(Name = "selectControlOptions")]
        public IList<NameValuePair> SelectControlOptions { get; set; }

        /// <summary>
        /// Gets the properties list.
        /// </summary>
        /// <value>
        /// The properties list.
        /// </value>
        [DataMember(Name = "propertiesList")]
        public ICollection<Property> PropertiesList => propertiesList;

        /// <summary>
        /// Custom type mapping information is placed here so the engine will associated the correct class/function to handle the column data type.
        /// </summary>
        /// <value>
        /// A lookup collection of type mapping information.
        /// </value>
        [DataMember(Name = "typeMapping")]
        public IDictionary<string, TypeMappingInfo> TypeMapping => typeMappingDictionary;

        /// <summary>
        /// Not set by the constructor, so this stays null until a connector assigns it.
        /// </summary>
        [DataMember(Name = "selectScriptCommands")]
        public List<CommandInfo> SelectScriptCommands { get; set; }

        /// <summary>
        /// Gets or sets custom matadata object that will be used by the connector.
        /// </summary>
        [DataMember(Name = "customMetadata")]
        public string CustomMetadata { get; set; }
    }
}
