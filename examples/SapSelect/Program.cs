using System;
using System.Collections.Specialized;
using Garvovex.Connectors.SAP;

namespace SapSelect
{
    /// <summary>Connects to the in-memory SAP system of stubs/SapNco and prints the rows of an Open SQL SELECT.</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Command-line arguments are joined with spaces into one statement.
            var query = args.Length > 0 ? string.Join(" ", args)
                : "SELECT MATNR, MTART, BRGEW FROM MARA WHERE MTART = 'FERT' AND BRGEW > 5;";
            var service = new SqlDataService();
            service.Connection.AddOrEditServer("ASHOST=sap-in-memory;USERID=DEMO;PASSWORD=demo;CLIENT=100;LANG=EN");
            service.Connection.SetUp();
            service.Connection.TestConnection();

            // With the default query, three MARA rows match: A-100, A-200 and A-500.
            var parameters = new NameValueCollection { { "PACKETSIZE", "2" } };
            var columns = service.GetMetadata(parameters, query, out _, out _, out _);
            Console.WriteLine(string.Join("\t", columns.ConvertAll(c => c[0])));
            foreach (var row in service.GetData(parameters))
                Console.WriteLine(string.Join("\t", row));
            service.Connection.TearDown();
        }
    }
}
