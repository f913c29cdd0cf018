// Stand-in for UnityEngine.Events: persistent (serialized) listeners are a plain list that Instantiate copies; AddListener adds runtime ones, kept per event instance.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    /// <summary>
    /// Unlike Unity's UnityEventBase, the stub's base class has no RemoveAllListeners or
    /// GetPersistentTarget.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> persistent = new List<Delegate>();
        static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> runtime = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();
        protected List<Delegate> listeners => runtime.GetOrCreateValue(this);
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].Method.Name;
        protected IEnumerable<Delegate> Calls() { foreach (var d in persistent.ToArray()) yield return d; foreach (var d in listeners.ToArray()) yield return d; }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        internal void AddPersistentListener(UnityAction call) => persistent.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var d in Calls()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        internal void AddPersistentListener(UnityAction<T0> call) => persistent.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in Calls()) ((UnityAction<T0>)d)(arg0); }
    }
}
