/*
 * Registers a localised header and a fixed set of tips under the "other" locale category, and
 * shows one tip chosen at random as a player alert. RegisterLocale should run before ShowRandomTip
 * so that the keys carry these lines. ShowRandomTip also passes each English line along with its
 * key when it looks the text up.
 */
using CUCoreLib.Registries;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NewDescents;

/// Random gameplay tips, shown as an alert under a "Did you know?" header.
internal static class LoadingTips
{
    /// <summary>
    /// The header and every tip pair a locale key with its English line; RegisterLocale registers
    /// that line, and ShowRandomTip passes it again with the key.
    /// </summary>
    const string HeaderKey = "didyouknow_header";
    const string HeaderLine = "Did you know?";

    static readonly (string Key, string Line)[] Tips =
    {
        ("tip_biochem", "Bio-chem cannot be found on layer 7, so make sure to stock up by converting toxic acid."),
        ("tip_assimilation", "The deeper you go, the more the layer itself watches you back."),
        ("tip_bubble", "Bloodgum bubbles can carry you through the air, depending on which direction you enter into them."),
        ("tip_ancient_matter", "If you get fully consumed by a certain layer, not all hope might be lost..."),
        ("tip_bug_repellant", "A healthy dose of bug repellant can help you avoid unwanted attention from a certain large creature..."),
        ("tip_crafting", "Reminder: You can see all crafting recipes for a certain material in the crafting menu by dragging the material to the craft button."),
        ("tip_ticks", "Killing ticks will increase the aggro range of a certain enemy..."),
        ("tip_bloodgum", "Consuming bloodgum can give you a temporary shield."),
        ("tip_carmine", "Carmine equipment may decay fast, but taking damage restores its condition."),
        ("tip_pulsecore", "Don't let a pulse core reach 0% condition!"),
        ("tip_exploration", "Break and craft <i>all</i> of the things!"),
        ("tip_disinfection", "Bloodgum and gringlevine bulbs have disinfectant qualities."),
        ("tip_bleeding", "Having exposed wounds whilst wading into blood or bile is not a good idea."),
        ("tip_foodstuff", "Certain foods and drinks may become more appetizing when consumed in a specific state..."),
    };

    internal static void RegisterLocale() {
        LocaleRegistry.Register("other", HeaderKey, HeaderLine);
        foreach ((string key, string line) in Tips)
        {
            LocaleRegistry.Register("other", key, line);
        }
    }

    internal static void ShowRandomTip() {
        // Nothing is shown without a player camera. The length check stops an empty array from
        // being indexed, and the integer Random.Range excludes its upper bound, so every index
        // from 0 to Length - 1 can be picked.
        if (PlayerCamera.main == null || Tips.Length == 0)
        {
            return;
        }

        (string key, string line) = Tips[Random.Range(0, Tips.Length)];
        string header = LocaleRegistry.Get(HeaderKey, HeaderLine);
        string body = LocaleRegistry.Get(key, line);
        // The header and the tip go on separate lines of one alert.
        PlayerCamera.main.DoAlert(header + "\n" + body, false);
    }
}
