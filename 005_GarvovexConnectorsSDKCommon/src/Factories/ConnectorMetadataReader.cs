/*
 * Turns the connector metadata XML stream into a ConnectorMetadata. It checks the root element,
 * copies its attributes and reads the root-level property lists and default type mappings. It then
 * reads each SourceConfiguration, inline or from its own file, into a dictionary keyed by id,
 * rejecting duplicate ids and an empty set. ReadProperty calls itself for radio options and
 * SubProperties. ReadTypeMappings takes each mapping's target either from a named target
 * configuration or from an inline QvxTarget element. Faults in the content raise
 * InvalidConnectorMetadataException, while malformed XML or a missing external file raise the
 * exceptions of XmlDocument.Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Qvx;
using Garvovex.Connectors.SDK.Common.Utilities;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Factories
{
    /// <summary>
    /// Reads the connector metadata document (an XML resource embedded in the connector's
    /// assembly; everything is in attributes, child elements hold lists): the connector's names, its
    /// source configurations with their properties and type mappings, the execution options and
    /// the set selection properties.
    /// </summary>
    public static class ConnectorMetadataReader
    {
        /// <summary>
        /// Reads the document. A SourceConfiguration element with a "file" attribute is read from
        /// that file, relative to <paramref name="baseDirForExternalConfig"/> (the application's
        /// folder when null).
        /// </summary>
        public static ConnectorMetadata GetConnectorMetadata(Stream metadataStream, string baseDirForExternalConfig = null)
        {
            // A null stream is reported as a missing document instead of failing later inside
            // XmlDocument.Load.
            if (metadataStream == null)
            {
                throw new InvalidConnectorMetadataException("The connector metadata document was not found.");
            }

            // Load reads from the stream's current position to its end, so the caller hands over a
            // stream positioned at the start of the document.
            var document = new XmlDocument();
            document.Load(metadataStream);
            var root = document.DocumentElement;
            // Name is the qualified name, so the check is case-sensitive and a prefixed root such
            // as x:ConnectorMetadata is rejected.
            if (root == null || root.Name != "ConnectorMetadata")
            {
                throw new InvalidConnectorMetadataException("The root element of the connector metadata must be ConnectorMetadata.");
            }

            // Attributes that are absent get the defaults of XmlReaderUtils;
            // selectPrerequisiteType falls back to SelectPrerequisiteType.None.
            var metadata = new ConnectorMetadata
            {
                Name = XmlReaderUtils.GetAttributeString(root, "name"),
                Id = XmlReaderUtils.GetAttributeString(root, "id"),
                Title = XmlReaderUtils.GetAttributeString(root, "title"),
                TitleFragment = XmlReaderUtils.GetAttributeString(root, "titleFragment"),
                Version = XmlReaderUtils.GetAttributeString(root, "version"),
                VersionTag = XmlReaderUtils.GetAttributeString(root, "versionTag"),
                HelpUrl = XmlReaderUtils.GetAttributeString(root, "helpUrl"),
                Revision = XmlReaderUtils.GetAttributeInteger(root, "revision"),
                SelectPrerequisiteType = XmlReaderUtils.GetEnumValue(root, "selectPrerequisiteType", SelectPrerequisiteType.None, true)
            };

            // ReadPropertyList returns null only when the list element is missing, so both a
            // missing and an empty element end up as an empty list here.
            metadata.SourceConfigurationSelectionProperties = ReadPropertyList(root, "SourceConfigurationSelection") ?? new List<Property>();
            metadata.ExecutionOptionsProperties = ReadPropertyList(root, "ExecutionOptions") ?? new List<Property>();
            // SelectPrerequisiteType is already set by the initializer above, so the generated
            // fallback uses the document's value; an explicit RequiredSelectProperties element,
            // even an empty one, replaces the generated set.
            metadata.RequiredSelectProperties = ReadPropertyList(root, "RequiredSelectProperties")
                ?? SelectMetadataPropertiesGenerator.CreateProperties(metadata.SelectPrerequisiteType);
            // The root-level TypeMappings become the defaults; when the element is missing an
            // empty list is passed, not null.
            metadata.InitializeDefaultTypeMappings(ReadTypeMappings(root));

            // The relative XPath selects only direct SourceConfiguration children of the root, in
            // document order.
            foreach (XmlElement element in root.SelectNodes("SourceConfiguration"))
            {
                // When the element names a file, the external document's root is read in its
                // place, so any other attributes or children of the referencing element are
                // ignored.
                var configuration = ReadSourceConfiguration(LoadExternal(element, baseDirForExternalConfig));
                // A configuration without an id gets ConnectorMetadata.DefaultSetName, so two
                // id-less configurations collide here; the check replaces the ArgumentException
                // that Dictionary.Add would throw with a readable message.
                if (metadata.SourceConfigurationsDictionary.ContainsKey(configuration.Id))
                {
                    throw new InvalidConnectorMetadataException($"The source configuration '{configuration.Id}' is defined twice.");
                }
                metadata.SourceConfigurationsDictionary.Add(configuration.Id, configuration);
            }

            // At least one source configuration is required.
            if (metadata.SourceConfigurationsDictionary.Count == 0)
            {
                throw new InvalidConnectorMetadataException("The connector metadata holds no SourceConfiguration.");
            }

            return metadata;
        }

        /// <summary>
        /// Returns the element unchanged when it has no file attribute.
        /// </summary>
        private static XmlElement LoadExternal(XmlElement element, string baseDir)
        {
            var file = XmlReaderUtils.GetAttributeString(element, "file");
            if (string.IsNullOrEmpty(file))
            {
                return element;
            }

            var external = new XmlDocument();
            // A relative file is resolved against baseDir, or against the application's base
            // directory when baseDir is null: with baseDir null, "sources/a.xml" becomes
            // "<appdir>/sources/a.xml". Path.Combine returns a rooted file path as it is, and the
            // external root's element name is not checked.
            external.Load(Path.Combine(baseDir ?? AppDomain.CurrentDomain.BaseDirectory, file));
            return external.DocumentElement;
        }

        /// <summary>
        /// Unlike the root, a configuration keeps RequiredSelectProperties null when its element is
        /// missing; no generated fallback is applied here.
        /// </summary>
        private static SourceConfiguration ReadSourceConfiguration(XmlElement element)
        {
            // SelectControlOptions is optional; when it is absent the configuration receives null
            // options rather than an empty list.
            var selectControlOptions = element.SelectSingleNode("SelectControlOptions");
            var configuration = new SourceConfiguration(
                XmlReaderUtils.GetAttributeString(element, "id", ConnectorMetadata.DefaultSetName),
                XmlReaderUtils.GetAttributeString(element, "displayName"),
                XmlReaderUtils.GetEnumValue(element, "selectPrerequisiteType", SelectPrerequisiteType.None, true),
                XmlReaderUtils.GetAttributeBool(element, "allowSelectEdit"),
                ReadPropertyList(element, "Properties") ?? new List<Property>(),
                XmlReaderUtils.GetAttributeBool(element, "deferTableDescriptionLoad"),
                selectControlOptions == null ? null : ReadOptions(selectControlOptions),
                XmlReaderUtils.GetAttributeString(element, "connectorTag"))
            {
                DatabaseTitle = XmlReaderUtils.GetAttributeString(element, "databaseTitle"),
                DatabasePlaceholder = XmlReaderUtils.GetAttributeString(element, "databasePlaceholder"),
                OwnerTitle = XmlReaderUtils.GetAttributeString(element, "ownerTitle"),
                OwnerPlaceholder = XmlReaderUtils.GetAttributeString(element, "ownerPlaceholder"),
                CustomMetadata = XmlReaderUtils.GetAttributeString(element, "customMetadata"),
                RequiredSelectProperties = ReadPropertyList(element, "RequiredSelectProperties")
            };

            // SelectScriptCommands is assigned only when its element exists; otherwise the
            // configuration keeps its own default.
            var commands = element.SelectSingleNode("SelectScriptCommands");
            if (commands != null)
            {
                configuration.SelectScriptCommands = commands.SelectNodes("Command").Cast<XmlElement>().Select(ReadCommand).ToList();
            }

            // Mappings are keyed by the lower-cased source type name, and the indexer assignment
            // lets a later mapping for the same type overwrite an earlier one without an error.
            foreach (var typeMapping in ReadTypeMappings(element))
            {
                configuration.TypeMapping[typeMapping.SourceType.Name] = typeMapping;
            }

            return configuration;
        }

        /// <summary>
        /// The Property children of the named child element; null when that element is missing.
        /// </summary>
        private static List<Property> ReadPropertyList(XmlNode parent, string listElementName)
        {
            // Only the first matching child element is used, and only its direct Property children
            // are read.
            var list = parent.SelectSingleNode(listElementName);
            return list?.SelectNodes("Property").Cast<XmlElement>().Select(ReadProperty).ToList();
        }

        private static Property ReadProperty(XmlElement element)
        {
            // The name is the only required attribute of a Property.
            var name = XmlReaderUtils.GetAttributeString(element, "name");
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidConnectorMetadataException("A Property has no name.");
            }

            // displayName falls back to the name, and inputType falls back to text.
            var displayName = XmlReaderUtils.GetAttributeString(element, "displayName", name);
            var inputType = XmlReaderUtils.GetAttributeString(element, "inputType", InputTypeNames.Text);
            Property property;
            // The string switch is case-sensitive, so an input type with different casing or an
            // unknown one produces a plain Property; InputType still keeps the string as written.
            switch (inputType)
            {
                case InputTypeNames.Radio:
                    var options = new RadioOptionsList();
                    // Each RadioOption can carry its own Property children, which are read through
                    // the same recursion as top-level properties.
                    foreach (XmlElement optionElement in element.SelectNodes("RadioOption"))
                    {
                        var option = new RadioOption(
                            XmlReaderUtils.GetAttributeString(optionElement, "key"),
                            XmlReaderUtils.GetAttributeString(optionElement, "displayName"),
                            XmlReaderUtils.GetAttributeString(optionElement, "description"));
                        option.Properties.AddRange(optionElement.SelectNodes("Property").Cast<XmlElement>().Select(ReadProperty));
                        options.Options.Add(option);
                    }
                    property = new RadioOptionsProperty(name, displayName, options);
                    break;
                case InputTypeNames.KeyValuePairs:
                case InputTypeNames.KeyValuePairsEncryptable:
                    // Both key-value input types start with an empty pair list; nothing here
                    // parses the value attribute into pairs.
                    property = new NameValuePairCollectionProperty(name, displayName);
                    break;
                case InputTypeNames.FileUpload:
                case InputTypeNames.FileUploadCollection:
                    // Both upload types take the same four size, label, multiplicity and extension
                    // settings from the element.
                    var fileUpload = inputType == InputTypeNames.FileUpload
                        ? new FileUploadProperty(name, displayName)
                        : new FileUploadCollectionProperty(name, displayName);
                    fileUpload.TotalFileSizeLimit = XmlReaderUtils.GetAttributeInteger(element, "totalFileSizeLimit");
                    fileUpload.ButtonLabelText = XmlReaderUtils.GetAttributeString(element, "buttonLabelText");
                    fileUpload.AllowMultipleFiles = XmlReaderUtils.GetAttributeBool(element, "allowMultipleFiles");
                    fileUpload.FileExtensions = XmlReaderUtils.GetAttributeString(element, "fileExtensions");
                    property = fileUpload;
                    break;
                default:
                    property = new Property(name, displayName);
                    break;
            }

            // These settings apply to every subclass chosen above and are read the same way for
            // all input types.
            property.InputType = inputType;
            property.Description = XmlReaderUtils.GetAttributeString(element, "description");
            property.Placeholder = XmlReaderUtils.GetAttributeString(element, "placeholder");
            property.Value = XmlReaderUtils.GetAttributeString(element, "value");
            property.GroupName = XmlReaderUtils.GetAttributeString(element, "groupName");
            property.StyleName = XmlReaderUtils.GetAttributeString(element, "styleName");
            property.NativeName = XmlReaderUtils.GetAttributeString(element, "nativeName");
            property.MetadataTag = XmlReaderUtils.GetAttributeString(element, "metadataTag");
            // emit falls back to EmitType.All; isVisible and isEnabled are read with a default of
            // true, while isReadonly, isRequired and useSharedValue use the helper's own default.
            property.Emit = XmlReaderUtils.GetEnumValue(element, "emit", EmitType.All, true);
            property.DependencyIndex = XmlReaderUtils.GetAttributeInteger(element, "dependencyIndex");
            property.IsVisible = XmlReaderUtils.GetAttributeBool(element, "isVisible", true);
            property.IsEnabled = XmlReaderUtils.GetAttributeBool(element, "isEnabled", true);
            property.IsReadonly = XmlReaderUtils.GetAttributeBool(element, "isReadonly");
            property.IsRequired = XmlReaderUtils.GetAttributeBool(element, "isRequired");
            property.UseSharedValue = XmlReaderUtils.GetAttributeBool(element, "useSharedValue");

            var inputOptions = element.SelectSingleNode("InputOptions");
            if (inputOptions != null)
            {
                // Options come from direct Option children; collectionProperty is read from the
                // InputOptions element itself.
                property.InputOptions = new OptionsList(ReadOptions(inputOptions))
                {
                    CollectionProperty = XmlReaderUtils.GetAttributeString(inputOptions, "collectionProperty")
                };
            }

            var rules = element.SelectSingleNode("ValidationRules");
            if (rules != null)
            {
                // Rules exist only when the element is present. An absent minLength or maxLength
                // becomes -1, and an absent pattern or placeholder becomes an empty string.
                property.ValidationRules = new ValidationRules
                {
                    MinLength = XmlReaderUtils.GetAttributeInteger(rules, "minLength", -1),
                    MaxLength = XmlReaderUtils.GetAttributeInteger(rules, "maxLength", -1),
                    Pattern = XmlReaderUtils.GetAttributeString(rules, "pattern", string.Empty),
                    Placeholder = XmlReaderUtils.GetAttributeString(rules, "placeholder", string.Empty),
                    SpacesOnly = XmlReaderUtils.GetAttributeBool(rules, "spacesOnly")
                };
            }

            var conditions = element.SelectNodes("AttributeCondition").Cast<XmlElement>().Select(condition => new AttributeConditionMetadata
            {
                AttributeName = XmlReaderUtils.GetAttributeString(condition, "attributeName"),
                Type = XmlReaderUtils.GetEnumValue(condition, "type", AttributeConditionType.None, true),
                PropertyName = XmlReaderUtils.GetAttributeString(condition, "propertyName"),
                PropertyValue = XmlReaderUtils.GetAttributeString(condition, "propertyValue"),
                Context = XmlReaderUtils.GetAttributeString(condition, "context")
            }).ToList();
            // An empty condition list is stored as null, so a property without conditions looks
            // the same whether the element list was empty or missing.
            property.AttributeConditionList = conditions.Count > 0 ? conditions : null;

            var commands = element.SelectNodes("Command").Cast<XmlElement>().Select(ReadCommand).ToList();
            // Commands follow the same rule: none found means null, not an empty list.
            property.Commands = commands.Count > 0 ? commands : null;

            // SubProperties are read recursively to whatever depth the document nests them; they
            // are null when the element is missing.
            property.SubPropertyList = ReadPropertyList(element, "SubProperties");
            return property;
        }

        private static CommandInfo ReadCommand(XmlElement element)
        {
            // isEnabled is read with a default of true and passed to the constructor; isVisible
            // also defaults to true, and oauth and wait are set on the Behaviour object, which
            // must already exist after construction.
            var command = new CommandInfo(
                XmlReaderUtils.GetAttributeString(element, "id"),
                XmlReaderUtils.GetAttributeString(element, "displayName"),
                XmlReaderUtils.GetAttributeString(element, "description"),
                XmlReaderUtils.GetAttributeBool(element, "isEnabled", true));
            command.IsVisible = XmlReaderUtils.GetAttributeBool(element, "isVisible", true);
            command.Behaviour.OAuth = XmlReaderUtils.GetAttributeBool(element, "oauth");
            command.Behaviour.Wait = XmlReaderUtils.GetAttributeBool(element, "wait");
            return command;
        }

        /// <summary>
        /// The Option children (name, value, metadataTag); a missing value is the name.
        /// </summary>
        private static List<NameValuePair> ReadOptions(XmlNode parent)
        {
            // A missing value falls back to the option's name, so an Option with only name="csv"
            // becomes the pair csv=csv.
            return parent.SelectNodes("Option").Cast<XmlElement>().Select(option =>
            {
                var name = XmlReaderUtils.GetAttributeString(option, "name");
                return new NameValuePair(name, XmlReaderUtils.GetAttributeString(option, "value", name))
                {
                    MetadataTag = XmlReaderUtils.GetAttributeString(option, "metadataTag")
                };
            }).ToList();
        }

        /// <summary>
        /// The TypeMapping children of the TypeMappings child element. Source type names are kept
        /// in lower case, as the lookups lower-case the native type.
        /// </summary>
        private static List<TypeMappingInfo> ReadTypeMappings(XmlNode parent)
        {
            // Always returns a list, empty when the TypeMappings element is missing, so callers
            // can iterate it without a null check.
            var result = new List<TypeMappingInfo>();
            var list = parent.SelectSingleNode("TypeMappings");
            if (list == null)
            {
                return result;
            }

            foreach (XmlElement element in list.SelectNodes("TypeMapping"))
            {
                var sourceTypeName = XmlReaderUtils.GetAttributeString(element, "sourceType");
                // Every mapping must name a source type, because that name is its lookup key.
                if (string.IsNullOrEmpty(sourceTypeName))
                {
                    throw new InvalidConnectorMetadataException("A TypeMapping has no sourceType.");
                }

                // ToLower uses the current culture: a sourceType of "VARCHAR" is stored and later
                // keyed as "varchar".
                var sourceType = new SourceTypeMetadata(
                    sourceTypeName.ToLower(),
                    XmlReaderUtils.GetAttributeInteger(element, "length"),
                    XmlReaderUtils.GetAttributeString(element, "format"),
                    element.SelectNodes("CustomProperty").Cast<XmlElement>().Select(custom => new NameValuePair(
                        XmlReaderUtils.GetAttributeString(custom, "name"),
                        XmlReaderUtils.GetAttributeString(custom, "value"))).ToList(),
                    XmlReaderUtils.GetAttributeString(element, "minValue"),
                    XmlReaderUtils.GetAttributeString(element, "maxValue"))
                {
                    IsBit = XmlReaderUtils.GetAttributeBool(element, "isBit")
                };

                var targetName = XmlReaderUtils.GetAttributeString(element, "target");
                var targetElement = element.SelectSingleNode("QvxTarget");
                QvxTargetTypeMetadata target;
                // A named target takes precedence over an inline QvxTarget element when both are
                // present, and a name that GetConfiguration does not know raises an error instead
                // of leaving a null target.
                if (!string.IsNullOrEmpty(targetName))
                {
                    target = QvxTargetTypeConfigurations.GetConfiguration(targetName)
                        ?? throw new InvalidConnectorMetadataException($"The target type configuration '{targetName}' of '{sourceTypeName}' does not exist.");
                }
                else if (targetElement != null)
                {
                    // An inline target's missing attributes default to QVX_TEXT,
                    // FieldAttrType.UNKNOWN and QVX_NULL_FLAG_SUPPRESS_DATA.
                    target = new QvxTargetTypeMetadata(
                        XmlReaderUtils.GetEnumValue(targetElement, "type", QvxFieldType.QVX_TEXT, true),
                        XmlReaderUtils.GetEnumValue(targetElement, "attrType", FieldAttrType.UNKNOWN, true),
                        XmlReaderUtils.GetEnumValue(targetElement, "nullRepresentation", QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, true),
                        XmlReaderUtils.GetAttributeInteger(targetElement, "length"))
                    {
                        FieldFormat = XmlReaderUtils.GetAttributeString(targetElement, "fieldFormat")
                    };
                }
                else
                {
                    throw new InvalidConnectorMetadataException($"The TypeMapping of '{sourceTypeName}' has neither a target nor a QvxTarget.");
                }

                // QvxTargetTypeConfigurationName keeps whatever the target attribute held, so it
                // stays unset for inline targets.
                result.Add(new TypeMappingInfo(sourceType, target) { QvxTargetTypeConfigurationName = targetName });
            }

            return result;
        }
    }
}
