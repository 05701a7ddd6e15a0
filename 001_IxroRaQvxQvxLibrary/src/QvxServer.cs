namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// The connector side of the engine: creates connections and connection strings.
    /// </summary>
    public abstract class QvxServer
    {
        public abstract QvxConnection CreateConnection();

        public abstract string CreateConnectionString();
    }
}
