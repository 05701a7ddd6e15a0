/*
 * Static helpers for an SAP connector that are independent and share no state. They dump a
 * settings collection as two text sections, turn boolean strings into "1"/"0", read a userSettings
 * value from the exe config, and take a port suffix from the Windows services file. They also find
 * the local IPv4 address, detect JIT-tracking builds, flatten RFC exception chains into text, and
 * return the first log4net file appender's directory.
 */
using log4net.Appender;
using SAP.Middleware.Connector;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Configuration;

namespace Garvovex.Connectors.SAP
{
    public static class SapUtils
    {
        public static string DumpParameters ( this NameValueCollection col )
        {
            // Sorting on IsLocal puts non-local keys first, because false orders before true.
            var sapconfig = 
                ( from s in col.AllKeys
                  select new { Key = s, IsLocal = SapConstants.SapAdvancedPropertiesLocalOnly.Contains( s ), Value = col[s] }
                ).OrderBy( x => x.IsLocal );
            var srvitems = sapconfig.Where( x => x.IsLocal );
            var clientitems = sapconfig.Where( x => !x.IsLocal );
            // Keys not in SapAdvancedPropertiesLocalOnly go under the "SAP" heading, and the
            // local-only keys follow under "Client".
            string srvsettings = string.Format( "{0}SAP{0}==={0}", Environment.NewLine) + string.Join( Environment.NewLine, ( from x in clientitems select x.Key + ": " + x.Value ).ToArray () );
            string clientsettings = string.Format( "{0}{0}Client{0}======{0}", Environment.NewLine ) + string.Join( Environment.NewLine, ( from x in srvitems select x.Key + ": " + x.Value ) );
            return srvsettings + clientsettings;
        }

        public static string BooleanStringToBitString ( this string input )
        {
            bool value;
            // TryParse ignores case, so "True" gives "1". Input that is not a boolean, such as
            // "X", comes back unchanged.
            if ( Boolean.TryParse ( input, out value ) )
                return value ? "1" : "0";
            else
                return input;
        }

        public static string GetUserSetting(string userSettingName)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConfigurationSectionGroup userSettings = configuration.GetSectionGroup("userSettings");
            if (userSettings == null) return null;
            // The first ClientSettingsSection that holds the name wins, and the result is the
            // inner text of its serialized value XML. Null is returned when the group or the
            // setting is absent.
            foreach (var section in userSettings.Sections)
                if (section is ClientSettingsSection)
                {
                    ClientSettingsSection apiconsumerSection = section as ClientSettingsSection;
                    SettingElement element = apiconsumerSection.Settings.Get(userSettingName);
                    if (element != null) return element.Value.ValueXml.InnerText;
                }
            return null;
        }

        public static string GetServiceEntry ( string name )
        {
            string dir = Environment.GetFolderPath ( Environment.SpecialFolder.System );
            string gwserv = String.Empty;
            if ( !dir.EndsWith ( "\\" ) )
                dir += "\\";
            string svcfilename = dir + @"drivers\etc\services";
            string[] svcentries = File.ReadAllLines ( svcfilename );

            // Every matching line overwrites gwserv, so the last uncommented match wins. The match
            // is a substring test, so name "AB" also hits "sapmsABC".
            foreach ( var s in svcentries )
            {
                if ( String.IsNullOrEmpty ( s ) || s.StartsWith ( "#" ) )
                    continue;
                else if ( s.ToLower ( CultureInfo.InvariantCulture ).Contains ( "sapms" + name.ToLower ( CultureInfo.InvariantCulture ) ) )
                {
                    // For "sapmsXYZ\t3600/tcp" the regex yields "\t3600", which trims to "3600"
                    // and gives "00". A match shorter than four characters leaves gwserv empty,
                    // and the method then throws.
                    Regex portexpression = new Regex ( @"\W\S([0-9]+)" );
                    var matches = portexpression.Matches ( s );
                    string fullport = matches.Count > 0 ? matches [ 0 ].Value.Trim () : String.Empty;
                    gwserv = fullport.Length >= 4 ? fullport.Substring ( fullport.Length - 2, 2 ) : String.Empty;
                }
            }
            if ( String.IsNullOrEmpty ( gwserv ) )
            {
                throw new Exception ( String.Format ( "Unable to find {0} in services file", name ) );
            }
            return gwserv;
        }

        
        public static string GetUserIpAddress ()
        {
            IPAddress user_ip = Dns.GetHostEntry ( Dns.GetHostName () ).AddressList.FirstOrDefault ( ip => ip.AddressFamily == AddressFamily.InterNetwork );
            return user_ip?.ToString () ?? "0.0.0.0";
        }

        public static bool IsAssemblyDebugBuild ( Assembly assembly )
        {
            // Returns false when the assembly has no DebuggableAttribute.
            return assembly.GetCustomAttributes ( false ).Any ( x => ( x is DebuggableAttribute ) ? ( x as DebuggableAttribute ).IsJITTrackingEnabled : false );
        }


        public static string ExtractAbapExceptionDetails ( RfcBaseException ex )
        {
            if ( ex == null )
                return String.Empty;

            // Each level adds "TypeName:Message"; classic ABAP exceptions then append their
            // message parameters on separate lines.
            string abap_details = ex.GetType().Name  +":"+ ex.Message + Environment.NewLine;
            RfcAbapClassicException rac = ex as RfcAbapClassicException;
            if ( rac != null && rac.AbapMessageParameters != null )
                abap_details += String.Join ( Environment.NewLine, rac.AbapMessageParameters ).Trim ();
            if ( ex.InnerException != null )
            {
                // GetBaseException jumps to the innermost exception and skips any levels in
                // between. Recursion stops there, since that exception has no inner exception.
                var inner = ex.GetBaseException ();
                string details = (inner is RfcBaseException) ? ExtractAbapExceptionDetails(inner as RfcBaseException) : inner.GetType().Name +":" + inner.Message ;
                abap_details += " ---> " + details;
            }
            return abap_details.TrimEnd ();
        }

        public static string GetLogDirectorty ( this log4net.ILog log )
        {
            // Only the first FileAppender in the repository is used, and an empty string is
            // returned when there is none.
            FileAppender appender = log.Logger.Repository.GetAppenders ().OfType<FileAppender> ().FirstOrDefault ();
            return ( appender != null ) ? Path.GetDirectoryName ( appender.File ) : String.Empty;
        }

        public static string GetParentWindow(string[] args)
        {
            // Gives the first command-line argument, or null for an empty array.
            return ( args.Length >= 1 ) ? args[0] : null;
        }
    }
}
