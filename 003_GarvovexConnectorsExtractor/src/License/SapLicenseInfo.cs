using System;
using System.Collections.Generic;
using Garvovex.Connectors.SAP;

namespace Garvovex.Connectors.Extractor.License
{
    /// <summary>
    /// The base status passed in by SqlLicenseValidator is always Valid, so the actual license
    /// outcome must be read from SapLicenseStatus.
    /// </summary>
    public class SapLicenseInfo : SDK.Common.License.LicenseInfo
    {

        /// <summary>
        /// It's the father process name usually IxroRaAccessPoint.exe or GarvovexSenseProxyService.exe
        /// </summary>
        public string ParentProcessName { get; set; }

        /// <summary>
        /// License status of the SAP connector; if it isn't valid, there's a license issue and we should disable it
        /// </summary>
        public SDK.Common.License.LicenseStatus SapLicenseStatus { get; set; }

        public SapLicenseInfo(DateTime validFrom, DateTime validTo, SDK.Common.License.LicenseStatus licenseStatus, IList<SDK.Common.License.LicenseMessage> messages)
            : base(validFrom, validTo, licenseStatus, messages)
        {

            // Resolved once, when the object is built, from the process that started this one.
            ParentProcessName = ParentProcessUtilities.GetParentProcess().MainModule.ModuleName;
        }
    }
}
