/*
 * Decides whether the SAP connector is licensed by reading a LEF text file. It first looks under
 * the common application data folder and falls back to the folder of the running assembly. A
 * parsed file that is not blacklisted is valid unless a TIMELIMIT feature holds an end date that
 * has passed or is not in yyyy-MM-dd format. The outcome is returned as SapLicenseStatus with one
 * message, while any exception yields a plain invalid license info carrying the error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Garvovex.Connectors.Extractor.Properties;
using Garvovex.Connectors.SDK.Common.License;
using Garvovex.Sense.LEF;

namespace Garvovex.Connectors.Extractor.License
{
    public class SqlLicenseValidator : ILicenseValidator
    {
        public const string LefFileLocation = @"GarvovexTech\Custom Data\QvSAPConnector\";
        public const string LefFile = @"Lef.txt";

        public SDK.Common.License.LicenseInfo ValidateLicense()
        {
            // These defaults are what is reported when parsing fails: the status stays Invalid.
            var status = LicenseStatus.Invalid;
            var message = new LicenseMessage("License check wasn't performed");
            // The valid-from date is never changed after this line, so it is always reported as
            // MinValue.
            DateTime validFromDateTime = DateTime.MinValue, validToDateTime = DateTime.MinValue;

            try
            {
                var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LefFileLocation, LefFile);

                // The common data location takes priority; the executable's folder is tried only
                // when no file is found there.
                if (!File.Exists(filePath))
                {
                    //If there's no LEF file in C:/ProgramData/GarvovexTech/Custom Data/QvSAPConnector, let the connector use the LEF file in the executable's folder
                    filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LefFile);
                }

                if (!File.Exists(filePath))
                {
                    status = LicenseStatus.Invalid;
                    message = new LicenseMessage(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_file_not_found);
                }
                else
                {
                    IQSLEFParser pp = new QSLEFParser();
                    var result = pp.ParseLEF(File.ReadAllText(filePath));

                    if (result)
                    {
                        if (pp.IsBlacklisted())
                        {
                            status = LicenseStatus.Invalid;
                            message = new LicenseMessage(string.Format(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_blacklisted));
                        }
                        else
                        {
                            // Without a TIMELIMIT feature the license counts as valid with no date
                            // check.
                            var timeLimitFeature = pp.GetFeature("TIMELIMIT");

                            //Check if exists any TIMELIMIT feature <FEATURE featureid="TIMELIMIT" start="2017-08-08" stop="2018-05-11" />
                            if (timeLimitFeature != null)
                            {
                                // Only the exact pattern is accepted; "2030-01-31" parses, while
                                // "31/01/2030" fails and is reported as an incorrect format.
                                if (DateTime.TryParseExact(timeLimitFeature.End, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                                    out var endDate))
                                {
                                    validToDateTime = endDate;

                                    // The end date parses to midnight, so a license ending
                                    // 2030-01-31 is already expired at 10:00 on that day.
                                    if (endDate < DateTime.Now)
                                    {
                                        status = LicenseStatus.Invalid;
                                        message = new LicenseMessage(string.Format(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_expired, endDate));
                                    }
                                    else
                                    {
                                        status = LicenseStatus.Valid;
                                        message = new LicenseMessage(string.Format(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_validated,
                                            DateTime.Now), LicenseMessageStatus.Info);
                                    }
                                }
                                else
                                {
                                    status = LicenseStatus.Invalid;
                                    message = new LicenseMessage(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_incorrect_format);
                                }

                            }
                            else
                            {
                                status = LicenseStatus.Valid;
                                //If there's no TIMELIMIT feature we don't validate anything else (i.e. trial licenses are always time limited)
                                message = new LicenseMessage(string.Format(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_validated,
                                            DateTime.Now), LicenseMessageStatus.Info);
                            }
                        }
                    }
                    else
                    {
                        // The status keeps its Invalid default here; only the message changes.
                        message = new LicenseMessage(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_invalid);
                    }
                }

                // The base status is passed as Valid; the computed outcome travels in
                // SapLicenseStatus, and the message list holds the single message chosen above.
                var info = new SapLicenseInfo(validFromDateTime, validToDateTime, LicenseStatus.Valid, new List<LicenseMessage>
                {
                    message
                }) { SapLicenseStatus = status };

                return info;
            }
            catch (Exception e)
            {
                status = LicenseStatus.Invalid;
                message = new LicenseMessage(string.Format(LocalizableResourcesUI.SqlLicenseValidator_ValidateLicense_License_generic_error, e.Message));
                // Errors produce the base LicenseInfo type, not SapLicenseInfo, with both dates
                // set to MinValue.
                return new LicenseInfo(DateTime.MinValue, DateTime.MinValue, status, new List<LicenseMessage>
                {
                    message
                });
            }
        }
    }
}
