/*
 * Key names shared by parameter dictionaries and select properties; they match the literal keys
 * the metadata parameter Create methods read, so changing one breaks that match.
 */
namespace Garvovex.Connectors.SDK.Common.Metadata
{
    public class MetadataPropertyNames
    {
        public const string Database = "database";
        public const string Owner = "owner";
        public const string Table = "table";
        public const string TableKey = "tableKey";
        public const string TableQualifiers = "tableQualifiers";
        public const string TableProperties = "tableProperties";
        public const string SelectProperties = "selectProperties";
        public const string TableLoadProperties = "tableLoadProperties";
    }
}
