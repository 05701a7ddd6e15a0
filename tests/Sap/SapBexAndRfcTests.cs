/*
 * Runs the SAP connector's BEx query path and its generic RFC calls against the in-memory system
 * that SapTestSystem's connection string reaches. The first test sets up a SapBexConnection by
 * hand: it adds the server, sets it up and tests the connection, then reads the string rows of one
 * returned table. The second test wraps a connected ERP connection in SapDataService, calls a
 * function module with table inputs and reads a table view back. Both tests sit in the "SAP"
 * collection, so they never run alongside the other SAP tests.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Garvovex.Connectors.SAP;
using SAP.Middleware.Connector;
using Xunit;

namespace Tests.Sap
{
    [Collection("SAP")]
    public class SapBexAndRfcTests
    {
        [Fact]
        public void BexQuerySumsTheRequestedMeasuresByDimension()
        {
            var bex = new SapBexConnection();
            bex.AddOrEditServer(SapTestSystem.ConnectionString);
            bex.SetUp();
            Assert.True(bex.TestConnection());

            // The arguments give the function module, the candidate result tables, the import
            // parameters, one variable selection, the dimensions, the measures and a
            // unit-qualified measure. "0UNKNOWN" is passed as a dimension, yet the expected rows
            // hold no column for it.
            var tables = bex.GetBExData("/QTQVC/CALL_BEXQUERY", new List<string> { "DATA512", "DATA1024", "DATA2048", "DATA4096", "DATA8192" },
                new NameValueCollection { { "QUERY_NAME", "ZSD_C03_Q001" }, { "INFOPROVIDER", "0SD_C03" } }, "", null,
                new List<NameValueCollection> { new NameValueCollection { { "VNAM", "ZVAR_MONTH" }, { "LOW", "202301" } } },
                new List<string> { "0MATERIAL", "0UNKNOWN" }, new List<string> { "0NETVAL" }, new List<string> { "0CURRENCY.0NETVAL" });
            // Each DATA512 row is a single string in which every field ends in "||". Here the
            // fields are material, summed net value and currency.
            Assert.Equal(new[] { "A-100||1500.00||EUR||", "A-200||250.00||EUR||" }, tables["DATA512"].Select(r => r.GetString("DATA")));
        }

        [Fact]
        public void GenericCallFillsTableInputsAndReturnsTables()
        {
            var service = new SapDataService(SapTestSystem.Connect(new SapErpConnection()));
            var input = new NameValueCollection { { "MODE", "M" }, { "TABNAME", "MARA" }, { "FIELDNAME", "ERSDA" } };
            // Adding to the same "FIELDS" key again leaves one key with three values. The test
            // expects each value to become a row of the FIELDS table input.
            foreach (var field in new[] { "MATNR", "BRGEW", "ERSDA" }) input.Add("FIELDS", $"TABLEROW('{field}')");
            // The null entry only names the table to read back. After the call the entry must hold
            // an IRfcTable, as the cast below needs.
            var outputs = new Dictionary<string, IRfcDataContainer> { { "KEYFIELDS", null } };
            service.InvokeFunction("/QTQVC/SELECT_WIDE_FIELD", input, outputs);
            // The second and third figures of each row run as offset and length. BRGEW starts at
            // 000018, which is where MATNR's 18 characters end.
            Assert.Equal(new[] { "MATNR 000000 000018 C 000000", "BRGEW 000018 000015 P 000003" },
                ((IRfcTable)outputs["KEYFIELDS"]).Select(row => string.Join(" ", row.Select(f => f.GetString()))));

            var view = service.GetTableView("/QTQVC/CALL_BEXQUERY", "QUERY_MEASURES", new NameValueCollection { { "MODE", "M" }, { "QUERY_NAME", "ZSD_C03_Q001" } });
            // GetField reads the FIELDNAME field from each structure view of the QUERY_MEASURES
            // table.
            Assert.Equal(new[] { "0NETVAL", "0QUANTITY" }, view.Cast<IRfcStructureView>().Select(v => service.GetField("FIELDNAME", v)));
        }
    }
}
