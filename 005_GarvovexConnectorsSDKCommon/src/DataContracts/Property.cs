using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// This class encapsulates stage Select properties.
    /// </summary>
    [DataContract]
    [KnownType(typeof(NameValuePairCollectionProperty))]
    [KnownType(typeof(RadioOptionsProperty))]
    [KnownType(typeof(FileUploadProperty))]
    [KnownType(typeof(FileUploadCollectionProperty))]
    public class Property
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Property"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="displayName">The display name.</param>
        public Property(string name, string displayName)
        {
            // Defaults: emitted in full, enabled, visible and not shared; other flags start false.
            Name = name;
            DisplayName = displayName;
            Emit = EmitType.All;
            IsEnabled = true;
            IsVisible = true;
            UseSharedValue = false;
        }

        /// <summary>
        /// Gets or sets the property metadata name.
        /// </summary>
        /// <value>
        /// The property internal name used as a unique identifier.
        /// </value>
        [Localizable(false)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the property metadata display name.
        /// </summary>
        /// <value>
        /// The property display name. No two sibling properties may share the same display name.
        /// </value>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is not serialized, though Clone copies it.
        /// </summary>
        public string NativeName { get; set; }

        /// <summary>
        /// Gets or sets the property metadata description.
        /// </summary>
        /// <value>
        /// The property description. This is the description text that appears right above the property control.
        /// </value>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the property placeholder.
        /// </summary>
        /// <value>
        /// The placeholder.
        /// </value>
        [DataMember(Name = "placeholder")]
        public string Placeholder { get; set; }

        /// <summary>
        /// Gets or sets the property metadata value.
        /// </summary>
        /// <value>
        /// The property metadata value.
        /// </value>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the name of the property group.
        /// </summary>
        /// <value>
        /// The name of the group in which the property will be placed.
        /// </value>
        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the type of the input that will be displayed on the Select step.
        /// </summary>
        /// <value>
        /// The input type.
        /// </value>
        [DataMember(Name = "inputType")]
        public string InputType { get; set; }

        /// <summary>
        /// Gets or sets a value specifying wether a property should be encrypted or not.
        /// </summary>
        /// <value>
        /// The EmitType value for the property's value.
        /// </value>
        [DataMember(Name = "emit")]
        public EmitType Emit { get; set; }

        /// <summary>
        /// Holds comma-separated tags; MetadataTagList splits it on commas.
        /// </summary>
        [DataMember(Name = "metadataTag")] 
        public string MetadataTag { get; set; }

        [DataMember(Name = "styleName")] 
        public string StyleName { get; set; }

        /// <summary>
        /// Gets or sets the index of the dependency.
        /// </summary>
        /// <value>
        /// The index of the dependency.
        /// </value>
        [DataMember(Name = "dependencyIndex")]
        public int DependencyIndex { get; set; }

        /// <summary>
        /// Gets or sets the input options.
        /// </summary>
        /// <value>
        /// The input options.
        /// </value>
        [DataMember(Name = "inputOptions")]
        public OptionsList InputOptions { get; set; }

        /// <summary>
        /// Gets or sets a list of the attribute conditionals.
        /// </summary>
        /// <value>
        /// The attribute condition list.
        /// </value>
        [DataMember(Name = "attributeConditionList")]
        public List<AttributeConditionMetadata> AttributeConditionList { get; set; }

        /// <summary>
        /// Gets or sets the commands.
        /// </summary>
        /// <value>
        /// The commands metadata.
        /// </value>
        [DataMember(Name = "commands")]
        public List<CommandInfo> Commands { get; set; }

        /// <summary>
        /// Gets or sets the sub property list.
        /// </summary>
        /// <value>
        /// The sub property list.
        /// </value>
        [DataMember(Name = "subPropertyList")]
        public List<Property> SubPropertyList { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property is visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isVisible")]
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property is enabled in the stage.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property's value is read-only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is read-only; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isReadonly")]
        public bool IsReadonly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property is required.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is required; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isRequired")]
        public bool IsRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use a shared value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use shared value]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "useSharedValue")]
        public bool UseSharedValue { get; set; }

        /// <summary>
        /// Gets or sets the validation rules metadata.
        /// </summary>
        /// <value>
        /// The validation rules used on the client-side.
        /// </value>
        [DataMember(Name = "validationRules")]
        public ValidationRules ValidationRules { get; set; }

        /// <summary>
        /// The list is built from MetadataTag and cached. AddMetadataTag clears the cache, but direct
        /// changes to MetadataTag made after the first read do not show up here.
        /// </summary>
        protected List<string> MetadataTagList
        {
            get
            {
                if (metadataTagList == null)
                {
                    metadataTagList = new List<string>();
                    if (!String.IsNullOrWhiteSpace(MetadataTag))
                    {
                        // Empty entries are dropped but spaces are kept. For example "a,,b " gives
                        // ["a", "b "], and HasMetadataTag("b") does not match "b ".
                        metadataTagList.AddRange(MetadataTag.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                return metadataTagList;
            }
        }

        List<String> metadataTagList;

        public bool HasMetadataTag(string tagName)
        {
            // The match is on the whole tag and ignores case.
            return MetadataTagList.Any(propertyTag => propertyTag.Equals(tagName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Gets tags starting with a certain string.
        /// </summary>
        /// <param name="nameStartsWith"></param>
        /// <returns></returns>
        public IEnumerable<String> GetMetadatagNamesStartsWith(string nameStartsWith)
        {
            // The prefix match ignores case.
            return MetadataTagList.Where(propertyTag => propertyTag.StartsWith(nameStartsWith, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Adds a metadata tag to the property.
        /// </summary>
        /// <param name="tag"></param>
        public void AddMetadataTag(string tag)
        {
            // A blank current value is replaced instead of joined, so no leading comma appears.
            if (String.IsNullOrWhiteSpace(MetadataTag))
            {
                MetadataTag = tag;
            }
            else
            {
                MetadataTag = MetadataTag + ',' + tag;
            }

            // Clear the cached list so MetadataTagList is rebuilt from the updated string.
            metadataTagList = null;
        }

        #region Logic

        /// <summary>
        /// Equalses the specified other.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public bool Equals(Property other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Identity is Name alone, compared by ordinal string equality; other fields do not
            // count.
            return Equals(other.Name, Name);
        }

        /// <summary>
        /// Equalses the specified obj.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The type must be exactly Property, so subclass instances never equal a plain
            // Property through this overload, even with the same Name.
            if (obj.GetType() != typeof(Property))
            {
                return false;
            }

            return Equals((Property)obj);
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Throws when Name is null; Name must be set before instances go into hashed
            // collections.
            return Name.GetHashCode();
        }

        /// <summary>
        /// Subclasses override this to build their own type and then call SetFields.
        /// </summary>
        internal virtual Property Clone()
        {
            Property copyProp = new Property(Name, DisplayName);
            this.SetFields(copyProp);
            return copyProp;
        }

        protected void SetFields(Property copy)
        {
            // A shallow copy: condition lists, commands, options and rules are shared with the
            // original, not duplicated.
            copy.AttributeConditionList = AttributeConditionList;
            copy.Commands = Commands;
            copy.DependencyIndex = DependencyIndex;
            copy.Description = Description;
            copy.Emit = Emit;
            copy.GroupName = GroupName;
            copy.InputOptions = InputOptions;
            copy.InputType = InputType;
            copy.IsEnabled = IsEnabled;
            copy.IsReadonly = IsReadonly;
            copy.IsRequired = IsRequired;
            copy.UseSharedValue = UseSharedValue;
            copy.IsVisible = IsVisible;
            copy.MetadataTag = MetadataTag;
            copy.StyleName = StyleName;
            // Only the sub-properties are deep-copied, each through its own virtual Clone.
            copy.SubPropertyList = SubPropertyList != null ? new List<Property>(SubPropertyList.Select(p => p.Clone())) : null;
            copy.Value = Value;
            copy.NativeName = NativeName;
            copy.ValidationRules = ValidationRules;
            copy.Placeholder = Placeholder;
        }

        public override string ToString()
        {
            return $"{GetType().Name}[Name: {this.Name}]";
        }
        #endregion Logic
    }
}
