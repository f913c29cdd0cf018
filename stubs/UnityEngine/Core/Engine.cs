// Stand-in for Unity's player loop (EngineLoop, the only non-Unity member), Time, Debug, Input, LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public static class EngineLoop
    {
        public static void RunFrames(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.s_FrameCount++;
                Time.s_UnscaledTime += deltaTime;
                Time.s_Delta = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale; Time.s_Time += Time.s_Delta;
                Input.NextFrame();
                SceneManagement.SceneManager.LoadPending();
                foreach (var mb in MonoBehaviour.s_All.ToArray())
                    if (mb.m_OnEnabled && !mb.m_Started && !mb.m_Destroyed) { mb.m_Started = true; MonoBehaviour.SendMsg(mb, "Start"); }
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f && Time.fixedDeltaTime > 0)
                {
                    Time.fixedTime += Time.fixedDeltaTime; Time.s_InFixed = true;
                    Call("FixedUpdate");
                    Time.s_InFixed = false;
                    Coroutine.Run(1);
                }
                Call("Update");
                Coroutine.Run(0);
                Call("LateUpdate");
                // Rendering: behaviours on an object with an enabled renderer hear that it is about to be drawn.
                foreach (var mb in MonoBehaviour.s_All.ToArray())
                    if (mb.m_OnEnabled && mb.m_Started && !mb.m_Destroyed && mb.GetComponent<Renderer>() is Renderer r && r.enabled)
                        MonoBehaviour.SendMsg(mb, "OnWillRenderObject");
                Object.ProcessDestroys();
            }
        }
        static void Call(string msg)
        {
            foreach (var mb in MonoBehaviour.s_All.ToArray())
                if (mb.m_OnEnabled && mb.m_Started && !mb.m_Destroyed) MonoBehaviour.SendMsg(mb, msg);
        }
    }

    public static class Time
    {
        internal static float s_Time, s_Delta, s_UnscaledTime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        public static float time => s_InFixed ? fixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => s_UnscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static float fixedTime;
        /// <summary>
        /// In this stub this is fixed at a third of a second and is not public; in Unity,
        /// Time.maximumDeltaTime is a public, settable property with about that default.
        /// </summary>
        internal const float maximumDeltaTime = 1f / 3f;
        public static int frameCount => s_FrameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public enum KeyCode { None = 0, RightShift = 303, LeftShift = 304, Mouse0 = 323, Mouse1, Mouse2 }

    public static class Input
    {
        // Keys held down; nothing presses them unless a host does. A key goes down on the frame it is first held.
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Last = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
        internal static void NextFrame()
        {
            s_Down.Clear(); s_Down.UnionWith(s_Held); s_Down.ExceptWith(s_Last);
            s_Last.Clear(); s_Last.UnionWith(s_Held);
        }
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetMouseButton(int button) => s_Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_Down.Contains(KeyCode.Mouse0 + button);
    }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        // Unity's built-in layers plus the ones the project's code names.
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Ground", "Body", "Limb", "Item", "Descriptor" };
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}
