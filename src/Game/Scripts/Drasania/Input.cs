/*
 * Maps action names such as "Accelerate" to one or more physical joystick button names, and
 * answers button and axis queries through Unity's legacy input. ConfigureControls loads each
 * action's binding from PlayerPrefs, falling back to defaults for each gamepad type. AssignButton
 * writes every binding back under "Buttonmap:<type>:<name>". The button methods share the static
 * mappings dictionary, and Init lazily fills the targets list before any lookup or SenseInput
 * creation.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Drasania
{
    public static class Input
    {
        /// <summary>
        /// Action name to physical button names; an action counts as pressed if any of its buttons
        /// is. The removal methods may leave a list empty rather than delete its key.
        /// </summary>
        static Dictionary<string, List<string>> mappings = new Dictionary<string, List<string>>();
        /// <summary>
        /// The sixteen candidate names "Joystick Button 0" to "Joystick Button 15". The same list
        /// object is handed to every SenseInput that AssignButton(name, action) creates.
        /// </summary>
        static List<string> targets = new List<string>();
        static bool initialized = false;

        // Will only work with axes that are centered and ranged
        // [-1.0, 1.0], but none of our axes have a polarized
        // range like [0, 2].
        public static float GetAxis(string axisName, float deadzone, float scaling = 1f)
        {
            // Rescales the raw reading so the deadzone edge maps to 0 and full deflection to 1,
            // keeping the sign. E.g. deadzone 0.2 and raw -0.6 give (0.6 - 0.2) / 0.8 = 0.5, times
            // scaling 1, so -0.5. Any magnitude below 0.2 returns 0, and a scaling above 1
            // saturates at 1.
            deadzone = Mathf.Clamp01(deadzone);

            // The raw reading carries none of Unity's input smoothing, so the deadzone and scaling
            // here are the only shaping applied.
            float value = UnityEngine.Input.GetAxisRaw(axisName);
            float sign = Mathf.Sign(value);
            float absValue = Mathf.Abs(value);

            // Adjust value to remove deadzone.
            absValue = Mathf.Clamp01(absValue - deadzone) / (1f - deadzone);
            // Adjust input according to ratio with which user has depressed key(s).
            absValue = Mathf.Clamp01(absValue * scaling);

            return sign * absValue;
        }

        public static bool GetButton(string buttonName)
        {
            // True when any physical button mapped to buttonName is held; an unmapped name or an
            // empty list gives false.
            Init();
            bool retVal = false;
            List<string> mapping;

            if (mappings.TryGetValue(buttonName, out mapping))
            {
                for (int i = 0; i < mapping.Count; i++)
                    retVal |= UnityEngine.Input.GetButton(mapping[i]);
            }

            return retVal;
        }

        public static bool GetButtonUp(string buttonName)
        {
            // The same OR over the mapped buttons, but true only in the frame one of them is
            // released.
            Init();
            bool retVal = false;
            List<string> mapping;

            if (mappings.TryGetValue(buttonName, out mapping))
            {
                for (int i = 0; i < mapping.Count; i++)
                    retVal |= UnityEngine.Input.GetButtonUp(mapping[i]);
            }

            return retVal;
        }

        static void Init()
        {
            // Runs once per process; the flag is set before filling, so the list is never built
            // twice.
            if (initialized)
                return;
            initialized = true;
            for (int i = 0; i <= 15; i++)
            {
                targets.Add("Joystick Button " + i);
            }
        }

        public static void ConfigureControls(Config.JoystickType gamepadType)
        {
            string type = gamepadType.ToString();
            // Each branch binds the same five actions; only the default buttons differ by gamepad
            // type, and a value saved in PlayerPrefs overrides them.
            if (gamepadType == Config.JoystickType.MFi)
            {
                AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + type + ":Accelerate", "Joystick Button 14"), type);
                AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + type + ":Brake", "Joystick Button 13"), type);
                AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + type + ":UseRocket", "Joystick Button 15"), type);
                AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + type + ":Restart", "Joystick Button 12"), type);
                AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + type + ":Pause", "Joystick Button 0"), type);
            }
            else if (gamepadType == Config.JoystickType.PS3)
            {
                AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + type + ":Accelerate", "Joystick Button 2"), type);
                AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + type + ":Brake", "Joystick Button 3"), type);
                AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + type + ":UseRocket", "Joystick Button 0"), type);
                AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + type + ":Restart", "Joystick Button 1"), type);
                AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + type + ":Pause", "Joystick Button 10"), type);
            }
            else
            {
                AssignButton("Accelerate", PlayerPrefs.GetString("Buttonmap:" + type + ":Accelerate", "Joystick Button 0"), type);
                AssignButton("Brake", PlayerPrefs.GetString("Buttonmap:" + type + ":Brake", "Joystick Button 1"), type);
                AssignButton("UseRocket", PlayerPrefs.GetString("Buttonmap:" + type + ":UseRocket", "Joystick Button 3"), type);
                AssignButton("Restart", PlayerPrefs.GetString("Buttonmap:" + type + ":Restart", "Joystick Button 4"), type);
                AssignButton("Pause", PlayerPrefs.GetString("Buttonmap:" + type + ":Pause", "Joystick Button 11"), type);
            }
            // AssignButton only stages values with SetString; this call writes them to disk.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Creates a GameObject with a SenseInput component and gives it the action name, the
        /// shared targets list and the callback. Init runs first so that list is already populated.
        /// </summary>
        public static SenseInput AssignButton(string name, System.Action<string> action)
        {
            Init();
            GameObject obj = new GameObject("SenseInput - " + name);
            SenseInput input = obj.AddComponent<SenseInput>();
            input.name = name;
            input.targets = targets;
            input.callback = action;
            return input;
        }

        public static void RemoveAssignmentsForTarget(string target)
        {
            Init();
            // Strips target from every action's list and keeps the lists in place, even when they
            // become empty.
            foreach (var kvp in mappings)
            {
                kvp.Value.RemoveAll(s => s == target);
            }
        }

        public static void RemoveAssignmentsForName(string name)
        {
            Init();
            // Empties the action's list but keeps the key, so later button queries find an empty
            // list and report false.
            if (mappings.ContainsKey(name))
                mappings[name].Clear();
        }

        public static void AssignButton(string name, string target, string type = null)
        {
            Init();
            // With no type given, the key uses the currently configured joystick type.
            if (type == null)
                type = Config.instance.joystickType.ToString();
            // Clearing this action, then removing target from all actions, leaves this action with
            // exactly one button, bound to no other action. E.g. if Brake used "Joystick Button 1"
            // and Accelerate is assigned it, Brake loses it.
            RemoveAssignmentsForName(name);
            RemoveAssignmentsForTarget(target);

            if (!mappings.ContainsKey(name))
                mappings[name] = new List<string>();
            var list = mappings[name];
            if (!list.Contains(target))
                mappings[name].Add(target);

            // Saved per joystick type, matching the keys ConfigureControls reads.
            PlayerPrefs.SetString("Buttonmap:" + type + ":" + name, target);
        }
    }
}
