/*
 * Defines the data contracts a connector exchanges through DataContract serialization, each member
 * mapped to a camelCase wire name. They cover how tables are loaded and selected, data source
 * identity and status, nested query-builder trees, key-based table relationships, property-update
 * messages and script-generation selections. Several constructors wrap plain string lists in
 * FieldNameAttr objects. The result is a list of objects serialized as {"name": ...} rather than
 * bare strings. Static factories pick the concrete subclass for property updates and
 * relationships, and KnownType attributes on the base types let the serializer accept those
 * subclasses where the base type is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableLoadProperties
    {
        public TableLoadProperties()
        {
            // A TableLoadProperties built through this constructor starts with a filter of type
            // None and an empty expression, so FilterInfo is not null until someone sets it.
            FilterInfo = new TableFilterInfo(FilterType.None, "");
        }

        [DataMember(Name = "filterInfo")]
        public TableFilterInfo FilterInfo { get; set; }
    }

    [Serializable]
    [DataContract]
    [System.Diagnostics.DebuggerDisplay("MinLength:{MinLength} MaxLength:{MaxLength} Pattern:{Pattern} Placeholder:{Placeholder}")]
    public class ValidationRules
    {
        /// <summary>
        /// The -1 defaults lie outside any real length, so an unset bound stays distinct from a
        /// bound of 0.
        /// </summary>
        public ValidationRules()
        {
            MaxLength = -1;
            MinLength = -1;
            Pattern = "";
            Placeholder = "";
            SpacesOnly = false;
        }
        [DataMember(Name = "spacesOnly")]
        public bool SpacesOnly { get; set; }

        [DataMember(Name = "maxLength")]
        public int MaxLength { get; set; }

        [DataMember(Name = "minLength")]
        public int MinLength { get; set; }

        [DataMember(Name = "pattern")]
        public string Pattern { get; set; }
        [DataMember(Name = "placeholder")]
        public string Placeholder { get; set; }
    }

    /// <summary>
    /// Has no constructor, so every string starts null and Type starts at the enum's zero value
    /// until assigned.
    /// </summary>
    [DataContract]
    public class AttributeConditionMetadata
    {
        [DataMember(Name = "attributeName")]
        public string AttributeName { get; set; }
        [DataMember(Name = "type")]
        public AttributeConditionType Type { get; set; }
        [DataMember(Name = "propertyName")]
        public string PropertyName { get; set; }
        [DataMember(Name = "propertyValue")]
        public string PropertyValue { get; set; }
        [DataMember(Name = "context")]
        public string Context { get; set; }
    }

    /// <summary>
    /// Wraps one string so it serializes as an object under the "reference" key instead of as a
    /// bare value.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectionRefAttr
    {
        public ConnectionRefAttr(string value)
        {
            Value = value;
        }
        [DataMember(Name = "reference")]
        public string Value { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FieldNameAttr
    {
        /// <summary>
        /// Each field name becomes its own object under the "name" key; the list-taking
        /// constructors in this file build these one per entry.
        /// </summary>
        public FieldNameAttr(string value)
        {
            Value = value;
        }
        [DataMember(Name = "name")]
        public string Value { get; set; }
    }

    [Serializable]
    [DataContract]
    public class SelectDescriptorAttr
    {
        /// <summary>
        /// This overload leaves DroppedFields null.
        /// </summary>
        public SelectDescriptorAttr(string selectStatement)
        {
            SelectContent = selectStatement;
        }

        /// <summary>
        /// The list is always created here, even for null input. For example, ("SELECT a",
        /// ["x","y"]) yields two FieldNameAttr entries, x and y, while a null list yields an empty
        /// DroppedFields.
        /// </summary>
        public SelectDescriptorAttr(string statement, IList<string> droppedFields)
        {
            SelectContent = statement;
            DroppedFields = new List<FieldNameAttr>();
            if (droppedFields != null)
                foreach (string fieldName in droppedFields)
                    DroppedFields.Add(new FieldNameAttr(fieldName));
        }

        [DataMember(Name = "content")]
        public string SelectContent { get; set; }

        [DataMember(Name = "fieldDrops")]
        public IList<FieldNameAttr> DroppedFields { get; set; }
    }

    [Serializable]
    [DataContract]
    public class LoadDescriptorAttr
    {
        /// <summary>
        /// Unlike SelectDescriptorAttr, Fields stays null when fields is null, and an empty input
        /// list gives an empty list. Callers can therefore tell "no list given" apart from "empty
        /// list".
        /// </summary>
        public LoadDescriptorAttr(string prefix, string fromClause, string table, IList<string> fields)
        {
            Prefix = prefix;
            FromClause = fromClause;
            TableName = table;
            if (fields != null)
            {
                Fields = new List<FieldNameAttr>();

                foreach (string fieldName in fields)
                    Fields.Add(new FieldNameAttr(fieldName));
            }
        }

        [DataMember(Name = "fieldLoads")]
        public IList<FieldNameAttr> Fields { get; set; }
        [DataMember(Name = "tableName")]
        public string TableName { get; set; }
        [DataMember(Name = "fromClause")]
        public string FromClause { get; set; }
        [DataMember(Name = "prefix")]
        public string Prefix { get; set; }
    }

    [Serializable]
    [DataContract]
    public class RawTableAttr
    {
        /// <summary>
        /// Leaves Fields null, which per the comment on Fields means all fields are selected.
        /// </summary>
        public RawTableAttr(string table)
        {
            Table = table;
        }
        /// <summary>
        /// A null fields argument keeps Fields null (all fields). Any non-null list, even an empty
        /// one, becomes an explicit selection of exactly those names.
        /// </summary>
        public RawTableAttr(string table, IList<string> fields)
        {
            Table = table;
            if (fields != null)
            {
                Fields = new List<FieldNameAttr>();
                foreach (string fieldName in fields)
                    Fields.Add(new FieldNameAttr(fieldName));
            }
        }

        [DataMember(Name = "dataFields")]
        public IList<FieldNameAttr> Fields { get; set; }   // null implies all are selected
        [DataMember(Name = "name")]
        public string Table { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DataSourceDescriptor
    {
        /// <summary>
        /// Lists are stored by reference and are neither copied nor wrapped, so later changes a
        /// caller makes to dataFields or droppedFields show through this descriptor.
        /// </summary>
        public DataSourceDescriptor(string schemaName, string id, string tableName,
            string connectionRef, string selectStatement, IList<string> dataFields,
            IList<string> droppedFields)
        {
            SchemaName = schemaName;
            Id = id;
            TableName = tableName;
            ConnectionRef = connectionRef;
            SelectContent = selectStatement;
            DroppedFields = droppedFields;
            DataFields = dataFields;
        }

        /// <summary>
        /// Has no DataMember attribute, so it is left out of the data contract and exists only in
        /// memory.
        /// </summary>
        public string Key { get; set; }

        [DataMember(Name = "schemaName")]
        public string SchemaName { get; set; }
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "name")]
        public string TableName { get; set; }
        [DataMember(Name = "connectionRef")]
        public string ConnectionRef { get; set; }
        [DataMember(Name = "fieldDrops")]
        public IList<string> DroppedFields { get; set; }
        [DataMember(Name = "selectStatement")]
        public string SelectContent { get; set; }
        [DataMember(Name = "dataFields")]
        public IList<string> DataFields { get; set; }
    }

    /// <summary>
    /// Defines properties that the SDK uses to connect with the data source
    /// </summary>
    [DataContract]
    public class DataSourceInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DataSourceInfo(string dataSourceId, string dataSourceName, string provider, string providerName, string dataSourcePropertyName)
        {
            // All identity properties have internal setters, so code outside this assembly can set
            // them only through this constructor.
            DataSourceId = dataSourceId;
            DataSourceName = dataSourceName;
            Provider = provider;
            ProviderName = providerName;
            DataSourcePropertyName = dataSourcePropertyName;
            // Capabilities starts empty so callers can add capability strings in place;
            // DataLoadUrlOverride is left null unless set.
            Capabilities = new List<string>();
        }
        /// <summary>
        /// Id of the data source configuration. The value should be unique for different types of data source. This is also used for identifying connection to this type of data source.
        /// </summary>
        [DataMember(Name = "dataSourceId")]
        public string DataSourceId { get; internal set; }
        /// <summary>
        /// User friendly name for the data source configuration. This name will be part of this connectors identifier.
        /// </summary>
        [DataMember(Name = "dataSourceName")]
        public string DataSourceName { get; internal set; }
        /// <summary>
        /// Provider name for that data source.
        /// </summary>
        [DataMember(Name = "provider")]
        public string Provider { get; internal set; }
        /// <summary>
        /// User friendly provider name that will be shown  when this connector is listed in UI. 
        /// </summary>
        [DataMember(Name = "providerName")]
        public string ProviderName { get; internal set; }
        /// <summary>
        /// Name of the property to use as data source. This property will be named and its value will be set to Common.QEConnector in conection string.
        /// </summary>
        [DataMember(Name = "dataSourcePropertyName")]
        public string DataSourcePropertyName { get; internal set; }

        /// <summary>
        /// List of which capabilities your connector has (Be aware that it is case sensitive, make sure to use the exact string from the SDK)
        /// </summary>
        [DataMember(Name = "capabilities")]
        public List<string> Capabilities { get; internal set; }

        /// <summary>
        /// Overriding the set endpoint when reloading from QMC or similar (Don't set this like a constant - create a new one every time)
        /// </summary>
        [DataMember(Name = "dataLoadUrlOverride")]
        public string DataLoadUrlOverride { get; set; }
    }

    /// <summary>
    /// Pairs a data source id with a disabled flag; the constructor's optional argument makes a new
    /// status enabled (false) by default.
    /// </summary>
    [DataContract]
    public class DataSourceStatusInfo
    {
        /// <summary>
        /// Id of the data source connection
        /// </summary>
        [DataMember(Name = "dataSourceId")]
        public string DataSourceId { get; internal set; }

        [DataMember(Name = "disabled")]
        public bool Disabled { get; internal set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <param name="disabled"></param>
        public DataSourceStatusInfo(string dataSourceId, bool disabled= false)
        {
            DataSourceId = dataSourceId;
            Disabled = disabled;
        }
    }

    /// <summary>
    /// This class provides metadata about a selected table or query to script generator clients.
    /// </summary>
    public class GenerateScriptSelectionInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GenerateScriptSelectionInfo(TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo)
        {
            // Both references are stored as given and have private setters, so the pair is fixed
            // once constructed.
            this.TableInfo = tableInfo;
            this.SelectedFieldsInfo = selectedFieldsInfo;
        }

        /// <summary>
        /// Metadata about the original selected table or query.
        /// </summary>
        public TableInfo TableInfo { get; private set; }

        /// <summary>
        /// Metadata about the field, after the user has made adjustments and selected apply.
        /// </summary>
        public SelectedFieldsInfo SelectedFieldsInfo { get; private set; }
    }

    /// <summary>
    /// Each method chooses the concrete update subclass and, where the attribute is fixed, its
    /// name. Code outside this assembly cannot subclass PropertyUpdateInfo, because its only
    /// constructor is internal, so these types and factories are the available shapes. Results are
    /// typed as the base class; reading Value or Items requires a cast.
    /// </summary>
    public static class PropertyUpdateInfoFactory
    {
        public static PropertyUpdateInfo CreateBooleanAttributeUpdate(string targetPropertyName, string attribute, bool value, object customData=null)
        {
            return new BooleanAttributePropertyUpdateInfo(targetPropertyName, attribute, value, customData);
        }

        public static PropertyUpdateInfo CreateStringAttributeUpdate(string targetPropertyName, string attribute, string value, object customData=null)
        {
            return new StringAttributePropertyUpdateInfo(targetPropertyName, attribute, value, customData);
        }

        /// <summary>
        /// Shorthand for a string update whose attribute is "value". For example, ("host", "abc")
        /// yields Name "host", Attribute "value", Value "abc".
        /// </summary>
        public static PropertyUpdateInfo CreateValueUpdate(string targetPropertyName, string value, object customData=null)
        {
            return new StringAttributePropertyUpdateInfo(targetPropertyName, "value", value, customData);
        }

        /// <summary>
        /// Always targets the "items" attribute, and stores the given list by reference.
        /// </summary>
        public static PropertyUpdateInfo CreateSelectListUpdate(string targetPropertyName, List<NameValuePair> items, object customData=null)
        {
            return new SelectListPropertyUpdateInfo(targetPropertyName, "items", items, customData);
        }
    }

    [Serializable]
    [DataContract]
    public class BooleanAttributePropertyUpdateInfo : PropertyUpdateInfo
    {
        /// <summary>
        /// Name, attribute and custom data go to the base constructor; only the boolean payload is
        /// held here.
        /// </summary>
        public BooleanAttributePropertyUpdateInfo(string name, string attribute, bool value, object customData=null) : base(name, attribute, customData)
        {
            Value = value;
        }
        [DataMember(Name = "value")]
        public bool Value { get; set; }
    }

    [Serializable]
    [DataContract]
    public class StringAttributePropertyUpdateInfo : PropertyUpdateInfo
    {
        /// <summary>
        /// Value has a private setter, so the string payload cannot change after construction.
        /// </summary>
        public StringAttributePropertyUpdateInfo(string name, string attribute, string value, object customData=null) : base(name, attribute, customData)
        {
            Value = value;
        }
        [DataMember(Name = "value")]
        public string Value { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class SelectListPropertyUpdateInfo : PropertyUpdateInfo
    {
        /// <summary>
        /// The List argument is stored as an IList reference; later changes to the caller's list
        /// appear in Items.
        /// </summary>
        public SelectListPropertyUpdateInfo(string name, string attribute, List<NameValuePair> items, object customData=null) : base(name, attribute, customData)
        {
            Items = items;
        }
        [DataMember(Name = "items")]
        public IList<NameValuePair> Items { get; set; }
    }

    /// <summary>
    /// The KnownType attributes let a data contract serializer handle the three subclasses wherever
    /// a PropertyUpdateInfo is declared. Without them, serializing a subclass instance through a
    /// base-typed member would fail.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(BooleanAttributePropertyUpdateInfo))]
    [KnownType(typeof(StringAttributePropertyUpdateInfo))]
    [KnownType(typeof(SelectListPropertyUpdateInfo))]
    public class PropertyUpdateInfo
    {
        /// <summary>
        /// Internal, so only this assembly can create or derive from the base type. CustomData
        /// defaults to null.
        /// </summary>
        internal PropertyUpdateInfo(string name, string attribute, object customData=null)
        {
            Name = name;
            Attribute = attribute;
            CustomData = customData;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }
        [DataMember(Name = "attribute")]
        public string Attribute { get; private set; }
        [DataMember(Name = "customData")]
        public object CustomData { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class QueryBuilderInfo
    {
        /// <summary>
        /// Qualifiers, fields and nested tables start as empty lists. TableName and
        /// IncludePrecedingLoad have private setters and are left null and false, and
        /// LoadProperties is left null.
        /// </summary>
        public QueryBuilderInfo()
        {
            TableQualifiers = new List<string>();
            Fields = new List<QueryField>();
            NestedTables = new List<QueryBuilderInfo>();
        }

        [DataMember(Name = "tableKey")]
        public string TableKey { get; set; }

        /// <summary>
        /// Multiple qualifiers can be used to group database tables together
        /// </summary>
        [DataMember(Name="tableQualifiers")]
        public IList<string> TableQualifiers { get; private set; }
        /// <summary>
        /// Marked NonSerialized so runtime serialization skips the backing field. The contract
        /// exposes the collection through PropertiesList instead.
        /// </summary>
        [NonSerialized]
        private ICollection<Property> propertiesList;

        /// <summary>
        /// Name of table/view/table-function to load data from
        /// </summary>
        [DataMember(Name="tableName")]
        public string TableName { get; private set; }

        [DataMember(Name="propertiesList")]
        public ICollection<Property> PropertiesList
        {
            // Creates an ObservableCollection on first access, so the getter never returns null
            // and callers can add properties directly.
            get
            {
                if (propertiesList == null)
                    propertiesList = new ObservableCollection<Property>();
                return propertiesList;
            }
        }

        [DataMember(Name="fields")]
        public IList<QueryField> Fields { get; private set;} // null implies all fields are included

        [DataMember(Name="loadProperties")]
        public TableLoadProperties LoadProperties { get; set; }

        [DataMember(Name = "includePrecedingLoad")]
        public bool IncludePrecedingLoad { get; private set; }

        [DataMember(Name="nestedTables")]
        public IList<QueryBuilderInfo> NestedTables { get; private set; }

        /// <summary>
        /// True only when the list exists and holds at least one entry, so a freshly constructed
        /// instance (empty list) reports false.
        /// </summary>
        public bool HasNestedTables
        {
            get { return NestedTables != null && NestedTables.Count > 0; }
        }
    }

    [Serializable]
    [DataContract]
    public class QueryField
    {
        /// <summary>
        /// For example, QueryField("Order Date") gives IdentifierName "Order Date" and AliasName
        /// "". A whitespace-only identifier such as "  " also falls back to the display name. A
        /// whitespace alias is kept as given; only null is replaced.
        /// </summary>
        public QueryField(string displayName, string identifierName = null, string aliasName = null)
        {
            DisplayName = displayName;
            // if identifierName is not provided use displayName reduces overloads
            IdentifierName = !string.IsNullOrWhiteSpace(identifierName) ? identifierName : displayName;
            // alias can be null
            AliasName = aliasName != null ? aliasName : string.Empty;
        }

        /// <summary>
        /// Raw name from database to display to end user when custom properties are provided (required)
        /// </summary>
        [DataMember(Name="displayName")]
        public string DisplayName { get; private set; }
        /// <summary>
        /// Field Name converted to comply with Garvovex field name requirements (optional)
        /// </summary>
        [DataMember(Name="identifierName")]
        public string IdentifierName { get; private set; }
        /// <summary>
        /// Alternative field name to use in place of Identifier name (optional)
        /// </summary>
        [DataMember(Name="aliasName")]
        public string AliasName { get; private set; }
    }

    /// <summary>
    /// Plain holder with no data contract attributes; both names start null.
    /// </summary>
    public class FieldReference
    {
        public string Name { get; set; }
        public string FullName { get; set; }

        public FieldReference()
        {
        }
    }

    [DataContract]
    public class RadioOptionsList
    {
        /// <summary>
        /// Options starts empty and has a private setter, so options are added to this list in
        /// place.
        /// </summary>
        public RadioOptionsList()
        {
            Options = new List<RadioOption>();
        }

        [DataMember(Name = "options")]
        public List<RadioOption> Options { get; private set; }
    }

    [DataContract]
    public class RadioOption
    {
        /// <summary>
        /// Each option starts with an empty Properties list that callers fill in place.
        /// </summary>
        public RadioOption(string key, string displayName, string description)
        {
            Key = key;
            DisplayName = displayName;
            Description = description;
            Properties = new List<Property>();
        }

        [DataMember(Name = "key")]
        public string Key { get; private set; }
        [DataMember(Name = "displayName")]
        public string DisplayName { get; private set; }
        [DataMember(Name = "description")]
        public string Description { get; private set; }
        [DataMember(Name = "properties")]
        public List<Property> Properties { get; private set; }
    }

    [DataContract]
    public class RadioOptionsProperty : Property
    {
        public RadioOptionsProperty(string name, string displayName, RadioOptionsList options) : base(name, displayName)
        {
            OptionsList = options;
        }

        [DataMember(Name = "optionsList")]
        public RadioOptionsList OptionsList { get; private set; }

        /// <summary>
        /// The clone reuses the same RadioOptionsList reference, so original and copy share one
        /// options list. After construction it runs the base class's SetFields and then this
        /// class's own overload.
        /// </summary>
        internal override Property Clone()
        {
            var newOne = new RadioOptionsProperty(this.Name, this.DisplayName, this.OptionsList);
            base.SetFields(newOne);
            SetFields(newOne);
            return newOne;
        }

        /// <summary>
        /// Called by Clone for subclass-specific copying and currently copies nothing. A member
        /// added to this class that the constructor does not set would be lost in clones unless
        /// copied here.
        /// </summary>
        protected void SetFields(RadioOptionsProperty target)
        {
        }
    }

    /// <summary>
    /// Metadata adapation of the list of tables, fields and relationships, intended for script generation.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{TableKey}({NestedTables != null ? NestedTables.Count : 0} tables, {SelectedFieldFullNames.Count} fields)")]
    public class SelectedFieldsInfo
    {
        /// <summary>
        /// Key of the assocated TableInfo
        /// </summary>
        [DataMember(Name = "tableKey")]
        public string TableKey { get; set; }

        /// <summary>
        /// Related hierachical metadata of SelectedFieldsInfo objects.
        /// May be null.
        /// </summary>
        [DataMember(Name = "nestedTables")]
        public IList<SelectedFieldsInfo> NestedTables { get; set; }

        /// <summary>
        /// Field level metadata
        /// </summary>
        [DataMember(Name = "selectedFieldFullNames")]
        public IList<SelectedFieldInfo> SelectedFieldFullNames { get; set; }

        /// <summary>
        /// Leaves every member null, including SelectedFieldFullNames and NestedTables.
        /// </summary>
        public SelectedFieldsInfo()
        {
        }

        /// <summary>
        /// Copies the field sequence into a new list, so later changes to the source do not affect
        /// this object; a null sequence makes the List constructor throw ArgumentNullException.
        /// nestedTables is stored by reference and may be null.
        /// </summary>
        public SelectedFieldsInfo(string tableKey, IEnumerable<SelectedFieldInfo> selectedFieldFullNames, IList<SelectedFieldsInfo> nestedTables = null)
        {
            this.TableKey = tableKey;
            this.NestedTables = nestedTables;
            this.SelectedFieldFullNames = new List<SelectedFieldInfo>(selectedFieldFullNames);
        }
    }

    public class SelectedFieldInfo
    {
        public string FieldName { get; set; }
        public string UserAlias { get; set; }    //optional

        /// <summary>
        /// UserAlias is optional and stays null when omitted.
        /// </summary>
        public SelectedFieldInfo(string fieldName, string userAlias = null)
        {
            this.FieldName = fieldName;
            this.UserAlias = userAlias;
        }
    }

    /// <summary>
    /// A marker attribute with no state, meaningful only by its presence. With no AttributeUsage
    /// given it may be applied to any target, at most once per target.
    /// </summary>
    public class SourceConfigurationIdentifierCollectionAttribute : Attribute
    {
        public SourceConfigurationIdentifierCollectionAttribute()
        {
        }
    }

    [Serializable]
    [DataContract]
    public class TableKeyInfo
    {
        /// <summary>
        /// A new key info has an empty metadata scope, no relationships and a null PrimaryKey until
        /// one is assigned.
        /// </summary>
        public TableKeyInfo(string tableName)
        {
            this.TableName = tableName;
            this.MetadataScope = string.Empty;
            this.TableRelationships = new List<TableRelationshipInfo>();
        }
        [DataMember(Name = "name")]
        public string TableName { get; private set; }

        [DataMember(Name = "metadataScope")]
        public string MetadataScope { get; set; }

        [DataMember(Name="primaryKey")]
        public TableKeyReference PrimaryKey { get; set; }

        [DataMember(Name = "tableRelationships")]
        public List<TableRelationshipInfo> TableRelationships { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class TableRelationshipInfo
    {
        /// <summary>
        /// Pairs the referencing (foreign key) side with the referenced (target) side; both
        /// references are stored as given.
        /// </summary>
        public TableRelationshipInfo(TableKeyReference foreignKeyReference, TableKeyReference targetTableKeyReference)
        {
            this.ForeignKeyReference = foreignKeyReference;
            this.TargetTableKeyReference = targetTableKeyReference;
        }

        [DataMember(Name = "foreignKeyReference")]
        public TableKeyReference ForeignKeyReference { get; set; }

        [DataMember(Name = "targetTableKeyReference")]
        public TableKeyReference TargetTableKeyReference { get; set; }
    }

    /// <summary>
    /// The KnownType attributes let the serializer accept both key subclasses where a
    /// TableKeyReference is declared. Through this public constructor any KeyType can be chosen,
    /// while each subclass fixes its own.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(SingleKeyTableReference))]
    [KnownType(typeof(CompoundKeyTableReference))]
    public class TableKeyReference
    {
        public TableKeyReference(string tableName, TableKeyType keyType)
        {
            this.TableName = tableName;
            this.KeyType = keyType;
        }

        [DataMember(Name = "tableName")]
        public string TableName { get; private set; }

        [DataMember(Name = "keyType")]
        public TableKeyType KeyType { get; private set; }
    }
    
    [Serializable]
    [DataContract]
    public class SingleKeyTableReference : TableKeyReference
    {
        /// <summary>
        /// KeyType is forced to Single, so the type tag always matches the one-field shape.
        /// </summary>
        public SingleKeyTableReference(string tableName, string keyFieldName) : base(tableName, TableKeyType.Single)
        {
            this.KeyFieldName = keyFieldName;
        }

        [DataMember(Name = "keyFieldName")]
        public string KeyFieldName { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class CompoundKeyTableReference : TableKeyReference
    {
        /// <summary>
        /// KeyType is forced to CompoundKey, and KeyFieldNames starts empty for callers to fill in
        /// place. It uses the same wire name as the single-key field, so the member's shape (string
        /// or list) depends on the subclass.
        /// </summary>
        public CompoundKeyTableReference(string tableName) : base(tableName, TableKeyType.CompoundKey)
        {
            this.KeyFieldNames = new List<string>();
        }

        [DataMember(Name = "keyFieldName")]
        public List<string> KeyFieldNames { get; private set; }
    }

    public static class TableRelationshipInfoFactory
    {
        /// <summary>
        /// For example, ("Orders", "CustomerId", "Customers", "Id") links Orders.CustomerId as the
        /// foreign key to Customers.Id as the target, each as a single-key reference.
        /// </summary>
        public static TableRelationshipInfo CreateSingleToSingle(string foreignKeyTableName, string foreignKeyFieldName, string targetTableName, string targetFieldName)
        {
            return new TableRelationshipInfo(
                new SingleKeyTableReference(foreignKeyTableName, foreignKeyFieldName),
                new SingleKeyTableReference(targetTableName, targetFieldName)
                );
        }
    }
    [DataContract]
    [Serializable]
    public class UserNotificationInfo : IUserNotificationInfo
    {
        /// <summary>
        /// Title and description have private setters, so a notification is fixed once constructed.
        /// </summary>
        public UserNotificationInfo(string title, string description)
        {
            Title = title;
            Description = description;
        }

        [DataMember(Name = "title")]
        public string Title { get; private set; }

        [DataMember(Name = "description")]
        public string Description { get; private set; }
    }
}
