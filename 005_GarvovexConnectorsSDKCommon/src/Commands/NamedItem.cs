/*
 * Serializable list items that each carry an id, a name and extra text. DatabaseInfo adds a
 * default flag, and FolderItemInfo adds a path. The KnownType attributes let the data contract
 * serializer accept either subclass wherever a NamedItem is declared.
 */
using System.Runtime.Serialization;

namespace Garvovex.Connectors.SDK.Common.Commands
{
    [DataContract]
    [KnownType(typeof(DatabaseInfo))]
    [KnownType(typeof(FolderItemInfo))]
    public class NamedItem
    {
        /// <summary>
        /// Id and Extra default to empty strings rather than null, so they serialize as empty
        /// values.
        /// </summary>
        public NamedItem(string name)
        {
            Id = "";
            Name = name;
            Extra = "";
        }

        public NamedItem(string id, string name)
        {
            Id = id;
            Name = name;
            Extra = "";
        }

        public NamedItem(string id, string name, string extra)
        {
            Id = id;
            Name = name;
            Extra = extra;
        }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "extra")]
        public string Extra { get; set; }
    }

    [DataContract]
    public class DatabaseInfo : NamedItem
    {
        public DatabaseInfo(string name)
            : base(name)
        {
        }

        /// <summary>
        /// GetDatabasesCommand sets this flag on the database that matches the connection's
        /// configured database.
        /// </summary>
        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }
    }

    [DataContract]
    public class FolderItemInfo : NamedItem
    {
        public FolderItemInfo(string name, string path)
            : base(name)
        {
            Path = path;
        }

        public FolderItemInfo(string id, string name, string path)
            : base(id, name)
        {
            Path = path;
        }

        public FolderItemInfo(string id, string name, string path, string extra)
            : base(id, name, extra)
        {
            Path = path;
        }

        /// <summary>
        /// The private setter means Path can be set only through the constructors.
        /// </summary>
        [DataMember(Name = "path")]
        public string Path { get; private set; }
    }
}
