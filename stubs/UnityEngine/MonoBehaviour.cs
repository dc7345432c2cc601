// Stand-in for UnityEngine.MonoBehaviour (Unity engine, not available here): base of every script, with
// coroutines and Invoke timers run by FrameLoop.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            FrameLoop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in FrameLoop.coroutines.ToArray())
                if (c.owner == (object)this) c.Stop();
        }

        internal override void Deactivate()
        {
            base.Deactivate();
            StopAllCoroutines();
        }

        public void Invoke(string methodName, float time)
        {
            FrameLoop.invokes.Add(new FrameLoop.Invocation { target = this, method = methodName, time = Time.time + time });
        }

        public void CancelInvoke(string methodName) { FrameLoop.invokes.RemoveAll(i => i.target == (object)this && i.method == methodName); }
    }
}
