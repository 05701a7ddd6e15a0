/*
 * Drives a dialog where the user picks a source table and some of its fields and gets a query
 * script built from them. Initialize reads the required select properties from connector metadata
 * and wraps them in editing models. A background operation then loads their options, and loads the
 * table list once every property has a value. A change to a property value reloads the options of
 * later-dependent properties and reloads the tables. Selecting a table loads its fields on first
 * use, and each change to SelectedFields rebuilds the query text, optionally with a preceding
 * LOAD. Initialize must run before the commands or handlers that read connectionProperties or
 * RequiredSelectProperties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
	public class SelectDialogViewModel : WaitingViewModelBase, ISelectDialogViewModel
	{
		#region private fields
		private readonly ISourceMetadataService sourceMetadataService;
		private readonly IConnectorMetadataService connectorMetadataService;
		private readonly IQueryBuilderService queryBuilderService;
		private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
		private readonly IEditorController editorController;

		/// <summary>
		/// Set only by Initialize and null before it; metadata calls, LoadItems and the accept and
		/// command handlers all read it.
		/// </summary>
		private IConnectionProperties connectionProperties;
		/// <summary>
		/// Fetched inside Initialize's background operation, so query building uses whatever is
		/// here once that operation has run.
		/// </summary>
		private SourceInfoMetadata sourceInfoMetadata;

		private SelectBuilderObject _selectedDataSourceObject;
		private ObservableCollection<SelectBuilderField> _selectedFields;

		private IList<SelectBuilderField> fields = new List<SelectBuilderField>();
		private IList<SelectBuilderObject> _datasourceObjects;
		private IList<FieldFormatType> _fieldFormatTypes;
		private FieldFormatType _fieldFormatSelected;

		/// <summary>
		/// Called with true by DoAccept after any load wrapping succeeds; may be null, which
		/// DoAccept checks.
		/// </summary>
		private Action<bool?> _acceptDelegate;
		private bool includePrecedingLoad;
		/// <summary>
		/// An empty value is read by the QueryText getter as "not generated yet", which triggers a
		/// lazy rebuild.
		/// </summary>
		private string currentQueryText = string.Empty;
		private bool isPrecedingLoadVisible = true;
		private bool generatesCustomLoadStatement;
		private readonly ISelectPropertiesOverrider _selectPropertiesOverrider;
		/// <summary>
		/// Set by SetViewClosed so background operations that finish after the dialog closes log
		/// errors but show no message boxes.
		/// </summary>
		private bool _isViewClosed;

		private readonly HelpService _helpService;
		#endregion

		public SelectDialogViewModel(
			ISourceMetadataService sourceMetadataService,
			IConnectorMetadataService connectorMetadataService,
			IQueryBuilderService queryBuilderService,
			IPropertiesEditingAdapter propertiesEditingAdapter,
			PreviewDataViewModel previewDataViewModel,
			[KeyFilter("SelectEditorController")] IEditorController editorController,
			ISelectPropertiesOverrider selectPropertiesOverrider)
		{
			this.sourceMetadataService = sourceMetadataService;
			this.connectorMetadataService = connectorMetadataService;
			this.queryBuilderService = queryBuilderService;
			this.propertiesEditingAdapter = propertiesEditingAdapter;
			this.editorController = editorController;
			_selectPropertiesOverrider = selectPropertiesOverrider;
			_helpService = new HelpService(connectorMetadataService);
			// Commands must exist before the CollectionChanged subscription below, because that
			// handler casts Preview to refresh its can-execute state.
			InitializeCommands(null);

			_selectedFields = new ObservableCollection<SelectBuilderField>();
			_selectedFields.CollectionChanged += _selectedFields_CollectionChanged;

			FieldFormatTypes = new List<FieldFormatType>
			{
				new FieldFormatType { FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText },
				new FieldFormatType { FieldOrder = FieldOrder.TextOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText }
			};
			// Must be non-null before FieldsOfSelectedDataSourceObject is read, since its getter
			// reads FieldOrder without a null check.
			FieldFormatSelected = FieldFormatTypes[0];

			InitializeCommands(null);

			// The preview view model is later given the raw query text by DoPreview.
			PreviewViewModel = previewDataViewModel;
		}

		//Constructor for external consumers.
		public SelectDialogViewModel(IList<SelectBuilderObject> objects, ISelectPropertiesOverrider selectPropertiesOverrider)
		{
			_datasourceObjects = objects;
			_selectPropertiesOverrider = selectPropertiesOverrider;
			_helpService = new HelpService(connectorMetadataService);
			InitializeCommands(null);

			_selectedFields = new ObservableCollection<SelectBuilderField>();
			_selectedFields.CollectionChanged += _selectedFields_CollectionChanged;

			FieldFormatTypes = new List<FieldFormatType>
			{
				new FieldFormatType { FieldOrder = FieldOrder.OriginalOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_OriginalOrderText },
				new FieldFormatType { FieldOrder = FieldOrder.TextOrder, FieldOrderDescriprion = LocalizableResourcesUI.SelectDialogSort_AlphabeticallOrderText }
			};
			FieldFormatSelected = FieldFormatTypes[0];
		}

		//Constructor for testing purposes
		public SelectDialogViewModel(HelpService helpService)
		{ }

		public ICommand Accept { get; private set; }
		public ICommand ShowHelp { get; private set; }
		public ICommand Preview { get; private set; }

		public IList<FieldFormatType> FieldFormatTypes
		{
			get
			{
				return _fieldFormatTypes;
			}
			set
			{
				_fieldFormatTypes = value;
				OnPropertyChanged("FieldFormatTypes");
			}

		}

		public FieldFormatType FieldFormatSelected
		{
			get
			{
				return _fieldFormatSelected;
			}
			set
			{
				_fieldFormatSelected = value;
				OnPropertyChanged("FieldFormatSelected");
				// Changing the sort order also raises a change for the field list, so a bound view
				// reads it again in the new order.
				OnPropertyChanged("FieldsOfSelectedDataSourceObject");
			}
		}

		public IList<SelectBuilderField> Fields
		{
			get
			{
				return fields;
			}
			private set
			{
				fields = value;
				OnPropertyChanged("Fields");
			}
		}

		public IList<SelectBuilderField> FieldsOfSelectedDataSourceObject
		{
			get
			{

				// Builds a new list on every read; with no selected table the result is an empty
				// list.
				IEnumerable<SelectBuilderField> fields =
					SelectedDataSourceObject == null ? new SelectBuilderField[] {} : SelectedDataSourceObject.Fields.Where(f => true);

				// Sorts by DisplayName with the default string comparer, e.g. "b", "A", "c" become
				// "A", "b", "c"; OriginalOrder keeps the metadata order.
				if (FieldFormatSelected.FieldOrder == FieldOrder.TextOrder)
				{
					fields = fields.OrderBy(f => f.DisplayName);
				}

				return fields.ToList();
			}
		}

		public SelectBuilderObject SelectedDataSourceObject
		{
			get
			{
				return _selectedDataSourceObject;
			}
			set
			{
				// The backing field changes at once, but both change notifications are raised only
				// after the background field load finishes.
				_selectedDataSourceObject = value;

				RunLongOperation(() =>
				{
					if (_selectedDataSourceObject != null) // Need to race condition for object deselection on item click
					{
						/**
							* Objects contains only the table and any fields associated with it
							* This applies to file objects that get their fields from the definition.
							* For other sources, the object is added when fields are retrieved.
							*/
						if (_selectedDataSourceObject.Fields == null)
						{
							// Fields stay null until loaded; filling them here means selecting the
							// same table again makes no new metadata call.
							LoadFields(_selectedDataSourceObject);
						}
					}

					OnPropertyChanged("SelectedDataSourceObject");
					OnPropertyChanged("FieldsOfSelectedDataSourceObject");
				},
				(ex) =>
				{
					LogAndShowError(ex, "Error loading fields.");
					// Raised on failure too, so a bound list reads the field list again rather
					// than keeping the old table's fields.
					OnPropertyChanged("FieldsOfSelectedDataSourceObject");
				});
			}
		}
		public bool IncludePrecedingLoad
		{
			get
			{
				return includePrecedingLoad;
			}
			set
			{
				// The equality check skips rebuilding the query when the checkbox value is set to
				// what it already is.
				if (includePrecedingLoad != value)
				{
					includePrecedingLoad = value;
					OnPropertyChanged("IncludePrecedingLoad");
					// Rebuilds the text so the preceding LOAD is added or dropped at once.
					UpdateQueryText();
				}
			}
		}

		public bool IsPrecedingLoadVisible
		{
			get
			{
				return isPrecedingLoadVisible;
			}

			set
			{
				isPrecedingLoadVisible = value;
				OnPropertyChanged("IsPrecedingLoadVisible");
			}
		}

		public bool GeneratesCustomLoadStatement
		{
			get
			{
				return generatesCustomLoadStatement;
			}
			set
			{
				generatesCustomLoadStatement = value;
				OnPropertyChanged("GeneratesCustomLoadStatement");
			}
		}

		// This is the returned SQL query (currently shown in the main textarea)
		public string QueryText
		{
		 get
			{
				if (string.IsNullOrEmpty(currentQueryText)) //really means not generated yet
				{
					// Passes false so the getter does not raise a QueryText change while QueryText
					// is being read.
					UpdateQueryText(false);
				}

				return currentQueryText;
			}
		 set
		 {
				// Stores user-edited or accepted text verbatim without raising QueryText; Preview
				// is refreshed because CanDoPreview reads RawQueryText, which is derived from this
				// text.
				currentQueryText = value;
				UpdateCanPreviewState();
			}
		}

		// This is only the main query without the LOAD
		// e.g. for adPreview page needs plain select statement
		public string RawQueryText
		{
			get
			{
				string strippedText = string.Empty;
				// In read-only mode the preview query is rebuilt from metadata with
				// BuildForPreview instead of from the shown text; with no table selected it stays
				// empty.
				if (IsSelectReadonly)
				{
					if (SelectedDataSourceObject != null)
					{
						var selectedFieldsInfo = new SelectedFieldsInfo(
								SelectedDataSourceObject.TableMetadata.Key,
								_selectedFields.Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName)).ToList());

						strippedText = queryBuilderService.BuildForPreview(sourceInfoMetadata, SelectedDataSourceObject.TableMetadata, selectedFieldsInfo, SelectedDataSourceObject.TableMetadata.TableQualifiers);
					}
				}
				else
				{
					// In editable mode the user's current text is used, minus any leading LOAD
					// statements.
					strippedText = StripLoadStatement(currentQueryText);
				}
				return strippedText;
			}
		}

		public ObservableCollection<SelectBuilderField> SelectedFields
		{
			get
			{
				return _selectedFields;
			}
			set
			{
				_selectedFields = value;
				// Rebuilds the query text from the newly assigned collection.
				UpdateQueryText();
			}
		}

		public IList<SelectBuilderObject> DatasourceObjects
		{
			get
			{
				return _datasourceObjects;
			}
			set
			{
				_datasourceObjects = value;
				OnPropertyChanged("DatasourceObjects");
			}
		}

		public List<PropertyModel> RequiredSelectProperties { get; private set; }

		public SelectPrerequisiteType SelectPrerequisiteType { get; private set; }

		public bool IsSelectReadonly { get; private set; }

		public bool HasRequiredSelectProperties
		{
			get
			{
				// False until Initialize has set a non-empty list.
				return RequiredSelectProperties != null && RequiredSelectProperties.Count > 0;
			}
		}

		public PreviewDataViewModel PreviewViewModel { get; private set; }

		public List<CommandViewModel> SelectScriptCommands { get; private set; }

		public void Initialize(IConnectionProperties connectionPropertiesInstance, Action<bool?> acceptDelegate)
		{
			connectionProperties = connectionPropertiesInstance;
			_acceptDelegate = acceptDelegate;

			// Assigned to the field, not the property, so no query rebuild runs before the source
			// metadata is loaded.
			includePrecedingLoad = queryBuilderService.IncludeLoadStatementDefault(connectionProperties);
			IsPrecedingLoadVisible = queryBuilderService.ShowIncludeLoadStatement(connectionProperties);
			GeneratesCustomLoadStatement = queryBuilderService.GeneratesCustomLoadStatement(connectionProperties);

			SelectPrerequisiteType selectPrerequisiteType;
			IList<Property> requiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);

			// The overrider may change the required properties before they are wrapped in editing
			// models.
			_selectPropertiesOverrider.Override(requiredSelectProperties, connectionProperties);

			// InitializeViewModel also sets DoExecuteCommand as each model's command handler.
			IEnumerable<PropertyModel> requiredSelectPropertyModels = requiredSelectProperties.Select(InitializeViewModel);
			RequiredSelectProperties = new List<PropertyModel>(requiredSelectPropertyModels);
			SelectPrerequisiteType = selectPrerequisiteType;

			// Every model reports value changes to PropertyModelPropertyChanged, which reloads
			// dependents and tables.
			RequiredSelectProperties.ForEach(pm => pm.RegisterPropertyChange(PropertyModelPropertyChanged));

			var sourceConfiguration = connectorMetadataService.GetSourceConfiguration(connectionProperties.SetKey);
			// When edits are not allowed, RawQueryText is built from metadata instead of from the
			// text box.
			IsSelectReadonly = !sourceConfiguration.AllowSelectEdit;

			SelectScriptCommands = sourceConfiguration.SelectScriptCommands.Select(cmd => new CommandViewModel(cmd.Id, cmd.DisplayName, cmd.Description, SelectScriptCommandHandler, cmd.IsEnabled, cmd.IsVisible)).ToList();

			// Stores the calling thread's dispatcher before the background work starts;
			// ExecuteInUIThread calls later in this class are made from that background work.
			CurrentViewDispatcher = Dispatcher.CurrentDispatcher;
			RunLongOperation(() =>
			{
				editorController.UpdatePropertyModels(RequiredSelectProperties);

				sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProperties, EngineCallContext.UnavailableEngineCallContext);
				bool isValid;
				// Tables load at once only when every required property already has a value, e.g.
				// values saved on the connection.
				CustomParametersDictionary selectValues = GetSelectValues(out isValid);
				if (isValid)
				{
					LoadObjects(selectValues);
				}

				// Uses the first property's DependencyIndex, not the minimum. With indexes 0, 0,
				// 1, the two index-0 properties load options now; the index-1 one loads when an
				// earlier value changes.
				int startingDependencyIndex = RequiredSelectProperties.Any() ? RequiredSelectProperties.First().DependencyIndex : 0;

				RequiredSelectProperties
					.Where(pm => pm.DependencyIndex == startingDependencyIndex)
					.ToList()
					.ForEach(LoadItems);
			},
			ex =>
				{
					LogAndShowError(ex, "Error loading property items.");
				});
		}

		/// <summary>
		/// Removes leading LOAD statements up to their semicolons. "LOAD a, b;\r\n\r\nSQL SELECT a,
		/// b FROM t;" is trimmed, cut after the first ';' and trimmed again to "SQL SELECT a, b
		/// FROM t;". The check is case-sensitive, so "load " is kept.
		/// </summary>
		public static string StripLoadStatement(string fullStatement)
		{
			string strippedText = fullStatement.Trim();
			// Loops so that several stacked LOAD statements are all removed.
			while (strippedText.StartsWith("LOAD "))
			{
				int index = strippedText.IndexOf(';');
				// Stops without change when there is no ';' or it is the last character, so "LOAD
				// a;" is returned whole.
				if (index == -1 || index == strippedText.Length - 1)
				{
					break;
				}

				strippedText = strippedText.Substring(index + 1).Trim();
			}
			return strippedText;
		}

		private void SelectScriptCommandHandler(CommandViewModel commandViewModel)
		{
			RunLongOperation(() =>
			{
				IUserNotificationInfo userNotification;
				// Commands receive the current raw query, so read-only sources pass the
				// metadata-built preview query.
				var propertyUpdates = editorController.ExecuteCommand(commandViewModel.Id, new SelectDialogCommandParameters(connectionProperties, RawQueryText), out userNotification);
				editorController.ApplyPropertyUpdates(propertyUpdates);

				if (userNotification != null && !_isViewClosed)
				{
					// Shown through ExecuteInUIThread because this code runs inside the long
					// operation.
					this.ExecuteInUIThread(() => System.Windows.MessageBox.Show(userNotification.Description, userNotification.Title));
				}
			});
		}

		public void SetViewClosed()
		{
			_isViewClosed = true;
		}

		private void PropertyModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Only Value changes matter; any other property notification from the models is
			// ignored.
			if (propertyChangedEventArgs.PropertyName != "Value")
			{
				return;
			}

			PropertyModel changedProperty = sender as PropertyModel;

			RunLongOperation(() =>
			{
				if (changedProperty != null)
				{
					// Reloads options for every property with a higher DependencyIndex; changing
					// an index-0 value reloads indexes 1 and 2 in list order.
					RequiredSelectProperties
						.Where(pm => pm.DependencyIndex > changedProperty.DependencyIndex)
						.ToList()
						.ForEach(LoadItems);
				}

				bool isValid;
				CustomParametersDictionary selectValues = GetSelectValues(out isValid);
				if (isValid)
				{
					LoadObjects(selectValues);
				}
				else
				{
					// With any required value empty, the table list is cleared through the
					// property setter, which raises the change.
					DatasourceObjects = null;
				}
			},
			ex =>
				{
					LogAndShowError(ex, "Error loading objects.");
				});
		}

		private void _selectedFields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Each add or remove of a selected field rebuilds the query and refreshes whether
			// Preview can run.
			UpdateQueryText();
			UpdateCanPreviewState();
		}

		private void UpdateCanPreviewState()
		{
			(Preview as DynamicCommand).RaiseCanExecuteChanged();
		}

		private void InitializeCommands(EngineCallContext engineCallContext)
		{
			Accept = new DynamicCommand(x => DoAccept(), x => true);
			ShowHelp = new DynamicCommand(x => _helpService.ShowHelp(), x => true);

			// The engine call context is captured in the closure; both constructors pass null, so
			// DoPreview gets null.
			Preview = new DynamicCommand(x => DoPreview(engineCallContext), x => CanDoPreview());
		}

		/// <summary>
		/// Only SelectPropertyModel instances take part. Dynamic option lists are fetched with the
		/// current values, even incomplete ones. A value saved on the connection is then reselected
		/// by matching the property's Name or MetadataTag.
		/// </summary>
		private void LoadItems(PropertyModel pm)
		{
			SelectPropertyModel selectViewModel = pm as SelectPropertyModel;
			if (selectViewModel != null)
			{
				if (!selectViewModel.IsStaticCollection)
				{
					bool isValid;
					CustomParametersDictionary selectValues = GetSelectValues(out isValid);

					// Any change to a dependent list makes the loaded tables stale, so they are
					// emptied before new options arrive.
					ClearObjectsList();

					// Each options request gets a new GUID string as its context id.
					var commandContext = new CommandContext(Guid.NewGuid().ToString(), EngineCallContext.UnavailableEngineCallContext);

					ItemsData items = sourceMetadataService.GetItemsByProperty(commandContext, connectionProperties, selectValues, selectViewModel.Name, null);
					if (items != null)
					{
						// Options are set on the UI thread; Item1 is the item name and Item2 the
						// value used for matching below.
						this.ExecuteInUIThread(() => selectViewModel.SetOptions(items.Items.Select(x => new Tuple<string, string>(x.Name, x.Value))));
					}
				}
				var prop = connectionProperties.PropertiesList.FirstOrDefault(p => (p.Name == selectViewModel.Name || p.MetadataTag == selectViewModel.Name) && p.Value != null);
				if (prop != null)
				{
					// Selects the option whose value equals the saved one; with no match
					// SelectedValue becomes null.
					this.ExecuteInUIThread(() => selectViewModel.SelectedValue = selectViewModel.Options.FirstOrDefault(tuple => tuple.Item2 == prop.Value));
				}
			}
		}

		private void ClearObjectsList()
		{
			// Uses an empty array rather than null, so a bound list still has a collection to
			// show.
			_datasourceObjects = new SelectBuilderObject[] { };
			OnPropertyChanged("DatasourceObjects");
		}

		/// <summary>
		/// Builds one entry per table, using the table name as both name and display name. Tables
		/// that arrive with fields get them attached now, so selecting them skips LoadFields.
		/// </summary>
		private void LoadObjects(Dictionary<string, object> parameters)
		{
			var selectValues = GetTableMetadataParameters.Create(parameters);

			IEnumerable<TableInfo> tables = sourceMetadataService.GetTables(connectionProperties, selectValues, EngineCallContext.UnavailableEngineCallContext);
			// The new list is filled first and the change is raised once at the end.
			_datasourceObjects = new List<SelectBuilderObject>();
			foreach (var table in tables)
			{
				var selectBuilderObject = new SelectBuilderObject
				{
					ObjectName = table.TableName,
					ObjectDisplayName = table.TableName,
					TableMetadata = table
				};
				if (table.HasFieldsPopulated)
				{
					SetSelectBuilderFieldsFromFieldInfos(selectBuilderObject, table.Fields);
				}

				_datasourceObjects.Add(selectBuilderObject);
			}

			OnPropertyChanged("DatasourceObjects");
		}

		private void LoadFields(SelectBuilderObject selectBuilderObject)
		{
			bool isValid;
			// Validity is not checked; the parameters are built from whatever values were
			// collected.
			var selectValues = GetSelectValues(out isValid);
			var fieldMetadataParameters = GetFieldMetadataParameters.Create(selectValues);
			fieldMetadataParameters.TableName = selectBuilderObject.ObjectName;
			fieldMetadataParameters.TableKey = selectBuilderObject.TableMetadata.Key;
			// Qualifiers are copied into a new list, or passed as null when the table has none.
			fieldMetadataParameters.TableQualifiers = selectBuilderObject.TableMetadata.TableQualifiers != null ? selectBuilderObject.TableMetadata.TableQualifiers.ToList() : null;

      IEnumerable<FieldInfo> fields = sourceMetadataService.GetFields(connectionProperties, fieldMetadataParameters, EngineCallContext.UnavailableEngineCallContext);

      SetSelectBuilderFieldsFromFieldInfos(selectBuilderObject, fields);
		}

		private void SetSelectBuilderFieldsFromFieldInfos(SelectBuilderObject selectBuilderObject,	IEnumerable<FieldInfo> fieldInfoList)
		{
			// Always assigns a new list; an empty input gives an empty, non-null list, so the
			// table is not queried again.
			selectBuilderObject.Fields = new List<SelectBuilderField>();

			foreach (var fieldInfo in fieldInfoList)
			{
				selectBuilderObject.Fields.Add(new SelectBuilderField
				{
					DisplayName = fieldInfo.Name,
					Name = fieldInfo.Name,
					FieldMetadata = fieldInfo
				});
			}
		}

		private void UpdateQueryText(bool firePropertyChange = true)
		{
			// Build the main query text
			string newQueryText = CreateQueryText();

			// An empty main query gets no preceding LOAD, so the result stays empty and counts as
			// "not generated".
			if (!string.IsNullOrEmpty(newQueryText))
			{
				// possibly prepend a preceding load statement
				if (IncludePrecedingLoad)
				{
					string precedingLoadText = CreatePrecedingLoadText();

					// Puts a blank line between the parts, e.g. "LOAD a;" + newline + newline +
					// "SQL SELECT a FROM t;".
					newQueryText = string.Format("{0}{1}{1}{2}", precedingLoadText, Environment.NewLine, newQueryText);
				}
			}
			currentQueryText = newQueryText;

			// Fire a change only if we need to
			if (firePropertyChange)
			{
				OnPropertyChanged("QueryText");
			}
		}

		private string CreateQueryText()
		{
			string queryText = string.Empty;

			// Needs both a selected table and at least one selected field; otherwise the result is
			// an empty string.
			if (_selectedFields.Any() && SelectedDataSourceObject != null)
			{
				var selectedFieldsInfo = new SelectedFieldsInfo(
					SelectedDataSourceObject.TableMetadata.Key,
					_selectedFields.Select(f => new SelectedFieldInfo(f.FieldMetadata.FullName)).ToList());

				queryText = queryBuilderService.Build(sourceInfoMetadata, SelectedDataSourceObject.TableMetadata, selectedFieldsInfo, SelectedDataSourceObject.TableMetadata.TableQualifiers);
			}

			return queryText;
		}

		private string CreatePrecedingLoadText()
		{
			string precedingLoadText = string.Empty;

			if (_selectedFields.Any())
			{
				IEnumerable<FieldInfo> columnNames = _selectedFields.Select(f => f.FieldMetadata);
				// A new builder is created per call and given the selected fields' metadata and an
				// empty second list.
				precedingLoadText = new LoadStatementBuilderService().Build(columnNames, new List<string>());
			}

			return precedingLoadText;
		}

		/// <summary>
		/// Stops at the first property with an empty value and returns the values gathered so far
		/// with isValid false: A="x", B="" gives {A: x} and false. An empty property list gives an
		/// empty dictionary and true.
		/// </summary>
		private CustomParametersDictionary GetSelectValues(out bool isValid)
		{
			CustomParametersDictionary values = new CustomParametersDictionary();
			isValid = true;
			foreach (PropertyModel property in RequiredSelectProperties)
			{
				if (string.IsNullOrEmpty(property.Value))
				{
					isValid = false;
					break;
				}

				values.Add((property.Name), property.GetValueAsObject());
			}
			return values;
		}

		private void DoAccept()
		{
			try
			{
				if (GeneratesCustomLoadStatement)
				{
					// Replaces the query through the setter with the version wrapped by a
					// generated load, before the accept delegate runs.
					QueryText = queryBuilderService.BuildWithGeneratedLoad(connectionProperties, sourceInfoMetadata, null, QueryText);
				}
				if (_acceptDelegate != null)
				{
					_acceptDelegate(true);
				}
			}
			catch (Exception ex)
			{
				// On any failure the message is shown and the accept delegate is not called.
				System.Windows.MessageBox.Show(ex.Message, "Script error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void DoPreview(EngineCallContext engineCallContext)
		{
			RunLongOperation(
				() =>
				{
					bool isValid;
					// Validity is ignored; preview uses whatever values are set.
					CustomParametersDictionary selectValues = GetSelectValues(out isValid);
					var parameters = GetTableMetadataParameters.Create(selectValues);

					PreviewViewModel.Preview(connectionProperties, RawQueryText, parameters, engineCallContext);
				},
				ex =>
				{
					SdkLogger.Error("An error occurred previewing the data", ex.GetBaseException());
					if (!_isViewClosed)
					{
						MessageBox.Show(LocalizableResourcesUI.PreviewErrorMessage, LocalizableResourcesUI.PreviewErrorTitle);
					}
				});
		}

		/// <summary>
		/// Allows preview when the raw query has non-blank text, and otherwise only when at least
		/// one field is selected; in read-only mode each check builds the preview query again.
		/// </summary>
		private bool CanDoPreview()
		{
			if (!string.IsNullOrWhiteSpace(RawQueryText))
			{
				return true;
			}

			if (SelectedFields == null || !SelectedFields.Any())
			{
				return false;
			}

			return true;
		}

		private PropertyModel InitializeViewModel(Property property)
		{
			PropertyModel viewModel = propertiesEditingAdapter.GetEditingModel(property, false /* isSubProperty */);
			// Command buttons on each property model are routed to DoExecuteCommand.
			viewModel.ExecuteCommandHandlerDelegate = DoExecuteCommand;

			return viewModel;
		}

		private void DoExecuteCommand(PropertyModel propertyModel, CommandViewModel commandViewModel)
		{
			RunLongOperation(() =>
			{
				IUserNotificationInfo userNotification;
				var propertyUpdates = editorController.ExecuteCommand(commandViewModel.Id, new SelectDialogCommandParameters(connectionProperties, RawQueryText), out userNotification);
				editorController.ApplyPropertyUpdates(propertyUpdates);

				if (userNotification != null && !_isViewClosed)
				{
					MessageBox.Show(userNotification.Description, userNotification.Title);
				}
			},
			ex =>
				{
					// Logs the command id together with the innermost exception.
					SdkLogger.Error(string.Format("An error occurred executing command {0}", commandViewModel.Id), ex.GetBaseException());
					if (!_isViewClosed)
					{
						MessageBox.Show(ex.GetBaseException().Message, "Error");
					}
				});
		}

		/// <summary>
		/// Logs the innermost exception and, while the dialog is open, shows e.g. "Error loading
		/// fields. " followed by two line breaks and that exception's message.
		/// </summary>
		private void LogAndShowError(Exception ex, string message)
		{
			SdkLogger.Error(message, ex.GetBaseException());
			if (!_isViewClosed)
			{
				MessageBox.Show(
					String.Format("{2} {0}{0}{1}", Environment.NewLine, ex.GetBaseException().Message, message),
					"Error");
			}
		}
	}
}
