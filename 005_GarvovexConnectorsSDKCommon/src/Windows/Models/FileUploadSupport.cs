/*
 * Editing models for file-upload properties, where selected files are read into memory,
 * Base64-encoded and kept as name/value rows. FileUploadPropertyModel keeps one row per file in
 * the inherited NameValuePairs list and rebuilds a joined FileNames string after each browse.
 * FileUploadCollectionPropertyModel treats each row as one upload slot instead: a
 * NameFileValuesPair whose Value packs all its files through ConnectionStringParser and whose
 * FileNames lists them. That model's commands take the row they act on as parameter, and every
 * command getter builds a new DynamicCommand.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using System.Windows.Input;

    using IxroRa.Qvx.QvxLibrary;

    using AttributeConditionMetadata = Garvovex.Connectors.SDK.Common.DataContracts.AttributeConditionMetadata;

    /// <summary>
    /// Editing model in a file upload property.
    /// </summary>
    internal class NameFileValuesPair : NameValuePairModel
    {
        #region Fields...

        private string fileNames;

        #endregion // Fields...

        public NameFileValuesPair(string name, string value, string fileNames)
            : base(name, value)
        {
            this.FileNames = fileNames;
        }

        /// <summary>
        /// A blank row has empty strings, not null, for name, value and file names. It is used for
        /// new rows and placeholder rows.
        /// </summary>
        public NameFileValuesPair()
            : this(string.Empty,
                string.Empty,
                string.Empty)
        {
        }

        /// <summary>
        /// Display list of the file names packed into Value, separated by ';'. It is not derived
        /// from Value automatically, so callers set both. Every assignment notifies, even an
        /// unchanged one.
        /// </summary>
        public string FileNames
        {
            get
            {
                return fileNames;
            }

            set
            {
                fileNames = value;
                this.OnPropertyChanged("FileNames");
            }
        }
    }

    /// <summary>
    /// The represention in editing environment of a collection of files property used by extension connector.
    /// </summary>
    internal class FileUploadCollectionPropertyModel : FileUploadPropertyModel
    {
        #region Constructor...

        /// <summary>
        /// Runs the single-upload constructor, then discards its rows and adds one
        /// NameFileValuesPair per stored pair, recovering each row's FileNames from its Value.
        /// keyValuePairs must not be null.
        /// </summary>
        public FileUploadCollectionPropertyModel(string name,
                      string displayName,
                      string description,
                      string groupName,
                      string styleName,
                      List<AttributeConditionMetadata> attributeConditionMetadataList,
                      List<DataContracts.NameValuePair> keyValuePairs,
                      string metadataTag,
                      int totalFileSizeLimit,
                      string buttonLabelText,
                      bool allowMultipleFiles,
                      string fileExtensions)
            : base(name,
                   displayName,
                   description,
                   groupName,
                   styleName,
                   attributeConditionMetadataList,
                   keyValuePairs,
                   metadataTag,
                   totalFileSizeLimit,
                   buttonLabelText,
                   allowMultipleFiles,
                   fileExtensions)
        {
            this.NameValuePairs.Clear();
            // An empty list still yields one blank row. Add inserts after an existing row and
            // Remove keeps the last one, so both always have a row to act on.
            if (keyValuePairs.Count != 0)
            {
                keyValuePairs.ForEach(kvp => this.NameValuePairs.Add(new NameFileValuesPair(kvp.Name, kvp.Value, this.ExtractFileNames(kvp.Value))));
            }
            else
            {
                this.NameValuePairs.Add(new NameFileValuesPair());
            }
        }

        #endregion // Constructor...

        #region Private methods...

        /// <summary>
        /// Recovers file names from a row's packed value: each parsed property key goes through
        /// ConnectionStringParser.Decode and is joined with ';'. For keys 'a.csv' and 'b.csv' the
        /// builder holds 'a.csv;b.csv;', and ToString drops the trailing ';'. With no properties
        /// the length is 0 and the result is empty.
        /// </summary>
        internal string ExtractFileNames(string value)
        {
            var fileNames = new StringBuilder();
            var properties = ConnectionStringParser.Parse(value);
            foreach (var property in properties)
            {
                fileNames.Append(ConnectionStringParser.Decode(property.Key) + ";");
            }

            return fileNames.ToString(0, fileNames.Length > 0 ? fileNames.Length - 1 : 0);
        }

        #endregion Private methods...

        #region Commands...

        public override ICommand Browse 
        { 
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            // Only a NameFileValuesPair parameter is handled; any other or null
                            // parameter makes the command do nothing.
                            if (vm is NameFileValuesPair model)
                            {
                                var openFileDialog = new OpenFileDialog();
                                openFileDialog.Multiselect = _allowMultipleFiles;
                                ApplyFileExtensionFilter(openFileDialog);

                                // Cancelling the dialog leaves the row untouched.
                                if (openFileDialog.ShowDialog() == DialogResult.OK)
                                {
                                    var values = new StringBuilder();
                                    var names = new StringBuilder();
                                    // Every selected file is read whole into memory. If
                                    // ReadAllBytes throws, the row keeps its old content, because
                                    // Value and FileNames are assigned only after the loop.
                                    foreach (var file in openFileDialog.FileNames)
                                    {
                                        // Encoding with base64
                                        var value = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
                                        var name = Path.GetFileName(file);
                                        // Each file becomes one composed property keyed by its
                                        // bare file name, appended to the row's value string.
                                        values.Append(ConnectionStringParser.ComposeProperty(name, value, true));
                                        names.Append(name + ";");
                                    }

                                    // The row's previous files are replaced, not extended.
                                    // FileNames is joined with ';' and trimmed of its trailing
                                    // separator, the same way as ExtractFileNames.
                                    model.Value = values.ToString();
                                    model.FileNames = names.ToString(0, names.Length > 0 ? names.Length - 1 : 0);
                                }
                            }
                        },
                        arg => true);
            }
        }

        /// <summary>
        /// Clears only the given row's content and file names, and the row stays in the list.
        /// ClearAll ignores a null or non-row parameter.
        /// </summary>
        public override ICommand Clear 
        { 
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            this.ClearAll(vm as NameFileValuesPair);
                        },
                        arg => true);
            }
        }

        private void ClearAll(NameFileValuesPair vm)
        {
            if (vm != null)
            {
                vm.Value = string.Empty;
                vm.FileNames = string.Empty;
            }
        }

        /// <summary>
        /// Inserts a blank row directly after the row passed in. With rows [A, B], A has index 0,
        /// so the new row goes to index 1, giving [A, new, B]. For B, newIndex 2 equals Count, so
        /// the row is appended. A row not in the list gives index -1 and nothing is added.
        /// </summary>
        public ICommand Add
        {
            get
            {
                return new DynamicCommand(
                        vm =>
                            {
                                var index = NameValuePairs.IndexOf(vm as NameFileValuesPair);
                                if (index != -1)
                                {
                                    // Add another blank line after the selected line
                                    var newIndex = index + 1;
                        var newItem = new NameFileValuesPair();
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
                            var model = vm as NameFileValuesPair;
                            if (NameValuePairs.Contains(model))
                            {
                                // A row is removed only while more than one exists. The last row
                                // is blanked instead, including FileNames, so the editor always
                                // keeps one slot.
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
                                    model.FileNames = string.Empty;
                                }
                            }
                        },
                        arg => true);
            }
        }
        #endregion Commands...
    }
    

    /// <summary>
    /// The represention in editing environment of a file upload property used by extension connector.
    /// </summary>
    internal class FileUploadPropertyModel : KeyValuePairPropertyModel
    {
        #region Fields...
        /// <summary>
        /// Set by the constructor and read by Browse and ApplyFileExtensionFilter. They are
        /// protected so the collection model's Browse uses the same dialog options.
        /// </summary>
        protected string _fileNames;
        protected bool _allowMultipleFiles;
        protected string _fileExtensions;

        #endregion Fields...

        #region Constructor...

        /// <summary>
        /// Replaces the rows the key/value base constructor created, so here an empty keyValuePairs
        /// gives no rows at all rather than one blank row. keyValuePairs must not be null.
        /// </summary>
        public FileUploadPropertyModel(string name,
                               string displayName,
                               string description,
                               string groupName,
                               string styleName,
                               List<AttributeConditionMetadata> attributeConditionMetadataList,
                               List<DataContracts.NameValuePair> keyValuePairs,
                               string metadataTag,
                               int totalFileSizeLimit,
                               string buttonLabelText,
                               bool allowMultipleFiles,
                               string fileExtensions)
            : base(name,
                   displayName,
                   description,
                   groupName,
                   styleName,
                   attributeConditionMetadataList,
                   keyValuePairs,
                   metadataTag)
        {
            this.NameValuePairs.Clear(); 
            keyValuePairs.ForEach(kvp => this.NameValuePairs.Add(new NameValuePairModel(kvp.Name, kvp.Value)));

            // Names are joined with '; ', so pairs named 'a.csv' and 'b.csv' give 'a.csv; b.csv'.
            FileNames = string.Join("; ", keyValuePairs.Select(x => x.Name));
            this.ButtonLabelText = buttonLabelText;
            this.TotalFileSizeLimit = totalFileSizeLimit;
            this._allowMultipleFiles = allowMultipleFiles;
            this._fileExtensions = fileExtensions;
        }

        #endregion Constructor...

        #region Properties...

        public string FileNames
        {
            get
            {
                return _fileNames;
            }

            set
            {
                _fileNames = value;
                this.OnPropertyChanged("FileNames");
            }
        }

        public int TotalFileSizeLimit { get; protected set; }

        public string ButtonLabelText { get; protected set; }

        #endregion Properties...

        #region Commands...

        /// <summary>
        /// Ignores its parameter and works on the whole property. After a confirmed selection it
        /// adds one row per file, named by the file name, with the Base64 content as its value.
        /// Cancelling changes nothing.
        /// </summary>
        public virtual ICommand Browse 
        { 
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            // Select the file(s)
                            var openFileDialog = new OpenFileDialog();
                            openFileDialog.Multiselect = _allowMultipleFiles;
                            ApplyFileExtensionFilter(openFileDialog);

                            if (openFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                // ClearAll runs before any file is read. If ReadAllBytes throws
                                // part-way, the rows hold only the files read so far and FileNames
                                // is not rebuilt.
                                this.ClearAll();
                                foreach (var file in openFileDialog.FileNames)
                                {
                                    // Encoding with base64
                                    var value = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
                                    var name = Path.GetFileName(file);
                                    this.NameValuePairs.Add(new NameValuePairModel(name, value));
                                }

                                FileNames = string.Join("; ", this.NameValuePairs.Select(x => x.Name));
                            }
                        },
                        arg => true);
            }
        }

        /// <summary>
        /// Empties the row list and FileNames. Unlike the collection model, no blank row is kept.
        /// </summary>
        public virtual ICommand Clear 
        { 
            get
            {
                return new DynamicCommand(
                        vm =>
                        {
                            this.ClearAll();
                        },
                        arg => true);
            }
        }

        private void ClearAll()
        {
            this.NameValuePairs.Clear();
            FileNames = string.Empty;
        }

        #endregion Commands...

        /// <summary>
        /// Builds an OpenFileDialog filter from a comma-separated extension list. With '.csv,.txt',
        /// Replace gives '*.csv;*.txt' and the interpolation gives '(*.csv;*.txt)|*.csv;*.txt', a
        /// description followed by its pattern. A null or empty list leaves the filter unset.
        /// </summary>
        protected void ApplyFileExtensionFilter(OpenFileDialog openFileDialog)
        {
            if (!string.IsNullOrEmpty(_fileExtensions))
            {
                string supportedFileExtensions = "*" + _fileExtensions.Replace(",", ";*");
                supportedFileExtensions = $"({supportedFileExtensions})|{supportedFileExtensions}";
                openFileDialog.Filter = supportedFileExtensions;
            }
        }
    }
}
