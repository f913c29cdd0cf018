/*
 * Replaces the scene's global fog with a green exponential fog while this component exists. Awake
 * saves the previous fog settings before changing them, Update re-applies the density every frame,
 * and OnDestroy puts the saved settings back.
 */
using UnityEngine;

namespace NewDescents;

internal sealed class ToxicFog : MonoBehaviour
{
    private const float Density = 0.009f;
    private bool previousEnabled;
    private Color previousColor;
    private FogMode previousMode;
    private float previousDensity;

    private void Awake()
    {
        previousEnabled = RenderSettings.fog; previousColor = RenderSettings.fogColor;
        previousMode = RenderSettings.fogMode; previousDensity = RenderSettings.fogDensity;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogColor = new Color(0.03f, 0.3f, 0.06f, 1f);
        Update();
    }

    private void Update()
    {
        // Density is 0.009 times the factor from EffectsQuality.Pick (1, 0.5 or 0). A factor of 0
        // gives density 0, which switches fog off instead of writing a zero density.
        float density = Density * EffectsQuality.Pick(1f, 0.5f, 0f);
        bool enabled = density > 0f;
        if (RenderSettings.fog != enabled)
            RenderSettings.fog = enabled;
        if (enabled && RenderSettings.fogDensity != density)
            RenderSettings.fogDensity = density;
    }

    private void OnDestroy()
    {
        RenderSettings.fog = previousEnabled; RenderSettings.fogColor = previousColor;
        RenderSettings.fogMode = previousMode; RenderSettings.fogDensity = previousDensity;
    }
}
