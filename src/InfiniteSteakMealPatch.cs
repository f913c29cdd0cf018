/*
 * After a body eats, clears LastWasSteak on its InfiniteSteakStatus, but only for the camera's own
 * body on a client or for bodies IsLocalOrRemotePlayer accepts on the server.
 */
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// Clears the steak flag of a player's status after that player eats.
    /// </summary>
    [HarmonyPatch]
    internal static class InfiniteSteakMealPatch
    {
        /// <summary>
        /// Harmony patches whatever method BodyEat.Method returns, so Forgets runs after it.
        /// </summary>
        private static MethodBase TargetMethod() => BodyEat.Method;

        [HarmonyPostfix]
        private static void Forgets(Body __instance)
        {
            // On a client, only the body followed by PlayerCamera.main is reset; with no main
            // camera, nothing is.
            if (!MultiplayerApi.IsServer)
            {
                Body local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (__instance == null || __instance != local)
                    return;
            }
            else if (__instance == null || !VisceraeMultiplayerHelpers.IsLocalOrRemotePlayer(__instance))
                return;

            __instance.GetStatus<InfiniteSteakStatus>().LastWasSteak = false;
        }
    }
}
