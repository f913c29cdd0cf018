using System;
using UnityEngine;

namespace NewDescents
{
    // A data-driven colour pass over a hover box. A theme names a gradient, how fast it cycles, and
    // whether it wants a moving shine across the box and a pulse on top. A theme with no gradient
    // samples plain white.
    internal sealed class TooltipTheme
    {
        internal string Id;
        internal Color[] Gradient;
        internal float ShinePulse;
        internal Func<int, int, float, float, Color> NameColor;
        internal float GradientDirection = 1f;

        internal float GradientSpeed = 0.1f;
        internal float GradientStep = 0.085f;
        internal float ShineSpeed = 0.22f;

        internal Color Sample(float t)
        {
            if (Gradient == null || Gradient.Length == 0) return Color.white;
            // A single colour is returned unchanged for every t.
            if (Gradient.Length == 1) return Gradient[0];
            // t wraps into [0, 1) and the gradient is a ring. With three colours, t = 0.9 gives
            // position 2.7, which is 70% of the way from the last colour back to the first.
            float position = Mathf.Repeat(t, 1f) * Gradient.Length;
            int a = Mathf.FloorToInt(position);
            int b = (a + 1) % Gradient.Length;
            return Color.Lerp(Gradient[a % Gradient.Length], Gradient[b], position - a);
        }

        internal Color ShineColor = Color.white;
        internal float ShineWidth = 2.5f;
        internal float ShineStrength = 0.65f;
        internal float ShineDirection = 1f;
        internal float PulseSpeed = 1.1f;

        internal Color BackgroundTint = new Color(0.05f, 0.05f, 0.06f, 1f);
    }
}
