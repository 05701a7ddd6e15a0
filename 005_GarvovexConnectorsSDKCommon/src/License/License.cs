/*
 * Models the result of a license check. LicenseInfo holds a validity window, a status and a list
 * of messages, and each LicenseMessage pairs text with a status that defaults to Error.
 * FreeLicenseValidator is an ILicenseValidator that checks nothing and reports a valid license.
 */
using System;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.License
{
    public class LicenseMessage
    {
        public readonly LicenseMessageStatus Status;
        public readonly string Message;

        public LicenseMessage(string message, LicenseMessageStatus status = LicenseMessageStatus.Error)
        {
            Message = message;
            Status = status;
        }
    }

    public class LicenseInfo
    {
        private readonly DateTime _validFrom;
        private readonly DateTime _validTo;
        private readonly LicenseStatus _licenseStatus;
        private readonly IList<LicenseMessage> _messages;

        public IList<LicenseMessage> Messages => _messages;

        public LicenseStatus LicenseStatus => _licenseStatus;

        public DateTime ValidTo => _validTo;

        public DateTime ValidFrom => _validFrom;

        /// <summary>
        /// The messages list is stored as given, not copied, so a null argument stays null in
        /// Messages.
        /// </summary>
        public LicenseInfo(DateTime validFrom, DateTime validTo, LicenseStatus licenseStatus, IList<LicenseMessage> messages)
        {
            _validFrom = validFrom;
            _validTo = validTo;
            _licenseStatus = licenseStatus;
            _messages = messages;
        }
    }

    public class FreeLicenseValidator : ILicenseValidator
    {
        public LicenseInfo ValidateLicense()
        {
            // The window runs from DateTime.MinValue to DateTime.MaxValue, so it covers any date.
            // The message list is empty rather than null, so callers can enumerate it directly.
            return new LicenseInfo(validFrom: DateTime.MinValue, validTo: DateTime.MaxValue,
                licenseStatus: LicenseStatus.Valid,
                messages: new List<LicenseMessage>());
        }
    }
}
