/*
 * Gives the two custom floors their own banners in QoL Unknown's save slots, without a
 * compile-time reference to that mod. Install runs only when the mod is loaded, finds
 * RegisterLayerArt and BuildBaseMetadata by name, registers one sprite per biome and adds a
 * postfix to the metadata build. The postfix writes the matching key into the built metadata's
 * BiomeIndex, so ArtKey must give the same number at registration and at stamping for a slot to
 * find its art.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace NewDescents
{
    // QoL Unknown's save slots draw a banner keyed by BiomeIndex. Register both custom floors with
    // their own art, and stamp the index after its build.
    internal static class QoLSaveArt
    {
        private const string QoLUnknownGuid = "org.bepinex.plugins.qol_unknown";
        private const string RegisterArt = "QoL_Unknown.Plugin:RegisterLayerArt";
        private const string BuildMetadata = "QoL_Unknown.MultiplayerSaveBundle:BuildBaseMetadata";
        private const string ToxicBanner = "images.ToxicCaverns.savebanner.png";
        private const string VisceraeBanner = "images.Viscerae.savebanner.png";
        /// <summary>
        /// If CustomDepth returns 7, the key is 7 in the demo and 1007 outside it.
        /// </summary>
        private const int FullGameKeyBase = 1000;

        // Outside the demo the keys sit in a block above the custom-depth range.
        private static int ArtKey(LayerRouting.Biome biome)
        {
            return LayerRouting.Demo
                ? LayerRouting.CustomDepth(biome)
                : FullGameKeyBase + LayerRouting.CustomDepth(biome);
        }

        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(QoLUnknownGuid)) return;
            try
            {
                var register = AccessTools.Method(RegisterArt);
                var build = AccessTools.Method(BuildMetadata);
                // Both methods must resolve, so no art is registered unless the stamping postfix
                // can be installed too.
                if (register == null || build == null)
                {
                    Plugin.Logger.LogWarning("QoL Unknown has no layer-art seam; save slots keep its own banners.");
                    return;
                }
                Register(register, LayerRouting.Biome.Toxic, ToxicBanner);
                Register(register, LayerRouting.Biome.Viscerae, VisceraeBanner);
                harmony.Patch(build, postfix: new HarmonyMethod(
                    typeof(QoLSaveArt), nameof(StampBiomePostfix)));
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException thrown through
                // register.Invoke, so the message logged is the inner one.
                Plugin.Logger.LogWarning("QoL save-slot art not installed: " + ex.GetBaseException().Message);
            }
        }

        private static void Register(MethodInfo register, LayerRouting.Biome biome, string resource)
        {
            // Loaded from this assembly's embedded resources; a missing banner skips that one
            // biome and leaves the other unaffected.
            var art = CUCoreLib.Helpers.AssetLoader.LoadUISprite(resource,
                typeof(QoLSaveArt).Assembly);
            if (art == null)
            {
                Plugin.Logger.LogWarning($"QoL save-slot banner missing at {resource}.");
                return;
            }
            register.Invoke(null, new object[] { ArtKey(biome), art, null });
        }

        /// <summary>
        /// Toxic is tested before Viscerae; on a vanilla floor, or with no world or no result,
        /// QoL's own BiomeIndex is left as built.
        /// </summary>
        private static void StampBiomePostfix(object __result)
        {
            var world = WorldGeneration.world;
            if (__result == null || world == null) return;
            var biome = LayerRouting.Is(world, LayerRouting.Biome.Toxic) ? LayerRouting.Biome.Toxic
                : LayerRouting.Is(world, LayerRouting.Biome.Viscerae) ? LayerRouting.Biome.Viscerae
                : LayerRouting.Biome.Vanilla;
            if (biome == LayerRouting.Biome.Vanilla) return;
            // The field is set by name through Traverse, so the metadata type is never referenced
            // directly.
            HarmonyLib.Traverse.Create(__result).Field("BiomeIndex").SetValue(ArtKey(biome));
        }
    }
}
