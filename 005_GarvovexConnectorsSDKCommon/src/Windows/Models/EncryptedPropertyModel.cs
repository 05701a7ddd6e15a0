/*
 * String property whose text is typed into a PasswordBox. It carries attribute conditions but no
 * sub-properties, and a routed-event handler copies the box's text into Value.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    using Garvovex.Connectors.SDK.Common.DataContracts;

    public class EncryptedPropertyModel : PropertyModel
    {
        public EncryptedPropertyModel(string name,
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

        /// <summary>
        /// Matches the RoutedEventHandler signature of PasswordBox.PasswordChanged and ignores
        /// senders of any other type. Each call replaces Value, and the base setter notifies only
        /// when the text differs.
        /// </summary>
        public void PasswordChanged(object sender, RoutedEventArgs e)
        { 
            var typedSender = sender as PasswordBox;
            if (typedSender == null) { return; }
            this.Value = typedSender.Password;
        }
    }
}
