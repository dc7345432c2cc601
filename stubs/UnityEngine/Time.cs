// Stand-in for UnityEngine.Time (Unity engine, not available here): simulated clock that FrameLoop advances by
// a fixed step each frame (scaled by timeScale); inside FixedUpdate time and deltaTime are the fixed-step ones.
namespace UnityEngine
{
    public static class Time
    {
        static float m_time, m_fixedTime, m_deltaTime, m_unscaledDeltaTime, m_realtime, levelLoadTime;
        static int m_frameCount;
        static bool inFixedStep;

        public static float time { get { return inFixedStep ? m_fixedTime : m_time; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : m_deltaTime; } }
        public static float unscaledDeltaTime { get { return m_unscaledDeltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get { return m_frameCount; } }
        /// <summary>
        /// This advances by the simulated frame step, not by wall-clock time as in Unity, so it
        /// does not follow real elapsed seconds.
        /// </summary>
        public static float realtimeSinceStartup { get { return m_realtime; } }
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }

        internal static void BeginFrame(float step)
        {
            m_frameCount++;
            m_unscaledDeltaTime = step;
            m_deltaTime = step * timeScale;
            m_time += m_deltaTime;
            m_realtime += step;
        }

        internal static void BeginFixedStep()
        {
            m_fixedTime += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() { inFixedStep = false; }

        internal static void LevelLoaded() { levelLoadTime = m_time; }

        internal static void Reset()
        {
            m_time = m_fixedTime = m_deltaTime = m_unscaledDeltaTime = m_realtime = levelLoadTime = 0f;
            m_frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
