/*
 * Shows a sprite bubble on a body while its VisceraeBubbleStatus.Until lies ahead of Time.time,
 * and a frame-by-frame burst once that time has passed. Apply keeps in armedOn the body last seen
 * armed, so the fall from armed to unarmed is noticed once, then shows, moves or hides a single
 * shared overlay object. Attach and Pop both size and sort their sprite through ScaleFor and
 * Dress, so the bubble and its burst line up.
 */
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents;

// The translucent bubble drawn around the body while the shield is up,
// and its burst animation when it goes down.
internal static class VisceraeBubbleOverlay
{
    private const string ObjectName = "Blood Bubble Shield";
    private const string BurstName = "Blood Bubble Burst";
    private const float Cover = 1.3f;
    private const int AboveBodyOrder = 100;

    private static GameObject go;
    private static SpriteRenderer render;
    private static Body shown;
    private static Body armedOn;

    internal static void Apply(Body body)
    {
        var until = body != null ? body.GetStatus<VisceraeBubbleStatus>().Until : 0f;
        var armed = body != null && Time.time < until;

        // A change of body forgets the old one, so switching bodies never plays a burst.
        if (armedOn != null && armedOn != body) armedOn = null;

        // Clearing armedOn before Pop keeps this to one burst per bubble, since armedOn is only
        // set again while armed.
        if (armedOn != null && !armed)
        {
            var popped = armedOn;
            armedOn = null;
            // Ran out on its own: a break already played its sound.
            if (until > 0f) Sound.Play("bulbbreak", popped.transform.position);
            Pop(popped);
        }

        if (armed) armedOn = body;

        var sprite = Viscerae.BubbleOverlaySprite;
        if (body == null || sprite == null || !armed)
        {
            if (render != null && render.enabled) render.enabled = false;
            return;
        }

        // The object is rebuilt only on first show or for a new body; after that it is just
        // re-enabled and moved.
        if (render == null || body != shown) Attach(body, sprite);
        if (!render.enabled) render.enabled = true;
        render.transform.position = Centre(body);
    }

    private static void Attach(Body body, Sprite sprite)
    {
        if (go != null) Object.Destroy(go);

        shown = body;
        render = null;
        go = new GameObject(ObjectName, typeof(SpriteRenderer));
        render = go.GetComponent<SpriteRenderer>();
        render.sprite = sprite;
        Dress(render, body);
        go.transform.localScale = Vector3.one * ScaleFor(body, sprite);
    }

    private static void Pop(Body body)
    {
        var frames = Viscerae.BubbleBurstFrames;
        if (frames == null || frames.Length == 0 || frames[0] == null) return;

        var burst = new GameObject(BurstName, typeof(SpriteRenderer));
        var renderer = burst.GetComponent<SpriteRenderer>();
        renderer.sprite = frames[0];
        Dress(renderer, body);
        burst.transform.position = Centre(body);
        burst.transform.localScale = Vector3.one * ScaleFor(body, frames[0]);
        burst.AddComponent<VisceraeBubbleBurstBehaviour>();
    }

    private static Vector2 Centre(Body body)
    {
        var col = body.col;
        return (Vector2)body.transform.position + (col != null ? col.offset : Vector2.zero);
    }

    // The world's default material, drawn just above the body's own sprites.
    private static void Dress(SpriteRenderer renderer, Body body)
    {
        var world = WorldGeneration.world;
        if (world != null && world.defaultMat != null)
            renderer.sharedMaterial = world.defaultMat;

        var bodyRenderer = body.GetComponentInChildren<SpriteRenderer>();
        if (bodyRenderer != null)
        {
            renderer.sortingLayerID = bodyRenderer.sortingLayerID;
            renderer.sortingOrder = bodyRenderer.sortingOrder + AboveBodyOrder;
        }
    }

    /// <summary>
    /// A collider 2.4 tall with a sprite 1 tall gives 2.4 × 1.3 / 1 = 3.12; with no collider a
    /// height of 2 is used, and the 0.01 floor keeps a flat sprite from dividing by zero.
    /// </summary>
    private static float ScaleFor(Body body, Sprite sprite)
    {
        var col = body.col;
        var height = Mathf.Max(0.01f, sprite.bounds.size.y);
        return (col != null ? col.size.y : 2f) * Cover / height;
    }
}

// Steps through the burst frames, then removes itself.
internal sealed class VisceraeBubbleBurstBehaviour : MonoBehaviour
{
    internal const float FrameSeconds = 0.06f;

    private SpriteRenderer render;
    private int frame;
    private float timer;

    private void Awake()
    {
        render = GetComponent<SpriteRenderer>();
    }

    /// <summary>
    /// Pop already shows frame 0, so steps start at frame 1; with five frames, frames 1 to 4 follow
    /// every 0.06 s and the object is destroyed at the fifth step, about 0.3 s in. A null frame
    /// ends it early.
    /// </summary>
    private void Update()
    {
        timer += Time.deltaTime;
        if (timer < FrameSeconds) return;

        timer = 0f;
        frame++;
        var frames = Viscerae.BubbleBurstFrames;
        if (frames == null || frame >= frames.Length || frames[frame] == null)
        {
            Destroy(gameObject);
            return;
        }

        render.sprite = frames[frame];
    }
}
