/*
 * Tests call Read for the metadata document, or for a changed copy of it. They call CreateBuilder
 * to get a container builder, which they may extend with their own registrations before Build.
 * Read parses the XML text through ConnectorMetadataFactory; CreateBuilder registers the parsed
 * metadata together with the metadata service, the connection properties factory and a shared
 * table-info cache service.
 */
using System.IO;
using System.Text;
using Autofac;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Tests.Sdk
{
    /// <summary>
    /// A small connector metadata document and the SDK services built on it, joined as a
    /// connector's start joins them.
    /// </summary>
    internal static class SdkMetadata
    {
        /// <summary>
        /// Other tests depend on this exact text, for instance replacing "target='String'". They
        /// also depend on the property order host, userid, password, mode, extra, and on client
        /// being nested under mode.
        /// </summary>
        internal const string Document = @"<ConnectorMetadata name='Demo' id='demo' title='Demo connector' version='1.0' revision='3' selectPrerequisiteType='Database'>
  <ExecutionOptions><Property name='timeout' displayName='Timeout' value='30'/></ExecutionOptions>
  <TypeMappings>
    <TypeMapping sourceType='INT4' length='4'><QvxTarget type='QVX_UNKNOWN' attrType='INTEGER' length='4'/></TypeMapping>
  </TypeMappings>
  <SourceConfiguration id='default' displayName='Default'>
    <Properties>
      <Property name='host' displayName='Host' isRequired='true'><ValidationRules maxLength='64'/></Property>
      <Property name='userid' displayName='User' metadataTag='SpecialFieldUserId'/>
      <Property name='password' displayName='Password' inputType='password'/>
      <Property name='mode' displayName='Mode' inputType='select' value='a'>
        <InputOptions><Option name='A' value='a'/><Option name='B'/></InputOptions>
        <SubProperties>
          <Property name='client' displayName='Client' emit='SourceOnly'>
            <AttributeCondition attributeName='isVisible' type='TrueWhenEquals' propertyName='mode' propertyValue='B'/>
          </Property>
        </SubProperties>
      </Property>
      <Property name='extra' displayName='Extra' inputType='keyvaluepairsencryptable'/>
    </Properties>
    <TypeMappings><TypeMapping sourceType='CHAR' target='String'/></TypeMappings>
  </SourceConfiguration>
</ConnectorMetadata>";

        internal static ConnectorMetadata Read(string document = Document)
        {
            // The XML text is handed over as UTF-8 bytes in a memory stream.
            return ConnectorMetadataFactory.Create(new MemoryStream(Encoding.UTF8.GetBytes(document)));
        }

        internal static ContainerBuilder CreateBuilder()
        {
            var builder = new ContainerBuilder();
            // Registered under the key "ConnectorMetadata". The service below uses Autofac's
            // attribute filtering, so a constructor parameter marked with that key filter receives
            // this instance.
            builder.RegisterInstance(Read()).Keyed<ConnectorMetadata>("ConnectorMetadata");
            builder.RegisterType<ConnectorMetadataService>().As<IConnectorMetadataService>().WithAttributeFiltering();
            builder.RegisterType<DefaultConnectionPropertiesFactory>().As<IConnectionPropertiesFactory>();
            // One cache instance per container.
            builder.RegisterType<TableInfoCacheService>().SingleInstance();
            return builder;
        }
    }
}
