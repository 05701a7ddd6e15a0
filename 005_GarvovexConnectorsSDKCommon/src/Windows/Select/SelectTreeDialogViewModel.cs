/*
 * A selection dialog view model that lets the user pick a table from a connector's source
 * hierarchy, tick its fields, read the generated load query and preview data. Initialize must run
 * before the dialog works: it builds the required select properties, loads their option lists and,
 * once every property has a value, asks the metadata service for the table hierarchy. Each value
 * change on a property reloads the option lists of properties with a higher dependency index, then
 * rebuilds the table tree. Ticking a table or field raises the table's Changed event, which
 * selects the table and regenerates the query text. Preview runs a query limited to the selected
 * table through the preview view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autofac.Features.AttributeFilters;
using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Exposes the table tree, the field list for the selected table, the query text and the
    /// Accept, ShowHelp and Preview commands to the view, mostly through property change
    /// notifications.
    /// </summary>
    public class SelectTreeDialogViewModel : ViewModelBase, ISelectDialogViewModel
    {
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly IQueryBuilderService queryBuilderService;
        private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
        private readonly IEditorController editorController;
        private IConnectionProperties connectionProperties;
        /// <summary>
        /// Starts as an empty list so the Count checks in RawQueryText and CreateQueryText work
        /// before any tables are loaded.
        /// </summary>
        private IList<HierarchicalTableVm> _datasourceObjects = new List<HierarchicalTableVm>();
        private HierarchicalTableVm _selectedDataSourceObject;
        /// <summary>
        /// Set in Initialize from the connection properties and passed to every query build, so
        /// queries built before Initialize get a null value here.
        /// </summary>
        private SourceInfoMetadata sourceInfoMetadata;
        private IList<FieldFormatType> _fieldFormatTypes;
        private FieldFormatType _fieldFormatSelected;
        /// <summary>
        /// Held from Initialize and invoked with true by the Accept command.
        /// </summary>
        private Action<Nullable<bool>> _acceptDelegate;
        /// <summary>
        /// Cached result of CreateQueryText, refreshed only by UpdateQueryText, so QueryText never
        /// rebuilds the query on read.
        /// </summary>
        private string _QueryText;
        private bool includePrecedingLoad = false;
        private bool isPrecedingLoadVisible = true;
        private readonly ISelectPropertiesOverrider _selectPropertiesOverrider;
        private readonly HelpService _helpService;

        /// <summary>
        /// Used by Autofac, where the KeyFilter attribute makes the container inject the editor
        /// controller registered under that key. Original order is the default sort, and the
        /// commands are created before PreviewViewModel is assigned.
        /// </summary>
        public SelectTreeDialogViewModel(ISourceMetadataService sourceMetadataService, IConnectorMetadataService connectorMetadataService, IQueryBuilderService queryBuilderService, IPropertiesEditingAdapter propertiesEditingAdapter, PreviewDataViewModel previewDataViewModel, [KeyFilter("SelectEditorController")]IEditorController editorController, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
            this.queryBuilderService = queryBuilderService;
            this.propertiesEditingAdapter = propertiesEditingAdapter;
            this.editorController = editorController;
            _selectPropertiesOverrider = selectPropertiesOverrider;
            // The help service reads its help details from the connector metadata service.
            _helpService = new HelpService(connectorMetadataService);

            this.FieldFormatTypes = new List<FieldFormatType>
            {
                new FieldFormatType { FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText },
                new FieldFormatType { FieldOrder = FieldOrder.TextOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText },
            };
            this.FieldFormatSelected = this.FieldFormatTypes[0];
            this.InitializeCommands();

            this.PreviewViewModel = previewDataViewModel;
        }

        /// <summary>
        /// Builds a view model straight from a ready table list, with no query builder or metadata
        /// services, so query text is produced only by the null-conditional path in
        /// CreateQueryText.
        /// </summary>
        public SelectTreeDialogViewModel(IList<HierarchicalTableVm> objects, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.InitializeCommands();
            // Assigning HTables here already regenerates the query text, before the sort options
            // below are set.
            HTables = objects;
            _selectPropertiesOverrider = selectPropertiesOverrider;
            _helpService = new HelpService(connectorMetadataService);

            this.FieldFormatTypes = new List<FieldFormatType>
            {
                new FieldFormatType { FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText },
                new FieldFormatType { FieldOrder = FieldOrder.TextOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText }
            };
            this.FieldFormatSelected = this.FieldFormatTypes[0];
        }

        public SelectTreeDialogViewModel(ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            _selectPropertiesOverrider = selectPropertiesOverrider;
        }

        public ICommand Accept { get; private set; }
        public ICommand ShowHelp { get; private set; }

        public ICommand Preview { get; private set; }

        /// <summary>
        /// Field format types. (original order/alphabetical order).
        /// </summary>
        public IList<FieldFormatType> FieldFormatTypes
        {
            get
            {
                return this._fieldFormatTypes;
            }
            // Replaces the whole option list, which the view re-reads on the notification.
            set
            {
                this._fieldFormatTypes = value;
                this.OnPropertyChanged("FieldFormatTypes");
            }
        }

        /// <summary>
        /// Sets field format type (original order/alphabetical order).
        /// </summary>
        public FieldFormatType FieldFormatSelected
        {
            get
            {
                return this._fieldFormatSelected;
            }
            // The field list depends on the sort choice, so its notification is raised too, making
            // the view re-read and re-sort the fields.
            set
            {
                this._fieldFormatSelected = value;
                this.OnPropertyChanged("FieldFormatSelected");
                this.OnPropertyChanged("FieldsOfSelectedDataSourceObject");
            }
        }

        /// <summary>
        /// Gets list of fields of the selected data source object.
        /// </summary>
        public IList<HierarchicalTableFieldVm> FieldsOfSelectedDataSourceObject
        {
            // Returns a new list on each read, so callers may change it without touching the
            // table's own field collection. With no selected table or unloaded fields the list is
            // empty. With text order, fields Zip, Amount, City come back as Amount, City, Zip.
            get
            {
                IEnumerable<HierarchicalTableFieldVm> result = this.SelectedDataSourceObject == null || this.SelectedDataSourceObject.Fields == null ? new HierarchicalTableFieldVm[] { } : this.SelectedDataSourceObject.Fields.Where(f => true);

                if (this.FieldFormatSelected.FieldOrder == FieldOrder.TextOrder)
                {
                    // Sorts by DisplayName with the default string comparer, so the order is
                    // culture-sensitive.
                    result = result.OrderBy(f => f.DisplayName);
                }

                return result.ToList();
            }
        }

        /// <summary>
        /// Gets or sets selected data source object (table) entity of runtime datasource.
        /// </summary>
        public HierarchicalTableVm SelectedDataSourceObject
        {
            get
            {
                return this._selectedDataSourceObject;
            }
            // Only a table whose Fields are still null triggers a field load; tables built with
            // populated fields skip it. A load failure is logged and shown in a message box, and
            // the selection still changes.
            set
            {
                this._selectedDataSourceObject = value;

                if (this._selectedDataSourceObject != null && this._selectedDataSourceObject.Fields == null)
                {
                    try
                    {
                        this.LoadFields(this._selectedDataSourceObject);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.GetLog().Error("Error setting SelectedDataSourceObject", ex.GetBaseException());
                        MessageBox.Show(string.Format("Error loading fields for {2}. {0}{0}{1}", Environment.NewLine, ex.GetBaseException().Message, this._selectedDataSourceObject.Name), "Error");
                    }
                }
                
                // Notifications and the Preview can-execute refresh run whether or not the field
                // load succeeded, since CanDoPreview also checks the fields.
                this.OnPropertyChanged("SelectedDataSourceObject");
                this.OnPropertyChanged("FieldsOfSelectedDataSourceObject");
                (this.Preview as DynamicCommand).RaiseCanExecuteChanged();
            }
        }

        public bool IncludePrecedingLoad
        {
            get
            {
                return includePrecedingLoad;
            }
            // Only a real change raises the notification and regenerates the query text, so
            // setting the same value twice does nothing.
            set
            {
                if (includePrecedingLoad != value)
                {
                    includePrecedingLoad = value;
                    this.OnPropertyChanged("IncludePrecedingLoad");
                    this.UpdateQueryText();
                }
            }
        }

        public bool IsPrecedingLoadVisible
        {
            get
            {
                return isPrecedingLoadVisible;
            }
            // Set during Initialize from the query builder's decision for the current connection.
            set
            {
                isPrecedingLoadVisible = value;
                this.OnPropertyChanged("IsPrecedingLoadVisible");
            }
        }

        public string QueryText
        {
            get { return _QueryText; }
        }

        public string RawQueryText
        {
            // Unlike QueryText this is built on every read with BuildForPreview and without the
            // connection properties, and it yields an empty string rather than a placeholder when
            // no tables exist. Only the first root table is used.
            get
            {
                if (_datasourceObjects.Count == 0)
                    return "";
                else
                    return queryBuilderService.BuildForPreview(sourceInfoMetadata, _datasourceObjects[0].Metadata, ConvertTableVmToTableInfo(_datasourceObjects[0]), null);
            }
        }

        /// <summary>
        /// Null until Initialize runs, which HasRequiredSelectProperties treats as having none.
        /// </summary>
        public List<PropertyModel> RequiredSelectProperties { get; private set; }

        public SelectPrerequisiteType SelectPrerequisiteType { get; private set; }

        public Boolean HasRequiredSelectProperties { get { return RequiredSelectProperties != null && RequiredSelectProperties.Count > 0; } }

        public PreviewDataViewModel PreviewViewModel { get; private set; }

        /// <summary>
        /// Gets or sets list of hierarchical tables of runtime data source.
        /// </summary>
        public IList<HierarchicalTableVm> HTables
        {
            get
            {
                return this._datasourceObjects;
            }
            // Every replacement of the tree, including clearing it to an empty list, regenerates
            // the query text before notifying the view.
            set
            {
                this._datasourceObjects = value;
                this.UpdateQueryText();
                this.OnPropertyChanged("HTables");
            }
        }
        
        /// <summary>
        /// Order matters here: properties are built and overridden, registered for change events
        /// and handed to the editor controller before their dependent updates are evaluated, and
        /// tables load only after that and only when every property has a value.
        /// </summary>
        public void Initialize(IConnectionProperties connectionPropertiesInstance, Action<Nullable<bool>> acceptDelegate)
        {
            connectionProperties = connectionPropertiesInstance;
            _acceptDelegate = acceptDelegate;
            IsPrecedingLoadVisible = queryBuilderService.ShowIncludeLoadStatement(connectionProperties);

            // No engine is available from the dialog, so the unavailable call context is passed.
            sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProperties, EngineCallContext.UnavailableEngineCallContext);

            SelectPrerequisiteType selectPrerequisiteType;
            var selectProps = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);

            //Connector may override SelectProperties metadata to provide custom editors, e.g. item list.
            _selectPropertiesOverrider.Override(selectProps, connectionProperties);

            // Each property metadata entry becomes an editing model through InitializeViewModel,
            // which also hooks its command handler.
            var viewModels = selectProps.Select(InitializeViewModel);
            SelectPrerequisiteType = selectPrerequisiteType;
            RequiredSelectProperties = new List<PropertyModel>(viewModels);
            RequiredSelectProperties.ForEach(pm => pm.RegisterPropertyChange(this.PropertyModelPropertyChanged));
            editorController.UpdatePropertyModels(RequiredSelectProperties);

            //Evaluate property updates after set of properties has been built
            var propertyUpdates = new List<PropertyUpdateInfo>();
            // Each property is evaluated against the full set, and all resulting updates are
            // applied in one batch.
            RequiredSelectProperties.ForEach(pm => propertyUpdates.AddRange(editorController.EvaluatePropertyChange(RequiredSelectProperties, pm, null)));
            editorController.ApplyPropertyUpdates(propertyUpdates);

            bool isValid;
            var currentValues = this.GetSelectValues(out isValid);

            if (isValid)
            {
                LoadObjects(currentValues);
            }
            // The first property's dependency index marks the first level of option lists to fill.
            // With indexes 0, 0 and 1, the two properties at 0 load here and the one at 1 loads
            // later when one of them changes. No properties means index 0 and nothing loads.
            var startingDependencyIndex = RequiredSelectProperties.Any() ? RequiredSelectProperties.First().DependencyIndex : 0;
            RequiredSelectProperties.Where(pm => pm.DependencyIndex == startingDependencyIndex).ToList().ForEach(this.LoadItems);
        }

        private void PropertyModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            try
            {
                // LoadItems sets SelectedValue, which raises further change events; only Value
                // changes go on past this check.
                if (propertyChangedEventArgs.PropertyName != nameof(PropertyModel.Value)) //avoid extra loads invoked by raise of PropChanged from LoadItems()
                    return;

                bool isValid;
                var noTableRefresh = false;
                var changedProperty = sender as PropertyModel;
                if (changedProperty != null)
                {
                    // A property carrying the NoTableRefresh metadata tag asks for the previous
                    // field ticks to be kept after the tree is rebuilt.
                    noTableRefresh = changedProperty.HasMetadataTag("NoTableRefresh");
                    // Only properties deeper in the dependency chain than the changed one get new
                    // option lists, since their items may depend on its value.
                    RequiredSelectProperties.Where(pm => pm.DependencyIndex > changedProperty.DependencyIndex).ToList().ForEach(this.LoadItems);
                }
                var currentValues = this.GetSelectValues(out isValid);
                // The first root table's fields are captured before LoadObjects replaces every
                // table view model, so their ticks can be copied onto the new ones.
                IList<HierarchicalTableFieldVm> prevSelectstateoffields = null;
                if(HTables.Count > 0)
                    prevSelectstateoffields = HTables[0].Fields;
                if (isValid)
                {
                    LoadObjects(currentValues);
                }
                else
                {
                    // With any value still missing, the tree is cleared rather than left showing
                    // tables for old values.
                    HTables = new List<HierarchicalTableVm>();
                }
                RestoreTableSelectionState(noTableRefresh , prevSelectstateoffields);
            }
            catch (Exception ex)
            {
                LoggingService.GetLog().Error("Error loading objects in PropertyModelPropertyChanged.", ex.GetBaseException());
                MessageBox.Show(string.Format("Error loading objects. {0}{0}{1}", Environment.NewLine, ex.GetBaseException().Message), "Error");
            }
        }
        /// <summary>
        /// Copies ticks only when the tag is set and the first root table has no nested tables.
        /// Equal counts copy tick by position. With more fields than before, for example 3 growing
        /// to 5, all 5 are ticked if the first previous field was ticked. With fewer, the new first
        /// field is ticked only when every previous field was ticked. Any failure here is only
        /// logged.
        /// </summary>
        private void RestoreTableSelectionState(bool noTableRefresh , IList<HierarchicalTableFieldVm> prevStateofFields)  //restore checked fields
        {
            try
            {
                if (noTableRefresh && HTables[0].NestedTables.Count == 0)
                {
                    var currentstateoffields = HTables[0].Fields;
                    if (currentstateoffields.Count == prevStateofFields.Count)
                    {
                        for (int index = 0; index < currentstateoffields.Count; index++)
                        {
                            currentstateoffields[index].IsChecked = prevStateofFields[index].IsChecked;
                        }
                    }
                    else if (currentstateoffields.Count > prevStateofFields.Count)
                    {
                        if (prevStateofFields[0].IsChecked) //keep all fields sected if previously opted for all fields.
                        {
                            foreach (var htf in currentstateoffields)
                            {
                                htf.IsChecked = true;
                            }
                        }
                    }
                    else
                    {
                        bool areAllFieldsSelected = true;
                        foreach (var htf in prevStateofFields)
                        {
                            if (!htf.IsChecked)
                            {
                                areAllFieldsSelected = false;
                                break;
                            }
                        }
                        currentstateoffields[0].IsChecked = areAllFieldsSelected;
                    }
                }
            }
            catch(Exception ex)
            {
                LoggingService.GetLog().Error(ex.Message);
            }
        }
        /// <summary>
        /// Accept and ShowHelp can always run; Preview depends on CanDoPreview and is re-queried
        /// whenever the selection, ticks or query text change.
        /// </summary>
        private void InitializeCommands()
        {
            this.Accept = new DynamicCommand(x => this.DoAccept(), x => true);
            this.ShowHelp = new DynamicCommand(x => this._helpService.ShowHelp(), x => true);
            this.Preview = new DynamicCommand(x => this.DoPreview(), x => this.CanDoPreview());
        }

        /// <summary>
        /// Fills a select property's option list: dynamic collections ask the metadata service for
        /// items using the current values, even when some are still missing. Then a stored
        /// connection property with the same name and a non-null value picks the option whose value
        /// part matches it, or the default when none matches.
        /// </summary>
        private void LoadItems(PropertyModel pm)
        {
            var selectViewModel = pm as SelectPropertyModel;
            if (selectViewModel != null)
            {
                if (selectViewModel.IsStaticCollection == false)
                {
                    var currentValues = this.GetSelectValues(out var _);

                    // Each items request gets a fresh GUID as its command identifier.
                    var commandContext = new CommandContext(Guid.NewGuid().ToString(), EngineCallContext.UnavailableEngineCallContext);
                    var itemsData = this.sourceMetadataService.GetItemsByProperty(commandContext, connectionProperties, currentValues, selectViewModel.Name);

                    if (itemsData != null)
                    {
                        // Each item becomes a tuple of name then value, and later matching against
                        // stored connection values uses the value part.
                        selectViewModel.SetOptions(itemsData.Items.Select(x => new Tuple<string, string>(x.Name, x.Value)));
                    }
                }

                 var prop = connectionProperties.PropertiesList.FirstOrDefault(p => p.Name == selectViewModel.Name && p.Value != null);
                if (prop != null)
                    selectViewModel.SelectedValue = selectViewModel.Options.FirstOrDefault(tuple => tuple.Item2 == prop.Value);
            }
        }

        /// <summary>
        /// A metadata failure is shown to the user and leaves the list empty, so the tree is then
        /// cleared rather than kept with old tables.
        /// </summary>
        private void LoadObjects(Dictionary<string, object> parameters)
        {
            IEnumerable<HierarchicalTableInfo> tableInfos = new HierarchicalTableInfo[] { };

            try
            {
                bool isValid;
                tableInfos = this.sourceMetadataService.GetTableHierarchy(connectionProperties, GetTableMetadataParameters.Create(parameters), out isValid);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, LocalizableResourcesUI.SelectTreeDialogViewModel_LoadObjects_Retrieving_metadata_error);
            }
            var tableVms = tableInfos.Select(ti => this.BuildTableVm(ti));
            HTables = new List<HierarchicalTableVm>(tableVms);
        }

        /// <summary>
        /// Builds the view model tree recursively, with a null nested table list treated as empty,
        /// and links each child back to its parent. Fields are created only when the metadata says
        /// they are populated; otherwise Fields stays null, which the selection setter and
        /// CanDoPreview check.
        /// </summary>
        private HierarchicalTableVm BuildTableVm(HierarchicalTableInfo tableInfo)
        {
            var tableVm = new HierarchicalTableVm
            {
                Name = tableInfo.TableName,
                Metadata = tableInfo,
                NestedTables = new System.Collections.ObjectModel.ObservableCollection<HierarchicalTableVm>((tableInfo.NestedTables ?? new List<HierarchicalTableInfo>()).Select(this.BuildTableVm))
            };

            foreach (var ntVm in tableVm.NestedTables)
            {
                ntVm.Parent = tableVm;
            }

            if (tableInfo.HasFieldsPopulated)
            {
                tableVm.Fields = new System.Collections.ObjectModel.ObservableCollection<HierarchicalTableFieldVm>(tableInfo.Fields.Select(f => BuildFieldVm(tableVm, f)));
            }

            // Every table in the tree, nested ones included, reports its changes to this view
            // model.
            tableVm.Changed += this.TableVmOnChanged;

            return tableVm;
        }

        /// <summary>
        /// A table whose IsChecked is true becomes the selected table; unticking leaves the
        /// selection as it was. The query text is regenerated in either case.
        /// </summary>
        private void TableVmOnChanged(object sender, EventArgs eventArgs)
        {
            if (((HierarchicalTableVm)sender).IsChecked == true)
            {
                this.SelectedDataSourceObject = (HierarchicalTableVm)sender;
            }
            this.UpdateQueryText();
        }

        private static HierarchicalTableFieldVm BuildFieldVm(HierarchicalTableVm tableVm, FieldInfo fieldInfo)
        {
            // The alias is shown when present, while the full name from FieldMetadata is what goes
            // into queries.
            return new HierarchicalTableFieldVm
            {
                Name = fieldInfo.Alias ?? fieldInfo.Name,
                FieldMetadata = fieldInfo,
                Parent = tableVm
            };
        }

        private void LoadFields(HierarchicalTableVm tableVm)
        {
            throw new NotSupportedException("GetFields should have pk/fk keys");
        }

        /// <summary>
        /// Both query texts are announced, and Preview availability is rechecked because tick
        /// changes also reach here.
        /// </summary>
        private void UpdateQueryText()
        {
            _QueryText = CreateQueryText();
            this.OnPropertyChanged("RawQueryText");
            this.OnPropertyChanged("QueryText");
            (this.Preview as DynamicCommand).RaiseCanExecuteChanged();
        }

        private string CreateQueryText()
        {
            // Built for the first root table. Ticked fields of every nested table are included. The
            // constructor that takes a table list has no query builder, and so no text.
            return _datasourceObjects.Count == 0 ? "-- No data --" : 
            queryBuilderService?.Build(sourceInfoMetadata,
            _datasourceObjects[0].Metadata,
            ConvertTableVmToTableInfo(_datasourceObjects[0]),
            null,
            connectionProperties: connectionProperties);
        }

        /// <summary>
        /// Walks the properties in order and stops at the first one with a null value, marking the
        /// result invalid and returning only the values gathered so far. Sub-property values are
        /// added under their own names after their parent's value.
        /// </summary>
        private CustomParametersDictionary GetSelectValues(out bool isValid)
        {
            var selectValues = new CustomParametersDictionary();
            isValid = true;
            foreach (var pm in this.RequiredSelectProperties)
            {
                if (pm.Value == null)
                {
                    isValid = false;
                    break;
                }

                selectValues.Add(pm.Name, pm.GetValueAsObject());

                if (pm.SubPropertyModelList != null)
                {
                    pm.SubPropertyModelList.ForEach(subProp =>
                                                    {
                                                        selectValues.Add(subProp.Name, subProp.GetValueAsObject());
                                                    });
                }
            }
            return selectValues;
        }

        /// <summary>
        /// Does nothing when Initialize has not supplied a delegate.
        /// </summary>
        private void DoAccept()
        {
            if (_acceptDelegate != null)
            {
                _acceptDelegate(true);
            }
        }

        /// <summary>
        /// Builds the preview query from the first root table after clearing selected field names
        /// on tree nodes whose table key differs from the selected table's key, so the preview is
        /// tied to the selected table. Errors are logged with the query text and shown with a
        /// localized message.
        /// </summary>
        private void DoPreview()
        {
            string queryText = string.Empty;

            try
            {
                var rootTableVm = this._datasourceObjects[0];
                var fieldInfos = ConvertTableVmToTableInfo(rootTableVm);
                fieldInfos.TreeForeach(t => t.NestedTables, t => t.SelectedFieldFullNames.Clear(), t => t.TableKey != this.SelectedDataSourceObject.Metadata.Key);
                queryText = queryBuilderService.BuildForPreview(sourceInfoMetadata, rootTableVm.Metadata, fieldInfos, null);

                bool isValid;
                // Validity is not checked here; the select values gathered so far are passed to
                // the preview as metadata parameters.
                var parameters = GetTableMetadataParameters.Create(GetSelectValues(out isValid));

                this.PreviewViewModel.Preview(this.connectionProperties, queryText, parameters, EngineCallContext.UnavailableEngineCallContext);
            }
            catch (Exception x)
            {
                LoggingService.GetLog().Error(string.Format("An error occurred previewing the data: {0})", queryText), x.GetBaseException());
                MessageBox.Show(LocalizableResourcesUI.PreviewErrorMessage, LocalizableResourcesUI.PreviewErrorTitle);
            }
        }

        /// <summary>
        /// Commands triggered from a property editor are routed to DoExecuteCommand.
        /// </summary>
        private PropertyModel InitializeViewModel(Property property)
        {
            var editingModel = this.propertiesEditingAdapter.GetEditingModel(property, false);
            editingModel.ExecuteCommandHandlerDelegate = this.DoExecuteCommand;

            return editingModel;
        }

        /// <summary>
        /// Runs a property editor command through the editor controller with the connection
        /// properties and current raw query, applies the returned property updates, and shows any
        /// notification it returns. Failures are shown and logged with the command ID.
        /// </summary>
        private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
        {
            try
            {
                var commandParameters = new SelectDialogCommandParameters(connectionProperties, RawQueryText);
                var propertyUpdates = editorController.ExecuteCommand(commandViewModel.Id, commandParameters, out var notificationInfo);

                editorController.ApplyPropertyUpdates(propertyUpdates);
                if (notificationInfo != null)
                    MessageBox.Show(notificationInfo.Description, notificationInfo.Title);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.GetBaseException().Message, "Error");
                LoggingService.GetLog().Error(string.Format("An error occurred executing command {0}", commandViewModel.Id), x.GetBaseException());
            }
        }

        /// <summary>
        /// Turns the view-model tree into SelectedFieldsInfo nodes. Each node is keyed by its
        /// table's metadata Key and holds only the ticked fields' full names (none while its
        /// fields are not loaded), and its children follow NestedTables.
        /// </summary>
        private static SelectedFieldsInfo ConvertTableVmToTableInfo(HierarchicalTableVm hTableVm)
        {
            return hTableVm.DeepConvert(t => t.NestedTables,
                                        t => new SelectedFieldsInfo(t.Metadata.Key,
                                            (t.Fields ?? Enumerable.Empty<HierarchicalTableFieldVm>()).Where(f => f.IsChecked)
                                                    .Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName)), null),
                                        (info, infos) => { info.NestedTables = infos.ToList(); }); 
        }

        /// <summary>
        /// Preview is allowed only when a table is selected, its fields are loaded and at least
        /// one of them is ticked.
        /// </summary>
        private bool CanDoPreview()
        {
            return this.SelectedDataSourceObject == null || this.SelectedDataSourceObject.Fields == null ? false : this.SelectedDataSourceObject.Fields.Any(f => f.IsChecked);
        }
    }
}
