/*
 * Simulates the stomach layer's four body hazards (digestion, parasites, assimilation and ichor
 * burn), which are kept as status objects on each Body. Bites, fluids and the per-frame postfix on
 * Body.HandleVariableUpdates raise and fade those statuses, and the same postfix turns their
 * levels into skin, muscle, hunger, thirst, blood and sickness changes, which it reports through
 * MultiplayerCompat. A postfix on Limb.GetArmorReduction weakens worn armour as burn rises. The
 * moodle callbacks read the same statuses to choose icons. Helper types find remote player bodies
 * through reflection, toughen buildings as assimilation grows, and show a glow light scaled by
 * burn.
 */
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    // The stomach layer's hazards: digestion, parasites, assimilation and ichor burn.
    internal static class VisceraeHazards
    {
        /// <summary>
        /// Cap on ichor exposure. It is also the assimilation progress at which AssimilationScale
        /// reaches its maximum of 2.
        /// </summary>
        internal const float BurnCap = 100f;
        internal const float BurnBuildRate = 3f;
        /// <summary>
        /// Ichor exposure fades by this much per second, so a full 100 drains to zero in 600
        /// seconds.
        /// </summary>
        internal const float BurnFadeRate = 1f / 6f;
        /// <summary>
        /// Also the lowest parasite amount and ichor exposure that show a moodle.
        /// </summary>
        internal const float ArmorStripped = 0.66f;    // worn armour forfeited at ichor exposure 100

        /// <summary>
        /// AddParasite clamps the parasite amount to this value.
        /// </summary>
        internal const float ParasiteCap = 120f;
        /// <summary>
        /// Parasite amount at which Infest runs at full strength. Below it, strength follows a
        /// square root, so 15 gives sqrt(0.25) = 0.5.
        /// </summary>
        internal const float ParasiteFullRate = 60f;
        /// <summary>
        /// Full-strength drain rates. Infest multiplies each by the square-root strength factor.
        /// </summary>
        internal const float ParasiteHungerPerSecond = 0.05f;
        internal const float ParasiteThirstPerSecond = 0.075f;
        internal const float ParasiteBleedPerSecond = 0.006f;
        internal const float SkinCeilingFloor = 25f;   // regenerated skin is never capped below this

        /// <summary>
        /// Set on the first call so RegisterMoodles never registers the callbacks twice.
        /// </summary>
        private static bool moodlesRegistered;

        /// <summary>
        /// Thin pass-through to the registry's drop builder.
        /// </summary>
        internal static ItemDrop Drop(string id, float chance, float conditionMin, float conditionMax)
        {
            return BuildingEntityRegistry.AddDrop(id, chance, conditionMin, conditionMax);
        }

        /// <summary>
        /// Does nothing off the stomach layer. The amount is scaled by AssimilationScale, so 10 at
        /// progress 50 adds 15. When contact is true it stamps LastTouch, which stops the update
        /// patch from fading exposure for 0.3 s. There is no cap here.
        /// </summary>
        internal static void AddDigestion(Body body, float amount, bool contact = true)
        {
            if (body == null)
                return;
            if (!Viscerae.IsLayer(WorldGeneration.world))
                return;
            VisceraeDigestionStatus status = body.GetStatus<VisceraeDigestionStatus>();
            status.Exposure += amount * AssimilationScale(body);
            if (contact)
                status.LastTouch = Time.time;
        }

        /// <summary>
        /// Negative amounts are clamped to zero, so this can only raise the amount, up to
        /// ParasiteCap. Unlike the other adders, it is not scaled by assimilation and not gated by
        /// layer.
        /// </summary>
        internal static void AddParasite(Body body, float amount)
        {
            if (body == null)
                return;
            VisceraeParasiteStatus status = body.GetStatus<VisceraeParasiteStatus>();
            status.Amount = Mathf.Min(ParasiteCap, status.Amount + Mathf.Max(0f, amount));
        }

        /// <summary>
        /// The amount is scaled by assimilation before the BurnCap clamp, so progress 100 doubles
        /// the build-up but cannot push it past 100.
        /// </summary>
        internal static void AddIchorBurn(Body body, float amount)
        {
            if (body == null)
                return;
            VisceraeIchorBurnStatus status = body.GetStatus<VisceraeIchorBurnStatus>();
            status.Exposure = Mathf.Min(BurnCap, status.Exposure + amount * AssimilationScale(body));
        }

        /// <summary>
        /// Returns 1 + clamp01(progress / 100), a multiplier in the range 1..2. For example,
        /// progress 30 gives 1.3. A null body gets the neutral 1.
        /// </summary>
        internal static float AssimilationScale(Body body)
        {
            if (body == null)
                return 1f;
            float progress = body.GetStatus<VisceraeAssimilationStatus>().Progress;
            return 1f + Mathf.Clamp01(progress / BurnCap);
        }

        /// <summary>
        /// True if any intact limb has skin below 99 or any bleeding. Dismembered and null limbs
        /// are ignored.
        /// </summary>
        internal static bool HasBrokenSkin(Body body)
        {
            if (body == null || body.limbs == null)
                return false;
            foreach (Limb limb in body.limbs)
            {
                if (limb != null && !limb.dismembered &&
                    (limb.skinHealth < 99f || limb.bleedAmount > 0f))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sums bleeding over intact limbs and treats negative bleed values as zero. The update
        /// patch compares this total against 5 and 60.
        /// </summary>
        internal static float TotalBleeding(Body body)
        {
            if (body == null || body.limbs == null)
                return 0f;
            float total = 0f;
            foreach (Limb limb in body.limbs)
            {
                if (limb != null && !limb.dismembered)
                    total += Mathf.Max(0f, limb.bleedAmount);
            }
            return total;
        }

        /// <summary>
        /// A bubble shield cancels the whole bite, including digestion and parasites. Otherwise the
        /// damage is scaled by assimilation and split across skin (55%), muscle (45%) and bleeding
        /// (25%), with full pain, each divided by the armour reduction. Adrenaline ignores armour.
        /// </summary>
        internal static void Bite(Limb limb, float damage, float digestion, float parasite, float scare)
        {
            if (limb == null || limb.body == null)
                return;
            if (VisceraeBubbleShield.Blocks(limb.body))
                return;
            damage *= AssimilationScale(limb.body);
            // Floored at 1 so armour never amplifies damage. GetArmorReduction passes through
            // VisceraeArmorBurnPatch, so ichor burn lowers this value. Example: damage 10,
            // progress 0, armour 2 gives skin -2.75, muscle -2.25, bleed +1.25, pain +5 and
            // adrenaline +6.
            float armour = Mathf.Max(1f, limb.GetArmorReduction());
            limb.DamageWearables(0.4f);
            limb.skinHealth -= damage * 0.55f / armour;
            limb.muscleHealth -= damage * 0.45f / armour;
            limb.bleedAmount += damage * 0.25f / armour;
            limb.pain += damage / armour;
            limb.body.adrenaline += damage * 0.6f;
            if (scare > 0f)
                limb.body.eyeScareTime = Mathf.Max(limb.body.eyeScareTime, scare);
            // Uses the default contact flag, so a bite also holds off digestion fading.
            AddDigestion(limb.body, digestion);
            AddParasite(limb.body, parasite);
        }

        /// <summary>
        /// Each callback returns null to hide its moodle, including when the sprite is missing.
        /// Locale keys are built from a prefix plus the level, with "dsc" appended for
        /// descriptions.
        /// </summary>
        internal static void RegisterMoodles()
        {
            if (moodlesRegistered)
                return;
            moodlesRegistered = true;
            MoodleRegistry.RegisterBody<VisceraeDigestionStatus>((Body body, VisceraeDigestionStatus status) =>
            {
                // Digestion shows only from exposure 28 and only while on the layer, matching the
                // point where ApplyDamage's rate leaves its lowest tier.
                if (body == null || status.Exposure < 28f || !Viscerae.IsLayer(WorldGeneration.world))
                    return null;
                // 28 to 60 gives level 2, 60 to 90 gives level 3, and 90 or more gives the
                // critical level 4. For example, 65 gives level 3 and intensity 2.
                int level = status.Exposure >= 90f ? 4 : status.Exposure >= 60f ? 3 : 2;
                Sprite icon = Viscerae.GetDigestionMoodle(level);
                if (icon == null)
                    return null;
                return new StatusMoodleDefinition
                {
                    Intensity = level - 1,
                    IconSprite = icon,
                    Critical = level == 4,
                    Name = Locale.GetMoodle("visceraedigestion" + level),
                    Description = Locale.GetMoodle("visceraedigestion" + level + "dsc")
                };
            });
            MoodleRegistry.RegisterBody<VisceraeParasiteStatus>((Body body, VisceraeParasiteStatus status) =>
            {
                if (body == null || status.Amount < SkinCeilingFloor)
                    return null;
                // 25 to 55 gives level 2, 55 to 80 gives level 3, and 80 or more gives level 4.
                int level = status.Amount >= 80f ? 4 : status.Amount >= 55f ? 3 : 2;
                Sprite icon = Viscerae.ParasiteMoodle;
                if (icon == null)
                    return null;
                return new StatusMoodleDefinition
                {
                    Intensity = level - 1,
                    IconSprite = icon,
                    Critical = level == 4,
                    Name = Locale.GetMoodle("visceraeparasite" + level),
                    Description = Locale.GetMoodle("visceraeparasite" + level + "dsc")
                };
            });
            MoodleRegistry.RegisterBody<VisceraeAssimilationStatus>((Body body, VisceraeAssimilationStatus status) =>
            {
                // Hidden at progress 1 or below, so the slight progress from brief contact shows
                // no icon.
                if (body == null || status.Progress <= 1f)
                    return null;
                int level = VisceraeAssimilation.MoodleIntensity(status.Progress);
                // The sprite and locale index is one above the intensity from MoodleIntensity.
                // Critical follows progress 50, not the level.
                int moodle = level + 1;
                Sprite icon = Viscerae.GetAssimilationMoodle(moodle);
                if (icon == null)
                    return null;
                return new StatusMoodleDefinition
                {
                    Intensity = level,
                    IconSprite = icon,
                    Critical = status.Progress >= 50f,
                    Name = Locale.GetMoodle("visceraeassimilation" + moodle),
                    Description = Locale.GetMoodle("visceraeassimilation" + moodle + "dsc")
                };
            });
            MoodleRegistry.RegisterBody<VisceraeIchorBurnStatus>((Body body, VisceraeIchorBurnStatus status) =>
            {
                if (body == null || status.Exposure < SkinCeilingFloor)
                    return null;
                // Burn tiers are 25, 50 and 75, a scale separate from ApplyDamage's 25/60 burn
                // tiers.
                int level = status.Exposure >= 75f ? 4 : status.Exposure >= 50f ? 3 : 2;
                Sprite icon = Viscerae.IchorBurnMoodle;
                if (icon == null)
                    return null;
                return new StatusMoodleDefinition
                {
                    Intensity = level - 1,
                    IconSprite = icon,
                    Critical = level == 4,
                    Name = Locale.GetMoodle("visceraeichorburn" + level),
                    Description = Locale.GetMoodle("visceraeichorburn" + level + "dsc")
                };
            });
            // The shield's own Moodle, fed by VisceraeBubbleStatus.Until: a live
            // countdown while it holds, and a critical break icon for the last
            // half second.
            MoodleRegistry.RegisterBody<VisceraeBubbleStatus>((Body body, VisceraeBubbleStatus status) =>
            {
                float remaining = status.Until - Time.time;
                if (remaining <= 0f)
                    return null;
                // If the break sprite is missing, the last half second falls through to the normal
                // countdown icon.
                if (remaining <= 0.5f && Viscerae.BubbleBreakMoodle != null)
                {
                    return new StatusMoodleDefinition
                    {
                        Intensity = 2,
                        IconSprite = Viscerae.BubbleBreakMoodle,
                        Critical = true,
                        Name = Locale.GetMoodle("visceraebloodbubblebreak"),
                        Description = Locale.GetMoodle("visceraebloodbubblebreakdsc")
                    };
                }
                if (Viscerae.BubbleMoodle == null)
                    return null;
                string description = Locale.GetMoodle("visceraebloodbubbledsc");
                // The countdown rounds up, so 2.1 s left reads "(3s)".
                description += string.Format(" <color=lightblue>({0}s)</color>", Mathf.CeilToInt(remaining));
                return new StatusMoodleDefinition
                {
                    Intensity = 1,
                    IconSprite = Viscerae.BubbleMoodle,
                    Critical = false,
                    Name = Locale.GetMoodle("visceraebloodbubble"),
                    Description = description
                };
            });
        }

        /// <summary>
        /// Builds a definition from one locale key plus its "dsc" variant. Returns null when the
        /// body is null, the moodle is inactive or the icon is missing.
        /// </summary>
        private static StatusMoodleDefinition Moodle(Body body, bool active, Sprite icon, int intensity, string key,
            bool critical)
        {
            if (body == null || !active || icon == null)
                return null;
            return new StatusMoodleDefinition
            {
                Intensity = intensity,
                IconSprite = icon,
                Critical = critical,
                Name = Locale.GetMoodle(key),
                Description = Locale.GetMoodle(key + "dsc")
            };
        }

        /// <summary>
        /// Logs through Patches only if Harmony's reflection finds the patched GetArmorReduction
        /// method.
        /// </summary>
        internal static void LogPatchStatus()
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(Limb), "GetArmorReduction");
            if (method != null)
                Patches.LogStatus(method);
        }
    }

    /// <summary>
    /// Tells hazard code whether a body belongs to a player, using the camera's body locally and a
    /// cached set of remote bodies on the server.
    /// </summary>
    internal static class VisceraeMultiplayerHelpers
    {
        /// <summary>
        /// The local camera's body always counts. On a client no other body counts. On the server
        /// the cached set is rebuilt at most once per second before the lookup.
        /// </summary>
        internal static bool IsLocalOrRemotePlayer(Body body)
        {
            if (body == null)
                return false;
            Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == localBody)
                return true;
            if (!MultiplayerApi.IsServer)
                return false;
            if (Time.time - remoteBodyRefreshTime >= 1f)
                RefreshRemotePlayers();
            return RemotePlayerBodies.Contains(body);
        }

        /// <summary>
        /// This is an iterator, so the server check and refresh run only when enumeration starts,
        /// not when the method is called.
        /// </summary>
        internal static IEnumerable<Body> GetRemotePlayers()
        {
            if (!MultiplayerApi.IsServer)
                yield break;
            if (Time.time - remoteBodyRefreshTime >= 1f)
                RefreshRemotePlayers();
            foreach (Body body in RemotePlayerBodies)
                yield return body;
        }

        /// <summary>
        /// Rebuilt from scratch by RefreshRemotePlayers. It holds only remote player bodies, never
        /// the local one.
        /// </summary>
        private static readonly HashSet<Body> RemotePlayerBodies = new HashSet<Body>();
        /// <summary>
        /// Time of the last rebuild. Both public helpers compare it with Time.time to throttle
        /// rebuilds to one per second.
        /// </summary>
        private static float remoteBodyRefreshTime;
        /// <summary>
        /// Reflection handles resolved lazily by TryResolveNetBody and reused once all four are
        /// found.
        /// </summary>
        private static System.Reflection.FieldInfo netBodyInstances;
        private static System.Reflection.PropertyInfo netBodyBody;
        private static System.Reflection.PropertyInfo netBodyIsPlayer;
        private static System.Reflection.PropertyInfo netBodyIsLocal;

        private static void RefreshRemotePlayers()
        {
            // The time is stamped and the set cleared before resolution. A failed lookup therefore
            // leaves an empty set and is not retried until a second has passed.
            remoteBodyRefreshTime = Time.time;
            RemotePlayerBodies.Clear();
            if (!TryResolveNetBody())
                return;
            // The field is read with a null target, so it is a static list of all net body
            // instances.
            if (!(netBodyInstances.GetValue(null) is System.Collections.IList instances))
                return;
            foreach (object entity in instances)
            {
                // Keeps only entities flagged as players and not flagged as local. Entries whose
                // body property is not a Body are skipped.
                if (entity == null || !ReadFlag(netBodyIsPlayer, entity) ||
                    ReadFlag(netBodyIsLocal, entity))
                    continue;
                if (!(netBodyBody.GetValue(entity) is Body body))
                    continue;
                RemotePlayerBodies.Add(body);
            }
        }

        /// <summary>
        /// Any exception from the getter, or any non-bool value, counts as false. One bad entity
        /// therefore cannot break the rebuild.
        /// </summary>
        private static bool ReadFlag(System.Reflection.PropertyInfo property, object target)
        {
            try
            {
                object value = property.GetValue(target);
                return value is bool v && v;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns early once all four members are cached. Each member is cast with "as", so a
        /// member of the wrong kind becomes null. Resolution is retried on every refresh until all
        /// four are present.
        /// </summary>
        private static bool TryResolveNetBody()
        {
            if (netBodyInstances != null && netBodyBody != null &&
                netBodyIsPlayer != null && netBodyIsLocal != null)
                return true;
            System.Type netBodyType = MultiplayerApi.ResolveKrokMpType("NetBody");
            if (netBodyType == null)
                return false;
            netBodyInstances = MultiplayerApi.FindKrokMpMember(netBodyType, "all_instances")
                as System.Reflection.FieldInfo;
            netBodyBody = MultiplayerApi.FindKrokMpMember(netBodyType, "body")
                as System.Reflection.PropertyInfo;
            netBodyIsPlayer = MultiplayerApi.FindKrokMpMember(netBodyType, "is_player")
                as System.Reflection.PropertyInfo;
            netBodyIsLocal = MultiplayerApi.FindKrokMpMember(netBodyType, "is_local")
                as System.Reflection.PropertyInfo;
            return netBodyInstances != null && netBodyBody != null &&
                netBodyIsPlayer != null && netBodyIsLocal != null;
        }
    }

    // The hazard simulation runs in HandleVariableUpdates -- once per frame and
    // only on whichever side owns the body. All hazard rates and exposure
    // clocks are seconds-based.
    [HarmonyPatch(typeof(Body), "HandleVariableUpdates")]
    internal static class VisceraeHazardUpdatePatch
    {
        /// <summary>
        /// Runs as a postfix on the owning side only. Fading happens before new exposure is added,
        /// then damage is applied from the resulting levels.
        /// </summary>
        [HarmonyPostfix]
        private static void Simulate(Body __instance)
        {
            if (__instance == null || !MultiplayerCompat.IsOwner(__instance))
                return;
            // Called every frame before any status is read or changed.
            MultiplayerCompat.Register();
            MultiplayerCompat.Flush();
            // Clamped so a negative frame time can never reverse decay or damage.
            float delta = Mathf.Max(0f, Time.deltaTime);
            VisceraeDigestionStatus digestion = __instance.GetStatus<VisceraeDigestionStatus>();
            VisceraeParasiteStatus parasite = __instance.GetStatus<VisceraeParasiteStatus>();
            VisceraeAssimilationStatus assimilation = __instance.GetStatus<VisceraeAssimilationStatus>();
            VisceraeIchorBurnStatus burn = __instance.GetStatus<VisceraeIchorBurnStatus>();

            // A dead brain clears all four hazards and removes the glow, then skips all damage.
            if (__instance.brainHealth <= 0f)
            {
                digestion.Exposure = 0f;
                parasite.Amount = 0f;
                assimilation.Progress = 0f;
                burn.Exposure = 0f;
                VisceraeIchorGlow.Apply(__instance, 0f);
                return;
            }

            bool onLayer = Viscerae.IsLayer(WorldGeneration.world);
            if (onLayer)
            {
                // The meter idles while the body sleeps.
                if (!__instance.sleeping)
                    VisceraeAssimilation.Add(__instance, VisceraeAssimilation.LayerRate * delta);
            }
            else
            {
                // Off the layer, assimilation drains 100/180 per second, so 100 clears in 180 s.
                // On the layer while asleep it neither grows nor fades.
                assimilation.Progress = Mathf.MoveTowards(assimilation.Progress, 0f, delta * 100f / 180f);
            }

            // Fades at 0.9 per second once 0.3 s have passed without contact, so 90 clears in 100
            // s. This runs on every layer, while AddDigestion only adds on the layer.
            if (Time.time - digestion.LastTouch > 0.3f)
                digestion.Exposure = Mathf.MoveTowards(digestion.Exposure, 0f,
                    delta * 0.9f);
            burn.Exposure = Mathf.MoveTowards(burn.Exposure, 0f, delta * VisceraeHazards.BurnFadeRate);
            VisceraeIchorGlow.Apply(__instance, burn.Exposure / VisceraeHazards.BurnCap);

            // Pus adds 1.2/s and bile adds 3.0/s before assimilation scaling. Both stack if
            // touched at once.
            if (TouchingPus(__instance))
                VisceraeHazards.AddIchorBurn(__instance, delta * 1.2f);
            if (TouchingBile(__instance))
                VisceraeHazards.AddIchorBurn(__instance, delta * 3.0f);
            if (Viscerae.IsLayer(WorldGeneration.world) && !__instance.sleeping && TouchingBlood(__instance))
                VisceraeAssimilation.Add(__instance, VisceraeAssimilation.BloodRate * delta);
            VisceraeAssimilation.NoteWrapping(__instance);

            // Bleeding above 5 feeds digestion at up to 1.8/s, reaching full strength at a total
            // of 60. For example, a total of 30 adds 0.9/s. The contact: false setting lets fading
            // continue.
            float bleeding = VisceraeHazards.TotalBleeding(__instance);
            if (bleeding > 5f)
                VisceraeHazards.AddDigestion(__instance,
                    delta * 1.8f * Mathf.Clamp01(bleeding / 60f), contact: false);

            // Above 28, parasites keep digestion climbing and do not fade. At 28 or below they
            // fade at 0.06 × immunity/50 per second, with the factor capped at 4. Immunity 100
            // gives 0.12/s, and immunity 0 gives no fading at all.
            if (parasite.Amount > 28f)
            {
                VisceraeHazards.AddDigestion(__instance,
                    delta * 0.167f, contact: false);
            }
            else
            {
                // Immunity works the parasite off.
                float immunity = Mathf.Clamp(__instance.immunity / 50f, 0f, 4f);
                parasite.Amount = Mathf.MoveTowards(parasite.Amount, 0f, delta * 0.06f * immunity);
            }
            // Burn above 28 adds up to 0.167/s of digestion, scaled by the burn fraction. Exposure
            // 60 adds about 0.1/s.
            if (burn.Exposure > 28f)
                VisceraeHazards.AddDigestion(__instance,
                    delta * 0.167f * (burn.Exposure / VisceraeHazards.BurnCap),
                    contact: false);

            Infest(__instance, parasite.Amount, delta);
            // Off the layer, digestion counts as zero for damage, though its status value is left
            // to fade.
            ApplyDamage(__instance, onLayer ? digestion.Exposure : 0f, assimilation.Progress, burn.Exposure, delta);
        }

        /// <summary>
        /// Costs scale with the square-root strength factor. Each change is reported as a delta to
        /// MultiplayerCompat. The hunger and thirst deltas are the actual change after the floor at
        /// -50, so they are zero at the floor.
        /// </summary>
        private static void Infest(Body body, float parasite, float delta)
        {
            if (parasite <= 0f)
                return;
            float rate = Mathf.Sqrt(Mathf.Min(1f, parasite / VisceraeHazards.ParasiteFullRate));
            float hungerBefore = body.hunger;
            body.hunger = Mathf.Max(-50f, body.hunger - delta * VisceraeHazards.ParasiteHungerPerSecond * rate);
            MultiplayerCompat.ReportBodyDelta(body, "hunger", body.hunger - hungerBefore);
            float thirstBefore = body.thirst;
            body.thirst = Mathf.Max(-50f, body.thirst - delta * VisceraeHazards.ParasiteThirstPerSecond * rate);
            MultiplayerCompat.ReportBodyDelta(body, "thirst", body.thirst - thirstBefore);
            if (body.limbs != null)
            {
                foreach (Limb limb in body.limbs)
                {
                    if (limb != null && !limb.dismembered && limb.bleedAmount > 0f)
                    {
                        // Bleeding grows in proportion to itself, about 0.6% per second at full
                        // strength, so existing wounds worsen but closed ones are never reopened.
                        float bleedDelta = delta * limb.bleedAmount * VisceraeHazards.ParasiteBleedPerSecond * rate;
                        limb.bleedAmount += bleedDelta;
                        MultiplayerCompat.ReportLimbDelta(limb, "bleedAmount", bleedDelta);
                    }
                }
            }
            // Below full blood volume, this takes away 70% of the body's regeneration rate at full
            // strength.
            if (body.bloodVolume < 100f)
            {
                float bloodDelta = -delta * body.bloodRegenSpeed * 0.7f * rate;
                body.bloodVolume += bloodDelta;
                MultiplayerCompat.ReportBodyDelta(body, "bloodVolume", bloodDelta);
            }
        }

        /// <summary>
        /// Samples the single block 0.6 units below the body's position and hands its id to the
        /// supplied test.
        /// </summary>
        private static bool StandingOn(Body body, System.Func<ushort, bool> test)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null || body == null)
                return false;
            Vector2Int cell = world.WorldToBlockPos((Vector2)body.transform.position + Vector2.down * 0.6f);
            return test(world.GetBlock(cell));
        }

        /// <summary>
        /// Checks the body's block, its left and right neighbours, and the block 0.6 units below
        /// it.
        /// </summary>
        private static bool TouchingPus(Body body)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null || body == null)
                return false;
            Vector2Int cell = world.WorldToBlockPos(body.transform.position);
            Vector2Int feet = world.WorldToBlockPos((Vector2)body.transform.position + Vector2.down * 0.6f);
            return Viscerae.IsPus(world.GetBlock(cell)) || Viscerae.IsPus(world.GetBlock(cell + Vector2Int.left)) ||
                Viscerae.IsPus(world.GetBlock(cell + Vector2Int.right)) || Viscerae.IsPus(world.GetBlock(feet));
        }

        /// <summary>
        /// True if any intact limb's block holds the bile liquid. A bile byte of 0 disables the
        /// check.
        /// </summary>
        private static bool TouchingBile(Body body)
        {
            WorldGeneration world = WorldGeneration.world;
            FluidManager fluid = FluidManager.main;
            byte bile = Viscerae.BileByte;
            if (world == null || fluid == null || body == null || body.limbs == null || bile == 0)
                return false;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;
                Vector2Int cell = world.WorldToBlockPos(limb.transform.position);
                if (fluid.GetLiquid(cell.x, cell.y) == bile)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same limb-by-limb fluid test as TouchingBile, for the blood liquid.
        /// </summary>
        private static bool TouchingBlood(Body body)
        {
            WorldGeneration world = WorldGeneration.world;
            FluidManager fluid = FluidManager.main;
            byte blood = Viscerae.BloodByte;
            if (world == null || fluid == null || body == null || body.limbs == null || blood == 0)
                return false;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;
                Vector2Int cell = world.WorldToBlockPos(limb.transform.position);
                if (fluid.GetLiquid(cell.x, cell.y) == blood)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Digestion picks a per-second skin rate from tiers at 28, 60 and 90, plus 0.02 for each
        /// point above 90. For example, 100 gives 1.8 + 0.2 = 2.0/s.
        /// </summary>
        private static void ApplyDamage(Body body, float digestion, float assimilation, float burn,
            float delta)
        {
            if (body.limbs == null || body.limbs.Length == 0)
                return;
            float rate;
            if (digestion <= 0f)
                rate = 0f;
            else if (digestion >= 90f)
                rate = 1.8f;
            else if (digestion >= 60f)
                rate = 0.75f;
            else if (digestion >= 28f)
                rate = 0.25f;
            else
                rate = 0.06f;
            rate += Mathf.Max(0f, digestion - 90f) * 0.02f;
            // Burn adds its own skin rate: 0.04 below 25, 0.15 from 25 and 0.35 from 60.
            float burnRate = burn <= 0f ? 0f :
                burn >= 60f ? 0.35f :
                burn >= 25f ?
                    0.15f : 0.04f;
            // Caps skin at 100 - digestion/6, never below 25. Digestion 60 caps skin at 90, and
            // digestion 450 or more hits the floor.
            float ceiling = Mathf.Max(VisceraeHazards.SkinCeilingFloor,
                100f - digestion / 6f);
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;
                float skinBefore = limb.skinHealth;
                // The clamp runs after the damage, so healed skin cannot rise past the ceiling.
                // The reported delta includes the clamp.
                limb.skinHealth -= (rate + burnRate) * delta;
                if (limb.skinHealth > ceiling)
                    limb.skinHealth = ceiling;
                MultiplayerCompat.ReportLimbDelta(limb, "skinHealth", limb.skinHealth - skinBefore);
                // Muscle takes half the digestion rate, without burn, once digestion reaches 90 or
                // skin is gone.
                if (digestion >= 90f || limb.skinHealth <= 0f)
                {
                    float muscleBefore = limb.muscleHealth;
                    limb.muscleHealth -= rate * delta * 0.5f;
                    MultiplayerCompat.ReportLimbDelta(limb, "muscleHealth", limb.muscleHealth - muscleBefore);
                }
            }
            // Sickness grows by 0.001 per point of digestion plus assimilation, capped at 0.25/s.
            // For example, 90 + 50 gives 0.14/s. It grows even with zero digestion.
            float sicknessDelta = delta * Mathf.Min(0.25f,
                digestion * 0.001f + assimilation * 0.001f);
            body.sicknessAmount += sicknessDelta;
            MultiplayerCompat.ReportBodyDelta(body, "sicknessAmount", sicknessDelta);
        }
    }

    // Ichor burn strips the armour worn on a limb, in step with exposure.
    [HarmonyPatch(typeof(Limb), "GetArmorReduction")]
    internal static class VisceraeArmorBurnPatch
    {
        /// <summary>
        /// Subtracts the limb's summed wearable armour × 0.66 × burn fraction from the result,
        /// never going below 1. For example, burn 50 with armour 4 removes 1.32.
        /// </summary>
        [HarmonyPostfix]
        private static void StripWearableArmor(Limb __instance, ref float __result)
        {
            if (__instance == null || __instance.body == null)
                return;
            float burn = __instance.body.GetStatus<VisceraeIchorBurnStatus>().Exposure / VisceraeHazards.BurnCap;
            if (burn <= 0f)
                return;
            float armor = 0f;
            foreach (Item item in __instance.GetLimbWearables())
                armor += item.Stats.wearableArmor;
            __result = Mathf.Max(1f, __result - armor * VisceraeHazards.ArmorStripped * burn);
        }
    }

    // Toughens a building as assimilation grows, paying each whole percent once.
    internal sealed class VisceraeAnatomyMarker : MonoBehaviour
    {
        /// <summary>
        /// When true, destroying the marker reports the building as wrecked to
        /// VisceraeAssimilation.
        /// </summary>
        internal bool Angers = true;
        private BuildingEntity building;
        /// <summary>
        /// The building's health from its registered definition, the base for each toughening step.
        /// </summary>
        private float baseHealth;
        /// <summary>
        /// Highest whole assimilation percent already added to health.
        /// </summary>
        private int paidPercent;

        /// <summary>
        /// A building at exactly its definition health is treated as fresh and starts paid at 0, so
        /// it catches up on all progress. Any other health counts current progress as already paid.
        /// Without a building or definition, the marker is never tracked.
        /// </summary>
        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            CustomBuildingEntityDefinition definition;
            if (building == null || !BuildingEntityRegistry.TryGetDefinition(building.id, out definition))
                return;
            baseHealth = definition.Health;
            paidPercent = Mathf.Approximately(BuildingEntityHealth.GetHealth(building), baseHealth)
                ? 0 : VisceraeAssimilation.WholeProgress();
            VisceraeAssimilation.Track(this);
        }

        private void OnDestroy()
        {
            if (Angers)
                VisceraeAssimilation.Wrecked(building);
            VisceraeAssimilation.Release(this);
        }

        /// <summary>
        /// Adds 1.5% of base health for each newly reached percent. For example, base 200, paid 10
        /// and a new value of 14 adds 12. Lower or equal values are ignored, so health is never
        /// taken back.
        /// </summary>
        internal void Toughen(int wholePercent)
        {
            if (wholePercent <= paidPercent)
                return;
            BuildingEntityHealth.SetHealth(building,
                BuildingEntityHealth.GetHealth(building) + baseHealth * 0.015f *
                (wholePercent - paidPercent));
            paidPercent = wholePercent;
        }
    }

    // A warm point light on the body that brightens as ichor exposure deepens.
    internal sealed class VisceraeIchorGlow : MonoBehaviour
    {
        /// <summary>
        /// Lives on a child object so it can be removed along with the component.
        /// </summary>
        private UnityEngine.Rendering.Universal.Light2D light;

        private void Awake()
        {
            // The light sits on a child with local transform kept, so it follows the body.
            GameObject host = new GameObject("Ichor Burn Glow");
            host.transform.SetParent(transform, false);
            light = host.AddComponent<UnityEngine.Rendering.Universal.Light2D>();
            light.lightType = UnityEngine.Rendering.Universal.Light2D.LightType.Point;
            light.shadowsEnabled = false;
            light.blendStyleIndex = 0;
            light.color = new Color(1f, 0.78f, 0.3f);
            light.falloffIntensity = 0.55f;
            light.pointLightInnerRadius = 0.4f;
            light.pointLightOuterRadius = 5.5f;
            ToxicCaverns.ApplyTerrainLightLayers(light);
        }

        /// <summary>
        /// Called every frame from the update patch. A fraction of 0.01 or less removes the
        /// component, whose OnDestroy then removes the light. Otherwise the component is added if
        /// missing and intensity runs 0.15 to 1.1, so 0.5 gives 0.625.
        /// </summary>
        internal static void Apply(Body body, float fraction)
        {
            if (body == null)
                return;
            VisceraeIchorGlow glow = body.GetComponent<VisceraeIchorGlow>();
            if (fraction <= 0.01f)
            {
                if (glow != null)
                    Destroy(glow);
                return;
            }
            if (glow == null)
                glow = body.gameObject.AddComponent<VisceraeIchorGlow>();
            glow.light.intensity = Mathf.Lerp(0.15f, 1.1f, Mathf.Clamp01(fraction));
        }

        /// <summary>
        /// Destroys the child host so no orphaned light remains once the glow is removed.
        /// </summary>
        private void OnDestroy()
        {
            if (light != null)
                Destroy(light.gameObject);
        }
    }
}
