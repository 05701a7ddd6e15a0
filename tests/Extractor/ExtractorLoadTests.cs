using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using QvxStreamReader = Stubs.Engine.QvxStreamReader;
using QvxStreamTable = Stubs.Engine.QvxStreamTable;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Connectors.SDK.Common.Windows;
using IxroRa.Qvx.QvxLibrary;
using Xunit;

namespace Tests.Extractor
{
    /// <summary>
    /// The select dialog's lists and a load in Service mode through Server.Run, behind the licence check: the test's
    /// own container takes the SDK's FreeLicenseValidator in place of the program's SqlLicenseValidator.
    /// </summary>
    public class ExtractorLoadTests
    {
        [Fact]
        public void Service_mode_writes_the_extracted_rows_to_a_qvx_file()
        {
            var server = new SapExtractorServer.SapServer();
            int port = server.Start(0);
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".qvx");
            try
            {
                using (var container = Program.BuildContainer(b => b.RegisterType<FreeLicenseValidator>().As<ILicenseValidator>()))
                {
                    var exitCode = new Server(container, container.Resolve<IJsonRequestHandler>(), new EditRequestHandler(container)).Run(
                        ExecutionMode.Service, new Dictionary<string, string>
                        {
                            ["connectstring"] = $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;TimeoutInit=30;TimeoutActivity=30;TimeoutData=30",
                            ["selectstring"] = "EXTRACTOR 0MATERIAL_ATTR TFRMETHOD I UPDMODE F EXTRLANGUAGE E LOGSYS LS_DEV WHERE MATNR I CP 'MAT*'",
                            ["filepath"] = file
                        }, null);
                    Assert.Equal(0, exitCode);
                }

                QvxStreamTable table;
                using (var stream = File.OpenRead(file))
                {
                    table = QvxStreamReader.Read(stream);
                }
                Assert.Equal(new[] { "MATNR", "MTART", "MATKL", "ERSDA", "BRGEW", "GEWEI" }, table.Fields.Select(f => f.Name));
                Assert.Equal(new[] { "MAT-100", "MAT-200", "MAT-300" }, table.Rows.Select(r => r[0].ToString().Trim()));
                Assert.Equal("QVX_DATE_DUAL", table.Fields[3].Type);
                Assert.Equal("2019-03-12", table.Rows[0][3]);
            }
            finally
            {
                server.Stop();
                File.Delete(file);
            }
        }

        [Fact]
        public void Select_dialog_lists_the_extractors_of_the_chosen_logical_system_and_their_fields()
        {
            var server = new SapExtractorServer.SapServer();
            int port = server.Start(0);
            try
            {
                using (var container = Program.BuildContainer(b => b.RegisterType<FreeLicenseValidator>().As<ILicenseValidator>()))
                {
                    var handler = container.Resolve<IJsonRequestHandler>();
                    var connection = $"SRVHOST=127.0.0.1;SRVPORT={port};userid=u;password=p;TimeoutInit=30";
                    var context = new EngineCallContext { ClientSessionId = "session-1" };
                    var select = "{\"propertiesList\":[{\"name\":\"logicalsystem\",\"value\":\"LS_DEV\"},{\"name\":\"language\",\"value\":\"D\"}," +
                        "{\"name\":\"displayextractorshierarchies\",\"value\":\"0\"}]}";

                    var tables = handler.HandleJsonRequest("getTables", connection, null, null, new[] { "getTables", "", "", select }, context).ToJson();
                    Assert.True(tables.Contains("0FI_GL_4"), tables);
                    Assert.Contains("Hauptbuch", tables);
                    Assert.DoesNotContain("0COSTCENTER_0101_HIER", tables);

                    var fields = handler.HandleJsonRequest("getFields", connection, null, null, new[] { "getFields", "", "", "0FI_GL_4" }, context).ToJson();
                    Assert.Contains("\"BUDAT\"", fields);
                    Assert.Contains("\"success\":true", fields);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
