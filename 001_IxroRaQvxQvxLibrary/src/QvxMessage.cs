using System;
using System.Linq;
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// A packet of the command pipe: an XML document whose root's child elements hold the values.
    /// </summary>
    public abstract class QvxMessage
    {
        public abstract void GenerateXML(XmlWriter writer);

        /// <summary>
        /// Parses the element's text by name; a missing or unknown name makes the packet malformed.
        /// </summary>
        protected static T ReadEnum<T>(XmlDocument document, string name) where T : struct
        {
            var text = ReadString(document, name);
            if (text == null || !Enum.TryParse(text.Trim(), false, out T value) || !Enum.IsDefined(typeof(T), value))
                throw new QvxMalformedPacketException(string.Format("Invalid {0}: '{1}'", name, text));
            return value;
        }

        /// <summary>
        /// The element's text, or null when the element is absent.
        /// </summary>
        protected static string ReadString(XmlDocument document, string name)
        {
            var node = document.DocumentElement[name];
            return node?.InnerText;
        }

        /// <summary>
        /// The texts of the element's String children; empty when the element is absent.
        /// </summary>
        protected static string[] ReadStringArray(XmlDocument document, string name)
        {
            var node = document.DocumentElement[name];
            if (node == null)
                return new string[0];
            return node.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "String").Select(e => e.InnerText).ToArray();
        }
    }

    /// <summary>
    /// The answer to one request: a result, output values and an error message.
    /// </summary>
    public class QvxReply : QvxMessage
    {
        public QvxReply()
        {
        }

        public QvxReply(QvxResult result, string outputValue = null, string errorMessage = null)
        {
            Result = result;
            OutputValues = outputValue == null ? null : new[] { outputValue };
            ErrorMessage = errorMessage;
        }

        public QvxResult Result { get; set; }
        public string[] OutputValues { get; set; }
        public string ErrorMessage { get; set; }

        public override void GenerateXML(XmlWriter writer)
        {
            writer.WriteStartElement("QvxReply");
            writer.WriteElementString("Result", Result.ToString());
            if (OutputValues != null)
            {
                writer.WriteStartElement("OutputValues");
                foreach (var value in OutputValues)
                    writer.WriteElementString("String", value);
                writer.WriteEndElement();
            }
            if (ErrorMessage != null)
                writer.WriteElementString("ErrorMessage", ErrorMessage);
            writer.WriteEndElement();
        }
    }
}
