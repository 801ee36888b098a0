// Stand-in for Unity's engine: UnityEngine.Events (UnityAction delegates, UnityEvent with runtime listeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }

    // Listeners run in the order added; one that throws is logged and the rest still run, like Unity.
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction d in _calls.ToArray())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
