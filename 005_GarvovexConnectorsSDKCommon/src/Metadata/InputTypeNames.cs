/*
 * Defines the string names of property input widgets and predicates that classify a Property by
 * its input type or metadata tags. Password detection matches both the password and the
 * none_password types, and securable detection adds a special tag and the encryptable key-value
 * type on top of that.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    public class InputTypeNames
    {
        public const string None = "none";
        public const string Text = "text";
        public const string MultiLineText = "multilinetext";
        public const string Password = "password";
        public const string NonePassword = "none_password";
        public const string Checkbox = "checkbox";
        public const string AdvancedDropDown = "advanceddropdown";
        public const string Select = "select";
        public const string Radio = "radio";
        public const string KeyValuePairs = "keyvaluepairs";
        public const string KeyValuePairsEncryptable = "keyvaluepairsencryptable";
        public const string List = "list";
        public const string CheckedList = "checkedlist";
        public const string OAuth = "oauth";
        public const string FileUpload = "fileupload";
        public const string FileUploadCollection = "fileuploadcollection";

        /// <summary>
        /// Comparison is exact and case-sensitive, so "Password" with a capital letter does not
        /// match.
        /// </summary>
        public static bool IsPasswordProperty(Property property)
        {
            return property.InputType == Password || property.InputType == NonePassword;
        }

        // Determines whether a property is securable.
        public static bool IsSecurableProperty(Property property)
        {
            // True if any one of the three conditions holds; a plain keyvaluepairs input without
            // the tag is not securable.
            return property.HasMetadataTag("SpecialSecurableField") ||
                   IsPasswordProperty(property) ||
                   property.InputType == KeyValuePairsEncryptable;
        }

        // Indicates if a property is a special Select "credential select" type.
        public static bool IsSeparateCredentialsProperty(Property property)
        {
            // Decided by the tag alone, whatever the input type.
            return property.HasMetadataTag("SpecialFieldCredentialSelect");
        }
    }
}
