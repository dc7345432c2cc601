/*
 * Reads an envelope from XML (a control parameter name and "point" elements with "x" and "y"
 * children), binds it to that parameter of an event in Setup, and then turns the parameter's
 * current value into a volume. Setup must follow parsing, since it looks the parameter up by the
 * parsed name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using UnityEngine;

namespace FMOOD {
    // A layer's volume curve over a parameter: straight lines between (x, y) points, x in 0..1.
    public class Envelope : Node<Envelope> {
        public string controlParameterName;
        private List<Vector2> points = new List<Vector2>();
        private EventParameter parameter;

        public Envelope Clone() {
            var o = new Envelope();
            o.controlParameterName = controlParameterName;
            // The clone shares this points list rather than copying it, so points added to either
            // later show up in both.
            o.points = points;
            return o;
        }

        public void Setup(Event evnt) {
            // Clone does not carry the bound parameter over, so each clone needs its own Setup
            // call.
            parameter = evnt.GetParameter(controlParameterName);
        }

        public float volume {
            get {
                // Without a bound parameter or any points the volume stays at full, 1.
                if (parameter == null || points.Count == 0)
                    return 1f;
                float x = parameter.value;
                if (x <= points[0].x)
                    return points[0].y;
                // Points are used in the order they were read. For example, with (0, 0) and (0.5,
                // 1), x = 0.25 gives t = 0.5 and a volume of 0.5.
                for (int i = 1; i < points.Count; i++) {
                    if (x <= points[i].x)
                        return Mathf.Lerp(points[i - 1].y, points[i].y, (x - points[i - 1].x) / (points[i].x - points[i - 1].x));
                }
                // Past the last point the curve holds the last y.
                return points[points.Count - 1].y;
            }
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "controlparameter":
                            controlParameterName = ExtractXMLStringContent(reader);
                            break;
                        case "point":
                            // A missing or unparsable x or y leaves that coordinate at 0. The
                            // invariant culture lets "0.5" parse whatever the device's locale is.
                            Vector2 point = Vector2.zero;
                            ReadChildren(reader, project, delegate (XmlReader pointReader, EventProject pointProject) {
                                if (pointReader.Name == "x")
                                    float.TryParse(ExtractXMLStringContent(pointReader), NumberStyles.Float, CultureInfo.InvariantCulture, out point.x);
                                else if (pointReader.Name == "y")
                                    float.TryParse(ExtractXMLStringContent(pointReader), NumberStyles.Float, CultureInfo.InvariantCulture, out point.y);
                                else
                                    pointReader.Skip();
                            });
                            points.Add(point);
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
