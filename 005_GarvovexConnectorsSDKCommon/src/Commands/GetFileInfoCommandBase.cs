/*
 * Base command for file metadata. Execute casts the request to GetFileInfoCommandParameters, calls
 * the virtual GetFileInfo hook, and wraps the returned FileInformation in a success response.
 * FileInformation holds an id, a name and a size that are set once in its constructor. The default
 * hook returns an empty id and name with size 0, and subclasses override it using the protected
 * factories.
 */
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    public class FileInformation
    {
        public FileInformation(string id, string name, long size)
        {
            this.Id = id;
            this.Name = name;
            this.Size = size;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public long Size { get; private set; }
    }

    public class GetFileInfoCommandBase : IConnectorCommand
    {
        protected readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        protected readonly ISourceConnectionFactory sourceConnectionFactory;

        public GetFileInfoCommandBase(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
        }

        /// <summary>
        /// A request of another type reaches GetFileInfo as null through the as cast. The Response
        /// constructor reads fileInfo, so an override that returns null makes Execute throw.
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            GetFileInfoCommandParameters fileInfoCommandParameters = requestParameters as GetFileInfoCommandParameters;
            var fileInfo = GetFileInfo(commandContext, fileInfoCommandParameters);
            return new Response(fileInfo);
        }

        public virtual FileInformation GetFileInfo(ICommandContext commandContext, GetFileInfoCommandParameters requestParameters)
        {
            FileInformation fileInfo = new FileInformation(string.Empty, string.Empty, 0);

            return fileInfo;
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Copies the id and size from the FileInformation into the serialized fields. Success
            /// is always true.
            /// </summary>
            public Response(FileInformation fileInfo)
            {
                Success = true;
                Id = fileInfo.Id;
                Size = fileInfo.Size;
            }

            [DataMember(Name = "id")]
            public string Id { get; private set; }
            [DataMember(Name = "name")]
            internal NamedItem[] Name { get; set; }
            [DataMember(Name = "size")]
            internal long Size { get; set; }
        }
    }
}
