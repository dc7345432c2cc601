// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUIText; Unity engine, not available
// here): nothing is drawn; styles keep their settings and GUI.Button answers a mouse click inside its rect.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public Font font { get; set; }
        public GUIStyleState normal { get; set; }
    }

    public static class GUI
    {
        // GUI rects are measured from the top of the screen, mouse positions from the bottom.
        static bool ClickedIn(Rect position)
        {
            Vector3 mouse = Input.mousePosition;
            return Input.GetMouseButtonUp(0) && position.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        public static void Label(Rect position, string text, GUIStyle style) { }

        public static bool Button(Rect position, string text) { return ClickedIn(position); }
    }

    public class GUIText : Behaviour
    {
        public string text { get; set; }
    }
}
