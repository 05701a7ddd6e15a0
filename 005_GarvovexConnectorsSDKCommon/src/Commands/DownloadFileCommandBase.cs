/*
 * Base command for downloading a file. Execute casts the request parameters to
 * DownloadFileCommandParameters with as and passes them to the virtual DownloadFile hook. It then
 * answers with a success response. The default DownloadFile returns null, and subclasses override
 * it using the two protected factories kept for them.
 */
using System.IO;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class DownloadFileCommandBase : IConnectorCommand
    {
        protected readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        protected readonly ISourceConnectionFactory sourceConnectionFactory;

        public DownloadFileCommandBase(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
        }

        /// <summary>
        /// The response reports Success true whatever DownloadFile returns. A request of another
        /// parameter type reaches DownloadFile as null because of the as cast.
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            DownloadFileCommandParameters downloadFileCommandParameters = requestParameters as DownloadFileCommandParameters;
            DownloadFile(commandContext, downloadFileCommandParameters);
            return new Response(true);
        }

        public virtual Stream DownloadFile(ICommandContext commandContext, DownloadFileCommandParameters requestParameters)
        {
            return null;
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Sets Success, which is declared on DataContractResponse, together with the optional
            /// error text that is serialized as errorMessage.
            /// </summary>
            public Response(bool success, string errorMessage = null)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }

            [DataMember(Name = "errorMessage")]
            public string ErrorMessage { get; private set; }
        }
    }
}
