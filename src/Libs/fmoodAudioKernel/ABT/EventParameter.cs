/*
 * Holds one event parameter's name, range and current value, filled from the name, rangemin and
 * rangemax child elements of a project's XML. Clone returns a field-by-field copy, so the copy's
 * value can change without touching the original.
 */
using System.Globalization;
using System.Xml;

namespace FMOOD {
    // An event's input (e.g. engine rpm): value is normalized to 0..1 over rangeMin..rangeMax.
    public class EventParameter : Node<EventParameter> {
        public string name;
        public float rangeMin;
        /// <summary>
        /// Defaults to 1, so a parameter with no rangemax element keeps the range 0..1.
        /// </summary>
        public float rangeMax = 1f;
        public float value;

        public EventParameter Clone() {
            return (EventParameter)MemberwiseClone();
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            break;
                        case "rangemin":
                            // Invariant culture parses "0.5" the same under any device locale; on
                            // a malformed number TryParse writes 0, so a bad rangemax turns the
                            // default 1 into 0.
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out rangeMin);
                            break;
                        case "rangemax":
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out rangeMax);
                            break;
                        default:
                            // Skip steps over the unknown element and its content, so the reader
                            // lands on the next sibling.
                            reader.Skip();
                            break;
                    }
                };
            }
        }
    }
}
