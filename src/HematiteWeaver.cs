using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    /// <summary>The hematite weaver</summary>
    internal static class HematiteWeaver
    {
        internal const string WeaverId = "hematiteweaver";
        internal const string ScrapId = "scrapmetal";
        internal const string ScrapTag = "hematite";

        /// <summary>One scrap of metal is 1.0 weight, so this holds three of them - the cap is on everything inside together.</summary>
        internal const float Capacity = 3.0f;

        /// <summary>What one whole scrap weighs</summary>
        internal const float WholeScrapWeight = 1.0f;

        /// <summary>A new sprout of scrap comes after five minutes</summary>
        internal const float SproutSeconds = 300f;

        /// <summary>...and a sprout grows to a whole bar in five minutes more</summary>
        internal const float GrowthSeconds = 300f;

        /// <summary>What a sprout starts at - enough to be there</summary>
        internal const float SproutCondition = 0.01f;

        /// <summary>
        /// How much of its decay an item in the weaver keeps - none at all.
        /// </summary>
        internal const float ContainedDecayScale = 0.0f;

        /// <summary>
        /// Reports this plug-in's patches on the decay patch's target.
        /// </summary>
        internal static void LogPatchStatus()
        {
            MethodInfo method = AccessTools.Method(typeof(Item), "HandleDecay");

            if (method != null)
                Patches.LogStatus(method);
        }
    }

    /// <summary>
    /// What runs while the hematite weaver is in the world - it grows scrap inside itself, one piece at a time, until it's full.
    /// </summary>
    internal sealed class HematiteWeaverBehaviour : MonoBehaviour
    {
        private Item item;
        private Container container;
        private float sproutTimer;

        private void Update()
        {
            if (item == null)
                item = GetComponent<Item>();

            if (container == null)
                container = GetComponent<Container>();

            if (item == null || container == null)
                return;

            // full is full: nothing new comes in, and no timer is running down either way
            if (container.GetHoldingWeight() >= HematiteWeaver.Capacity)
                return;

            // any unfinished scrap gets grown before a new sprout
            Item unfinished = FirstUnfinishedScrap();

            // Any scrapmetal below 1.0 inside is grown, including pieces put in by hand, one at a
            // time in child order.
            if (unfinished != null)
            {
                // a whole bar is 1.0
                unfinished.condition = Mathf.Min(1f, unfinished.condition + Time.deltaTime / HematiteWeaver.GrowthSeconds);
                // While something grows, the sprout timer holds rather than runs. A sprout at 0.01
                // takes about 297 s to finish, so each bar takes about 597 s after the last.
                return;
            }

            sproutTimer += Time.deltaTime;
            if (sproutTimer < HematiteWeaver.SproutSeconds)
                return;

            // Reset even when Sprout refuses, so a weaver inside another container tries again
            // every 300 s.
            sproutTimer = 0f;
            Sprout();
        }

        private Item FirstUnfinishedScrap()
        {
            foreach (Transform child in container.transform)
            {
                Item candidate = child.GetComponent<Item>();

                if (candidate != null && candidate.id == HematiteWeaver.ScrapId && candidate.condition < 1f)
                    return candidate;
            }

            return null;
        }

        private void Sprout()
        {
            // a weaver held in another container doesn't sprout
            if (item.TryGetParentContainer(out _))
                return;

            Item scrap = Utils.Create(HematiteWeaver.ScrapId, transform.position, 0f).GetComponent<Item>();
            scrap.condition = HematiteWeaver.SproutCondition;

            container.LoadItem(scrap);

            // if the weaver wouldn't take it, the scrap goes rather than landing on the ground
            if (scrap.transform.parent != container.transform)
                UnityEngine.Object.Destroy(scrap.gameObject);
        }
    }

    /// <summary>Items in the weaver don't decay - their decay multiplier is scaled for the length of HandleDecay and put back after</summary>
    [HarmonyPatch(typeof(Item), "HandleDecay")]
    internal static class HematiteWeaverDecayPatch
    {
        private const float NotScaled = -1.0f;

        private static void Prefix(Item __instance, ref float __state)
        {
            // -1 marks an item that wasn't scaled, so the postfix leaves its multiplier alone.
            __state = NotScaled;

            if (__instance == null || !InsideWeaver(__instance))
                return;

            __state = __instance.decayMultiplier;
            // With ContainedDecayScale at 0, HandleDecay runs with a zero multiplier, and the
            // postfix restores the saved value afterwards.
            __instance.decayMultiplier = __instance.decayMultiplier * HematiteWeaver.ContainedDecayScale;
        }

        private static void Postfix(Item __instance, ref float __state)
        {
            if (__instance == null || __state == NotScaled)
                return;

            __instance.decayMultiplier = __state;
        }

        private static bool InsideWeaver(Item item)
        {
            // Only the direct parent counts, so an item inside a bag inside the weaver decays as
            // usual.
            Container container = item.ParentContainer();
            if (container == null)
                return false;

            Item holder = container.GetComponent<Item>();

            return holder != null && holder.id == HematiteWeaver.WeaverId;
        }
    }
}
