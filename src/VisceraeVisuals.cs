/*
 * Builds and removes Viscerae's per-world dressing under the world grid: a root holding the fog
 * component, two 2D lights per chasm, and a mote field. Each chasm gets a tapered shaft light and
 * a point-light pool at its floor, both flickered by VisceraeRayFlicker. Ensure rebuilds the root
 * when the chasm revision changes, but only the shafts and motes when only the effects quality
 * changes. CreateBackground builds parallax planes on its own, and ApplyScreen tints the camera's
 * blur material and raises its sickness with the heartbeat. Private Light2D and renderer fields
 * are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NewDescents
{
    internal static class VisceraeVisuals
    {
        /// <summary>
        /// True only when the last ApplyScreen call found a blur material.
        /// </summary>
        internal static bool ScreenApplied;

        private const string RootName = "Viscerae Visuals";

        private const float RayMaxHalf = 3.5f;

        private const float ShaftFlare = 0.05f;

        private const float MaxFloorHalf = 8f;

        private const float RayVolume = 0.22f;

        private static GameObject root;
        private static GameObject parallaxRoot;
        private static EffectsQuality.Level builtForQuality;
        /// <summary>
        /// Null until VolumetricShapeLightsAvailable first runs; after that it holds the cached
        /// answer.
        /// </summary>
        private static bool? volumetricShapeLights;

        internal static void Ensure(WorldGeneration world)
        {
            if (world?.worldGrid == null) return;

            // Everything this spawns is baked with EffectsQuality.Current; rebuild on a change.
            if (root != null && builtForRevision == Viscerae.ChasmRevision)
            {
                if (builtForQuality == EffectsQuality.Current) return;
                // Only children are destroyed; the fog component sits on root itself, so it
                // survives and keeps its saved settings.
                foreach (Transform child in root.transform) UnityEngine.Object.Destroy(child.gameObject);
                builtForQuality = EffectsQuality.Current;
                CreateGodRays(world);
                CreateMotes(world);
                return;
            }

            // Clears any root from an earlier revision. Destroy takes effect at frame end, so old
            // and new roots can coexist for one frame.
            Remove();
            builtForRevision = Viscerae.ChasmRevision;
            builtForQuality = EffectsQuality.Current;

            root = new GameObject(RootName);
            root.transform.SetParent(world.worldGrid.transform, false);
            root.AddComponent<VisceraeFog>();
            CreateGodRays(world);
            CreateMotes(world);
        }

        internal static void Remove()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            builtForRevision = -1;
        }

        internal static void CreateBackground(WorldGeneration world)
        {
            Camera camera = Camera.main ?? UnityEngine.Object.FindObjectOfType<Camera>();
            if (world?.worldGrid == null || camera == null || Viscerae.ParallaxPlanes == null) return;

            // Each call replaces the previous parallax set instead of adding to it.
            if (parallaxRoot != null) UnityEngine.Object.Destroy(parallaxRoot);

            parallaxRoot = new GameObject("Viscerae Parallax");
            parallaxRoot.transform.SetParent(world.worldGrid.transform, false);

            // Background surfaces only: no island walls, no trees, no tildes, no particles.
            for (int index = 0; index < Viscerae.ParallaxPlanes.Length; index++)
            {
                Sprite sprite = Viscerae.ParallaxPlanes[index];
                if (sprite == null) continue;

                GameObject plane = new GameObject("Viscerae Background " + (index + 1));
                plane.transform.SetParent(parallaxRoot.transform, false);
                plane.AddComponent<SpriteRenderer>();
                // Null slots are skipped but still counted in the length passed on, so each plane
                // keeps its position index.
                plane.AddComponent<ToxicParallax>().Configure(camera, sprite, index, Viscerae.ParallaxPlanes.Length,
                    new Color(0.17f, 0.08f, 0.12f, 1f));
            }
        }

        internal static void ApplyScreen(PlayerCamera camera)
        {
            Material blur = camera != null ? camera.blurPass : null;
            if (blur == null)
            {
                ScreenApplied = false;
                return;
            }

            ScreenApplied = true;
            blur.SetColor("_DropletColor", new Color(0.92f, 0.4f, 0.62f, 1f));

            float heartbeat = VisceraeHeartbeat.Enabled ? VisceraeHeartbeat.Envelope : 0f;
            if (heartbeat <= 0f) return;

            // Takes the larger of the material's current sickness and the heartbeat's share, so
            // this only ever raises it: an envelope of 1 gives at least 0.35.
            blur.SetFloat("_SicknessAmount", Mathf.Max(blur.GetFloat("_SicknessAmount"), heartbeat * 0.35f));
        }

        // -- god rays ---------------------------------------------------------------------------

        private static void CreateGodRays(WorldGeneration world)
        {
            // Low quality builds no shafts or pools.
            if (EffectsQuality.Current == EffectsQuality.Level.Low) return;

            bool reduced = EffectsQuality.Current == EffectsQuality.Level.Reduced;

            // Volume glow is used only at full quality, and only when a 2D renderer has the volume
            // shader.
            bool volumetric = !reduced && VolumetricShapeLightsAvailable();

            for (int index = 0; index < Viscerae.ChasmTops.Count; index++)
            {
                // Alternate shafts at Reduced.
                if (reduced && index % 2 == 1) continue;

                Vector2Int top = Viscerae.ChasmTops[index];
                int depth = Viscerae.ChasmDepths[index];
                Vector2 center = world.BlockToWorldPos(top);

                // Width 4 gives a top half-width of 2, and depth 20 adds 20 × 0.05 = 1, so farHalf
                // is 3. Widths under 1 count as 1; the top is capped at 3.5 and the bottom at 8.
                float half = Mathf.Min(Mathf.Max(1, Viscerae.ChasmWidths[index]) * 0.5f, RayMaxHalf);
                float farHalf = Mathf.Min(half + depth * ShaftFlare, MaxFloorHalf);

                GameObject rayObject = new GameObject("Viscerae God Ray");
                rayObject.transform.SetParent(root.transform, false);
                rayObject.transform.position = new Vector3(center.x, center.y, 0f);

                Light2D beam = rayObject.AddComponent<Light2D>();
                // Trapezoid in local space, running from half a unit above the chasm top to half a
                // unit below depth, widening from half to farHalf.
                beam.SetShapePath(new[]
                {
                    new Vector3(-half, 0.5f, 0f),
                    new Vector3(half, 0.5f, 0f),
                    new Vector3(farHalf, -depth - 0.5f, 0f),
                    new Vector3(-farHalf, -depth - 0.5f, 0f)
                });
                // Soft edge follows the bottom width but stays between 2 and 6.
                beam.shapeLightFalloffSize = Mathf.Clamp(farHalf, 2f, 6f);
                beam.lightType = Light2D.LightType.Freeform;
                beam.color = new Color(1f, 0.82f, 0.72f, 1f);
                beam.intensity = 3f;
                beam.falloffIntensity = 0.9f;
                beam.shadowsEnabled = false;
                beam.volumeIntensityEnabled = volumetric;
                beam.volumeIntensity = RayVolume;
                ApplyLightSortingLayers(beam);

                // The basin a shaft falls into, separate from the shaft.
                GameObject poolObject = new GameObject("Viscerae Gullet Pool");
                poolObject.transform.SetParent(root.transform, false);
                // Sits at the same offset as the shaft's bottom edge.
                poolObject.transform.position = new Vector3(center.x, center.y - depth, 0f);

                Light2D floor = poolObject.AddComponent<Light2D>();
                floor.lightType = Light2D.LightType.Point;
                floor.color = new Color(1f, 0.78f, 0.66f, 1f);
                floor.intensity = 2.4f;
                floor.falloffIntensity = 0.85f;
                floor.pointLightInnerRadius = 0.5f;
                // A farHalf of 3 gives an outer radius of 10.4.
                floor.pointLightOuterRadius = farHalf * 1.8f + 5f;
                floor.shadowsEnabled = false;
                ApplyLightSortingLayers(floor);

                // Lives on the shaft object but drives both lights; the index seeds its phase.
                rayObject.AddComponent<VisceraeRayFlicker>().Configure(beam, floor, index);
            }
        }

        // Whether a 2D renderer carries the shape-light volume shader. Read once.
        private static bool VolumetricShapeLightsAvailable()
        {
            if (volumetricShapeLights.HasValue) return volumetricShapeLights.Value;

            bool available = false;
            try
            {
                // Reads URP's private renderer list and each 2D renderer's volume shader by field
                // name. A missing field, or any exception, leaves the result false.
                FieldInfo list = typeof(UniversalRenderPipelineAsset)
                    .GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo volume = typeof(Renderer2DData)
                    .GetField("m_ShapeLightVolumeShader", BindingFlags.Instance | BindingFlags.NonPublic);

                ScriptableRendererData[] data =
                    list?.GetValue(UniversalRenderPipeline.asset) as ScriptableRendererData[]
                    ?? new ScriptableRendererData[0];

                foreach (ScriptableRendererData entry in data)
                {
                    if (!(entry is Renderer2DData renderer2D)) continue;
                    if (volume?.GetValue(renderer2D) is Shader shader && shader != null) { available = true; break; }
                }
            }
            catch (Exception) { }

            volumetricShapeLights = available;
            return available;
        }

        // -- motes ------------------------------------------------------------------------------

        private static void CreateMotes(WorldGeneration world)
        {
            // 20 motes at full quality, 10 at Reduced, none at Low.
            int count = EffectsQuality.Pick(20, 10, 0);
            if (Viscerae.MoteSprite == null || count == 0) return;

            GameObject moteRoot = new GameObject("Viscerae Motes");
            moteRoot.transform.SetParent(root.transform, false);
            moteRoot.AddComponent<VisceraeMotes>().Configure(Viscerae.MoteSprite, world, count);
        }

        // -- lighting layers --------------------------------------------------------------------

        internal static void ApplyLightSortingLayers(Light2D light)
        {
            FieldInfo field = typeof(Light2D)
                .GetField("m_ApplyToSortingLayers", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the private field is not found, the light keeps its own layer list.
            if (field == null) return;

            List<int> layers = new List<int>();
            // Limits the light to the Back and Default layers; if neither exists, it lights every
            // layer.
            foreach (SortingLayer layer in SortingLayer.layers)
                if (layer.name == "Back" || layer.name == "Default") layers.Add(layer.id);
            if (layers.Count == 0)
                foreach (SortingLayer layer in SortingLayer.layers) layers.Add(layer.id);

            field.SetValue(light, layers.ToArray());
        }

        /// <summary>
        /// Chasm revision the current root was built for; -1 forces a full rebuild on the next
        /// Ensure.
        /// </summary>
        private static int builtForRevision = -1;
    }

    /// <summary>
    /// Pulses a shaft light and its pool around their starting intensities, more wildly as the
    /// camera's body assimilates, and idles while out of view.
    /// </summary>
    internal sealed class VisceraeRayFlicker : MonoBehaviour
    {
        private Light2D beam;
        private Light2D pool;
        private float phase;
        private float beamIntensity;
        private float poolIntensity;
        private int index;
        private int bornFrame;

        /// <summary>
        /// Margin added to half the shaft length to form the visibility gate radius.
        /// </summary>
        private const float ScreenRange = 64f;

        private Vector2 mid;
        private float gateRange;

        internal void Configure(Light2D shaftLight, Light2D floorPool, int shaftIndex)
        {
            beam = shaftLight;
            pool = floorPool;
            index = shaftIndex;
            bornFrame = Time.frameCount;
            // Offsets neighbouring shafts by 0.37 radians so they do not pulse in step.
            phase = shaftIndex * 0.37f;
            // Base intensities are captured once; Update scales from these, so the factors never
            // compound.
            beamIntensity = beam != null ? beam.intensity : 1f;
            poolIntensity = pool != null ? pool.intensity : 1f;

            // Gate around the midpoint between the shaft and its pool.
            Vector2 from = beam != null ? (Vector2)beam.transform.position : Vector2.zero;
            Vector2 to = pool != null ? (Vector2)pool.transform.position : from;
            mid = (from + to) * 0.5f;
            // For a pool 20 below its shaft, mid sits 10 below the top and the gate range is 10 +
            // 64 = 74.
            gateRange = (from - to).magnitude * 0.5f + ScreenRange;
        }

        // Once per chasm revision, from the first shaft only.
        private void Report()
        {
            if (index != 0) return;
            if (reportedFor == Viscerae.ChasmRevision || beam == null) return;
            reportedFor = Viscerae.ChasmRevision;

            // The value is read and discarded; a missing property gives null and nothing happens.
            typeof(Light2D)
                .GetProperty("lightMesh", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(beam);
        }

        /// <summary>
        /// Shared by every instance, so at most one read happens per revision.
        /// </summary>
        private static int reportedFor = -1;

        private void Update()
        {
            // Waits until two frames after Configure.
            if (Time.frameCount > bornFrame + 1) Report();

            // Skip the whole effect where it cannot be seen.
            if (!Viscerae.NearCamera(mid, gateRange)) return;

            Body focus = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            float assimilation = VisceraeAssimilation.LightingDistortion(
                focus != null ? VisceraeAssimilation.Progress(focus) : 0f);

            // 0.86 plus a slow 0.14 wave and a faster 0.06 wave, ranging from 0.66 to 1.06 before
            // any distortion.
            float beamFactor = 0.86f + 0.14f * Mathf.Sin(Time.time * 0.55f + phase)
                                     + 0.06f * Mathf.Sin(Time.time * 1.9f + phase * 2f);
            // Same waves shifted by 0.7 radians, so the pool lags the shaft.
            float poolFactor = 0.86f + 0.14f * Mathf.Sin(Time.time * 0.55f + phase + 0.7f)
                                     + 0.06f * Mathf.Sin(Time.time * 1.9f + phase * 2f + 0.7f);

            // Gate on progress, not on stage.
            if (assimilation > 0f)
            {
                // Adds faster waves of up to 0.5 times the distortion; at a distortion of 1 the
                // factor spans 0.16 to 1.56.
                beamFactor += assimilation * (0.30f * Mathf.Sin(Time.time * 4.2f + phase * 1.7f)
                                           + 0.20f * Mathf.Sin(Time.time * 7.1f + phase * 3.1f));
                poolFactor += assimilation * (0.30f * Mathf.Sin(Time.time * 4.2f + phase * 1.7f + 0.9f)
                                           + 0.20f * Mathf.Sin(Time.time * 7.1f + phase * 3.1f + 0.9f));
            }

            // Null checks skip a light that was destroyed elsewhere.
            if (beam != null) beam.intensity = beamIntensity * beamFactor;
            if (pool != null) pool.intensity = poolIntensity * poolFactor;
        }
    }
}
