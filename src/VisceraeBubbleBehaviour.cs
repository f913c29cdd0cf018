using System.Collections.Generic;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents;

/// <summary>
/// A blood bubble. Idle, it waits for a standing player to touch it; riding, it carries
/// the ragdolled rider at a fixed speed in one of eight directions until it meets ground
/// or leaves the world, then pops; growing, it swells to full over the tree's regrow time.
/// </summary>
internal sealed class VisceraeBubbleBehaviour : MonoBehaviour
{
    private enum Phase { Idle, Growing, Riding, Popping }

    /// <summary>Loop start for ride frames; pop frames restart at zero.</summary>
    private const int RideLoopStart = 3;

    /// <summary>Seconds per ride frame and per pop frame.</summary>
    private const float RideFrameTime = 0.05f;
    private const float PopFrameTime = 0.045f;
    private const int GrowthSteps = 5;
    private const float Speed = 42f;
    private const float TouchRadius = 1.6f;

    private static readonly int BodyMask = LayerMask.GetMask("Body");
    private static readonly int GroundMask = LayerMask.GetMask("Ground");

    /// <summary>Reused per overlap query so the touch test does not allocate.</summary>
    private static readonly Collider2D[] Bodies = new Collider2D[64];

    /// <summary>
    /// Holds every awake bubble, for the trees' Adopt search.
    /// </summary>
    internal static readonly List<VisceraeBubbleBehaviour> Live = new();

    private SpriteRenderer renderer;
    private BuildingEntity building;
    private Phase phase;
    private Body rider;
    private Vector2 direction;
    private float shockBeforeRide;
    private int frame;
    private float frameTime;
    private float growTime;

    private void Awake()
    {
        renderer = GetComponent<SpriteRenderer>();
        building = GetComponent<BuildingEntity>();
        Live.Add(this);
    }

    private void OnDestroy()
    {
        Live.Remove(this);
    }

    private void Start()
    {
        ShowFinished();
        // The Idle check leaves alone a bubble that Fruit has already set growing. Only a bubble
        // spawned below full health resumes growth here.
        if (phase == Phase.Idle && building && BuildingEntityHealth.GetHealth(building) < VisceraeGumtree.FullHealth - 0.5f)
        {
            Grow();
            // Turns health back into elapsed time. Health 50.5 gives 49.5 / 99 * 90 = 45 s, half
            // grown.
            growTime = (BuildingEntityHealth.GetHealth(building) - VisceraeGumtree.SproutHealth)
                       / (VisceraeGumtree.FullHealth - VisceraeGumtree.SproutHealth) * VisceraeGumtree.RegrowSeconds;
        }
    }

    /// <summary>Shows the full bubble: the first ride frame.</summary>
    private void ShowFinished()
    {
        Sprite[] rideFrames = Viscerae.BubbleRideFrames;
        if (!renderer || rideFrames == null || rideFrames.Length == 0 || !rideFrames[VisceraeGumtree.FinishedFrame])
            return;
        renderer.enabled = true;
        renderer.sprite = rideFrames[VisceraeGumtree.FinishedFrame];
    }

    /// <summary>
    /// Starts the bubble growing from nothing; it swells for
    /// <see cref="VisceraeGumtree.RegrowSeconds"/> before it can be ridden.
    /// </summary>
    internal void Grow()
    {
        phase = Phase.Growing;
        growTime = 0f;
    }

    private void Update()
    {
        if (phase == Phase.Idle)
        {
            Look();
            return;
        }
        if (phase == Phase.Growing)
        {
            AdvanceGrowth();
            return;
        }
        Advance();
    }

    /// <summary>Seats the bubble on its rider after the physics step has run.</summary>
    private void LateUpdate()
    {
        if (phase != Phase.Riding || !renderer || !rider)
            return;
        transform.position = Anchor();
    }

    private void FixedUpdate()
    {
        if (phase != Phase.Riding)
            return;
        // A rider that is gone or has no limbs ends the ride.
        if (!rider || rider.limbs == null || rider.limbs.Length == 0)
        {
            Pop();
            return;
        }

        Vector2 velocity = direction * Speed;
        // Set every physics step, so gravity and contacts never slow the ride. The speed is 42
        // units per second.
        rider.rb.velocity = velocity;

        // Every limb is carried at the same velocity as the body.
        foreach (Limb limb in rider.limbs)
            if (limb && !limb.dismembered && limb.rb)
                limb.rb.velocity = velocity;

        VisceraeBubbleShield.Ride(rider);

        // Checked after moving, against the coming step's path.
        if (Blocked() || OutsideWorld())
            Pop();
    }

    /// <summary>
    /// A standing player whose limb is within <see cref="TouchRadius"/> of the idle bubble
    /// gets in and starts the ride.
    /// </summary>
    private void Look()
    {
        // Holds at most 64 hits; colliders past that are ignored.
        int hits = Physics2D.OverlapCircleNonAlloc(transform.position, TouchRadius, Bodies, BodyMask);
        for (var i = 0; i < hits; i++)
        {
            Collider2D col = Bodies[i];
            if (!col)
                continue;
            Limb limb = Body.LimbFromObject(col.gameObject, col.transform.position);
            if (!limb || !limb.body.standing)
                continue;
            if (!VisceraeMultiplayerHelpers.IsLocalOrRemotePlayer(limb.body))
                continue;
            // The first qualifying body takes the ride, and the search stops.
            Launch(limb.body);
            return;
        }
    }

    private void Launch(Body body)
    {
        Vector2 heading = body.rb.velocity;
        // A nearly still body, under 1 unit per second, falls back to its last step's velocity.
        if (heading.sqrMagnitude < 1f)
            heading = body.lastTimeStepVelocity;

        rider = body;
        direction = Snap(heading);
        // Kept so Land can cap the shock gained during the ride.
        shockBeforeRide = body.shock;

        body.Ragdoll();
        phase = Phase.Riding;
        frame = 0;
        frameTime = 0f;
        VisceraeAssimilation.Add(body, 0.5f);
        Sound.Play("jumppad", transform.position);
    }

    /// <summary>Snaps a heading to the nearest of eight directions, as a unit vector; up when there is none.</summary>
    private static Vector2 Snap(Vector2 heading)
    {
        if (heading.sqrMagnitude < 0.01f)
            return Vector2.up;
        // Rounds the angle to a multiple of 45 degrees. A heading of (1, 0.5) is about 26.6
        // degrees, which gives 45 degrees, about (0.707, 0.707).
        float step = Mathf.Round(Mathf.Atan2(heading.y, heading.x) / (Mathf.PI / 4f)) * (Mathf.PI / 4f);
        return new Vector2(Mathf.Cos(step), Mathf.Sin(step));
    }

    /// <summary>
    /// Where the rider's body center is, so the sprite seats on the body and not on the
    /// feet.
    /// </summary>
    private Vector2 Anchor()
    {
        BoxCollider2D col = rider.col;
        return (Vector2)rider.transform.position + (col ? col.offset : Vector2.zero);
    }

    private bool Blocked()
    {
        BoxCollider2D col = rider.col;
        // 80% of the collider, so ground grazed along the sides does not pop the bubble. The cast
        // spans one step of travel plus 0.4, e.g. 42 * 0.02 + 0.4 = 1.24 at a 0.02 s step.
        Vector2 size = col ? col.size * 0.8f : Vector2.one * 1.5f;
        return Physics2D.BoxCast(Anchor() + direction * 0.1f, size, 0f, direction,
            Speed * Time.fixedDeltaTime + 0.4f, GroundMask);
    }

    private bool OutsideWorld()
    {
        WorldGeneration world = WorldGeneration.world;
        // Without a world, the ride ends.
        if (!world)
            return true;
        Vector3 p = rider.transform.position;
        // Treats the world as centred on the origin.
        return Mathf.Abs(p.x) > world.halfWidth || Mathf.Abs(p.y) > world.halfHeight;
    }

    private void Pop()
    {
        Body body = rider;
        // Cleared before Land, so the physics and seating code stop driving the body. Popping also
        // keeps Pop from running twice.
        rider = null;
        if (body)
            Land(body);
        phase = Phase.Popping;
        frame = 0;
        frameTime = 0f;
        Sound.Play("bulbbreak", transform.position);
    }

    /// <summary>
    /// Stops the rider and its limbs, gives back no more shock than it had before the
    /// ride, and lets it stand.
    /// </summary>
    private void Land(Body body)
    {
        if (body.limbs != null)
            foreach (Limb limb in body.limbs)
                if (limb && !limb.dismembered && limb.rb)
                    limb.rb.velocity = Vector2.zero;

        body.rb.velocity = Vector2.zero;
        // Shock ends no higher than before the ride; shock that drops during the ride stays
        // dropped.
        body.shock = Mathf.Min(body.shock, shockBeforeRide);
        body.Stand(false);
    }

    private void AdvanceGrowth()
    {
        Sprite[] frames = Viscerae.BubbleGrowthFrames;
        if (!renderer || frames == null || frames.Length == 0)
            return;

        growTime += Time.deltaTime;
        float progress = Mathf.Clamp01(growTime / VisceraeGumtree.RegrowSeconds);
        // Steps 0 to 4, 18 s each. Step 0 hides the bubble, and step n shows growth frame n-1. At
        // 50% progress, frame 1 shows.
        int shown = Mathf.Min((int)(progress * GrowthSteps), GrowthSteps - 1);
        renderer.enabled = shown > 0;
        if (shown > 0)
            renderer.sprite = frames[Mathf.Min(shown - 1, frames.Length - 1)];

        if (building)
            BuildingEntityHealth.SetHealth(building,
                Mathf.Lerp(VisceraeGumtree.SproutHealth, VisceraeGumtree.FullHealth, progress));

        if (progress < 1f)
            return;

        ShowFinished();
        phase = Phase.Idle;
    }

    private void Advance()
    {
        if (!renderer)
            return;
        Sprite[] frames = phase == Phase.Riding ? Viscerae.BubbleRideFrames : Viscerae.BubblePopFrames;
        if (frames == null || frames.Length == 0)
        {
            // With no frames for this phase, the bubble is removed at once.
            Destroy(gameObject);
            return;
        }

        float secondsPerFrame = phase == Phase.Riding ? RideFrameTime : PopFrameTime;
        frameTime += Time.deltaTime;
        // Catches up on several frames after a long update.
        while (frameTime >= secondsPerFrame)
        {
            frameTime -= secondsPerFrame;
            frame++;
            if (frame >= frames.Length)
            {
                if (phase != Phase.Riding)
                {
                    Destroy(gameObject);
                    return;
                }
                // Ride frames 0 to 2 play once, then 3 onward loop until the pop.
                frame = RideLoopStart;
            }
        }
        renderer.sprite = frames[Mathf.Min(frame, frames.Length - 1)];
    }
}
