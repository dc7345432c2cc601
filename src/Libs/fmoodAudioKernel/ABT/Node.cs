/*
 * Supplies the shared XML reading for the audio project tree. ReadElement creates a node and feeds
 * each child element of the current element to that node's xmlElementParser through ReadChildren,
 * which steps over text and end tags and stops past the element's own end tag. Parsers call
 * ExtractXMLStringContent for leaf values and ReadElement for nested nodes, so a whole project is
 * read in one forward pass.
 */
using System;
using System.Xml;

namespace FMOOD {
    public abstract class Node<T> where T : new() {
        internal delegate void ReadElementBody(XmlReader reader, EventProject project);

        /// <summary>
        /// The new target's parser runs as the callback for every child element.
        /// </summary>
        internal static Target ReadElement<Target>(XmlReader reader, EventProject project) where Target : Node<Target>, new() {
            var target = new Target();
            ReadChildren(reader, project, target.xmlElementParser.Invoke);
            return target;
        }

        // Hands each child element of the reader's element to readChild, and ends past the element.
        internal static void ReadChildren(XmlReader reader, EventProject project, ReadElementBody readChild) {
            // Moves past the element's start tag to its first child.
            reader.Read();
            while (!reader.EOF) {
                if (reader.NodeType == XmlNodeType.Element) {
                    // Depth of the child before parsing, used below to tell the child's own end
                    // tag from its parent's.
                    int depth = reader.Depth;
                    readChild(reader, project);
                    // A nested ReadElement already consumed its end tag and may leave the reader
                    // on the parent's end tag at a lower depth, which must not be swallowed here;
                    // the EndElement branch below then ends the loop.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                        reader.Read(); //a leaf's own EndElement
                }
                else if (reader.NodeType == XmlNodeType.EndElement) {
                    reader.Read(); //skip EndElement
                    break;
                }
                else {
                    reader.Read();
                }
            }
        }

        /// <summary>
        /// Each node type returns a delegate that switches on reader.Name and fills its own fields.
        /// </summary>
        internal abstract ReadElementBody xmlElementParser { get; }

        /// <summary>
        /// Reads the text node and trims it, then Skip leaves the reader on the leaf's end tag for
        /// ReadChildren. Example: "&lt;x&gt; 0.25 &lt;/x&gt;" gives "0.25".
        /// </summary>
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
