/*
 * Validates an upload property in which each name/value pair packs several files into one value in
 * connection-string format. It reuses the base class's file name and Base64 content checks for
 * every file, and its clone keeps this derived type.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Exceptions;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// Version of FileUploadProperty which is designed to hold multiple connectionstring files in a dictionary format in the connectionstring.
    /// </summary>
    [DataContract]
    public class FileUploadCollectionProperty : FileUploadProperty
    {
        public FileUploadCollectionProperty(string name, string displayName) : base (name, displayName)
        {
        }
        protected override void Validate()
        {
            foreach (EncryptableNameValuePair nameValuePair in NameValuePairs)
            {
                // Each pair's value is split into file-name keys and Base64 contents. The size sum
                // restarts for every pair, so the total limit applies to each pair separately
                // rather than to the whole property.
                var fieldProperties = ConnectionStringParser.Parse(nameValuePair.Value);
                int sumFileLength = 0;
                foreach (var fileProperty in fieldProperties)
                {
                    this.ValidateFileName(fileProperty.Key);
                    sumFileLength += this.ValidateFileContent(fileProperty.Value);
                }
                if (TotalFileSizeLimit > 0  && sumFileLength > TotalFileSizeLimit)
                {
                    throw new InvalidConnectionPropertiesException(this.Name, "Total file size exceeded.");
                }
            }
        }
        internal override Property Clone()
        {
            // Copies the four upload settings through the inherited SetFields, so the clone keeps
            // them along with the base fields.
            var clone = new FileUploadCollectionProperty(Name, DisplayName);
            SetFields(clone);
            return clone;
        }
    }
}
