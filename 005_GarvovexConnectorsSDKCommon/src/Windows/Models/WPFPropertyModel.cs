/*
 * Holds the base editing model for connector properties and two typed variants. PropertyModel
 * stores the string Value and display metadata, and its Value setter calls the virtual
 * ApplyValueInSubclasses before notifying. This is how BooleanPropertyModel keeps BooleanValue,
 * and SelectPropertyModel keeps SelectedValue, in step with Value in both directions. Because the
 * base constructor assigns Value, those overrides already run before a derived constructor's body.
 * Sub-property models and command handlers are held by the base, which forwards change-handler
 * registration to the sub-properties.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;

    using Garvovex.Connectors.SDK.Common.DataContracts;

    /// <summary>
    /// Boolean property kept in Value as text. Any integer above 0, or 'true' in any casing, reads
    /// as true; anything else reads as false.
    /// </summary>
    public class BooleanPropertyModel : PropertyModel
    {
        #region Fields...

        private bool _booleanValue;

        #endregion // Fields...

        public BooleanPropertyModel(string name,
            string displayName,
            string description,
            string groupName,
            string styleName,
            List<DataContracts.AttributeConditionMetadata> attributeConditionMetadataList,
            List<PropertyModel> subPropertyModelList,
            string metadataTag,
            string value = null)
            : base(
                name,
                displayName,
                description,
                groupName,
                styleName,
                attributeConditionMetadataList,
                subPropertyModelList,
                metadataTag,
                0,
                value)
        {
            // Normalizes the initial value. '5' parses as an integer, so BooleanValue becomes true
            // but Value stays '5'. 'true' fails the integer parse but passes Boolean.TryParse, and
            // Value is rewritten to '1'. null or 'abc' fails both, and Value becomes '0'.
            var intValue = 0;
            if (Int32.TryParse(this.Value, out intValue))
            {
                BooleanValue = (intValue > 0) ? true : false;
            }
            else if (!Boolean.TryParse(this.Value, out this._booleanValue))
            {
                this.BooleanValue = false;
                this.Value = "0";
            }
            else
            {
                this.Value = this._booleanValue ? "1" : "0";
            }
        }

        public bool BooleanValue
        {
            get
            {
                return this._booleanValue;
            }

            set
            {
                if (this._booleanValue != value)
                {
                    // The field changes before Value is written. When the Value setter runs
                    // ApplyValueInSubclasses, the parsed '1' or '0' already matches, so
                    // BooleanValue is not notified twice.
                    this._booleanValue = value;
                    // Value is kept in step with BooleanValue, and setting Value directly also
                    // updates BooleanValue.
                    this.Value = this._booleanValue ? "1" : "0";
                    this.OnPropertyChanged("BooleanValue");
                }
            }
        }

        /// <summary>
        /// Returns the boxed bool rather than the stored text.
        /// </summary>
        public override object GetValueAsObject()
        {
            return BooleanValue;
        }

        /// <summary>
        /// Called from the Value setter, including during the base constructor when the value is
        /// not null. It parses the text the same way as the constructor but never writes Value
        /// back, which would recurse. '0' gives false, 'True' gives true, and '-3' or 'yes' give
        /// false.
        /// </summary>
        public override void ApplyValueInSubclasses()
        {
            int intValue;
            bool newValue;
            if (Int32.TryParse(this.Value, out intValue))
            {
                newValue = intValue > 0;
            }
            else if (!Boolean.TryParse(this.Value, out newValue))
            {
                newValue = false;
            }

            if (this._booleanValue != newValue)
            {
                this._booleanValue = newValue;
                this.OnPropertyChanged("BooleanValue");
            }
        }
    }

    /// <summary>
    /// Property chosen from a list of string pairs. Value holds a pair's second element and
    /// SelectedValue holds the matching pair.
    /// </summary>
    public class SelectPropertyModel : PropertyModel
    {
        #region Fields...

        private Tuple<String, String> _selectedValue;

        #endregion // Fields...

        public SelectPropertyModel(string name,
                                   string displayName,
                                   string description,
                                   string groupName,
                                   string styleName,
                                   List<DataContracts.AttributeConditionMetadata> attributeConditionMetadataList,
                                   List<PropertyModel> subPropertyModelList,
                                   bool isStaticCollection,
                                   IEnumerable<Tuple<String, string>> options,
                                   string metadataTag,
                                   int dependencyIndex = 0,
                                   string value = null)
            : base(
                name,
                displayName,
                description,
                groupName,
                styleName,
                attributeConditionMetadataList,
                subPropertyModelList,
                metadataTag,
                dependencyIndex,
                value)
        {
            IsStaticCollection = isStaticCollection;
            Options = options != null
                ? new ObservableCollection<Tuple<string, string>>(options)
                : new ObservableCollection<Tuple<string, string>>();

            // The base constructor already ran ApplyValueInSubclasses while Options was still
            // null, so the match on the second element is done here. With options ('A','1') and
            // ('B','2') and value '2', ('B','2') is selected. An unmatched value is kept in Value
            // with no selection.
            if (!string.IsNullOrEmpty(value))
            {
                this.SelectedValue = Options.FirstOrDefault(x => string.Equals(x.Item2, value));
            }
        }

        public Tuple<String, String> SelectedValue
        {
            get
            {
                return _selectedValue;
            }

            set
            {
                // Pairs are compared by reference. Assigning a pair writes its second element to
                // Value, whose setter reselects the first pair with that element. If two pairs
                // share it, selecting the later one ends with the earlier one selected. Clearing
                // the selection sets Value to an empty string.
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    this.Value = _selectedValue != null ? _selectedValue.Item2 : string.Empty;

                    this.OnPropertyChanged("SelectedValue");
                }
            }
        }

        public IEnumerable<Tuple<string, string>> Options { get; private set; }

        public bool IsStaticCollection { get; private set; }

        /// <summary>
        /// Refills the existing observable collection, so bound views see the change, then chooses
        /// the selection. A pair found by GetNewSelectedValue is selected directly; otherwise the
        /// current Value is matched again against the new options. If a pair with '2' was selected
        /// and no new pair matches either way, the selection becomes null and Value is cleared to
        /// an empty string.
        /// </summary>
        public void SetOptions(IEnumerable<Tuple<string, string>> items)
        {
            var newSelectedValue = this.GetNewSelectedValue(items);
            // The cast succeeds because Options is only ever assigned an ObservableCollection.
            var options = Options as ObservableCollection<Tuple<string, string>>;
            options.Clear();

            foreach (var item in items)
            {
                options.Add(item);
            }

            if (newSelectedValue != null)
            {
                SelectedValue = newSelectedValue;
            }
            else
            {
                ApplyValueInSubclasses();
            }
        }
        public override void ApplyValueInSubclasses()
        {
            // Options is null when this runs from the base constructor's Value assignment, before
            // this class's constructor body.
            if (this.Options != null)
            {
                this.SelectedValue = this.Options.FirstOrDefault(
                    op => op.Item2 == this.Value);
            }
        }

        #region Utilities for property OnHold
        /// <summary>
        /// Returns the first new pair whose first element equals the current Value. It returns null
        /// when Value is null or empty or when nothing matches.
        /// </summary>
        private Tuple<String, String> GetNewSelectedValue(IEnumerable<Tuple<String, String>> newOptions)
        {
            Tuple<String, String> newSelectedValue = null;

            if (!string.IsNullOrEmpty(this.Value))
            {
                newSelectedValue = newOptions.FirstOrDefault(
                    op => op.Item1 == this.Value);
            }

            return newSelectedValue;
        }
        #endregion
    }

    /// <summary>
    /// Base of the editing models here: a text Value plus labels, grouping, style, attribute
    /// conditions, sub-properties and commands. The debugger display shows the name, display name
    /// and quoted value.
    /// </summary>
    [DebuggerDisplay("{Name} ({DisplayName}) - '{Value}'")]
    public abstract class PropertyModel : ViewModelBase
    {
        #region Fields...

        private string propertyValue;

        private bool isVisible;

        private bool isEnabled;

        /// <summary>
        /// Cache of the comma-split MetadataTag, built on the first HasMetadataTag call.
        /// </summary>
        protected List<string> metadataTagList;

        #endregion // Fields...

        #region Constructors...

        protected PropertyModel(string name,
                      string displayName,
                      string description,
                      string groupName,
                      string styleName,
                      List<AttributeConditionMetadata> attributeConditionMetadataList,
                      List<PropertyModel> subPropertyModelList,
                      string metadataTag,
                      int dependencyIndex = 0,
                      string value = null)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.Description = description;
            this.GroupName = groupName;
            this.StyleName = styleName;
            this.AttributeConditions = attributeConditionMetadataList;
            this.SubPropertyModelList = subPropertyModelList;
            // Commands starts as an empty list, so callers can add to it without a null check.
            this.Commands = new List<CommandViewModel>();
            this.DependencyIndex = dependencyIndex;
            // Assigned through the setter, so a non-null value already runs the derived class's
            // ApplyValueInSubclasses before its constructor body. A null value equals the initial
            // field and runs nothing.
            this.Value = value;
            // Set through the fields, so construction raises no change notification for them.
            this.isEnabled = true;
            this.isVisible = true;
            this.MetadataTag = metadataTag;
            this.IsLabelVisible = true;
            this.NameColumnSharedSizeGroupName = "NameColumn";
            this.ValueColumnSharedSizeGroupName = "ValueColumn";

            // Reads ExecuteCommandHandlerDelegate at call time, so it can be assigned after
            // construction, and does nothing while it is null. It has CommandViewModel's
            // Action<CommandViewModel> shape and adds this property as the first argument.
            this.ExecuteCommandHandler =
                model =>
                {
                    if (ExecuteCommandHandlerDelegate != null)
                    {
                        ExecuteCommandHandlerDelegate(this, model);
                    }
                };
        }

        #endregion // Constructors...

        #region Properties...

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public int DependencyIndex { get; set; }

        /// <summary>
        /// Gets or sets property value.
        /// </summary>
        /// <value>Value from Property instance (Property.Value).</value>
        public string Value
        {
            get
            {
                return this.propertyValue;
            }

            set
            {
                // The ordinal string comparison skips equal values, so an unchanged assignment
                // neither re-syncs subclasses nor notifies. Subclasses sync before the Value
                // notification, so listeners see BooleanValue or SelectedValue already updated.
                if (this.propertyValue != value)
                {
                    this.propertyValue = value;
                    this.ApplyValueInSubclasses();
                    this.OnPropertyChanged("Value");
                }
            }
        }

        public string GroupName { get; set; }

        public string StyleName { get; set; }

        public List<AttributeConditionMetadata> AttributeConditions { get; set; }

        public List<PropertyModel> SubPropertyModelList { get; set; }

        public List<CommandViewModel> Commands { get; set; }

        /// <summary>
        /// If false the property name won't displayed as a label
        /// </summary>
        public bool IsLabelVisible { get; set; }

        public string NameColumnSharedSizeGroupName { get; set; }

        public string ValueColumnSharedSizeGroupName { get; set; }

        public string MetadataTag { get; set; }

        public bool IsVisible
        {
            get
            { 
                return this.isVisible;
            }

            set
            {
                if (this.isVisible != value)
                {
                    this.isVisible = value;
                    this.OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsEnabled
        { 
            get
            {
                return this.isEnabled;
            }

            set
            {
                if (this.isEnabled != value)
                {
                    this.isEnabled = value;
                    this.OnPropertyChanged("IsEnabled");
                }
            }
        }

        public bool IsRequired { get; set; }

        public Action<CommandViewModel> ExecuteCommandHandler { get; private set; }

        public Action<PropertyModel, CommandViewModel> ExecuteCommandHandlerDelegate { get; set; }


        #endregion Properties...

        #region Public and protected methods...

        /// <summary>
        /// Writes only the backing field: no ApplyValueInSubclasses and no notification.
        /// BooleanValue or SelectedValue keep their old state until ApplyValueInSubclasses is
        /// called.
        /// </summary>
        public void SetValueWithoutPropertyChange(string value)
        {
            this.propertyValue = value;
        }

        public virtual void ApplyValueInSubclasses()
        {
        }

        /// <summary>
        /// The default returns the string. The Boolean, select and radio models override it with a
        /// bool, the selected key or Value.
        /// </summary>
        public virtual object GetValueAsObject()
        {
            return this.Value;
        }

        /// <summary>
        /// Splits MetadataTag on commas once and caches the result, so changing MetadataTag after
        /// the first call does not affect later lookups. Matching ignores case, but entries are not
        /// trimmed. For 'alpha, Beta' the list is ['alpha', ' Beta'], so 'ALPHA' matches and 'beta'
        /// does not. A null or blank tag gives an empty list and false.
        /// </summary>
        public bool HasMetadataTag(string tagName)
        {
            if (this.metadataTagList == null)
            {
                this.metadataTagList = new List<string>();

                if (!string.IsNullOrWhiteSpace(this.MetadataTag))
                {
                    this.metadataTagList.AddRange(this.MetadataTag.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }

            return this.metadataTagList.Any(
                propertyTag => propertyTag.Equals(tagName, StringComparison.InvariantCultureIgnoreCase));
        }

        #endregion Public and protected methods...

        #region Private methods...

        /// <summary>
        /// Passes the handler to each direct sub-property's RegisterPropertyChange; with no
        /// sub-property list nothing is forwarded. OnUnregisterPropertyChange mirrors this for
        /// removal.
        /// </summary>
        protected override void OnRegisterPropertyChange(System.ComponentModel.PropertyChangedEventHandler propertyChangeHandler)
        {
            if (this.SubPropertyModelList != null)
            {
                this.SubPropertyModelList.ForEach(
                    m =>
                    {
                        m.RegisterPropertyChange(propertyChangeHandler);
                    });
            }
        }

        protected override void OnUnregisterPropertyChange(System.ComponentModel.PropertyChangedEventHandler propertyChangeHandler)
        {
            if (this.SubPropertyModelList != null)
            {
                this.SubPropertyModelList.ForEach(
                    m =>
                    {
                        m.UnregisterPropertyChange(propertyChangeHandler);
                    });
            }
        }

        #endregion Private methods...
    }
}
