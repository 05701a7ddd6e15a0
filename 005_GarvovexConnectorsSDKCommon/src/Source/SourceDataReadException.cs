/*
 * Exception type for a failed source data read, keeping a message and the inner exception that
 * caused it.
 */
using System;

using Garvovex.Connectors.SDK.Common.Properties;

namespace Garvovex.Connectors.SDK.Common.Source
{
    public class SourceDataReadException : SystemException
    {
        public SourceDataReadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
