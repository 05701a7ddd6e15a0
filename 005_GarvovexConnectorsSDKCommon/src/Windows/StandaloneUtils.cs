using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Autofac;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows.Connection;
using Garvovex.Connectors.SDK.Common.Windows.Select;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// The connect and select dialogs and the type metadata, for the interactive run and the edit
    /// requests. The dialogs run on an STA thread (the calling one when it is STA) and are owned by
    /// the parent window whose handle is given, if any.
    /// </summary>
    public static class StandaloneUtils
    {
        /// <summary>
        /// Shows the connect dialog; returns the connection properties, or null when cancelled.
        /// </summary>
        public static IConnectionProperties ShowConnectDialog(IContainer container, string parentWindow = null)
        {
            return RunOnStaThread(() =>
            {
                var metadataService = container.Resolve<IConnectorMetadataService>();
                var viewModel = container.Resolve<ConnectionDialogViewModel>();
                var dialog = new EditConnectionDialog();
                SetOwner(dialog, parentWindow);

                viewModel.Initialize(
                    metadataService.GetConnectorProperties(),
                    metadataService.GetExecutionOptionsProperties(),
                    metadataService.GetSourceConfigurationSelectionProperties(),
                    new ConnectDialogOptions(),
                    accepted => dialog.DialogResult = accepted);
                dialog.DataContext = viewModel;

                return dialog.ShowDialog() == true ? viewModel.GetGarvovexConnectionProperties() : null;
            });
        }

        /// <summary>
        /// Shows the select dialog (the tree dialog for hierarchical sources); returns the script,
        /// or null when cancelled.
        /// </summary>
        public static string ShowSelectDialog(IContainer container, IConnectionProperties connection, string parentWindow = null)
        {
            return RunOnStaThread(() =>
            {
                Window dialog;
                ISelectDialogViewModel viewModel;

                if (container.Resolve<ISourceMetadataService>() is IHierarchicalTableInfoFactory)
                {
                    var treeViewModel = container.Resolve<SelectTreeDialogViewModel>();
                    dialog = new SelectTreeBuilderDialog(treeViewModel);
                    treeViewModel.Initialize(connection, accepted => dialog.DialogResult = accepted);
                    viewModel = treeViewModel;
                }
                else
                {
                    var selectViewModel = container.Resolve<SelectDialogViewModel>();
                    dialog = new SelectBuilderDialog(selectViewModel);
                    selectViewModel.Initialize(connection, accepted => dialog.DialogResult = accepted);
                    viewModel = selectViewModel;
                }

                SetOwner(dialog, parentWindow);
                return dialog.ShowDialog() == true ? viewModel.QueryText : null;
            });
        }

        public static IEnumerable<MetadataInfo> GetTypeMetadata(IContainer container, IConnectionProperties connection)
        {
            return container.Resolve<ISourceDataTypeMetadataService>().GetTypeMetadata(connection, EngineCallContext.UnavailableEngineCallContext);
        }

        /// <summary>
        /// The parent window comes as the decimal number of its handle; anything else leaves the
        /// dialog without owner.
        /// </summary>
        private static void SetOwner(Window dialog, string parentWindow)
        {
            if (long.TryParse(parentWindow, out var handle) && handle != 0)
            {
                new WindowInteropHelper(dialog).Owner = new IntPtr(handle);
            }
        }

        private static T RunOnStaThread<T>(Func<T> show)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return show();
            }

            T result = default(T);
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = show();
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            failure?.Throw();
            return result;
        }
    }
}
