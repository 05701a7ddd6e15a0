/*
 * View model for a connection dialog that turns incoming property definitions into editable
 * models, groups them for display, and builds connection properties from the user's edits.
 * Initialize fills the three model collections, resolves dynamic option lists, preselects the
 * default source configuration, hooks change handlers on the select models and lets the editor
 * controller evaluate every model. When a source-configuration select changes,
 * model_PropertyChanged rebuilds the connection models from newly derived properties and regroups
 * them. Accept and Test both run TestConnectionEx, which derives properties through GetProperties
 * and reports the result in message boxes; Accept calls the accept delegate only when the test
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows.Connection
{
    /// <summary>
    /// DataConnectionDialog and GarvovexConnectionDialog view model.
    /// </summary>
    public class ConnectionDialogViewModel : ViewModelBase, IConnectionDialogViewModel
    {
        #region Private fields

        /// <summary>
        /// Option value meaning no source configuration has been chosen; Initialize preselects it,
        /// and Accept and Test stay disabled while any selection model still holds it.
        /// </summary>
        private const string defaultSelectSourceConfiguration = "default";
        private readonly ITestConnectionService _testConnectionService;
        private readonly IPropertiesEditingAdapter _propertiesEditingAdapter;
        private readonly IConnectionPropertiesFactory _connectionPropertiesFactory;
        private readonly IConnectorMetadataService _connectorMetadataService;
        private readonly IEditorController _editorController;
        private readonly HelpService _helpService;
        private Action<bool?> _acceptDelegate;
        private string _title;

        #endregion

        /// <summary>
        /// The editor controller is resolved under the ConnectionEditorController key filter; the
        /// commands are created here, before Initialize has filled any property collection.
        /// </summary>
        public ConnectionDialogViewModel(ITestConnectionService testConnectionService, 
            IPropertiesEditingAdapter propertiesEditingAdapter, 
            IConnectionPropertiesFactory connectionPropertiesFactory,
            IConnectorMetadataService connectorMetadataService,
            [KeyFilter("ConnectionEditorController")] IEditorController editorController)
        {
            _testConnectionService = testConnectionService;
            _propertiesEditingAdapter = propertiesEditingAdapter;
            _connectionPropertiesFactory = connectionPropertiesFactory;
            _connectorMetadataService = connectorMetadataService;
            _editorController = editorController;
            _helpService = new HelpService(connectorMetadataService);
            InitializeCommands();

            // TitleFragment is inserted into the localized title template; the setter raises
            // PropertyChanged so a bound window shows the value.
            Title = string.Format(LocalizableResourcesUI.ConnectionDialogTitle, connectorMetadataService.TitleFragment);
        }


        public string Title
        {
            get { return _title; }
            private set { 
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        #region IDialogViewModel implementation

        /// <summary>
        /// Initializes the view model.
        /// </summary>
        /// <param name="properties">The list of properties this dialog needs to handle.</param>
        /// <param name="acceptDelegate">The delegate to invoke when the dialog needs to close with acceptance.</param>
        public void Initialize(IEnumerable<Property> properties, IEnumerable<Property> executionOptionsProperties, IEnumerable<Property> sourceConfigurationSelectionProperties, ConnectDialogOptions dialogOptions, Action<bool?> acceptDelegate)
        {
            // Initialize common properties
            _acceptDelegate = acceptDelegate;
            // Each Property passes through InitializeViewModel, so every model gets
            // DoExecuteCommand as its command handler; the collection type matters because
            // model_PropertyChanged later casts ConnectionProperties back and clears and refills
            // it in place.
            ConnectionProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(properties.Select(InitializeViewModel));
            ExecutionOptionsProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(executionOptionsProperties.Select(InitializeViewModel));
            CreatePropertyGroups(ConnectionProperties);

            // Materialized once so both following passes work on the same Property objects: the
            // dynamic option items are replaced first, and only then are the selection models
            // created from them.
            var sourceConfigurationSelectionList = sourceConfigurationSelectionProperties as IList<Property> ?? sourceConfigurationSelectionProperties.ToList();

            // Must come after ConnectionProperties is set, because it derives connection
            // properties from those models; on the first call
            // SourceConfigurationSelectionProperties is still null, so GetProperties applies no
            // selection overrides.
            ResolveDynamicPropertyLists(properties, sourceConfigurationSelectionList);
            InitSourceConfigurationSelectionProperties(sourceConfigurationSelectionList);

            // Needs to be done for handling dynamic lists in combination with onPropertChangedHandling
            RegisterSelectPropertyChanges();

            // Init source configuration handling control
            _editorController.UpdatePropertyModels(GetPropertyModels());
            var propertyUpdateInfoList = new List<PropertyUpdateInfo>();
            // Every model is evaluated once against the full model set with a null third argument,
            // and all resulting updates are collected and applied together in one batch
            // afterwards.
            GetPropertyModels().ToList().ForEach(pm => propertyUpdateInfoList.AddRange(_editorController.EvaluatePropertyChange(GetPropertyModels(), pm, null)));
            _editorController.ApplyPropertyUpdates(propertyUpdateInfoList);

            SupportsLicensing = dialogOptions.SupportsLicensing;
        }

        private void InitSourceConfigurationSelectionProperties(IEnumerable<Property> sourceConfigurationSelectionProperties)
        {
            SourceConfigurationSelectionProperties = new System.Collections.ObjectModel.ObservableCollection<PropertyModel>(sourceConfigurationSelectionProperties.Select(InitializeViewModel));
            foreach (PropertyModel propertyModel in SourceConfigurationSelectionProperties)
            {
                var selectPropertyModel = propertyModel as SelectPropertyModel;
                if (selectPropertyModel != null)
                {
                    // Only select models are preset; FirstOrDefault leaves SelectedValue null when
                    // no option's second item equals the default marker.
                    selectPropertyModel.SelectedValue = selectPropertyModel.Options.FirstOrDefault(option => option.Item2 == defaultSelectSourceConfiguration);
                }
            }
        }

        /// <summary>
        /// Builds groups in order of first appearance: ungrouped properties gather in a hidden
        /// container that is emitted whenever a new named group starts. Example: A(none), B(g1),
        /// C(none), D(g1), E(g2) gives hidden{A}, g1{B,D}, hidden{C}, g2{E}; D joins the existing
        /// g1 and does not flush C's container, while E's new group does.
        /// </summary>
        private void CreatePropertyGroups(IEnumerable<PropertyModel> connectionProperties)
        {
            var groupViewModels = new List<PropertyGroupViewModel>();
            // put empty groupName properties together in one non visible container 
            var nonGroupViewModel = new NonPropertyGroupModel(); 
            foreach (var connectionProperty in connectionProperties)
            {

                if (string.IsNullOrWhiteSpace(connectionProperty.GroupName))
                {
                    nonGroupViewModel.AddProperty(connectionProperty);
                    continue;
                }
                var propertyGroupViewModel = groupViewModels.FirstOrDefault(pg => pg.GroupName == connectionProperty.GroupName);
                if (propertyGroupViewModel == null)
                {
                    if (nonGroupViewModel.Properties.Any())
                    {
                        groupViewModels.Add(nonGroupViewModel);
                        nonGroupViewModel = new NonPropertyGroupModel();
                    }

                    propertyGroupViewModel = new PropertyGroupViewModel(connectionProperty.GroupName);
                    groupViewModels.Add(propertyGroupViewModel);
                }

                propertyGroupViewModel.AddProperty(connectionProperty);
            }
            if (nonGroupViewModel.Properties.Any())
            {
                groupViewModels.Add(nonGroupViewModel);
            }
            PropertyGroups = groupViewModels;
            // PropertyGroups has a private auto-property setter that raises nothing, so the change
            // notification is sent by hand.
            OnPropertyChanged("PropertyGroups");
        }

        /// <summary>
        /// Non-static option lists are cleared and refilled from the dynamic item list that the
        /// derived connection properties return for the CollectionProperty name; properties with no
        /// InputOptions or a static collection are left untouched.
        /// </summary>
        private void ResolveDynamicPropertyLists(IEnumerable<Property> properties, IEnumerable<Property> sourceConfigurationSelectionProperties)
        {
            IConnectionProperties connectionProperties = GetDataConnectionProperties();

            foreach (var property in sourceConfigurationSelectionProperties)
            {
                if (!(property.InputOptions == null || property.InputOptions.IsStaticCollection))
                {
                    // Find dynamic lists
                    var listName = property.InputOptions.CollectionProperty;
                    property.InputOptions.Items.Clear();

                    // Load dynamic items
                    connectionProperties.GetDynamicItemList(listName).ToList().ForEach(nvp => property.InputOptions.Items.Add(nvp));
                }
            }
        }

        /// <summary>
        /// Runs when a select model changes: hooks are removed, the connection models are replaced
        /// by ones built from the derived properties' PropertiesList, hooks are restored, groups
        /// are rebuilt, and the commands and editor controller are refreshed.
        /// </summary>
        private void model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Hook select property changes
            RegisterSelectPropertyChanges(true);

            // Built from the current connection models plus the new selection values; if a
            // selection differs from a non-empty existing value, GetProperties uses the selection
            // models alone (see there).
            IConnectionProperties connectionProperties = GetDataConnectionProperties();
            // The cast relies on Initialize having created an ObservableCollection; clearing and
            // refilling it in place keeps bindings attached to the same collection instance.
            var propertiesCollection = ConnectionProperties as System.Collections.ObjectModel.ObservableCollection<PropertyModel>;

            // Clear and update the model with source-specific properties
            propertiesCollection.Clear();
            connectionProperties.PropertiesList.ToList().ForEach(x => propertiesCollection.Add(InitializeViewModel(x)));

            // Hook select property changes
            RegisterSelectPropertyChanges();

            // rebuild available property-groups to reflect new available property-groups
            CreatePropertyGroups(ConnectionProperties);

            // Update Test Connection's and Accept's CanExecute automatically
            ((DynamicCommand)TestConnection).RaiseCanExecuteChanged();
            ((DynamicCommand)Accept).RaiseCanExecuteChanged();

            // The controller receives the new model set; unlike Initialize, no evaluation pass
            // runs after the rebuild.
            _editorController.UpdatePropertyModels(GetPropertyModels());
        }

        /// <summary>
        /// Only select models take part; for each one the handler is added or removed and the
        /// matching register or unregister event is raised with that model as sender.
        /// </summary>
        private void RegisterSelectPropertyChanges(bool unhook = false)
        {
            foreach (var propertyModel in SourceConfigurationSelectionProperties)
            {
                if (propertyModel is SelectPropertyModel && propertyModel != null)
                {
                    if (unhook)
                    {
                        propertyModel.UnregisterPropertyChange(model_PropertyChanged);
                        OnUnregisterSelectPropertiesChange?.Invoke(propertyModel, EventArgs.Empty);
                    }
                    else
                    {
                        propertyModel.RegisterPropertyChange(model_PropertyChanged);
                        OnRegisterSelectPropertiesChange?.Invoke(propertyModel, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the commands available.
        /// </summary>
        private void InitializeCommands()
        {
            // Accept and TestConnection are gated on a source configuration being chosen, while
            // ShowAbout and ShowHelp are always enabled.
            Accept = new DynamicCommand(x => DoAccept(), x => CanDoAccept());
            ShowAbout = new DynamicCommand(x => DoShowAbout(), x => true);
            ShowHelp = new DynamicCommand(x => _helpService.ShowHelp(), x => true);
            TestConnection = new DynamicCommand(x => DoTestConnection(), x => CanDoTestConnection());
        }
        #endregion

        #region IDialogViewModel commands

        public ICommand Accept { get; private set; }

        public ICommand ShowAbout { get; private set; }

        public ICommand ShowHelp { get; private set; }

        public ICommand TestConnection { get; private set; }

        /// <summary>
        /// Runs the same test silently; the accept delegate is called with true only when a
        /// delegate was given and the test passes, so a failure leaves the failure message box as
        /// the only outcome.
        /// </summary>
        private void DoAccept()
        {
            var result = TestConnectionEx(showSuccess: false, 
                                          engineCallContext: EngineCallContext.UnavailableEngineCallContext);

            if (_acceptDelegate != null && result)
                _acceptDelegate(true);
        }

        private void DoShowAbout()
        {
            var aboutDialog = new AboutDialog(_connectorMetadataService.Title, _connectorMetadataService.Version, _connectorMetadataService.Revision.ToString(), _connectorMetadataService.VersionTag);

            aboutDialog.ShowDialog();
        }

        private void DoTestConnection()
        {
            var showSuccess = true;
            TestConnectionEx(showSuccess, EngineCallContext.UnavailableEngineCallContext);
        }

        /// <summary>
        /// With no selection models yet, the command stays enabled; otherwise it requires a
        /// non-default selection.
        /// </summary>
        private bool CanDoAccept()
        {
            if (SourceConfigurationSelectionProperties == null)
            {
                return true;
            }

            return SourceConfigurationSelectionIsSet();
        }

        private bool CanDoTestConnection()
        {
            if (SourceConfigurationSelectionProperties == null)
            {
                return true;
            }

            return SourceConfigurationSelectionIsSet();
        }

        /// <summary>
        /// False as soon as any selection model's value is still the default marker; an empty
        /// selection collection counts as set.
        /// </summary>
        private bool SourceConfigurationSelectionIsSet()
        {
            return !SourceConfigurationSelectionProperties.Any(model => model.Value == defaultSelectSourceConfiguration);
        }

        /// <summary>
        /// Executes the command provided for the property provided.
        /// </summary>
        /// <param name="propertyModel">The sender property model.</param>
        /// <param name="commandViewModel">The command parameter.</param>
        private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
        {
            // The controller receives all properties, execution options included, and its property
            // updates are applied before any notification is shown.
            IUserNotificationInfo notificationInfo;
            List<PropertyUpdateInfo> propertyUpdates = _editorController.ExecuteCommand(
                commandViewModel.Id, new ConnectionDialogCommandParameters(GetProperties(false)), out notificationInfo);
            _editorController.ApplyPropertyUpdates(propertyUpdates);
            if (notificationInfo != null)
            {
                MessageBox.Show(notificationInfo.Description, notificationInfo.Title);
            }
        }
        #endregion

        #region IDialogViewModel properties
        
        /// <summary>
        /// Gets connection properties.
        /// </summary>
        public IEnumerable<PropertyModel> ConnectionProperties { get; private set; }

        /// <summary>
        /// Gets execution options properties.
        /// </summary>
        public IEnumerable<PropertyModel> ExecutionOptionsProperties { get; private set; }

        /// <summary>
        /// Gets source configuration selection properties.
        /// </summary>
        public IEnumerable<PropertyModel> SourceConfigurationSelectionProperties { get; private set; }

        /// <summary>
        /// Gets or sets the list of Property Group View models that will be bound to the dynamically generated control's tab headers and content.
        /// </summary>
        public IEnumerable<PropertyGroupViewModel> PropertyGroups { get; private set; }

        /// <summary>
        /// Gets execution options properties
        /// </summary>
        public bool HasExecutionOptionsProperties
        {
            get
            {
                return ExecutionOptionsProperties != null && ExecutionOptionsProperties.Any();
            }
        }

        public bool SupportsLicensing { get; set; }

        /// <summary>
        /// The data variant leaves out execution options, and the other variant includes them; both
        /// apply the selection overrides from GetProperties.
        /// </summary>
        public IConnectionProperties GetDataConnectionProperties()
        {
            return GetProperties(true);
        }

        public IConnectionProperties GetGarvovexConnectionProperties()
        {
            return GetProperties(false);
        }

        public event EventHandler OnRegisterSelectPropertiesChange;

        public event EventHandler OnUnregisterSelectPropertiesChange;

        #endregion

        /// <summary>
        /// Union removes duplicates by PropertyModel equality and is deferred, so each enumeration
        /// re-reads the current collections; all three must be non-null, which holds once
        /// Initialize has set them.
        /// </summary>
        private IEnumerable<PropertyModel> GetPropertyModels()
        {
            return ConnectionProperties.Union(ExecutionOptionsProperties).Union(SourceConfigurationSelectionProperties);
        }

        /// <summary>
        /// Gets the connection properties based on the data provided.
        /// The connection properties will contain, in addition to the explicitly provided properties, the override property values from the actual controls.
        /// </summary>
        /// <param name="connectionPropertiesOnly">If true, only connection properties are returned i.s.o. all execution option properties. This is useful when testing a connection, in which case the execution options don't matter.</param>
        /// <returns>The connection properties as specified by the user.</returns>
        private IConnectionProperties GetProperties(bool connectionPropertiesOnly = false)
        {
            // Starts from the connection models; selection values override only names already
            // present, so a selection whose name is not among the connection properties is ignored
            // here.
            var resultPropertyMap = ToDictionary(ConnectionProperties);

            var sourceConfigChanged = false;

            if (SourceConfigurationSelectionProperties != null)
            {
                foreach (var propertyModel in SourceConfigurationSelectionProperties)
                {
                    if (resultPropertyMap.ContainsKey(propertyModel.Name))
                    {
                        // Detect if source configuration has changed
                        if (!string.IsNullOrEmpty(resultPropertyMap[propertyModel.Name]) && resultPropertyMap[propertyModel.Name] != propertyModel.Value)
                        {
                            sourceConfigChanged = true;
                        }

                        resultPropertyMap[propertyModel.Name] = propertyModel.Value;
                    }
                }
            }

            // Execution options are added only for names not already defined by the connection
            // models, so connection values win on a name clash.
            if (!connectionPropertiesOnly)
            {
                var executionOptionsPropertyMap = ToDictionary(ExecutionOptionsProperties);
                foreach (var propertyModel in ExecutionOptionsProperties)
                {
                    if (!resultPropertyMap.ContainsKey(propertyModel.Name) && executionOptionsPropertyMap.ContainsKey(propertyModel.Name))
                    {
                        resultPropertyMap[propertyModel.Name] = executionOptionsPropertyMap[propertyModel.Name];
                    }
                }
            }

            // When a selection changed, the merged map is discarded and the factory receives only
            // the selection models' own values, so the rebuild in model_PropertyChanged starts
            // from the new source configuration.
            return _connectionPropertiesFactory.CreateFromPropertyMap(sourceConfigChanged ? ToDictionary(SourceConfigurationSelectionProperties) : resultPropertyMap, null, null, string.Empty);
        }

        /// <summary>
        /// Flattens models into name-to-value pairs, with later writes overwriting earlier ones.
        /// Key/value models are composed into one connection string from pairs with non-blank
        /// names, and duplicate names among those pairs make ToDictionary throw. A radio model adds
        /// its selected key and that option's conditional properties, or nothing when unselected;
        /// other models add Value. Sub-property values are written after their parent.
        /// </summary>
        private Dictionary<string, string> ToDictionary(IEnumerable<PropertyModel> propertyModels)
        {
            var resultPropertyMap = new Dictionary<string, string>();
            foreach (var propertyModel in propertyModels)
            {
                if (propertyModel is KeyValuePairPropertyModel)
                {
                    // Collection
                    var value = ConnectionStringParser.Compose(((KeyValuePairPropertyModel)propertyModel).NameValuePairs.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToDictionary(p => p.Name, p => p.Value));
                    resultPropertyMap[propertyModel.Name] = value;
                }
                else if (propertyModel is RadioPropertyModel)
                {
                    var selectedValue = ((RadioPropertyModel) propertyModel).SelectedValue;
                    if(selectedValue != null) {
                       resultPropertyMap[propertyModel.Name] = selectedValue.Key; 
                       foreach(var conditionalproperty in selectedValue.Properties) 
                       {
                           resultPropertyMap[conditionalproperty.Name] = conditionalproperty.Value;
                       }
                    }
                } else
                {
                    resultPropertyMap[propertyModel.Name] = propertyModel.Value;
                }

                if (propertyModel.SubPropertyModelList != null)
                {
                    foreach (PropertyModel subPropertyModel in propertyModel.SubPropertyModelList)
                    {
                        resultPropertyMap[subPropertyModel.Name] = subPropertyModel.Value;
                    }
                }
            }

            return resultPropertyMap;
        }

        /// <summary>
        /// Initializes the view model property provided and sets up the
        /// binding between the model and the view model.
        /// </summary>
        /// <param name="property">The model to use.</param>
        /// <returns>The property view model.</returns>
        private PropertyModel InitializeViewModel(Property property)
        {
            // Every model built here routes its commands back to DoExecuteCommand, whichever
            // collection it ends up in.
            var viewModel = _propertiesEditingAdapter.GetEditingModel(property, false);
            viewModel.ExecuteCommandHandlerDelegate = this.DoExecuteCommand;
            return viewModel;
        }

        /// <summary>
        /// Tests the connection based on the provided properties.
        /// </summary>
        /// <param name="showSuccess">Indicates if the user should be notified of a successful connection</param>
        /// <param name="engineCallContext">
        /// Engine call context to possibly use for license validation/enforcement for the current user.
        /// UnavailableEngineCallContext is provided if not applicable.
        /// </param>
        /// <returns><c>true</c> if the connection is successful; <c>false</c> otherwise.</returns>
        private bool TestConnectionEx(bool showSuccess, EngineCallContext engineCallContext)
        {
            bool result = false;
            string connectionFailureDetails;
            string connectionFailureDetailMessage = null;

            try
            {
                // The wait cursor is set inside the try and cleared in finally, so it resets even
                // when deriving properties or the test itself throws.
                Mouse.OverrideCursor = Cursors.Wait;
                var connectionProperties = GetDataConnectionProperties();
                result = _testConnectionService.Test(connectionProperties, out connectionFailureDetails, out connectionFailureDetailMessage, engineCallContext, null, null);
            }
            catch (Exception ex)  // Can be a numerous assortment of source-specific exceptions, thus suppress the 'overly broad' warning
            {
                // Any exception becomes the failure detail text while result stays false, so it is
                // reported through the same failure message box.
                connectionFailureDetails = ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Success is reported only when requested, but failure is always reported, so Accept's
            // silent test still shows errors to the user.
            if (showSuccess && result)
            {
                MessageBox.Show(LocalizableResourcesUI.ConnectionTestSuccessMessage, LocalizableResourcesUI.ConnectionTestTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (!result)
            {
                // The template that includes the detail message is used only when the service
                // returned a non-empty one.
                MessageBox.Show(string.IsNullOrEmpty(connectionFailureDetailMessage) ?
                        string.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplate, connectionFailureDetails) : 
                        string.Format(LocalizableResourcesUI.ConnectionTestFailureMessageTemplateWDetalis, connectionFailureDetails, connectionFailureDetailMessage),
                        LocalizableResourcesUI.ConnectionTestTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return result;
        }

    }
}
