/*
 * Reads a folder of sound definitions from the project XML, with folders nested recursively.
 * Definitions and subfolders are stored under their parsed names, while each definition also
 * registers itself with the project as it is read.
 */
using System.Collections.Generic;
using System.Xml;

namespace FMOOD {
    public class SoundDefFolder : Node<SoundDefFolder> {
        public string name;
        internal Dictionary<string, SoundDef> soundDefs = new Dictionary<string, SoundDef>();
        internal Dictionary<string, SoundDefFolder> soundDefFolders = new Dictionary<string, SoundDefFolder>();

        public SoundDefFolder() {
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            break;
                        case "sounddef":
                            var soundDef = Node<SoundDefFolder>.ReadElement<SoundDef>(reader, project);
                            // Dictionary.Add throws when two definitions in the same folder share
                            // a name.
                            soundDefs.Add(soundDef.name, soundDef);
                            break;
                        case "sounddeffolder":
                            // Recurses for subfolders, which are read the same way.
                            var soundDefFolder = Node<SoundDefFolder>.ReadElement<SoundDefFolder>(reader, project);
                            soundDefFolders.Add(soundDefFolder.name, soundDefFolder);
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
