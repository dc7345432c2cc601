/*
 * Unity component that loads a named event from a project through the shared event system, can
 * start it on its own GameObject, and each frame pushes its volume and pan into the event before
 * updating it. Parameters are exchanged in the parameter's own range and stored normalized to
 * 0..1.
 */
using UnityEngine;
using System.Collections.Generic;
using FMOOD;
using FMOOD.Internal;

public class FMOOD_Event : MonoBehaviour {
    [SerializeField]
    private string projectName;
    [SerializeField]
    private string eventName;
    [SerializeField]
    private bool playOnStart;
    public float pan = 0f;
    public float volume = 1f;

    private FMOOD.Event m_event;

    // Use this for initialization
    private void Start() {
        // The event system caches projects, so several components naming the same project share
        // one loaded instance.
        EventProject project = MonoSingleton<FMOOD_EventSystem>.instance.LoadProject(projectName);
        m_event = project.GetEvent(eventName);
        if (playOnStart)
            m_event.Start(gameObject);
    }

    public void SetParameter(string parameterName, float value) {
        // Ignored until the event is loaded and enabled.
        if (m_event != null && m_event.enabled) {
            var parameter = this.m_event.GetParameter(parameterName);

            //normization
            float min = parameter.rangeMin;
            float max = parameter.rangeMax;
            // Maps the value into 0..1: with rangeMin 0 and rangeMax 200, a value of 50 is stored
            // as 0.25.
            parameter.value = (value - min) / (max - min);
        }
    }

    public float GetParameter(string parameterName) {
        if (m_event != null && m_event.enabled) {
            var parameter = this.m_event.GetParameter(parameterName);

            //normization
            float min = parameter.rangeMin;
            float max = parameter.rangeMax;
            // The inverse of SetParameter: a stored 0.25 with range 0 to 200 returns 50. A missing
            // or disabled event returns 0.
            return parameter.value * (max - min) + min;
        }
        return 0f;
    }

    public Dictionary<string, FMOOD.EventParameter> GetParameters() {
        return this.m_event.parameters;
    }


    private void Update() {
        // Volume and pan are copied in every frame before Update, so changes to the public fields
        // take effect on the next frame.
        if (m_event != null && m_event.enabled) {
            m_event.volume = volume;
            m_event.pan = pan;
            m_event.Update();
        }
    }
}
