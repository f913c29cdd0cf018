using System.Collections.Generic;
using System.Reflection;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    /*
     * ASSIMILATION — a meter kept per body, from 0 up to a cap of 100.
     *
     * It rises through deliberate acts: wrecking authored anatomy, tearing tissue with
     * bare claws, wringing a blood tendril in the bandage minigame, and taking
     * arthroplast inside the Layer. Its rungs at 25, 50 and 75 drive readings such as
     * loot, heartbeat speed, audio and light distortion, food sickness, hunger,
     * bleeding and tissue regeneration.
     *
     * THE LOCK. At 100 inside the Layer, continuing and save-and-exit are refused,
     * forced walking and the save panel are cancelled, and the player says so.
     *
     * Authored anatomy markers toughen as the meter's whole points rise.
     */
    internal static class VisceraeAssimilation
    {
        // The meter runs to exactly this; at the cap it simply sits.
        internal const float Cap = 100f;

        // Minutes to fill the meter inside the Layer, and with the meter showing.
        internal const float LayerMinutes   = 80f;
        internal const float WatchedMinutes = 10f;

        // Per-second rates that fill the meter in the given number of minutes.
        internal static readonly float LayerRate   = PerSecond(LayerMinutes);
        /// <summary>
        /// 80 minutes gives 100 / 4800, about 0.0208 per second. 10 minutes gives about 0.167.
        /// </summary>
        internal static readonly float WatchedRate = PerSecond(WatchedMinutes);
        /// <summary>
        /// BloodMinutes is a const, so it is already known here even though it is declared below. A
        /// static readonly in its place would still be 0 when this runs. 30 minutes gives about
        /// 0.0556 per second.
        /// </summary>
        internal static readonly float BloodRate   = PerSecond(BloodMinutes);

        // THE EVENT RATES — what assimilation is worth for doing a thing.
        internal const string EyestalkId = "eyestalk";

        internal const string AtroEyeId  = "atropuseye";
        internal const float PerWreck    = 1.05f;
        internal const float PerKeenWreck = 4.5f;
        internal const float PerBite       = 3f;
        internal const float PerWrap       = 3f;

        internal const float PerBlock = 0.2f;

        internal const float PerRedBloodMl = 0.05f;
        internal const float BloodMinutes  = 30f;

        internal const float PerBloodgumChew = 3f;

        internal const float PerBubbleRide = 0.5f;

        internal const float GraftCost    = 50f;
        internal const float GraftCeiling = 95f;
        private const string TendrilId    = "bloodtendril";

        internal const float AncientMatterProgress = 1.11f;

        // ----------------------------------------------------------------
        // Ladders — every rung is a reading.
        // ----------------------------------------------------------------
        internal const float MoodleStep = 25f;

        internal const float CriticalFrom = 50f;

        internal const float OverlayFrom = 25f;

        internal const float HungerFrom   = 50f;
        internal const float AmbienceFrom = 25f;

        internal const float Rung1 = 25f;
        internal const float Rung2 = 50f;
        internal const float Rung3 = 75f;

        internal const float LootBonusRung2 = 0.25f;
        internal const float LootBonusRung3 = 0.5f;

        internal const float HeartbeatSpeedRung2 = 1.15f;
        internal const float HeartbeatSpeedRung3 = 1.35f;

        internal const float HeartbeatSpeedCap = 1.5f;

        internal const float AudioDistortRung1 = 0.5f;
        internal const float AudioDistortRung2 = 1.5f;
        internal const float AudioDistortRung3 = 3f;

        internal const float LightDistortRung3 = 0.4f;

        internal const float FoodSicknessReduction = 0.5f;

        internal const float MaterialRegenRung1 = 1f;
        internal const float MaterialRegenRung3 = 3f;

        internal const float BleedFrom   = 25f;
        internal const float BleedChance = 0.25f;

        internal const float TasteBadBelow      = 10f;
        internal const float TasteMediocreBelow = 25f;

        internal const float HealthPerPercent    = 0.015f;
        internal const float ClawWindow = 0.5f;

        internal const float WreckRange = 8f;

        // Condition of the blood tendril last seen in the bandage minigame.
        private static float wrapCondition = -1f;

        // Time of the last successful unarmed attack.
        internal static float lastClaw = -1000f;

        // ----------------------------------------------------------------
        // Reads
        // ----------------------------------------------------------------
        private static float PerSecond(float minutes)
        {
            return Cap / (minutes * 60f);
        }

        internal static float Progress(Body body)
        {
            // A missing body reads as 0, so it is never at the cap and never locks.
            if (body == null) return 0f;
            return body.GetStatus<VisceraeAssimilationStatus>().Progress;
        }

        /// <summary>Whole assimilation points of the local player's body.</summary>
        internal static int WholeProgress()
        {
            // Floored, so 49.9 counts as 49.
            return Mathf.FloorToInt(Progress(PlayerCamera.main != null ? PlayerCamera.main.body : null));
        }

        internal static bool AtMax(Body body)
        {
            return Progress(body) >= Cap;
        }

        /// <summary>
        /// THE LOCK — inside the Layer, a body at the cap refuses continuing and
        /// save-and-exit. Clients and single players answer from their own body;
        /// the host also asks every remote player.
        /// </summary>
        internal static bool Locked(WorldGeneration world)
        {
            if (!Viscerae.IsLayer(world)) return false;
            if (!MultiplayerApi.IsServer)
                return AtMax(PlayerCamera.main != null ? PlayerCamera.main.body : null);
            // On the host, any one body at the cap locks the run for everyone. Clients lock only
            // on their own body.
            if (AtMax(PlayerCamera.main != null ? PlayerCamera.main.body : null)) return true;
            foreach (Body other in VisceraeMultiplayerHelpers.GetRemotePlayers())
                if (AtMax(other)) return true;
            return false;
        }

        // ----------------------------------------------------------------
        // Writes — in a multiplayer run only the owner of the body shares the gain.
        // ----------------------------------------------------------------
        internal static void Add(Body body, float amount)
        {
            // Zero and negative amounts are ignored, so the meter never falls through Add.
            if (body == null || amount <= 0f) return;
            if (MultiplayerApi.IsRunning)
            {
                // Gains on a body this machine does not own are dropped. The owner's gain goes out
                // through ShareAssimilation instead of being applied here.
                if (!MultiplayerCompat.IsOwner(body)) return;
                MultiplayerCompat.ShareAssimilation(amount);
                return;
            }

            ApplyLocalProgress(body, amount);
        }

        static void ApplyLocalProgress(Body body, float amount)
        {
            VisceraeAssimilationStatus status = body.GetStatus<VisceraeAssimilationStatus>();
            status.Progress = Mathf.Min(Cap, status.Progress + amount);
            // Toughening follows the local player's whole points, whichever body gained here.
            ToughenAnatomy();
        }

        internal static void ApplySharedProgress(float amount)
        {
            if (amount <= 0f)
                return;

            // Shared gains always land on this machine's own body.
            Body body = MultiplayerCompat.LocalBody;
            if (body == null)
                return;

            ApplyLocalProgress(body, amount);
        }

        /// <summary>
        /// Adds up to a ceiling, never past it.
        /// </summary>
        internal static void AddUpTo(Body body, float amount, float ceiling)
        {
            // Progress 60, amount 50 and ceiling 95 adds 35. At or past the ceiling the difference
            // is zero or negative, and Add drops it.
            Add(body, Mathf.Min(amount, ceiling - Progress(body)));
        }

        /// <summary>
        /// Sets the meter outright, clamped to the cap.
        /// </summary>
        internal static void SetTo(Body body, float progress)
        {
            if (body == null) return;
            // Can lower the meter and skips the multiplayer share. Anatomy toughness does not drop
            // with it, since ToughenAnatomy acts only on a rise.
            body.GetStatus<VisceraeAssimilationStatus>().Progress = Mathf.Clamp(progress, 0f, Cap);
            ToughenAnatomy();
        }

        internal static void NoteClaw() { lastClaw = Time.time; }

    /// <summary>
    /// A body counts only if alive, within range and at MoodleStep (25) or more. Clients check only
    /// their own body. The host also checks remote players, which must be active as well.
    /// </summary>
    internal static bool AnyBodyNoticed(Vector2 position, float range)
    {
        Body local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (local != null && local.brainHealth > 0f && Vector2.Distance(position, (Vector2)local.transform.position) <= range && Progress(local) >= MoodleStep)
            return true;
        if (!MultiplayerApi.IsServer)
            return false;

        foreach (Body remote in VisceraeMultiplayerHelpers.GetRemotePlayers())
        {
            if (remote == null || !remote.gameObject.activeSelf || remote.brainHealth <= 0f)
                continue;
            if (Vector2.Distance(position, (Vector2)remote.transform.position) <= range && Progress(remote) >= MoodleStep)
                return true;
        }

        return false;
    }

    // ----------------------------------------------------------------
        // Readers
        // ----------------------------------------------------------------
        internal static float LootMultiplier(float progress)
        {
            // Ramps from 1.25 at 50 to 1.5 at 75, so the multiplier jumps from 1 to 1.25 at 50.
            // 62.5 gives 1.375. The span is MoodleStep, which equals Rung3 minus CriticalFrom.
            if (progress < CriticalFrom) return 1f;
            if (progress >= Rung3) return 1f + LootBonusRung3;
            float t = (progress - CriticalFrom) / MoodleStep;
            return 1f + Mathf.Lerp(LootBonusRung2, LootBonusRung3, t);
        }

        internal static float HeartbeatSpeedMultiplier(float progress)
        {
            // Jumps to 1.15 at 50, then climbs to HeartbeatSpeedCap at 75 and stays there. 62.5
            // gives 1.325.
            if (progress < CriticalFrom) return 1f;
            if (progress >= Rung3) return HeartbeatSpeedCap;
            float t = (progress - CriticalFrom) / MoodleStep;
            return Mathf.Lerp(HeartbeatSpeedRung2, HeartbeatSpeedCap, t);
        }

        internal static float AudioDistortion(float progress)
        {
            // Continuous: 0 at 25, 0.75 at 37.5, 1.5 at 50, 2.25 at 62.5, and 3 from 75 on.
            if (progress < OverlayFrom) return 0f;
            if (progress >= Rung3) return AudioDistortRung3;
            if (progress >= CriticalFrom)
            {
                float t = (progress - CriticalFrom) / MoodleStep;
                return Mathf.Lerp(AudioDistortRung2, AudioDistortRung3, t);
            }
            float s = (progress - OverlayFrom) / MoodleStep;
            return Mathf.Lerp(0f, AudioDistortRung2, s);
        }

        internal static float LightingDistortion(float progress)
        {
            // 0.2 at 87.5 and 0.4 at the cap.
            if (progress < Rung3) return 0f;
            float t = (progress - Rung3) / MoodleStep;
            return LightDistortRung3 * Mathf.Clamp01(t);
        }

        internal static float FoodSicknessMultiplier(float progress)
        {
            // Sickness is halved from 50 upward.
            return progress >= CriticalFrom
                ? FoodSicknessReduction
                : 1f;
        }

        internal static float MaterialRegenRate(float progress)
        {
            // Spans 50 points, not 25: 1 at 25, 2 at 50, and 3 from 75 on. Nothing below 25.
            if (progress < OverlayFrom) return 0f;
            if (progress >= Rung3) return MaterialRegenRung3;
            float t = (progress - OverlayFrom) / (Rung3 - OverlayFrom);
            return Mathf.Lerp(MaterialRegenRung1, MaterialRegenRung3, t);
        }

        internal static int MoodleIntensity(float progress)
        {
            // 0 below 25, 1 from 25, 2 from 50, 3 from 75. The cap's quotient of 4 is clamped to
            // 3.
            return Mathf.Clamp(Mathf.FloorToInt(progress / MoodleStep), 0, 3);
        }

        // ----------------------------------------------------------------
        // Cheat enforcement — tracked anatomy markers are toughened to the
        // whole points of the meter, and only ever upward within one world.
        // ----------------------------------------------------------------
        static WorldGeneration pricedWorld;
        static int pricedPercent;
        static readonly List<VisceraeAnatomyMarker> anatomy = new List<VisceraeAnatomyMarker>();

        internal static void Track(VisceraeAnatomyMarker marker)
        {
            WorldGeneration world = WorldGeneration.world;
            // A new world restarts the high-water mark, so its markers can be toughened again from
            // the first whole point.
            if (pricedWorld != world) { pricedWorld = world; pricedPercent = 0; }
            anatomy.Add(marker);
            // A marker that joins late is brought straight to the current whole points.
            marker.Toughen(WholeProgress());
        }

        internal static void Release(VisceraeAnatomyMarker marker)
        {
            anatomy.Remove(marker);
        }

        static void ToughenAnatomy()
        {
            int whole = WholeProgress();
            // Only a rise in whole points touches the markers, so 42.3 to 42.9 does nothing.
            if (whole <= pricedPercent) return;
            pricedPercent = whole;
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = anatomy.Count - 1; i >= 0; i--)
            {
                VisceraeAnatomyMarker marker = anatomy[i];
                if (marker == null) { anatomy.RemoveAt(i); continue; }
                marker.Toughen(whole);
            }
        }

        // ----------------------------------------------------------------
        // The wreck — a building below half health, struck by bare claws within
        // the claw window, pays the nearest living player in range: the keen
        // eyes pay more than anything else.
        // ----------------------------------------------------------------
        internal static void Wrecked(BuildingEntity building)
        {
            if (building == null) return;
            if (BuildingEntityHealth.GetHealth(building) >= 0.5f) return;

            // lastClaw is one shared stamp. The payee below is chosen by distance, not by who
            // struck.
            if (Time.time - lastClaw > ClawWindow) return;

            Body wrecker = null;
            if (MultiplayerApi.IsServer)
            {
                Vector3 wreckPos = building.transform.position;
                // On the host the nearest living, active player within WreckRange is paid. Because
                // the test is <=, a later player at the same distance wins the tie.
                float bestDist = WreckRange;
                Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (localBody != null && localBody.brainHealth > 0f)
                {
                    float d = Vector2.Distance(wreckPos, localBody.transform.position);
                    if (d <= bestDist) { bestDist = d; wrecker = localBody; }
                }
                foreach (Body other in VisceraeMultiplayerHelpers.GetRemotePlayers())
                {
                    if (other == null || !other.gameObject.activeSelf || other.brainHealth <= 0f)
                        continue;
                    float d = Vector2.Distance(wreckPos, other.transform.position);
                    if (d <= bestDist) { bestDist = d; wrecker = other; }
                }
            }
            else
            {
                // A client can only pay itself, and only within range.
                wrecker = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (wrecker == null || wrecker.brainHealth <= 0f)
                    return;
                if (Vector2.Distance(building.transform.position,
                                     wrecker.transform.position) > WreckRange)
                    return;
            }
            if (wrecker == null)
                return;

            // EyestalkId and AtroEyeId pay 4.5 against 1.05 for anything else. About 96 ordinary
            // wrecks fill the meter from empty.
            Add(wrecker, building.id == EyestalkId || building.id == AtroEyeId
                ? PerKeenWreck
                : PerWreck);
        }

        // ----------------------------------------------------------------
        // The bandage minigame — while it holds a blood tendril, every point of
        // condition the tendril loses pays PerWrap.
        // ----------------------------------------------------------------
        internal static void NoteWrapping(Body body)
        {
            MinigameBase minigame = MinigameBase.main;
            Item item = minigame != null && minigame.currentMinigame is BandageMinigame
                ? minigame.currentItem
                : null;
            if (item == null || item.id != TendrilId)
            {
                // -1 marks that no tendril is held, so the first frame with one only records its
                // condition.
                wrapCondition = -1f;
                return;
            }
            // Only loss pays: 80 down to 76.5 pays 3 × 3.5 = 10.5. A rise just moves the baseline.
            if (wrapCondition > item.condition)
                Add(body, PerWrap * (wrapCondition - item.condition));
            wrapCondition = item.condition;
        }

        // ----------------------------------------------------------------
        // The food character — the talker's verdict on eaten flesh follows the meter.
        // ----------------------------------------------------------------
        internal static void CommentOnFlesh(Body body)
        {
            float progress = Progress(body);
            if (progress < TasteBadBelow) { body.talker.EatBad(); return; }
            if (progress < TasteMediocreBelow) { body.talker.EatMediocre(); return; }
            body.talker.EatGood();
        }

        internal static void LogPatchStatus()
        {
            MethodInfo attack = AccessTools.Method(typeof(Body), "Attack");
            if (attack != null)
            {
                Patches.LogStatus(attack);
            }

            MethodInfo hungerRate = AccessTools.PropertyGetter(typeof(Body), nameof(Body.BaseHungerRate));
            if (hungerRate != null)
            {
                Patches.LogStatus(hungerRate);
            }
            MethodInfo worldTick = AccessTools.Method(typeof(WorldGeneration), "Update");
            if (worldTick != null)
            {
                Patches.LogStatus(worldTick);
            }

            MethodInfo continueRun = AccessTools.Method(typeof(WorldGeneration), nameof(WorldGeneration.ContinueRun));
            if (continueRun != null)
            {
                Patches.LogStatus(continueRun);
            }

            MethodInfo saveAndExit = AccessTools.Method(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit));
            if (saveAndExit != null)
            {
                Patches.LogStatus(saveAndExit);
            }

            MethodInfo blockDamage = AccessTools.Method(typeof(WorldGeneration), nameof(WorldGeneration.DamageBlock),
                new[] { typeof(Vector2Int), typeof(float), typeof(bool), typeof(bool), typeof(bool) });
            if (blockDamage != null)
            {
                Patches.LogStatus(blockDamage);
            }
        }
    }

    // ----------------------------------------------------------------
    // CLAWS — a successful unarmed attack stamps the claw time. Clients answer
    // only for their own body; the host answers for any body.
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(Body), nameof(Body.Attack))]
    static class VisceraeAssimilationClawPatch
    {
        [HarmonyPostfix]
        static void Stamp(Body __instance, AttackInfo atk, bool __result)
        {
            // Clients stamp only their own body's hits. The host stamps for any body.
            if (!MultiplayerApi.IsServer)
            {
                Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (__instance == null || __instance != localBody)
                    return;
            }
            else if (__instance == null)
            {
                return;
            }
            // Only a hit that landed and was unarmed opens the claw window.
            if (!__result || atk == null || !atk.unarmed) return;
            VisceraeAssimilation.NoteClaw();
        }
    }

    // ----------------------------------------------------------------
    // THE HUNGER MULTIPLIER — above half the meter, and while hunger is above
    // FullHunger, the base hunger rate rises with the meter.
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(Body), nameof(Body.BaseHungerRate), MethodType.Getter)]
    static class VisceraeAssimilationHungerPatch
    {
        private const float FullHunger   = 30f;

        [HarmonyPostfix]
        static void Burn(Body __instance, ref float __result)
        {
            // Applies only while hunger is above 30.
            if (__instance == null || __instance.hunger <= FullHunger) return;
            float progress = VisceraeAssimilation.Progress(__instance);
            if (progress <= VisceraeAssimilation.HungerFrom) return;
            // Scales by the points past 50 over the cap: ×1.25 at 75 and ×1.5 at 100.
            __result *= 1f + (progress - VisceraeAssimilation.HungerFrom) / VisceraeAssimilation.Cap;
        }
    }

    // ----------------------------------------------------------------
    // THE BLOCK — tissue torn by bare claws pays the nearest player, and a
    // broken flesh tile may bleed once someone's meter is past BleedFrom.
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.DamageBlock),
        new[] { typeof(Vector2Int), typeof(float), typeof(bool), typeof(bool), typeof(bool) })]
    static class VisceraeAssimilationBleedPatch
    {
        // The tile under the pick, read before the mine runs — afterward it is
        // empty and can no longer be seen.
        private static ushort tornTile;

        [HarmonyPrefix]
        static void Record(WorldGeneration __instance, Vector2Int pos)
        {
            // One slot. The postfix of this same call reads what its prefix stored here.
            tornTile = __instance.GetBlock(pos);
        }

        [HarmonyPostfix]
        static void Bleed(WorldGeneration __instance, Vector2Int pos, bool ignoreLoot)
        {
            // With ignoreLoot set, neither the pay nor the bleed happens.
            if (ignoreLoot) return;
            // Skip if the tile survived — only a block that broke under this hit counts.
            if (__instance.GetBlock(pos) != 0) return;

            // Tissue torn with bare claws pays the nearest living player in range.
            if (Viscerae.IsTissue(tornTile) && Time.time - VisceraeAssimilation.lastClaw <= VisceraeAssimilation.ClawWindow)
            {
                Vector2 tornAt = pos;
                Body clawer = null;
                if (MultiplayerApi.IsServer)
                {
                    float bestDist = VisceraeAssimilation.WreckRange;
                    Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                    if (localBody != null && localBody.brainHealth > 0f)
                    {
                        float d = Vector2.Distance(tornAt, localBody.transform.position);
                        if (d <= bestDist) { bestDist = d; clawer = localBody; }
                    }
                    foreach (Body other in VisceraeMultiplayerHelpers.GetRemotePlayers())
                    {
                        if (other == null || !other.gameObject.activeSelf || other.brainHealth <= 0f)
                            continue;
                        float d = Vector2.Distance(tornAt, other.transform.position);
                        if (d <= bestDist) { bestDist = d; clawer = other; }
                    }
                }
                else
                {
                    clawer = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                    if (clawer == null || clawer.brainHealth <= 0f
                        || Vector2.Distance(tornAt, clawer.transform.position) > VisceraeAssimilation.WreckRange)
                        clawer = null;
                }
                // At 0.2 each, 500 clawed tissue blocks fill the meter from empty.
                if (clawer != null)
                    VisceraeAssimilation.Add(clawer, VisceraeAssimilation.PerBlock);
            }

            // The bleed needs no claw, so any broken flesh tile can bleed.
            if (!Viscerae.Contains(Viscerae.fleshTiles, tornTile)) return;

            Body bleeder = null;
            if (MultiplayerApi.IsServer)
            {
                Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                // Bleeding checks neither distance nor life. The host tries its own body first,
                // then the first remote player past BleedFrom. The test is strictly above 25, so
                // exactly 25 does not bleed.
                if (localBody != null && VisceraeAssimilation.Progress(localBody) > VisceraeAssimilation.BleedFrom)
                    bleeder = localBody;
                else
                {
                    foreach (Body other in VisceraeMultiplayerHelpers.GetRemotePlayers())
                    {
                        if (other != null && VisceraeAssimilation.Progress(other) > VisceraeAssimilation.BleedFrom)
                        {
                            bleeder = other;
                            break;
                        }
                    }
                }
            }
            else
            {
                bleeder = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (bleeder == null || VisceraeAssimilation.Progress(bleeder) <= VisceraeAssimilation.BleedFrom) return;
            }
            if (bleeder == null) return;

            // Random.value below 0.25 bleeds, about one broken tile in four.
            if (UnityEngine.Random.value >= VisceraeAssimilation.BleedChance) return;

            FluidManager.main.SetLiquid(pos.x, pos.y, Viscerae.BloodByte);
        }
    }

    // ----------------------------------------------------------------
    // THE LOCK — at the cap inside the Layer, forced walking and the save panel
    // are cancelled, and the player refuses to leave at most once every
    // RefusalEvery seconds.
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(WorldGeneration), "Update")]
    static class VisceraeAssimilationLockPatch
    {
        private const string RefusalKey = "visceraeassimilationrefuse";
        private const string RefusalLine = "<color=red>I don't feel like leaving.</color>";
        private const float RefusalEvery = 12f;

        /// <summary>
        /// Starts far in the past so the first refusal is spoken at once.
        /// </summary>
        private static float refusalAt = -1000f;

        [HarmonyPostfix]
        static void Stay(WorldGeneration __instance)
        {
            if (__instance == null || !Viscerae.IsLayer(__instance)) return;

            // MULTIPLAYER: on the host, the local player first, then any remote
            // player at the cap; clients have only themselves.
            Body owner = null;
            if (MultiplayerApi.IsServer)
            {
                Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                // Only one body is handled per frame: the local one if at the cap, otherwise the
                // first remote one at the cap.
                if (localBody != null && VisceraeAssimilation.AtMax(localBody))
                    owner = localBody;
                else
                {
                    foreach (var other in VisceraeMultiplayerHelpers.GetRemotePlayers())
                    {
                        if (other != null && VisceraeAssimilation.AtMax(other))
                        {
                            owner = other;
                            break;
                        }
                    }
                }
            }
            else
            {
                owner = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (owner == null || !VisceraeAssimilation.AtMax(owner)) return;
            }
            if (owner == null) return;

            bool grip = owner.forceWalk
                || (__instance.savePanel != null && __instance.savePanel.activeSelf);

            if (!grip) return;

            // Reasserted every frame while held, so forced walking and the save panel cannot stay
            // on at the cap.
            owner.forceWalk = false;
            if (__instance.savePanel != null)
                __instance.savePanel.SetActive(false);

            // Rate-limits only the spoken line, since the cancelling above runs every frame.
            // refusalAt is shared, so one refusal silences every body for 12 seconds.
            if (Time.time - refusalAt < RefusalEvery) return;
            refusalAt = Time.time;
            if (owner.talker != null)
                owner.talker.Talk(LocaleRegistry.Get(RefusalKey, RefusalLine), null, true, false);
        }
    }

    // Continuing is refused while the run is locked.
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.ContinueRun))]
    static class VisceraeAssimilationContinuePatch
    {
        [HarmonyPrefix]
        static bool Refuse(WorldGeneration __instance)
        {
            // Returning false skips ContinueRun itself.
            return !VisceraeAssimilation.Locked(__instance);
        }
    }

    // Save-and-exit is refused while the run is locked.
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit))]
    static class VisceraeAssimilationSaveExitPatch
    {
        [HarmonyPrefix]
        static bool Refuse(WorldGeneration __instance)
        {
            // Returning false skips SaveAndExit itself.
            return !VisceraeAssimilation.Locked(__instance);
        }
    }

    // ----------------------------------------------------------------
    // BIOLOGICAL REGEN — inside the Layer, damaged tissue blocks heal at the
    // rate the local player's meter sets.
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(WorldGeneration), "Update")]
    static class VisceraeAssimilationRegenPatch
    {
        private const float RegenTick = 0.5f;   // seconds between regeneration steps

        private static float regenAt;

        [HarmonyPostfix]
        static void Regenerate(WorldGeneration __instance)
        {
            if (__instance == null || !Viscerae.IsLayer(__instance)) return;
            // Steps run every half second, not every frame.
            if (Time.time - regenAt < RegenTick) return;
            regenAt = Time.time;

            // Only the local player's meter sets the rate, on the host as well.
            float rate = VisceraeAssimilation.MaterialRegenRate(VisceraeAssimilation.Progress(PlayerCamera.main != null ? PlayerCamera.main.body : null));
            if (rate <= 0f) return;

            // At meter 50 the rate is 2, so each step takes 1 off each damaged tissue block.
            float drop = rate * RegenTick;
            List<BlockDamage> damages = __instance.blockDamages;
            if (damages == null) return;

            // Walked backwards because healed entries are removed in place.
            for (int i = damages.Count - 1; i >= 0; i--)
            {
                BlockDamage damage = damages[i];
                if (damage == null) continue;
                // Only tissue blocks heal. Other damage is left as it is.
                if (!Viscerae.IsTissue(__instance.GetBlock(damage.pos))) continue;

                damage.damage = Mathf.Max(0f, damage.damage - drop);
                if (damage.damage <= 0f)
                    damages.RemoveAt(i);
            }
        }
    }
}
