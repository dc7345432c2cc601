/*
 * Shows a countdown as minutes and zero-padded seconds, rebuilding the label only when the
 * whole-second value changes and reusing one StringBuilder. Example: 125.7 truncates to 125 and
 * shows "2:05" at size 60.
 */
using System.Text;
using UnityEngine;

public class PVPTimer : MonoBehaviour {
    public GameObject icon;

    [SerializeField]
    private UILabel label;

    /// <summary>
    /// Starts at -1 so the first SetTime always writes the label.
    /// </summary>
    private int totalSeconds = -1;
    private StringBuilder timeStringBuilder = new StringBuilder();

    public void SetText(string text) {
        label.text = text;
    }

    public void SetTime(float time) {
        gameObject.SetActive(true);

        // Negative times clamp to 0, and the cast truncates the fraction.
        int totalSeconds = (int) (time < 0 ? 0 : time);

        if (totalSeconds != this.totalSeconds) {
            this.totalSeconds = totalSeconds;

            int minutes = totalSeconds / 60;
            int seconds = totalSeconds - (minutes * 60);

            timeStringBuilder.Length = 0;
            timeStringBuilder.Append(minutes);
            timeStringBuilder.Append(":");
            if (seconds < 10) {
                timeStringBuilder.Append("0");
            }
            timeStringBuilder.Append(seconds);
            label.text = timeStringBuilder.ToString();

            // Ten minutes or more get the smaller font.
            if (minutes < 10) {
                label.fontSize = 60;
            } else {
                label.fontSize = 50;
            }
        }
    }
}
