// Stand-in for UnityEngine.MonoBehaviour, coroutines and yield instructions (Unity engine, not available here).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public void Invoke(string methodName, float time) => EngineHost.AddTimer(this, methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineHost.AddTimer(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => EngineHost.CancelTimers(this, methodName);

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineHost.Finish(routine);
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerator yields) and what it waits for.</summary>
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal object waitFor;
        internal double resumeAt;
        internal int yieldFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits on the realtime clock (Time.realtimeSinceStartup), which the host's frames advance.</summary>
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        private readonly float waitTime;
        private double until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public object Current => null;

        public bool MoveNext()
        {
            if (until < 0) until = Time.realtimeSinceStartup + waitTime;
            return Time.realtimeSinceStartup < until;
        }

        public void Reset() { until = -1; }
    }
}
