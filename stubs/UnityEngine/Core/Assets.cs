// Stand-in for Unity's asset side: Resources and scene loading, fed by the internal Assets/RegisterScene API the game stand-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    internal static class Assets
    {
        internal static readonly Dictionary<string, Object> s_ByPath = new Dictionary<string, Object>();
        internal static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name) { m_PrefabRoot = true };
            return go;
        }
        internal static void Register(string path, Object asset) => s_ByPath[path] = asset;
        internal static bool IsAsset(Object o) => s_ByPath.ContainsValue(o);
        internal static Object Find(string path)
        {
            if (path == null) return null;
            if (s_ByPath.TryGetValue(path, out var o) && o) return o;
            foreach (var kv in s_ByPath) if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase) && kv.Value) return kv.Value;
            return null;
        }
    }

    public static class Resources
    {
        static Object As(Object o, Type t) => o == null ? null : t.IsInstanceOfType(o) ? o : o is GameObject g && typeof(Component).IsAssignableFrom(t) ? g.GetComponent(t) : null;
        public static Object Load(string path) => Assets.Find(path);
        public static T Load<T>(string path) where T : Object => (T)As(Assets.Find(path), typeof(T));
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_Live.Values.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle; internal string m_Name;
        public string name => m_Name;
        public GameObject[] GetRootGameObjects()
        {
            bool ddol = m_Handle == SceneManager.s_DontDestroy.m_Handle;
            return m_Handle == 0 ? new GameObject[0] : GameObject.s_All.Where(g => g.transform.parent == null && !g.m_PrefabRoot && !g.m_Destroyed && g.m_DontDestroyOnLoad == ddol).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        /// <summary>
        /// In this stub the first active scene is always named SampleScene with handle 1, whatever
        /// the project holds; in Unity it is the scene the player opened first.
        /// </summary>
        static Scene s_Active = new Scene { m_Handle = 1, m_Name = "SampleScene" };
        internal static readonly Scene s_DontDestroy = new Scene { m_Handle = -1, m_Name = "DontDestroyOnLoad" };
        static int s_NextHandle = 2;
        internal static void RegisterScene(string name, Action build) => s_Builders[name] = build;
        public static Scene GetActiveScene() => s_Active;
        // As in Unity, the load happens at the start of the next frame.
        public static void LoadScene(string sceneName) => s_Pending = sceneName;
        static string s_Pending;
        internal static void LoadPending()
        {
            if (s_Pending == null) return;
            string sceneName = s_Pending; s_Pending = null;
            if (!s_Builders.TryGetValue(sceneName, out var build)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings."); return; }
            foreach (var g in s_Active.GetRootGameObjects()) Object.DestroyNow(g);
            GameObject.s_All.RemoveAll(g => g.m_Destroyed);
            s_Active = new Scene { m_Handle = s_NextHandle++, m_Name = sceneName };
            build?.Invoke();
        }
    }
}
