/*
 * Drives SqlDataService through the in-memory SAP system. GetMetadata parses a statement and
 * reports its columns, job and table. A later GetData or GetWideSelectData then streams rows into
 * a BlockingCollection through a row converter. Each fetch passes one parameters collection first
 * to GetMetadata and then to the data or cancel call, so the calls must come in that order on the
 * same instance. Errors raised by ABAP and a cancelled job both reach the caller as plain
 * Exceptions with readable messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using Garvovex.Connectors.SAP;
using Xunit;

namespace Tests.Sap
{
    [Collection("SAP")]
    public class SqlDataServiceTests
    {
        /// <summary>
        /// Connects the service's own Connection through the shared helper, which asserts that the
        /// connection test passes.
        /// </summary>
        private static SqlDataService Connected()
        {
            var service = new SqlDataService();
            SapTestSystem.Connect(service.Connection);
            return service;
        }

        /// <summary>
        /// Row converter that ignores its flags and info and returns the fields unchanged, so the
        /// expected rows compare raw text.
        /// </summary>
        private static object[] AsRow(System.Collections.Generic.List<string> row, bool nullDate, object info, bool dateLegacy, bool timsLegacy) => row.ToArray<object>();

        [Fact]
        public void SelectIsStreamedInPages()
        {
            var service = Connected();
            // A local-only setting in lower case stays local, as NameValueCollection keys ignore case.
            var parameters = new NameValueCollection { { "PACKETSIZE", "2" }, { "timeout_fetch", "60" } };
            // With PACKETSIZE 2, the three expected rows need more than one page. In the column
            // lines, MTART's offset 000018 follows MATNR's length 18, and BRGEW's offset 000022 is
            // 18 + 4.
            var columns = service.GetMetadata(parameters, "SELECT MATNR, MTART, BRGEW FROM MARA WHERE MTART = 'FERT' AND MATNR LIKE 'A%';", out _, out _, out var table);
            Assert.Equal("MARA", table);
            Assert.Equal(new[] { "MATNR|000000|000018|C|000000", "MTART|000018|000004|C|000000", "BRGEW|000022|000015|P|000003" },
                columns.Select(c => string.Join("|", c)));

            var rows = new BlockingCollection<object[]>();
            service.GetData(parameters, rows, AsRow, null);
            Assert.Equal(new[] { "A-100|FERT|10.500", "A-200|FERT|12.250", "A-500|FERT|20.000" }, rows.Select(r => string.Join("|", r)));
        }

        [Fact]
        public void WideSelectJoinsTheLongTextToItsKeys()
        {
            var service = Connected();
            var parameters = new NameValueCollection { { "WINUSER", "tester" } };
            const string query = "WIDESELECT TDNAME WIDE(CLUSTD) FROM STXL WHERE TDOBJECT = 'TEXT'";
            // The WIDE(CLUSTD) form reports job "SELECT_WIDE_FIELD" and lists CLUSTD with zero
            // offset and zero length.
            var columns = service.GetMetadata(parameters, query, out var job, out _, out _);
            Assert.Equal("SELECT_WIDE_FIELD", job);
            Assert.Equal(new[] { "TDNAME|000000|000070|C|000000", "CLUSTD|000000|000000|g|000000" }, columns.Select(c => string.Join("|", c)));

            var rows = new BlockingCollection<object[]>();
            service.GetWideSelectData(query, parameters, rows, AsRow, null);
            // The long text is the sentence repeated four times and joined with spaces. The short
            // note comes back as it is.
            var longText = string.Join(" ", Enumerable.Repeat("A long text that spans several chunks.", 4));
            Assert.Equal(new[] { "NOTE1|Short note", "NOTE2|" + longText }, rows.Select(r => string.Join("|", r)));
        }

        [Fact]
        public void AbapExceptionsSurfaceAsLibraryErrors()
        {
            var service = Connected();
            var parameters = new NameValueCollection();
            // The message is the ABAP exception name, a newline, then the text.
            var badTable = Assert.Throws<Exception>(() => service.GetMetadata(parameters, "SELECT MATNR FROM ZMARA", out _, out _, out _));
            Assert.Equal("SQL_ERROR" + Environment.NewLine + "Table ZMARA is not known", badTable.Message);

            service.GetMetadata(parameters, "SELECT MATNR FROM MARA", out var job, out _, out _);
            // Cancelling with the same parameters makes the next GetData throw, naming the job
            // that GetMetadata reported.
            service.CancelJob(parameters);
            Assert.Equal($"Job {job} was cancelled", Assert.Throws<Exception>(() => service.GetData(parameters)).Message);

            // A later streamed fetch on the same service is not cancelled with it.
            parameters = new NameValueCollection();
            // A fresh collection starts a separate fetch. With no MATNR filter, C-600 is among the
            // expected rows as well.
            service.GetMetadata(parameters, "SELECT MATNR FROM MARA WHERE MTART = 'FERT'", out _, out _, out _);
            var rows = new BlockingCollection<object[]>();
            service.GetData(parameters, rows, AsRow, null);
            Assert.Equal(new[] { "A-100", "A-200", "A-500", "C-600" }, rows.Select(r => string.Join("|", r)));
        }
    }
}
