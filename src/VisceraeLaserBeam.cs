using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NewDescents
{
    // One beam drawn as a glowing core lying along a line of END-TO-END quads
    internal sealed class VisceraeLaserBeam
    {
        /// <summary>
        /// Built on first use and shared by every beam. DontSave keeps the texture out of saved
        /// scenes.
        /// </summary>
        private static Sprite fade;
        private static Sprite FadeSprite
        {
            get
            {
                if (fade != null)
                {
                    return fade;
                }
                Texture2D texture = new Texture2D(48, 48, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave,
                };
                // Alpha falls from 1 at x=0 to 0 at x=47 in every row, so a quad stretched along a
                // beam fades out towards its far end.
                for (int x = 0; x < 48; x++)
                {
                    for (int y = 0; y < 48; y++)
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, 1f - x / 47f));
                }
                texture.Apply();
                // The pivot sits on the left edge at mid-height, so a quad grows forward from its
                // position. At 48 pixels per unit the sprite is one world unit long and high, so
                // localScale.x is the drawn length and localScale.y the thickness, as with the pixel.
                fade = Sprite.Create(texture, new Rect(0f, 0f, 48f, 48f), new Vector2(0f, 0.5f), 48f);
                return fade;
            }
        }

        private static readonly Color Core = Color.Lerp(VisceraeLaserTrap.GlowColor, Color.white, 0.35f);

        internal const float DrawRange = 70f;

        private const float CoreThickness = 0.25f;   // world units (a full block is 2)
        private const float HaloThickness = 0.625f;
        private const float CoreAlpha = 1f;
        private const float HaloAlpha = 0.5f;

        // Quads per beam. The chain lies along a straight line, so this is a pure quality dial
        private const int MaxQuads = 12;

        private readonly SpriteRenderer[] quads = new SpriteRenderer[MaxQuads];
        private Light2D impact;
        private int used;

        /// <summary>
        /// points is a polyline of count entries. With fewer than two, nothing is drawn, but
        /// leftover quads are still hidden and the impact light is still updated.
        /// </summary>
        internal void Draw(Vector2[] points, int count, bool faded, Vector2 terminus, bool lit)
        {
            used = 0;
            float beamLength = 0f;
            for (int i = 1; i < count; i++)
            {
                beamLength += Vector2.Distance(points[i - 1], points[i]);
            }
            // When faded, the last 40 units use the fade sprite. A 100-unit beam gets a 60-unit
            // solid core and 40 units of fade; a beam under 40 units is all fade.
            float coreLength = faded ? Mathf.Max(0f, beamLength - VisceraeLaserTrap.TaperLength) : beamLength;
            float travelled = 0f;
            for (int leg = 1; leg < count; leg++)
            {
                Vector2 from = points[leg - 1];
                Vector2 delta = points[leg] - from;
                float legLength = delta.magnitude;
                // A near-zero leg has no usable direction to divide out, so it is skipped.
                if (legLength < 0.001f)
                {
                    continue;
                }
                Vector2 dir = delta / legLength;
                // With a 60-unit core over two 50-unit legs, the first leg is all core. The second
                // gets 10 units of core, then 40 of fade.
                float coreHere = Mathf.Clamp(coreLength - travelled, 0f, legLength);
                if (coreHere > 0.01f)
                {
                    Emit(from, dir, coreHere, fading: false);
                }
                float fadeHere = legLength - coreHere;
                if (faded && fadeHere > 0.01f)
                {
                    Emit(from + dir * coreHere, dir, fadeHere, fading: true);
                }
                travelled += legLength;
            }
            // used now counts only the quads claimed this frame, so Release hides just those left
            // over from a longer earlier frame.
            Release();
            Impact(terminus, lit);
        }

        // Hide everything without deallocating
        internal void Off()
        {
            Release();
            Impact(default(Vector2), false);
        }

        private void Release()
        {
            // Starts at used so quads claimed this frame stay visible.
            for (int i = used; i < quads.Length; i++)
            {
                if (quads[i] != null)
                {
                    quads[i].enabled = false;
                }
            }
            used = 0;
        }

        // One continuous quad, not one per sample. The fade end reads as faded through the texture instead.
        private void Emit(Vector2 from, Vector2 dir, float length, bool fading)
        {
            if (!Visible(from, dir, length))
            {
                return;
            }
            // Flicker stays within 0.85 to 1. Seeding by position keeps nearby beams from pulsing
            // in step.
            float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 9f, from.x * 0.21f + from.y * 0.17f);
            Color glow = VisceraeLaserTrap.GlowColor;
            // The halo always takes the fade sprite. Each Emit claims two quads, so 12 quads cover
            // six pieces, and later pieces get no quad.
            Place(from, dir, length, HaloThickness, fading: true, new Color(glow.r, glow.g, glow.b, HaloAlpha * flicker));
            Place(from, dir, length, CoreThickness, fading, new Color(Core.r, Core.g, Core.b, CoreAlpha));
        }

        private void Impact(Vector2 at, bool lit)
        {
            // The light shows only when lit, when effects quality is not Low, and when the
            // terminus is within DrawRange of the camera.
            bool showLight = lit && EffectsQuality.Current != EffectsQuality.Level.Low && Viscerae.NearCamera(at, DrawRange);

            if (!showLight)
            {
                if (impact != null && impact.enabled)
                {
                    impact.enabled = false;
                }
                return;
            }

            if (impact == null)
            {
                impact = CreateImpactLight();
            }
            if (impact == null)
            {
                return;
            }

            impact.transform.position = new Vector3(at.x, at.y, -0.02f);
            if (!impact.enabled)
            {
                impact.enabled = true;
            }

            float flicker = 2.6f + 0.6f * Mathf.PerlinNoise(Time.time * 12f, (at.x + at.y) * 0.31f);
            if (impact.intensity != flicker)
            {
                impact.intensity = flicker;
            }
        }

        private static Light2D CreateImpactLight()
        {
            GameObject go = new GameObject("Old Machine Impact");
            Light2D light = go.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;
            light.color = VisceraeLaserTrap.GlowColor;
            light.pointLightInnerRadius = 1.5f;
            light.pointLightOuterRadius = VisceraeLaserTrap.ImpactGlowRadius;
            light.falloffIntensity = 0.55f;
            light.blendStyleIndex = 0;
            light.shadowsEnabled = false;
            VisceraeVisuals.ApplyLightSortingLayers(light);
            return light;
        }

        // Distance from the camera to the segment's nearest point, squared rather than rooted. A long beam has few segments, so the comparison is cheap and exact rather than sampled
        private static bool Visible(Vector2 from, Vector2 dir, float length)
        {
            PlayerCamera camera = PlayerCamera.main;
            if (camera == null)
            {
                // With no camera to measure from, every piece counts as visible.
                return true;
            }
            Vector2 toPlayer = (Vector2)camera.transform.position - from;
            float along = Mathf.Clamp(Vector2.Dot(toPlayer, dir), 0f, length);
            // The camera offset is projected onto the segment and clamped to its ends. A camera
            // past the far end is therefore measured from the endpoint.
            return (toPlayer - dir * along).sqrMagnitude <= DrawRange * DrawRange;
        }

        private void Place(Vector2 from, Vector2 dir, float length, float thickness, bool fading, Color color)
        {
            SpriteRenderer quad = Next();
            if (quad == null)
            {
                return;
            }
            quad.sprite = fading ? FadeSprite : VisceraeThornSlinger.Pixel;
            quad.color = color;
            quad.transform.position = from;
            quad.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            quad.transform.localScale = new Vector3(length, thickness, 1f);
        }

        private SpriteRenderer Next()
        {
            // Past MaxQuads, Place gets null and draws nothing.
            if (used >= MaxQuads)
            {
                return null;
            }
            SpriteRenderer quad = quads[used];
            if (quad == null)
            {
                quad = new GameObject("Viscerae Laser Beam").AddComponent<SpriteRenderer>();
                VisceraeThornSlinger.ApplyShotSorting(quad);
                quads[used] = quad;
            }
            quad.enabled = true;
            return quads[used++];
        }

        /// <summary>
        /// Unlike Off, this frees the quads and the light instead of hiding them.
        /// </summary>
        internal void Destroy()
        {
            for (int i = 0; i < quads.Length; i++)
            {
                if (quads[i] != null)
                {
                    Object.Destroy(quads[i].gameObject);
                }
            }
            if (impact != null)
            {
                Object.Destroy(impact.gameObject);
            }
        }
    }
}
