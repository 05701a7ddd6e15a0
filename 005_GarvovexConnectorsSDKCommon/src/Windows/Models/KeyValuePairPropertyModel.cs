/*
 * Editing model for a property made of an editable list of name/value rows. The rows live in an
 * observable collection, so a bound view follows inserts and removals. The Add and Remove commands
 * take the row they act on as parameter and keep at least one row. The string Value of the base
 * class is hidden, since the data is held in the rows.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    /// <summary>
    /// The represention in editing environment of a key value pairs property used by extension
    /// connector.
    /// </summary>
    internal class KeyValuePairPropertyModel : PropertyModel
    {
        public KeyValuePairPropertyModel(string name,
                                 string displayName,
                                 string description,
                                 string groupName,
                                 string styleName,
                                 List<DataContracts.AttributeConditionMetadata> attributeConditionMetadataList,
                                 List<DataContracts.NameValuePair> keyValuePairs,
                                 string metadataTag,
                                 string value = null)
            : base(name,
                   displayName,
                   description,
                   groupName,
                   styleName,
                   attributeConditionMetadataList,
                   null,
                   metadataTag,
                   0,
                   value)
        {
            // keyValuePairs must not be null. An empty list yields one blank row, so there is
            // always a row to add after or to clear.
            this.NameValuePairs = new ObservableCollection<NameValuePairModel>();
            if (keyValuePairs.Count != 0)
            {
                keyValuePairs.ForEach(kvp => this.NameValuePairs.Add(new NameValuePairModel(kvp.Name, kvp.Value)));
            }
            else
            {
                this.NameValuePairs.Add(new NameValuePairModel(string.Empty, string.Empty));
            }
        }

        #region Properties...

        public ObservableCollection<NameValuePairModel> NameValuePairs { get; private set; }

        /// <summary>
        /// Hides rather than overrides PropertyModel.Value. Only callers typed as this class or a
        /// subclass read an empty string here and get NotSupportedException on write. Code holding
        /// a PropertyModel reference still reaches the base value set by the constructor.
        /// </summary>
        public new string Value
        {
            get
            {
                return string.Empty;
            }

            set
            {
                throw new NotSupportedException();
            }
        }
        #endregion Properties...

        #region Commands...

        public ICommand Add
        {
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            // A null or non-row parameter, or a row from another list, gives index
                            // -1 and nothing is added. Otherwise a blank row goes right after the
                            // selected one. For rows [A, B, C] and B it is inserted at index 2;
                            // for C, newIndex equals Count and it is appended.
                            var index = NameValuePairs.IndexOf(vm as NameValuePairModel);
                            if (index != -1)
                            {
                                // Add another blank line after the selected line
                                var newIndex = index + 1;
                                var newItem = new NameValuePairModel();
                                if (newIndex < NameValuePairs.Count)
                                {
                                    NameValuePairs.Insert(newIndex, newItem);
                                }
                                else
                                {
                                    NameValuePairs.Add(newItem);
                                }
                            }
                        },
                        arg => true);
            }
        }

        public ICommand Remove
        {
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            var model = vm as NameValuePairModel;
                            if (NameValuePairs.Contains(model))
                            {
                                // Rows are removed only while more than one remains. The last row
                                // is blanked in place, so the list is never empty.
                                if (NameValuePairs.Count > 1)
                                {
                                    // Now remove the selected row
                                    NameValuePairs.Remove(model);
                                }
                                else
                                {
                                    // We cannot delete it, so simply we clear the value
                                    model.Value = string.Empty;
                                    model.Name = string.Empty;
                                }
                            }
                        },
                        arg => true);
            }
        }


        #endregion Commands...
    }
}
