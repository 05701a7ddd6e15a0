/*
 * Drives one extraction end to end against a SapServer started in the test process. The container
 * turns a connect string into connection properties, SapExtractorConnection connects with them,
 * GetMetaData sends the statement, and GetExtrData is called until it reports the end. The
 * assertions check the field order, that only rows meeting both conditions arrive, and that split
 * values come back typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common.Factories;
using Xunit;

namespace Tests.Extractor
{
    /// <summary>
    /// The statement parser (Tokenizer, AToken, Conditions) as GetMetaData uses it: the KEY VALUE pairs and the WHERE
    /// block reach the SAP network server stand-in, which extracts only the rows the conditions select.
    /// </summary>
    public class StatementParserTests
    {
        [Fact]
        public void Where_block_with_EQ_and_BT_conditions_selects_the_rows()
        {
            var server = new SapExtractorServer.SapServer();
            int port = server.Start(0);
            try
            {
                IContainer container = Program.BuildContainer();
                var properties = container.Resolve<IConnectionPropertiesFactory>().CreateFromConnectionString(
                    $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;TimeoutInit=30", null, null);
                var connection = new SapExtractorConnection();
                Assert.True(connection.SapTestConnection(properties));

                // The KEY VALUE pairs follow the extractor name, then WHERE starts a
                // comma-separated list of conditions; BT takes a low and a high bound, here the
                // whole of 2020.
                var fields = connection.GetMetaData("EXTRACTOR 0FI_GL_4 TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV " +
                    "WHERE BUKRS I EQ 1000, BUDAT I BT 20200101 20201231", 30);
                Assert.Equal(new[] { "BUKRS", "GJAHR", "BELNR", "BUDAT", "CPUTM", "DMBTR", "WAERS" }, fields.Select(f => f.Name));

                var rows = new List<object[]>();
                bool done = false;
                // GetExtrData sets done through its ref parameter, so several batches may be read;
                // SplitRow turns each raw row into column values.
                while (!done)
                {
                    rows.AddRange(connection.GetExtrData(ref done, 30).Select(connection.SplitRow));
                }
                connection.Disconnect(properties);

                // Values are trimmed because the text columns may come back padded to their width.
                Assert.Equal(new[] { "0100000001", "0100000002" }, rows.Select(r => ((string)r[2]).Trim()));
                Assert.All(rows, r => Assert.Equal("1000", ((string)r[0]).Trim()));
                // SplitRow gives the date column as a DateTime, not as text.
                Assert.Equal(new DateTime(2020, 3, 20), rows[1][3]);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
