using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    /// <summary>
    /// string Property model.
    /// </summary>
    public class StringPropertyModel : PropertyModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringPropertyModel"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="description">The description.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <param name="styleName">Name of the style.</param>
        /// <param name="attributeConditionMetadataList">The attribute condition metadata list.</param>
        /// <param name="subPropertyModelList">The sub property model list.</param>
        /// <param name="metadataTag">The metadata tag.</param>
        /// <param name="value">The value.</param>
        public StringPropertyModel(string name, string displayName, string description, string groupName, string styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, List<PropertyModel> subPropertyModelList, string metadataTag, string value = null)
            : base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, subPropertyModelList, metadataTag, 0, value)
        {
        }
    }
}
