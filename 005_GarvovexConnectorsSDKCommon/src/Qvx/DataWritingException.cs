/*
 * Exception type that carries a message and the underlying cause of a data-writing failure.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    public class DataWritingException : SystemException
    {
         public DataWritingException(string message, Exception innerException) : base(message, innerException)
        {
        }
        
    }
}
