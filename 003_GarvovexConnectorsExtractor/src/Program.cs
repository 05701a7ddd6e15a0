using System;
using System.IO;
using Autofac;
using Autofac.Features.AttributeFilters;
using Autofac.Features.ResolveAnything;
using Garvovex.Connectors.Extractor.DataContracts;
using Garvovex.Connectors.Extractor.Factories;
using Garvovex.Connectors.Extractor.JSON;
using Garvovex.Connectors.Extractor.License;
using Garvovex.Connectors.Extractor.Services;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.Encryption;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Qvx;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using IxroRa.Qvx.QvxLibrary;
using IxroRa.Qvx.QvxLibrary.Logging;

namespace Garvovex.Connectors.Extractor
{
    /// <summary>
    /// The program's start: reads the execution mode from the arguments (the engine starts it with its parent
    /// window and the command pipe's name), builds the container and runs the SDK's server loop.
    /// </summary>
    public static class Program
    {
        public const string MetadataResourceName = "Garvovex.Connectors.Extractor.Metadata.ConnectorMetadata.xml";

        [STAThread]
        public static int Main(string[] args)
        {
            var mode = Server.GetExecutionInfo(args, out var namedArgs);
            var pipeName = Server.GetPipeName(args);
            ConfigureLogging(SdkLogHelper.GetLogDirectory(mode), pipeName);

            var container = BuildContainer();
            var server = new Server(container, container.Resolve<IJsonRequestHandler>(), new EditRequestHandler(container));
            return server.Run(mode, namedArgs, pipeName, args.Length >= 1 ? args[0] : null);
        }

        /// <summary>
        /// One file log for the SDK, the QVX library and the Extractor's log4net logger "Log" (the appender also
        /// sits on log4net's root), in the SDK's log folder for the execution mode. A folder that cannot be made
        /// leaves the program without a log file, as log4net does when it cannot open one.
        /// </summary>
        private static void ConfigureLogging(string logDirectory, string pipeName)
        {
            var logger = new DefaultLogger();
            try
            {
                logger.Configure("Extractor", logDirectory, LoggingLevel.Info);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            QvxLogger.Configure(logger, pipeName);
            SdkLogger.Configure(logger, pipeName);
        }

        /// <summary>
        /// Every service the SDK and the Extractor resolve; <paramref name="extra"/> registers after them, so its
        /// registrations take their place.
        /// </summary>
        public static IContainer BuildContainer(Action<ContainerBuilder> extra = null)
        {
            var builder = new ContainerBuilder();
            IContainer container = null;
            builder.Register(_ => container).As<IContainer>().ExternallyOwned();

            using (var metadata = typeof(Program).Assembly.GetManifestResourceStream(MetadataResourceName))
            {
                builder.RegisterInstance(ConnectorMetadataFactory.Create(metadata)).Keyed<ConnectorMetadata>(RegisteredInstanceNames.ConnectorMetadata);
            }
            builder.RegisterType<ConnectorMetadataService>().As<IConnectorMetadataService>().WithAttributeFiltering().SingleInstance();

            builder.RegisterType<ExtractorConnectionPropertiesFactory>().As<IConnectionPropertiesFactory>();
            builder.RegisterType<ExtractorMetadataService>().As<ISourceMetadataService>();
            builder.RegisterType<ExtractorQueryBuilderService>().As<IQueryBuilderService>();
            builder.RegisterType<ExtractorQueryParserService>().As<IQueryParserService>();
            builder.RegisterType<ExtractorConnectionDataReaderFactory>().As<IConnectorSourceDataReaderFactory>();
            builder.RegisterType<ExtractorConnectorSourceConnection>().As<ISourceConnection>().ExternallyOwned();
            builder.RegisterType<DefaultSourceConnectionFactory>().As<ISourceConnectionFactory>();
            builder.RegisterType<SqlLicenseValidator>().As<ILicenseValidator>();

            builder.RegisterType<TableInfoCacheService>().AsSelf().SingleInstance();
            builder.RegisterType<CommandFactory>().As<ICommandFactory>().SingleInstance();
            builder.RegisterType<JsonRequestHandler>().As<IJsonRequestHandler>().SingleInstance();
            builder.RegisterType<DefaultTestConnectionService>().As<ITestConnectionService>();
            builder.RegisterType<DefaultSelectPropertiesOverrider>().As<ISelectPropertiesOverrider>();
            builder.RegisterType<DummyEncryptionService>().As<IEncryptionService>();
            builder.RegisterType<QvxPipeConnection>().AsSelf();
            builder.RegisterType<FileStorageProviderResolver>().AsSelf();

            builder.RegisterType<DefaultPropertiesEditingAdapter>().As<IPropertiesEditingAdapter>();
            builder.RegisterType<CustomConnectionEditController>().Keyed<IEditorController>(RegisteredTypeNames.ConnectionEditorController);
            builder.RegisterType<CustomSelectEditController>().Keyed<IEditorController>(RegisteredTypeNames.SelectEditorController);

            // The commands and parameter factories that JsonRequestHandler resolves.
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource().WithRegistrationsAs(r => r.WithAttributeFiltering()));

            extra?.Invoke(builder);
            container = builder.Build();
            return container;
        }
    }
}
