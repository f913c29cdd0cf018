using CUCoreLib.Helpers;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// Drinking antibiotics, or injecting ceftriaxone or antiserum, clears viscerae parasites:
    /// 15 for every 100 ml taken.
    /// </summary>
    [HarmonyPatch]
    internal static class ParasiteReductionPatches
    {
        private const float ReductionPer100Ml = 15f;

        private static void ReduceParasites(Body body, float amount)
        {
            if (body == null)
            {
                return;
            }
            VisceraeParasiteStatus status = body.GetStatus<VisceraeParasiteStatus>();
            // amount is in millilitres: 200 ml removes 30, and the total never drops below zero.
            status.Amount = Mathf.Max(0f, status.Amount - amount * (ReductionPer100Ml / 100f));
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Drink))]
        [HarmonyPostfix]
        private static void DrinkPostfix(WaterContainerItem __instance, Body body, float amount)
        {
            if (__instance?.stack == null || body == null || __instance.stack.Count == 0)
            {
                return;
            }
            // Only the first stack entry decides the liquid.
            if (__instance.stack[0].liquidId == "antibiotics")
            {
                ReduceParasites(body, amount);
            }
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject))]
        [HarmonyPostfix]
        private static void InjectPostfix(WaterContainerItem __instance, Limb limb, float amount)
        {
            if (__instance?.stack == null || limb?.body == null || __instance.stack.Count == 0)
            {
                return;
            }
            string liquid = __instance.stack[0].liquidId;
            // These two liquids count only when injected, and antibiotics only when drunk.
            if (liquid == "ceftriaxone" || liquid == "antiserum")
            {
                ReduceParasites(limb.body, amount);
            }
        }

        /// <summary>
        /// Reports this plug-in's patches on both patched methods.
        /// </summary>
        internal static void LogPatchStatus()
        {
            Patches.LogStatus(AccessTools.Method(typeof(WaterContainerItem), nameof(WaterContainerItem.Drink)));
            Patches.LogStatus(AccessTools.Method(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject)));
        }
    }
}
