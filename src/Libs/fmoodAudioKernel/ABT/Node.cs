using System;
using System.Xml;

namespace FMOOD {
    public abstract class Node<T> where T : new() {
        internal delegate void ReadElementBody(XmlReader reader, EventProject project);

        internal static Target ReadElement<Target>(XmlReader reader, EventProject project) where Target : Node<Target>, new() {
            var target = new Target();
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    target.xmlElementParser(reader, project);
                }
                else if (reader.NodeType == XmlNodeType.EndElement) {
                    reader.Read(); //skip EndElement
                    break;
                }
            }
            return target;
        }

        internal abstract ReadElementBody xmlElementParser { get; }

        protected internal static string ExtractXMLStringContent(XmlReader reader) {
            string result = null;
            if (reader.Read()) {
                result = reader.Value.Trim();
            }
            reader.Skip();
            return result;
        }
    }
}
