using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Properties;
using Garvovex.Connectors.SDK.Common.Utilities;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// Interaction logic for SelectTreeControl.xaml
    /// </summary>
    public partial class SelectTreeControl : UserControl
    {
        /// <summary>
        /// ViewModels below keep all selection state, and this control adds no behaviour past
        /// InitializeComponent.
        /// </summary>
        public SelectTreeControl()
        {
            InitializeComponent();
        }
    }

 #region TreeModels

    /// <summary>
    /// View model class implementing <see cref="INotifyPropertyChanged"/>, supporting tree-like hierarchy and tri-state check box.
    /// </summary>
	[System.Diagnostics.DebuggerDisplay("{_name}({_isChecked})")]
    public class HierarchicalTableVm : ViewModelBase
    {
        #region Constructors
        /// <summary>
        /// Constructs a <see cref="HierarchicalTableVm"/>.
        /// </summary>
        public HierarchicalTableVm()
        {
            Fields = new ItemsChangeObservableCollection<HierarchicalTableFieldVm>();
        }
        #endregion

        #region Members

        /// <summary>
        /// Key that AutoCheckKeys checks when a nested table's FkFieldVm is on a path through this
        /// table. Null means this table adds no key.
        /// </summary>
        public HierarchicalTableFieldVm PkFieldVm { get; set; }
        /// <summary>
        /// Key linking this table to Parent. AutoCheckKeys checks it together with
        /// Parent.PkFieldVm, and null skips it.
        /// </summary>
        public HierarchicalTableFieldVm FkFieldVm { get; set; }

        public bool HasSelectedFields => Fields.Any(f => f.IsChecked);
        public bool HasSelectedDataFields => DataFields.Any(f => f.IsChecked);

        private ItemsChangeObservableCollection<HierarchicalTableFieldVm> _fields;
        private ObservableCollection<HierarchicalTableVm> _nestedTables = new ObservableCollection<HierarchicalTableVm>();
        private HierarchicalTableVm _parent;
        private bool? _isChecked = false;
        private string _name;
        /// <summary>
        /// These three are static, so every table in every tree shares them. A call in progress on
        /// one table blocks AutoCheckKeys and holds back Changed for all tables.
        /// </summary>
        private static bool _autoCheckKeysExecuting = false;
        private static int _onFieldChangedEntrancyCounter = 0;
        private static int _onTableChangedEntrancyCounter = 0;

        #region Callbacks
        /// <summary>
        /// Method registered to the Fields collection ItemPropertyChanged event.
        /// Responsible for table and field state changes and AutoCheckKeys execution.
        /// </summary>
        /// <param name="sender">A <see cref="HierarchicalTableFieldVm"/> field.</param>
         private void FieldsOnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // update check state is fired automatically for silent changes.
            if (!((HierarchicalTableFieldVm)sender).LastCheckedChangeFromUser)
            {
                // Silent changes come from cascades and AutoCheckKeys. They only refresh the
                // tri-state upward and never re-run AutoCheckKeys or raise Changed, which ends the
                // recursion.
                UpdateCheckStateUp();
                return;
            }

            // avoid AutoCheckKeys while selecting/deselecting a range of fields
            var numOfChecked = Fields.Count(f => f.IsChecked);
            // With 10 fields, having 2 to 8 checked takes this shortcut, while 0, 1, 9 or 10 take
            // the full path. The shortcut also leaves the table's tri-state and the keys
            // untouched.
            if (numOfChecked > 1 && numOfChecked + 1 < Fields.Count)
            {
                RaiseOnChanged();
                return;
            }

            // use entrance counter to call the following operations once at the end of changes series
            _onFieldChangedEntrancyCounter++;

            // change checked state of the keys if needed
            AutoCheckKeys();

            // update check state state of the tables if needed
            UpdateCheckStateUp();

            // Only the outermost call raises Changed. Nested calls return while the counter is
            // still above zero.
            _onFieldChangedEntrancyCounter--;

            // fire the change event to notify selection validation checks...
            if (_onFieldChangedEntrancyCounter == 0)
                RaiseOnChanged();
        }
        #endregion

        private void UpdateCheckStateUp()
        {
            // select/deselect logic
            if (DataFields.All(f => f.IsChecked) && NestedTables.All(t => t.IsChecked == true))
            {
                IsCheckedSilent = true;
            }
            else if (DataFields.Any(f => f.IsChecked) || NestedTables.Any(t => t.IsChecked != false))
            {
                IsCheckedSilent = null;
            }
            else
            {
                IsCheckedSilent = false;
            }

            // recursively bubble up state change on ancestors
            if (Parent != null)
            {
                Parent.UpdateCheckStateUp();
            }
        }

        /// <summary>
        /// Occurs when the check state of the table or its fields changes.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Raises the <see cref="Changed"/> event.
        /// </summary>
        protected virtual void RaiseOnChanged()
        {
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Collection of child tables for this table.
        /// </summary>
        public ObservableCollection<HierarchicalTableVm> NestedTables
        {
            get => _nestedTables;
            set
            {
                // The passed sequence is copied, so later changes to it are not seen. Parent of
                // the items is not set here.
                _nestedTables = new ObservableCollection<HierarchicalTableVm>(value);
                OnPropertyChanged(nameof(NestedTables));
            }
        }

        /// <summary>
        /// Collection of child fields for this table.
        /// </summary>
        public ObservableCollection<HierarchicalTableFieldVm> Fields
        {
            get => _fields;
            set
            {
                if (value is ItemsChangeObservableCollection<HierarchicalTableFieldVm>)
                    _fields = (ItemsChangeObservableCollection<HierarchicalTableFieldVm>)value;
                else
                {
                    _fields = new ItemsChangeObservableCollection<HierarchicalTableFieldVm>();
                    _fields.AddRange(value);
                }
                // The handler is attached on every assignment, including the one in the
                // constructor. It drives all tri-state and key updates for this table.
                _fields.ItemPropertyChanged += FieldsOnItemPropertyChanged;
                OnPropertyChanged(nameof(Fields));
            }
        }

        /// <summary>
        /// Same as <see cref="Fields"/>, excluding key columns.
        /// </summary>
        public IEnumerable<HierarchicalTableFieldVm> DataFields => Fields.Where(f => !f.IsKey);

        /// <summary>
        /// Gets or sets the parent table.
        /// </summary>
        public HierarchicalTableVm Parent
        {
            get => _parent;
            set => _parent = value;
        }

        /// <summary>
        /// Gets or sets whether the table is checked.
        /// </summary>
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // Assigning the current value does nothing and raises no events.
                if (_isChecked == value) return;

                // use entrance counter to call the change in nested items once
                _onTableChangedEntrancyCounter++;

                _isChecked = value;
                // Children change after _isChecked and before PropertyChanged, so bindings see the
                // state after the cascade.
                SetNestedItemsStates();

                OnPropertyChanged(nameof(IsChecked));

                _onTableChangedEntrancyCounter--;

                // A table cascades into nested tables through this same setter. The counter lets
                // only the outermost call raise Changed.
                if (_onTableChangedEntrancyCounter == 0)
                    RaiseOnChanged();
            }
        }

        /// <summary>
        /// Gets or sets whether the table is checked (without change events).
        /// </summary>
        public bool? IsCheckedSilent
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                // Raises IsChecked, so bindings refresh without cascading or raising Changed.
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// Gets or sets the table name.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets or sets table metadata.
        /// </summary>
        public HierarchicalTableInfo Metadata { get; set; }
        #endregion

        private void SetNestedItemsStates()
        {
            // The indeterminate state is only ever derived, never pushed down to fields or nested
            // tables.
            if (IsChecked == null)
                return;
            var status = IsChecked.Value;

            foreach (HierarchicalTableFieldVm field in Fields)
            {
                // Key fields get the same state here, and AutoCheckKeys below decides which keys
                // stay checked.
                field.IsCheckedSilent = status; // no per table events
            }

            // change checked state of the keys if needed
            AutoCheckKeys();

            // Each nested table runs its own cascade and AutoCheckKeys. The last of these calls
            // runs after every field in the subtree is set.
            foreach (HierarchicalTableVm table in NestedTables)
            {
                table.IsChecked = status;
            }
        }

        // in case PK field is selected, auto select the current and all related tables' corresponding FK field.
        public void AutoCheckKeys()
        {
            // Because the flag is static, calls from any table made while this runs are dropped,
            // not deferred.
            if (_autoCheckKeysExecuting)
                return;

            _autoCheckKeysExecuting = true;

            // Keys are resolved over the whole tree from the root, not just this table's subtree.
            HierarchicalTableVm root = this;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            // retrieve a flat list of tables from root.
            var tableList = root.Expand(t => t.NestedTables).ToList();

            // retrieve the checked tables that have at least one checked field
            var checkedTables = tableList.Where(t => t.HasSelectedDataFields).ToList();
            // Keys added here survive the final pass, and every other checked key is unchecked.
            var fieldsToKeepChecked = new HashSet<HierarchicalTableFieldVm>(); // keys to be kept checked

            // if there is more than one table with checked fields, the key columns need to be checked as well
            if (checkedTables.Count() > 1)
            {
                // Ends up as the nearest common ancestor of all checked tables, which may be one
                // of them.
                HierarchicalTableVm keyRootTable = null;

                // declared and initialized in two steps to allow for injection of
                // local functions both inside this local function and in the tree.Expand argument.
                Func<HierarchicalTableVm, bool> hasCheckedTables = null;
                hasCheckedTables = t =>
                {
                    // Count enumerates every child, so the whole tree is visited and children are
                    // tested before t, and the last assignment is the topmost qualifying table.
                    // Example: A and B checked under C under root gives C, because root has only
                    // one checked branch.
                    var checkedNestedTablesCount = t.NestedTables.Select(hasCheckedTables).Count(v => v);

                    // cache the deepest table with more than one checked table as keyRootTable
                    if (t.HasSelectedDataFields || checkedNestedTablesCount > 1)
                        keyRootTable = t;

                    return t.HasSelectedDataFields || checkedNestedTablesCount > 0;
                };
                
                // In order to identify the deepest table with more than one checked table,
                // expand from root, using a pre order traversal.
                hasCheckedTables(root);

                // keyRootTable is an ancestor of every checked table, so each walk reaches it
                // before Parent runs out. Example: with A checked inside checked B, A.FkFieldVm
                // and B.PkFieldVm are checked and B adds nothing.
                foreach (var checkedTable in checkedTables)
                {
                    HierarchicalTableVm currentTable = checkedTable;
                    while (currentTable != keyRootTable)
                    {
                        if (currentTable.FkFieldVm != null)
                        {
                            currentTable.FkFieldVm.IsCheckedSilent = true;
                            fieldsToKeepChecked.Add(currentTable.FkFieldVm);
                        }
                        currentTable = currentTable.Parent;

                        if (currentTable.PkFieldVm != null)
                        {
                            currentTable.PkFieldVm.IsCheckedSilent = true;
                            fieldsToKeepChecked.Add(currentTable.PkFieldVm);
                        }
                    }
                }
            }

            // Always, uncheck the fk\pk key fields, aside from columns that are checked
            // due to nested tables with more than one selected data column.
            var allTableFields = tableList.SelectMany(t => t.Fields.Where(f => f.IsKey && f.IsChecked));
            // With zero or one checked table, this unchecks every key field in the tree, including
            // keys checked directly by the user.
            foreach (var field in allTableFields.Except(fieldsToKeepChecked))
                field.IsCheckedSilent = false;
            
            _autoCheckKeysExecuting = false;
        }
    }

    /// <summary>
    /// View model for field. Implements <see cref="INotifyPropertyChanged"/>.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Name}({IsChecked})")]
    public class HierarchicalTableFieldVm : ViewModelBase
    {
        #region Members
        private bool _isChecked;
        private object _isEnabled;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the field's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// In Garvovex app field names can't include _, for example Fname_sl_ is displayed as Fname_sl._
        /// To preserve field name and allow the user to select fields as-is in the Select Dialog,
        /// we escape any underscore by doubling it.
        /// </summary>
        public string DisplayName => Name.Replace("_", "__");

        /// <summary>
        /// Gets or sets field's metadata. Assigned from FieldInfo object.
        /// </summary>
        public FieldInfo FieldMetadata { get; set; }

        /// <summary>
        /// Gets or sets whether the field is checked.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // There is no equality check, so assigning the current value still reaches the
                // owning table's handler.
                _isChecked = value;
                // Set before PropertyChanged so the owning table's handler can tell a user change
                // from a silent one.
                LastCheckedChangeFromUser = true;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        /// <summary>
        /// Gets or sets whether the field is checked (without change events).
        /// </summary>
        public bool IsCheckedSilent
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                // Raises the same property name as IsChecked so the check box updates, and the
                // flag marks the change as silent.
                LastCheckedChangeFromUser = false;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// Gets or sets whether the field can be checked.
        /// </summary>
        public object IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public HierarchicalTableFieldVm()
        {
            // Typed as object, so this stores a boxed true and fields start enabled.
            _isEnabled = true;
        }
        #endregion

        public HierarchicalTableVm Parent { get; set; }

        public bool IsPk { get; set; }

        public bool IsFk { get; set; }

        /// <summary>
        /// Key fields are left out of DataFields, and so out of the table's tri-state and its count
        /// of checked tables.
        /// </summary>
        public bool IsKey => IsFk || IsPk;

        public bool LastCheckedChangeFromUser { get; private set; }
    }
    #endregion
}
