/*
 * A Harmony postfix runs after each Item.HandleDecay call and slowly raises the condition of a
 * fixed set of raw Viscerae materials, up to 1, on the Viscerae layer once the player's
 * assimilation reaches 25. LogPatchStatus reports how many postfixes that method carries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    // Regeneration of organics
    [HarmonyPatch(typeof(Item), "HandleDecay")]
    internal static class VisceraeMaterialRegen
    {
        /// <summary>
        /// Matched against Item.id with the default string comparer, so ids must match exactly,
        /// case included.
        /// </summary>
        private static readonly HashSet<string> RawMaterials = new HashSet<string>
        {
            "viscerachunk", "viscerameat", "bloodtendril", "thoxithornfang", "bloodstone", "bloodgum", "vitreouseye",
        };

        private const float RegenSeconds = 300f;
        private const float RegenPerSecond = 0.0022333332f;

        private const float GroundProximityRange = 15f;

        private static void Postfix(Item __instance)
        {
            if (!Viscerae.IsLayer(WorldGeneration.world))
            {
                return;
            }
            // Only these
            if (!RawMaterials.Contains(__instance.id))
            {
                return;
            }
            // Full?
            if (__instance.condition >= 1f)
            {
                return;
            }
            // Gated on assimilation
            Body player = PlayerCamera.main?.body;
            // A missing player counts as zero progress, so nothing regrows without one.
            if ((player != null ? VisceraeAssimilation.Progress(player) : 0f) < 25f)
            {
                return;
            }
            // Loose items heal only near the player; items inside a container always heal
            if (__instance.transform.parent == null)
            {
                if (player == null)
                {
                    return;
                }
                // Measured in world units between the item and the player body; 15 or closer
                // passes.
                if (Vector2.Distance(__instance.transform.position, player.transform.position) > GroundProximityRange)
                {
                    return;
                }
            }
            // The gain scales with the frame's deltaTime, so if this runs every frame, 100 seconds
            // restore about 0.22 condition.
            __instance.condition += RegenPerSecond * Time.deltaTime;
            if (__instance.condition > 1f)
            {
                __instance.condition = 1f;
            }
        }

        internal static void LogPatchStatus()
        {
            HarmonyLib.Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Item), "HandleDecay"));
            // Zero when the method has no patches, because GetPatchInfo then returns null.
            int postfixes = info?.Postfixes?.Count ?? 0;
            Plugin.Logger.LogInfo($"Material regrowth: {postfixes} postfix(es) on Item.HandleDecay.");
        }
    }
}
