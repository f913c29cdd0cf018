// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour (messages, coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public Component() { m_GameObject = GameObject.s_Constructing; }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        internal override string GetName() => m_GameObject.name;
        internal override void SetName(string v) => m_GameObject.name = v;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal virtual void SyncState(bool live) { }
        internal virtual void DestroyComponent() { m_GameObject.m_Components.Remove(this); MarkDestroyed(); }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; SyncState(m_GameObject.activeInHierarchy); } }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        internal bool m_Awoken, m_OnEnabled, m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal override void SyncState(bool live)
        {
            if (live && !m_Awoken) { m_Awoken = true; SendMsg(this, "Awake"); if (m_Destroyed) return; live = m_GameObject.activeInHierarchy; }
            bool want = live && m_Enabled && m_Awoken;
            if (want != m_OnEnabled) { m_OnEnabled = want; SendMsg(this, want ? "OnEnable" : "OnDisable"); }
            if (!live) StopAllCoroutines();
        }
        internal override void DestroyComponent()
        {
            if (m_OnEnabled) { m_OnEnabled = false; SendMsg(this, "OnDisable"); }
            if (m_Awoken) SendMsg(this, "OnDestroy");
            StopAllCoroutines(); base.DestroyComponent();
        }

        // Messages are found by name on the type or its bases (any access), with no parameter or one.
        static readonly Dictionary<(Type, string), MethodInfo> s_Msgs = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMsg(Type type, string name)
        {
            if (s_Msgs.TryGetValue((type, name), out var m)) return m;
            for (var k = type; k != null && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
            return s_Msgs[(type, name)] = m;
        }
        internal static void SendMsg(Object target, string name, object arg = null)
        {
            var m = FindMsg(target.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any message that returns an IEnumerator is run as a coroutine here, Awake and
                // Update included. Unity accepts only some messages, such as Start, as coroutines
                // and reports an error for the rest.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine { routine = routine, owner = this };
            Coroutine.s_Running.Add(c); m_Coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { if (m_Coroutines.Count > 0) foreach (var c in m_Coroutines.ToArray()) c.Stop(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();
        internal IEnumerator routine; internal MonoBehaviour owner;
        internal bool done; internal int phase, frame; internal Func<bool> wait;
        internal void Stop() { done = true; s_Running.Remove(this); owner.m_Coroutines.Remove(this); }

        // Runs the routine to its next yield and records what it waits for (phase 0: after Update, 1: after FixedUpdate).
        internal void Step()
        {
            bool more;
            try { more = routine.MoveNext(); } catch (Exception e) { Debug.LogException(e); more = false; }
            if (done) return;
            if (!more) { Stop(); return; }
            phase = 0; wait = null; frame = Time.frameCount;
            switch (routine.Current)
            {
                case WaitForSeconds w: { float until = Time.time + w.m_Seconds; wait = () => Time.time >= until; break; }
                case WaitForFixedUpdate _: phase = 1; break;
                case Coroutine c: wait = () => c.done; break;
                case IEnumerator e: { var c = owner.StartCoroutine(e); wait = () => c == null || c.done; break; }
            }
        }
        internal static void Run(int ph)
        {
            foreach (var c in s_Running.ToArray())
                if (!c.done && c.phase == ph && (ph != 0 || c.frame < Time.frameCount) && (c.wait == null || c.wait())) c.Step();
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.SendMsg(o, "Awake"); MonoBehaviour.SendMsg(o, "OnEnable");
            return o;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
