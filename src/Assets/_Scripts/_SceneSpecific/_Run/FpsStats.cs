/*
 * Counts frames and their times between StartRecording and StopRecording, then logs the average
 * and lowest frame rate for the track. Update must be called once per frame.
 */
using UnityEngine;

// Measures the frame rate during a race and logs it per track when the race ends.
public class FpsStats
{
    private bool recording;
    private int frames;
    private float totalTime;
    private float slowestFrame;

    public void StartRecording()
    {
        recording = true;
        frames = 0;
        totalTime = 0f;
        slowestFrame = 0f;
    }

    public void Update(float deltaTime, float timeScale)
    {
        if (!recording || timeScale <= 0f)
            return;

        // Dividing by timeScale undoes the time scale, e.g. 0.01 s at timeScale 0.5 counts as 0.02
        // s. Paused frames (scale 0 or below) are skipped.
        float frameTime = deltaTime / timeScale;
        frames++;
        totalTime += frameTime;
        slowestFrame = Mathf.Max(slowestFrame, frameTime);
    }

    public void StopRecording(TrackDescriptor track)
    {
        if (!recording)
            return;

        recording = false;
        if (frames > 0 && totalTime > 0f)
        {
            string trackName = track != null ? track.name : "?";
            Debug.Log(string.Format("FPS on {0}: average {1:0.0}, lowest {2:0.0} ({3} frames)", trackName, frames / totalTime, 1f / slowestFrame, frames));
        }
    }
}
