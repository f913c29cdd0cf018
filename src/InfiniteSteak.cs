using CUCoreLib.Data;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// What the body remembers of the steak.
    /// </summary>
    [StatusOptions(Key = "net.valnora.newdescents.infinitesteak", SaveEnabled = true, ClientAuthoritative = true)]
    public sealed class InfiniteSteakStatus : BodyStatus
    {
        /// <summary>Whether a steak has been eaten before - later ones make the body sicker</summary>
        public bool LastWasSteak;
    }

    /// <summary>
    /// Nothing here removes the steak; eating only lowers its condition.
    /// </summary>
    internal static class InfiniteSteak
    {
        /// <summary>How much hunger a bite fills</summary>
        internal const float HungerAmount = 18f;

        /// <summary>What a bite adds to the body's weight</summary>
        internal const float WeightGain = 1.6f;

        /// <summary>A little happier, and untidier about it</summary>
        internal const float MoodGain = 2f;

        /// <summary>How much sicker the first bite makes it</summary>
        internal const float SicknessFirst = 7f;

        /// <summary>
        /// What each bite after the first adds to sickness.
        /// </summary>
        internal const float SicknessRepeat = 15f;

        /// <summary>What one bite costs the steak itself. A steak with less condition left than this can't be eaten.</summary>
        internal const float ConditionPerBite = 0.55f;

        /// <summary>Eat the steak: hunger and weight through the body's own eating, then sickness, mood, and the bite taken off the steak.</summary>
        internal static void Use(Body body, Item item)
        {
            if (body == null || item == null)
                return;

            // a steak that's been eaten down can't be eaten - refuse before the bite lands
            if (item.condition < ConditionPerBite)
                return;

            InfiniteSteakStatus status = body.GetStatus<InfiniteSteakStatus>();
            // Read before LastWasSteak is set below, so the first bite gets SicknessFirst. Nothing
            // here clears the flag, so every later bite gets SicknessRepeat.
            bool repeat = status.LastWasSteak;

            // The body's own eating comes first; the steak's sickness, mood and bite follow it.
            BodyEat.Invoke(body, HungerAmount, WeightGain, Food.Standard);

            body.sicknessAmount += repeat ? SicknessRepeat : SicknessFirst;

            status.LastWasSteak = true;

            body.happiness += MoodGain;

            // and the bite itself comes off the steak
            item.condition -= ConditionPerBite;
            Sound.Play("eatFlesh", body.transform.position, false, true, null, 1f, 1f, false, false);
        }

        /// <summary>
        /// Reports this plug-in's patches on the eating method.
        /// </summary>
        internal static void LogPatchStatus()
        {
            if (BodyEat.Method != null)
                Patches.LogStatus(BodyEat.Method);
        }
    }
}
