// Stand-in for Unity's Core render pipeline volumes and URP (Light2D, pipeline asset, 2D renderer data): plain members, private fields named as URP names them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ColorParameter colorFilter = new ColorParameter(Color.white);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }
        int[] m_ApplyToSortingLayers = Array.ConvertAll(SortingLayer.layers, l => l.id);
        Vector3[] m_ShapePath = new Vector3[0];
        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float falloffIntensity { get; set; } = 0.5f;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
        public bool shadowsEnabled { get; set; }
        public int blendStyleIndex { get; set; }
        public float shapeLightFalloffSize { get; set; } = 0.5f;
        public bool volumeIntensityEnabled { get; set; }
        public float volumeIntensity { get; set; }
        public void SetShapePath(Vector3[] path) => m_ShapePath = (Vector3[])path.Clone();
        // URP builds a mesh from the light's shape; here the shape path stands for it.
        Vector3[] lightMesh => m_ShapePath;
    }

    public abstract class ScriptableRendererData : ScriptableObject { }

    public class Renderer2DData : ScriptableRendererData
    {
        Shader m_ShapeLightVolumeShader;
    }

    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        /// <summary>
        /// Always empty in this stub, unlike URP, where it lists the asset's renderer data.
        /// </summary>
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];
    }

    public sealed class UniversalRenderPipeline
    {
        /// <summary>
        /// Null unless set from inside this assembly, unlike URP, which returns the active pipeline
        /// asset.
        /// </summary>
        public static UniversalRenderPipelineAsset asset { get; internal set; }
    }
}
