/*
 * One choice of a radio property: a key, captions, a checked flag and the editing models of the
 * properties that belong to that choice.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System.Collections.Generic;

    using Garvovex.Connectors.SDK.Common.DataContracts;

    public class RadioOptionViewModel : ViewModelBase
    {
        #region Fields...

        private bool isChecked;

        #endregion // Fields...

        public RadioOptionViewModel(RadioOption radioOption, IEnumerable<PropertyModel> properties)
        {
            Key = radioOption.Key;
            DisplayName = radioOption.DisplayName;
            Description = radioOption.Description;
            // Copies the properties into a new list, so a lazy sequence is enumerated once here
            // and a null sequence becomes an empty list.
            this.Properties = properties != null ? new List<PropertyModel>(properties) : new List<PropertyModel>();
        }

        public string Key { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }

            set
            {
                // Notifies on every assignment. RadioPropertyModel listens for this to track the
                // selection.
                isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public List<PropertyModel> Properties { get; private set; }
    }
}
