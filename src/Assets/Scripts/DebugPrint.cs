/*
 * Collects text sent by static Print calls and draws it each GUI pass as white text over a black
 * copy shifted by 2 pixels. Text goes into the buffer for whichever of FixedUpdate or Update ran
 * last, and each of those callbacks empties its own buffer. Calls to Print compile only under
 * TURBO_TEST or TURBO_DEBUG.
 */
using UnityEngine;

public class DebugPrint : MonoBehaviour
{
    private GUIStyle style;
    private GUIStyle styleShadow;

    /// <summary>
    /// Static, so every instance and every Print call shares one flag and one pair of buffers.
    /// </summary>
    private static bool isFixedUpdate   = true;
    private static string fixedUpdateText = string.Empty;
    private static string updateText    = string.Empty;

    // Use this for initialization
    void Start()
    {
        style                =  new GUIStyle();
        style.font           =  GameResources.LoadFont("Fonts/DebugFont");
        style.normal.textColor   =  Color.white;

        styleShadow          =  new GUIStyle(style);
        styleShadow.normal.textColor =  Color.black;
    }

    [System.Diagnostics.Conditional("TURBO_TEST")]
    [System.Diagnostics.Conditional("TURBO_DEBUG")]
    public static void Print(object obj)
    {
        string text = obj == null ? "(null)" : obj.ToString();

        if(isFixedUpdate){
          fixedUpdateText += text + "\n";
        }else{
          updateText += text + "\n";
        }
    }

    void FixedUpdate()
    {
      isFixedUpdate = true;
      fixedUpdateText = string.Empty;
    }

    void Update()
    {
      isFixedUpdate = false;
      updateText = string.Empty;
    }

    void OnGUI()
    {
      string text = fixedUpdateText + updateText;
      // The shadow is drawn first so that the white text appears on top.
      GUI.Label(new Rect(152, 22, Screen.width - 10, Screen.height - 10), text, styleShadow);
      GUI.Label(new Rect(150, 20, Screen.width - 10, Screen.height - 10), text, style);
    }
}
