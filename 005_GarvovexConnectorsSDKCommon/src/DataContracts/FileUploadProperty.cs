/*
 * Describes a connection property that carries uploaded files as name/value pairs, each a file
 * name and its Base64 content, plus upload settings serialized under camelCase member names.
 * Validate rejects more than one pair unless multiple files are allowed. It then runs every name
 * through ValidateFileName and every content through ValidateFileContent, summing the decoded
 * sizes against TotalFileSizeLimit. Clone and SetFields copy the base fields first, then these
 * four settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Garvovex.Connectors.SDK.Common.Exceptions;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [DataContract]
    public class FileUploadProperty : NameValuePairCollectionProperty
    {
        public FileUploadProperty(string name, string displayName) : base(name, displayName)
        {
        }

        /// <summary>
        /// Upper bound, in decoded bytes, on the summed file sizes; zero or less turns the check
        /// off.
        /// </summary>
        [DataMember(Name = "totalFileSizeLimit")]
        public int TotalFileSizeLimit
        {
            get;
            set;
        }

        [DataMember(Name = "buttonLabelText")]
        public String ButtonLabelText
        {
            get;
            set;
        }

        [DataMember(Name = "allowMultipleFiles")]
        public bool AllowMultipleFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Comma-separated allowed extensions; null or empty allows any extension.
        /// </summary>
        [DataMember(Name = "fileExtensions")]
        public String FileExtensions
        {
            get;
            set;
        }

        protected override void Validate()
        {
            if (!this.AllowMultipleFiles && this.NameValuePairs.Count > 1)
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Multiple files not allowed.");
            }

            int sumFileLength = 0;
            foreach (EncryptableNameValuePair nameValuePair in this.NameValuePairs)
            {
                this.ValidateFileName(nameValuePair.Name);
                sumFileLength += this.ValidateFileContent(nameValuePair.Value);
            }

            if (this.TotalFileSizeLimit > 0 &&
                sumFileLength > this.TotalFileSizeLimit)
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Total file size exceeded.");
            }
        }

        protected void ValidateFileName(string fileName)
        {
            // Names may hold only word characters, hyphens, dots and spaces, and must be shorter
            // than 255 characters; a null or empty name fails.
            if (string.IsNullOrEmpty(fileName) 
                || !Regex.IsMatch(fileName, "^[\\w\\-. ]+$")
                || fileName.Length >= 255)
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Invalid file name format.");
            }

            // Rejects any name whose full path, resolved under the temp directory, does not start
            // with that directory.
            if (!Path.GetFullPath(Path.Combine(Path.GetTempPath(), fileName)).StartsWith(Path.GetTempPath()))
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Invalid file name format.");
            }

            if (!String.IsNullOrEmpty(FileExtensions))
            {
                // Entries are trimmed and compared with Path.GetExtension, so they need the
                // leading dot. For example, ".csv, .txt" yields ".csv" and ".txt", and "data.CSV"
                // fails because the list comparison is case-sensitive.
                var fileExtensionsList = FileExtensions.Split(',').Select(x => x.Trim()).ToList();
                if (!fileExtensionsList.Contains(Path.GetExtension(fileName)))
                {
                    throw new InvalidConnectionPropertiesException(this.Name, "Unexpected file extension.");
                }
            }
        }

        protected int ValidateFileContent(string fileContent)
        {
            if (string.IsNullOrEmpty(fileContent))
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Invalid file content.");
            }

            // Returns the decoded byte count; for example, 8 Base64 characters with one padding
            // '=' give 5 bytes. Text that is not valid Base64 raises the same exception as empty
            // content.
            try
            {
                return Convert.FromBase64String(fileContent).Length;
            }
            catch (FormatException)
            {
                throw new InvalidConnectionPropertiesException(this.Name, "Invalid file content.");
            }
        }
        internal override Property Clone()
        {
            var clone = new FileUploadProperty(Name, DisplayName);
            this.SetFields(clone);
            return clone;
        }
        protected void SetFields(FileUploadProperty target)
        {
            base.SetFields(target);
            target.TotalFileSizeLimit = this.TotalFileSizeLimit;
            target.ButtonLabelText = this.ButtonLabelText;
            target.AllowMultipleFiles = this.AllowMultipleFiles;
            target.FileExtensions = this.FileExtensions;
        }
    }
}
