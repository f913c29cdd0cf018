/*
 * Gives registered custom liquids the look of the game's magma. UseMagmaArt records each liquid
 * with its tile info and texture. The prefix on FluidManager.Start copies the magma prefab's
 * material, paints the texture into the copy and points the tile info at the magma prefab. Apply
 * then finds each liquid's live particle system by its world byte, swaps in the copied material
 * and reshapes the particles into flat one-cell tiles. Apply runs once after Start and again after
 * every RenderFluids call, so UseMagmaArt must run before Start for a liquid to get a material.
 */
using System.Collections.Generic;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents;

/// Draws custom liquids with the game's magma shader and an embedded texture,
/// translucent over the world behind them.
internal static class LiquidVisuals
{
    /// <summary>
    /// Matched against the shader name of each liquid prefab's material; the first prefab drawn
    /// with it is the one copied.
    /// </summary>
    const string MagmaShaderName = "Shader Graphs/MagmaShader";
    /// <summary>
    /// Alpha of the tile tint set by UseMagmaArt; the colour channels stay at one.
    /// </summary>
    const float Opacity = 0.7f;
    /// The width of a drawn cell, in world units.
    const float SurfaceWidth = 1f;
    /// The minimum particle capacity of a liquid's render system.
    const int RenderWindowCells = 16384;
    /// <summary>
    /// Property IDs are looked up once; the names must match the magma shader's texture properties
    /// exactly as spelled.
    /// </summary>
    static readonly int ColourMap = Shader.PropertyToID("_MagmaTex");
    static readonly int EmissiveMap = Shader.PropertyToID("_EmmisTex");
    /// <summary>
    /// The private list of live particle systems on FluidManager, read by reflection in Live; if
    /// the field is not found, Live returns null and Apply works with no systems.
    /// </summary>
    static readonly FieldInfo LiveParticles = AccessTools.Field(typeof(FluidManager), "liquidParticles");

    /// <summary>
    /// Per-liquid state: created by UseMagmaArt, given its Material in the Start prefix, then
    /// rebound and reused by Apply on every pass.
    /// </summary>
    sealed class Look
    {
        internal string LiquidId;
        internal CustomLiquidTileInfo Info;
        internal string TextureResource;
        internal Material Material;
        /// <summary>
        /// WorldByte means something only while HasByte is true; Apply reads the live system at
        /// index WorldByte - 1.
        /// </summary>
        internal byte WorldByte;
        internal bool HasByte;
        /// <summary>
        /// Reused across calls to Fit and only ever grown, so reshaping particles each frame does
        /// not allocate a new array.
        /// </summary>
        internal ParticleSystem.Particle[] Buffer;
    }

    /// <summary>
    /// Keyed by liquid id; registering the same id again replaces its earlier look.
    /// </summary>
    static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>();

    /// Notes on renderers that were missing or repointed.
    static readonly List<string> Notes = new List<string>();

    /// <summary>
    /// Switches the tile info to surface tiles with a white tint at 70% opacity and records the
    /// look; its material stays null until the Start prefix builds it.
    /// </summary>
    internal static void UseMagmaArt(string liquidId, CustomLiquidTileInfo info, string textureResource)
    {
        info.VisualMode = LiquidTileVisualMode.SurfaceTile;
        info.Tint = new Color(1f, 1f, 1f, Opacity);
        Looks[liquidId] = new Look
        {
            LiquidId = liquidId,
            Info = info,
            TextureResource = textureResource,
        };
    }

    /// <summary>
    /// Passes the Start and RenderFluids methods to Patches.LogStatus, each only if it is found.
    /// </summary>
    internal static void LogPatchStatus()
    {
        MethodInfo start = AccessTools.Method(typeof(FluidManager), "Start");
        if (start != null)
        {
            Patches.LogStatus(start);
        }

        MethodInfo render = AccessTools.Method(typeof(FluidManager), "RenderFluids");
        if (render != null)
        {
            Patches.LogStatus(render);
        }
    }

    static List<ParticleSystem> Live(FluidManager manager) {
        if (manager == null || LiveParticles == null)
        {
            return null;
        }

        return LiveParticles.GetValue(manager) as List<ParticleSystem>;
    }

    /// <summary>
    /// Returns how many renderers were repointed. firstPass only decides whether a missing renderer
    /// is noted, so the per-frame passes add no such note.
    /// </summary>
    static int Apply(List<ParticleSystem> particles, bool firstPass) {
        int repointed = 0;
        foreach (Look look in Looks.Values)
        {
            if (look.Material == null)
            {
                continue;
            }

            // A liquid is rebound when its byte has not resolved yet or the registry now maps that
            // byte to a different id.
            if (!look.HasByte || !StillOurs(look))
            {
                Rebind(look);
            }

            if (!look.HasByte)
            {
                continue;
            }

            // World bytes are one-based: byte 5 selects particles[4], and byte 0 gives index -1,
            // which finds no system.
            int index = look.WorldByte - 1;
            ParticleSystem system = particles != null && index >= 0 && index < particles.Count
                ? particles[index]
                : null;
            ParticleSystemRenderer renderer = system != null ? system.GetComponent<ParticleSystemRenderer>() : null;

            if (renderer == null)
            {
                if (firstPass)
                {
                    Notes.Add(look.LiquidId + " byte " + look.WorldByte + " has no renderer among "
                        + (particles != null ? particles.Count : 0) + " live systems");
                }

                continue;
            }

            ParticleSystem.MainModule main = system.main;
            // The capacity is only raised: a system that already allows more than 16384 particles
            // keeps its limit.
            if (main.maxParticles < RenderWindowCells)
            {
                main.maxParticles = RenderWindowCells;
            }

            Fit(system, look);
            // Compared by reference; a renderer already drawing the look's material is left alone
            // and not counted.
            if (renderer.sharedMaterial != look.Material)
            {
                Notes.Add(look.LiquidId + " byte " + look.WorldByte + " drew "
                    + Describe(renderer.sharedMaterial) + " -> " + Describe(look.Material));
                renderer.sharedMaterial = look.Material;
                repointed += 1;
            }
        }

        return repointed;
    }

    static bool StillOurs(Look look) {
        return LiquidTileRegistry.TryGetTileId(look.WorldByte, out string id) && id == look.LiquidId;
    }

    /// Looks up the liquid's world byte again; one that has not resolved yet is retried later.
    static void Rebind(Look look) {
        look.HasByte = LiquidTileRegistry.TryGetWorldByte(look.LiquidId, out byte worldByte);
        // A zero byte counts as unresolved even when the lookup succeeds, so HasByte stays false
        // and the next Apply tries again.
        if (worldByte == 0)
        {
            look.HasByte = false;
        }

        look.WorldByte = worldByte;
    }

    /// Every particle is drawn one cell wide, no taller than one cell, and unrotated.
    static void Fit(ParticleSystem system, Look look) {
        int count = system.particleCount;
        if (count == 0)
        {
            return;
        }

        if (look.Buffer == null || look.Buffer.Length < count)
        {
            look.Buffer = new ParticleSystem.Particle[count];
        }

        int read = system.GetParticles(look.Buffer);
        bool changed = false;
        for (int i = 0; i < read; i++)
        {
            ParticleSystem.Particle particle = look.Buffer[i];
            Vector3 size = particle.startSize3D;
            // For example, a particle sized (1.4, 2, 1) with rotation 30 becomes (1, 1, 1) with
            // rotation 0. A particle already one cell wide, at most one cell tall and unrotated is
            // left as it is.
            if (Mathf.Approximately(size.x, SurfaceWidth) && size.y <= SurfaceWidth && particle.rotation == 0f)
            {
                continue;
            }

            particle.startSize3D = new Vector3(SurfaceWidth, Mathf.Min(size.y, SurfaceWidth), size.z);
            particle.rotation = 0f;
            look.Buffer[i] = particle;
            changed = true;
        }

        if (changed)
        {
            // Only the particles that were read are written back, and only when one of them
            // changed.
            system.SetParticles(look.Buffer, read);
        }
    }

    /// Finds the liquid prefab drawn with the magma shader, and its index.
    static bool TryFindMagma(FluidManager manager, out Material shared, out int index) {
        shared = null;
        index = -1;
        List<GameObject> prefabs = manager.LiquidParticlePrefabs;
        if (prefabs == null)
        {
            return false;
        }

        for (int i = 0; i < prefabs.Count; i++)
        {
            GameObject prefab = prefabs[i];
            ParticleSystemRenderer renderer = prefab != null ? prefab.GetComponent<ParticleSystemRenderer>() : null;
            Material material = renderer != null ? renderer.sharedMaterial : null;
            if (material == null || material.shader.name != MagmaShaderName)
            {
                continue;
            }

            shared = material;
            index = i;
            return true;
        }

        return false;
    }

    static Material Paint(Material magmaShared, Look look) {
        // The new material copies the magma one, so the shared magma material keeps its own
        // textures.
        Material material = new Material(magmaShared);
        Sprite sprite = AssetLoader.LoadEmbeddedSprite(look.TextureResource, 8f, null);
        Texture2D texture = sprite != null ? sprite.texture : null;
        // Without the texture the copy is still returned, so the liquid draws with the magma's own
        // textures.
        if (texture == null)
        {
            return material;
        }

        // Wrap both ways: the tiling is the texture repeating.
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Bilinear;
        material.SetTexture(ColourMap, texture);
        // The copied emission map is replaced with plain black.
        material.SetTexture(EmissiveMap, Texture2D.blackTexture);
        return material;
    }

    /// <summary>
    /// Builds the text for Notes from the material's name, its shader and both texture names, or
    /// gives "nothing" for a missing material.
    /// </summary>
    static string Describe(Material material) {
        if (material == null)
        {
            return "nothing";
        }

        return material.name + " [" + material.shader.name
            + "] _MagmaTex=" + Name(material, ColourMap)
            + " _EmmisTex=" + Name(material, EmissiveMap);
    }

    static string Name(Material material, int property) {
        if (material == null || !material.HasProperty(property))
        {
            return "unset";
        }

        return material.GetTexture(property) is Texture2D texture && texture != null ? texture.name : "unset";
    }

    /// Builds the materials while the liquids are being registered, so the manager
    /// picks them up as it builds, then repoints the live renderers afterwards.
    [HarmonyPatch(typeof(FluidManager), "Start")]
    internal static class StartPatch
    {
        /// <summary>
        /// Returns early when no prefab uses the magma shader; the looks then keep null materials
        /// and Apply skips them.
        /// </summary>
        [HarmonyPrefix]
        static void BuildMaterials(FluidManager __instance) {
            if (__instance == null)
            {
                return;
            }

            if (!TryFindMagma(__instance, out Material magmaShared, out int magmaIndex))
            {
                return;
            }

            foreach (Look look in Looks.Values)
            {
                // Stores the magma prefab's index plus one, the same one-based form Apply uses for
                // world bytes.
                look.Info.ExistingVisualLiquidByte = (byte)(magmaIndex + 1);
                // Each look's material is built only once, and a later Start reuses it.
                if (look.Material == null)
                {
                    look.Material = Paint(magmaShared, look);
                }

                if (look.Material != null)
                {
                    look.Info.VisualMaterial = look.Material;
                }

                // This is the first lookup of the world byte; Apply checks it again with StillOurs
                // before each use.
                look.HasByte = LiquidTileRegistry.TryGetWorldByte(look.LiquidId, out look.WorldByte);
            }
        }

        /// <summary>
        /// Runs ahead of other postfixes on Start, and the first-pass notes are cleared straight
        /// after.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void ForceVisuals(FluidManager __instance) {
            Apply(Live(__instance), true);
            Notes.Clear();
        }
    }

    /// The renderers are repointed again each time the fluids are rendered.
    [HarmonyPatch(typeof(FluidManager), "RenderFluids")]
    internal static class RenderPatch
    {
        /// <summary>
        /// After every RenderFluids call, the materials are repointed and the particles reshaped
        /// again, this time without noting missing renderers.
        /// </summary>
        [HarmonyPostfix]
        static void RepaintLate(FluidManager __instance) {
            Apply(Live(__instance), false);
            if (Notes.Count == 0)
            {
                return;
            }

            Notes.Clear();
        }
    }
}
