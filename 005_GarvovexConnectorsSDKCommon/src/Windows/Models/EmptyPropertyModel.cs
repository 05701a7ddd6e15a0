namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using Garvovex.Connectors.SDK.Common.DataContracts;

    /// <summary>
    /// Fake Property that is used to exchange special data between client and extension.
    /// This model does not contain any properties to edit.
    /// </summary>
    public class EmptyPropertyModel : PropertyModel
    {
        public EmptyPropertyModel(string name,
                                  string displayName,
                                  string description,
                                  string groupName,
                                  string styleName,
                                  string metadataTag,
                                  string value = null)
            : base(name,
                   displayName,
                   description,
                   groupName,
                   styleName,
                   null,
                   null,
                   metadataTag,
                   0,
                   value)
        {
        }
    }
}
