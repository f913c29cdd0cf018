/*
 * Runs a building-mounted trap that, for part of each repeating cycle, fires a beam out of the
 * building's negative right axis and damages whatever the beam ends on. Each firing frame, Update
 * first calls Trace, which marches the block grid from the muzzle. The march bounces off liquid
 * cells and stops at solid blocks, while a physics raycast over the same span can cut it short at
 * a limb, a loose item or an animal entity. Trace stores the result in shared fields (end,
 * terminus, terminalNormal, drilled, cutItem, cutEntity), and Work then reads those to burn limbs,
 * gouge or char blocks, or wear down things. VisceraeLaserSparks keeps a fixed ring of sprite
 * particles that Work fills at the hit point and Update advances every frame. The trap also counts
 * down to an explosion once its health falls below FailHealth.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using HarmonyLib;
using Newtonsoft.Json;
using CUCoreLib;
using CUCoreLib.Helpers;

namespace NewDescents
{
    /// <summary>
    /// Unity drives this component through Start, Update and OnDestroy; Start must run first so
    /// building, muzzle and hum are set before Update reads them.
    /// </summary>
    internal sealed class VisceraeLaserTrapBehaviour : MonoBehaviour
    {
        #region --- State ---
        /// <summary>
        /// Capacity of path: the muzzle point plus up to three leg ends. Stops past the fourth
        /// point are not stored, though terminus still follows them.
        /// </summary>
        private const int Points = 4;
        /// <summary>
        /// Hits on any of these layers are filtered again in TraceLeg; only live limbs, loose items
        /// and hittable animal entities stop the beam.
        /// </summary>
        private static readonly int BodyMask = LayerMask.GetMask("Body", "Limb", "Ground", "Item");
        private static readonly int ItemLayer = LayerMask.NameToLayer("Item");
        /// <summary>
        /// One hit buffer shared by every trap; RaycastNonAlloc writes at most 64 hits, and any
        /// beyond that are not seen.
        /// </summary>
        private static readonly RaycastHit2D[] Bodies = new RaycastHit2D[64];
        private static readonly GameObject Dust = Resources.Load<GameObject>("DustSmall");
        /// <summary>
        /// Beam vertices written by Trace and handed to beam.Draw together with pointCount.
        /// </summary>
        private readonly Vector2[] path = new Vector2[Points];
        private readonly VisceraeLaserBeam beam = new VisceraeLaserBeam();
        /// <summary>
        /// Why the last traced leg stopped; Work picks its action from this, and only Liquid makes
        /// Trace bounce.
        /// </summary>
        private enum End
        {
            Exhausted,
            Rock,
            Liquid,
            Body,
            Thing
        }
        private BuildingEntity building;
        private VisceraeLaserSparks sparks;
        private Light2D muzzle;
        private AudioSource hum;
        private Item cutItem;
        private BuildingEntity cutEntity;
        /// <summary>
        /// Number of valid entries in path; under 2 means Trace gave up before tracing any leg.
        /// </summary>
        private int pointCount;
        private End end = End.Exhausted;
        private Vector2 terminus;
        private Vector2 terminalNormal;
        private Limb drilled;
        /// <summary>
        /// The limb the current burn has been running on, paired with burnTime so the heat falloff
        /// restarts when the beam moves to another limb.
        /// </summary>
        private Limb burned;
        private float burnTime;
        /// <summary>
        /// Per-building offset into the firing cycle so neighbouring traps do not fire in step.
        /// </summary>
        private float phase;
        /// <summary>
        /// Sound throttle counting down to the next sizzle; Gouge and Cut both draw on it.
        /// </summary>
        private float sizzle;
        private float scald;
        private float spark;
        /// <summary>
        /// Time gathered since the last gouge pass; Gouge spends it all at once as its damage step.
        /// </summary>
        private float splash;
        /// <summary>
        /// Seconds spent in the failing-health countdown.
        /// </summary>
        private float explode;
        /// <summary>
        /// Keeps the countdown sound to a single play.
        /// </summary>
        private bool counted;

        #region --- Stone ---
        /// <summary>
        /// Distance in world units, compared squared against the nearest body.
        /// </summary>
        private const float GougeReach = 100f;
        /// <summary>
        /// Reused each gouge pass to hold the solid cells inside the splash circle; capacity 9
        /// suits a 3 by 3 patch but the list grows if needed.
        /// </summary>
        private readonly List<Vector2Int> gouge = new List<Vector2Int>(9);
        /// <summary>
        /// Chunks whose tiles were replaced during one gouge pass, kept free of duplicates so each
        /// is notified once.
        /// </summary>
        private readonly List<Vector2Int> charredChunks = new List<Vector2Int>(4);
        #endregion
        #endregion

        #region --- Lifecycle ---
        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            // The index is scaled by 0.001 and by CycleSeconds, so an index of 500 offsets this
            // trap by half a cycle. A missing building uses cell (0, 0).
            phase = VisceraeWorldgen.StableIndex(
                building == null ? 0 : building.blockPlacedOn.x, building == null ? 0 : building.blockPlacedOn.y, 1000) * 0.001f * VisceraeLaserTrap.CycleSeconds;

            GameObject glow = new GameObject("Old Machine Glow");
            glow.transform.SetParent(transform, false);
            // Places the glow at 0.7 of the muzzle reach along the negative local x axis, the same
            // side the beam leaves from.
            glow.transform.localPosition = new Vector3(-VisceraeLaserTrap.MuzzleReach * 0.7f, 0f, -0.02f);
            muzzle = glow.AddComponent<Light2D>();
            muzzle.lightType = Light2D.LightType.Point;
            muzzle.color = VisceraeLaserTrap.GlowColor;
            muzzle.pointLightInnerRadius = 0.2f;
            muzzle.pointLightOuterRadius = VisceraeLaserTrap.MuzzleGlowRadius;
            muzzle.falloffIntensity = 0.65f;
            muzzle.blendStyleIndex = 0;
            muzzle.shadowsEnabled = false;
            muzzle.intensity = VisceraeLaserTrap.GlowIdle;
            VisceraeVisuals.ApplyLightSortingLayers(muzzle);

            // The hum exists only if the clip loads; Hum returns early while hum is null.
            AudioClip clip = Resources.Load<AudioClip>("Sounds/capsule");
            if (clip != null)
            {
                hum = gameObject.AddComponent<AudioSource>();
                hum.clip = clip;
                hum.loop = true;
                hum.playOnAwake = false;
                hum.spatialBlend = 1f;
                hum.minDistance = 1f;
                hum.maxDistance = VisceraeLaserTrap.HumRange;
                hum.dopplerLevel = 0f;
                // Each trap gets its own pitch so several hums do not sound as one tone.
                hum.pitch = UnityEngine.Random.Range(VisceraeLaserTrap.HumPitchMin, VisceraeLaserTrap.HumPitchMax);
                hum.volume = VisceraeLaserTrap.HumVolume;
                if (WorldGeneration.world != null)
                {
                    hum.outputAudioMixerGroup = WorldGeneration.world.soundMixerGroup;
                }
            }
        }

        private void OnDestroy()
        {
            // Releases the beam, the spark sprites and the glow object made in Start.
            beam.Destroy();
            if (sparks != null) { sparks.Destroy(); }
            if (muzzle != null) { UnityEngine.Object.Destroy(muzzle.gameObject); }
        }

        private void Update()
        {
            // Below half health the trap does nothing this frame: no spark motion, no countdown
            // and no change to beam, glow or hum.
            if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
            {
                return;
            }

            // The delta is clamped so timers and spark motion never run backwards.
            float delta = Mathf.Max(0f, Time.deltaTime);
            if (sparks != null) { sparks.Step(delta); }
            Countdown(delta);
            // The beam is on for the first OnSeconds of each CycleSeconds cycle. For example, with
            // a 6 s cycle, 2 s on and a phase of 3, the beam fires while Time.time mod 6 is in [3,
            // 5).
            if ((Time.time + phase) % VisceraeLaserTrap.CycleSeconds >= VisceraeLaserTrap.OnSeconds)
            {
                Dark();
                Glow(VisceraeLaserTrap.GlowIdle, false);
                Hum(false);
                // The off half of the cycle clears all trace state, so the next firing starts a
                // fresh burn and gouge timer.
                Regenerate(delta);
                return;
            }

            Trace();
            // Trace bailed before the first leg: no world, a zero direction, or a muzzle point
            // inside a solid block.
            if (pointCount < 2)
            {
                Dark();
                Glow(VisceraeLaserTrap.GlowIdle, false);
                Hum(false);
                return;
            }

            Work(delta);
            // Work runs before the draw so it acts on the fields Trace just set; the draw is told
            // whether the beam ran out of range or hit something.
            beam.Draw(path, pointCount, end == End.Exhausted, terminus, end != End.Exhausted);
            // Perlin noise adds a flicker, so the glow sits at roughly 86 to 100 percent of
            // GlowFiring.
            Glow(VisceraeLaserTrap.GlowFiring * (0.86f + 0.14f * Mathf.PerlinNoise(Time.time * 5f, phase)), true);
            Hum(true);
        }

        private void Countdown(float delta)
        {
            // Runs only from Update, which has already returned when health is under 0.5.
            if (building == null || BuildingEntityHealth.GetHealth(building) >= VisceraeLaserTrap.FailHealth)
            {
                return;
            }

            if (!counted)
            {
                counted = true;
                Sound.Play("turretcount", transform.position, false, false);
            }

            explode += delta;
            if (explode < VisceraeLaserTrap.ExplodeAfterSeconds)
            {
                return;
            }

            // Health is set to 0 and the collider turned off before the blast. explode is reset,
            // so if the object survives the blast the countdown fires again after another
            // ExplodeAfterSeconds.
            explode = 0f;
            building.health = 0f;
            Collider2D collider = GetComponent<Collider2D>();
            if (collider != null)
            {
                collider.enabled = false;
            }
            WorldGeneration.CreateExplosion(new ExplosionParams
            {
                position = transform.position,
                range = 9f,
                structuralDamage = 200f,
                boneBreakChance = 0f,
                dislocationChance = 0.05f,
                muscleDamage = new RangeF(0f, 35f),
                velocity = 15f,
                disfigureChance = 0.2f
            });
        }

        private void Regenerate(float delta)
        {
        }
        #endregion

        #region --- Light ---
        private void Glow(float intensity, bool on)
        {
            // The glow is made in Start, so this only guards a missing component.
            if (muzzle == null)
            {
                return;
            }
            // Off screen the light goes out; near the camera it follows the beam.
            if (!Viscerae.NearCamera(transform.position, VisceraeLaserBeam.DrawRange))
            {
                if (muzzle.enabled) { muzzle.enabled = false; }
                return;
            }
            // The light is touched only when its state changes. With on false the light goes off
            // and the intensity argument is ignored.
            if (muzzle.enabled != on) { muzzle.enabled = on; }
            if (on && muzzle.intensity != intensity) { muzzle.intensity = intensity; }
        }

        private void Hum(bool on)
        {
            if (hum == null)
            {
                return;
            }
            // The hum plays only while firing and within HumRange of the camera. Play or Stop is
            // called only on a change, so the loop is not restarted every frame.
            bool ear = on && Viscerae.NearCamera(transform.position, VisceraeLaserTrap.HumRange);
            if (ear == hum.isPlaying)
            {
                return;
            }
            if (ear) { hum.Play(); } else { hum.Stop(); }
        }
        #endregion

        #region --- Trace ---
        private void Dark()
        {
            // Resets everything Trace and Work set. The sizzle, scald and spark timers keep
            // running across the gap.
            beam.Off();
            pointCount = 0;
            end = End.Exhausted;
            drilled = null;
            burned = null;
            burnTime = 0f;
            cutItem = null;
            cutEntity = null;
            splash = 0f;
            gouge.Clear();
        }

        private void Trace()
        {
            WorldGeneration world = WorldGeneration.world;
            pointCount = 0;
            terminus = Vector2.zero;
            terminalNormal = Vector2.zero;
            drilled = null;
            cutItem = null;
            cutEntity = null;
            end = End.Exhausted;
            if (world == null) { return; }

            // The beam leaves along the building's negative right axis; a zero axis normalizes to
            // zero and fails the 0.5 check.
            Vector2 dir = -((Vector2)transform.right).normalized;
            if (dir.sqrMagnitude < 0.5f) { return; }

            Vector2 origin = (Vector2)transform.position + dir * VisceraeLaserTrap.MuzzleReach;
            // A muzzle point buried in a solid block gives no beam at all.
            if (world.GetBlock(world.WorldToBlockPos(origin)) != 0) { return; }
            path[pointCount++] = origin;
            // The nudge puts the first march start just past the muzzle point.
            Vector2 start = origin + dir * 0.05f;
            // The range budget is shared by all legs; each leg spends what it covered.
            float distance = VisceraeLaserTrap.Range;

            // bounce counts from 0, so there are at most MaxReflections + 1 legs.
            for (int bounce = 0; ; bounce++)
            {
                End why = TraceLeg(world, start, dir, distance, out Vector2 stop, out Vector2 normal, out Limb hit);
                distance -= Vector2.Distance(start, stop);
                if (pointCount < Points) { path[pointCount++] = stop; }
                start = stop;
                end = why;
                drilled = hit;
                terminus = stop;
                terminalNormal = normal;
                // Only liquid reflects. For example, dir (-0.71, -0.71) entering liquid from above
                // gets normal up and leaves as (-0.71, 0.71).
                if (why != End.Liquid || bounce >= VisceraeLaserTrap.MaxReflections) { return; }
                dir = Vector2.Reflect(dir, normal).normalized;
                // The 0.02 nudge starts the next leg just off the liquid boundary, on the side the
                // reflected beam now travels.
                start = stop + dir * 0.02f;
            }
        }

        private End TraceLeg(WorldGeneration world, Vector2 origin, Vector2 dir, float maxDistance,
            out Vector2 stop, out Vector2 normal, out Limb limb)
        {
            // March the grid first, then look for bodies and things short of where it stopped.
            End end = MarchGrid(world, origin, dir, maxDistance, out float reach, out normal);

            // The targets are reset per leg, so only the final leg's limb, item or entity remain
            // for Work.
            limb = null;
            cutItem = null;
            cutEntity = null;
            // The physics cast spans only the distance the grid march allowed, so nothing behind
            // rock or liquid is hit.
            int found = Physics2D.RaycastNonAlloc(origin, dir, Bodies, reach, BodyMask);
            for (int j = 0; j < found; j++)
            {
                RaycastHit2D hit = Bodies[j];
                // Each accepted hit shortens reach, so a later hit counts only if it is no farther
                // than the nearest so far. Colliders under this trap's own root are ignored.
                if (hit.collider == null || hit.distance > reach || hit.transform.root == transform.root)
                {
                    continue;
                }

                // Only a limb that is still attached and belongs to a body stops the beam as Body;
                // its normal faces back along the beam so sparks fly toward the muzzle.
                Limb limbHit = Body.LimbFromObject(hit.collider.gameObject, hit.point);
                if (limbHit != null && !limbHit.dismembered && limbHit.body != null)
                {
                    reach = hit.distance;
                    end = End.Body;
                    normal = -dir;
                    limb = limbHit;
                    continue;
                }

                if (hit.collider.gameObject.layer == ItemLayer)
                {
                    Item item = hit.collider.GetComponentInParent<Item>();
                    // Only loose items stop the beam; an item with a parent transform is passed
                    // through.
                    if (item == null || item.transform.parent != null) { continue; }
                    reach = hit.distance;
                    end = End.Thing;
                    normal = -dir;
                    cutItem = item;
                }
                else
                {
                    BuildingEntity entity = hit.collider.GetComponentInParent<BuildingEntity>();
                    // Only animal entities that can be hit stop the beam; other building entities,
                    // ground among them, are passed through.
                    if (entity == null || !entity.animal || entity.cantHit) { continue; }
                    reach = hit.distance;
                    end = End.Thing;
                    normal = -dir;
                    cutEntity = entity;
                }
            }

            stop = origin + dir * reach;
            return end;
        }

        private End MarchGrid(WorldGeneration world, Vector2 origin, Vector2 dir, float maxDistance,
            out float stop, out Vector2 normal)
        {
            // Cells are unit squares with the world shifted by halfWidth and halfHeight, so a
            // world x maps to column floor(x + halfWidth).
            float halfHeight = world.halfHeight;
            float halfWidth = world.halfWidth;
            int x = Mathf.FloorToInt(origin.x + halfWidth);
            int y = Mathf.FloorToInt(origin.y + halfHeight);
            int stepX = dir.x >= 0f ? 1 : -1;
            int stepY = dir.y >= 0f ? 1 : -1;
            // deltaX is the ray length needed to cross one column. A near-zero component gives
            // infinity, so that axis is never stepped.
            float deltaX = Mathf.Abs(dir.x) < 1e-6f ? float.PositiveInfinity : 1f / Mathf.Abs(dir.x);
            float deltaY = Mathf.Abs(dir.y) < 1e-6f ? float.PositiveInfinity : 1f / Mathf.Abs(dir.y);
            // nextX is the ray length to the first column boundary. For example, with origin.x +
            // halfWidth = 10.3 and dir.x = -0.6, x is 10, deltaX is 1.667 and nextX is 0.3 * 1.667
            // = 0.5, so column 9 is entered after 0.5 units.
            float nextX = stepX > 0 ? x + 1f - halfWidth - origin.x : origin.x - (x - halfWidth);
            nextX *= deltaX;
            float nextY = stepY > 0 ? y + 1f - halfHeight - origin.y : origin.y - (y - halfHeight);
            nextY *= deltaY;
            stop = maxDistance;
            // Stays -dir only if the loop never steps, which cannot happen because the loop always
            // steps before it returns.
            normal = -dir;
            Vector2Int cell = new Vector2Int(x, y);

            FluidManager fluids = FluidManager.main;
            // The starting cell is never tested; each pass steps to the nearer boundary and tests
            // the new cell. The loop ends because every step adds a finite delta to the distance.
            while (true)
            {
                float point;
                // On a tie the y axis steps first.
                if (nextX < nextY)
                {
                    point = nextX;
                    nextX += deltaX;
                    x += stepX;
                    // The normal is the face the ray entered through: moving right enters through
                    // a cell's left face.
                    normal = stepX > 0 ? Vector2.left : Vector2.right;
                }
                else
                {
                    point = nextY;
                    nextY += deltaY;
                    y += stepY;
                    normal = stepY > 0 ? Vector2.down : Vector2.up;
                }
                if (point > maxDistance)
                {
                    return End.Exhausted;
                }
                cell = new Vector2Int(x, y);
                // A cell that is solid and also holds liquid counts as rock.
                if (world.GetBlock(cell) != 0)
                {
                    stop = point;
                    return End.Rock;
                }
                if (fluids != null && fluids.GetLiquid(x, y) > 0)
                {
                    stop = point;
                    return End.Liquid;
                }
            }
        }
        #endregion

        #region --- Work ---
        private void Work(float delta)
        {
            switch (end)
            {
                // Reads what Trace just stored. Liquid and Exhausted clear the burn tracking, so a
                // beam that leaves a limb starts its falloff over.
                case End.Body:
                    Burn(drilled, delta);
                    break;
                case End.Rock:
                    Gouge(delta);
                    break;
                case End.Thing:
                    Cut(delta);
                    break;
                default:
                    burned = null;
                    burnTime = 0f;
                    break;
            }
            // Sparks come only from real hits and never at Low quality; the interval is scaled by
            // the factor EffectsQuality.Pick chooses from 1, 2 and 2.
            if (end != End.Exhausted && EffectsQuality.Current != EffectsQuality.Level.Low)
            {
                spark -= delta;
                if (spark <= 0f)
                {
                    spark = VisceraeLaserTrap.SparkInterval * EffectsQuality.Pick(1f, 2f, 2f);
                    Spark(terminus, terminalNormal);
                }
            }
        }

        private void Gouge(float delta)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null) { return; }
            // Only gouge while a body is within a hundred tiles of where the beam lands.
            Body body = VisceraeEye.NearestBody(terminus);
            // A missing world or no body nearby leaves splash untouched, so gathered time waits
            // for the next pass.
            if (body == null || ((Vector2)body.transform.position - terminus).sqrMagnitude > GougeReach * GougeReach) { return; }

            splash += delta;
            if (splash < VisceraeLaserTrap.SplashInterval) { return; }
            // The gathered time becomes the damage step, so damage per second holds whatever the
            // frame rate. For example, three 0.1 s frames with a 0.25 s interval give one pass
            // with a 0.3 s step.
            float step = splash;
            splash = 0f;

            // Grind the tile the beam is on and the ones around it.
            Vector2Int centre = world.WorldToBlockPos(terminus);
            // reach bounds a square around the centre that the radius test trims to a circle. For
            // example, a radius of 1.2 gives reach 2, a 5 by 5 scan.
            int reach = Mathf.CeilToInt(VisceraeLaserTrap.SplashRadius);
            gouge.Clear();
            for (int gx = centre.x - reach; gx <= centre.x + reach; gx++)
            {
                for (int gy = centre.y - reach; gy <= centre.y + reach; gy++)
                {
                    Vector2Int cell = new Vector2Int(gx, gy);
                    if ((world.BlockToWorldPos(cell) - terminus).sqrMagnitude > VisceraeLaserTrap.SplashRadius * VisceraeLaserTrap.SplashRadius) { continue; }
                    if (world.GetBlock(cell) != 0) { gouge.Add(cell); }
                }
            }

            sizzle -= step;
            // At most one sound per pass, from the first cell only.
            bool voice = sizzle <= 0f;
            if (voice) { sizzle = VisceraeLaserTrap.SizzleInterval; }

            // Tile writes stay single-cell for the whole gouge; each charred chunk is notified once afterwards.
            charredChunks.Clear();
            // try/finally puts SingleCell back even if a drill throws; Char fills charredChunks
            // during the loop.
            ChunkTiles.SingleCell = true;
            try
            {
                for (int i = 0; i < gouge.Count; i++)
                {
                    Drill(gouge[i], step, voice && i == 0);
                }
            }
            finally
            {
                ChunkTiles.SingleCell = false;
            }
            for (int i = 0; i < charredChunks.Count; i++)
            {
                ChunkTiles.Notify(world, charredChunks[i]);
            }
        }

        private void Cut(float delta)
        {
            // Items lose condition scaled by ConditionPerDamage and make no sound; entities lose
            // raw health and sizzle on the shared timer.
            float damage = VisceraeLaserTrap.ThingDamagePerSecond * delta;
            if (cutItem != null)
            {
                cutItem.condition -= damage * VisceraeLaserTrap.ConditionPerDamage;
                return;
            }
            if (cutEntity == null) { return; }
            cutEntity.health -= damage;
            sizzle -= delta;
            if (sizzle > 0f) { return; }
            sizzle = VisceraeLaserTrap.SizzleInterval;
            if (cutEntity.hitSound != null)
            {
                Sound.Play(cutEntity.hitSound, terminus, false, true);
            }
        }

        private void Spark(Vector2 at, Vector2 normal)
        {
            // Effects off screen are skipped entirely.
            if (!Viscerae.NearCamera(at, VisceraeLaserBeam.DrawRange)) { return; }

            Vector2 forward = normal.sqrMagnitude > 0.5f ? normal * VisceraeLaserTrap.SparkEjection : Vector2.zero;
            if (EffectsQuality.Current == EffectsQuality.Level.Low) { PuffDust(at, forward); }
            // The spark pool is made on the first burst and stays until OnDestroy.
            if (sparks == null) { sparks = new VisceraeLaserSparks(); }
            sparks.Burst(at, normal);
        }

        private static void PuffDust(Vector2 at, Vector2 velocity)
        {
            if (Dust == null) { return; }
            // The dust copy gets the beam's outward push as its emitter velocity; a prefab without
            // a particle system is thrown away.
            GameObject wisp = UnityEngine.Object.Instantiate(Dust, at, Quaternion.identity);
            ParticleSystem system = wisp.GetComponent<ParticleSystem>();
            if (system == null) { UnityEngine.Object.Destroy(wisp); return; }
            ParticleSystem.MainModule main = system.main;
            main.emitterVelocity = velocity;
        }
        #endregion

        #region --- Body ---
        private void Burn(Limb limb, float delta)
        {
            if (limb == null || limb.body == null)
            {
                return;
            }
            // A shielded body takes nothing at all, not even heat or radiation.
            if (VisceraeBubbleShield.Blocks(limb.body))
            {
                return;
            }
            // The armor divisor is at least 1, so armor can only reduce damage and never divides
            // by zero.
            float guard = Mathf.Max(1f, limb.GetArmorReduction());
            if (limb != burned)
            {
                burned = limb;
                burnTime = 0f;
            }
            burnTime += delta;
            // The heat falls off over the first two seconds on the same limb.
            float heat = Mathf.Lerp(1f, VisceraeLaserTrap.BurnWearFloor, Mathf.Clamp01(burnTime / VisceraeLaserTrap.BurnWearSeconds));

            float skin = VisceraeLaserTrap.SkinDamagePerSecond * heat * delta / guard;
            // Damage goes to skin until it reaches 0, then to muscle; damage from the frame that
            // empties the skin does not spill over.
            if (limb.skinHealth > 0f)
            {
                limb.skinHealth = Mathf.Max(0f, limb.skinHealth - skin);
            }
            else
            {
                limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - skin);
            }
            // Pain and radiation sickness are both capped at 100.
            limb.pain = Mathf.Min(100f, limb.pain + VisceraeLaserTrap.PainPerSecond * heat * delta / guard);
            // Radiation ignores both heat falloff and armor.
            limb.body.radiationSickness = Mathf.Min(100f,
                limb.body.radiationSickness + VisceraeLaserTrap.RadiationPerSecond * delta);
            if (PlayerCamera.main != null && PlayerCamera.main.body == limb.body)
            {
                // The screen effect applies only when the burned body is the one the player camera
                // follows.
                PlayerCamera.main.SetIrradiateIntensity(0.4f);
            }
            float warm = limb.body.temperature;
            // Temperature is raised toward HeatTarget and never pushed past it or lowered.
            if (warm < VisceraeLaserTrap.HeatTarget)
            {
                limb.body.temperature = Mathf.Min(VisceraeLaserTrap.HeatTarget, warm + VisceraeLaserTrap.HeatPerSecond * delta);
            }
            if (limb.bleedAmount > 0f)
            {
                // The beam cauterises: bleeding drops steadily but never below 0.
                limb.bleedAmount = Mathf.Max(0f, limb.bleedAmount - VisceraeLaserTrap.CauterisePerSecond * delta);
            }

            scald -= delta;
            if (scald > 0f)
            {
                return;
            }
            // Sound throttle: at most one scald sound per ScaldInterval.
            scald = VisceraeLaserTrap.ScaldInterval;
            Sound.Play("Scald", limb.transform.position, false, true);
        }
        #endregion

        #region --- Stone ---
        private void Drill(Vector2Int cell, float delta, bool speak)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
            {
                return;
            }
            ushort id = world.GetBlock(cell);
            if (id == 0)
            {
                return;
            }
            BlockInfo info = world.GetBlockInfo(id);
            if (info == null)
            {
                return;
            }
            // A tissue block near the end of its health is swapped for a charred tile instead of
            // broken. For example, 100 health with 90 taken leaves 10; it chars if
            // CharAtRemainingHealth is at least 10. Charred tiles then take their own damage rate.
            bool charred = Viscerae.IsCharred(id);
            if (!charred && Viscerae.IsTissue(id) && RemainingHealth(world, cell, info.health) <= VisceraeLaserTrap.CharAtRemainingHealth)
            {
                Char(world, cell, speak);
                return;
            }
            world.DamageBlock(cell, (charred ? VisceraeLaserTrap.CharredDamagePerSecond : VisceraeLaserTrap.BlockDamagePerSecond) * delta, false, false, false);
            if (speak)
            {
                Sound.Play(info.hitsound, world.BlockToWorldPos(cell), false, true);
            }
        }

        /// <summary>
        /// With no damage entry for the cell it returns full health; if the cell has several
        /// entries, the last one wins.
        /// </summary>
        private static float RemainingHealth(WorldGeneration world, Vector2Int cell, float maxHealth)
        {
            float taken = 0f;
            List<BlockDamage> damages = world.blockDamages;
            if (damages == null)
            {
                return maxHealth;
            }
            for (int i = 0; i < damages.Count; i++)
            {
                if (damages[i] != null && damages[i].pos == cell)
                {
                    taken = damages[i].damage;
                }
            }
            return maxHealth - taken;
        }

        private void Char(WorldGeneration world, Vector2Int cell, bool speak)
        {
            // An id of 0 means no charred tile was picked, and the cell is left as it is.
            ushort id = Viscerae.Pick(Viscerae.charredTiles);
            if (id == 0) { return; }
            // Clear any crack left on the cell before the charred tile goes in.
            List<BlockDamage> damages = world.blockDamages;
            if (damages != null)
            {
                // The loop walks backwards so RemoveAt does not skip the entry that slides into
                // the freed slot.
                for (int i = damages.Count - 1; i >= 0; i--)
                {
                    if (damages[i] != null && damages[i].pos == cell)
                    {
                        damages[i].DestroySprite();
                        damages.RemoveAt(i);
                    }
                }
            }
            ChunkTiles.Write(world, cell, id);
            Vector2Int chunk = world.BlockToChunkPos(cell);
            // The chunk is recorded once and notified by Gouge after SingleCell is turned off.
            if (!charredChunks.Contains(chunk)) { charredChunks.Add(chunk); }
            if (speak)
            {
                Sound.Play("gore2", world.BlockToWorldPos(cell), false, true);
            }
        }
        #endregion
    }

    #region Sparks

    /// <summary>
    /// The glowing bits a beam throws off where it lands. Owned by the trap that burns, so six traps
    /// make six sets of flying dots.
    /// </summary>
    internal sealed class VisceraeLaserSparks
    {
        #region --- State ---
        /// <summary>
        /// A fixed ring of sparks; slots are filled lazily, and once all are used the oldest slot
        /// is overwritten even if its spark is still alive.
        /// </summary>
        private readonly Spark[] sparks = new Spark[VisceraeLaserTrap.SparkPool];
        private int cursor;

        private sealed class Spark
        {
            internal Vector2 position;
            internal Vector2 velocity;
            internal float life;
            internal float maxLife;
            internal SpriteRenderer renderer;
        }
        #endregion

        #region --- Lifecycle ---
        /// <summary>
        /// A missing normal means no outward direction, so nothing is emitted. The sparks stay
        /// hidden until the next Step enables them.
        /// </summary>
        internal void Burst(Vector2 at, Vector2 normal)
        {
            if (WorldGeneration.world == null)
            {
                return;
            }
            if (normal.sqrMagnitude < 0.5f)
            {
                return;
            }
            Vector2 start = at + normal * VisceraeLaserTrap.SparkInset;
            // For example, a normal of up gives 90 degrees; each spark then heads within plus or
            // minus SparkSpread of that angle at a random speed.
            float facing = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg;
            for (int i = 0; i < VisceraeLaserTrap.SparksPerBurst; i++)
            {
                Spark spark = Claim();
                spark.position = start;
                spark.velocity = (Vector2)(Quaternion.Euler(0f, 0f, facing
                    + UnityEngine.Random.Range(-VisceraeLaserTrap.SparkSpread, VisceraeLaserTrap.SparkSpread))
                    * Vector3.right) * UnityEngine.Random.Range(VisceraeLaserTrap.SparkSpeedMin, VisceraeLaserTrap.SparkSpeedMax);
                spark.maxLife = UnityEngine.Random.Range(VisceraeLaserTrap.SparkLifeMin, VisceraeLaserTrap.SparkLifeMax);
                spark.life = spark.maxLife;
            }
        }

        internal void Step(float delta)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
            {
                return;
            }
            FluidManager fluid = FluidManager.main;
            for (int i = 0; i < sparks.Length; i++)
            {
                Spark spark = sparks[i];
                if (spark == null || spark.life <= 0f)
                {
                    continue;
                }
                spark.life -= delta;
                if (spark.life <= 0f)
                {
                    spark.renderer.enabled = false;
                    continue;
                }
                // Sub-step at a fixed pace so long frames do not tear the spray.
                int steps = Mathf.Max(1, Mathf.CeilToInt(delta / VisceraeLaserTrap.SparkMaxStep));
                float pace = delta / steps;
                for (int step = 0; step < steps && spark.life > 0f; step++)
                {
                    Advance(spark, world, fluid, pace);
                }
                if (spark.life <= 0f)
                {
                    spark.renderer.enabled = false;
                    continue;
                }
                float left = spark.life / spark.maxLife;
                // Orange bleeds to red as they age, and they have faded out by the last third of their life.
                Color colour = Color.Lerp(VisceraeLaserTrap.SparkHot, VisceraeLaserTrap.SparkTail,
                    1f - left);
                // Alpha is 1 at full life (clamped from 1.005), about 0.5 at two thirds, and 0
                // from one third down.
                colour.a = Mathf.Clamp01((left - 0.33f) * 1.5f);
                spark.renderer.enabled = true;
                spark.renderer.color = colour;
                spark.renderer.transform.position = spark.position;
            }
        }

        /// <summary>
        /// Only slots that were ever claimed have a renderer to destroy.
        /// </summary>
        internal void Destroy()
        {
            for (int i = 0; i < sparks.Length; i++)
            {
                if (sparks[i] != null) { UnityEngine.Object.Destroy(sparks[i].renderer.gameObject); }
            }
        }

        private static void Advance(Spark spark, WorldGeneration world, FluidManager fluid, float delta)
        {
            // Gravity is scaled down by SparkGravityShare. The drag fraction is clamped so a long
            // step can stop a spark but never reverse it.
            spark.velocity += Physics2D.gravity * (VisceraeLaserTrap.SparkGravityShare * delta);
            spark.velocity *= 1f - Mathf.Clamp01(VisceraeLaserTrap.SparkDrag * delta);

            Vector2 next = spark.position + spark.velocity * delta;
            // Each axis is tested alone, moving from the old position. When only one axis is
            // blocked, that axis keeps its old coordinate and its speed flips, scaled by
            // SparkBounce.
            bool hitX = Blocked(world, fluid, next.x, spark.position.y);
            bool hitY = Blocked(world, fluid, spark.position.x, next.y);
            if (hitX && hitY)
            {
                // Blocked on both axes, the spark dies; Step then hides it.
                spark.life = 0f;
                return;
            }
            if (hitX)
            {
                next.x = spark.position.x;
                spark.velocity.x = -spark.velocity.x * VisceraeLaserTrap.SparkBounce;
            }
            if (hitY)
            {
                next.y = spark.position.y;
                spark.velocity.y = -spark.velocity.y * VisceraeLaserTrap.SparkBounce;
            }
            spark.position = next;
        }

        // A spark stops at solid ground or at a liquid cell.
        private static bool Blocked(WorldGeneration world, FluidManager fluid, float x, float y)
        {
            Vector2Int cell = world.WorldToBlockPos(new Vector2(x, y));
            if (world.GetBlock(cell) != 0)
            {
                return true;
            }
            return fluid != null && fluid.GetLiquid(cell.x, cell.y) > 0;
        }

        private Spark Claim()
        {
            Spark spark = sparks[cursor];
            if (spark == null)
            {
                spark = new Spark { renderer = CreateQuad() };
                sparks[cursor] = spark;
            }
            // The cursor always advances, so claims cycle through the pool in order.
            cursor = (cursor + 1) % sparks.Length;
            return spark;
        }

        private static SpriteRenderer CreateQuad()
        {
            // Each spark is a hidden, unparented one-pixel sprite scaled to SparkSize and sorted
            // like thrown shots.
            SpriteRenderer quad = new GameObject("Viscerae Laser Spark").AddComponent<SpriteRenderer>();
            quad.sprite = VisceraeThornSlinger.Pixel;
            quad.enabled = false;
            quad.transform.localScale = new Vector3(VisceraeLaserTrap.SparkSize, VisceraeLaserTrap.SparkSize, 1f);
            VisceraeThornSlinger.ApplyShotSorting(quad);
            return quad;
        }
        #endregion
    }
    #endregion
}
