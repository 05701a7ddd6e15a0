/*
 * Tests the connection properties that the SDK factory builds from the Demo metadata: reading
 * values, key/value pair collections and metadata tags, and turning them into each string form. In
 * those strings ";" is written as %1 and "=" as %2. For example, "p;w" becomes "p%1w", and the
 * pair k1=v1 becomes "k1%2v1%1". Credentials and encrypted pairs travel in their own strings, and
 * the connection can be rebuilt from them.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Factories;
using Xunit;

namespace Tests.Sdk
{
    public class ConnectionPropertiesTests
    {
        /// <summary>
        /// The factory comes from the same container that the SDK metadata helper builds.
        /// </summary>
        private readonly IConnectionPropertiesFactory factory = SdkMetadata.CreateBuilder().Build().Resolve<IConnectionPropertiesFactory>();

        /// <summary>
        /// "client" is a sub-property of mode, marked SourceOnly. "extra" is the encryptable pairs
        /// property, and "timeout" is the execution option.
        /// </summary>
        private static Dictionary<string, string> Map() => new Dictionary<string, string>
        {
            { "host", "h" }, { "userid", "u" }, { "password", "p;w" }, { "mode", "B" }, { "client", "100" },
            { "extra", "k1=v1;k2=v2;" }, { "timeout", "60" }
        };

        [Fact]
        public void Property_map_to_connection_strings_with_and_without_credentials()
        {
            var properties = factory.CreateFromPropertyMap(Map());

            Assert.Equal("100", properties.GetConnectionProperty("client").Value);
            Assert.Equal(new[] { "k1", "k2" }, ((NameValuePairCollectionProperty)properties.GetConnectionProperty("extra")).NameValuePairs.Select(p => p.Name));
            Assert.Equal("u", properties.GetConnectionPropertyByMetadataTag("SpecialFieldUserId").Value);

            // Passing true leaves out the password. client is missing from both Garvovex strings
            // but present in the source string, and the source string has no password. The
            // credentials string holds the password alone.
            Assert.Equal("host=h;userid=u;mode=B;extra=k1%2v1%1k2%2v2%1;timeout=60;", properties.ToGarvovexConnectionString(true));
            Assert.Equal("host=h;userid=u;password=p%1w;mode=B;extra=k1%2v1%1k2%2v2%1;timeout=60;", properties.ToGarvovexConnectionString());
            Assert.Equal("host=h;userid=u;mode=B;client=100;extra=k1%2v1%1k2%2v2%1;timeout=60;", properties.ToSourceConnectionString());
            Assert.Equal("password=p%1w;", properties.ToPasswordCredentialsString(false));

            // The string without credentials and the credentials string give the connection back.
            var restored = factory.CreateFromConnectionString(properties.ToGarvovexConnectionString(true), null, properties.ToPasswordCredentialsString(false));
            Assert.Equal("p;w", restored.GetConnectionProperty("password").Value);
            Assert.Equal(properties.ToGarvovexConnectionString(), restored.ToGarvovexConnectionString());
        }

        [Fact]
        public void Encrypted_pairs_travel_with_the_credentials_only()
        {
            // The credentials JSON replaces the password with "s". The encrypted-pairs string
            // turns k2 into an encrypted pair whose value "secret" replaces the map's v2.
            var properties = factory.CreateFromPropertyMap(Map(), null, "[{\"name\":\"password\",\"value\":\"s\"}]", "extra=k2%2secret%1;");

            Assert.Equal("s", properties.GetConnectionProperty("password").Value);
            var k2 = ((NameValuePairCollectionProperty)properties.GetConnectionProperty("extra")).NameValuePairs.Single(p => p.Name == "k2");
            Assert.True(k2.Encrypt);
            Assert.Equal("secret", k2.Value);

            // The encrypted pair keeps its name in the plain string but loses its value, giving
            // "k2%2%1".
            Assert.Contains("extra=k1%2v1%1k2%2%1;", properties.ToGarvovexConnectionString(true));
            Assert.Equal("password=s;extra=k2%2secret%1;", properties.ToPasswordCredentialsString(false));
            // With the second flag set, the encrypted pairs are left out and only the password
            // remains.
            Assert.Equal("password=s;", properties.ToPasswordCredentialsString(false, true));
            Assert.Equal("extra=k2%2secret%1;", properties.ToConnectionPasswordString());
        }
    }
}
