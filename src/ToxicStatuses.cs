/*
 * Defines saved toxic-poison and bug-repellent statuses on bodies, together with Harmony patches
 * that drive them. For bodies the player owns, a per-frame hook applies radiation and acid damage.
 * The local player's body update counts repellent down, lets exposure decay except within 0.25 s
 * of touching toxic waste, applies poison damage that scales with exposure, and shows moodles. The
 * camera patch tints the sickness shader green from the same exposure. Items seen in toxic acid
 * are marked by instance ID, which renames them "Toxic" and makes biting them as food add
 * exposure. Repellent stops cave tick spawners from triggering and costs reputation with traders.
 */
using System;
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents;

[StatusOptions(Key = "net.valnora.newdescents.toxicPoison",
    SaveEnabled = true, ClientAuthoritative = true)]
public sealed class ToxicPoisonStatus : BodyStatus
{
    /// <summary>
    /// Exposure stays within 0–100 through AddInternalExposure. The update patch lowers it toward 0
    /// over time.
    /// </summary>
    public float Exposure, ContactSeconds;

    public static void AddInternalExposure(Body body, float ml)
    {
        if (!body) return;
        var status = body.GetStatus<ToxicPoisonStatus>();
        // Half of the millilitres becomes exposure, negative amounts count as zero, and the total
        // is capped at 100. For example, 1 ml at exposure 99.8 gives 100.
        status.Exposure = Mathf.Clamp(status.Exposure + Mathf.Max(0f, ml) * 0.5f, 0f, 100f);
    }

    /// <summary>
    /// Time of the last contact with toxic waste. The default of -1000 lies far outside the 0.25 s
    /// contact window.
    /// </summary>
    public float LastToxicWasteTouchTime = -1000f;
}

[StatusOptions(Key = "net.valnora.newdescents.bugRepellent",
    SaveEnabled = true, ClientAuthoritative = true)]
public sealed class BugRepellentStatus : BodyStatus
{
    public float Remaining;
}

[HarmonyPatch(typeof(Body), "HandleVariableUpdates")]
internal static class ToxicHazardPatches
{
    internal static bool HasBugRepellent(Body body)
    {
        // A null body counts as having no repellent.
        return body ? body.GetStatus<BugRepellentStatus>().Remaining > 0f : false;
    }

    [HarmonyPostfix]
    private static void ApplyRadioactiveOre(Body __instance)
    {
        if (!__instance) return;
        // Hazards are applied only where MultiplayerCompat reports that this side owns the body.
        if (!MultiplayerCompat.IsOwner(__instance)) return;
        ToxicCaverns.ApplyRadiation(__instance, Time.deltaTime);
        ToxicCaverns.ApplyAcidLimbDamage(__instance, Time.deltaTime, true);
    }
}

[HarmonyPatch(typeof(Body), "Update")]
internal static class ToxicPoisonUpdatePatch
{
    private const float PoisonEffectScale = 0.75f;
    private const float InternalBleedStart = 51f;
    private const float InternalBleedEnd = 100f;
    private const float InternalBleedRateAtStart = 3.34e-05f;
    private const float InternalBleedRateAtEnd = 0.0001f;

    [HarmonyPostfix]
    private static void UpdatePoisonMoodle(Body __instance)
    {
        if (!__instance) return;
        Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        // Only the local player's body is handled here, so other bodies' repellent and exposure do
        // not decay in this patch.
        if (__instance != localBody) return;
        ToxicPoisonStatus poison = __instance.GetStatus<ToxicPoisonStatus>();
        BugRepellentStatus repellent = __instance.GetStatus<BugRepellentStatus>();
        float delta = Mathf.Max(0f, Time.deltaTime);
        // A dead brain resets both exposure and contact time.
        if (__instance.brainHealth <= 0f)
        {
            poison.Exposure = 0f;
            poison.LastToxicWasteTouchTime = -1000f;
        }
        // Repellent counts down one unit per second of frame time and stops at 0.
        repellent.Remaining = Mathf.MoveTowards(repellent.Remaining, 0f, delta);
        // Exposure decays only after 0.25 s without contact, at 2/18 per second. Falling from 90
        // to 0 therefore takes 810 s.
        bool clinging = Time.time - poison.LastToxicWasteTouchTime <= 0.25f;
        if (!clinging)
            poison.Exposure = Mathf.MoveTowards(poison.Exposure, 0f, delta * (2f / 18f));

        ApplyPoisonEffects(__instance, poison.Exposure, delta);

        if (__instance.brainHealth > 0f && poison.Exposure > 0f)
        {
            // Exposure below 33 is level 1, 33 up to 66 is level 2, 66 up to 90 is level 3, and 90
            // or more is level 4. Level 4 passes 3 as the first argument and true as the first
            // flag.
            int level = poison.Exposure >= 90f ? 4
                : poison.Exposure >= 66f ? 3 : poison.Exposure >= 33f ? 2 : 1;
            Sprite sprite = ToxicCaverns.GetPoisonMoodleSprite(level);
            if (sprite != null)
                MoodleRegistry.AddMoodle(
                    level == 4 ? 3 : level, sprite,
                    Locale.GetMoodle("toxicpoison" + level),
                    Locale.GetMoodle("toxicpoison" + level + "dsc"),
                    level == 4, false, true, "newdescents.toxicpoison",
                    0.1f);
        }

        if (repellent.Remaining > 0f && ToxicCaverns.GetTickRepelMoodleSprite() != null)
            MoodleRegistry.AddMoodle(
                5, ToxicCaverns.GetTickRepelMoodleSprite(),
                Locale.GetMoodle("bugrepellent"),
                Locale.GetMoodle("bugrepellentdsc"), false, false,
                true, "newdescents.bugrepellent", 0.75f);

        Sprite gelSprite = ToxicCaverns.GetBioluminescentGelMoodleSprite();
        if (ToxicCaverns.IsBioluminescentGelActive(__instance) && gelSprite != null)
            MoodleRegistry.AddMoodle(
                6, gelSprite,
                Locale.GetMoodle("bioluminescentgel"),
                Locale.GetMoodle("bioluminescentgeldsc"), false, false,
                true, "newdescents.bioluminescentgel", 0.75f);
    }

    private static void ApplyPoisonEffects(Body body, float exposure, float delta)
    {
        if (body.brainHealth <= 0f) return;
        // Severity is exposure × 0.75, so exposure 40 gives severity 30.
        float severity = exposure * PoisonEffectScale;
        if (severity <= 0f) return;

        // Sickness rises at 1.125 per second only while it is below 40% of severity. Each step is
        // also capped by the gap between severity and current sickness, clamped to at most 1.
        if (body.sicknessAmount < severity * 0.4f)
            body.sicknessAmount += Mathf.Clamp(
                delta * 1.125f,
                0f,
                Mathf.Clamp01(severity - body.sicknessAmount));

        body.brainHealth -= delta * severity * 0.000375f;
        body.thirst -= delta * severity * 0.0005f;

        // Blood loss begins once severity exceeds 10, which is exposure above about 13.3.
        if (severity > 10f)
            body.bloodVolume -= delta * severity * 0.000625f;

        // The bleed rate per second interpolates from 3.34e-05 at exposure 51 to 1e-4 at 100.
        // Exposure 75.5 gives progress 0.5 and a rate of about 6.67e-05.
        if (exposure >= InternalBleedStart)
        {
            float progress = (exposure - InternalBleedStart) /
                (InternalBleedEnd - InternalBleedStart);
            float bleedRate = Mathf.Lerp(
                InternalBleedRateAtStart,
                InternalBleedRateAtEnd,
                progress);
            body.internalBleeding += delta * bleedRate;
        }

        if (body.limbs == null) return;
        foreach (Limb limb in body.limbs)
        {
            if (limb == null || limb.dismembered) continue;
            // Skin loses 0.5 per second only above exposure 90. Muscle loses 0.5 per second at any
            // exposure. Both stop at 100 minus half the severity, so exposure 100 (severity 75)
            // erodes them down to 62.5. Pain rises 5 per second until it reaches 30% of severity.
            if (exposure > 90f && limb.skinHealth > 100f - severity * 0.5f)
                limb.skinHealth -= delta * 0.5f;
            if (limb.muscleHealth > 100f - severity * 0.5f)
                limb.muscleHealth -= delta * 0.5f;
            if (limb.pain < severity * 0.3f)
                limb.pain += delta * 5f;
        }
    }
}

[HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
internal static class ToxicPoisonScreenPatch
{
    /// <summary>
    /// Remembers which material was tinted, so its droplet colour can be reset to white when the
    /// material changes or the tint ends.
    /// </summary>
    private static Material tintedPass;

    [HarmonyPostfix]
    private static void TintSicknessPass(PlayerCamera __instance)
    {
        if (!__instance) return;
        Material current = __instance.blurPass;
        float targetTint = __instance.body != null && __instance.body.brainHealth > 0f
            ? __instance.body.GetStatus<ToxicPoisonStatus>().Exposure : 0f;
        if (tintedPass != null && (tintedPass != current || targetTint <= 0f))
        {
            tintedPass.SetColor("_DropletColor", Color.white);
            tintedPass = null;
        }
        if (targetTint > 0f && current != null)
        {
            tintedPass = current;
            current.SetColor("_DropletColor", new Color(0.15f, 0.9f, 0.2f, 1f));
            // Within the 0.25 s contact window, the droplet amount is raised to at least 0.65.
            if (Time.time - __instance.body.GetStatus<ToxicPoisonStatus>().LastToxicWasteTouchTime <= 0.25f)
                current.SetFloat("_DropletAmount", Mathf.Max(current.GetFloat("_DropletAmount"), 0.65f));
            // The sickness amount is at least exposure / 100, so exposure 40 gives 0.4. Max keeps
            // any larger value already on the material.
            current.SetFloat("_SicknessAmount",
                Mathf.Max(current.GetFloat("_SicknessAmount"), targetTint * 0.01f));
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.fullName), MethodType.Getter)]
internal static class ToxicWetItemDisplayPatch
{
    /// <summary>
    /// Instance IDs of items seen standing in toxic acid. An ID stays in the set until IsToxic
    /// finds that item dry.
    /// </summary>
    private static readonly HashSet<int> ToxicItems = new HashSet<int>();

    internal static void MarkToxic(Item item)
    {
        if (item != null) ToxicItems.Add(item.GetInstanceID());
    }

    internal static bool IsToxic(Item item)
    {
        int instanceId = item.GetInstanceID();
        // A dry item loses its mark, so it has to be marked again after it next gets wet.
        if (!item.isWet) { ToxicItems.Remove(instanceId); return false; }
        return ToxicItems.Contains(instanceId);
    }

    [HarmonyPostfix]
    private static void ReplaceWetLabel(Item __instance, ref string __result)
    {
        if (__instance == null || !__instance.canGetWet || !IsToxic(__instance))
            return;
        string name = __instance.Stats != null
            ? __instance.Stats.fullName : null;
        if (string.IsNullOrEmpty(name))
            return;
        int position = __result.IndexOf(name, StringComparison.Ordinal);
        if (position < 0)
            return;
        string prefix = __result.Substring(0, position);
        // Cuts from the last wet colour tag before the name through the closing tag after it. For
        // example, "a<color=#7d9ed1>…Apple</color>b" becomes "a<color=green>Toxic Apple</color>b".
        int wetTag = prefix.LastIndexOf("<color=#7d9ed1>",
            StringComparison.Ordinal);
        if (wetTag < 0)
            return; // vanilla built no wet display for this text; leave it be

        string suffix = __result.Substring(position + name.Length);
        if (suffix.StartsWith("</color>", StringComparison.Ordinal))
            suffix = suffix.Substring("</color>".Length);
        __result = prefix.Substring(0, wetTag) + "<color=green>Toxic "
            + name + "</color>" + suffix;
    }
}

[HarmonyPatch(typeof(Item), "OnWillRenderObject")]
internal static class ToxicWetItemTouchPatch
{
    [HarmonyPostfix]
    private static void MarkToxicOnTouch(Item __instance)
    {
        if (WorldGeneration.world == null || __instance == null
            || !__instance.canGetWet || FluidManager.main == null
            || !LiquidTileRegistry.TryGetWorldByte("toxicacid", out byte toxicByte))
            return;
        // Each time the item renders, its current block is checked, and the item is marked if that
        // block holds the toxic acid liquid.
        Vector2Int block = WorldGeneration.world.WorldToBlockPos(
            __instance.transform.position);
        if (FluidManager.main.GetLiquid(block.x, block.y) == toxicByte)
            ToxicWetItemDisplayPatch.MarkToxic(__instance);
    }
}

internal static class ToxicFoodBite
{
    private const float BiteAcidMl = 1f;

    private static void Bite(Body body, Item item)
    {
        // Only items in the "food" category that are still marked toxic add exposure.
        if (!body || item?.Stats == null || item.Stats.category != "food") return;
        // Only toxic food exposes the player.
        if (!ToxicWetItemDisplayPatch.IsToxic(item)) return;
        // Each toxic bite adds 1 ml, which becomes 0.5 exposure.
        ToxicPoisonStatus.AddInternalExposure(body, BiteAcidMl);
    }

    [HarmonyPatch(typeof(Body), "UseItem")]
    internal static class UseItemPatch
    {
        [HarmonyPrefix]
        private static void BeforeBite(Body __instance, Item item)
        {
            if (!__instance || item?.Stats == null || !item.Stats.usable) return;
            ToxicFoodBite.Bite(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Body), "UseItemInHand")]
    internal static class HandUsePatch
    {
        [HarmonyPrefix]
        private static void BeforeBite(Body __instance)
        {
            // The item used must be in the active hand of a conscious body and be usable and
            // usableWithLMB.
            if (!__instance || !__instance.conscious) return;
            int hand = __instance.handSlot;
            if (!__instance.HoldingItem(hand)) return;
            Item item = __instance.GetItem(hand);
            if (item?.Stats == null || !item.Stats.usable || !item.Stats.usableWithLMB)
                return;
            ToxicFoodBite.Bite(__instance, item);
        }
    }
}

[HarmonyPatch(typeof(CaveTickSpawner), "OnTriggerEnter2D")]
internal static class BugRepellentSwarmPatch
{
    [HarmonyPrefix]
    private static bool SuppressSwarm(Collider2D other)
    {
        // Returning false skips the original trigger handler, so a body with repellent does not
        // set off the spawner. A collider with no parent Body counts as unprotected and passes
        // through.
        return !ToxicHazardPatches.HasBugRepellent(other != null ? other.GetComponentInParent<Body>() : null);
    }
}

[HarmonyPatch(typeof(TraderScript), "MeetPlayer")]
internal static class BugRepellentTraderGreetPatch
{
    [HarmonyPostfix]
    private static void PenalizeRepellentScent(TraderScript __instance)
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        // Every MeetPlayer call made while the local player has repellent lowers that trader's
        // reputation by 30.
        if (body && ToxicHazardPatches.HasBugRepellent(body))
            __instance.reputation -= 30f;
    }
}
