using CUCoreLib.Data;
using CUCoreLib.Registries;

namespace NewDescents
{
    /// <summary>
    /// One graduated switch for the ambient effects, so they can be scaled down on weaker GPUs.
    /// </summary>
    internal static class EffectsQuality
    {
        internal const string SettingId = "newdescents.effectsquality";

        /// <summary>
        /// The order matches the dropdown choices, because the callback casts the choice index
        /// straight to Level.
        /// </summary>
        internal enum Level { High, Reduced, Low }

        /// <summary>
        /// Stays High until the setting callback assigns it.
        /// </summary>
        internal static Level Current = Level.High;

        /// <summary>Registers the dropdown and keeps Current in step with its choice.</summary>
        internal static void RegisterSetting()
        {
            ModOptionsRegistry.Register(ModOptionDefinition.Dropdown(SettingId,
                $"Effects quality {Plugin.BrandTag}",
                "God rays, fog, floating motes and Old Machinery sparks. Lowering this may help GPU performance.",
                Plugin.BrandTag, (int)Level.High,
                new[]
                {
                    new ModDropdownChoice("high", "High"),
                    new ModDropdownChoice("reduced", "Reduced"),
                    new ModDropdownChoice("low", "Low")
                },
                choice => Current = (Level)choice));
        }

        /// <summary>
        /// Any value other than High or Reduced yields the low variant.
        /// </summary>
        internal static T Pick<T>(T high, T reduced, T low) => Current switch
        {
            Level.High => high,
            Level.Reduced => reduced,
            _ => low,
        };
    }
}
