// Stand-in for UnityEngine.Object: identity, the Unity null rule, Destroy, Instantiate (deep copy) and Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }

    public partial class Object
    {
        static int s_NextId;
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();
        static readonly List<(Object o, float t)> s_PendingDestroy = new List<(Object, float)>();
        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { m_InstanceID = --s_NextId; s_Live[m_InstanceID] = this; }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) => m_Name = v;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override string ToString() => this == null ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) s_PendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        internal static void ProcessDestroys()
        {
            var due = s_PendingDestroy.Where(p => p.t <= Time.time).ToList();
            s_PendingDestroy.RemoveAll(p => p.t <= Time.time);
            foreach (var p in due) DestroyNow(p.o);
            MonoBehaviour.s_All.RemoveAll(m => m.m_Destroyed);
            GameObject.s_All.RemoveAll(g => g.m_Destroyed);
        }

        internal static void DestroyNow(Object o)
        {
            if (IsNull(o)) return;
            switch (o)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: Debug.LogError("Destroying the transform component of a GameObject is not allowed."); break;
                case Component c: c.DestroyComponent(); break;
                default: MonoBehaviour.SendMsg(o, "OnDisable"); MonoBehaviour.SendMsg(o, "OnDestroy"); o.MarkDestroyed(); break;
            }
        }
        internal void MarkDestroyed() { m_Destroyed = true; s_Live.Remove(m_InstanceID); }

        // ---- Instantiate ----
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, position, rotation, true);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, false, position, rotation, true);
        public static Object Instantiate(Object original) => Clone(original, null, true, default, default, false);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, default, default, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, default, default, false);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, default, default, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, default, default, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation, true);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool place)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(RefEq.I);
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)MemberwiseCloneM.Invoke(original, null);
                copy.m_InstanceID = --s_NextId; s_Live[copy.m_InstanceID] = copy; copy.m_Name = original.name + "(Clone)";
                map[original] = copy; CopyFields(original, copy, typeof(Object), map);
                return copy;
            }
            var st = srcGo.transform;
            var root = CreateTree(srcGo, null, map);
            foreach (var kv in map.ToList()) if (kv.Key is Component c) CopyComponent(c, (Component)kv.Value, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            if (place) { if (parent != null) t.SetParent(parent, false); t.position = pos; t.rotation = rot; }
            else if (parent == null || worldStays) { t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.lossyScale; if (parent != null) t.SetParent(parent, true); }
            else t.SetParent(parent, false);
            root.m_Active = srcGo.m_Active;
            root.Sync();
            return (Object)map[original];
        }

        static GameObject CreateTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { m_Active = parent != null && src.m_Active, layer = src.layer, tag = src.tag };
            go.hideFlags = src.hideFlags;
            if (src.transform is RectTransform) go.AddComponentRaw(typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.m_Components) if (!(c is Transform) && !c.m_Destroyed) map[c] = go.AddComponentRaw(c.GetType());
            foreach (Transform ch in src.transform) CreateTree(ch.gameObject, go.transform, map);
            return go;
        }

        static readonly HashSet<Type> s_EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        static void CopyComponent(Component s, Component d, Dictionary<object, object> map)
        {
            if (s is Transform ts) { var td = (Transform)d; td.m_LocalPosition = ts.m_LocalPosition; td.m_LocalRotation = ts.m_LocalRotation; td.m_LocalScale = ts.m_LocalScale; }
            if (s is Behaviour bs) ((Behaviour)d).m_Enabled = bs.m_Enabled;
            CopyFields(s, d, null, map);
        }

        static void CopyFields(object s, object d, Type stopAt, Dictionary<object, object> map)
        {
            for (var k = s.GetType(); k != null && k != stopAt && k != typeof(object); k = k.BaseType)
            {
                if (s_EngineBases.Contains(k)) continue;
                // Every instance field not marked [NonSerialized] is copied here, including
                // private fields without [SerializeField], readonly fields and auto-property
                // backing fields. Unity's Instantiate carries over only the fields its serializer
                // keeps, so in Unity such fields start at their defaults on the clone.
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(d, CopyValue(f.GetValue(s), map));
            }
        }

        static readonly MethodInfo MemberwiseCloneM = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        // Objects inside the copied hierarchy are remapped; arrays, lists and dictionaries are copied; [Serializable] classes are copied field by field.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is MemberInfo) return v;
            // The map makes a plain object reached twice come out as one shared copy, and it keeps
            // null fields null. Unity's serializer writes plain [Serializable] class fields
            // inline, so in a Unity clone two fields that shared one object hold two separate
            // objects, and a null field of such a class comes back as a new instance.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var b = (Array)a.Clone(); map[v] = b;
                if (!t.GetElementType().IsPrimitive) for (int i = 0; i < a.Length; i++) b.SetValue(CopyValue(a.GetValue(i), map), i);
                return b;
            }
            bool hasCtor = t.GetConstructor(Type.EmptyTypes) != null;
            if (v is IList l && hasCtor) { var n = (IList)Activator.CreateInstance(t); map[v] = n; foreach (var e in l) n.Add(CopyValue(e, map)); return n; }
            // Dictionaries are copied entry by entry here, while Unity's serializer does not
            // serialize dictionaries, so in Unity a clone gets none of the original's entries.
            if (v is IDictionary dict && hasCtor) { var n = (IDictionary)Activator.CreateInstance(t); map[v] = n; foreach (DictionaryEntry e in dict) n[e.Key] = CopyValue(e.Value, map); return n; }
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System") && !(v is IEnumerable))
            { var n = MemberwiseCloneM.Invoke(v, null); map[v] = n; CopyFields(v, n, null, map); return n; }
            return v;
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq I = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        // ---- Find ----
        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || go.IsPrefab || !(includeInactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                foreach (var o in s_Live.Values.ToArray())
                    if (!(o is GameObject) && !(o is Component) && type.IsInstanceOfType(o) && !Assets.IsAsset(o)) yield return o;
        }
        public static T FindObjectOfType<T>() where T : Object => (T)SceneObjects(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)SceneObjects(typeof(T), includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
    }
}
