/*
 * Editing model for a choice among radio options, each with its own sub-properties. The selected
 * option's key is mirrored into Value. Checking any option through its IsChecked flag makes it the
 * selection, through a PropertyChanged subscription set up in the constructor.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class RadioPropertyModel : PropertyModel
    {
        #region Fields...

        private RadioOptionViewModel _selectedValue;

        #endregion // Fields...

        #region Constructors...

        public RadioPropertyModel(
            string name,
            string displayName,
            string description,
            string groupName,
            string styleName,
            List<DataContracts.AttributeConditionMetadata> attributeConditionMetadataList,
            bool isStaticCollection,
            IEnumerable<DataContracts.RadioOption> options,
            string metadataTag,
            int dependencyIndex = 0,
            string value = null)
            : base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, null, metadataTag, dependencyIndex, value)
        {
            // CreateViewModel turns each option's sub-properties into editing models once, here. A
            // null option list gives no options.
            this.Options = options != null
                ? new ObservableCollection<RadioOptionViewModel>(options.Select(option => CreateViewModel(option)))
                    : new ObservableCollection<RadioOptionViewModel>();

            // A stored value picks the first option whose key matches exactly, by ordinal
            // comparison, and marks it checked. An unmatched value stays in Value with no
            // selection.
            if (!string.IsNullOrEmpty(value))
            {
                this.SelectedValue = this.Options.FirstOrDefault(x => string.Equals(x.Key, value));
                if (this.SelectedValue != null)
                {
                    this.SelectedValue.IsChecked = true;
                }
            }

            // Handlers are attached after the initial option is checked, so that IsChecked change
            // does not re-enter SelectedValue during construction.
            this.Options.ToList().ForEach(
                radioOptionViewModel =>
                    {
                        radioOptionViewModel.PropertyChanged += RadioOptionViewModelOnPropertyChanged;
                    });
        }

        #endregion // Constructors...

        #region Public and protected methods...

        public IEnumerable<RadioOptionViewModel> Options { get; private set; }

        public RadioOptionViewModel SelectedValue
        {
            get
            {
                return _selectedValue;
            }

            set
            {
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    // Clearing the selection writes an empty string, not null, to Value.
                    this.Value = _selectedValue != null ? _selectedValue.Key : string.Empty;

                    this.OnPropertyChanged("SelectedValue");
                }
            }
        }

        public override object GetValueAsObject()
        {
            // Returns null, rather than the empty string Value holds, when nothing is selected.
            return (this.SelectedValue != null) ? this.SelectedValue.Key : null;
        }

        #endregion Public and protected methods...

        #region Private methods...

        private RadioOptionViewModel CreateViewModel(DataContracts.RadioOption radioOption)
        {
            var editingAdapter = new DefaultPropertiesEditingAdapter();
            // radioOption.Properties must not be null. The Select is lazy, but
            // RadioOptionViewModel copies it, so GetEditingModel runs once per sub-property.
            var subproperties = radioOption.Properties.Select(prop => editingAdapter.GetEditingModel(prop, false));
            return new RadioOptionViewModel(radioOption, subproperties);
        }

        private void RadioOptionViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var radioOptionViewModel = sender as RadioOptionViewModel;

            // Only a switch to checked changes the selection. Unchecking an option leaves
            // SelectedValue as it is.
            if (propertyChangedEventArgs.PropertyName == "IsChecked" && radioOptionViewModel != null && radioOptionViewModel.IsChecked)
            {
                this.SelectedValue = radioOptionViewModel;
            }
        }

        #endregion Private methods...
    }
}
