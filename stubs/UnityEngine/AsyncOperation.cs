// Stand-in for UnityEngine.AsyncOperation (Unity engine, not available here): a background operation that
// completes in the first frame after it began, when it is next looked at (isDone, progress or a yield on it).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        readonly int startFrame = Time.frameCount;
        Action onComplete;
        bool done;

        internal AsyncOperation(Action onComplete) { this.onComplete = onComplete; }

        internal void Poll()
        {
            if (done || Time.frameCount <= startFrame) return;
            done = true;
            Action a = onComplete;
            onComplete = null;
            a();
        }

        public bool isDone
        {
            get
            {
                Poll();
                return done;
            }
        }

        public float progress { get { return isDone ? 1f : 0.9f; } }

        internal override bool KeepWaiting { get { return !isDone; } }
    }
}
