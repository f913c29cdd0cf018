/*
 * Keeps a per-body shield in VisceraeBubbleStatus and lets Harmony prefixes on hazard methods ask
 * Blocks whether to soften or skip a hit. Use spends a point of an item's condition to arm the
 * bubble for a random time behind a long cooldown. Blocks breaks the bubble on the first hazard
 * and opens a 0.1 s guard window in which every further call also returns true. Each prefix runs
 * its cheap checks before Blocks, because Blocks spends the bubble: a touch that does no harm
 * never pops it.
 */
using System;
using System.Reflection;
using System.Text;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents;

/// <summary>
/// All three fields hold Time.time moments; zero or a past time means inactive.
/// </summary>
[StatusOptions(
    Key = "net.valnora.newdescents.visceraeBubble",
    SaveEnabled = false,
    ClientAuthoritative = true)]
public sealed class VisceraeBubbleStatus : BodyStatus
{
    public float Until;
    public float GuardUntil;
    public float ChewCooldownUntil;
}

// A blood bubble around the body: while it is up, the first hazard that
// touches the body breaks it instead, and for a short window after that
// every further hit is absorbed too.
internal static class VisceraeBubbleShield
{
    internal const float ChewMinSeconds = 45f;
    internal const float ChewMaxSeconds = 90f;
    internal const float ChewCooldownSeconds = 300f;
    internal const string ChewRefusalKey = "visceraebloodgumreject";
    internal const string ChewRefusalLine = "It's rejecting me...";
    internal const float RideGrace = 5f;
    internal const float ImpactWindow = 0.1f;

    internal static void Arm(Body body, float seconds)
    {
        if (body == null) return;
        body.GetStatus<VisceraeBubbleStatus>().Until = Time.time + seconds;
    }

    // Keeps the bubble up for at least the grace period from now.
    internal static void Ride(Body body)
    {
        if (body == null) return;
        var status = body.GetStatus<VisceraeBubbleStatus>();
        // Never shortens: an Until 30 s ahead stays as it is, one 1 s ahead becomes 5 s ahead.
        status.Until = Mathf.Max(status.Until, Time.time + RideGrace);
    }

    internal static bool Blocks(Body body)
    {
        if (body == null) return false;

        var status = body.GetStatus<VisceraeBubbleStatus>();
        // The guard check comes first and leaves Until alone, so hits in the 0.1 s after a break
        // are absorbed with no second break, sound or flash.
        if (Time.time < status.GuardUntil) return true;
        if (Time.time >= status.Until) return false;

        // Setting Until to 0 rather than to now lets VisceraeBubbleOverlay tell a break, which
        // plays its sound here, from a bubble that ran out.
        status.Until = 0f;
        status.GuardUntil = Time.time + ImpactWindow;
        Sound.Play("bulbbreak", body.transform.position);
        if (PlayerCamera.main != null && PlayerCamera.main.body == body)
            VisceraeInsanity.Flash();
        return true;
    }

    internal static bool BlockedLimb(Collider2D touched)
    {
        return touched != null && touched.TryGetComponent<Limb>(out var limb) && Blocks(limb.body);
    }

    internal static bool BlockedBody(GameObject touched)
    {
        return touched != null && touched.TryGetComponent<Body>(out var body) && Blocks(body);
    }

    internal static bool BlockedAt(GameObject touched, Vector2 point)
    {
        if (touched == null) return false;
        var limb = Body.LimbFromObject(touched, point);
        return limb != null && Blocks(limb.body);
    }

    internal static void Use(Body body, Item item)
    {
        if (body == null || item == null || item.condition <= 0f) return;

        var status = body.GetStatus<VisceraeBubbleStatus>();
        // A refused chew costs no condition and does not restart the cooldown.
        if (Time.time < status.ChewCooldownUntil)
        {
            if (body.talker != null)
                body.talker.Talk(LocaleRegistry.Get(ChewRefusalKey, ChewRefusalLine), null, true, false);
            return;
        }

        // The 300 s cooldown outlasts the longest 90 s bubble, so a new chew never finds the
        // previous chew's bubble still up unless Ride has kept it going.
        status.ChewCooldownUntil = Time.time + ChewCooldownSeconds;
        Arm(body, UnityEngine.Random.Range(ChewMinSeconds, ChewMaxSeconds));
        VisceraeAssimilation.Add(body, 3f);
        item.condition--;

        Sound.Play("eatFlesh", body.transform.position);
    }

    internal static void LogPatchStatus()
    {
        var line = new StringBuilder("VisceraeBubbleShield:");
        Count(line, typeof(Limb), "ImpactDamage");
        Count(line, typeof(Body), "OnCollisionEnter2D");
        Count(line, typeof(DamagingCrate), "OnCollisionEnter2D");
        Count(line, typeof(BearTrap), "OnTriggerEnter2D");
        Count(line, typeof(BarbedFence), "OnTriggerEnter2D");
        Count(line, typeof(SpikeStabberScript), "CheckStab");
        Count(line, typeof(SawbladeScript), "OnCollisionEnter2D");
        Count(line, typeof(CactusScript), "OnCollisionEnter2D");
        Count(line, typeof(GroundGlass), "OnCollisionEnter2D");
        Count(line, typeof(CoilScript), "Shock");
        Count(line, typeof(CoilScript), "OnCollisionEnter2D");
        Count(line, typeof(SpiderHandler), "DamageLimb");
        Count(line, typeof(TurretScript), "Shoot");
        Count(line, typeof(WorldGeneration), "CreateExplosion");
        line.Append("; blood bubble icon " + (Viscerae.BubbleMoodle != null ? "loaded" : "MISSING")
            + " and break icon " + (Viscerae.BubbleBreakMoodle != null ? "loaded" : "MISSING")
            + " plus overlay sprite " + (Viscerae.BubbleOverlaySprite != null ? "loaded" : "MISSING")
            + $" plus its burst in {Viscerae.BubbleBurstFrames?.Length ?? 0} frame(s)"
            + " (a missing overlay is a shield nobody can see).");
        Plugin.Logger.LogInfo(line.ToString());
    }

    // Appends " Type.Method=<prefix count>p;", or MISSING when the method
    // is not found.
    private static void Count(StringBuilder line, Type target, string name)
    {
        var method = AccessTools.Method(target, name);
        // -1 means the method exists but Harmony reports no patches on it.
        var prefixes = method == null
            ? "MISSING"
            : (Harmony.GetPatchInfo(method)?.Prefixes.Count ?? -1).ToString();
        line.Append(" " + target.Name + "." + name + "=" + prefixes + "p;");
    }
}

// Hard impacts on a shielded limb are cut to a third.
[HarmonyPatch(typeof(Limb), "ImpactDamage")]
internal static class VisceraeBubbleImpactPatch
{
    [HarmonyPrefix]
    private static bool Absorb(Limb __instance, ref float force)
    {
        // Blocks is only asked for forces above the body's jumpSpeed, so soft bumps leave the
        // bubble up. The original still runs, with the force cut to 0.3 of itself: 20 becomes 6.
        if (__instance == null || __instance.body == null || force <= __instance.body.jumpSpeed) return true;
        if (!VisceraeBubbleShield.Blocks(__instance.body)) return true;
        force *= 0.3f;
        return true;
    }
}

// A hard landing on a shielded body is skipped.
[HarmonyPatch(typeof(Body), "OnCollisionEnter2D")]
internal static class VisceraeBubbleLandingPatch
{
    [HarmonyPrefix]
    private static bool Absorb(Body __instance)
    {
        if (__instance == null) return true;
        // With jumpSpeed 10 and actualJumpSpeed 4 the limit is max(8, 15) = 15; a fall at -60
        // gives -18, below -15, so Blocks is asked and, if it holds, the original collision
        // handling is skipped entirely. A fall at -40 gives -12 and runs normally without touching
        // the bubble.
        var limit = Mathf.Max(__instance.actualJumpSpeed * 2f, __instance.jumpSpeed * 1.5f);
        return __instance.lastTimeStepVelocity.y * 0.3f >= -limit || !VisceraeBubbleShield.Blocks(__instance);
    }
}

[HarmonyPatch(typeof(DamagingCrate), "OnCollisionEnter2D")]
internal static class VisceraeBubbleCratePatch
{
    private static readonly FieldInfo PrevFrameSpeed = AccessTools.Field(typeof(DamagingCrate), "prevFrameSpeed");

    [HarmonyPrefix]
    private static bool Absorb(DamagingCrate __instance, Collision2D collision)
    {
        if (__instance == null || collision == null || collision.contactCount == 0) return true;
        // If the field is not found or its value is not a Vector2 the pattern fails and the crate
        // runs as usual, as does any crate no faster than 6.
        if (!(PrevFrameSpeed?.GetValue(__instance) is Vector2 speed) || speed.magnitude <= 6f) return true;

        var body = Hit(__instance, collision);
        return body == null || !VisceraeBubbleShield.Blocks(body);
    }

    // The limb at the contact point, or, for a crate of the first type
    // falling from above, the body it landed on.
    private static Body Hit(DamagingCrate crate, Collision2D collision)
    {
        var limb = Body.LimbFromObject(collision.gameObject, collision.GetContact(0).point);
        if (limb != null) return limb.body;
        // Without a limb at the first contact, only a type 0 crate higher than what it hit counts,
        // and the body is looked for up that object's parents.
        if (crate.type != 0 || !(crate.transform.position.y > collision.transform.position.y)) return null;
        return collision.gameObject.GetComponentInParent<Body>();
    }
}

[HarmonyPatch(typeof(BearTrap), "OnTriggerEnter2D")]
internal static class VisceraeBubbleBearTrapPatch
{
    private static readonly FieldInfo Activated = AccessTools.Field(typeof(BearTrap), "activated");

    [HarmonyPrefix]
    private static bool Absorb(BearTrap __instance, Collider2D other)
    {
        if (__instance == null || other == null) return true;
        // An already activated trap runs as usual; otherwise the trap is skipped if the touching
        // collider's limb or a Body on its object is shielded, the limb checked first.
        if (Activated?.GetValue(__instance) is bool activated && activated) return true;
        return !VisceraeBubbleShield.BlockedLimb(other) && !VisceraeBubbleShield.BlockedBody(other.gameObject);
    }
}

[HarmonyPatch(typeof(BarbedFence), "OnTriggerEnter2D")]
internal static class VisceraeBubbleFencePatch
{
    private static readonly FieldInfo SoundCooldown = AccessTools.Field(typeof(BarbedFence), "soundPlayCooldown");

    [HarmonyPrefix]
    private static bool Absorb(BarbedFence __instance, Collider2D collision)
    {
        // A shielded limb skips the fence every time; a Body on the object is only checked while
        // soundPlayCooldown is not above zero, and a field that is not found counts the same way.
        if (VisceraeBubbleShield.BlockedLimb(collision)) return false;
        if (SoundCooldown?.GetValue(__instance) is float cooldown && cooldown > 0f) return true;
        return !VisceraeBubbleShield.BlockedBody(collision?.gameObject);
    }
}

[HarmonyPatch(typeof(SawbladeScript), "OnCollisionEnter2D")]
internal static class VisceraeBubbleSawbladePatch
{
    [HarmonyPrefix]
    private static bool Absorb(Collision2D collision)
    {
        // A collision with no contacts runs the saw as usual; otherwise the touched object and its
        // first contact point go through BlockedAt.
        if (collision != null && collision.contactCount != 0)
            return !VisceraeBubbleShield.BlockedAt(collision.gameObject, collision.GetContact(0).point);
        return true;
    }
}

[HarmonyPatch(typeof(CactusScript), "OnCollisionEnter2D")]
internal static class VisceraeBubbleCactusPatch
{
    [HarmonyPrefix]
    private static bool Absorb(Collision2D collision)
    {
        // Only a Body component on the touching object itself is checked, not a limb's.
        return !VisceraeBubbleShield.BlockedBody(collision?.gameObject);
    }
}
