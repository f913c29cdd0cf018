using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    /// <summary>
    /// The two red symbiote items - a backpack and a pouch the body lives in rather than wears.
    /// 
    ///   While one is carried the body feeds it: damage the body takes lands on it as condition.
    ///   Once its condition is down at the floor it starves, and while starving it churns the body:
    ///   it tears at the limb holding it, drains blood and makes the body hungry, and blood regen is halved.
    /// </summary>
    internal static class CarmineSymbiosis
    {
        internal const string PouchId = "carminematerialpouch";
        internal const string BackpackId = "carminebackpack";

        /// <summary>How much condition one point of damage the body takes gives an item</summary>
        internal const float ConditionPerDamage = 0.0018f;

        /// <summary>Loss slower than this per second isn't counted as a hit</summary>
        internal const float ChurnPerSecond = 1.0f;

        /// <summary>The lowest an item's condition goes - down here it's starving, but it doesn't part from the body</summary>
        internal const float StarveFloor = 0.01f;

        /// <summary>How fast a limb's skin is being shredded, on a body being churned dry</summary>
        internal const float StarveSkinPerSecond = 0.4f;

        /// <summary>How fast a limb's muscle is coming apart</summary>
        internal const float StarveMusclePerSecond = 0.4f;

        /// <summary>Less loss than this in one update isn't the body taking a hit, and feeds nothing</summary>
        internal const float MinDamagePerFrame = 10f;

        /// <summary>Blood the body loses per second for each starving item - the symbiote is drinking it</summary>
        internal const float StarveBloodPerSecond = 0.12f;

        /// <summary>How much sooner the body gets hungry while starving - a multiple of how fast it always does</summary>
        internal const float StarveHungerMultiple = 1.0f;

        /// <summary>What a starving body's blood regeneration comes to - half what it ought</summary>
        internal const float StarveRegenMultiplier = 0.5f;

        /// <summary>
        /// Keys are held weakly, so an entry goes once its Body is garbage collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Body, Tracking> Tracked = new ConditionalWeakTable<Body, Tracking>();

        internal sealed class Tracking
        {
            public float InternalBleeding;
            public bool Starving;
            public float[] Skin = new float[0];
            public float[] Muscle = new float[0];
            public float[] Bleed = new float[0];
        }

        internal static bool IsCarmine(Item item)
        {
            return item != null && (item.id == PouchId || item.id == BackpackId);
        }

        /// <summary>Was this body starving at its last update - being churned, and regenerating at half</summary>
        internal static bool IsStarved(Body body)
        {
            if (body == null)
                return false;
            Tracking tracking;
            return Tracked.TryGetValue(body, out tracking) && tracking.Starving;
        }

        internal static Tracking For(Body body, Limb[] limbs)
        {
            Tracking tracking;
            if (!Tracked.TryGetValue(body, out tracking))
            {
                tracking = new Tracking();
                Tracked.Add(body, tracking);
            }

            // the body changing under it - chipped, rebuilt - throws the baseline away
            if (tracking.Skin.Length != limbs.Length)
            {
                // A fresh baseline is taken from current values, so the first update after it
                // reports no loss. A new Tracking starts with empty arrays and always comes
                // through here.
                tracking.Skin = new float[limbs.Length];
                tracking.Muscle = new float[limbs.Length];
                tracking.Bleed = new float[limbs.Length];
                for (int index = 0; index < limbs.Length; index++)
                {
                    // A null limb keeps a 0 baseline; Feed skips null limbs too.
                    if (limbs[index] == null)
                        continue;

                    tracking.Skin[index] = limbs[index].skinHealth;
                    tracking.Muscle[index] = limbs[index].muscleHealth;
                    tracking.Bleed[index] = limbs[index].bleedAmount;
                }

                tracking.InternalBleeding = body.internalBleeding;
            }

            return tracking;
        }

        /// <summary>
        /// Reports this plug-in's patches on both patched methods.
        /// </summary>
        internal static void LogPatchStatus()
        {
            System.Reflection.MethodInfo update = HarmonyLib.AccessTools.Method(typeof(Body), "HandleVariableUpdates");
            if (update != null)
                Patches.LogStatus(update);

            System.Reflection.MethodInfo regen = HarmonyLib.AccessTools.PropertyGetter(typeof(Body), "bloodRegenSpeed");
            if (regen != null)
                Patches.LogStatus(regen);
        }
    }

    /// <summary>
    /// The body feeds its carmine items - damage it takes lands on them as condition.
    /// 
    /// Runs after HandleVariableUpdates, so the whole update's damage is in by then. The change is read straight
    /// off each limb against the baseline kept from the last update.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Body), "HandleVariableUpdates")]
    internal static class CarmineSymbiosisUpdatePatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Feed(Body __instance)
        {
            // a client only feeds the body its camera follows; the server feeds every player's body
            if (!MultiplayerApi.IsServer)
            {
                Body followed = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (__instance == null || __instance != followed)
                    return;
            }
            else if (__instance == null || !VisceraeMultiplayerHelpers.IsLocalOrRemotePlayer(__instance))
                return;

            Limb[] limbs = __instance.limbs;
            if (limbs == null || limbs.Length == 0)
                return;

            CarmineSymbiosis.Tracking tracking = CarmineSymbiosis.For(__instance, limbs);

            // Clamped so that a negative delta can't flip the churn test.
            float seconds = Mathf.Max(0f, Time.deltaTime);
            // Scales with frame time: at 60 updates a second it is about 0.017, so only loss
            // faster than 1 per second on a single measure counts.
            float churn = CarmineSymbiosis.ChurnPerSecond * seconds;
            float damageTaken = 0f;

            for (int index = 0; index < limbs.Length; index++)
            {
                Limb limb = limbs[index];
                if (limb == null)
                    continue;

                float skinLost = tracking.Skin[index] - limb.skinHealth;
                float muscleLost = tracking.Muscle[index] - limb.muscleHealth;
                float bled = limb.bleedAmount - tracking.Bleed[index];

                // Skin and muscle count when they fall and bleeding when it rises, and each has to
                // beat churn on its own.
                damageTaken += skinLost > churn ? skinLost : 0f;
                damageTaken += muscleLost > churn ? muscleLost : 0f;
                damageTaken += bled > churn ? bled : 0f;

                // Baselines move every update whether or not the loss counted, so a loss is only
                // ever fed once.
                tracking.Skin[index] = limb.skinHealth;
                tracking.Muscle[index] = limb.muscleHealth;
                tracking.Bleed[index] = limb.bleedAmount;
            }

            // internal bleeding counts as well
            float internalLost = __instance.internalBleeding - tracking.InternalBleeding;
            damageTaken += internalLost > churn ? internalLost : 0f;
            tracking.InternalBleeding = __instance.internalBleeding;

            if (damageTaken < CarmineSymbiosis.MinDamagePerFrame) // a slow trickle of loss isn't the body taking a hit
                damageTaken = 0f;

            int starving = 0; // carmine items on the body that are starving

            for (int index = 0; index < limbs.Length; index++)
            {
                Limb limb = limbs[index];
                if (limb == null)
                    continue;

                // the items sit as children of the limb
                Transform slots = limb.transform;
                for (int child = 0; child < slots.childCount; child++)
                {
                    Item item;
                    if (!slots.GetChild(child).TryGetComponent(out item) || !CarmineSymbiosis.IsCarmine(item))
                        continue;

                    // Every carmine item on the body gets the whole sum. A 12-point hit adds 12 ×
                    // 0.0018 = 0.0216, and going from empty to full takes about 556 points.
                    if (damageTaken > 0f)
                        item.condition = Mathf.Clamp01(item.condition + damageTaken * CarmineSymbiosis.ConditionPerDamage);

                    // a nearly starved item shows its bite on the wound view of the body being looked at
                    if (item.condition < CarmineBiteLimb.BiteCondition && WoundView.view != null && WoundView.view.body == __instance)
                        CarmineBiteLimb.Ensure(limb);

                    // at the floor it's starving
                    if (item.condition > CarmineSymbiosis.StarveFloor)
                        continue;

                    // Pinned here so it never drops below the floor; an item fed above the floor
                    // this update isn't starving.
                    item.condition = CarmineSymbiosis.StarveFloor;
                    starving++;

                    // and while it's there the limb holding it is taken apart - skin and muscle torn down
                    limb.skinHealth = Mathf.Max(0f, limb.skinHealth - CarmineSymbiosis.StarveSkinPerSecond * seconds);
                    limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - CarmineSymbiosis.StarveMusclePerSecond * seconds);

                    // the baseline follows, so this tearing isn't fed back as a hit next update
                    tracking.Skin[index] = limb.skinHealth;
                    tracking.Muscle[index] = limb.muscleHealth;
                }
            }

            if (starving > 0)
            {
                // the body pays while being churned - blood leaking to service it, and hunger coming on faster
                __instance.bloodVolume -= CarmineSymbiosis.StarveBloodPerSecond * starving * seconds;
                __instance.hunger -= __instance.BaseHungerRate * CarmineSymbiosis.StarveHungerMultiple * starving;
            }

            // Bodies this instance never feeds keep no tracking, so IsStarved is false for them
            // and their regen is untouched.
            tracking.Starving = starving > 0;
        }
    }

    /// <summary>
    /// ...and a starving body's blood regenerates at half the speed it ought to.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Body), "bloodRegenSpeed", HarmonyLib.MethodType.Getter)]
    internal static class CarmineSymbiosisRegenPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void HalveRegen(Body __instance, ref float __result)
        {
            // Scales whatever the getter computed, so a regen of 2 reads as 1 while starving.
            if (CarmineSymbiosis.IsStarved(__instance))
                __result *= CarmineSymbiosis.StarveRegenMultiplier;
        }
    }
}
