// Stand-in for UnityEngine.Input (Unity engine, not available here): a device with nothing pressed, whose state
// the host or a test sets (SetButton, SetKey, SetMouseButton, SetAxis, SetTouches, mousePosition, acceleration,
// joystickNames).
// A change made between frames is seen by the next frame: GetXxxDown/Up answer true during that frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27, Menu = 319 }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        struct Switch
        {
            public bool down;
            public int frame;
        }

        static readonly Dictionary<string, Switch> buttons = new Dictionary<string, Switch>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static Touch[] touches = new Touch[0];

        public static Vector3 mousePosition { get; set; }
        public static Vector3 acceleration { get; set; }
        public static string[] joystickNames { get; set; } = new string[0];

        public static string[] GetJoystickNames() { return (string[])joystickNames.Clone(); }

        static void Set(string key, bool down)
        {
            Switch s;
            buttons.TryGetValue(key, out s);
            if (s.down == down) return;
            buttons[key] = new Switch { down = down, frame = Time.frameCount + 1 };
        }

        static bool Held(string key)
        {
            Switch s;
            return buttons.TryGetValue(key, out s) && s.down;
        }

        static bool Pressed(string key)
        {
            Switch s;
            return buttons.TryGetValue(key, out s) && s.down && s.frame == Time.frameCount;
        }

        static bool Released(string key)
        {
            Switch s;
            return buttons.TryGetValue(key, out s) && !s.down && s.frame == Time.frameCount;
        }

        public static void SetButton(string buttonName, bool down) { Set("button:" + buttonName, down); }
        public static void SetKey(KeyCode key, bool down) { Set("key:" + key, down); }
        public static void SetMouseButton(int button, bool down) { Set("mouse:" + button, down); }
        public static void SetAxis(string axisName, float value) { axes[axisName] = Mathf.Clamp(value, -1f, 1f); }
        public static void SetTouches(params Touch[] current) { touches = current ?? new Touch[0]; }

        // Lets go of everything.
        public static void Reset()
        {
            buttons.Clear();
            axes.Clear();
            touches = new Touch[0];
            mousePosition = Vector3.zero;
            acceleration = Vector3.zero;
        }

        /// <summary>
        /// An unknown button name reads as not held here, whereas Unity throws an ArgumentException
        /// for a button not set up in its input manager.
        /// </summary>
        public static bool GetButton(string buttonName) { return Held("button:" + buttonName); }
        public static bool GetButtonDown(string buttonName) { return Pressed("button:" + buttonName); }
        public static bool GetButtonUp(string buttonName) { return Released("button:" + buttonName); }
        public static bool GetKeyUp(KeyCode key) { return Released("key:" + key); }
        public static bool GetMouseButtonUp(int button) { return Released("mouse:" + button); }

        public static float GetAxisRaw(string axisName)
        {
            float v;
            // An axis never set reads as 0 here, whereas Unity throws an ArgumentException for an
            // axis that is not set up.
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        /// <summary>
        /// No sensitivity or gravity smoothing is applied here, unlike Unity's GetAxis; the clamped
        /// raw value comes back at once.
        /// </summary>
        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }

        public static int touchCount { get { return touches.Length; } }
        public static Touch GetTouch(int index) { return touches[index]; }
    }
}
