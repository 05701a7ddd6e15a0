/*
 * Exception type for data source failures, with a message-only constructor and a
 * message-plus-inner-exception constructor that pass straight to Exception.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    public class DataSourceException : Exception
    {
        public DataSourceException(string message)
            : base(message)
        {
        }

        public DataSourceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
