/*
 * GetEditingModel picks one model type per property by testing, in order, the file upload class,
 * name value pairs, radio options and then the input type. The first match wins, so a file upload
 * property is never chosen by its input type. It calls itself with isSubProperty true for each
 * sub-property. After the model is built, the flags and commands common to all models are copied
 * onto it, whatever its type.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Garvovex.Connectors.SDK.Common.DataContracts;
    using Garvovex.Connectors.SDK.Common.Metadata;

    /// <summary>
    /// Builds the editing model of a property from its class and input type: file uploads, name
    /// value pairs and radio options by class, the others by input type (text by default). Sub-
    /// properties and commands come along; a sub-property takes no group of its own.
    /// </summary>
    public class DefaultPropertiesEditingAdapter : IPropertiesEditingAdapter
    {
        public PropertyModel GetEditingModel(Property property, bool isSubProperty = false)
        {
            // A null group name keeps a sub-property out of any group; the recursive call passes
            // true, so this holds at every depth.
            var groupName = isSubProperty ? null : property.GroupName;
            var conditions = property.AttributeConditionList;
            // Sub-models are built for every property, but only the checkbox, select and default
            // string models take them; the other models drop them. A null SubPropertyList gives
            // null sub-models.
            var subModels = property.SubPropertyList?.Select(p => GetEditingModel(p, true)).ToList();
            PropertyModel model;

            if (property is FileUploadProperty fileUpload)
            {
                // Cast fails if any entry is not a NameValuePair.
                var pairs = fileUpload.NameValuePairs.Cast<NameValuePair>().ToList();
                // A collection upload gets its own model type; both types take the same arguments.
                model = fileUpload is FileUploadCollectionProperty
                    ? new FileUploadCollectionPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, pairs, property.MetadataTag, fileUpload.TotalFileSizeLimit, fileUpload.ButtonLabelText, fileUpload.AllowMultipleFiles, fileUpload.FileExtensions)
                    : new FileUploadPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, pairs, property.MetadataTag, fileUpload.TotalFileSizeLimit, fileUpload.ButtonLabelText, fileUpload.AllowMultipleFiles, fileUpload.FileExtensions);
            }
            else if (property is NameValuePairCollectionProperty || property.InputType == InputTypeNames.KeyValuePairs || property.InputType == InputTypeNames.KeyValuePairsEncryptable)
            {
                // A property matched only by its input type has no pairs of its own, so it starts
                // with an empty list rather than null.
                var pairs = (property as NameValuePairCollectionProperty)?.NameValuePairs.Cast<NameValuePair>().ToList() ?? new List<NameValuePair>();
                model = new KeyValuePairPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, pairs, property.MetadataTag, property.Value);
            }
            else if (property is RadioOptionsProperty || property.InputType == InputTypeNames.Radio)
            {
                // A plain property matched by the Radio input type passes null options.
                model = new RadioPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, true, (property as RadioOptionsProperty)?.OptionsList?.Options, property.MetadataTag, property.DependencyIndex, property.Value);
            }
            else
            {
                switch (property.InputType)
                {
                    case InputTypeNames.Checkbox:
                        model = new BooleanPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, subModels, property.MetadataTag, property.Value);
                        break;
                    // These four input types all map to the select model.
                    case InputTypeNames.Select:
                    case InputTypeNames.AdvancedDropDown:
                    case InputTypeNames.List:
                    case InputTypeNames.CheckedList:
                        // With null InputOptions the options are null and IsStaticCollection falls
                        // back to true.
                        var options = property.InputOptions?.Items.Select(i => new Tuple<string, string>(i.Name, i.Value));
                        model = new SelectPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, subModels, property.InputOptions?.IsStaticCollection ?? true, options, property.MetadataTag, property.DependencyIndex, property.Value);
                        break;
                    case InputTypeNames.Password:
                    // Both password input types map to the encrypted model.
                    case InputTypeNames.NonePassword:
                        model = new EncryptedPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, property.MetadataTag, property.Value);
                        break;
                    case InputTypeNames.MultiLineText:
                        model = new MultilineStringPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, property.MetadataTag, property.Value);
                        break;
                    case InputTypeNames.None:
                        // The None input type gets a model without attribute conditions.
                        model = new EmptyPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, property.MetadataTag, property.Value);
                        break;
                    // Any input type not listed above gets a single-line string model.
                    default:
                        model = new StringPropertyModel(property.Name, property.DisplayName, property.Description, groupName, property.StyleName, conditions, subModels, property.MetadataTag, property.Value);
                        break;
                }
            }

            // These are set after construction so every branch gets them; DependencyIndex is set
            // again even for models whose constructor already took it.
            model.DependencyIndex = property.DependencyIndex;
            model.IsVisible = property.IsVisible;
            model.IsEnabled = property.IsEnabled;
            model.IsRequired = property.IsRequired;
            if (property.Commands != null)
            {
                // Each command is bound to this model's ExecuteCommandHandler, so running it goes
                // through the model that owns it; a sub-property's commands are added by its own
                // recursive call.
                model.Commands.AddRange(property.Commands.Select(c => new CommandViewModel(c.Id, c.DisplayName, c.Description, model.ExecuteCommandHandler, c.IsEnabled, c.IsVisible)));
            }

            return model;
        }
    }
}
