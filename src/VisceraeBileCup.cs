using System;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents;

// A Bile Cup is a sealed container of bile that is spent five minutes after
// it appears. The prefix below refuses a join while a Bile Cup is the first
// input and the other is a liquid container.
internal static class VisceraeBileCup
{
    internal const string CupId = "bilecup";
    internal const string BileId = "bilefluid";
    internal const float Capacity = 200f;
    internal const float MinFill = 30f;
    /// <summary>
    /// 300 s is five minutes.
    /// </summary>
    internal const float Lifetime = 300f;

    internal static void LogPatchStatus()
    {
        var join = AccessTools.Method(typeof(Body), "CombineItems");
        if (join != null)
            Patches.LogStatus(join);
    }
}

// Once its lifetime runs out, the cup's condition drops to nothing.
internal sealed class VisceraeBileCupBehaviour : MonoBehaviour
{
    private Item item;
    private bool measured;
    /// <summary>
    /// The countdown starts at this component's first Update and is kept only in memory.
    /// </summary>
    private float timeLeft = VisceraeBileCup.Lifetime;

    private void Update()
    {
        if (item == null)
            item = GetComponent<Item>();

        if (!measured)
        {
            measured = true;
            Measure();
        }

        timeLeft -= Time.deltaTime;
        // Once expired, condition is forced to 0 on every later frame.
        if (timeLeft > 0f || item == null) return;

        item.condition = 0f;
    }

    // Runs once, on the first Update: a cup that is full of bile is given a
    // random fill between MinFill and its capacity.
    private void Measure()
    {
        var water = GetComponent<WaterContainerItem>();
        if (water == null || water.stack == null) return;
        // Only a full cup is measured, within 0.01. A partly filled cup keeps its amount.
        if (water.CurrentTotal < water.Capacity - 0.01f) return;

        var bile = water.stack.Find(s => s != null && s.liquidId == VisceraeBileCup.BileId);
        if (bile == null) return;

        // The fill lands between 30 and capacity. UpdateCondition is called after the amount
        // changes.
        bile.amount = UnityEngine.Random.Range(VisceraeBileCup.MinFill, water.Capacity);
        water.UpdateCondition();
    }
}

[HarmonyPatch(typeof(Body), "CombineItems")]
internal static class VisceraeBileCupSealPatch
{
    private static bool Prefix(Item it1, Item it2)
    {
        if (it1 == null || it1.id != VisceraeBileCup.CupId) return true;
        // Returning false skips CombineItems. Only the first item is checked, so a cup given
        // second is not refused.
        return it2 == null || it2.GetComponent<WaterContainerItem>() == null;
    }
}
