/*
 * Recolours the game's tooltip for a fixed set of item ids. Two Harmony postfixes, one on the
 * hover-description path and one on the UI raycast tooltip path, look the hovered item up in a
 * case-insensitive id table. If the id is found, they stage its theme, shown name, condition and
 * the current frame in static fields. A third postfix runs after GlobalDark.HandleTooltip and
 * checks that the staged data is fresh and matches the displayed name. It then has a TooltipSkin
 * on the tooltip rect tint the background plates and replace the name text with per-letter colour
 * tags built by Gradientize; Initialize must run before the table holds anything.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace NewDescents
{
    // Named items get an animated colour treatment on their tooltip name and a
    // tinted plate behind the tooltip.
    internal static class UniqueTooltips
    {
        /// <summary>
        /// The four pending fields form one staged record: OnItemDescription or OnUiTooltip write
        /// them together and ApplyTo reads them together. pendingTheme is never reset to null, so
        /// ApplyTo judges staleness by pendingFrame alone.
        /// </summary>
        private static TooltipTheme pendingTheme;
        private static string pendingName;
        private static float pendingCondition;
        /// <summary>
        /// Created by ApplyTo on the first themed tooltip and kept, so that later frames can call
        /// Clear on it; until then it is null and the clearing branches skip it.
        /// </summary>
        private static TooltipSkin skin;
        private static bool initialized;
        /// <summary>
        /// Maps item id to theme, ignoring case. Several ids share one theme instance, so changing
        /// a theme affects every item mapped to it.
        /// </summary>
        private static readonly Dictionary<string, TooltipTheme> ByItemId =
            new Dictionary<string, TooltipTheme>(StringComparer.OrdinalIgnoreCase);
        // Tooltip drawing runs a frame behind the writes: OnItemDescription returns
        // nothing to alter, so it stages the theme and ApplyTo applies it.
        // The frame stamp expires an unconsumed theme instead of letting it linger
        // for a different item's description.
        private static int pendingFrame = int.MinValue / 2;
        /// <summary>
        /// Single-colour palettes give every spot the same colour; BandagePalette alternates blue
        /// and green by spot number in OverSpots.
        /// </summary>
        private static readonly Color[] JellyPalette = { new Color32(198, 104, 255, 255) };
        private static readonly Color[] RedFlashPalette = { new Color32(255, 70, 70, 255) };
        private static readonly Color[] BandagePalette = { new Color32(90, 160, 255, 255), new Color32(90, 220, 130, 255) };
        private static readonly Color[] ToxinPalette = { new Color32(110, 230, 110, 255) };
        /// <summary>
        /// Fixed accent colours used by PinkRedFlashes, SteakGradient and EyeBlink.
        /// </summary>
        private static readonly Color PinkWash = new Color32(255, 150, 200, 255);
        private static readonly Color SteakGold = new Color32(255, 226, 92, 255);
        private static readonly Color PeachBlink = new Color32(242, 198, 160, 255);
        private const int SpotCount = 4;

        /// <summary>
        /// Builds the themes once and fills the id table; the initialized flag makes repeated calls
        /// do nothing. Themes with a NameColor delegate colour each letter through it, and
        /// Gradientize then ignores their Gradient and shine fields; the other themes sample
        /// Gradient.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized)
                return;
            initialized = true;
            var carmine = new TooltipTheme
            {
                Id = "carmine",
                Gradient = new Color[] { new Color32(150, 10, 30, 255), new Color32(214, 24, 52, 255), new Color32(255, 70, 96, 255), new Color32(255, 168, 182, 255), new Color32(196, 16, 40, 255) },
                BackgroundTint = new Color32(44, 2, 8, 255),
                GradientSpeed = 0.13f,
                GradientStep = 0.095f,
                ShineSpeed = 0.3f,
                PulseSpeed = 1.35f
            };
            var ancient = new TooltipTheme
            {
                Id = "ancient",
                Gradient = new Color[] { new Color32(79, 67, 31, 255), new Color32(185, 160, 82, 255), new Color32(255, 231, 160, 255), new Color32(184, 255, 240, 255), new Color32(62, 127, 120, 255) },
                BackgroundTint = new Color32(8, 34, 31, 255),
                GradientSpeed = 0.07f,
                GradientStep = 0.075f,
                ShineSpeed = 0.18f,
                PulseSpeed = 0.85f
            };
            // GradientDirection -1 makes the gradient scroll the opposite way, and ShinePulse
            // makes the blue highlight's strength rise and fall as it sweeps.
            var hemostatic = new TooltipTheme
            {
                Id = "hemostatic",
                Gradient = new Color[] { new Color32(255, 34, 42, 255), new Color32(255, 208, 74, 255), Color.white },
                BackgroundTint = new Color32(40, 6, 10, 255),
                GradientSpeed = 0.16f,
                GradientStep = 0.1f,
                GradientDirection = -1f,
                ShineColor = new Color32(96, 190, 255, 255),
                ShineWidth = 4f,
                ShineStrength = 0.85f,
                ShineDirection = 1f,
                ShineSpeed = 0.34f,
                ShinePulse = 2.4f,
                PulseSpeed = 1.3f
            };
            // GradientStep 0 gives every letter the same gradient position, so the whole name
            // changes colour together over time; ShineStrength 0 turns the moving highlight off.
            var pulseGlow = new TooltipTheme
            {
                Id = "pulseglow",
                Gradient = new Color[] { new Color32(150, 255, 150, 255), Color.white },
                BackgroundTint = new Color32(10, 34, 18, 255),
                GradientSpeed = 0.3f,
                GradientStep = 0f,
                ShineStrength = 0f,
                PulseSpeed = 1f
            };
            var pulseBurnt = new TooltipTheme
            {
                Id = "pulseburnt",
                Gradient = new Color[] { new Color32(255, 96, 96, 255), Color.white },
                BackgroundTint = new Color32(40, 6, 8, 255),
                GradientSpeed = 0.45f,
                GradientStep = 0f,
                ShineStrength = 0f,
                PulseSpeed = 1.4f
            };
            var endomorphicJelly = new TooltipTheme
            {
                Id = "endomorphic",
                BackgroundTint = new Color32(26, 10, 34, 255),
                NameColor = JellyColor,
                PulseSpeed = 1f
            };
            // GradientSpeed 0 freezes the gradient along the name, leaving only the shine, which
            // runs backwards because ShineDirection is negative.
            var bioluminescentGel = new TooltipTheme
            {
                Id = "bioluminescent",
                Gradient = new Color[] { new Color32(120, 255, 150, 255), Color.white },
                BackgroundTint = new Color32(8, 30, 18, 255),
                GradientSpeed = 0f,
                GradientStep = 0.09f,
                ShineColor = Color.white,
                ShineWidth = 1.4f,
                ShineStrength = 0.95f,
                ShineDirection = -1f,
                ShineSpeed = 0.38f,
                PulseSpeed = 1f
            };
            var crimsonWeave = new TooltipTheme
            {
                Id = "pinkflash",
                BackgroundTint = new Color32(30, 10, 18, 255),
                NameColor = PinkRedFlashes,
                PulseSpeed = 1f
            };
            var infiniSteak = new TooltipTheme
            {
                Id = "steak",
                BackgroundTint = new Color32(34, 26, 8, 255),
                NameColor = SteakGradient,
                PulseSpeed = 1f
            };
            var wrapVine = new TooltipTheme
            {
                Id = "bandage",
                BackgroundTint = new Color32(8, 24, 30, 255),
                NameColor = BandageSpots,
                PulseSpeed = 1f
            };
            var toxicPoultice = new TooltipTheme
            {
                Id = "toxin",
                BackgroundTint = new Color32(10, 30, 14, 255),
                NameColor = ToxinSpots,
                PulseSpeed = 1f
            };
            var vitreousEye = new TooltipTheme
            {
                Id = "eye",
                BackgroundTint = new Color32(28, 16, 10, 255),
                NameColor = EyeBlink,
                PulseSpeed = 1f
            };

            // Ids are trimmed and compared without case, and a later registration of the same id
            // replaces the earlier one.
            Register("carminehanddrill", carmine);
            Register("carminebackpack", carmine);
            Register("carminematerialpouch", carmine);
            Register("ancientmatter", ancient);
            Register("hemostaticassimilator", hemostatic);
            Register("pulsecore", pulseGlow);
            Register("pulselantern", pulseGlow);
            Register("activatedpulsecore", pulseBurnt);
            Register("endomorphicjelly", endomorphicJelly);
            Register("bioluminescentgel", bioluminescentGel);
            Register("thornslinger", crimsonWeave);
            Register("hematiteweaver", crimsonWeave);
            Register("bloodvinecordage", crimsonWeave);
            Register("infinitesteak", infiniSteak);
            Register("wrapvinebandage", wrapVine);
            Register("toxicpoultice", toxicPoultice);
            Register("sporefilter", toxicPoultice);
            Register("vitreouseye", vitreousEye);
        }
        /// <summary>
        /// Ignores blank ids and null themes, so the empty-string key that lookups fall back to for
        /// a null item id is never stored.
        /// </summary>
        internal static void Register(string itemId, TooltipTheme theme)
        {
            if (string.IsNullOrWhiteSpace(itemId) || theme == null)
                return;
            ByItemId[itemId.Trim()] = theme;
        }
        /// <summary>
        /// These wrappers differ only in spot count, strength and palette. OverSpots seeds spots by
        /// spot number alone, so for names of equal length all three put their first spots on the
        /// same letters.
        /// </summary>
        private static Color JellyColor(int index, int count, float time, float condition)
        {
            return OverSpots(Color.white, index, count, time, 4, 0.9f, 1f, JellyPalette);
        }
        private static Color BandageSpots(int index, int count, float time, float condition)
        {
            return OverSpots(Color.white, index, count, time, 3, 0.36f, 1f, BandagePalette);
        }
        private static Color ToxinSpots(int index, int count, float time, float condition)
        {
            return OverSpots(Color.white, index, count, time, 3, 0.3f, 1f, ToxinPalette);
        }
        // Blobs of palette colour fading in and out along the string on overlapping timers.
        private static Color OverSpots(Color baseColor, int index, int count,
            float time, int spots, float strength, float periodScale, Color[] palette)
        {
            float best = 0f;
            Color bestColor = palette[0];
            for (int k = 0; k < spots; k++)
            {
                // Seeds depend only on k, so spot layout and timing are the same on every call and
                // change only with count. Hash returns non-negative values, which keeps the
                // modulos non-negative.
                int seed = 24378 + k * 7919;
                // Width is 2 to 6 letters, capped at the name length but never below 2; start is
                // any letter index.
                int width = Mathf.Clamp(2 + Hash(seed, 1) % 5, 2, Mathf.Max(2, count));
                int start = Hash(seed, 2) % Mathf.Max(1, count);
                // The period runs from 3.2 to 7.7 seconds before scaling. The offset shifts the
                // cycle by up to 0.99 of a period, so spots don't fade in together.
                float period = (3.2f + (Hash(seed, 3) % 46) * 0.1f) * periodScale;
                float offset = (Hash(seed, 4) % 100) * 0.01f;

                // Distance from the spot's first letter, wrapped once so that a spot near the end
                // continues at the start of the name.
                int d = index - start;
                if (d < 0)
                    d += count;
                if (d >= width)
                    continue;

                // Triangular envelope peaking mid-spot. For width 4, half is 1.5, so d 0 and 3
                // give 0.4, and d 1 and 2 give 0.8.
                float half = (width - 1) * 0.5f;
                float envelope = 1f - Mathf.Abs(d - half) / (half + 1f);
                float phase = (time / period + offset) * Mathf.PI * 2f;
                // A raised cosine goes from 0 to 1 and back over one period, scaled by the
                // envelope. Where spots overlap, the strongest one wins and sets the colour.
                float amount = (0.5f - 0.5f * Mathf.Cos(phase)) * envelope;
                if (amount <= best)
                    continue;
                best = amount;
                bestColor = palette[k % palette.Length];
            }
            // If no spot covers the letter, best stays 0 and the base colour comes back unchanged;
            // otherwise strength caps how far the letter moves toward the palette colour.
            return Color.Lerp(baseColor, bestColor, best * strength);
        }
        // A pale-pink wash sweeping down the string, with red flashes on top.
        private static Color PinkRedFlashes(int index, int count, float time, float condition)
        {
            // The wash centre travels from 4 letters before the name to 4 after it, once every
            // 6.25 seconds. It fades over 6 letters on either side and blends in at most 40% pink.
            float head = Mathf.Repeat(time * 0.16f, 1f) * (count + 8f) - 4f;
            float wash = Mathf.Clamp01(1f - Mathf.Abs(index - head) / 6f);
            Color baseColor = Color.Lerp(Color.white, PinkWash, wash * 0.4f);
            // Two red spots, on periods 1.7 times longer and at 35% strength, go over the wash.
            return OverSpots(baseColor, index, count, time, 2, 0.35f, 1.7f, RedFlashPalette);
        }
        // Letters up to the item's condition are gold, the rest settle to white.
        private static Color SteakGradient(int index, int count, float time, float condition)
        {
            // Condition is first clamped to 0..1. Example: with 11 letters and condition 0.5,
            // steps is 5; letter 3 clamps to full gold, letter 5 is halfway, and letter 6 is
            // white.
            float steps = Mathf.Clamp01(condition) * Mathf.Max(1, count - 1);
            float gold = Mathf.Clamp01((index - steps) / 1.2f + 0.5f);
            return Color.Lerp(SteakGold, Color.white, gold);
        }
        // Some 9-second windows open with a short peach blink.
        private static Color EyeBlink(int index, int count, float time, float condition)
        {
            // Every letter gets the same colour. Cycles whose hashed number is divisible by 4
            // blink during their first 0.34 seconds: cos(local*52) flickers about every 0.12
            // seconds, and the fade takes the blink linearly back to white, at most 55% peach.
            int cycle = Mathf.FloorToInt(time / 9f);
            if (Hash(cycle, 9) % 4 != 0)
                return Color.white;
            float local = time - cycle * 9f;
            if (local > 0.34f)
                return Color.white;
            float blink = 0.5f - 0.5f * Mathf.Cos(local * 52f);
            float fade = 1f - local / 0.34f;
            return Color.Lerp(Color.white, PeachBlink, blink * fade * 0.55f);
        }
        /// <summary>
        /// The multiplications wrap on overflow in unchecked arithmetic, the shifts on int are
        /// arithmetic, and the final mask clears the sign bit so the result is never negative.
        /// </summary>
        private static int Hash(int seed, int salt)
        {
            int mixed = seed * 374761393 + salt * 668265263;
            int value = (mixed ^ (mixed >> 13)) * 1274126177;
            return (value ^ (value >> 16)) & int.MaxValue;
        }

        /// <summary>
        /// Stages nothing and leaves result untouched unless the item is non-null, has a registered
        /// id and is recognizable; a null id is looked up as the empty string.
        /// </summary>
        internal static void OnItemDescription(Item item, ref (string, string) result)
        {
            if (item == null)
                return;
            if (!ByItemId.TryGetValue(item.id ?? string.Empty, out TooltipTheme theme))
                return;
            // Do not leak a name through the hidden tooltips of unrecognised named items.
            if (!item.Stats.rec.recognizable)
                return;
            pendingTheme = theme;
            // Stores the title half of the description so ApplyTo can check that the tooltip it is
            // about to skin shows this item's name.
            pendingName = result.Item1;
            pendingCondition = item.condition;
            // ApplyTo accepts a stamp from this frame or the one before.
            pendingFrame = Time.frameCount;
        }
        // Inventory buttons and item labels reach the tooltip through the UI raycast path.
        internal static void OnUiTooltip(List<UnityEngine.EventSystems.RaycastResult> casts, ref (string, string) result)
        {
            // Empty titles are skipped before any raycast hit is inspected.
            if (casts == null || string.IsNullOrEmpty(result.Item1))
                return;
            foreach (var cast in casts)
            {
                // Only the first hit carrying a UITooltip decides. If its item is missing,
                // unrecognizable or unthemed, the method returns without looking at later hits.
                if (cast.gameObject == null
                    || !cast.gameObject.TryGetComponent<UITooltip>(out _))
                    continue;
                var owner = ItemFor(cast.gameObject);
                if (owner == null || !owner.Stats.rec.recognizable)
                    return;
                if (!ByItemId.TryGetValue(owner.id ?? string.Empty, out var theme))
                    return;
                pendingTheme = theme;
                pendingName = result.Item1;
                pendingCondition = owner.condition;
                pendingFrame = Time.frameCount;
                return;
            }
        }
        /// <summary>
        /// Prefers the item of an enclosing InvButton, falls back to an enclosing ItemLabel's
        /// refItem, and otherwise returns null.
        /// </summary>
        private static Item ItemFor(GameObject go)
        {
            var button = go.GetComponentInParent<InvButton>();
            if (button != null)
            {
                var item = button.GetItem();
                if (item != null)
                    return item;
            }
            var label = go.GetComponentInParent<ItemLabel>();
            return label != null ? label.refItem : null;
        }
        internal static void ApplyTo(GlobalDark dark)
        {
            if (dark == null)
                return;
            // A hidden tooltip restores the plates' original colours through Clear, so a tint does
            // not outlive the tooltip.
            if (!dark.showTooltip || dark.tooltipNameObj == null)
            {
                if (skin != null) skin.Clear();
                return;
            }

            var raw = dark.tooltipNameObj.text;
            // Compares exactly against the staged name. While distortion is on, the displayed text
            // is also compared with the staged name passed through DistortStr.
            bool nameMatches = string.Equals(raw, pendingName, StringComparison.Ordinal);
            if (!nameMatches && dark.distortionAmount > 0f && pendingName != null)
                nameMatches = string.Equals(raw, dark.DistortStr(pendingName), StringComparison.Ordinal);
            // Clears when nothing has been staged, when the stamp is older than the previous
            // frame, or when the name differs, for example after hovering an unthemed item.
            if (pendingTheme == null || pendingFrame < Time.frameCount - 1 || !nameMatches)
            {
                if (skin != null) skin.Clear();
                return;
            }

            // The displayed text, possibly distorted, is what gets restyled, not the staged name.
            skin = TooltipSkin.Ensure(dark);
            if (skin == null)
                return;
            skin.Apply(dark, pendingTheme, raw, pendingCondition);
        }
        /// <summary>
        /// Rebuilds text with one color tag per visible letter. Existing tags are copied unchanged,
        /// letters inside an existing color tag keep that colour, and whitespace, line breaks and a
        /// trailing condition suffix are copied uncoloured. index counts every visible character,
        /// skipped ones included, so positions match VisibleLength.
        /// </summary>
        internal static string Gradientize(string text, TooltipTheme theme, float time, float condition)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            int visible = VisibleLength(text);
            int conditionStart = ConditionStart(text);
            // Per-letter delegates see the name length without the suffix, and never less than 1;
            // the shine sweep spans the full visible length.
            int nameLength = conditionStart >= 0 ? Mathf.Max(1, VisibleLength(text, conditionStart)) : visible;
            // The sweep runs from 5 letters before the text to 5 after it, once every 1/ShineSpeed
            // seconds. A negative direction makes Repeat wrap the negative product, so the
            // highlight travels backwards.
            float sweep = Mathf.Repeat(time * theme.ShineSpeed * Direction(theme.ShineDirection), 1f) * (visible + 10f) - 5f;
            var result = new System.Text.StringBuilder(text.Length * 8);
            int index = 0;
            int tagDepth = 0;
            for (int n = 0; n < text.Length; n++)
            {
                char c = text[n];
                // A '<' with a later '>' is treated as a tag; one with no closing '>' is coloured
                // like an ordinary letter.
                if (c == '<')
                {
                    int close = text.IndexOf('>', n + 1);
                    if (close >= 0)
                    {
                        string tag = text.Substring(n, close - n + 1);
                        // Tracks how deeply color tags are nested, so every letter inside one
                        // keeps its existing colour; a closing tag with no open one leaves the
                        // depth at 0.
                        if (tag.StartsWith("<color", StringComparison.OrdinalIgnoreCase))
                            tagDepth++;
                        else if (tag.StartsWith("</color>", StringComparison.OrdinalIgnoreCase) && tagDepth > 0)
                            tagDepth--;
                        result.Append(tag);
                        n = close;
                        continue;
                    }
                }
                if (c == '\n' || c == '\r' || (conditionStart >= 0 && n >= conditionStart))
                {
                    result.Append(c);
                    ++index;
                    continue;
                }
                if (tagDepth > 0 || char.IsWhiteSpace(c))
                {
                    result.Append(c);
                    ++index;
                    continue;
                }

                // Gradient themes sample at a position that advances by GradientStep per letter
                // and by GradientSpeed per second.
                Color color = theme.NameColor != null
                    ? theme.NameColor(index, nameLength, time, condition)
                    : theme.Sample(index * theme.GradientStep + time * theme.GradientSpeed * Direction(theme.GradientDirection));
                if (theme.NameColor == null && theme.ShineStrength > 0f)
                {
                    float distance = Mathf.Abs(index - sweep);
                    float shine = Mathf.Clamp01(1f - distance / Mathf.Max(0.1f, theme.ShineWidth));
                    if (shine > 0f)
                    {
                        float strength = theme.ShineStrength;
                        // The pulse scales shine strength between 0.1 and 1.0 times its value.
                        if (theme.ShinePulse > 0f)
                            strength *= 0.55f + 0.45f * Mathf.Sin(time * theme.ShinePulse);
                        color = Color.Lerp(color, theme.ShineColor, shine * strength);
                    }
                }
                // The colour is written as six-digit RGB hex, so alpha is dropped.
                result.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(color)).Append('>')
                    .Append(c).Append("</color>");
                ++index;
            }
            return result.ToString();
        }
        private static int VisibleLength(string text)
        {
            return VisibleLength(text, text.Length);
        }
        /// <summary>
        /// Counts the characters before end that are not part of a complete tag; a tag that opens
        /// before end but closes after it ends the count.
        /// </summary>
        private static int VisibleLength(string text, int end)
        {
            int count = 0;
            for (int n = 0; n < end; n++) {
                if (text[n] == '<') {
                    int close = text.IndexOf('>', n + 1);
                    if (close >= 0) {
                        n = close;
                        continue;
                    }
                }
                count++;
            }
            return count;
        }
        /// <summary>
        /// Example: "Drill (80%)" returns 5, the index of the space; "Drill (x)" returns -1 because
        /// no '%' follows the last " (".
        /// </summary>
        private static int ConditionStart(string text)
        {
            // Start of a trailing " (score%)" condition suffix, or -1.
            if (text.Length < 2 || text[text.Length - 1] != ')')
                return -1;
            int open = text.LastIndexOf(" (", StringComparison.Ordinal);
            if (open < 0)
                return -1;
            return text.IndexOf('%', open) < 0 ? -1 : open;
        }
        /// <summary>
        /// Any negative value gives -1; zero and positive values give +1, so a zero direction runs
        /// forward.
        /// </summary>
        private static float Direction(float value)
        {
            return value < 0f ? -1f : 1f;
        }

        // Warns about any tooltip hook that ended up without a postfix.
        internal static void LogPatchStatus()
        {
            // Checks the three methods targeted by the patch classes below.
            Log(typeof(PlayerCamera), "ItemHoverDescription", "item description");
            Log(typeof(UIUtil), "GetUITooltip", "UI tooltip");
            Log(typeof(GlobalDark), "HandleTooltip", "tooltip skin");
        }
        private static void Log(Type target, string method, string label)
        {
            var info = AccessTools.Method(target, method);
            // -1 means the method was not found or has no patch info; a warning is logged for that
            // and for zero postfixes alike.
            var postfixes = info != null ? Harmony.GetPatchInfo(info)?.Postfixes.Count ?? -1 : -1;
            if (postfixes <= 0)
                Plugin.Logger.LogWarning($"Unique tooltips: {label} ({target.Name}.{method}) {postfixes} postfix(es).");
        }
    }

    /// <summary>
    /// Lives on the tooltip rect's GameObject. It keeps the plate images and their colours from the
    /// first Build so Clear can put them back, and every Ensure and Apply refreshes dark.
    /// </summary>
    internal sealed class TooltipSkin : MonoBehaviour
    {
        private GlobalDark dark;
        private UnityEngine.UI.Image titlePlate;
        private UnityEngine.UI.Image bodyPlate;
        private Color titlePlateColor;
        private Color bodyPlateColor;
        private TooltipTheme theme;
        private bool built;

        internal static TooltipSkin Ensure(GlobalDark value)
        {
            if (value == null || value.tooltipRect == null)
                return null;
            // Reuses an existing component, so each tooltip rect has only one.
            var component = value.tooltipRect.GetComponent<TooltipSkin>();
            if (component != null) { component.dark = value; return component; }
            var added = value.tooltipRect.gameObject.AddComponent<TooltipSkin>();
            added.dark = value;
            return added;
        }
        private void Build()
        {
            // Runs only once, and only with a non-null dark; otherwise built stays false and Apply
            // stops.
            if (built || dark == null)
                return;
            built = true;
            titlePlate = Plate(dark.hoverNameBackground, out titlePlateColor);
            bodyPlate = Plate(dark.hoverDescriptionBackground, out bodyPlateColor);
        }
        private static UnityEngine.UI.Image Plate(RectTransform rect, out Color original)
        {
            original = Color.white;
            if (rect == null)
                return null;
            // Looks on the rect first, then in its children, inactive ones included; the colour
            // captured here is what Clear restores.
            var image = rect.GetComponent<UnityEngine.UI.Image>()
                ?? rect.GetComponentInChildren<UnityEngine.UI.Image>(true);
            if (image != null)
                original = image.color;
            return image;
        }
        internal void Apply(GlobalDark value, TooltipTheme newTheme, string rawName, float condition)
        {
            dark = value;
            if (newTheme == null) return;
            if (!built) Build();
            if (!built) return;
            theme = newTheme;

            float time = Time.unscaledTime;
            // pulse swings between 0.72 and 1.0, so the tint moves 45% to 62% of the way from the
            // original colour toward BackgroundTint; alpha stays original.
            float pulse = 0.86f + 0.14f * Mathf.Sin(time * theme.PulseSpeed);
            if (titlePlate != null)
                titlePlate.color = Mix(titlePlateColor, theme.BackgroundTint, 0.62f * pulse);
            if (bodyPlate != null)
                bodyPlate.color = Mix(bodyPlateColor, theme.BackgroundTint, 0.62f * pulse);
            if (dark.tooltipNameObj != null)
            {
                string styled = UniqueTooltips.Gradientize(rawName, theme, time, condition);
                // Writes only when the styled string differs from the text already shown.
                if (!string.Equals(dark.tooltipNameObj.text, styled, StringComparison.Ordinal))
                    dark.tooltipNameObj.text = styled;
            }
        }
        /// <summary>
        /// Before the first Build there are no captured colours to restore.
        /// </summary>
        internal void Clear()
        {
            if (!built)
                return;
            if (titlePlate != null)
                titlePlate.color = titlePlateColor;
            if (bodyPlate != null)
                bodyPlate.color = bodyPlateColor;
            theme = null;
        }
        private static Color Mix(Color original, Color tint, float amount)
        {
            return new Color(
                Mathf.Lerp(original.r, tint.r, amount),
                Mathf.Lerp(original.g, tint.g, amount),
                Mathf.Lerp(original.b, tint.b, amount),
                original.a);
        }
    }

    // Item descriptions from the hover camera path stage a theme for the next tooltip draw.
    [HarmonyPatch(typeof(PlayerCamera), "ItemHoverDescription")]
    internal static class UniqueTooltipItemDescriptionPatch
    {
        /// <summary>
        /// Harmony binds item by parameter name and passes the description tuple by ref; it is
        /// handed on unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Item item, ref (string, string) __result)
        {
            UniqueTooltips.OnItemDescription(item, ref __result);
        }
    }

    /// <summary>
    /// The UICasts parameter name must match the patched method's own parameter name for Harmony to
    /// supply it.
    /// </summary>
    [HarmonyPatch(typeof(UIUtil), "GetUITooltip")]
    internal static class UniqueTooltipUiPatch
    {
        [HarmonyPostfix]
        private static void Postfix(List<UnityEngine.EventSystems.RaycastResult> UICasts,
            ref (string, string) __result)
        {
            UniqueTooltips.OnUiTooltip(UICasts, ref __result);
        }
    }

    // Applies or clears the staged theme after the tooltip has been drawn.
    [HarmonyPatch(typeof(GlobalDark), "HandleTooltip")]
    internal static class UniqueTooltipSkinPatch
    {
        /// <summary>
        /// __instance is the GlobalDark whose HandleTooltip just ran.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GlobalDark __instance)
        {
            UniqueTooltips.ApplyTo(__instance);
        }
    }
}
