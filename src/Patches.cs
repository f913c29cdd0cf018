/*
 * Hooks this plug-in into the game's world generation, and tunes a few creature, console and
 * dialogue behaviours. On custom layers, coroutine postfixes replace or wrap the IEnumerator a
 * generation step returns, so the custom step runs in place of the vanilla body or after it
 * finishes. Transpilers route writes of biomeDepth in RegenerateWorld through
 * LayerRouting.CommitDepth, and hide a custom layer from checks that compare biomeDepth with 5.
 * Static state shared between patches includes the held time scale, the saved modifier pool and
 * the RecentTicks list, which the Clear prefix empties. WorldPlaceChip and the QoL_Unknown hooks
 * are patched by hand rather than through attributes.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using CUCoreLib.Worldgen;
using UnityEngine;
using BepInEx.Bootstrap;

namespace NewDescents;

/// <summary>
/// Holds the hand-installed patches and the status logging, with the attribute-driven patch classes
/// nested inside it.
/// </summary>
internal class Patches
{
    /// <summary>
    /// Patches WorldPlaceChip by hand so the patch can be skipped in the demo and so a missing
    /// method is logged rather than passed to Harmony.
    /// </summary>
    internal static void InstallFullGamePatches(Harmony harmony)
    {
        // In the demo, nothing is patched here, and the chip step keeps its vanilla behaviour.
        if (LayerRouting.Demo) return;
        var placedChip = AccessTools.Method(
            typeof(WorldGeneration), nameof(WorldGeneration.WorldPlaceChip));
        // A null lookup means the method could not be found; the postfix is not installed and chip
        // placement stays vanilla, as the error text says.
        if (placedChip == null)
        {
            Plugin.Logger.LogError("WorldGeneration.WorldPlaceChip is gone; a custom layer in insert mode keeps the chip of the vanilla layer it replaced.");
            return;
        }
        harmony.Patch(placedChip, postfix: new HarmonyMethod(
            typeof(WorldGenerationPatch), nameof(WorldGenerationPatch.AvoidDuplicateChip)));
    }
    /// <summary>
    /// Logs one line that lists each named WorldGeneration method with its patch count from
    /// OwnCount, for example "WorldGenerateTerrain=1", or "=MISSING" when the method cannot be
    /// found.
    /// </summary>
    internal static void LogWorldGenerationPatchStatus()
    {
        string[] methods =
        {
            "WorldGenerateTerrain", "WorldPlaceEntities", "WorldCreateBackground",
            "WorldPlaceChip", "WorldPreprocess", "FinishWorldGeneration",
            "RegenerateWorld", "Update"
        };
        Plugin.Logger.LogInfo("World generation patches: " + string.Join(", ", methods.Select(OwnCount)));
    }

    // Reports how many of this plug-in's patches sit on a target; an unpatched or missing one is a warning.
    internal static void LogStatus(MethodBase target)
    {
        int count = Ours(target);
        if (count > 0) Plugin.Logger.LogInfo($"{target.DeclaringType?.Name}.{target.Name}: {count} patch(es) applied.");
        else Plugin.Logger.LogWarning($"{target?.DeclaringType?.Name}.{target?.Name ?? "(missing method)"}: no patch applied.");
    }

    /// <summary>
    /// Counts patches on the method itself and on its enumerator's MoveNext, because transpilers on
    /// coroutine bodies attach to the state machine rather than to the method that returns it.
    /// </summary>
    private static string OwnCount(string method)
    {
        var original = AccessTools.Method(typeof(WorldGeneration), method);
        if (original == null) return method + "=MISSING";
        int count = Ours(original) + Ours(AccessTools.EnumeratorMoveNext(original));
        return method + "=" + count;
    }

    /// <summary>
    /// Counts only prefixes, postfixes and transpilers whose owner is Plugin.ModGUID; finalizers
    /// and other mods' patches are ignored. A null target or an unpatched method gives 0.
    /// </summary>
    private static int Ours(MethodBase target)
    {
        var info = target == null ? null : Harmony.GetPatchInfo(target);
        if (info == null) return 0;
        return info.Prefixes.Count(patch => patch.owner == Plugin.ModGUID)
            + info.Postfixes.Count(patch => patch.owner == Plugin.ModGUID)
            + info.Transpilers.Count(patch => patch.owner == Plugin.ModGUID);
    }

    /// <summary>
    /// Patches on WorldGeneration; the static fields below are shared by every instance and every
    /// frame.
    /// </summary>
    [HarmonyPatch]
    internal static class WorldGenerationPatch
    {
        /// <summary>
        /// While a custom layer generates, the simulation runs at 1% of real speed.
        /// </summary>
        private const float LoadingTimeScale = 0.01f;
        /// <summary>
        /// True while SlowSimWhileLayerLoads owns Time.timeScale, so the value in use before
        /// loading is captured only once per load.
        /// </summary>
        private static bool holdsLoadingTimeScale;
        private static float timeScaleBeforeLoad = 1f;
        /// <summary>
        /// Set by AppendDeferred for the length of its one-physics-step wait. Unity runs fixed
        /// steps on scaled time, so at 0.01 that wait would last about a hundred times longer.
        /// </summary>
        private static bool waitsForPhysicsStep;

        /// <summary>
        /// Runs before the vanilla Clear, emptying per-world caches so they hold no entities or
        /// tick entries from the world being cleared.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Clear))]
        [HarmonyPrefix]
        private static void ClearWorldCaches()
        {
            ToxicGrassCulling.Clear();
            GringlevineLightCulling.Clear();
            TickThreatMusicPatch.RecentTicks.Clear();
        }

        /// <summary>
        /// Resets layer routing for the new WorldGeneration before the debug start layer is applied
        /// to it.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "Awake")]
        [HarmonyPostfix]
        private static void InitializeRoute(WorldGeneration __instance)
        {
            LayerRouting.Reset(__instance);
            DebugStartLayer.ApplyOnWorldAwake(__instance);
        }

        [HarmonyPatch(typeof(WorldGeneration), "Start")]
        [HarmonyPostfix]
        private static void SetLayerTitle(WorldGeneration __instance)
        {
            LayerRouting.Observe(__instance);
            ToxicCaverns.LoadTitle(__instance);
            Viscerae.LoadTitle(__instance);
        }

        /// <summary>
        /// On a custom layer, the vanilla terrain enumerator is replaced. Append gets null as the
        /// original, so the vanilla body is never advanced and the loading text is set here. Custom
        /// terrain is built on the new enumerator's first MoveNext.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.WorldGenerateTerrain))]
        [HarmonyPostfix]
        private static void GenerateCustomTerrain(WorldGeneration __instance, ref IEnumerator __result)
        {
            if (!LayerRouting.IsCustom(__instance)) return;
            __instance.SetLoadingText("gencreatingterrain");
            __result = Append(__instance, null, () =>
            {
                ToxicCaverns.GenerateTerrain(__instance);
                Viscerae.GenerateTerrain(__instance);
            });
        }

        /// <summary>
        /// Same replacement as for terrain, but deferred by one physics step. LayerSpawn.Secure
        /// runs after both layers have placed their entities.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlaceEntities")]
        [HarmonyPostfix]
        private static void PlaceCustomEntities(WorldGeneration __instance, ref IEnumerator __result)
        {
            if (!LayerRouting.IsCustom(__instance)) return;
            __instance.SetLoadingText("genplacingentities");
            __result = AppendDeferred(__instance, null, world =>
            {
                ToxicCaverns.PlaceEntities(world);
                Viscerae.PlaceEntities(world);
                LayerSpawn.Secure(world);
            });
        }

        /// <summary>
        /// Runs on every layer. The vanilla placement coroutine runs to completion first, and the
        /// custom placement and starter kit are applied afterwards.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.WorldPlacePlayer))]
        [HarmonyPostfix]
        private static void PlaceCustomLayerPlayer(WorldGeneration __instance, ref IEnumerator __result)
        {
            __result = Append(__instance, __result, () =>
            {
                ToxicCaverns.PlacePlayerAtTop(__instance);
                Viscerae.PlacePlayerAtTop(__instance);
                DebugStartLayer.GiveStarterKit(__instance);
            });
        }

        /// <summary>
        /// Wraps the vanilla finish coroutine, so the environment, dialogue, loading tip and
        /// autofill refresh run only after vanilla generation has fully finished.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.FinishWorldGeneration))]
        [HarmonyPostfix]
        private static void ApplyCustomEnvironmentAfterGeneration(WorldGeneration __instance, ref IEnumerator __result)
        {
            __result = Append(__instance, __result, () =>
            {
                ToxicCaverns.ApplyEnvironment(__instance);
                Viscerae.ApplyEnvironment(__instance);
                LayerDialogue.OnLayerLoaded(__instance);
                LoadingTips.ShowRandomTip();
                ToxicCaverns.RefreshSkipLayerAutofill();
                if (__instance.biomeProfiles != null && __instance.biomeDepth < __instance.biomeProfiles.Length)
                    _ = __instance.biomeProfiles[__instance.biomeDepth];
            });
        }

        /// <summary>
        /// Runs after the vanilla ambient-light update, so the custom environment is applied again
        /// on top of whatever vanilla just set.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.UpdateAmbientLight))]
        [HarmonyPostfix]
        private static void ApplyCustomAmbientLight(WorldGeneration __instance)
        {
            ToxicCaverns.ApplyEnvironment(__instance);
            Viscerae.ApplyEnvironment(__instance);
        }

        /// <summary>
        /// Runs every frame after the vanilla Update and keeps routing, remote route state, rain
        /// tint and the layer-choice UI current.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "Update")]
        [HarmonyPostfix]
        private static void UpdateRouteAndRain(WorldGeneration __instance)
        {
            LayerRouting.Observe(__instance);
            LayerRoutePersistence.ApplyPendingRemote(__instance);
            ToxicCaverns.ApplyRainTint(__instance);
            Viscerae.ApplyRainTint(__instance);
            LayerChoiceUI.Update(__instance);
        }

        /// <summary>
        /// For an iterator method, a Harmony prefix runs when the coroutine is requested, before
        /// any of its body executes, so the presentation is in place for the whole preprocess.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPreprocess")]
        [HarmonyPrefix]
        private static void PreparePresentation(WorldGeneration __instance)
        {
            LayerRouting.ApplyPresentation(__instance);
        }

        /// <summary>
        /// Custom layers get no vanilla background. The replacement enumerator finishes on its
        /// first MoveNext.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.WorldCreateBackground))]
        [HarmonyPostfix]
        private static void ReplaceCustomBackground(WorldGeneration __instance, ref IEnumerator __result)
        {
            if (!LayerRouting.IsCustom(__instance)) return;
            __instance.SetLoadingText("gencreatingbackground");
            __result = Empty();
        }

        /// <summary>
        /// Postfix installed by InstallFullGamePatches. In insert mode on a custom layer, the chip
        /// step yields nothing, so no vanilla chip is placed alongside the layer's own.
        /// </summary>
        internal static void AvoidDuplicateChip(WorldGeneration __instance,
            ref IEnumerator __result)
        {
            if (LayerRouting.IsCustom(__instance) && LayerRouting.InsertMode)
                __result = Empty();
        }

        /// <summary>
        /// An enumerator whose first MoveNext returns false, so anything waiting on it continues at
        /// once.
        /// </summary>
        private static IEnumerator Empty()
        {
            yield break;
        }

        [HarmonyPatch(typeof(WorldGeneration), "Update")]
        [HarmonyPostfix]
        private static void SpeakAtLayerBottom(WorldGeneration __instance)
        {
            LayerDialogue.NoteBottomPrompt(__instance);
        }

        /// <summary>
        /// Below 32.5 degrees, snow builds toward 1 at 0.0125 per second, so an empty-to-full build
        /// takes 80 s. Otherwise it melts toward 0 at 0.02 per second, so full-to-empty takes 50 s.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "Update")]
        [HarmonyPostfix]
        private static void AccumulateSnowOnToxicLayer(WorldGeneration __instance)
        {
            if (!ToxicCaverns.IsLayer(__instance)) return;
            if (PlayerCamera.main == null || PlayerCamera.main.body == null) return;
            if (PlayerCamera.main.body.temperature < 32.5f)
            {
                PlayerCamera.main.body.snowAmount = Mathf.MoveTowards(
                    PlayerCamera.main.body.snowAmount, 1f, Time.deltaTime * 0.0125f);
            }
            else
            {
                PlayerCamera.main.body.snowAmount = Mathf.MoveTowards(
                    PlayerCamera.main.body.snowAmount, 0f, Time.deltaTime * 0.02f);
            }
        }

        /// <summary>
        /// Example: with timeScale 1, a custom layer's generation holds 0.01 and saves 1. When
        /// generatingWorld turns false, or during AppendDeferred's physics wait, the saved 1 is
        /// restored. A later load saves the scale again.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "Update")]
        [HarmonyPostfix]
        private static void SlowSimWhileLayerLoads(WorldGeneration __instance)
        {
            bool customLayerLoading = __instance.generatingWorld && !waitsForPhysicsStep &&
                (ToxicCaverns.IsLayer(__instance) || Viscerae.IsLayer(__instance));
            if (customLayerLoading)
            {
                if (!holdsLoadingTimeScale)
                {
                    holdsLoadingTimeScale = true;
                    timeScaleBeforeLoad = Time.timeScale;
                }
                // Re-applied every frame while loading, so any other change to timeScale during
                // the load is overridden until the hold ends.
                if (Time.timeScale != LoadingTimeScale)
                    Time.timeScale = LoadingTimeScale;
            }
            else if (holdsLoadingTimeScale)
            {
                holdsLoadingTimeScale = false;
                Time.timeScale = timeScaleBeforeLoad;
            }
        }

        // On the custom layers, the flooded, dry and foggy modifiers are left
        // out of the pool while layer modifiers are applied.
        private static LayerModifier[] vanillaModifierPool;

        /// <summary>
        /// Swaps in a filtered pool just before vanilla picks modifiers. The original array is
        /// saved only when filtering removed something. For example, a pool of 8 that contains one
        /// FoggyModifier becomes 7, and the 8 are kept for the postfix.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyPrefix]
        private static void ExcludeClashingModifiers(WorldGeneration __instance)
        {
            if (!ToxicCaverns.IsLayer(__instance) && !Viscerae.IsLayer(__instance)) return;

            var available = LayerModifier.availableModifiers;
            var filtered = available.Where(m =>
                !(m is FloodedModifier) && !(m is DryModifier) && !(m is FoggyModifier)).ToArray();
            // Nothing was removed, so nothing is saved; the postfix's null check then leaves the
            // pool alone.
            if (filtered.Length == available.Length) return;

            vanillaModifierPool = available;
            LayerModifier.availableModifiers = filtered;
        }

        /// <summary>
        /// Puts the saved vanilla pool back and clears the saved copy, so a later call on a vanilla
        /// layer has nothing stale to restore.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyPostfix]
        private static void RestoreLayerModifierPool()
        {
            if (vanillaModifierPool == null) return;
            LayerModifier.availableModifiers = vanillaModifierPool;
            vanillaModifierPool = null;
        }

        /// <summary>
        /// Yields every item of the original first, so callers still wait on whatever vanilla
        /// yields, then runs the action once. With a null original, the action runs on the first
        /// MoveNext and the enumerator ends without yielding anything.
        /// </summary>
        private static IEnumerator Append(WorldGeneration world, IEnumerator original, Action after)
        {
            if (original != null)
            {
                while (original.MoveNext()) yield return original.Current;
            }
            after?.Invoke();
        }

        /// <summary>
        /// Like Append, but after the original it waits for one fixed update and syncs transforms,
        /// so physics queries made during placement see colliders where the terrain step left them.
        /// </summary>
        private static IEnumerator AppendDeferred(WorldGeneration world, IEnumerator original, Action<WorldGeneration> after)
        {
            if (original != null)
            {
                while (original.MoveNext()) yield return original.Current;
            }
            // Wait one physics step, then sync transforms before placing.
            waitsForPhysicsStep = true;
            // While waitsForPhysicsStep is set, SlowSimWhileLayerLoads releases the 0.01 scale, so
            // this fixed step arrives at normal pace.
            yield return new WaitForFixedUpdate();
            waitsForPhysicsStep = false;
            Physics2D.SyncTransforms();
            after?.Invoke(world);
        }

        /// <summary>
        /// twice maps to a move of 2 layers, otherwise 1. As a postfix on an iterator method, this
        /// runs before the coroutine body does, so Prepare happens before the depth stores that
        /// RouteDepthPatch redirects.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.RegenerateWorld))]
        [HarmonyPostfix]
        private static void ResolveRegeneration(WorldGeneration __instance, bool twice)
        {
            int requestedMove = twice ? 2 : 1;
            if (!LayerRouting.IsAuthority ||
                !LayerRouting.NeedsRouting(__instance, requestedMove)) return;
            LayerRouting.Prepare(__instance, requestedMove);
        }

    }

    /// <summary>
    /// Transpiles the MoveNext of RegenerateWorld's state machine, where that coroutine's body
    /// lives.
    /// </summary>
    [HarmonyPatch]
    internal static class RouteDepthPatch
    {
        // Routes the two biomeDepth stores in RegenerateWorld's state machine
        // through LayerRouting.CommitDepth.
        internal static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(WorldGeneration), "RegenerateWorld")
        );
        /// <summary>
        /// Each stfld of biomeDepth becomes a static call to CommitDepth. The stack already holds
        /// the WorldGeneration and the new depth, so CommitDepth receives them as its two arguments
        /// in the same order.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo depth = AccessTools.Field(typeof(WorldGeneration), "biomeDepth");
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.StoresField(depth))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LayerRouting), nameof(LayerRouting.CommitDepth));
                    matches++;
                }
                yield return instruction;
            }
            // Anything other than exactly two stores throws, so the patch fails as a whole rather
            // than routing only some depth changes.
            if (matches != 2) throw new System.InvalidOperationException("RegenerateWorld depth stores changed.");
        }
    }

    // Where biomeDepth is compared with 5, a custom layer reads as depth -1.
    [HarmonyPatch]
    internal static class FrozenPresentationPatch
    {
        /// <summary>
        /// Update is patched directly; the two coroutines are patched through their MoveNext, where
        /// their comparisons live.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WorldGeneration), "Update");
            yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(WorldGeneration), "WorldPreprocess"));
            yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(WorldGeneration), "FinishWorldGeneration"));
        }
        /// <summary>
        /// Replaces an ldfld, which pops the instance and pushes the depth, with a one-argument
        /// static call of the same stack shape. A custom layer at depth 5 reads as -1, so a
        /// comparison with 5 fails.
        /// </summary>
        private static int VisualDepth(WorldGeneration world) =>
            LayerRouting.IsCustom(world) ? -1 : world.biomeDepth;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            FieldInfo depth = AccessTools.Field(typeof(WorldGeneration), "biomeDepth");
            for (int i = 0; i < codes.Count; i++)
            {
                // Only a biomeDepth load directly followed by the constant 5 is rewritten. Other
                // uses of biomeDepth are left as they are, and finding no match at all is not an
                // error.
                if (i + 1 < codes.Count &&
                    codes[i].LoadsField(depth) && codes[i + 1].LoadsConstant(5))
                {
                    codes[i].opcode = OpCodes.Call;
                    codes[i].operand = AccessTools.Method(typeof(FrozenPresentationPatch), nameof(VisualDepth));
                }
                yield return codes[i];
            }
        }
    }

    // On the custom layers, tick threat music only plays once three live ticks
    // near the player have asked for it within five seconds.
    [HarmonyPatch(typeof(SpiderHandler), nameof(SpiderHandler.PlayThreatMusic))]
    internal static class TickThreatMusicPatch
    {
        /// <summary>
        /// Pairs each tick that asked for music with the Time.time of its request; ClearWorldCaches
        /// empties it when the world is cleared.
        /// </summary>
        internal static readonly List<KeyValuePair<BuildingEntity, float>> RecentTicks =
            new List<KeyValuePair<BuildingEntity, float>>();
        /// <summary>
        /// Returning true runs the vanilla PlayThreatMusic, and false suppresses it. Vanilla layers
        /// and spiders that are not ticks pass through unchanged, while a tick with no player body
        /// gets no music.
        /// </summary>
        [HarmonyPrefix]
        private static bool AllowSwarmMusic(SpiderHandler __instance)
        {
            var world = WorldGeneration.world;
            if (!ToxicCaverns.IsLayer(world) && !Viscerae.IsLayer(world)) return true;
            if (!TickSparesStabbersPatch.IsTick(__instance.name)) return true;
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null) return false;

            float time = Time.time;
            var self = __instance.GetComponent<BuildingEntity>();
            // Walks backwards so RemoveAt does not skip entries. The walk drops destroyed ticks,
            // entries under 0.5 health, entries older than 5 s and entries more than 20 units from
            // the player (squared, 400). It also drops the caller's own entry, so each tick counts
            // once and its time is refreshed.
            for (int i = RecentTicks.Count - 1; i >= 0; i--)
            {
                var entry = RecentTicks[i];
                if (entry.Key == null || entry.Key == self || BuildingEntityHealth.GetHealth(entry.Key) < 0.5f ||
                    time - entry.Value > 5f || ((Vector2)entry.Key.transform.position - (Vector2)body.transform.position).sqrMagnitude > 20f * 20f)
                {
                    RecentTicks.RemoveAt(i);
                }
            }
            // A caller that is not a live tick within range is neither recorded nor allowed to
            // start music.
            if (self == null || BuildingEntityHealth.GetHealth(self) < 0.5f || ((Vector2)self.transform.position - (Vector2)body.transform.position).sqrMagnitude > 20f * 20f) return false;
            RecentTicks.Add(new KeyValuePair<BuildingEntity, float>(self, time));
            // Example: ticks A at t=0 and B at t=2 are recorded, then C asks at t=3; the count
            // reaches 3 and music plays. If D asks at t=6, A is pruned because 6−0 > 5.
            return RecentTicks.Count >= 3;
        }
    }
    [HarmonyPatch(typeof(SpikeStabberScript), nameof(SpikeStabberScript.OnTriggerEnter2D))]
    internal static class TickSparesStabbersPatch
    {
        /// <summary>
        /// Matches on a case-insensitive name prefix, so both plain and suffixed spawn names count.
        /// </summary>
        internal static bool IsTick(string name) => name.StartsWith("cavetick", System.StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("overgrowntick", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// On custom layers, the vanilla trigger is skipped when the entering collider's root
        /// object is a tick, so stabbers neither react to nor hurt ticks there. A null collision is
        /// passed to vanilla.
        /// </summary>
        [HarmonyPrefix]
        private static bool IgnoreTick(Collider2D collision)
        {
            var world = WorldGeneration.world;
            if (!ToxicCaverns.IsLayer(world) && !Viscerae.IsLayer(world)) return true;
            return collision == null || !IsTick(collision.transform.root.name);
        }
    }

    // The boss is not stunned by animal hits.
    [HarmonyPatch(typeof(SpiderHandler), "AnimalHit")]
    internal static class ElderWallStriderNoStunPatch
    {
        /// <summary>
        /// Postfix, so it clears the stun that the vanilla AnimalHit just set, and only for the
        /// boss subclass.
        /// </summary>
        [HarmonyPostfix]
        private static void ClearBossHitStun(SpiderHandler __instance)
        {
            if (__instance is ElderWallStriderSpider) __instance.stunTime = 0f;
        }
    }

    // The boss replaces the stock FixedUpdate with its own steering toward
    // its target, and rests while the player is far away.
    [HarmonyPatch(typeof(SpiderHandler), "FixedUpdate")]
    internal static class ElderWallStriderVanillaMotion
    {
        /// <summary>
        /// Private SpiderHandler fields read by reflection. Either may fail to resolve, and the
        /// code below falls back when they do.
        /// </summary>
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(SpiderHandler), "maxHealth");
        private static readonly FieldInfo TimeOffsetField = AccessTools.Field(typeof(SpiderHandler), "timeOffset");

        /// <summary>
        /// For the boss, this always returns false, so the vanilla FixedUpdate never runs for it;
        /// other spiders are untouched. A boss more than 200 units from the player (squared, 40000)
        /// is held still.
        /// </summary>
        [HarmonyPrefix]
        private static bool DriveWithRightAxis(SpiderHandler __instance)
        {
            if (!(__instance is ElderWallStriderSpider)) return true;
            var rb = __instance.GetComponent<Rigidbody2D>();
            if (rb == null) return false;

            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null &&
                ((Vector2)body.transform.position - (Vector2)__instance.transform.position).sqrMagnitude > 200f * 200f)
            {
                rb.velocity = Vector2.zero;
                rb.angularVelocity = 0f;
                return false;
            }

            // A static body cannot take forces, so it is only held by the distance check above.
            if (rb.bodyType != RigidbodyType2D.Static)
            {
                Vector2 direction = __instance.target - (Vector2)__instance.transform.position;
                // Steering acts only while more than 1.5 units from the target and not stunned.
                if (direction.magnitude > 1.5f && __instance.stunTime <= 0f)
                {
                    var building = __instance.GetComponent<BuildingEntity>();
                    // Max health comes from the field, falls back to current health, then to 1.
                    // Values under 0.01 become 1, so the division below never divides by about
                    // zero.
                    float maxHealth = MaxHealthField != null ? (float)MaxHealthField.GetValue(__instance) :
                        (building != null ? BuildingEntityHealth.GetHealth(building) : 1f);
                    if (maxHealth < 0.01f) maxHealth = 1f;
                    // Example: max 100, health 40 gives Lerp(40,100,0.25)=55, so stiffness is
                    // 0.55. Full health gives 1, and zero health gives 0.25.
                    float stiffness = Mathf.Lerp(
                        building != null ? BuildingEntityHealth.GetHealth(building) : maxHealth,
                        maxHealth,
                        0.25f) / maxHealth;
                    float timeOffset = TimeOffsetField != null ? (float)TimeOffsetField.GetValue(__instance) : 0f;

                    // transform.right is the boss's forward axis. Thrust is applied only when the
                    // target lies within 30 degrees of it.
                    float angle = Vector2.SignedAngle(__instance.transform.right, direction.normalized);
                    if (Mathf.Abs(angle) <= 30f)
                    {
                        // Inside FixedUpdate, Time.deltaTime is the fixed step, so with a 0.02 s
                        // step the 50 factor cancels it. The force is then
                        // 0.6·moveForce·stiffness, cut to a quarter once timeOffset reaches 0.1.
                        rb.AddForce(
                            direction.normalized *
                            (__instance.moveForce * 0.6f) *
                            Time.deltaTime * stiffness *
                            50f *
                            (timeOffset < 0.1f ? 1f : 0.25f));
                    }

                    // Torque uses the angle clamped to ±10 degrees, and spin is damped by 8% per
                    // step. The cap of 10/fixedDeltaTime degrees per second limits turning to 10
                    // degrees per step, for example 500 at a 0.02 s step.
                    float limited = Mathf.Clamp(angle, -10f, 10f);
                    rb.AddTorque(limited * rb.mass * __instance.lookForceMult * 5f * 1.2f);
                    rb.angularVelocity *= 0.92f;
                    float exactCap = 10f / Mathf.Max(Time.fixedDeltaTime, 0.0001f);
                    rb.angularVelocity = Mathf.Clamp(rb.angularVelocity, -exactCap, exactCap);
                }
                else if (__instance.stunTime <= 0f)
                {
                    // Close to the target and not stunned, leftover spin decays by 5% per step;
                    // while stunned, nothing is applied.
                    rb.angularVelocity *= 0.95f;
                }
            }
            return false;
        }
    }

    // The boss only deals limb damage through contacts in front of its mouth,
    // and not while its bite or the target's attack is cooling down.
    [HarmonyPatch(typeof(SpiderHandler), nameof(SpiderHandler.CheckForLimbDamage))]
    internal static class ElderWallStriderMouthBitePatch
    {
        /// <summary>
        /// Returning true lets vanilla limb damage run. That needs a contact, the main bite off
        /// cooldown, and no attack cooldown on the struck body. The contact must be at least 3
        /// units ahead and within 2.5 units sideways, and the struck object must lie within about
        /// 63 degrees of facing (dot of at least 0.45).
        /// </summary>
        [HarmonyPrefix]
        private static bool OnlyAllowMouthBites(SpiderHandler __instance, Collision2D collision)
        {
            if (!(__instance is ElderWallStriderSpider)) return true;
            if (collision == null || collision.contactCount == 0) return false;
            if (((ElderWallStriderSpider)__instance).IsMainBiteOnCooldown) return false;
            Vector2 point = collision.GetContact(0).point;
            var limb = Body.LimbFromObject(collision.gameObject, point);
            if (limb != null && limb.body != null && limb.body.attackCooldown > 0f) return false;
            Vector3 local = __instance.transform.InverseTransformPoint(point);
            Vector2 toOther = ((Vector2)collision.transform.position - (Vector2)__instance.transform.position).normalized;
            return local.x >= 3f && Mathf.Abs(local.y) <= 2.5f &&
                Vector2.Dot(__instance.transform.right, toOther) >= 0.45f;
        }
    }

    // The boss only damages blocks through contacts in front of its mouth,
    // one cell at a time, and never buildings under its own root.
    [HarmonyPatch(typeof(SpiderHandler), nameof(SpiderHandler.CheckForBlockDamage))]
    internal static class ElderWallStriderMouthBlockDamagePatch
    {
        /// <summary>
        /// For the boss, this always returns false, so vanilla block damage never runs; the boss
        /// deals its own damage here. It uses the same mouth box as the bite check, but measures
        /// the direction to the contact point.
        /// </summary>
        [HarmonyPrefix]
        private static bool UseElderMouthDamage(SpiderHandler __instance, Collision2D collision)
        {
            if (!(__instance is ElderWallStriderSpider)) return true;
            if (collision == null || collision.contactCount == 0 || WorldGeneration.world == null) return false;
            var contact = collision.GetContact(0);
            Vector3 local = __instance.transform.InverseTransformPoint(contact.point);
            Vector2 toContact = (contact.point - (Vector2)__instance.transform.position).normalized;
            if (local.x < 3f || Mathf.Abs(local.y) > 2.5f ||
                Vector2.Dot(__instance.transform.right, toContact) < 0.45f) return false;
            var hitBuilding = collision.gameObject.GetComponent<BuildingEntity>();
            // Buildings under the boss's own root are never damaged, so its own parts are spared.
            if (hitBuilding != null && hitBuilding.transform.root == __instance.transform.root) return false;
            // SingleCell is on only for this one DamageBlock call; the finally clears it even if
            // the call throws, so other block damage is not limited to one cell.
            ChunkTiles.SingleCell = true;
            try
            {
                // The point is moved half a unit against the contact normal before it is converted
                // to a block position, so the lookup does not land exactly on the contact
                // boundary.
                WorldGeneration.world.DamageBlock(
                    WorldGeneration.world.WorldToBlockPos(contact.point - contact.normal * 0.5f),
                    500f, true, false, true);
            }
            finally { ChunkTiles.SingleCell = false; }
            // A struck dropped item is destroyed outright.
            if (collision.gameObject.TryGetComponent<Item>(out var droppedItem)) UnityEngine.Object.Destroy(droppedItem.gameObject);
            // Buildings that are not animals also lose 500 health directly.
            if (hitBuilding != null && !hitBuilding.animal)
            {
                BuildingEntityHealth.SetHealth(hitBuilding, BuildingEntityHealth.GetHealth(hitBuilding) - 500f);
            }
            return false;
        }
    }

    // Collisions with the boss deal no limb impact damage.
    [HarmonyPatch(typeof(Limb), nameof(Limb.OnCollisionEnter2D))]
    internal static class ElderWallStriderPhysicsDamagePatch
    {
        /// <summary>
        /// Returning false skips the vanilla limb impact when the other collider has the boss
        /// anywhere up its parent chain; a null collision or transform runs vanilla.
        /// </summary>
        [HarmonyPrefix]
        private static bool SuppressBossImpact(Collision2D col) => col == null || col.transform == null ||
            col.transform.GetComponentInParent<ElderWallStriderSpider>() == null;
    }
    [HarmonyPatch(typeof(DamagingCrate), nameof(DamagingCrate.OnCollisionEnter2D))]
    internal static class ElderWallStriderCrateDamagePatch
    {
        /// <summary>
        /// Skips the vanilla crate impact when the crate itself sits under the boss; a null
        /// instance runs vanilla.
        /// </summary>
        [HarmonyPrefix]
        private static bool SuppressBossCrateDamage(DamagingCrate __instance) =>
            __instance == null || __instance.transform.GetComponentInParent<ElderWallStriderSpider>() == null;
    }

    // In Body.Attack, hits on the boss's pincers come first in the raycast
    // results.
    [HarmonyPatch(typeof(Body), nameof(Body.Attack))]
    internal static class ElderWallStriderAttackOrdering
    {
        /// <summary>
        /// The RaycastAll overload taking origin, direction and distance. Only calls to that
        /// overload get the reordering call inserted after them.
        /// </summary>
        private static readonly MethodInfo RaycastAllMethod = AccessTools.Method(typeof(Physics2D), nameof(Physics2D.RaycastAll),
            new[] { typeof(Vector2), typeof(Vector2), typeof(float) });
        private static readonly MethodInfo PrioritizeHornsMethod = AccessTools.Method(typeof(ElderWallStriderAttackOrdering), nameof(PrioritizeHorns));
        private static readonly MethodInfo HitTransformGetter = AccessTools.PropertyGetter(typeof(RaycastHit2D), nameof(RaycastHit2D.transform));
        private static readonly MethodInfo ResolveHitTransformMethod = AccessTools.Method(typeof(ElderWallStriderAttackOrdering),
            nameof(ResolveHitTransform));

        // A hit's transform is read from its collider where there is one.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> PrioritizeHornHits(IEnumerable<CodeInstruction> instructions)
        {
            // Two rewrites are made. Calls to the RaycastHit2D.transform getter go to
            // ResolveHitTransform; the getter already takes the hit's address, which matches the
            // ref parameter. After each matching RaycastAll call, PrioritizeHorns takes the
            // returned array off the stack and leaves the reordered one in its place.
            foreach (var instruction in instructions)
            {
                if (HitTransformGetter != null && instruction.Calls(HitTransformGetter))
                    instruction.operand = ResolveHitTransformMethod;
                yield return instruction;
                if (RaycastAllMethod != null && instruction.Calls(RaycastAllMethod))
                    yield return new CodeInstruction(OpCodes.Call, PrioritizeHornsMethod);
            }
        }

        /// <summary>
        /// RaycastHit2D.transform gives the rigidbody's transform when one is attached. The
        /// collider's own transform lets a pincer collider on a child of the boss resolve to the
        /// pincer itself.
        /// </summary>
        private static Transform ResolveHitTransform(ref RaycastHit2D raycastHit) =>
            raycastHit.collider != null ? raycastHit.collider.transform : raycastHit.transform;

        /// <summary>
        /// A stable partition: pincer hits first, then every other hit, each group in its original
        /// order. For example, [ground, body, pincer] becomes [pincer, ground, body]. Fewer than
        /// two hits, or no pincer hit, returns the same array.
        /// </summary>
        private static RaycastHit2D[] PrioritizeHorns(RaycastHit2D[] hits)
        {
            if (hits == null || hits.Length < 2) return hits;
            var horns = hits.Where(hit => hit.transform != null &&
                (hit.transform.GetComponent<ElderWallStriderPincer>() != null ||
                 hit.transform.GetComponentInParent<ElderWallStriderPincer>() != null)).ToArray();
            if (horns.Length == 0) return hits;
            return horns.Concat(hits.Where(hit => hit.transform == null ||
                (hit.transform.GetComponent<ElderWallStriderPincer>() == null &&
                 hit.transform.GetComponentInParent<ElderWallStriderPincer>() == null))).ToArray();
        }
    }

    // "gringlevine" is spawned from the building registry and given the
    // registered name and description.
    [HarmonyPatch(typeof(Utils), nameof(Utils.Create),
        new[] { typeof(string), typeof(Vector2), typeof(float) })]
    internal static class RegisteredBuildingSpawnPatch
    {
        // Priority.First puts this prefix ahead of other prefixes on Create, and every other id
        // goes straight to vanilla. Returning __result == null lets vanilla Create run only when
        // the registry spawn produced nothing. The spawn is at z 0, rotated rot degrees about the
        // z axis.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SpawnGringlevineFromRegistry(string id, Vector2 pos, float rot, ref GameObject __result)
        {
            if (!string.Equals(id, "gringlevine", StringComparison.OrdinalIgnoreCase))
                return true;

            __result = BuildingEntityRegistry.Spawn(
                id, new Vector3(pos.x, pos.y, 0f), Quaternion.Euler(0f, 0f, rot));
            if (__result != null && __result.TryGetComponent<BuildingEntity>(out var spawnedEntity) &&
                BuildingEntityRegistry.TryGetDefinition(id, out CustomBuildingEntityDefinition spawnedDefinition))
            {
                spawnedEntity.fullName = spawnedDefinition.Name;
                spawnedEntity.description = spawnedDefinition.Description;
            }
            return __result == null;
        }
    }
    [HarmonyPatch(typeof(ConsoleScript))]
    internal static class ConsolePatch
    {
        /// <summary>
        /// At console start, the skip-layer command is replaced and a load message is logged.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPatch()
        {
            ToxicCaverns.ReplaceSkipLayerCommand();
            ConsoleScript.instance.LogToConsole("Loaded New Descents (v1.1.0)");
        }
        /// <summary>
        /// Runs again after every command registration, so re-registering commands does not bring
        /// back the vanilla skip-layer command.
        /// </summary>
        [HarmonyPatch("RegisterAllCommands")]
        [HarmonyPostfix]
        private static void RegisterSkipLayerPatch() => ToxicCaverns.ReplaceSkipLayerCommand();
    }

    // When QoL_Unknown is loaded, its layer-transition prefix is skipped for
    // regenerations that need routing, and the skip-layer autofill is
    // refreshed after its own.
    internal static class QoLTransitionCompatibility
    {
        /// <summary>
        /// The GUID checks whether QoL_Unknown is loaded, and the two "Type:Method" strings name
        /// the methods that AccessTools.Method resolves.
        /// </summary>
        private const string QoLUnknownGuid = "org.bepinex.plugins.qol_unknown";
        private const string TransitionPrefix = "QoL_Unknown.LayerTransitionPatcher:RegenerateWorld_Prefix";
        private const string TransitionAutofill = "QoL_Unknown.ConsoleScriptPatcher:RefreshSkiPlayerCommandAutofill";

        /// <summary>
        /// Does nothing unless QoL_Unknown was loaded by the chainloader. A missing transition
        /// prefix, or one that does not return bool, throws, because SkipCustomLayerTransition
        /// works by supplying that bool. The autofill hook is optional.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(QoLUnknownGuid)) return;
            var original = AccessTools.Method(TransitionPrefix);
            if (original == null || original.ReturnType != typeof(bool))
                throw new System.MissingMethodException("Unsupported QoL layer-transition prefix.");
            harmony.Patch(original, prefix: new HarmonyMethod(
                typeof(QoLTransitionCompatibility), nameof(SkipCustomLayerTransition)));
            var autofill = AccessTools.Method(TransitionAutofill);
            if (autofill != null)
                harmony.Patch(autofill, postfix: new HarmonyMethod(typeof(QoLTransitionCompatibility), nameof(RestateSkipLayerAutofill)));
        }

        /// <summary>
        /// Runs after QoL_Unknown's autofill refresh, so this plug-in's entries are applied after
        /// QoL_Unknown's own.
        /// </summary>
        private static void RestateSkipLayerAutofill() => ToxicCaverns.RefreshSkipLayerAutofill();

        /// <summary>
        /// This is a prefix on QoL's prefix. When routing is needed, QoL's prefix is skipped and
        /// reports true, and Harmony takes that as "run the original", so the vanilla
        /// RegenerateWorld still proceeds.
        /// </summary>
        private static bool SkipCustomLayerTransition(ref bool __result)
        {
            if (!LayerRouting.NeedsRouting(WorldGeneration.world, 1)) return true;
            __result = true;
            return false;
        }
    }

    // While a line is revealed, markup tags are shown whole instead of
    // character by character.
    [HarmonyPatch(typeof(Talker), nameof(Talker.Update))]
    internal static class TalkerMarkupRevealPatch
    {
        private static readonly FieldInfo TimeSinceTalked = AccessTools.Field(typeof(Talker), "timeSinceTalked");
        /// <summary>
        /// The rate used to turn a cut position back into an elapsed reveal time.
        /// </summary>
        private const float CharsPerSecond = 18f;

        /// <summary>
        /// The ___currentString parameter injects Talker's private currentString. Lines without
        /// '&lt;' are left alone, as is a reveal point that is not inside a tag.
        /// </summary>
        [HarmonyPostfix]
        private static void DrawWholeMarkup(Talker __instance, string ___currentString)
        {
            if (string.IsNullOrEmpty(___currentString) || ___currentString.IndexOf('<') < 0) return;
            int start = __instance.lastStringProgress;
            int cut = FirstWholeMarkupCut(___currentString, start);
            if (cut == start) return;

            // The text is drawn through the end of the tag. timeSinceTalked is set to when an
            // 18-per-second reveal reaches half a character past the cut; for example, a cut of 35
            // gives 35.5/18 ≈ 1.97 s.
            __instance.text.text = ___currentString.Substring(0, cut);
            TimeSinceTalked.SetValue(__instance, (cut + 0.5f) / CharsPerSecond);
        }

        // Moves the cut past the closing '>' of any tag it would split.
        private static int FirstWholeMarkupCut(string line, int start)
        {
            // The start is clamped to the line, and the text before the cut is scanned for an '<'
            // with no later '>'. If one is open, the cut moves past the next '>' and the scan
            // repeats. Example: "Hi <b>x" from 5 gives 6. An unterminated tag leaves the cut where
            // it is.
            int cut = Mathf.Clamp(start, 0, line.Length);
            while (true)
            {
                int tagOpen = -1;
                for (int i = 0; i < cut; i++)
                    if (line[i] == '<') tagOpen = i;
                    else if (line[i] == '>' && tagOpen >= 0) tagOpen = -1;
                int close = tagOpen < 0 ? -1 : line.IndexOf('>', cut);
                if (close < 0) return cut;
                cut = close + 1;
            }
        }

        /// <summary>
        /// Logs how many of this plug-in's postfixes sit on Talker.Update; it logs nothing when the
        /// method is missing or has no patches at all.
        /// </summary>
        internal static void LogPatchStatus()
        {
            var update = AccessTools.Method(typeof(Talker), nameof(Talker.Update));
            var info = update != null ? Harmony.GetPatchInfo(update) : null;
            if (info == null) return;
            Plugin.Logger.LogInfo($"Talker markup reveal: {info.Postfixes.Count(postfix => postfix.owner == Plugin.ModGUID)} postfix(es) on Talker.Update.");
        }

    }
}
