using HarmonyLib;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NewDescents
{
    // An item's hover box already names what the item is, and a second, fainter line underneath
    // adds a fragment of story. Only while the shift key is actually held, so the box is exactly
    // the size it has always been the rest of the time.
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ItemHoverDescription))]
    internal static class StoryFragments
    {
        private const string Tag = "<size=70%><i><color=#777777>";
        private const string TagEnd = "</color></i></size>";

        /// <summary>
        /// Keyed by item id and matched case-sensitively. In a line, runs of three or more X are
        /// shown as scrambled glyphs.
        /// </summary>
        private static readonly Dictionary<string, string> Lines = new Dictionary<string, string>
        {
            ["sporefilter"] = "\"So, you're telling me, this thing can filter out pure acid?\"",
            ["glaucosaltcrystal"] = "\"...it tastes like salt...\"",
            ["algaegreen"] = "\"I sure hope it's green.\"",
            ["toxicore"] = "\"Strangely, it doesn't seem as radioactive in your paws.\"",
            ["embrashard"] = "A fragment of something beyond. The shadows cast from its light seemingly rearrange themselves into faces...",
            ["gringlevinebulb"] = "\"Wait, I've seen this fruit before!\"",
            ["agaranichor"] = "How crafty you are.",
            ["pulselantern"] = "It pulses to a beat of a melody unknown to all...",
            ["toxicpoultice"] = "\"Mashing a couple of plants and smearing it on your fur doesn't seem like the brightest of ideas.\"",
            ["endomorphicjelly"] = "\"I see...\"",
            ["bloodstone"] = "\"...So, blood from a stone, huh?...\"",
            ["viscerameat"] = "\"The wiggling is strangely familiar...\"",
            ["vitreouseye"] = "XXXXX",
            ["thoxithornfang"] = "\"There ought to be better dental care around here.\"",
            ["bloodtendril"] = "It wiggles, even when detached.",
            ["ancientmatter"] = "Seek me out, when you are worthy.",
            ["infinitesteak"] = "\"Remind me again why this is water repellant?\"",
        };

        // The scramble is seeded from the unscaled clock, 60 ticks a second.
        private const float TicksPerSecond = 60f;
        private const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        [HarmonyPostfix]
        private static void Append(Item item, ref (string, string) __result)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            if (!Lines.TryGetValue(item.id, out var line)) return;
            // Either shift key counts. Without one the box is left exactly as the game built it.
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return;
            // A null description becomes empty, so the fragment still starts on its own line.
            __result.Item2 = (__result.Item2 ?? string.Empty) + "\n" + Tag + Scramble(line) + TagEnd;
        }

        // Runs of three or more X are scrambled, everything else is left alone, so one 'X'
        // on its own never flashes into a letter.
        private static string Scramble(string line)
        {
            // The seed comes from the tick count, so 2.5 s gives tick 150. OR 1 keeps it odd and
            // never zero, since xorshift from zero stays zero. Unscaled time keeps the scramble
            // moving while the game is paused.
            uint value = (uint)(Mathf.FloorToInt(Time.unscaledTime * TicksPerSecond) * unchecked((int)0x9E3779B1) | 1);
            var sb = new StringBuilder(line.Length);
            int i = 0;
            while (i < line.Length)
            {
                if (line[i] != 'X') { sb.Append(line[i]); i++; continue; }
                int start = i;
                while (i < line.Length && line[i] == 'X') i++;
                int run = i - start;
                if (run < 3) { sb.Append('X', run); continue; }
                for (int k = 0; k < run; k++)
                {
                    // One xorshift32 step per scrambled letter, and the state carries over between
                    // runs in the same line.
                    value ^= value << 13;
                    value ^= value >> 17;
                    value ^= value << 5;
                    sb.Append(Glyphs[(int)(value % (uint)Glyphs.Length)]);
                }
            }
            return sb.ToString();
        }
    }
}
