using Garvovex.Connectors.SAP;
using Xunit;

namespace Tests.Sap
{
    /// <summary>The SAP tests share the process-wide destination, so they run one after another.</summary>
    [CollectionDefinition("SAP")]
    public class SapCollection { }

    internal static class SapTestSystem
    {
        /// <summary>Any host name reaches the in-memory SAP system of stubs/SapNco.</summary>
        public const string ConnectionString = "ASHOST=sap-in-memory;USERID=TESTER;PASSWORD=secret;CLIENT=100;LANG=EN";

        public static T Connect<T>(T connection) where T : SapBaseConnection
        {
            connection.AddOrEditServer(ConnectionString);
            connection.SetUp();
            Assert.True(connection.TestConnection());
            return connection;
        }
    }
}
