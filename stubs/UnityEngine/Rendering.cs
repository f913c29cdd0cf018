// Stand-in for Unity's renderers, sorting layers, render settings, cameras and screen: plain members holding what is set.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get; set; }
        [System.NonSerialized] Material instanced;
        public Material material
        {
            get { if (sharedMaterial != null && instanced != sharedMaterial) instanced = sharedMaterial = new Material(sharedMaterial); return sharedMaterial; }
            set { sharedMaterial = instanced = value; }
        }
    }

    public class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null) size = value.bounds.size; } }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; }
        public bool flipX { get; set; }
    }

    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
    }

    public class Animation : Behaviour { }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        /// <summary>
        /// A fixed two-layer list in this stub, unlike Unity, which returns the sorting layers
        /// defined in the project.
        /// </summary>
        public static SortingLayer[] layers { get; } = { new SortingLayer { id = 1, name = "Back" }, new SortingLayer { id = 0, name = "Default" } };
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable with fixed defaults in this stub, unlike Unity, where width and height are
        /// read-only and report the actual screen.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get { foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c; return null; }
        }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;
    }
}
