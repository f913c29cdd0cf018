using System;
using System.Reflection;
using CUCoreLib.Helpers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NewDescents
{
    /// <summary>
    /// Heartbeat clock for the viscerae: eight beats over the looping clip, each a linear
    /// rise followed by an exponential fall.
    /// </summary>
    internal static class VisceraeHeartbeat
    {
        /// <summary>
        /// Onsets fall at 0.522 + k × 1.4861, so the eighth lands at about 10.92 s, inside the
        /// 11.755 s clip. Each rises over 0.221 s, then falls to about 0.37 after another 0.094 s.
        /// </summary>
        internal const float ClipSeconds = 11.755f;
        internal const int BeatCount = 8;
        internal const float FirstBeat = 0.522f;
        internal const float Period = 1.4861f;
        internal const float SecondOffset = 0.221f;
        internal const float SecondDecay = 0.094f;
        /// <summary>
        /// Pulse writes Envelope and Beat once per frame; the visuals only read them.
        /// </summary>
        internal static float Envelope;
        internal static int Beat;

        internal const string SettingId = "newdescents.viscerae.heartbeat";
        internal static bool Enabled = true;

        private const string RootName = "Viscerae Heartbeat";
        private const string ClipKey = "assets.heartbeat.ogg";

        private static GameObject root;

        /// <summary>
        /// Registers the option that mutes the heartbeat, labelled with the mod's own tag.
        /// </summary>
        internal static void RegisterSetting()
        {
            CUCoreLib.Registries.ModOptionsRegistry.Register(CUCoreLib.Data.ModOptionDefinition.Bool(
                SettingId,
                "Viscerae heartbeat " + Plugin.BrandTag,
                "...",
                Plugin.BrandTag,
                true,
                enabled => Enabled = enabled));
        }

        internal static void Ensure(WorldGeneration world)
        {
            // The root check keeps it to one heartbeat per world.
            if (world?.worldGrid == null || root != null)
            {
                return;
            }
            root = new GameObject(RootName);
            // As a child of the world grid it is destroyed along with it. root then compares equal
            // to null, so Ensure can build a new one.
            root.transform.SetParent(world.worldGrid.transform, false);
            root.AddComponent<Pulse>();
        }

        internal static void Remove()
        {
            if (root != null) { Object.Destroy(root); }
            // Zeroing these lets the visuals settle at rest.
            root = null;
            Envelope = 0f;
            Beat = 0;
        }

        /// <summary>0..1 beat swell at a clip time: the strongest of the eight beats there.</summary>
        internal static float EnvelopeAt(float clipTime)
        {
            float best = 0f;
            for (int beat = 0; beat < BeatCount; beat++)
            {
                // Each beat's exponential tail never quite reaches zero, so the strongest beat is
                // taken rather than a sum.
                best = Mathf.Max(best, CycleAt(clipTime, FirstBeat + beat * Period));
            }
            return best;
        }

        /// <summary>Which beat a clip time sits in (0-7), for picking its frame.</summary>
        internal static int BeatAt(float clipTime)
        {
            // Times before the first onset clamp to beat 0, and those after the last clamp to beat
            // 7.
            return Mathf.Clamp(Mathf.FloorToInt((clipTime - FirstBeat) / Period), 0, BeatCount - 1);
        }

        private static float CycleAt(float t, float onset)
        {
            float local = t - onset;
            if (local < 0f)
            {
                return 0f;
            }
            if (local < SecondOffset)
            {
                return local / SecondOffset;
            }
            // This meets the rise at 1 when local equals SecondOffset, so the curve has no jump.
            return Mathf.Exp(-(local - SecondOffset) / SecondDecay);
        }

        /// <summary>Drives every tiled corpse's squash, and plays the matching clip.</summary>
        private sealed class Pulse : MonoBehaviour
        {
            private AudioSource source;

            /// <summary>Loads the embedded clip and loops it on the world's sound mixer group.</summary>
            private void Start()
            {
                AudioClip clip = AssetLoader.LoadEmbeddedAudio(ClipKey, typeof(Plugin).Assembly);
                if (clip == null)
                {
                    return;
                }
                source = gameObject.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.dopplerLevel = 0f;
                source.volume = 0.6f;
                // The world's own SFX mixer group, so it follows the game's sound volume
                if (WorldGeneration.world != null)
                {
                    source.outputAudioMixerGroup = WorldGeneration.world.soundMixerGroup;
                }
                source.Play();
            }

            private void Update()
            {
                if (source != null && source.mute != !Enabled)
                {
                    source.mute = !Enabled;
                }
                // The local body's assimilation paces the beat and, further on, makes it waver.
                float progress = VisceraeAssimilation.Progress(
                    PlayerCamera.main != null ? PlayerCamera.main.body : null);
                float pace = VisceraeAssimilation.HeartbeatSpeedMultiplier(progress);
                if (source != null && !Mathf.Approximately(source.pitch, pace))
                {
                    source.pitch = pace;
                }
                float weight = VisceraeAssimilation.AudioDistortion(progress);
                if (source != null && weight > 0f)
                {
                    // The pitch wavers by ±weight/100; a weight of 10 gives ±0.1.
                    float wobble = Mathf.Sin(Time.time * 8f) * weight * (1f / 100f);
                    float distorted = pace + wobble;
                    if (!Mathf.Approximately(source.pitch, distorted))
                    {
                        source.pitch = distorted;
                    }
                }

                // The clip's own time while it plays, otherwise a free-running clock of its length.
                float clipTime = source != null && source.isPlaying
                    ? source.time
                    : Time.time % ClipSeconds;
                // A raised pitch advances source.time faster, so the visuals speed up along with
                // the audio.
                Envelope = EnvelopeAt(clipTime);
                Beat = BeatAt(clipTime);
            }

            private void OnDestroy()
            {
                Envelope = 0f;
                Beat = 0;
            }
        }
    }

    /// <summary>Squashes a tiled corpse with the clip, keeping its long axis whole.</summary>
    internal sealed class VisceraePulseSquish : MonoBehaviour
    {
        private const float Swell = 0.05f;
        private SpriteRenderer spriteRenderer;
        private Vector3 rest;
        private bool tall;
        private bool captured;
        /// <summary>
        /// Starting at -1 forces the first render to write a scale.
        /// </summary>
        private float writtenSwell = -1f;

        /// <summary>Applied just before the corpse renders, and only written when it moves.</summary>
        private void OnWillRenderObject()
        {
            // Capturing at first render takes the placed scale as rest.
            if (!captured)
            {
                Capture();
            }
            float swell = VisceraeHeartbeat.Envelope * Swell;
            if (swell == writtenSwell)
            {
                return;
            }
            writtenSwell = swell;
            // Only the short axis swells. A tall rest of (1, 2) at full envelope becomes (1.05,
            // 2).
            transform.localScale = tall
                ? new Vector3(rest.x * (1f + swell), rest.y, rest.z)
                : new Vector3(rest.x, rest.y * (1f + swell), rest.z);
        }

        private void Capture()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }
            rest = transform.localScale;
            // captured is set before the sprite check, so a missing sprite is not retried. tall
            // then stays false and y swells.
            captured = true;
            Sprite sprite = spriteRenderer != null ? spriteRenderer.sprite : null;
            if (sprite == null)
            {
                return;
            }
            // The absolute scale is used, so a flipped sprite still measures by its size.
            tall = sprite.bounds.size.y * Mathf.Abs(rest.y) > sprite.bounds.size.x * Mathf.Abs(rest.x);
        }
    }

}
