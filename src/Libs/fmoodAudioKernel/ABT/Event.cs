/*
 * Holds a sound event read from an XML event project: its name, named parameters and layers. Clone
 * makes an independent playable copy whose layers point back to the copy. Start starts every layer
 * on a GameObject. Update pushes the event's volume and pan into each layer before updating it, so
 * both should be set before Update is called.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

namespace FMOOD {
    // A playable sound event: layers of sounds driven by the event's parameters.
    public class Event : Node<Event> {
        public string name;
        public float volume = 1f;
        public float pan = 0f;
        public Dictionary<string, EventParameter> parameters = new Dictionary<string, EventParameter>();
        private List<Layer> layers = new List<Layer>();

        public bool enabled { get; private set; }

        // A playable copy with its own parameters and layers.
        public Event Clone() {
            // The clone keeps the name but starts with the default volume and pan, not this
            // event's.
            var o = new Event();
            o.name = name;
            // Parameters are cloned rather than shared, so changing one on a playing copy leaves
            // the template alone.
            foreach (EventParameter parameter in parameters.Values)
                o.parameters.Add(parameter.name, parameter.Clone());
            foreach (Layer layer in layers) {
                Layer copy = layer.Clone();
                // Re-pointing evnt makes each copied layer refer to the new event instead of the
                // template.
                copy.evnt = o;
                o.layers.Add(copy);
            }
            return o;
        }

        public EventParameter GetParameter(string parameterName) {
            EventParameter parameter;
            // An unknown name gives null rather than throwing.
            parameters.TryGetValue(parameterName, out parameter);
            return parameter;
        }

        public Result Start(GameObject go) {
            for (int i = 0; i < layers.Count; i++)
                layers[i].Start(go);
            enabled = true;
            return Result.OK;
        }

        public Result Update() {
            for (int i = 0; i < layers.Count; i++) {
                layers[i].volume = volume;
                layers[i].pan = pan;
                layers[i].Update();
            }
            return Result.OK;
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            break;
                        case "parameter":
                            EventParameter parameter = Node<Event>.ReadElement<EventParameter>(reader, project);
                            // A duplicate parameter name makes Dictionary.Add throw, which stops
                            // the read.
                            parameters.Add(parameter.name, parameter);
                            break;
                        case "layer":
                            Layer layer = Node<Event>.ReadElement<Layer>(reader, project);
                            layer.evnt = this;
                            layers.Add(layer);
                            break;
                        default:
                            // Unrecognised elements are skipped whole, children included.
                            reader.Skip();
                            break;
                    }
                };
            }
        }
    }
}
