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

        /// <summary>
        /// Only the first stack entry decides the liquid. It is read before the call, because a
        /// dose that empties the container removes that entry.
        /// </summary>
        private static string FirstLiquid(WaterContainerItem container)
        {
            if (container?.stack == null || container.stack.Count == 0)
            {
                return null;
            }
            return container.stack[0].liquidId;
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Drink))]
        [HarmonyPrefix]
        private static void DrinkPrefix(WaterContainerItem __instance, out string __state)
        {
            __state = FirstLiquid(__instance);
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Drink))]
        [HarmonyPostfix]
        private static void DrinkPostfix(Body body, float amount, string __state)
        {
            if (__state == "antibiotics")
            {
                ReduceParasites(body, amount);
            }
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject))]
        [HarmonyPrefix]
        private static void InjectPrefix(WaterContainerItem __instance, out string __state)
        {
            __state = FirstLiquid(__instance);
        }

        [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject))]
        [HarmonyPostfix]
        private static void InjectPostfix(Limb limb, float amount, string __state)
        {
            // These two liquids count only when injected, and antibiotics only when drunk.
            if (limb?.body != null && (__state == "ceftriaxone" || __state == "antiserum"))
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
