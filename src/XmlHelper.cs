using System.Collections.Generic;
using System.Xml;

namespace monochrome
{
    /// <summary>
    /// A structure is stored as one child element per field, named after it, holding its value as
    /// text: <c>&lt;hostName&gt;irc.example.org&lt;/hostName&gt;</c>.
    /// </summary>
    internal static class XmlHelper
    {
        public static Dictionary<string, string> ReadStructFields(XmlNode n)
        {
            var result = new Dictionary<string, string>();
            foreach (XmlNode child in n.ChildNodes)
            {
                if (child is XmlElement)
                    result[child.Name] = child.InnerText;
            }
            return result;
        }

        /// <summary>
        /// Removes the fields but keeps the node's attributes (a server preset's name).
        /// </summary>
        public static void WipeStruct(XmlNode n)
        {
            while (n.FirstChild != null)
                n.RemoveChild(n.FirstChild);
        }

        public static void WriteStructField(XmlDocument d, XmlNode n, string name, string value)
        {
            XmlElement field = d.CreateElement(name);
            // An empty text node would be saved as an indented line break.
            if (value != "")
                field.InnerText = value;
            n.AppendChild(field);
        }
    }
}
