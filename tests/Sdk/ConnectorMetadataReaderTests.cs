/*
 * Reads the Demo document through SdkMetadata.Read and checks the parsed header, property set,
 * input options, sub-property conditions, execution options, select prerequisites and type
 * mappings. A second test checks that an unknown mapping target, or a document without a source
 * configuration, throws.
 */
using System;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Sdk
{
    public class ConnectorMetadataReaderTests
    {
        [Fact]
        public void Reads_sets_properties_and_type_mappings()
        {
            var metadata = SdkMetadata.Read();

            Assert.Equal("demo", metadata.Id);
            Assert.Equal(3, metadata.Revision);
            var set = metadata.DefaultSourceConfiguration;
            Assert.Equal("Default", set.DisplayName);
            // client is not in this list because it is nested under mode as a sub-property.
            Assert.Equal(new[] { "host", "userid", "password", "mode", "extra" }, set.PropertiesList.Select(p => p.Name));
            Assert.Equal(64, set.PropertiesList.First().ValidationRules.MaxLength);
            Assert.True(set.PropertiesList.First().IsRequired);
            Assert.IsType<NameValuePairCollectionProperty>(set.PropertiesList.Last());

            var mode = set.PropertiesList.Single(p => p.Name == "mode");
            // Option B has no value attribute, yet "B" is expected as its value.
            Assert.Equal(new[] { "a", "B" }, mode.InputOptions.Items.Select(o => o.Value));
            Assert.True(mode.InputOptions.IsStaticCollection);
            var client = Assert.Single(mode.SubPropertyList);
            Assert.Equal(EmitType.SourceOnly, client.Emit);
            var condition = Assert.Single(client.AttributeConditionList);
            Assert.Equal(AttributeConditionType.TrueWhenEquals, condition.Type);
            Assert.Equal("mode", condition.PropertyName);

            Assert.Equal("30", Assert.Single(metadata.ExecutionOptionsProperties).Value);
            Assert.Empty(metadata.SourceConfigurationSelectionProperties);
            // selectPrerequisiteType='Database' in the document yields this single required select
            // property.
            Assert.Equal(MetadataPropertyNames.Database, Assert.Single(metadata.RequiredSelectProperties).Name);

            // Set mappings first, then the connector-wide ones; native types match in any case.
            Assert.Equal(QvxFieldType.QVX_TEXT, metadata.GetTypeMapping("default", "Char").QvxTargetType.Type);
            // "int4" finds the connector-wide INT4 mapping and "Char" finds the set's CHAR
            // mapping. "raw" matches neither, so the next call returns null.
            var int4 = metadata.GetTypeMapping("default", "int4");
            Assert.Equal(QvxFieldType.QVX_UNKNOWN, int4.QvxTargetType.Type);
            Assert.Equal(4, int4.QvxTargetType.Length);
            Assert.Null(metadata.GetTypeMapping("default", "raw"));
        }

        [Fact]
        public void Rejects_an_unknown_target_configuration_and_a_document_without_sets()
        {
            // Alters only the set's CHAR mapping target, and the error message must name the bad
            // value.
            var unknownTarget = SdkMetadata.Document.Replace("target='String'", "target='NoSuchType'");
            Assert.Contains("NoSuchType", Assert.ThrowsAny<Exception>(() => SdkMetadata.Read(unknownTarget)).Message);

            // A document that has a name but no source configuration.
            Assert.ThrowsAny<Exception>(() => SdkMetadata.Read("<ConnectorMetadata name='x'/>"));
        }
    }
}
