using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using System.Windows.Media.Animation;

namespace Garvovex.Connectors.SDK.Common.Windows.Connection
{
    /// <summary>
    /// Interaction logic for EditConnectionDialog.xaml.
    /// </summary>
    public partial class EditConnectionDialog : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditConnectionDialog"/> class.
        /// </summary>
        public EditConnectionDialog()
        {
            InitializeComponent();
            Loaded += EditConnectionDialog_Loaded;
            // Enable Drag and Drop to assign connection properties values from a file
            AllowDrop = true;
        }

        /// <summary>
        /// Binds (PasswordBox, SecureString) ViewModels to their corresponded visual controls.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void EditConnectionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached on first run, so the subscriptions below are added only once.
            Loaded -= EditConnectionDialog_Loaded;

            var connectionDialogViewModel = this.DataContext as ConnectionDialogViewModel;

            // Without this view model no encrypted binding is wired. SetProperties also returns
            // early on it, so dropped files are not applied.
            if (connectionDialogViewModel == null)
            {
                return;
            }

            connectionDialogViewModel.OnRegisterSelectPropertiesChange += vm_OnRegisterSelectPropertiesChange;
            connectionDialogViewModel.OnUnregisterSelectPropertiesChange += vm_OnUnregisterSelectPropertiesChange;

            // Encrypted properties are bound on the next layout pass, once the property controls
            // are in the grid.
            this.propertyContainerGrid.LayoutUpdated += propertyContainerGrid_LayoutUpdated;
        }

        private void vm_OnRegisterSelectPropertiesChange(object sender, EventArgs e)
        {
            // Re-arms the one-shot layout hook, so encrypted bindings are made again on the next
            // layout pass.
            this.propertyContainerGrid.LayoutUpdated += propertyContainerGrid_LayoutUpdated;
        }

        /// <summary>
        /// Occurs when a UIElement adjusts the position of its child elements as a result of changes in layout. This event cannot be canceled. This event only fires once between layout updates.
        /// http://msdn.microsoft.com/en-us/library/system.windows.uielement.layoutupdated.aspx
        /// </summary>
        private void propertyContainerGrid_LayoutUpdated(object sender, EventArgs e)
        {
            // Detached before binding because LayoutUpdated fires on every layout pass; binding
            // runs once per arming.
            this.propertyContainerGrid.LayoutUpdated -= propertyContainerGrid_LayoutUpdated;

            EncryptedPropertyBindingHelper.BindEncryptedProperties(this);
        }

        private void vm_OnUnregisterSelectPropertiesChange(object sender, EventArgs e)
        {
            // Paired with vm_OnRegisterSelectPropertiesChange, which re-arms binding on the next
            // layout pass.
            EncryptedPropertyBindingHelper.UnBindEncryptedProperties(this);
        }

        /// <summary>
        /// Allow drag n drop files that contain connection properties.
        /// </summary>
        /// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
        protected override void OnDrop(DragEventArgs e)
        {
            // Any failure while reading or applying the file is swallowed. Properties set before
            // the failure keep their new values.
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
                {
                    var droppedFilePaths = e.Data.GetData(DataFormats.FileDrop);

                    if (droppedFilePaths != null)
                    {
                        var filePaths = droppedFilePaths as string[];

                        if (filePaths != null)
                        {
                            // A drop of more than one file does nothing.
                            if (filePaths.Count() > 1)
                            {
                                // Only a single item is accepted
                                return;
                            }

                            var filePath = filePaths[0];
                            // Paths that are not existing files, such as dropped folders, are
                            // ignored.
                            if (File.Exists(filePath))
                            {
                                this.SetProperties(filePath, this.DataContext as ConnectionDialogViewModel);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Sets the properties.
        /// </summary>
        /// <param name="filePath">The connection properties config file path.</param>
        /// <param name="connectionDialogViewModel">The connection dialog view model.</param>
        private void SetProperties(string filePath, ConnectionDialogViewModel connectionDialogViewModel)
        {
            if (connectionDialogViewModel == null)
            {
                return;
            }

            // ReadFile must run before GetArguments, which parses the lines ReadFile stores.
            var connectionPropConfigFile = new ConnectionPropConfigFile();

            // Check if connection config file extension is supported
            if (!connectionPropConfigFile.IsFileSupported(filePath))
            {
                return;
            }

            // Read connection config file content
            connectionPropConfigFile.ReadFile(filePath);

            // Get config file property names and values
            connectionPropConfigFile.GetArguments();

            // Set connectors connection property values
            connectionPropConfigFile.SetPropValues(connectionDialogViewModel);
        }

        /// <summary>
        /// Helper class for reading connection property config file and setting connectors connection properties
        /// </summary>
        private class ConnectionPropConfigFile
        {
            /// <summary>
            /// Property types
            /// </summary>
            private enum PropertyModelType
            {
                /// <summary>
                ///  PropertyModel
                /// </summary>
                PropertyModel,
                /// <summary>
                /// KeyValuePairing PropertyModel
                /// </summary>
                KeyValuePairPropertyModel,
                /// <summary>
                /// Boolean PropertyModel
                /// </summary>
                BooleanPropertyModel,
                /// <summary>
                /// Radio PropertyModel
                /// </summary>
                RadioPropertyModel,
                /// <summary>
                /// FileUploadPropertyModel
                /// </summary>
                FileUploadPropertyModel,
                /// <summary>
                /// Unknown PropertyModel
                /// </summary>
                Unknown,
                /// <summary>
                /// FileUploadCollectionPropertyModel
                /// </summary>
                FileUploadCollectionPropertyModel
            }

            /// <summary>
            /// Container of connection property models in the config file
            /// </summary>
            private Dictionary<string, List<string>> propertiesValues = new Dictionary<string, List<string>>();

            //The content of the config file
            private string[] lines = null;

            /// <summary>
            /// Determines whether [is file supported] [the specified filename].
            /// </summary>
            /// <param name="filename">The connection properties filename.</param>
            /// <returns>
            ///     <c>true</c> if  config file supported; otherwise, <c>false</c>.
            /// </returns>
            public bool IsFileSupported(string filename)
            {
                // Only this extension is accepted, compared ignoring case. Other files are ignored
                // without notice.
                return ".qlikconnectionproperties".Equals(Path.GetExtension(filename), StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Reads the content of the file.
            /// </summary>
            /// <param name="filename">The filename.</param>
            public void ReadFile(string filename)
            {
                this.lines = File.ReadAllLines(filename);
            }

            /// <summary>
            /// Parse file content and Gets the key/value arguments.
            /// </summary>
            public void GetArguments()
            {
                foreach (var line in this.lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // The line is split before decoding, so an '=' produced by decoding cannot
                        // act as a separator. Empty pieces are dropped: "=x" gives one piece and
                        // the line is skipped, and from "a=b=c" only "a" and "b" are used.
                        var propertyKeyValue = line.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        if (propertyKeyValue.Length >= 2)
                        {
                            var key = ConnectionStringParser.Decode(propertyKeyValue[0]);
                            var value = ConnectionStringParser.Decode(propertyKeyValue[1]);

                            // A key may repeat, and every value is kept in file order.
                            // Single-value setters use the last one; key/value setters use all of
                            // them.
                            if (!this.propertiesValues.ContainsKey(key))
                            {
                                //Create key
                                this.propertiesValues[key] = new List<string>();
                            }

                            //Add the property value for the specific key
                            this.propertiesValues[key].Add(value);
                        }
                    }
                }
            }

            /// <summary>
            /// Sets the connection config file property values.
            /// </summary>
            /// <param name="connectionDialogViewModel">The connection dialog view model.</param>
            public void SetPropValues(ConnectionDialogViewModel connectionDialogViewModel)
            {
                foreach (var property in this.propertiesValues)
                {
                    // The guard item at the end of GetConnectionProperties matches when no name
                    // does. An unknown key then yields (Unknown, null), falls into default and is
                    // skipped. Top-level properties are listed before radio option properties, so
                    // a name found in both resolves to the top-level one. The sequence is rebuilt
                    // for every key.
                    var pmPair = GetConnectionProperties(connectionDialogViewModel).FirstOrDefault(pm => pm.Value == null || pm.Value.Name == property.Key);

                    switch (pmPair.Key)
                    {
                        //Dynamic property (Table listing)
                        case PropertyModelType.KeyValuePairPropertyModel:
                            {
                                this.SetKVPairPropertyValue(property.Value, (KeyValuePairPropertyModel)pmPair.Value);
                                break;
                            }

                        //File upload
                        case PropertyModelType.FileUploadPropertyModel:
                            {
                                this.SetKVPairPropertyValue(property.Value, (KeyValuePairPropertyModel)pmPair.Value);
                                break;
                            }

                        //File upload collections
                        case PropertyModelType.FileUploadCollectionPropertyModel:
                            {
                                this.SetKVPairPropertyValue(property.Value, (KeyValuePairPropertyModel)pmPair.Value);
                                break;
                            }

                        //Boolean property
                        case PropertyModelType.BooleanPropertyModel:
                            {
                                this.SetBooleanPropertyValue(property.Value, (BooleanPropertyModel)pmPair.Value);
                                break;
                            }

                        //Radio property
                        case PropertyModelType.RadioPropertyModel:
                            {
                                this.SetRadioPropertyValue(property.Value, (RadioPropertyModel)pmPair.Value);
                                break;
                            }

                        default:
                            if (pmPair.Value != null)
                            {
                                //String property
                                this.SetPropertyValue(property.Value, pmPair.Value);
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Gets the connection properties array where every item has the property view model type as Key 
            /// and its view model as value
            /// </summary>
            /// <param name="model">The model.</param>
            /// <returns>
            /// Array of property view models by view model type
            /// </returns>
            private IEnumerable<KeyValuePair<PropertyModelType, PropertyModel>> GetConnectionProperties(ConnectionDialogViewModel model)
            {
                //Client connection properties
                foreach (var connectionProperty in model.ConnectionProperties)
                {
                    yield return CreatePropertyModelPair(connectionProperty);
                }

                //Client connection radio properties (if exists)
                foreach (var connectionProperty in model.ConnectionProperties)
                {
                    var radioProperty = connectionProperty as RadioPropertyModel;
                    if (radioProperty != null)
                    {
                        var radioOptionsProperties = radioProperty.Options.SelectMany(radioPropertyOptions => radioPropertyOptions.Properties);

                        foreach (var radioOptionsProperty in radioOptionsProperties)
                        {
                            yield return CreatePropertyModelPair(radioOptionsProperty);
                        }
                    }
                }

                //Guard item
                yield return CreatePropertyModelPair(null);
            }

            /// <summary>
            /// Creates <see cref="PropertyModelType"/> and <see cref="PropertyModel"/> pair
            /// </summary>
            /// <param name="propertyModel">The property model.</param>
            /// <returns><see cref="PropertyModelType"/> and <see cref="PropertyModel"/> pair </returns>
            private static KeyValuePair<PropertyModelType, PropertyModel> CreatePropertyModelPair(PropertyModel propertyModel)
            {
                if (propertyModel == null)
                {
                    return new KeyValuePair<PropertyModelType, PropertyModel>(PropertyModelType.Unknown, null);
                }

                //Parse property type
                PropertyModelType pmType;

                // Maps by runtime class name, ignoring case, so each enum member must keep the
                // exact name of its class. Any other subclass maps to Unknown and is set as a
                // plain string value.
                if (!Enum.TryParse(propertyModel.GetType().Name, true, out pmType))
                {
                    pmType = PropertyModelType.Unknown;
                }

                return new KeyValuePair<PropertyModelType, PropertyModel>(pmType, propertyModel);
            }

            /// <summary>
            /// Sets the property value.
            /// </summary>
            /// <param name="propertyValue">The property value.</param>
            /// <param name="prop">The prop.</param>
            private void SetPropertyValue(IEnumerable<string> propertyValue, PropertyModel prop)
            {
                //Set property value
                prop.Value = propertyValue.Last();
            }

            /// <summary>
            /// Sets the radio property value.
            /// </summary>
            /// <param name="propertyValue">The property value.</param>
            /// <param name="prop">The property.</param>
            private void SetRadioPropertyValue(IEnumerable<string> propertyValue, RadioPropertyModel prop)
            {
                //Get property value
                var val = propertyValue.Last();

                //Find selected radio property
                var radioOptionProperty = prop.Options.FirstOrDefault(x => string.Equals(x.Key, val));

                if (radioOptionProperty == null)
                {
                    int radioOptionPropertyIndex;
                    // A value that is neither an option key nor a number leaves the index at 0,
                    // which selects the first option. A negative number also selects the first
                    // option, since Skip treats it as 0. An index past the end selects nothing.
                    // Example: "2" with three options selects the third.
                    int.TryParse(val, out radioOptionPropertyIndex);

                    //Get by index
                    radioOptionProperty = prop.Options.Skip(radioOptionPropertyIndex).FirstOrDefault();
                }

                if (radioOptionProperty == null)
                {
                    return;
                }

                // Both the property's selection and the option's checked state are set.
                prop.SelectedValue = radioOptionProperty;

                radioOptionProperty.IsChecked = true;
            }

            /// <summary>
            /// Sets the boolean property value.
            /// </summary>
            /// <param name="propertyValue">The property value.</param>
            /// <param name="prop">The property.</param>
            private void SetBooleanPropertyValue(IEnumerable<string> propertyValue, BooleanPropertyModel prop)
            {
                var tmpBool = false;
                var propValue = propertyValue.Last();
                var tmpInt = 0;

                // "true" or "False" parse directly. Otherwise an integer maps to nonzero-is-true,
                // so "0" gives false and "5" gives true. Any other text gives false.
                if (!bool.TryParse(propValue, out tmpBool) && int.TryParse(propValue, out tmpInt))
                {
                    tmpBool = tmpInt != 0;
                }

                prop.BooleanValue = tmpBool;
            }

            /// <summary>
            /// Sets the K/V pair property value.
            /// </summary>
            /// <param name="propertyValues">The property values.</param>
            /// <param name="prop">The property.</param>
            private void SetKVPairPropertyValue(IEnumerable<string> propertyValues, KeyValuePairPropertyModel prop)
            {
                // Existing pairs are replaced by the file's values, not merged.
                prop.NameValuePairs.Clear();

                foreach (var propertyValue in propertyValues)
                {
                    // Each value splits into name and value at '=', with empty pieces dropped. A
                    // missing part becomes an empty string, so "a" gives ("a", "").
                    var nameValuePairValues = propertyValue.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(ConnectionStringParser.Decode).ToList();

                    var key = nameValuePairValues.Count > 0 ? nameValuePairValues[0] : string.Empty;
                    var value = nameValuePairValues.Count > 1 ? nameValuePairValues[1] : string.Empty;

                    prop.NameValuePairs.Add(prop is FileUploadCollectionPropertyModel collection
                        ? new NameFileValuesPair(key, value, collection.ExtractFileNames(value))
                        : new NameValuePairModel(key, value));
                }
            }
        }
    }
}
