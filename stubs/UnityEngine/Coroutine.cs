// Stand-in for UnityEngine.Coroutine (Unity engine, not available here): a running IEnumerator of a MonoBehaviour.
// Step runs it to its next yield; what it yields says when FrameLoop resumes it.
using System;
using System.Collections;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, EndOfFrame, Child }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        internal Phase phase;
        Coroutine waiter;
        YieldInstruction waitFor;
        int resumeFrame;
        float resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal override bool KeepWaiting { get { return !done; } }

        internal void Step()
        {
            if (done) return;
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || done)
            {
                Finish();
                return;
            }
            object yielded = routine.Current;
            phase = Phase.Update;
            waitFor = null;
            resumeFrame = Time.frameCount + 1;
            resumeTime = 0f;
            if (yielded is IEnumerator nested) yielded = owner.StartCoroutine(nested);
            if (yielded is Coroutine child)
            {
                if (child.done) resumeFrame = Time.frameCount;
                else
                {
                    phase = Phase.Child;
                    child.waiter = this;
                }
            }
            else if (yielded is WaitForSeconds wait) resumeTime = Time.time + wait.seconds;
            else if (yielded is WaitForEndOfFrame) phase = Phase.EndOfFrame;
            else waitFor = yielded as YieldInstruction;
        }

        internal bool Ready(Phase now)
        {
            if (done || phase != now) return false;
            return now != Phase.Update || Time.frameCount >= resumeFrame && Time.time >= resumeTime && (waitFor == null || !waitFor.KeepWaiting);
        }

        void Finish()
        {
            Stop();
            if (waiter != null) waiter.Step();
        }

        internal void Stop()
        {
            done = true;
            FrameLoop.coroutines.Remove(this);
        }
    }
}
