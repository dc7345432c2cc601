/*
 * Turns project XML into two name-keyed tables: events, taken from eventgroup elements nested to
 * any depth and flattened into one table, and sound definitions, added through RegisterSoundDef.
 * GetEvent hands out the result of Clone instead of the stored event.
 */
using System.Collections.Generic;
using System.Xml;

namespace FMOOD {
    // A loaded sound project: its events (also inside event groups) and the sound definitions they play.
    public class EventProject : Node<EventProject> {
        public string name;
        private Dictionary<string, Event> events = new Dictionary<string, Event>();
        private Dictionary<string, SoundDef> soundDefs = new Dictionary<string, SoundDef>();

        internal void RegisterSoundDef(SoundDef soundDef) {
            // A second definition with the same name replaces the first.
            soundDefs[soundDef.name] = soundDef;
        }

        internal SoundDef GetRegistratedSoundDef(string soundDefName) {
            // The dictionary indexer throws KeyNotFoundException for an unknown name, unlike
            // GetEvent, which returns null.
            return soundDefs[soundDefName];
        }

        // A new instance of the named event, or null.
        public Event GetEvent(string eventName) {
            Event evnt;
            return events.TryGetValue(eventName, out evnt) ? evnt.Clone() : null;
        }

        private void ReadEventOrGroup(XmlReader reader) {
            if (reader.Name == "event") {
                Event evnt = Node<EventProject>.ReadElement<Event>(reader, this);
                // The key is the event's own name without its group, so same-named events in
                // different groups collide and the last one read wins.
                events[evnt.name] = evnt;
                return;
            }
            // An eventgroup descends into its children and recurses for each nested event or
            // group; other children, such as the group's own name, are skipped.
            ReadChildren(reader, this, delegate (XmlReader childReader, EventProject project) {
                if (childReader.Name == "event" || childReader.Name == "eventgroup")
                    ReadEventOrGroup(childReader);
                else
                    childReader.Skip();
            });
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            break;
                        case "event":
                        case "eventgroup":
                            ReadEventOrGroup(reader);
                            break;
                        case "sounddeffolder":
                            Node<EventProject>.ReadElement<SoundDefFolder>(reader, this);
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
