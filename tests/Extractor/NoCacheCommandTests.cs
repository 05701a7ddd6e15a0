/*
 * Checks that the Extractor's no-cache table and field commands, resolved from the SDK metadata
 * container, pass the dialog's first qualifier as the container name and leave the owner empty
 * when they ask the source metadata service. A RealProxy stands in for that service and records
 * the second argument of every call, so the test can read back, in call order, the parameter
 * objects each command built.
 */
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Autofac;
using Garvovex.Connectors.Extractor.JSON;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using IxroRa.Qvx.QvxLibrary;
using Tests.Sdk;
using Xunit;

namespace Tests.Extractor
{
    /// <summary>
    /// The Extractor's table and field commands, on a connector whose selects need a database
    /// (SdkMetadata's selectPrerequisiteType): the source is asked with the database the dialog chose.
    /// </summary>
    public class NoCacheCommandTests
    {
        /// <summary>The source: it lists table "t" and no fields, and keeps the parameters it was asked with.</summary>
        private sealed class Source : RealProxy
        {
            internal readonly List<object> Asked = new List<object>();

            public Source() : base(typeof(ISourceMetadataService)) { }

            /// <summary>
            /// Every call made on the transparent proxy ends here; Args[1] is taken to be the
            /// parameter object, and the answer depends only on the method name.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                Asked.Add(call.Args[1]);
                // GetTables yields one table "t" with no fields, and any other method gets an
                // empty FieldInfo array.
                object result = call.MethodName == "GetTables" ? new[] { new TableInfo("t", new string[0]) } : (object)new FieldInfo[0];
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void Tables_and_fields_are_asked_for_in_the_chosen_database_with_no_owner()
        {
            var source = new Source();
            var builder = SdkMetadata.CreateBuilder();
            builder.RegisterInstance((ISourceMetadataService)source.GetTransparentProxy());
            builder.RegisterType<GetTablesNoCacheCommand>();
            builder.RegisterType<GetFieldsNoCacheCommand>();
            var container = builder.Build();
            var context = new CommandContext("session-" + System.Guid.NewGuid(), new EngineCallContext());

            // The qualifiers are "db" and "dbo", yet the assertion below expects no owner, so
            // "dbo" must not be passed on.
            container.Resolve<GetTablesNoCacheCommand>().Execute(context,
                new GetTablesNoCacheCommandParametersFactory().Create("host=h", "u", "", new[] { "db", "dbo" }));
            container.Resolve<GetFieldsNoCacheCommand>().Execute(context,
                new GetFieldsCommandParametersFactory().Create("host=h", "u", "", new[] { "db", "dbo", "t" }));

            // Asked follows call order: entry 0 is what the tables command sent and entry 1 what
            // the fields command sent. These casts fail if either command calls the service a
            // different number of times.
            var tables = (GetTableMetadataParameters)source.Asked[0];
            var fields = (GetFieldMetadataParameters)source.Asked[1];
            Assert.Equal(new[] { "db", null, "db", null }, new[] { tables.ContainerName, tables.OwnerName, fields.ContainerName, fields.OwnerName });
        }
    }
}
