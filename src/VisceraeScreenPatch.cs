/*
 * Harmony postfix that runs Viscerae's screen darkness on the camera after each
 * PlayerCamera.HandleScreenShaders call.
 */
using HarmonyLib;

namespace NewDescents
{
    [HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
    internal static class VisceraeScreenPatch
    {
        [HarmonyPostfix]
        private static void Apply(PlayerCamera __instance)
        {
            Viscerae.ApplyScreenDarkness(__instance);
        }
    }
}
