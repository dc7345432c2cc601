/*
 * Reads a sound definition, a name and the file of its waveform, from the project XML, and
 * registers the definition with the project so that layers can find its file by sound name.
 */
using System.Xml;
using UnityEngine;

namespace FMOOD {
    public class SoundDef : Node<SoundDef> {

        public string name;
        /// <summary>
        /// Read from the nested waveform/filename element; Layer.Start trims its extension to load
        /// the clip.
        /// </summary>
        internal string waveformFilename;

        public SoundDef() {
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            // Registration happens as soon as the name is read, before the
                            // waveform element; the filename is written later into the same
                            // object, so the registered entry ends up complete.
                            project.RegisterSoundDef(this);
                            break;
                        case "waveform":
                            // A nested ReadChildren walks the waveform element's children and
                            // keeps only filename.
                            ReadChildren(reader, project, delegate (XmlReader waveformReader, EventProject waveformProject) {
                                switch (waveformReader.Name) {
                                    case "filename":
                                        waveformFilename = ExtractXMLStringContent(waveformReader);
                                        break;
                                    default:
                                        waveformReader.Skip();
                                        break;
                                }
                            });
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
