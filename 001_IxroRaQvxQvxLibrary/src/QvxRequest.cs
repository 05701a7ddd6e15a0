/*
 * Holds a command request exchanged as XML, together with identity values for logging. The
 * XmlDocument constructor reads the command, parameters, options and ids. It records which ids
 * were present and replaces absent ones with fixed marker strings. For standalone runs, the
 * parameterless constructor plus InitializeStandaloneRequest fill the request instead. Both fill
 * paths assign a new RequestGuid. GenerateXML writes only the command, the parameters and, when
 * not empty, an Options element.
 */
using IxroRa.Qvx.QvxLibrary.Logging;
using System;
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
	public class QvxRequest : QvxMessage
	{
        /// <summary>
        /// Marker values put in place of ids: StandaloneMode_NA in standalone requests, and the
        /// NotPassed values when the engine request lacks that id.
        /// </summary>
        public static readonly string StandaloneMode_NA = "StandaloneMode_NA";
        public static readonly string UserIdNotPassed = "UserIdNotPassed";
        public static readonly string AppIdNotPassed = "AppIdNotPassed";
        public static readonly string EngineSessionIdNotPassed = "EngineSessionIdNotPassed";
        public static readonly string ReloadIdNotPassed = "ReloadIdNotPassed";
        public static readonly string TenantIdNotPassed = "TenantIdNotPassed";
        public static readonly string UserIdTypeNotPassed = "UserIdTypeNotPassed";

		public QvxCommand Command { get; set; }
		public string[] Parameters { get; set; }
		public QvxConnectOptions Options { get; set; }
		public string AppId { get; set; } = "NotInitialised";
		public string ReloadId { get; set; } = "NotInitialised";
		public string TenantId { get; set; } = "NotInitialised";
		public string UserId { get; set; } = "NotInitialised";
		public string UserIdType { get; set; } = "NotInitialised";
		public string EngineSessionId { get; set; } = "NotInitialised";
		/// <summary>
		/// Neither fill path sets SecurityToken, Jwt or FeatureFlags, so they keep this default
		/// unless set directly.
		/// </summary>
		public string SecurityToken { get; set; } = "NotInitialised";
		public string Jwt { get; set; } = "NotInitialised";
		public string FeatureFlags { get; set; } = "NotInitialised";

		public bool AppIdPassed { get; set; }
		public bool ReloadIdPassed { get; set; }
		public bool TenantIdPassed { get; set; }
		public bool UserIdPassed { get; set; }
		public bool UserIdTypePassed { get; set; }
		public bool EngineSessionIdPassed { get; set; }


		// The RequestGuid is different than requestId in that it is unique for very EngineCall.
		// The requestId may be the same for a retried call.
		public string RequestGuid { get; set; } = "NotInitialised";

		// Standalone constructor.
		public QvxRequest()
		{
		}

        // Engine constructor.
        public QvxRequest(XmlDocument document)
        {
            if (document.DocumentElement.Name != "QvxRequest")
                throw new QvxMalformedPacketException("QvxRequest expected");

            Command = ReadEnum<QvxCommand>(document, "Command");
            Parameters = ReadStringArray(document, "Parameters");

            // A missing Options node gives null, which the options constructor turns into empty
            // defaults.
            Options = new QvxConnectOptions(document.DocumentElement.SelectSingleNode("Options") as XmlElement);

            AppId = ReadString(document, "AppId");
            ReloadId = ReadString(document, "ReloadId");
            TenantId = ReadString(document, "TenantId");
            UserIdType = ReadString(document, "UserIdType");
            UserId = ReadString(document, "UserId");
            // The engine element is named SessionId, not EngineSessionId.
            EngineSessionId = ReadString(document, "SessionId");


            RequestGuid = Guid.NewGuid().ToString();


            // The flags are taken before the marker substitution below. Afterwards every id is
            // non-empty, so the flags are the only record of what the engine sent.
            AppIdPassed = !String.IsNullOrEmpty(AppId);
            ReloadIdPassed = !String.IsNullOrEmpty(ReloadId);
            TenantIdPassed = !String.IsNullOrEmpty(TenantId);
            UserIdTypePassed = !String.IsNullOrEmpty(UserIdType);
            UserIdPassed = !String.IsNullOrEmpty(UserId);
            EngineSessionIdPassed = !String.IsNullOrEmpty(EngineSessionId);

            if(!AppIdPassed)
            {
                AppId = AppIdNotPassed;
            }

            if(!ReloadIdPassed)
            {
                ReloadId = ReloadIdNotPassed;
            }

            if (!TenantIdPassed)
            {
                TenantId = TenantIdNotPassed;
            }

            if (!UserIdTypePassed)
            {
                UserIdType = UserIdTypeNotPassed;
            }

            if (!UserIdPassed)
            {
                UserId = UserIdNotPassed;
            }

            if (!EngineSessionIdPassed)
            {
                EngineSessionId = EngineSessionIdNotPassed;
            }
        }

        public void InitializeStandaloneRequest()
        {
			Command = QvxCommand.QVX_EXECUTE_STANDALONE;
            // Holds four null entries. The Passed flags keep their false defaults in standalone
            // mode.
            Parameters = new string[4];
            Options = null;


            AppId = StandaloneMode_NA;
            ReloadId = StandaloneMode_NA;
            TenantId = StandaloneMode_NA;
            UserIdType = StandaloneMode_NA;
            UserId = StandaloneMode_NA;
            EngineSessionId = StandaloneMode_NA;


            RequestGuid = Guid.NewGuid().ToString();
        }

        public override void GenerateXML(XmlWriter writer)
        {
            writer.WriteStartElement("QvxRequest");
            writer.WriteElementString("Command", Command.ToString());

            writer.WriteStartElement("Parameters");
            // Each parameter becomes a String element, in order; Parameters must be non-null here.
            foreach (var param in Parameters)
                writer.WriteElementString("String", param);
            writer.WriteEndElement();

            if (Options != null && !Options.IsEmpty)
            {
                writer.WriteStartElement("Options");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
	}
}
