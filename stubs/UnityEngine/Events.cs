// Stand-in for Unity's engine: UnityEngine.Events (UnityAction delegates, UnityEvent with runtime listeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    // Listeners run in the order added; one that throws is logged and the rest still run, like Unity.
    public class UnityEventBase<TDelegate> : UnityEventBase where TDelegate : Delegate
    {
        readonly List<TDelegate> _calls = new List<TDelegate>();

        public void AddListener(TDelegate call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(TDelegate call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }

        protected void Each(Action<TDelegate> invoke)
        {
            foreach (TDelegate d in _calls.ToArray())
            {
                try { invoke(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { Each(d => d()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { Each(d => d(arg0)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1) { Each(d => d(arg0, arg1)); }
    }
}
