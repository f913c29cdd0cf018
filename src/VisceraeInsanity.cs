using UnityEngine;
using UnityEngine.UI;

namespace NewDescents;

// A full-screen overlay on the game's canvas that fades in as the viscerae
// grows past a quarter, and flashes red for a moment when a shield breaks.
//
// Below that point, with no flash, the panel is hidden.
internal static class VisceraeInsanity
{
    private const string PanelName = "Viscerae Insanity";
    private const float FlashSeconds = 0.4f;
    private static Image panel;
    private static Canvas bound;
    private static float flash;

    // Colours only change in 1/255 steps: smaller changes are skipped.
    private static float shownStrength = -1f;
    private static bool shownTinted;
    private const float ColorStep = 1f / 255f;

    private const float MaxOverlay = 0.75f;

    // The colour of the flash when a shield breaks.
    private static readonly Color FlashTint = new Color(0.85f, 0.07f, 0.07f, 1f);

    // Called by VisceraeBubbleShield when a shield breaks.
    internal static void Flash()
    {
        flash = 1f;
    }

    /// <summary>
    /// This uses the same 25 to 100 ramp as the music, scaled by 1.125, so it reaches full alpha
    /// early. At progress 62.5 the alpha is 0.5625. It reaches 1 at about 91.7.
    /// </summary>
    internal static float AlphaAt(float progress)
    {
        var t = Mathf.Clamp01((progress - 25f) / 75f);
        return Mathf.Clamp01(t * MaxOverlay * 1.5f);
    }

    internal static void Apply(Body body)
    {
        var alpha = AlphaAt(VisceraeAssimilation.Progress(body));
        // The flash falls from 1 to 0 over FlashSeconds, but only while Apply keeps being called
        // each frame.
        if (flash > 0f) flash = Mathf.Max(0f, flash - Time.deltaTime / FlashSeconds);

        if (alpha <= 0f && flash <= 0f)
        {
            if (panel != null) panel.enabled = false;
            // Forces the next visible state to write its colour.
            shownStrength = -1f;
            return;
        }

        var canvas = PlayerCamera.main != null && PlayerCamera.main.mainCanvas != null
            ? PlayerCamera.main.mainCanvas : null;
        if (canvas == null || Viscerae.InsanitySprite == null) return;
        if (!Bind(canvas)) return;
        panel.enabled = true;
        // The red flash wins only while it is stronger than the overlay. On a tie the overlay is
        // shown.
        var tinted = flash > alpha;
        if (tinted == shownTinted && Mathf.Abs((tinted ? flash : alpha) - shownStrength) < ColorStep)
            return;
        shownTinted = tinted;
        shownStrength = tinted ? flash : alpha;
        panel.color = flash > alpha
            ? new Color(FlashTint.r, FlashTint.g, FlashTint.b, flash)
            : new Color(1f, 1f, 1f, alpha);
    }

    // Builds the panel on the given canvas, once per canvas, sized to
    // cover it.
    private static bool Bind(Canvas canvas)
    {
        // On a new canvas, the old panel is destroyed and rebuilt.
        if (panel != null && bound == canvas) return true;

        if (panel != null) Object.Destroy(panel.gameObject);

        var canvasRect = canvas.transform as RectTransform;
        if (canvasRect == null) return false;

        var go = new GameObject(PanelName, typeof(Image));
        go.transform.SetParent(canvas.transform, false);
        // First child, so everything drawn after it is above.
        go.transform.SetAsFirstSibling();

        panel = go.GetComponent<Image>();
        // A new panel starts with no colour shown.
        shownStrength = -1f;
        panel.sprite = Viscerae.InsanitySprite;

        var panelRect = panel.rectTransform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        // A square on the larger side covers the whole canvas without stretching the sprite.
        var size = Mathf.Max(canvasRect.rect.width, canvasRect.rect.height);
        panelRect.sizeDelta = new Vector2(size, size);

        // The panel never takes clicks.
        panel.raycastTarget = false;
        bound = canvas;
        return true;
    }
}
