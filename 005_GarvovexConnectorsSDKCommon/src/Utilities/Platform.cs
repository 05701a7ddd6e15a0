using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class Platform
    {
        private const string QV_CERT_EXTENSION_OID = "1.3.6.1.5.5.7.13.3";
        /// <summary>
        /// The result is cached for the process after the first lookup, so a certificate added
        /// later is not seen. The cache is not guarded against two threads checking at once.
        /// </summary>
        private static bool? _isSenseServerInstalled = null;

        public static bool RunningUnderSenseServer()
        {
            if (!_isSenseServerInstalled.HasValue)
            {
                // Looks in the current user's personal store, so the result depends on the account
                // the process runs under.
                var cert = FindCert(StoreName.My, StoreLocation.CurrentUser, "GarvovexClient");
                _isSenseServerInstalled = cert != null;
                return (bool)_isSenseServerInstalled;
            }
        
            return (bool)_isSenseServerInstalled;
        }

        /// <summary>
        /// Searches a store for certificates
        /// </summary>
        /// <param name="storeName">Certificate store name</param>
        /// <param name="storeLocation">Certificate store location</param>
        /// <param name="certName">Certificate name as specified in the "subject"</param>
        /// <param name="thumbprint">Optional thumbprint to identify the certificate</param>
        /// <returns>Matching certificate</returns>
        private static X509Certificate2 FindCert(StoreName storeName, StoreLocation storeLocation, string certName, string thumbprint = "")
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certificateCollection;
            if (string.IsNullOrEmpty(thumbprint))
            {
                // Find in store by extension OID (1.3.6.1.5.5.7.13.3)
                certificateCollection = store.Certificates.Find(X509FindType.FindByExtension, QV_CERT_EXTENSION_OID, true);
            }
            else
            {
                // Find in store by thumbprint
                certificateCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
            }

            // Get client certificates..
            IList<X509Certificate2> certificateList = new List<X509Certificate2>();
            foreach (X509Certificate2 certificate in certificateCollection)
            {
                // Subject.ToUpper() sometimes yields "CN=CUSTOMERPORTAL"!? Must use Ordinal string comparison
                if (string.Equals(certificate.Subject, $"CN={certName}", StringComparison.OrdinalIgnoreCase))
                {
                    certificateList.Add(certificate);
                }
            }

            if (certificateList.Count == 0)
            {
                // This return and any exception thrown earlier leave without reaching store.Close
                // below.
                return null;
            }
            if (certificateList.Count > 1)
            {
                Garvovex.Connectors.SDK.Common.Logging.SdkLogger.Warn($"Warning: more than one certificate for <{certName}> found");
            }

            // When there are several matches, the first in store order is used, after a warning.
            var cert = certificateList[0];
            store.Close();
            return cert;
        }
    }
}
