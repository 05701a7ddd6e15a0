using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Autofac;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Connectors.SDK.Common.Windows;
using IxroRa.Qvx.QvxLibrary;
using Newtonsoft.Json.Linq;
using Xunit;
using QvxStreamReader = Stubs.Engine.QvxStreamReader;

namespace Tests.ExtractorJobs
{
    /// <summary>
    /// Each job of the Extractor against the SAP network server stand-in, through the request path of Server's loop
    /// (HandleRequestAndException): the JSON requests as QVX_GENERIC_COMMAND JsonRequest with the start's container
    /// (the program's SqlLicenseValidator), the loads behind the licence check (the test's container with the SDK's
    /// FreeLicenseValidator) as QVX_STANDALONE requests and in Service mode.
    /// The test classes that run loads share one collection, so they run one after another and the timed load is not
    /// slowed by another's.
    /// </summary>
    [Collection("QVX data writer")]
    public class ExtractorJobTests : IDisposable
    {
        private readonly SapExtractorServer.SapServer sap = new SapExtractorServer.SapServer();
        /// <summary>
        /// One session id per test instance. Because xUnit builds a new instance for every test,
        /// the requests of one test share it and separate tests do not.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString();
        private readonly string connection;
        private IContainer container;
        private Server server;

        public ExtractorJobTests()
        {
            // The connection string is built from the port Start returns, so the server has to be
            // started first.
            int port = sap.Start(0);
            // Later tests derive variants with string.Replace on "password=p" and
            // "TimeoutActivity=30", so these pieces must stay spelled exactly as here.
            connection = $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;TimeoutInit=30;TimeoutActivity=30;TimeoutData=30";
            // Uses the start's container with no extras; tests whose loads must pass the licence
            // check rebuild it.
            Begin(null);
        }

        public void Dispose()
        {
            // Begin may have replaced the container during the test. Only the last one is disposed
            // here, since Begin already disposed the earlier ones.
            container.Dispose();
            sap.Stop();
        }

        [Fact]
        public void Connection_dialog_fills_in_and_the_licence_check_refuses_the_connection()
        {
            var info = Json("getConnectionInfo", "");
            Assert.Equal("SAP Extractor", (string)info["displayName"]);
            Assert.Contains("SRVHOST", info["properties"]["propertiesList"].Select(p => (string)p["name"]));
            Assert.Contains("German", info["properties"]["languageSelectlistInputOptions"].Select(p => (string)p["name"]));

            var languages = Json("executeCommand", "populateLanguages", "connection", ConnectionJson())["updateInfoList"].Single();
            Assert.Equal("logonlanguage", (string)languages["name"]);
            Assert.Equal(new[] { "E", "D", "F" }, languages["items"].Select(i => (string)i["value"]));

            // Both the connection-string request and the connection test go through the licence
            // check, and with the start's container both fail with the same message.
            foreach (var refused in new[] { Json("getConnectionString", ConnectionJson(), "", "[]"), Json("testConnection") })
            {
                Assert.False((bool)refused["success"]);
                Assert.Equal("License file not found", (string)refused["message"]);
            }
        }

        [Fact]
        public void Select_dialog_offers_the_logical_systems_and_languages_of_the_server()
        {
            var info = Json("getSelectInfo");
            Assert.Equal(new[] { "logicalsystem", "language", "displayextractorshierarchies", "populate_logical_systems_command" },
                info["properties"].Select(p => (string)p["name"]));
            Assert.True((bool)info["showIncludeLoadStatement"]);

            // The update list is read by position: the first entry carries a false value, the
            // second the logical systems, and the third the languages by name.
            var updates = Json("executeCommand", "populate_logical_systems_command", "select", "")["updateInfoList"];
            Assert.False((bool)updates[0]["value"]);
            Assert.Equal(new[] { "LS_DEV", "LS_PRD" }, updates[1]["items"].Select(i => (string)i["value"]));
            Assert.Equal(new[] { "English", "German", "French" }, updates[2]["items"].Select(i => (string)i["name"]));

            Assert.Equal(new[] { "LS_DEV", "LS_PRD" }, Json("getInputOptions", Select(0), "logicalsystem")["items"].Select(i => (string)i["value"]));
            Assert.Equal(new[] { "E", "D", "F" }, Json("getInputOptions", Select(0), "language")["items"].Select(i => (string)i["value"]));
            // Only the logical system and the language have input options; owners and databases
            // have nothing to offer.
            Assert.Empty(Json("getInputOptions", Select(0), "owner")["items"]);
            Assert.Empty(Json("getDatabases")["databases"]);
            Assert.Empty(Json("getOwners")["owners"]);
            Assert.Equal("This select statement has been validated.",
                (string)Json("executeCommand", "validateCommand", "select", "")["userNotificationInfo"]["description"]);
            // ExecuteSql answers the SDK's fixed sample table, whatever the statement.
            Assert.Equal("Table1", (string)Json("ExecuteSql", "SELECT 1")["table"]["name"]);
        }

        [Fact]
        public void Extractor_chain_lists_tables_fields_preview_and_builds_the_script_with_its_conditions()
        {
            // With the hierarchy flag 0 and language D, only the two non-hierarchy extractors are
            // listed, in the server's order, and their descriptions are the German texts.
            var tables = Json("getTables", "", "", Select(0, "D"))["tables"];
            Assert.Equal(new[] { "0FI_GL_4", "0MATERIAL_ATTR" }, tables.Select(t => (string)t["name"]));
            Assert.StartsWith("Hauptbuch: Einzelposten", (string)tables[0]["description"]);

            var fields = Json("getFields", "", "", "0FI_GL_4")["fields"];
            Assert.Equal(new[] { "BUKRS", "GJAHR", "BELNR", "BUDAT", "CPUTM", "DMBTR", "WAERS" }, fields.Select(f => (string)f["name"]));

            // The preview answers the reader's fixed sample rows without asking SAP.
            var preview = Json("getPreview", "", "", "0FI_GL_4", "0FI_GL_4");
            Assert.Equal("MyString", (string)preview["qPreview"][0]["values"][0]);

            // The dialog fills the table's own Conditions property with a sub-property per field.
            var properties = (JArray)tables[0]["propertiesList"];
            // Each condition value has the form FIELD|SIGN|OPTION|LOW. In the expected script,
            // conditions on one field are joined by ", " on one line, and each field's group ends
            // with a comma and a line break.
            properties.Single(p => (string)p["name"] == "Conditions")["subPropertyList"] = JArray.Parse(
                "[{'name':'BUKRS','subPropertyList':[{'name':'1','value':'BUKRS|I|EQ|1000'},{'name':'2','value':'BUKRS|I|EQ|2000'}]}," +
                "{'name':'GJAHR','subPropertyList':[{'name':'1','value':'GJAHR|I|EQ|2021'}]}]");
            // The selection carries the table's own properties, which is how the language D and
            // logical system LS_DEV from getTables reach the script.
            var selection = new JArray(new JObject { ["tableName"] = "0FI_GL_4", ["tableKey"] = "0FI_GL_4", ["tableQualifiers"] = new JArray(),
                ["fields"] = new JArray(new JObject { ["identifierName"] = "BUKRS" }), ["propertiesList"] = properties }).ToString();
            var script = (string)Json("getSelectScript", selection, "[]")["generatedScriptList"][0]["script"];
            Assert.StartsWith("[0FI_GL_4]:\nSQL EXTRACTOR 0FI_GL_4\nTFRMETHOD T", script);
            // The delta initialisation appears only as a commented line.
            Assert.Contains("//UPDMODE C", script);
            Assert.Contains("EXTRLANGUAGE D   // German\nLOGSYS LS_DEV\nWHERE\nBUKRS I EQ 1000, BUKRS I EQ 2000,\nGJAHR I EQ 2021\n;", script);

            // Given the script just built, getGeneratedScript hands it back unchanged.
            Assert.Equal(script, (string)Json("getGeneratedScript", selection, "[]", script)["script"]);
        }

        [Fact]
        public void Hierarchy_chain_lists_the_hierarchies_and_builds_the_hierarchy_script()
        {
            // With the flag 1, only the hierarchy extractor is listed.
            var tables = Json("getTables", "", "", Select(1))["tables"];
            Assert.Equal("0COSTCENTER_0101_HIER", (string)tables.Single()["name"]);

            // The Extractor's metadata service does not implement table hierarchies.
            var fromHierarchy = Json("getTablesFromHierarchy", "", "", Select(1), "0COSTCENTER_0101_HIER", "");
            Assert.False((bool)fromHierarchy["success"]);
            Assert.Equal("GetTableHierarchy() not implemented!", (string)fromHierarchy["message"]);

            // For a hierarchy extractor, the fields are its hierarchies: each is named by the
            // hierarchy name and described by the hierarchy text.
            var hierarchies = Json("getFields", "", "", "0COSTCENTER_0101_HIER")["fields"];
            Assert.Equal(new[] { "CC_STD", "MY HIER" }, hierarchies.Select(f => (string)f["name"]));
            Assert.Equal("Plants", (string)hierarchies[1]["description"]);

            // Picking the field MY HIER chooses that hierarchy, and the blank in its name reaches
            // the script as is.
            var selection = new JArray(new JObject { ["tableName"] = "0COSTCENTER_0101_HIER", ["tableKey"] = "0COSTCENTER_0101_HIER",
                ["tableQualifiers"] = new JArray(), ["fields"] = new JArray(new JObject { ["identifierName"] = "MY HIER" }),
                ["propertiesList"] = tables[0]["propertiesList"] }).ToString();
            var script = (string)Json("getSelectScript", selection, "[]")["generatedScriptList"][0]["script"];
            Assert.StartsWith("[0COSTCENTER_0101_HIER]:\nHIERARCHY(NODEID,PARENTID,NODENAME,,NODENAME,HIERARCHY)", script);
            // Version A and the dates 99991231 and 19000101 are the values the catalog reports for
            // MY HIER.
            Assert.Contains("UPDMODE H   // Hierarchy extractor\nTFRMETHOD T   // Transfer method (T=tRFC/I=IDoc)\nHIERARCHY MY HIER\n" +
                "HIERVERSION A\nHIERLANGUAGE E   // English\nDATETO 99991231\nDATEFROM 19000101\nHIERTABLE E1RSHND\nLOGSYS LS_DEV\n;", script);
        }

        [Fact]
        public void Loads_behind_the_licence_check_a_full_extractor_with_conditions_and_a_hierarchy_extractor()
        {
            // Rebuilds the container with the SDK's free validator so that the loads pass the
            // licence check.
            Begin(b => b.RegisterType<FreeLicenseValidator>().As<ILicenseValidator>());
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".qvx");
            try
            {
                // Service mode (Server.Run): the conditions reach the server, which returns only the rows they select;
                // an older, longer file at the path is replaced whole.
                File.WriteAllBytes(file, Enumerable.Repeat((byte)0xAA, 1 << 20).ToArray());
                var exitCode = server.Run(ExecutionMode.Service, new Dictionary<string, string>
                {
                    ["connectstring"] = connection,
                    ["selectstring"] = "EXTRACTOR 0FI_GL_4 TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV " +
                        "WHERE GJAHR I EQ 2021, WAERS E CP 'G*', BUDAT I GE 20210101",
                    ["filepath"] = file
                }, null);
                Assert.Equal(0, exitCode);
                Assert.Equal(0x1C, File.ReadAllBytes(file).Last());
                var table = ReadQvx(file);
                Assert.Equal(new[] { "BUKRS", "GJAHR", "BELNR", "BUDAT", "CPUTM", "DMBTR", "WAERS" }, table.Fields.Select(f => f.Name));
                Assert.Equal(new[] { "0100000003", "0200000002" }, table.Rows.Select(r => r[2].ToString().Trim()));
                // BUDAT, a DATS field, arrives as a dual date, so 20210228 reads as 2021-02-28.
                Assert.Equal("QVX_DATE_DUAL", table.Fields[3].Type);
                Assert.Equal("2021-02-28", table.Rows[1][3]);
                Assert.Equal("-12.50", table.Rows[1][5].ToString());

                // The standalone request (IDoc transfer: request code 2) for a hierarchy with a blank in its name.
                var reply = Load("EXTRACTOR 0COSTCENTER_0101_HIER UPDMODE H TFRMETHOD I HIERARCHY MY HIER HIERVERSION A HIERLANGUAGE E " +
                    "DATETO 99991231 DATEFROM 00000000 HIERTABLE E1RSHND LOGSYS LS_DEV", file);
                Assert.Equal(QvxResult.QVX_OK, reply.Result);
                table = ReadQvx(file);
                // There are 11 fields, the node segment E1RSHND chosen by HIERTABLE.
                Assert.Equal(11, table.Fields.Count);
                Assert.Equal(new[] { "NODEID", "INFOOBJECT", "NODENAME" }, table.Fields.Take(3).Select(f => f.Name));
                // These are the NODENAME values of the three nodes of MY HIER in node order: the
                // root PLANTS and its two cost centers.
                Assert.Equal(new[] { "PLANTS", "0000003000", "0000003100" }, table.Rows.Select(r => r[2].ToString().Trim()));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Load_of_an_unknown_extractor_without_a_password_or_past_its_timeout_fails_with_the_error()
        {
            Begin(b => b.RegisterType<FreeLicenseValidator>().As<ILicenseValidator>());
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".qvx");
            try
            {
                var reply = Load("EXTRACTOR ZNOT_THERE TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV", file);
                Assert.Equal(QvxResult.QVX_EXECUTION_FAILED, reply.Result);
                Assert.Contains("ZNOT_THERE", reply.ErrorMessage);

                // An empty password gives the server's FAILED text as the error.
                reply = Load("EXTRACTOR 0MATERIAL_ATTR TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV", file, connection.Replace("password=p", "password="));
                Assert.Equal(QvxResult.QVX_EXECUTION_FAILED, reply.Result);
                Assert.Contains("FAILED: Name or password is incorrect", reply.ErrorMessage);

                // Each row now waits 4 seconds, while the activity timeout is 1 second. Finishing
                // in under 4 seconds shows that the read gave up on its own timeout instead of
                // waiting for the row.
                sap.RowDelay = TimeSpan.FromSeconds(4);
                var watch = Stopwatch.StartNew();
                reply = Load("EXTRACTOR 0MATERIAL_ATTR TFRMETHOD T UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV", file,
                    connection.Replace("TimeoutActivity=30", "TimeoutActivity=1"));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4), watch.Elapsed.ToString());
                Assert.Equal(QvxResult.QVX_EXECUTION_FAILED, reply.Result);
                // The read's own timeout: Mono reports a receive timeout as a blocked non-blocking read.
                Assert.Contains(reply.ErrorMessage, new[] { SocketError.TimedOut, SocketError.WouldBlock }.Select(e => new SocketException((int)e).Message));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Frames_split_anywhere_between_reads_are_parsed_whole()
        {
            // A read of two bytes while the stop marker is still awaited, then the marker itself.
            var packets = Received(Const.StartPacket.Concat(Unicode("6!#|DATACOMPLETE!#|6.6.0!#|")).ToArray(), Unicode("\0"), Const.StopPacket);
            // Although the message is parsed across all three reads, it still sets _dataComplete.
            packets.ParseData();
            Assert.True(packets._dataComplete);

            // A stop marker split after its first byte: the text before it is the whole message.
            packets = Received(Const.StartPacket.Concat(Unicode("4!#|0!#|FAILED: boom!#|")).Concat(Const.StopPacket.Take(1)).ToArray(),
                Const.StopPacket.Skip(1).ToArray());
            // The FAILED message surfaces as an Exception whose text is only the last field, with
            // the two leading fields dropped.
            Assert.Equal("FAILED: boom", Assert.Throws<Exception>(() => packets.ParseData()).Message);
        }

        private static byte[] Unicode(string text) => System.Text.Encoding.Unicode.GetBytes(text);

        /// <summary>
        /// Fills the list's byte and size lists in step, one entry per array, with each size equal
        /// to its array's length, as if every array had been one read.
        /// </summary>
        private static DataPacketList Received(params byte[][] reads)
        {
            var packets = new DataPacketList(null);
            foreach (var read in reads)
            {
                packets._listOfBytes.Add(read);
                packets._listOfSizes.Add(read.Length);
            }
            return packets;
        }

        /// <summary>The start's container (or the test's own, behind the licence check) and the server over it.</summary>
        private void Begin(Action<ContainerBuilder> extra)
        {
            // Disposes the container of the previous Begin, if there is one, before replacing it.
            container?.Dispose();
            container = Program.BuildContainer(extra);
            // The JSON handler is resolved from the same container that the server gets.
            server = new Server(container, container.Resolve<IJsonRequestHandler>(), new EditRequestHandler(container));
        }

        /// <summary>
        /// A JSON request as the engine sends it: method, connection statement, user, password, session id, then the
        /// request's own parameters; the reply's JSON.
        /// </summary>
        private JObject Json(string method, params string[] parameters)
        {
            var reply = Send(QvxCommand.QVX_GENERIC_COMMAND, new[] { "JsonRequest", method, $"CUSTOM CONNECT TO \"{connection}\"", "", "", session }
                .Concat(parameters).ToArray());
            // A reply that is not OK fails the test with its error message.
            Assert.True(reply.Result == QvxResult.QVX_OK, reply.ErrorMessage);
            return JObject.Parse(reply.OutputValues[0]);
        }

        /// <summary>A standalone load into <paramref name="file"/> (statement, pipe, connection string, target path).</summary>
        private QvxReply Load(string statement, string file, string connectString = null) =>
            Send(QvxCommand.QVX_STANDALONE, new[] { statement, "", connectString ?? connection, file });

        private QvxReply Send(QvxCommand command, string[] parameters)
        {
            var request = new QvxRequest { Command = command, Parameters = parameters };
            // Failures come back in the reply's Result and ErrorMessage, which is what the
            // failing-load test checks.
            return server.HandleRequestAndException(request, EngineCallContextFactory.Create(request));
        }

        private static Stubs.Engine.QvxStreamTable ReadQvx(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return QvxStreamReader.Read(stream);
            }
        }

        /// <summary>
        /// Each name=value pair of the connection string becomes one property, seven in all.
        /// </summary>
        private string ConnectionJson() => new JObject { ["propertiesList"] = new JArray(connection.Split(';')
            .Select(p => new JObject { ["name"] = p.Split('=')[0], ["value"] = p.Split('=')[1] })) }.ToString();

        /// <summary>
        /// Builds the select properties: logical system LS_DEV, the given language, and the
        /// hierarchies flag, where 1 lists hierarchy extractors and 0 lists the others.
        /// </summary>
        private static string Select(int hierarchies, string language = "E") =>
            "{\"propertiesList\":[{\"name\":\"logicalsystem\",\"value\":\"LS_DEV\"},{\"name\":\"language\",\"value\":\"" + language + "\"}," +
            "{\"name\":\"displayextractorshierarchies\",\"value\":\"" + hierarchies + "\"}]}";
    }
}
