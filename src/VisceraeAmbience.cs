using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents;

// The viscerae's music. It grows while the viscerae grows: nothing at
// all until a quarter is reached, then louder and louder up to the cap.
//
// It plays on its own child of the world grid, made once per world and
// removed again on request. A clip that fails to load plays nothing.
internal static class VisceraeAmbience
{
    internal const float MaxVolume = 0.84f;

    /// <summary>
    /// Progress runs 0 to 100. At 25 or below the track is silent, then the volume rises in a
    /// straight line to MaxVolume at 100. For example, 62.5 gives t = 0.5 and a volume of 0.42.
    /// Values above 100 clamp to MaxVolume.
    /// </summary>
    internal static float VolumeAt(float progress)
    {
        if (progress <= 25f) return 0f;
        var t = (progress - 25f) / 75f;
        return MaxVolume * Mathf.Clamp01(t);
    }

    private const string RootName = "Viscerae Ambience";
    private const string ClipKey = "assets.atropusambiance3.ogg";

    private static GameObject root;

    // No WorldGeneration: no music and no cost.
    internal static void Ensure(WorldGeneration world)
    {
        // Only one root exists at a time. A later world does nothing here until Remove clears the
        // field.
        if (world?.worldGrid == null || root != null) return;
        root = new GameObject(RootName);
        root.transform.SetParent(world.worldGrid.transform, false);
        root.AddComponent<Song>();
    }

    internal static void Remove()
    {
        if (root != null)
            UnityEngine.Object.Destroy(root);
        root = null;
    }

    private sealed class Song : MonoBehaviour
    {
        private AudioSource source;

        private void Start()
        {
            var clip = AssetLoader.LoadEmbeddedAudio(ClipKey, typeof(Plugin).Assembly);
            if (clip == null) return;

            source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            // 2D: heard the same wherever it is.
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.volume = 0f;
            // The world's own mixer group, when there is a world.
            if (WorldGeneration.world != null)
                source.outputAudioMixerGroup = WorldGeneration.world.soundMixerGroup;

            source.Play();
        }

        private void Update()
        {
            // A clip that failed to load leaves source null, so the track is never touched.
            if (source == null) return;
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            var progress = VisceraeAssimilation.Progress(body);
            source.volume = VolumeAt(progress);
            // A slight pitch sway, stronger as the distortion grows.
            var distortion = VisceraeAssimilation.AudioDistortion(progress);
            if (distortion > 0f)
            {
                // At full distortion the pitch stays within 0.992 to 1.008, on a sine of 3 radians
                // per second.
                var sway = Mathf.Sin(Time.time * 3f) * distortion * 0.008f;
                var target = 1f + sway;
                // Skips writing the pitch when it would not change.
                if (!Mathf.Approximately(source.pitch, target)) source.pitch = target;
            }
            else if (!Mathf.Approximately(source.pitch, 1f))
            {
                source.pitch = 1f;
            }
        }
    }
}
