/*
 * A string property whose behaviour is entirely inherited from PropertyModel; only its type sets
 * it apart from the other models.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System.Collections.Generic;

    public class MultilineStringPropertyModel : PropertyModel
    {
        /// <summary>
        /// Passes no sub-property list and a dependency index of 0. A non-null value is assigned
        /// through the base Value setter, which also runs ApplyValueInSubclasses.
        /// </summary>
        public MultilineStringPropertyModel(string name,
                                            string displayName,
                                            string description,
                                            string groupName,
                                            string styleName,
                                            List<DataContracts.AttributeConditionMetadata> attributeConditionMetadataList,
                                            string metadataTag,
                                            string value = null)
            : base(name,
                   displayName,
                   description,
                   groupName,
                   styleName,
                   attributeConditionMetadataList,
                   null,
                   metadataTag,
                   0,
                   value)
        {
        }
    }
}
