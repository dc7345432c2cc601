using System;
using System.Xml;
using System.Globalization;
using UnityEngine;

namespace FMOOD {
    /// <summary>
    /// One region on a layer, read from a "sound" element.
    /// </summary>
    public class Sound : Node<Sound> {
        //инициализация
        public string name;
        //значения, завязанные на параметр
        //FMOD/Studio/User Manual/index.html#regions_start_length
        public float startPosition;
        /// <summary>
        /// Read from "width". The range covered is [startPosition, startPosition + length].
        /// </summary>
        public float length;
        //сэмпл
        public enum StartMode { Immedate = 0, WaitForPrevious = 1, };
        /// <summary>
        /// The parser never sets this, so it stays Immedate.
        /// </summary>
        public StartMode startMode;
        public enum LoopMode { 
            // Looping sound with play head assigned to cut-off parameter
            LoopAndCutoff = 0, 
            // A Single Shot wont's loop, the play head remains a zero. Plays until the asset finishes.
            OneShot = 1, 
            // Looping sound with play head assigned so will play to end after cut-off before looping.
            LoopAndPlayToEnd = 2 
        };
        /// <summary>
        /// Cast straight from the parsed integer without a check. Layer loops only on 0 and 2, so
        /// any other value plays once.
        /// </summary>
        public LoopMode loopMode;
        /// <summary>
        /// Read from the "loopcount2" element.
        /// </summary>
        public int loopCount;

        public enum AutopitchParameter { EventPrimaryParameter, LayerControlParameter };

        //взятый из FMOD.Sound:
        public bool autoPitchEnabled;
        public AutopitchParameter autopitchparameter;
        //autopitchAtMin - свойство взятое из FMOD API, только вот с названием полный пиздец!!! - Я бы предпочел RefferencePitch и MinPitch
        //т.к. мы можем хранить только release-сборки, у нас нет доступа к эдитору FMOD и значениям типа AutopitchAtMax
        public float autopitchReference;
        /// <summary>
        /// Filled from the "autopitchatzero" element.
        /// </summary>
        public float autopitchAtMin;

        public float fineTune;

        /// <summary>
        /// Stays 0 when the element is missing, and Layer multiplies by it, so the sound is silent.
        /// </summary>
        public float volume;

        public int fadeInType;
        public int fadeOutType;

        internal AudioClip audioClip;
        /// <summary>
        /// Never parsed, so every start or restart seeks to a random time in the clip.
        /// </summary>
        internal StartTimeMode startTimeMode = StartTimeMode.StartAtRandomTime;
        public enum StartTimeMode { StartAtBeginning, StartAtRandomTime };

        public Sound() {
        }

        internal override ReadElementBody xmlElementParser {
            get {
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            break;
                        case "x":
                            // The invariant culture reads "0.25" the same on every device locale.
                            // A failed parse sets the field to 0.
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out startPosition);
                            break;
                        case "width":
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out length);
                            break;
                        case "loopmode":
                            int loopMode;
                            int.TryParse(ExtractXMLStringContent(reader), out loopMode);
                            this.loopMode = (LoopMode) loopMode;
                            break;
                        case "loopcount2":
                            int.TryParse(ExtractXMLStringContent(reader), out loopCount);
                            break;
                        case "autopitchenabled":
                            int enabled;
                            int.TryParse(ExtractXMLStringContent(reader), out enabled);
                            // Any nonzero integer enables it, and a failed parse disables it.
                            autoPitchEnabled = enabled == 0 ? false : true;
                            break;
                        case "autopitchreference":
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out autopitchReference);
                            break;
                        case "autopitchatzero":
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out autopitchAtMin);
                            break;
                        case "volume":
                            float.TryParse(ExtractXMLStringContent(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out volume);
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
