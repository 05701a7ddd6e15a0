using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    /// <summary>
    /// Directory information
    /// </summary>
    public class DirectoryInformation
    {
        /// <summary>
        /// Backing list for Folders; the reference never changes after construction.
        /// </summary>
        private List<FolderItemInfo> folders;
        private List<NamedItem> files;
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryInformation"/> class.
        /// </summary>
        public DirectoryInformation()
        {
            // Both lists are created here and exposed only through getters, so callers fill them
            // in place and never see null.
            folders = new List<FolderItemInfo>();
            files = new List<NamedItem>();
        }

        /// <summary>
        /// Gets or sets the display folder/file details.
        /// </summary>
        /// <value>Location.</value>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the id for the folder/file. If <see cref="UsesId"/> is false this value should be taken from <see cref="Location"/>
        /// </summary>
        /// <value>Id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Setting to true by an inheriting can tell the connector to use the <see cref="Id"/> 
        /// property for loading data instead of the <see cref="Location"/> property.
        /// </summary>
        /// <value><c>true</c> if uses identifier; otherwise, <c>false</c>.</value>
        public bool UsesId { get; set; }

        /// <summary>
        /// Folder information.
        /// </summary>
        /// <value>The folders.</value>
        public List<FolderItemInfo> Folders { get { return folders; } }

        /// <summary>
        /// Files information.
        /// </summary>
        /// <value>The files.</value>
        public List<NamedItem> Files { get { return files; } }
    }
}
