// Stand-in for Unity's renderers, sorting layers, render settings, cameras and screen: plain members holding what is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get; set; }
        Material instanced;
        public Material material
        {
            get { if (sharedMaterial != null && instanced != sharedMaterial) instanced = sharedMaterial = new Material(sharedMaterial); return sharedMaterial; }
            set { sharedMaterial = instanced = value; }
        }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        Vector2 _size;
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) _size = new Vector2(value.bounds.size.x, value.bounds.size.y); } }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get => _size; set => _size = value; }
        public SpriteDrawMode drawMode { get; set; }
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (_sprite == null) return base.bounds;
                Bounds b = _sprite.bounds; Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center), new Vector3(Mathf.Abs(b.size.x * s.x), Mathf.Abs(b.size.y * s.y), Mathf.Abs(b.size.z * s.z)));
            }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Mathf.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(points, 0); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        readonly HashSet<string> triggers = new HashSet<string>();
        public float speed { get; set; } = 1f;
        public string state { get; private set; }
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        public void Play(string stateName) => state = stateName;
    }

    public class Animation : Behaviour { }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        public int value { get { int me = id; return Array.FindIndex(layers, l => l.id == me); } }
        public static SortingLayer[] layers { get; } = { new SortingLayer { id = 1, name = "Back" }, new SortingLayer { id = 0, name = "Default" } };
        public static int NameToID(string name) { foreach (var l in layers) if (l.name == name) return l.id; return 0; }
        public static string IDToName(int id) { foreach (var l in layers) if (l.id == id) return l.name; return null; }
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
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        float? _aspect;
        public static Camera main
        {
            get { foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c; return null; }
        }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
    }
}
