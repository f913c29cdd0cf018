using System.Collections.Generic;
using CUCoreLib;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    /*
     * ARTHROPLAST — a craftable fluid that mends bones.
     *
     * DRUNK, it shortens the bone-heal and dislocation timers of every limb for as long
     * as its clock runs. INJECTED, it works three times as hard, on the injected limb
     * alone. Either way it costs mood every second, holds immunity down while active
     * and keeps ichor burn exposure up.
     */
    internal static class VisceraeArthroplast
    {
        // Timed operation IDs — one for drinking, one for injecting.
        private const string DrinkOpId  = "arthroplastdrink";
        private const string InjectOpId = "arthroplastinject";

        // Seconds of active treatment clock per millilitre administered.
        private const float DrinkSecondsPerMl  = 0.9f;
        private const float InjectSecondsPerMl = 0.6f;

        // Healing applied to the timers on every second of either clock.
        private const float DrinkBoneHealPerTick  = 2f;
        private const float InjectBoneHealPerTick = 6f;

        // Mood lost on every second of either clock.
        private const float MoodCostPerSecond = 0.1f;

        // Immunity is held at this value while the substance is active.
        private const float ImmunityPenalty = -50f;

        // While either clock runs, ichor burn exposure is held at no less than 2% of
        // the remaining clock, or 10, whichever is higher.
        private const float BurnFloorFraction = 0.02f;
        private const float BurnFloorMinimum  = 10f;

        // Inside the Layer, each millilitre administered adds this much assimilation.
        private const float AssimilationPerMl = 0.02f;

        // ----------------------------------------------------------------
        // Per-body state
        // ----------------------------------------------------------------
        private class State
        {
            public float DrinkRemaining;
            public float InjectRemaining;
            public bool  ImmunityApplied;
        }

        private static readonly Dictionary<Body, State> _states = new Dictionary<Body, State>();

        /// <summary>
        /// One State per body, created on the first dose and shared by both clocks.
        /// </summary>
        private static State GetState(Body body)
        {
            if (!_states.TryGetValue(body, out var s))
            {
                s = new State();
                _states[body] = s;
            }
            return s;
        }

        // ----------------------------------------------------------------
        // Liquid
        // ----------------------------------------------------------------
        internal static CustomLiquidInfo CreateLiquidInfo()
        {
            return new CustomLiquidInfo
            {
                name        = "Arthroplast",
                description = "A thick, iridescent fluid. It seems to be able to mend bones.",
                color       = new Color(0.65f, 0.85f, 0.75f),
                valuePerLiter = 40f,
                healthUsable  = true,
                injectable    = true,
                injectionSickness = 1f,

                onDrink = (amount, body) =>
                {
                    if (body == null) return;

                    // Negative amounts count as nothing. Drinking 10 ml adds 9 seconds of clock at
                    // 2 off every limb's timers per second, so 18 off each limb.
                    float add = Mathf.Max(0f, amount) * DrinkSecondsPerMl;
                    // A zero or negative dose creates no state, feeds no assimilation and starts
                    // no timed op.
                    if (add <= 0f) return;

                    var s    = GetState(body);
                    s.DrinkRemaining += add;

                    // Inside the Layer, the fluid also feeds assimilation.
                    if (Viscerae.IsLayer(WorldGeneration.world))
                        VisceraeAssimilation.Add(body, Mathf.Max(0f, amount) * AssimilationPerMl);

                    // Immunity penalty while the substance is active.
                    if (!s.ImmunityApplied)
                    {
                        // Set once, so the penalty is a fixed value and does not stack. A second
                        // dose while active leaves immunity at -50.
                        s.ImmunityApplied = true;
                        using (CCLBody.Use(body))
                        {
                            CCLBody.Immunity = ImmunityPenalty;
                        }
                    }

                    CoUtils.instance.DoTimedOp(DrinkOpId, () =>
                    {
                        // The body can be destroyed before the clock runs out, and Unity's null
                        // check stops the tick then.
                        if (body == null) return;
                        foreach (var limb in body.limbs)
                        {
                            if (limb == null)
                                continue;

                            limb.boneHealTimer -= DrinkBoneHealPerTick;
                            limb.dislocationTimer -= DrinkBoneHealPerTick;

                        }
                        body.happiness -= MoodCostPerSecond;

                        // Runs on every tick so the floor follows the shrinking clock.
                        ApplyBurnFloor(body, s);

                        // Clamped at zero so the expiry test below sees an empty clock, never a
                        // negative one.
                        s.DrinkRemaining = Mathf.Max(0f, s.DrinkRemaining - 1f);
                        CheckExpiry(body, s);
                    }, add);
                },

                onInject = (amount, limb) =>
                {
                    if (limb == null || limb.body == null) return;

                    var body = limb.body;
                    // Injecting 10 ml adds 6 seconds at 6 off that one limb's timers per second,
                    // so 36. That is twice what the same dose drunk gives that limb.
                    float add = Mathf.Max(0f, amount) * InjectSecondsPerMl;
                    if (add <= 0f) return;

                    var s    = GetState(body);
                    s.InjectRemaining += add;

                    // As with drinking, assimilation is fed once per dose at 0.02 per millilitre,
                    // so 10 ml gives 0.2.
                    if (Viscerae.IsLayer(WorldGeneration.world))
                        VisceraeAssimilation.Add(body, Mathf.Max(0f, amount) * AssimilationPerMl);

                    if (!s.ImmunityApplied)
                    {
                        s.ImmunityApplied = true;
                        using (CCLBody.Use(body))
                        {
                            CCLBody.Immunity = ImmunityPenalty;
                        }
                    }

                    // The injected limb is captured, so this tick only ever touches that limb.
                    CoUtils.instance.DoTimedOp(InjectOpId, () =>
                    {
                        if (body == null || limb == null) return;

                        limb.boneHealTimer -= InjectBoneHealPerTick;
                        limb.dislocationTimer -= InjectBoneHealPerTick;

                        body.happiness -= MoodCostPerSecond;

                        ApplyBurnFloor(body, s);

                        s.InjectRemaining = Mathf.Max(0f, s.InjectRemaining - 1f);
                        CheckExpiry(body, s);
                    }, add);
                },
            };
        }

        // ----------------------------------------------------------------
        // Recipe — alien blood, bile fluid, a vitreous eye, a bloodstone and a
        // thoxithorn fang, worked with a hammering tool that is kept.
        // ----------------------------------------------------------------
        internal static void RegisterRecipe()
        {
            RecipeRegistry.Register(new Recipe
            {
                INT      = 17,
                category = Recipes.RecipeCategory.Fluids,
                result   = new RecipeResult
                {
                    id              = "arthroplast",
                    isLiquid        = true,
                    resultCondition = 100f,
                },
                items = new List<RecipeItem>
                {
                    new RecipeItem(100f) { isLiquid = true, specificId = "alienblood" },
                    new RecipeItem(100f) { isLiquid = true, specificId = "bilefluid"  },
                    new RecipeItem(0f) { specific   = true, specificId = "vitreouseye" },
                    new RecipeItem(0f) { specific   = true, specificId = "bloodstone"  },
                    new RecipeItem(0f) { quality    = new CraftingQuality("hammering", 1f), destroyItem = false },
                    new RecipeItem(0f) { specific   = true, specificId = "thoxithornfang"},
                },
            });
        }

        /// <summary>
        /// Exposure is only ever raised here, never lowered. Both clocks are summed. With 1000 s
        /// left the floor is 20. With 300 s left, 2% is 6, so the minimum of 10 applies instead.
        /// </summary>
        private static void ApplyBurnFloor(Body body, State s)
        {
            // Reads both clocks together, whichever of them is running.
            float clock = s.DrinkRemaining + s.InjectRemaining;
            float floor = Mathf.Max(clock * BurnFloorFraction, BurnFloorMinimum);
            var burn = body.GetStatus<VisceraeIchorBurnStatus>();
            burn.Exposure = Mathf.Max(burn.Exposure, floor);
        }

        // ----------------------------------------------------------------
        // Expiry — remove immunity penalty once both clocks are empty
        // ----------------------------------------------------------------
        private static void CheckExpiry(Body body, State s)
        {
            // The immunity penalty stays until both clocks are empty. A running injection keeps it
            // after drinking has ended, and the reverse.
            if (s.DrinkRemaining > 0f || s.InjectRemaining > 0f) return;

            if (!s.ImmunityApplied) return;

            s.ImmunityApplied = false;
            using (CCLBody.Use(body))
            {
                // Immunity goes back to 0, not to any value it held before the first dose.
                CCLBody.Immunity = 0f;
            }
        }
    }
}
