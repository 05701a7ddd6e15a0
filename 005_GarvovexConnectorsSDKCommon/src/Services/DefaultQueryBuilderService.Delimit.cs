using System;
using System.Linq;
using System.Text.RegularExpressions;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public partial class DefaultQueryBuilderService
    {
        /// <summary>
        /// Wraps a name in the source's delimiters when it is a keyword, holds one of the special
        /// characters or does not match the identifier pattern; without delimiters the name stays
        /// as it is.
        /// </summary>
        protected string DelimitIfNeeded(string name, SourceInfoMetadata sourceInfoMetadata)
        {
            if (string.IsNullOrEmpty(name) || sourceInfoMetadata == null
                || sourceInfoMetadata.DelimiterStart == null || sourceInfoMetadata.DelimiterEnd == null)
            {
                return name;
            }

            bool needed = sourceInfoMetadata.Keywords.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(sourceInfoMetadata.SpecialCharacters) && name.IndexOfAny(sourceInfoMetadata.SpecialCharacters.ToCharArray()) >= 0)
                || (!string.IsNullOrEmpty(sourceInfoMetadata.RegexPattern) && !Regex.IsMatch(name, sourceInfoMetadata.RegexPattern));

            return needed ? sourceInfoMetadata.DelimiterStart + name + sourceInfoMetadata.DelimiterEnd : name;
        }
    }
}
