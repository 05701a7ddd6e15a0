/*
 * Checks that both connection kinds connect to the in-memory SAP system and mark their feature
 * flag as supported. It also checks that a broken connection string makes TestConnection throw a
 * plain Exception whose message begins with the name of the RFC error.
 */
using System;
using Garvovex.Connectors.SAP;
using Xunit;

namespace Tests.Sap
{
    [Collection("SAP")]
    public class SapConnectionTests
    {
        [Theory]
        [InlineData("ERP", "SAP-721")]
        [InlineData("BW", "SAP-1083")]
        public void ConnectsAndAcceptsTheInstalledTransport(string system, string feature)
        {
            // Connect already asserts TestConnection. The only thing checked afterwards is the
            // feature flag for that system.
            SapTestSystem.Connect(system == "ERP" ? (SapBaseConnection)new SapErpConnection() : new SapBwConnection());
            Assert.True(SapConstants.SapFeaturesSupported[feature]);
        }

        [Theory]
        [InlineData("USERID=TESTER;PASSWORD=secret", "RfcCommunicationException")]
        [InlineData("ASHOST=sap-in-memory;USERID=TESTER", "RfcLogonException")]
        public void UnreachableOrRefusingSystemFailsTheTest(string connectionString, string error)
        {
            var connection = new SapErpConnection();
            connection.AddOrEditServer(connectionString);
            connection.SetUp();
            // Assert.Throws demands exactly Exception, so the RFC error has to arrive wrapped,
            // with its type name at the head of the message. The string without ASHOST fails at
            // communication; the string with a host but no password fails at logon.
            Assert.StartsWith(error + ":", Assert.Throws<Exception>(() => connection.TestConnection()).Message);
        }
    }
}
