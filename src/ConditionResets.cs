using CUCoreLib.Helpers;

namespace NewDescents
{
    /// <summary>
    /// Clears or scales down the lingering conditions of the mod's statuses.
    /// </summary>
    internal static class ConditionResets
    {
        // Fraction of each condition kept on a last stand.
        internal const float LastStandKeep = 0.3f;

        // Fraction of assimilation progress kept on a last stand.
        internal const float LastStandAssimilationKeep = 0.75f;

        /// <summary>
        /// Clears the five statuses' lingering conditions when the body is healed.
        /// </summary>
        internal static void OnHealed(Body body)
        {
            if (body == null)
            {
                return;
            }
            var toxicPoison = body.GetStatus<ToxicPoisonStatus>();
            toxicPoison.Exposure = 0f;
            toxicPoison.LastToxicWasteTouchTime = -1000f;

            var digestion = body.GetStatus<VisceraeDigestionStatus>();
            digestion.Exposure = 0f;
            digestion.LastTouch = -1000f;

            body.GetStatus<VisceraeParasiteStatus>().Amount = 0f;
            body.GetStatus<VisceraeIchorBurnStatus>().Exposure = 0f;
            body.GetStatus<VisceraeAssimilationStatus>().Progress = 0f;
        }

        /// <summary>
        /// Scales the five statuses down on a last stand, for the event's player
        /// or else the camera's body.
        /// </summary>
        internal static void OnLastStand()
        {
            // With no event player, the camera's body takes the last stand.
            var body = CUCoreUtils.EventPlayer
                ?? (PlayerCamera.main != null ? PlayerCamera.main.body : null);
            if (body == null)
            {
                return;
            }
            // An exposure of 0.8 becomes 0.24. Two last stands in a row leave 9% of the original.
            body.GetStatus<ToxicPoisonStatus>().Exposure *= LastStandKeep;
            body.GetStatus<VisceraeDigestionStatus>().Exposure *= LastStandKeep;
            body.GetStatus<VisceraeParasiteStatus>().Amount *= LastStandKeep;
            body.GetStatus<VisceraeIchorBurnStatus>().Exposure *= LastStandKeep;
            // Assimilation is cut less than the other statuses: a progress of 0.8 becomes 0.6.
            body.GetStatus<VisceraeAssimilationStatus>().Progress *= LastStandAssimilationKeep;
        }
    }
}
