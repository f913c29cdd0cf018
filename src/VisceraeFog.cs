/*
 * Overrides the scene's global fog while this component exists. Awake saves the current
 * RenderSettings fog values and switches to pinkish exponential fog. Update then turns fog on or
 * off and sets its density from the effects quality each frame. OnDestroy writes the saved values
 * back.
 */
using UnityEngine;

namespace NewDescents
{
    internal sealed class VisceraeFog : MonoBehaviour
    {
        private const float Density = 0.005f;

        private bool previousEnabled;
        private Color previousColor;
        private FogMode previousMode;
        private float previousDensity;

        private void Awake()
        {
            previousEnabled = RenderSettings.fog;
            previousColor = RenderSettings.fogColor;
            previousMode = RenderSettings.fogMode;
            previousDensity = RenderSettings.fogDensity;

            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = new Color(0.5f, 0.22f, 0.34f, 1f);
            // Called directly so fog matches the quality from the first frame.
            Update();
        }

        private void Update()
        {
            // Halves at Reduced, and Low removes it.
            float density = Density * EffectsQuality.Pick(1f, 0.5f, 0f);
            // Zero density at Low turns fog off entirely; Reduced gives 0.0025.
            bool enabled = density > 0f;
            if (RenderSettings.fog != enabled) RenderSettings.fog = enabled;
            if (enabled && RenderSettings.fogDensity != density) RenderSettings.fogDensity = density;
        }

        private void OnDestroy()
        {
            RenderSettings.fog = previousEnabled;
            RenderSettings.fogColor = previousColor;
            RenderSettings.fogMode = previousMode;
            RenderSettings.fogDensity = previousDensity;
        }
    }
}
