using System.Xml;
using UnityEngine;

namespace FMOOD {
    public class SoundDef : Node<SoundDef> {

        public string name;
        internal string waveformFilename;

        public SoundDef() {
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            project.RegisterSoundDef(this);
                            break;
                        case "waveform":
                            while (reader.Read()) {
                                if (reader.NodeType == XmlNodeType.Element) {
                                    switch (reader.Name) {
                                        case "filename":
                                            waveformFilename = ExtractXMLStringContent(reader);
                                            break;
                                        default:
                                            reader.Skip();
                                            break;
                                    }
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement) {
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                };
            }
        }
    }
}
