using System;
using System.Collections.Generic;
using System.Xml;
using FMOOD.Internal;
using Range = FMOOD.Internal.Range;
using UnityEngine;

namespace FMOOD {
    /// <summary>
    /// A layer plays the sounds of an event along a control parameter: each sound covers the region
    /// from startPosition to startPosition + length, and sounds whose regions hold the current
    /// value are routed to one or two AudioSources with crossfaded volumes.
    /// </summary>
    public class Layer : Node<Layer> {
        public string name;
        public float volume = 1f;
        /// <summary>
        /// Keyed by sound name as parsed; a repeated name throws in Dictionary.Add while parsing.
        /// </summary>
        public Dictionary<string, Sound> sounds = new Dictionary<string, Sound>();
        public string controlParameterName;
        public Event evnt;
        public float pan = 0f;

        public EventParameter controlParameter;
        public Envelope envelope;
        /// <summary>
        /// Built in Start, ordered by startPosition, so neighbouring entries are the sounds that
        /// can overlap.
        /// </summary>
        private Sound[] sortedSounds;
        private Blender linearBlender = new Blender();
        
        /// <summary>
        /// Set while parsing, when the layer's name element is read.
        /// </summary>
        internal EventProject project;

        public Layer() {
        }

        /// <summary>
        /// The clone shares the sounds dictionary and the event with this layer, gets its own
        /// envelope copy, and starts with its own empty source list and default volume 1 and pan 0.
        /// </summary>
        public Layer Clone() {
            var o = new Layer();
            o.name = name;
            o.controlParameterName = controlParameterName;
            o.evnt = evnt;
            o.sounds = sounds;
            o.envelope = envelope != null ? envelope.Clone() : null;
            o.project = project;
            return o;
        }

        /// <summary>
        /// Must run before Update: it resolves the control parameter, sets up the envelope, sorts
        /// the sounds, creates the sources, loads the clips, sets the initial volumes through
        /// UpdateSounds, and only then starts playback.
        /// </summary>
        public void Start(GameObject go = null) {
            controlParameter = evnt.GetParameter(controlParameterName);
            if (envelope != null)
                envelope.Setup(evnt);

            //sort
            sortedSounds = new Sound[sounds.Count];
            int i = 0;
            foreach (Sound s in sounds.Values) {
                sortedSounds[i] = s;
                i++;
            }
            Array.Sort(sortedSounds, delegate (Sound snd1, Sound snd2) { return snd1.startPosition.CompareTo(snd2.startPosition); });

            // A null go makes Helper create a new GameObject named after the layer for each
            // source.
            _AudioSourcesHolder.Add(Helper.Create<AudioSource>(go, name));
            // A second source is only needed when two neighbouring regions overlap, so their
            // crossfade can play on two sources at once.
            if (CheckIfOverlappingSoundsExists())
                _AudioSourcesHolder.Add(Helper.Create<AudioSource>(go, name + "_helper"));

            for (int amSource = 0; amSource < sortedSounds.Length; amSource++) {
                var filename = project.GetRegistratedSoundDef(sortedSounds[amSource].name).waveformFilename;
                // Keeps the text before the first dot as the Resources path, so "engine/idle.wav"
                // loads "engine/idle".
                var filePath = filename.Split('.')[0];
                var clip = Resources.Load(filePath) as AudioClip;

                var sound = sortedSounds[amSource];
                if (sound != null)
                    sound.audioClip = clip;
            }

            UpdateSounds();

            for (int am = 0; am < _AudioSourcesHolder.Count; am++) {
                // The same panLevel is applied to every source before playing.
                _AudioSourcesHolder[am].panLevel = 0.25f;
                _AudioSourcesHolder[am].Play();
            }
        }

        public int priority {
            // Reads only the first source, since the setter keeps all sources equal.
            get { return _AudioSourcesHolder[0].priority; }
            set {
                for (int i = 0; i < _AudioSourcesHolder.Count; i++) {
                    _AudioSourcesHolder[i].priority = value;
                }
            }
        }

        internal void Update() {
            UpdateSounds();
        }

        ~Layer() {
            // Releases each source through Helper.Destroy and drops the list.
            for (int i = 0; i < _AudioSourcesHolder.Count; i++) {
                Helper.Destroy(_AudioSourcesHolder[i]);
                _AudioSourcesHolder[i] = null;
            }
            _AudioSourcesHolder = null;
        }

        /// <summary>
        /// Only neighbouring pairs in start order are compared. Example: a sound at 0 with length
        /// 0.5 followed by one at 0.4 gives 0.5 - 0.4 = 0.1 &gt; 0, so a helper source is needed.
        /// </summary>
        private bool CheckIfOverlappingSoundsExists() {
            //Время страрта предыдущего и окончания - Время старта следующего. 
            //Если разность позитивна - значит нужны отдельные звуковые потоки, тк предыдущий звук не успеет иницилизорваться до старта след.
            for (int i = 0; i < sortedSounds.Length - 1; i++) {
                var s1ContinuationPoint = sortedSounds[i].startPosition + sortedSounds[i].length;
                var s2StartPoint = (sortedSounds[i + 1].startPosition);
                var delta = s1ContinuationPoint - s2StartPoint;
                if (delta > 0)
                    return true;
            }
            return false;
        }

        private void SetupSource(AudioSource source, int sortedSoundIndex, float parameter) {
            Sound sound = sortedSounds[sortedSoundIndex];

            //colculate loop
            source.loop = sound.loopMode == Sound.LoopMode.LoopAndCutoff || sound.loopMode == Sound.LoopMode.LoopAndPlayToEnd;

            if (sound.autoPitchEnabled) {
                // A zero reference would divide by zero in GetPitchForParameter, so the pitch is
                // left unchanged.
                if (sound.autopitchReference != 0) {
                    source.pitch = GetPitchForParameter(sound, parameter);
                }
            }

            float sound_volume_blend = 1f;
            float previous_sound_blend_start = 0f;
            // Fades in across the overlap with the previous sound. Example: previous region 0 to
            // 0.5, this one starting at 0.4, parameter 0.45: Range(0.4, 0.5) gives bs_after 0.5,
            // so this sound plays at half volume.
            if (sortedSoundIndex - 1 >= 0) {
                var previous_sound = sortedSounds[sortedSoundIndex - 1];
                previous_sound_blend_start = previous_sound.startPosition + previous_sound.length;
                if (previous_sound_blend_start >= parameter) {
                    float bs_before, bs_after;
                    linearBlender.Blend(parameter, new Range(sound.startPosition, previous_sound_blend_start), out bs_before, out bs_after);
                    sound_volume_blend *= bs_after;
                }
            }
            
            float next_sound_blend_start = 1f;
            // Fades out across the overlap with the next sound. In the same example, the earlier
            // sound gets Range(0.4, 0.5) and bs_before 0.5, so the two weights sum to 1 through
            // the crossfade.
            if ((sortedSoundIndex + 1) < sortedSounds.Length) {
                var next_sound = sortedSounds[sortedSoundIndex + 1];
                next_sound_blend_start = next_sound.startPosition;
                if (parameter >= next_sound_blend_start) {
                    float bs_before, bs_after;
                    linearBlender.Blend(parameter, new Range(next_sound_blend_start, (sound.startPosition + sound.length)), out bs_before, out bs_after);
                    sound_volume_blend *= bs_before;
                }
            }

            float env = 1f;
            if (envelope != null)
                env = envelope.volume;
            // The final volume is the product of layer volume, envelope volume, sound volume and
            // crossfade weight.
            source.volume = volume * env * sound.volume * sound_volume_blend;
            source.pan = pan;

            //#LayerChangeClipBugFix: При смене клипа сразу же происходит playback.
            if ((sound.audioClip != source.clip) || (!source.isPlaying && source.loop)) {
                source.clip = sound.audioClip;
                if (sound.startTimeMode == Sound.StartTimeMode.StartAtRandomTime)
                    source.time = UnityEngine.Random.Range(0, sound.audioClip.length);
                source.Play();
            }
        }

        private float GetPitchForParameter(Sound sound, float parameter) {
            // Pitch scales with the parameter: a parameter of 0.5 with a reference of 0.25 gives
            // pitch 2.
            var pitchBasic = parameter / sound.autopitchReference;
            return pitchBasic;
        }

        private List<AudioSource> _AudioSourcesHolder = new List<AudioSource>();

        /// <summary>
        /// Each sound whose region holds the parameter, bounds included, is set up on source i %
        /// count, so with two sources neighbouring sounds alternate sources and an overlapping pair
        /// never shares one.
        /// </summary>
        private void UpdateSounds() {
            float parameter = controlParameter.value;
            var visibleSources = 0;
            // If no sound matches, source stays at index 0 for the stop logic below.
            AudioSource source = _AudioSourcesHolder[0];
            for (int i = 0; i < sortedSounds.Length; i++) {
                Sound sound = sortedSounds[i];
                if (sound.startPosition <= parameter && parameter <= (sound.startPosition + sound.length)) {
                    var size = _AudioSourcesHolder.Count;
                    source = _AudioSourcesHolder[i % size];
                    SetupSource(source, i, parameter);
                    visibleSources++;
                }
            }

            //#LayerChangeClipBugFix
            var otherSourceIndex = (Array.IndexOf(_AudioSourcesHolder.ToArray(), source) + 1) % 2;
            // With fewer than two active sounds, the idle second source is stopped and its clip
            // released, so the next clip assignment restarts it.
            if (visibleSources < 2 && _AudioSourcesHolder.Count > 1) {
                _AudioSourcesHolder[otherSourceIndex].Stop();
                _AudioSourcesHolder[otherSourceIndex].clip = null;
            }
            // With no active sound, the first source is stopped as well, silencing the layer.
            if (visibleSources == 0) {
                source.Stop();
                source.clip = null;
            }
        }

        internal override ReadElementBody xmlElementParser {
            get {
                // Maps each child element of a layer to a field; unknown elements are skipped with
                // their subtree.
                return delegate (XmlReader reader, EventProject project) {
                    switch (reader.Name) {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            this.project = project;
                            break;
                        case "sound":
                            Sound sound = Node<Layer>.ReadElement<Sound>(reader, project);
                            sounds.Add(sound.name, sound);
                            break;
                        case "controlparameter":
                            controlParameterName = ExtractXMLStringContent(reader);
                            break;
                        case "envelope":
                            envelope = Node<Layer>.ReadElement<Envelope>(reader, project);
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
