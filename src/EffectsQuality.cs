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

        private const string Parenthesised = "<size=70%><color=#FFFFFF>(</color><color=#F7FAFC>N</color><color=#F0F5FA>e</color><color=#E8F0F7>w</color><color=#E1EBF5> </color><color=#D9E6F2>D</color><color=#D1E1EF>e</color><color=#CADDED>s</color><color=#C2D8EA>c</color><color=#BAD3E7>e</color><color=#B3CEE5>n</color><color=#ABC9E2>t</color><color=#A4C4E0>s</color><color=#9CBFDD>)</color></size>";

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
                $"Effects quality {Parenthesised}",
                "God rays, fog, floating motes and Old Machinery sparks. Lowering this may help GPU performance.",
                Parenthesised, (int)Level.High,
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
