// Stand-in for UnityEngine.GameObject: components, activation (drives the MonoBehaviour messages), Find.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_Active = true, m_PrefabRoot, m_DontDestroyOnLoad, m_Dying;
        internal static GameObject s_Constructing;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; s_All.Add(this);
            AddComponentRaw(components.FirstOrDefault(c => typeof(RectTransform).IsAssignableFrom(c)) ?? typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here, while Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept here, while Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Dying && !m_Destroyed && (transform.parent == null ? !m_PrefabRoot : transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.m_PrefabRoot;
        public Scene scene => IsPrefab ? default : m_DontDestroyOnLoad || transform.root.gameObject.m_DontDestroyOnLoad ? SceneManager.s_DontDestroy : SceneManager.GetActiveScene();

        public void SetActive(bool value) { if (m_Active == value) return; m_Active = value; Sync(); }

        // Brings every MonoBehaviour of the subtree to the state its activation asks for (Awake, OnEnable, OnDisable).
        internal void Sync()
        {
            bool live = activeInHierarchy;
            foreach (var c in m_Components.ToArray()) if (!c.m_Destroyed) c.SyncState(live);
            foreach (var ch in transform.m_Children.ToArray()) ch.gameObject.Sync();
        }

        internal Component AddComponentRaw(Type type)
        {
            s_Constructing = this;
            var c = (Component)Activator.CreateInstance(type, true);
            s_Constructing = null;
            c.m_GameObject = this;
            if (c is Transform t)
            {
                var old = transform; transform = t;
                if (old != null)
                {
                    t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
                    t.m_Parent = old.m_Parent; if (t.m_Parent != null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
                    foreach (var ch in old.m_Children) { ch.m_Parent = t; t.m_Children.Add(ch); }
                    m_Components[0] = t; old.MarkDestroyed(); return t;
                }
                m_Components.Insert(0, t); return t;
            }
            m_Components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.s_All.Add(mb);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform is RectTransform ? transform : AddComponentRaw(componentType);
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 }) if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = AddComponentRaw(componentType);
            c.SyncState(activeInHierarchy);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && c.GetType().Name == type) return c;
            foreach (var c in m_Components) for (var k = c.GetType().BaseType; k != null; k = k.BaseType) if (!c.m_Destroyed && k.Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.m_Children.ToArray()) foreach (var g in ch.gameObject.Descendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Ancestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var r in SceneManager.GetActiveScene().GetRootGameObjects())
                    if (r.name == parts[0] && r.activeInHierarchy) { var t = r.transform.Find(parts[1]); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return s_All.FirstOrDefault(g => g.name == name && !g.IsPrefab && g.activeInHierarchy);
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!activeInHierarchy) return;
            bool received = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && MonoBehaviour.FindMsg(mb.GetType(), methodName) != null) { received = true; MonoBehaviour.SendMsg(mb, methodName, value); }
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        internal void DestroyTree()
        {
            if (m_Destroyed) return;
            m_Dying = true;
            Sync();
            DestroyMessages();
            transform.m_Parent?.m_Children.Remove(transform);
            transform.m_Parent = null;
            Finish();
        }
        void DestroyMessages()
        {
            foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) { MonoBehaviour.SendMsg(mb, "OnDestroy"); mb.StopAllCoroutines(); }
            foreach (var ch in transform.m_Children.ToArray()) { ch.gameObject.m_Dying = true; ch.gameObject.DestroyMessages(); }
        }
        void Finish()
        {
            foreach (var c in m_Components) c.MarkDestroyed();
            foreach (var ch in transform.m_Children) ch.gameObject.Finish();
            MarkDestroyed();
        }
    }
}
