/*
 * Groups property models under a group name for display. Properties are appended in order and
 * exposed read-only as a sequence.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Collections.Generic;

    public class PropertyGroupViewModel : ViewModelBase
    {
        #region Fields...

        private readonly IList<PropertyModel> properties;

        #endregion // Fields...

        #region Constructor...

        public PropertyGroupViewModel(string groupName)
        {
            this.GroupName = groupName;
            properties = new List<PropertyModel>();
        }
        #endregion Constructor...

        #region Properties...
        public string GroupName { get; private set; }

        /// <summary>
        /// Returns the internal list itself, not a copy. It is a plain List, so later additions
        /// raise no collection-change notification to a view already bound to it.
        /// </summary>
        public IEnumerable<PropertyModel> Properties
        {
            get
            {
                return this.properties;
            }
        }

        #endregion Properties...
        #region Methods...

        public void AddProperty(PropertyModel property)
        {
            this.properties.Add(property);
        }

        #endregion Methods...
    }

    /// <summary>
    /// A property group whose name is the empty string.
    /// </summary>
    public class NonPropertyGroupModel : PropertyGroupViewModel
    {
        public NonPropertyGroupModel() : base(String.Empty)
        {
        }
    }
}
