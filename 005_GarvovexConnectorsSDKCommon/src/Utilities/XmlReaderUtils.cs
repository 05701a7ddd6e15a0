using System;
using System.Xml;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// Utility functions for reading data from xml.
    /// </summary>
    class XmlReaderUtils
    {

        #region Read string methods

        public static string GetString(XmlNode xmlNode, string name, string defaultValue = null)
        {
            // For child values, name is an XPath relative to xmlNode, and the first match wins.
            return GetValue(xmlNode, name, defaultValue, text => text, isAttribute: false);
        }

		public static string GetStringValue(XmlNode xmlNode, string defaultValue = null)
		{
			if (xmlNode == null)
			{
				return defaultValue;
			}
			// Reads the node's own text, not a child's. The default is used only for a null node.
			return xmlNode.InnerText;
		}

		public static string GetAttributeString(XmlNode xmlNode, string name,  string defaultValue = null)
        {
            return GetValue(xmlNode, name, defaultValue, text => text, isAttribute: true);
        }

        #endregion

        #region Read integer methods

        /// <summary>
        /// The default applies only when the node is missing. Empty or non-numeric text makes
        /// int.Parse throw.
        /// </summary>
        public static int GetInteger(XmlNode xmlNode, string name, int defaultValue = 0)
        {
            return GetValue(xmlNode, name, defaultValue, int.Parse, isAttribute: false);
        }

        public static int GetAttributeInteger(XmlNode xmlNode, string name, int defaultValue = 0)
        {
            return GetValue(xmlNode, name, defaultValue, int.Parse, isAttribute: true);
        }

        #endregion

        #region Read boolean methods

        /// <summary>
        /// The defaults differ: true for child elements, false for attributes. bool.Parse accepts
        /// only "true" or "false", ignoring case.
        /// </summary>
        public static bool GetBool(XmlNode xmlNode, string name, bool defaultValue = true)
        {
            return GetValue(xmlNode, name, defaultValue, bool.Parse, isAttribute: false);
        }
     
        public static bool GetAttributeBool(XmlNode xmlNode, string name, bool defaultValue = false)
        {
            return GetValue(xmlNode, name, defaultValue, bool.Parse, isAttribute: true);
        }
        #endregion

        #region Read enum methods

        public static T GetEnumValue<T>(XmlNode xmlNode, string name, T defaultValue, bool isAttribute = false)
        {
            string val = isAttribute ? GetAttributeString(xmlNode, name, null) : GetString(xmlNode, name, string.Empty);
            // Missing or empty text gives the default. Enum.Parse is case-sensitive and throws on
            // unknown names.
            return string.IsNullOrEmpty(val) ? defaultValue : (T)Enum.Parse(typeof(T), val);
        }

        #endregion


        #region Internal methods for getting value depending on passed parameters.

        /// <summary>
        /// Returns specified node value parsed with given function.
        /// </summary>
        /// <param name="xmlNode">Parent node.</param>
        /// <param name="name">Child node name or attribute name.</param>
        /// <param name="defaultValue">Value to return if child node or specified attribute were not found.</param>
        /// <param name="parseFunction">Function that will parse a string value.</param>
        /// <param name="isAttribute">Determines whether to get a value from child node or from specified attribute.</param>
        private static T GetValue<T>(XmlNode xmlNode, string name, T defaultValue, Func<string, T> parseFunction, bool isAttribute = false)
        {
            T value = defaultValue;
            if (xmlNode != null)
            {
                // Nodes that are not elements have no Attributes, so the default is returned for
                // them.
                XmlNode node = isAttribute ? xmlNode.Attributes?.GetNamedItem(name) : xmlNode.SelectSingleNode(name);
                if (node != null)
                {
                    value = parseFunction(node.InnerText);
                }
            }
            return value;
        }
        #endregion
    }
}
