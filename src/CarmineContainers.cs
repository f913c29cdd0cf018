using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace NewDescents
{
    /// <summary>The carmine backpack: supplies carried in it decay slower</summary>
    internal static class CarmineContainers
    {
        /// <summary>How much of its decay an item in the backpack keeps - half</summary>
        internal const float BackpackDecayScale = 0.5f;

        internal static void LogPatchStatus()
        {
            MethodInfo method = AccessTools.Method(typeof(Item), "HandleDecay");
            HarmonyLib.Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
            bool applied = info != null && info.Prefixes.Any(patch => patch.PatchMethod.DeclaringType == typeof(CarmineBackpackDecayPatch));

            if (applied)
                Plugin.Logger.LogInfo("Carmine containers: backpack decay patch on Item.HandleDecay applied.");
            else
                Plugin.Logger.LogWarning("Carmine containers: backpack decay patch on Item.HandleDecay missing.");
        }
    }

    /// <summary>Items in the backpack decay slower - their decay multiplier is scaled for the length of HandleDecay and put back after</summary>
    [HarmonyPatch(typeof(Item), "HandleDecay")]
    internal static class CarmineBackpackDecayPatch
    {
        private const float NotScaled = -1.0f;

        private static void Prefix(Item __instance, ref float __state)
        {
            __state = NotScaled;

            if (__instance == null || !InsideBackpack(__instance))
                return;

            __state = __instance.decayMultiplier;
            __instance.decayMultiplier = __instance.decayMultiplier * CarmineContainers.BackpackDecayScale;
        }

        private static void Postfix(Item __instance, ref float __state)
        {
            if (__instance == null || __state == NotScaled)
                return;

            __instance.decayMultiplier = __state;
        }

        private static bool InsideBackpack(Item item)
        {
            // only what sits directly in the backpack, as with the weaver
            Container container = item.ParentContainer();
            if (container == null)
                return false;

            Item holder = container.GetComponent<Item>();

            return holder != null && holder.id == CarmineSymbiosis.BackpackId;
        }
    }
}
