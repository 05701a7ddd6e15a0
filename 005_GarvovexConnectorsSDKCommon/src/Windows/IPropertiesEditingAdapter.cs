/*
 * Maps a property to the PropertyModel used to edit it; isSubProperty is false when omitted.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    public interface IPropertiesEditingAdapter
    {
        PropertyModel GetEditingModel(Property property, bool isSubProperty = false);
    }
}
