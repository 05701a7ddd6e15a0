/*
 * Configures which handler answers each dialog request by overriding the base class's
 * RegisterCommands hook. Most names go to SDK commands. getTables and getFields use this
 * connector's cache-filling and cache-reading commands, getConnectionInfo uses the generic info
 * command closed over ExtractorConnectionProperties, and getSelectScript uses
 * CustomGetSelectScriptCommand.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Garvovex.Connectors.Extractor.DataContracts;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.Extractor.JSON
{
    /// <summary>
    /// Maps each request name from the dialog to its command and parameter factory, both resolved
    /// from the container.
    /// </summary>
    public class JsonRequestHandler : JsonRequestHandlerBase
    {
        /// <summary>
        /// Adds nothing of its own; the container goes straight to the base constructor.
        /// </summary>
        public JsonRequestHandler(IContainer container) : base(container)
        {}

        /// <summary>
        /// Every Resolve runs here, so a type missing from the container makes Autofac throw at
        /// registration rather than when the request arrives.
        /// </summary>
        protected override void RegisterCommands(IContainer container)
        {
            RegisterCommand(
                "getConnectionString",
                container.Resolve<GetConnectionStringCommand>(),
                container.Resolve<GetConnectionStringCommandParametersFactory>());
            
            RegisterCommand(
                "getConnectionInfo",
                container.Resolve<GetExtractorConnectionInfoCommand<ExtractorConnectionProperties>>(),
                container.Resolve<GetConnectionInfoCommandParametersFactory>());

            RegisterCommand(
                "testConnection",
                container.Resolve<TestConnectionCommand>(),
                container.Resolve<TestConnectionCommandParametersFactory>());

            RegisterCommand(
                "getDatabases",
                container.Resolve<GetDatabasesCommand>(),
                container.Resolve<GetDatabasesCommandParametersFactory>());

            RegisterCommand(
                "getOwners",
                container.Resolve<GetOwnersCommand>(),
                container.Resolve<GetOwnersCommandParametersFactory>());

            // Must run in a session before getFields for any table, since getFields reads the
            // table from the session cache this command fills and throws if it is missing; its
            // factory produces the GetTablesCommandParameters the command casts its input to.
            RegisterCommand(
                "getTables",
                container.Resolve<GetTablesNoCacheCommand>(),
                container.Resolve<GetTablesNoCacheCommandParametersFactory>());

            RegisterCommand(
                "getTablesFromHierarchy",
                container.Resolve<GetTablesFromHierarchyCommand>(),
                container.Resolve<GetTablesFromHierarchyCommandParametersFactory>());

            // GetFieldsNoCacheCommand casts its input to GetFieldsCommandParameters, so the
            // factory paired here has to produce that type.
            RegisterCommand(
                "getFields",
                container.Resolve<GetFieldsNoCacheCommand>(),
                container.Resolve<GetFieldsCommandParametersFactory>());

            RegisterCommand(
                "getPreview",
                container.Resolve<GetPreviewCommand>(),
                container.Resolve<GetPreviewCommandParametersFactory>());

            RegisterCommand(
                "getSelectScript",
                container.Resolve<CustomGetSelectScriptCommand>(),
                container.Resolve<GetSelectScriptCommandParametersFactory>());

            RegisterCommand(
                "getSelectInfo",
                container.Resolve<GetSelectInfoCommand>(),
                container.Resolve<GetSelectInfoCommandParametersFactory>());

            RegisterCommand(
                "getGeneratedScript",
                container.Resolve<GetGeneratedScriptCommand>(),
                container.Resolve<GetGeneratedScriptCommandParametersFactory>());

            RegisterCommand(
                "getInputOptions",
                container.Resolve<GetInputOptionsCommand>(),
                container.Resolve<GetInputOptionsCommandParametersFactory>());

            RegisterCommand(
                "executeCommand",
                container.Resolve<ExecuteCommandCommand>(),
                container.Resolve<ExecuteCommandCommandParametersFactory>());

            // Registered with a capital first letter, unlike the other names, and exactly as
            // written here.
            RegisterCommand(
                "ExecuteSql",
                container.Resolve<ExecuteSqlCommand>(),
                container.Resolve<ExecuteSqlCommandParametersFactory>());

            // The preview command reads the connector's capabilities through this name.
            RegisterCommand(
                "getConnectorCapabilities",
                container.Resolve<GetConnectorCapabilitiesCommand>(),
                container.Resolve<GetConnectorCapabilitiesCommandParametersFactory>());

        }
    }
}
