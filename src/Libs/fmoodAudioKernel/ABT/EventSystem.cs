/*
 * Provides a minimal event system with a result-code API. Create builds the instance, Init and
 * SetMediaPath only report success, and Load reads an XML project file into an EventProject tree
 * through Node.ReadElement. Each method returns Result.OK.
 */
using System;
using System.Xml;
using UnityEngine;

namespace FMOOD {
    public class EventSystem {

        private EventSystem() {
        }

        public static Result Create(out EventSystem eventSystem) {
            eventSystem = new EventSystem();
            return Result.OK;
        }

        public Result Init() {
            return Result.OK;
        }

        public Result SetMediaPath(string path) {
            return Result.OK;
        }

        /// <summary>
        /// Scans for the first "project" element and parses it; other elements are skipped with
        /// their whole subtree. If no project element exists, project is null but the result is
        /// still OK, so callers must check the project for null.
        /// </summary>
        public Result Load(string filename, out EventProject project) {
            using (XmlReader reader = XmlReader.Create(filename)) {
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        switch (reader.Name) {
                            case "project":
                                project = Node<EventProject>.ReadElement<EventProject>(reader, null);
                                return Result.OK;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
            project = null;
            return Result.OK;
        }

        /// <summary>
        /// Always hands back a null event.
        /// </summary>
        public Result GetEvent(string name, out Event e) {
            e = null;
            return Result.OK;
        }

        /// <summary>
        /// The true flag makes any call to this method a compile error.
        /// </summary>
        [Obsolete("use Result Event.Update() instead", true)]
        public Result Update() {
            return Result.OK;
        }
    }
}
