/*
 * Wraps a SapExtractorConnection as the SDK's source connection. TestConnect and Connect each
 * check the license and then run the native connection test with the stored properties.
 * TestConnect also drops properties that apply only to the other server type, reports failure
 * through its out message instead of throwing, and closes in every case. Connect does nothing when
 * the native connection is already connected and rethrows failures as plain exceptions.
 * NativeConnection hands the same object to the data reader, and Close and Dispose both disconnect
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IxroRa.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.Metadata;

using log4net;
using Garvovex.Connectors.Extractor.License;

namespace Garvovex.Connectors.Extractor
{
    public class ExtractorConnectorSourceConnection : ISourceConnection, IDisposable
    {
        /// <summary>
        /// Static logger shared by all instances and also passed to the native connection.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("Log");

        private readonly ISourceMetadataService sourceMetadataService;
        private readonly TableInfoCacheService _tableInfoCacheService;
        private readonly ILicenseValidator _licenseValidator;

        /// <summary>
        /// Created once in the constructor and never replaced or set to null in this class.
        /// </summary>
        private SapExtractorConnection _connection;

        public ExtractorConnectorSourceConnection(IConnectionPropertiesFactory connectionPropertiesFactory,
                                                 ISourceMetadataService sourceMetadataService,
                                                 IConnectionProperties connectionProperties,
                                                 TableInfoCacheService tableInfoCacheService,
                                                 ILicenseValidator licenseValidator)
        {
            this.sourceMetadataService = sourceMetadataService;
            this._tableInfoCacheService = tableInfoCacheService;
            this._licenseValidator = licenseValidator;
            this.ConnectionProperties = connectionProperties;

            _connection = new SapExtractorConnection(_log);
        }

        /// <summary>
        /// Returns the underlying native connection object that will be passed in to the data reader.
        /// </summary>
        public object NativeConnection
        {
            get { return _connection; }
        }

        public IConnectionProperties ConnectionProperties { get; private set; } 

        /// <summary>
        /// Indicates whether the native connection object exists
        /// </summary>
        public bool IsConnected
        {
            // Reports only that the wrapper object exists, which holds from construction on;
            // Connect checks the native connection's own IsConnected instead.
            get { return _connection != null; }
        }

       
        /// <summary>
        /// Returns true or false rather than throwing; detailMessage is always empty, and Close
        /// runs in the finally block whether the test passed or not.
        /// </summary>
        public bool TestConnect(EngineCallContext ecc, out string message, out string detailMessage, string connectionName = null, string connectionId = null)
        {
            message = detailMessage = string.Empty;
            try
            {
                DoValidateLicense();

                _log.Info("Testing connection");

                // With no servertype property, or a value other than 0 or 1, nothing is removed.
                var property = ConnectionProperties.PropertiesList.FirstOrDefault(p => p.Name == "servertype");
                if (property != null)
                {
                    if (property.Value == "0")
                    {
                        // server is SAP , remove all related to Sap Webs Service
                        var removed = ConnectionProperties.PropertiesList.Where(p => p.AttributeConditionList != null && p.AttributeConditionList.Any(acm => acm.Type == AttributeConditionType.TrueWhenEquals && acm.PropertyName == "servertype" && acm.PropertyValue == "1")).ToList();
                        // ToList materialises the matches first, so the list is not changed while
                        // the query is still reading it; the removal changes ConnectionProperties
                        // itself, so later Connect calls see the pruned list.
                        foreach (var item in removed) ConnectionProperties.PropertiesList.Remove(item);
                    }
                    else if (property.Value == "1")
                    {
                        // Mirror case: drops properties shown only when servertype equals 0.
                        var removed = ConnectionProperties.PropertiesList.Where(p => p.AttributeConditionList != null && p.AttributeConditionList.Any(acm => acm.Type == AttributeConditionType.TrueWhenEquals && acm.PropertyName == "servertype" && acm.PropertyValue == "0")).ToList();
                        foreach (var item in removed) ConnectionProperties.PropertiesList.Remove(item);
                    }
                }
                _connection.SapTestConnection(ConnectionProperties);
                return true;
            }
            catch (Exception exp)
            {
                _log.ErrorFormat("Error during TestConnect(): {0}", exp.Message);
                // The inner message is preferred, so the user sees the root cause.
                message = exp.InnerException != null ? exp.InnerException.Message : exp.Message;
                return false;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Creates a connection to the source database. 
        /// </summary>
        /// <param name="ecc">IxroRa engine call context</param>
         public void Connect(EngineCallContext ecc)
        {
            // A repeat call on a connected native object neither revalidates the license nor
            // reconnects.
            if (!_connection.IsConnected)
            { 
                try
                {
                    DoValidateLicense();
                    
                    _connection.SapTestConnection(ConnectionProperties);
                    _log.Debug("ExtractorConnectorSourceConnection: Connected");
                }
                catch (Exception exp)
                {
                    _log.Error(exp.InnerException ?? exp);
                    // The rethrown exception keeps only text: the inner exception's full ToString,
                    // including its stack trace, or else the outer message.
                    throw new Exception(exp.InnerException != null ? exp.InnerException.ToString() : exp.Message);
                }
            }
        }

        /// <summary>
        /// Close any open connections to the database
        /// </summary>
        public void Close()
        {
            if (_connection != null)
            {
                // Called whenever _connection exists, without checking whether it is connected;
                // TestConnect and Dispose both reach here.
                _connection.Disconnect(ConnectionProperties);
                _log.Debug("ExtractorConnectorSourceConnection: DISCONNECTED");
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// A SapLicenseInfo status takes priority over the general status. On failure it throws
        /// with the first Error message, or an empty message if there is none.
        /// </summary>
        private void DoValidateLicense()
        {
            _log.Info("Verifying license");
            string sMsg = string.Empty;

            // The validator runs on every TestConnect, and on Connect when the native connection
            // is not yet connected.
            var liceninfo = _licenseValidator.ValidateLicense();
            var lic = liceninfo as SapLicenseInfo;
            // For example, a SapLicenseInfo whose SapLicenseStatus is Valid passes even if its
            // general LicenseStatus is not.
            if (( lic != null? lic.SapLicenseStatus: liceninfo.LicenseStatus) != LicenseStatus.Valid)
            {
                var m = liceninfo.Messages.FirstOrDefault(x => x.Status == LicenseMessageStatus.Error);
                if (m != null) sMsg = m.Message;

                _log.ErrorFormat("License not valid: {0}", sMsg);
                throw new Exception(sMsg);
            }
        }

    }
}
