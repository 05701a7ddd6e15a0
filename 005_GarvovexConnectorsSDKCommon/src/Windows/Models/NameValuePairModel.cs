/*
 * One editable row of a key/value property, holding a name and a value. Each raises a change
 * notification when assigned, so bound fields and lists stay current.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    /// <summary>
    /// Editing model in a key/value pairs property.
    /// </summary>
    internal class NameValuePairModel : ViewModelBase
    {
        #region Fields...

        private string name;

        private string value;

        #endregion // Fields...

        #region Constructor...

        public NameValuePairModel(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Blank rows start with empty strings rather than null.
        /// </summary>
        public NameValuePairModel()
            : this(string.Empty,
                string.Empty)
        {
        }

        #endregion // Constructor...

        #region Properties...

        public string Name
        { 
            get
            {
                return name;
            }

            set
            {
                // Unlike PropertyModel.Value, these setters do not compare with the old value, so
                // every assignment notifies, even an unchanged one.
                name = value;
                this.OnPropertyChanged("Name");
            }
        }

        public string Value
        { 
            get
            {
                return value;
            }

            set
            {
                this.value = value;
                this.OnPropertyChanged("Value");
            }
        }

        #endregion Properties...
    }
}
