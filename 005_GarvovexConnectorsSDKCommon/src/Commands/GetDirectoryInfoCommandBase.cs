/*
 * Serves a directory listing request through an overridable hook. Execute takes the request as
 * GetDirectoryInfoCommandParameters and calls the virtual GetDirectoryInfo. It logs the resulting
 * location and id, then copies the result into a serializable Response marked as successful. The
 * base GetDirectoryInfo returns an empty DirectoryInformation, so a connector supplies real
 * folders and files by overriding it. The two protected factories are kept for such overrides, and
 * the base code does not use them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Command to retrieve the directory information
    /// </summary>
    public class GetDirectoryInfoCommandBase : IConnectorCommand
    {
        #region Fields
        /// <summary>
        /// Connection properties factory
        /// </summary>
        protected readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        /// <summary>
        /// Source connection factory
        /// </summary>
        protected readonly ISourceConnectionFactory sourceConnectionFactory;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Garvovex.Connectors.SDK.Common.Commands.GetDirectoryInfoCommandBase"/> class.
        /// </summary>
        /// <param name="connectionPropertiesFactory">Connection properties factory</param>        
        /// <param name="sourceConnectionFactory">Source connection factory.</param>        
        public GetDirectoryInfoCommandBase(
            IConnectionPropertiesFactory connectionPropertiesFactory,
            ISourceConnectionFactory sourceConnectionFactory
        )
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Execution method
        /// </summary>
        public DataContractResponse Execute(ICommandContext commandContext, ICommandRequestParameters requestParameters)
        {
            // The base GetDirectoryInfo ignores the parameters, but an override receives null here
            // if the request is of another type.
            var inputRequestParameters = requestParameters as GetDirectoryInfoCommandParameters;
            var directoryInfo = GetDirectoryInfo(commandContext, inputRequestParameters);
            // A null Location or Id concatenates as empty text, so the empty base result logs as
            // "directoryInfo.Location=, directoryInfo.Id=".
            SdkLogger.Debug("GetDirectoryInfoCommandBase.Execute: directoryInfo.Location=" + directoryInfo.Location + ", directoryInfo.Id=" + directoryInfo.Id);
            // The returned DirectoryInformation must not be null, since its members are read
            // directly when the response is built.
            return new Response(directoryInfo.Location, directoryInfo.Id, directoryInfo.UsesId, directoryInfo.Folders, directoryInfo.Files);
        }

        /// <summary>
        /// Creates directory information
        /// </summary>
        /// <param name="commandContext">Command context</param>
        /// <param name="requestParameters">Request parameters</param>
        /// <returns>Directory information</returns>
        public virtual DirectoryInformation GetDirectoryInfo(
            ICommandContext commandContext,
            GetDirectoryInfoCommandParameters requestParameters
        )
        {
            // Without an override, the response carries a null location and id, UsesId false, and
            // empty folder and file arrays.
            return new DirectoryInformation();
        }
        #endregion
        #region Classes
        /// <summary>
        /// Response
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Takes folders as IEnumerable&lt;NamedItem&gt;, so the List&lt;FolderItemInfo&gt;
            /// from DirectoryInformation passes through by covariance.
            /// </summary>
            public Response(
                string location,
                string id,
                bool usesId,
                IEnumerable<NamedItem> folders,
                IEnumerable<NamedItem> files
            )
            {
                this.Location = location;
                this.Id = id;
                this.UsesId = usesId;
                // ToArray snapshots the current items, so later additions to or removals from the
                // DirectoryInformation lists do not reach the response.
                this.Folders = folders.ToArray();
                this.Files = files.ToArray();
                // Success is set with no condition, so callers see a successful response even when
                // the lists are empty.
                this.Success = true;
            }
            /// <summary>
            /// The DataMember names give the serialized keys location, id, usesId, folders and
            /// files, which callers rely on.
            /// </summary>
            [DataMember(Name = "location")]
            public string Location { get; private set; }

            [DataMember(Name = "id")]
            public string Id { get; private set; }

            [DataMember(Name = "usesId")]
            public bool UsesId { get; private set; }

            [DataMember(Name = "folders")]
            internal NamedItem[] Folders { get; set; }

            [DataMember(Name = "files")]
            internal NamedItem[] Files { get; set; }
        }
        #endregion
    }
}
