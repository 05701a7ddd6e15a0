/*
 * Reads connection options from the attributes of an XML element; a null element leaves the
 * strings null and the flags false.
 */
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
	public sealed class QvxConnectOptions
	{
		public QvxConnectOptions(XmlElement elem)
		{
			if (elem == null)
				return;
            Provider = elem.GetAttribute("Provider");
            LoginTimeoutSec = elem.GetAttribute("LoginTimeoutSec");
            ConnectTimeoutSec = elem.GetAttribute("ConnectTimeoutSec");
            // GetAttribute returns an empty string for a missing attribute. Only the exact
            // lowercase 'true' sets a flag, so 'True' or '1' gives false.
            AutoCommit = elem.GetAttribute("AutoCommit") == "true";
			ReadOnly = elem.GetAttribute("ReadOnly") == "true";
			AllowPrompt = elem.GetAttribute("AllowPrompt") == "true";
		}

		public string Provider { get; set; }
		public string LoginTimeoutSec { get; set; }
		public string ConnectTimeoutSec { get; set; }
		public bool AutoCommit { get; set; }
		public bool ReadOnly { get; set; }
		public bool AllowPrompt { get; set; }
		public bool IsEmpty
		{
			get { return true; }
		}
	}
}
