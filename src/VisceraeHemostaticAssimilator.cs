/*
 * Spends one point of an item's condition to restore blood and brain health, set an immunity
 * value, store a blood regeneration bonus and then push three skills in turn. The bonus lives in
 * HemostaticAssimilatorStatus and is applied by a postfix on the bloodRegenSpeed getter; the skill
 * steps run as a coroutine on the body, two seconds apart.
 */
using System.Collections;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using HarmonyLib;
using UnityEngine;

namespace NewDescents;

[StatusOptions(
    Key = "net.valnora.newdescents.hemostaticAssimilator",
    SaveEnabled = true,
    ClientAuthoritative = true)]
public sealed class HemostaticAssimilatorStatus : BodyStatus
{
    public float BloodGainBonus;
}

[HarmonyPatch(typeof(Body), nameof(Body.bloodRegenSpeed), MethodType.Getter)]
internal static class HemostaticAssimilatorBloodPatch
{
    [HarmonyPostfix]
    private static void MultiplyRegen(Body __instance, ref float __result)
    {
        if (__instance == null) return;

        var bonus = __instance.GetStatus<HemostaticAssimilatorStatus>().BloodGainBonus;
        // A bonus of 0.2 turns a regeneration of 0.5 into 0.6.
        if (bonus > 0f)
            __result *= 1f + bonus;
    }
}

internal static class HemostaticAssimilator
{
    internal const float ImmunityBonus = 10f;
    internal const float BloodGainBonus = 0.2f;
    private const int Strength = 0;
    private const int Resilience = 1;
    private const int Intelligence = 2;
    private const float StatGapSeconds = 2f;

    internal static void Use(Body body, Item item)
    {
        if (body == null || item == null) return;
        if (item.condition <= 0f) return;

        using (CCLBody.Use(body))
            CCLBody.Immunity = ImmunityBonus;

        // Adds up to 10 without passing 100: 95 becomes 100, 50 becomes 60.
        body.brainHealth += Mathf.Min(10f, 100f - body.brainHealth);
        body.bloodVolume = 100f;
        // Assigned, not added, so repeated use keeps the bonus at 0.2.
        body.GetStatus<HemostaticAssimilatorStatus>().BloodGainBonus = BloodGainBonus;
        item.condition--;

        Sound.Play("goo", body.transform.position);
        body.StartCoroutine(Retrain(body));
    }

    private static IEnumerator Retrain(Body body)
    {
        // Resilience at once, strength after 2 s, intelligence after 4 s; one WaitForSeconds
        // serves both waits.
        var wait = new WaitForSeconds(StatGapSeconds);
        LevelUp(body, Resilience);
        yield return wait;
        LevelUp(body, Strength);
        yield return wait;
        LevelUp(body, Intelligence);
    }

    private static void LevelUp(Body body, int stat)
    {
        var skills = body.skills;
        var missing = (stat == Resilience ? skills.maxRES : stat == Strength ? skills.maxSTR : skills.maxINT)
                      - (stat == Resilience ? skills.expRES : stat == Strength ? skills.expSTR : skills.expINT);
        var mult = Skills.xpGainMult;
        // With max 100, exp 40 and a multiplier of 2 this adds (60 + 1) / 2 = 30.5; a multiplier
        // of zero or less is read as 1.
        skills.AddExp(stat, (missing + 1f) / (mult > 0f ? mult : 1f));
    }

    internal static void LogPatchStatus()
    {
        var getter = AccessTools.PropertyGetter(typeof(Body), nameof(Body.bloodRegenSpeed));
        if (getter != null)
            Patches.LogStatus(getter);
    }
}
