namespace Garvovex.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// Provides which type of select prerequisite that is required to pass the filter and select qualifer into the source.
    /// </summary>
    public enum SelectPrerequisiteType
    {
        /// <summary>
        /// Provides that there are no select prerequisites.
        /// </summary>
        None,

        /// <summary>
        /// The table alone is passed, as with <see cref="None"/>.
        /// </summary>
        Table = None,

        /// <summary>
        /// The schema and table type come with the table, as with <see cref="None"/>.
        /// </summary>
        SchemaAndTableType = None,

        /// <summary>
        /// Provides that the database name should be passed for a table selection.
        /// </summary>
        Database,

        /// <summary>
        /// Provides that the owner name should be passed for a table selection.
        /// </summary>
        Owner,

        /// <summary>
        /// Provides that the database name and owner name should be passed for a table selection.
        /// </summary>
        DatabaseAndOwner,

        /// <summary>
        /// Provides that the properties returned is a custom list.
        /// </summary>
        Custom
    }
}
