/*
 * Runs a multi-part creature around a head object. It either adopts child parts and IK leg handles
 * that already exist, or builds a middle segment, a lower segment, two pincers and four legs at
 * runtime, and then tunes an attached spider controller. Update reads head health each frame to
 * spawn ticks, fire roar bursts, step up motion stages and detect death, and it goes dormant when
 * the player is far away or time is fast-forwarded. LateUpdate steers the spider's target, trails
 * the two segments behind the head with exponential smoothing, and stretches the leg sprites
 * between the IK joints. A static instance list lets a tick kill widen the passive reach of every
 * live creature.
 */
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// Each instance registers itself in a static list in Awake and removes itself in OnDestroy, so
    /// static helpers such as NoteTickKill can reach every live creature.
    /// </summary>
    internal sealed class ElderWallStriderBehaviour : MonoBehaviour
    {
        /// <summary>
        /// handles, upperLegs and lowerLegs are parallel lists that LateUpdate reads with one
        /// shared index. Awake and CreateLeg therefore add exactly one entry to each list per
        /// handle, and that entry may be a null sprite.
        /// </summary>
        private readonly List<IKHandle> handles = new List<IKHandle>();
        private readonly List<SpriteRenderer> upperLegs = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> lowerLegs = new List<SpriteRenderer>();
        /// <summary>
        /// segments holds only the middle and lower parts. allParts holds every child
        /// BuildingEntity except the head, so it also covers the pincers; it is used to zero health
        /// on death and to collect colliders.
        /// </summary>
        private readonly List<BuildingEntity> segments = new List<BuildingEntity>();
        private readonly List<BuildingEntity> allParts = new List<BuildingEntity>();
        private Transform middle;
        private Transform lower;
        /// <summary>
        /// These smoothed rotations and positions are carried between frames rather than read back
        /// from the transforms. Because of this, the segments lag behind the head and ease back
        /// after a push.
        /// </summary>
        private Quaternion middleRotation;
        private Quaternion lowerRotation;
        private Vector3 middleWorldPosition;
        private Vector3 lowerWorldPosition;
        /// <summary>
        /// When false, the first LateUpdate seeds the smoothed positions from the current segment
        /// transforms, so the segments do not jump from the origin.
        /// </summary>
        private bool segmentPoseInitialized;
        private BuildingEntity head;
        private ElderWallStriderSpider spider;
        private bool initialized;
        private bool deathHandled;
        /// <summary>
        /// Engagement lasts while Time.time is below this stamp. MarkEngaged only ever extends it,
        /// while ForceEngaged overwrites it.
        /// </summary>
        private float engagedUntil;
        private float idleTargetTimer;
        /// <summary>
        /// This countdown starts at 30 seconds before the first cave tick spawns, and it only runs
        /// down while the player is within ThreatDistance.
        /// </summary>
        private float caveTickTimer = 30f;
        private int motionStage;
        /// <summary>
        /// Head health captured at setup and treated as the maximum, with a fallback of 9750 when
        /// there is no head. Every health threshold in this class is a fraction of it, or an offset
        /// from it.
        /// </summary>
        private float motionMaxHealth;
        private float previousHeadHealth;
        /// <summary>
        /// Counts the overgrown ticks already paid out for lost health, so that each full 1000
        /// points lost spawns exactly one tick.
        /// </summary>
        private int overgrownTicksSpawned;
        private bool enraged;
        private bool firstRoarTriggered;
        private const float SegmentDeathHeadDamage = 500f;
        private bool farDormant;
        private bool middleDefeated;
        private bool tailDefeated;
        private bool doomPingPlayed;
        /// <summary>
        /// Ticks spawned by this creature. ClipOwnTicks re-applies collision ignoring to them every
        /// TickClipInterval seconds and drops any that have been destroyed.
        /// </summary>
        private readonly List<GameObject> ownTicks = new List<GameObject>();
        private float tickClipTimer;
        private const float TickClipInterval = 0.5f;
        private float auraNextAt;
        private const float FirstRoarDamage = 500f;
        private const float DetachedTailMass = 200f;
        internal const float DormantDistance = 200f;
        private static AudioClip doomPingClip;
        private const float PassiveDistance = 65f;
        private const float TickKillPassiveBoost = 25f;
        internal const float TickKillBoostSeconds = 30f;
        /// <summary>
        /// While Time.time is below this stamp, PassiveReach is raised by TickKillPassiveBoost.
        /// </summary>
        private float tickKillBoostUntil;
        internal const string JaredNameKey = "elderwallstriderjared";
        internal const string JaredName = "Jared";
        private const float JaredChance = 0.05f;
        private bool nameRolled;
        internal static bool PlayerMeleeUnderway;
        internal static bool PlayerGunfireUnderway;
        /// <summary>
        /// These fields are static, so the leg material lookup runs once per process and the result
        /// is shared by every instance.
        /// </summary>
        private static bool legMaterialResolved;
        private static Material cachedLegMaterial;
        /// <summary>
        /// Example: the reach is 65 normally, or 65 + 25 = 90 for 30 seconds after NoteTickKill
        /// runs.
        /// </summary>
        private float PassiveReach
        {
            get { return PassiveDistance + (Time.time < tickKillBoostUntil ? TickKillPassiveBoost : 0f); }
        }
        private static readonly List<ElderWallStriderBehaviour> instances =
            new List<ElderWallStriderBehaviour>();

        internal bool IsFarDormant
        {
            get { return farDormant; }
        }

        /// <summary>
        /// Gives the head rigidbody a heavy, damped but freely spinning body. Nothing happens when
        /// there is no Rigidbody2D.
        /// </summary>
        private void SetMass()
        {
            Rigidbody2D rigidbody = GetComponent<Rigidbody2D>();
            if (rigidbody == null)
                return;
            rigidbody.mass = 2000;
            rigidbody.drag = 4;
            rigidbody.angularDrag = 0;
        }
        private const float ThreatDistance = 45f;
        private const float AuraInterval = 1f;
        private const int SegmentCount = 2;

        /// <summary>
        /// Adopts an existing hierarchy. The instance is registered before any early return, so it
        /// is always in the list. If there are too few parts or leg handles, the method returns
        /// with initialized still false, which leaves Configure free to build the parts later.
        /// </summary>
        private void Awake()
        {
            instances.Add(this);
            if (initialized)
                return;
            SetMass();
            head = GetComponent<BuildingEntity>();
            // Health read here becomes the reference maximum for every later threshold.
            motionMaxHealth = head != null ? BuildingEntityHealth.GetHealth(head) : 9750f;
            previousHeadHealth = motionMaxHealth;
            EnsureCircleCollider(gameObject, GetComponent<SpriteRenderer>()?.sprite);

            middle = transform.Find("Elder Wall Strider Middle");
            lower = transform.Find("Elder Wall Strider Lower");
            middleRotation = middle != null ? middle.rotation : transform.rotation;
            lowerRotation = lower != null ? lower.rotation : transform.rotation;

            BuildingEntity[] children = GetComponentsInChildren<BuildingEntity>(true);
            // GetComponentsInChildren also returns the head's own component, so 5 means the head
            // plus four parts.
            if (children == null || children.Length < 5)
                return;
            foreach (BuildingEntity child in children)
            {
                if (child == null || child == head)
                    continue;
                allParts.Add(child);
                // Only the transforms named as middle and lower become segments; the horns stay
                // only in allParts.
                if (child.transform == middle || child.transform == lower)
                    segments.Add(child);
            }

            IKHandle[] legHandles = GetComponentsInChildren<IKHandle>(true);
            // Four handles are needed, one for each leg; with fewer, the spider is left
            // unconfigured.
            if (legHandles == null || legHandles.Length < 4)
                return;
            foreach (IKHandle handle in legHandles)
            {
                if (handle == null)
                    continue;
                // Each handle is re-enabled and its length recomputed. Its two sprites are looked
                // up by child name, and a missing sprite adds null so the three lists stay
                // aligned.
                handle.enabled = true;
                handle.RecalculateLength();
                handles.Add(handle);
                upperLegs.Add(FindLegSprite(handle.transform, "Upper Leg Sprite"));
                lowerLegs.Add(FindLegSprite(handle.transform, "Lower Leg Sprite"));
            }

            spider = GetComponent<ElderWallStriderSpider>();
            if (spider != null)
            {
                // The legs are assigned here and assigned again inside ConfigureSpider, both times
                // from the same handle list.
                spider.legs = handles.ToArray();
                if (spider.attackSounds == null)
                    spider.attackSounds = new List<AudioClip>();
                ConfigureSpider(spider);
            }

            // Only set once parts, legs and the spider are all wired, so a partial adoption still
            // lets Configure take over.
            initialized = true;
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }

        /// <summary>
        /// Once initialized, this only re-applies the base spider tuning, which also undoes any
        /// motion-stage multipliers already applied. Otherwise it builds the body from PartSpecs,
        /// where index 0 becomes middle and index 1 becomes lower.
        /// </summary>
        internal void Configure(Sprite middleSprite, Sprite lowerSprite, Sprite upperLegSprite, Sprite lowerLegSprite, Sprite upperHornSprite, Sprite lowerHornSprite)
        {
            if (initialized)
            {
                spider = GetComponent<ElderWallStriderSpider>();
                ConfigureSpider(spider);
                return;
            }
            head = GetComponent<BuildingEntity>();
            // The spider must be fetched before CreatePart runs, because each part's
            // ElderWallStriderPart is configured with this reference.
            spider = GetComponent<ElderWallStriderSpider>();
            motionMaxHealth = head != null ? BuildingEntityHealth.GetHealth(head) : 9750f;
            previousHeadHealth = motionMaxHealth;
            EnsureCircleCollider(gameObject, GetComponent<SpriteRenderer>()?.sprite);
            (string Name, Sprite Sprite, float Health, int Sorting, Vector2 Position, bool Pincer)[] specs = PartSpecs(middleSprite, lowerSprite, upperHornSprite, lowerHornSprite);
            for (int i = 0; i < specs.Length; i++)
            {
                GameObject part = CreatePart(specs[i].Name, specs[i].Sprite, specs[i].Health, specs[i].Sorting, specs[i].Position, specs[i].Pincer);
                allParts.Add(part.GetComponent<BuildingEntity>());
                // PartSpecs lists the two segments first, so the indices below SegmentCount (0 and
                // 1) are the segments and the rest are pincers.
                if (i < SegmentCount)
                {
                    if (i == 0)
                        middle = part.transform;
                    else
                        lower = part.transform;
                    segments.Add(part.GetComponent<BuildingEntity>());
                }
            }
            // The built segments start aligned with the head, and LateUpdate then eases them from
            // there.
            middleRotation = transform.rotation;
            lowerRotation = transform.rotation;
            // Local leg roots: a front pair at x 0.5 and a rear pair at x -4.2, mirrored above and
            // below the body.
            Vector2[] legPositions =
            {
                new Vector2(0.5f, 2.5f), new Vector2(0.5f, -2.5f),
                new Vector2(-4.2f, 2.6f), new Vector2(-4.2f, -2.6f)
            };
            for (int i = 0; i < legPositions.Length; i++)
                CreateLeg(i, legPositions[i], upperLegSprite, lowerLegSprite);
            // This runs after every part and leg exists, so every pair of child colliders ignores
            // each other.
            IgnoreInternalCollisions();
            spider = GetComponent<ElderWallStriderSpider>();
            ConfigureSpider(spider);
            SetMass();
            initialized = true;
        }

        /// <summary>
        /// Never shortens engagement. For example, if 8 seconds remain, a call with 5 keeps the 8.
        /// </summary>
        internal void MarkEngaged(float seconds = 5f)
        {
            engagedUntil = Mathf.Max(engagedUntil, Time.time + seconds);
        }

        /// <summary>
        /// Unlike MarkEngaged this can shorten engagement, and a negative value is clamped to 0,
        /// which ends engagement at once.
        /// </summary>
        internal void ForceEngaged(float seconds = 5f)
        {
            engagedUntil = Time.time + Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Order matters: death checks come first, then fast-forward and distance dormancy, and
        /// only then do threat effects and cave tick spawning run for a nearby player.
        /// </summary>
        private void Update()
        {
            // A destroyed head counts as death. HandleDeath only acts once, but the loop that
            // zeroes part health runs every frame afterwards.
            if (head == null)
            {
                HandleDeath();
                foreach (BuildingEntity part in allParts)
                {
                    if (part != null)
                        BuildingEntityHealth.SetHealth(part, 0f);
                }
                return;
            }
            // The roll happens once per instance. With a 0.05 chance the display name is replaced
            // by a localized alternate.
            if (!nameRolled)
            {
                nameRolled = true;
                if (Random.value < JaredChance)
                    head.fullName = LocaleRegistry.Get("building", JaredNameKey, JaredName);
            }
            // Once the tail has been defeated, no more overgrown ticks are paid out for damage.
            if (!tailDefeated)
                SpawnOvergrownTicksForDamage();
            // Example: with a maximum of 9750 the threshold is 9250. The burst fires once, on the
            // frame health crosses from above 9250 to at most 9250 while the creature is still
            // alive.
            float enrageThreshold = motionMaxHealth - FirstRoarDamage;
            if (!firstRoarTriggered
                && previousHeadHealth > enrageThreshold
                && BuildingEntityHealth.GetHealth(head) <= enrageThreshold
                && BuildingEntityHealth.GetHealth(head) >= 0.5f)
            {
                TriggerEnrageBurst();
                firstRoarTriggered = true;
            }
            // Updated after the crossing check, so the check always compares consecutive frames.
            previousHeadHealth = BuildingEntityHealth.GetHealth(head);
            if (BuildingEntityHealth.GetHealth(head) < 0.5f)
            {
                HandleDeath();
                foreach (BuildingEntity part in allParts)
                {
                    if (part != null)
                        BuildingEntityHealth.SetHealth(part, 0f);
                }
                return;
            }
            // A time scale of 20 or more is handled like distance dormancy: the legs and spider
            // are switched off and the head body is frozen.
            if (Time.timeScale >= 20f)
            {
                SetFarDormant(true);
                if (spider != null)
                    spider.enabled = false;
                Rigidbody2D headBody = GetComponent<Rigidbody2D>();
                if (headBody != null)
                {
                    headBody.velocity = Vector2.zero;
                    headBody.angularVelocity = 0f;
                }
                return;
            }
            Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            // With no player, the method returns before any dormancy change, so the current state
            // is kept.
            if (player == null)
                return;
            Vector2 disp = (Vector2)player.transform.position - (Vector2)transform.position;
            float sqrDist = disp.sqrMagnitude;
            // Compares squared lengths to avoid a square root; 200 squared is 40000.
            if (sqrDist > DormantDistance * DormantDistance)
            {
                SetFarDormant(true);
                if (spider != null)
                    spider.enabled = false;
                Rigidbody2D headBody = GetComponent<Rigidbody2D>();
                if (headBody != null)
                {
                    headBody.velocity = Vector2.zero;
                    headBody.angularVelocity = 0f;
                }
                return;
            }
            // When the player comes back in range, the legs and spider are re-enabled and the idle
            // timer is cleared.
            if (farDormant)
            {
                SetFarDormant(false);
                if (spider != null)
                    spider.enabled = true;
                // force fresh passive target pick rather than waiting out leftover hunt commitment
                idleTargetTimer = 0f;
            }
            float distance = Mathf.Sqrt(sqrDist);
            ClipOwnTicks();
            PlayDoomPing(player, distance);
            ApplyThreatResponse(player, distance);
            QueueThreatMoodles(player, distance);
            UpdateMotionStage();
            // Beyond ThreatDistance the countdown stops and is capped at 30, so a returning player
            // waits at most 30 seconds for the next cave tick.
            if (distance > ThreatDistance)
            {
                caveTickTimer = Mathf.Min(caveTickTimer, 30f);
                return;
            }
            if (tailDefeated)
                return;
            caveTickTimer -= Time.deltaTime;
            if (caveTickTimer > 0f)
                return;
            // After a spawn, the next cave tick comes in 10 seconds while engaged, or 30 seconds
            // otherwise.
            caveTickTimer = engagedUntil > Time.time ? 10f : 30f;
            GameObject caveTick = LoadCaveTick();
            if (caveTick == null)
                return;
            // Spawns at the lower segment, or 8 units behind the head in its local space if there
            // is no lower segment, with up to 1.5 units of scatter.
            Vector3 source = lower != null ? lower.position : transform.TransformPoint(Vector2.left * 8f);
            Vector3 spawnOffset = (Vector3)Random.insideUnitCircle * 1.5f;
            GameObject spawned = UnityEngine.Object.Instantiate(caveTick, source + spawnOffset, Quaternion.identity);
            IgnoreOwnCollision(spawned);
        }

        /// <summary>
        /// Example: maximum 9750 and health 6900 gives 2850 lost, floor of 2850/1000 = 2 ticks
        /// owed. If 1 has been spawned, one more is created. Healing never reduces the counter, so
        /// ticks are not paid twice.
        /// </summary>
        private void SpawnOvergrownTicksForDamage()
        {
            if (head == null || motionMaxHealth <= 0f)
                return;
            int owed = Mathf.FloorToInt(Mathf.Max(0f, motionMaxHealth - BuildingEntityHealth.GetHealth(head)) / 1000f);
            if (overgrownTicksSpawned >= owed)
                return;
            GameObject prefab = Resources.Load<GameObject>("overgrowntick");
            if (prefab == null)
                return;
            Vector3 source = lower != null ? lower.position : transform.position;
            while (overgrownTicksSpawned < owed)
            {
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, source + (Vector3)Random.insideUnitCircle * 2f, Quaternion.identity);
                IgnoreOwnCollision(spawned);
                overgrownTicksSpawned++;
            }
        }

        /// <summary>
        /// IK handles are only toggled when the state actually changes, so repeated calls cost
        /// nothing.
        /// </summary>
        private void SetFarDormant(bool dormant)
        {
            if (farDormant == dormant)
                return;
            farDormant = dormant;
            foreach (IKHandle handle in handles)
            {
                if (handle != null)
                    handle.enabled = !dormant;
            }
        }

        /// <summary>
        /// Plays at most once per instance, on the first frame of engagement with a living player.
        /// The clip is cached statically and shared across instances.
        /// </summary>
        private void PlayDoomPing(Body player, float distance)
        {
            if (doomPingPlayed || player == null || !player.alive || engagedUntil <= Time.time)
                return;
            if (doomPingClip == null)
                doomPingClip = AssetLoader.LoadEmbeddedAudio("assets.elderping.ogg", typeof(Plugin).Assembly);
            if (doomPingClip == null)
                return;
            doomPingPlayed = true;
            Sound.Play(doomPingClip, Vector2.zero, true);
        }

        /// <summary>
        /// Runs every frame while engaged. The focused moodle is only added once head health is at
        /// or below half of the maximum.
        /// </summary>
        private void QueueThreatMoodles(Body player, float distance)
        {
            if (player == null || !player.alive || engagedUntil <= Time.time)
                return;
            if (head != null && BuildingEntityHealth.GetHealth(head) <= motionMaxHealth * 0.5f)
            {
                MoodleRegistry.AddMoodle(8, "focused", Locale.GetMoodle("focused"), Locale.GetMoodle("focuseddsc"), true, false, true, "newdescents.elder.focused", 0.1f);
            }
        }

        /// <summary>
        /// Has two modes that share one timer, firing at most once per AuraInterval. When engaged
        /// it wakes the player and sets fear levels. When not engaged but within 45 × 3.25 = 146.25
        /// units, it applies milder effects.
        /// </summary>
        private void ApplyThreatResponse(Body player, float distance)
        {
            if (player == null || !player.alive)
                return;
            if (engagedUntil > Time.time)
            {
                if (Time.time < auraNextAt)
                    return;
                auraNextAt = Time.time + AuraInterval;
                if (player.sleeping)
                    player.WakeUp();
                player.energy = Mathf.Max(player.energy, 15f);
                player.adrenaline = 50f;
                player.horrifiedLevel = 100f;
                // Because of the one-second gate, stamina grows by 1 per second while engaged.
                player.stamina += 1;
                if (motionStage > 0)
                    player.focusedLevel = 100f;
                if (spider == null)
                    return;
                // The drone choice switches to 15 below half health; otherwise it stays 10, the
                // same value ConfigureSpider sets.
                spider.droneToPlay = BuildingEntityHealth.GetHealth(head) < motionMaxHealth * 0.5f ? 15 : 10;
                spider.PlayThreatMusic();
                return;
            }
            if (distance < ThreatDistance * 3.25f)
            {
                if (Time.time < auraNextAt)
                    return;
                auraNextAt = Time.time + AuraInterval;
                player.adrenaline = 100f;
                if (player.horrifiedLevel < 50f)
                    player.horrifiedLevel = 50f;
                if (player.sleeping)
                {
                    player.WakeUp();
                    player.energy = Mathf.Max(player.energy, 10f);
                }
            }
        }

        /// <summary>
        /// Multiplies spider fields in place, so the boosts add up. Example with a maximum of 9750:
        /// enrage at or below 4875, stage one below 6093.75, stage two below about 4062.5. Enrage
        /// is checked first in the same frame.
        /// </summary>
        private void UpdateMotionStage()
        {
            if (spider == null || head == null)
                return;
            if (!enraged && BuildingEntityHealth.GetHealth(head) <= motionMaxHealth * 0.5f)
            {
                spider.moveForce *= 1.2f;
                spider.lookForceMult *= 1.3f;
                TriggerEnrageBurst();
                enraged = true;
            }
            float stageTwoHealth = motionMaxHealth * 0.41666666f;
            float stageOneHealth = motionMaxHealth * 0.625f;
            if (BuildingEntityHealth.GetHealth(head) < stageTwoHealth && motionStage < 2)
            {
                // Jumping straight from stage 0 to stage 2 also applies the stage-one boosts, so
                // the result matches passing through both stages.
                if (motionStage == 0)
                {
                    spider.legSpeed += 1f;
                    spider.moveForce *= 1.35f;
                    spider.moveWaitTime *= 0.6f;
                }
                spider.legSpeed += 1f;
                spider.moveForce *= 1.25f;
                spider.moveWaitTime *= 0.5f;
                spider.retreatHealth = 0f;
                spider.lookForceMult *= 1.8f;
                spider.retreatMoveTime = 4f;
                motionStage = 2;
            }
            else if (BuildingEntityHealth.GetHealth(head) < stageOneHealth && motionStage < 1)
            {
                spider.legSpeed += 1f;
                spider.moveForce *= 1.35f;
                spider.moveWaitTime *= 0.6f;
                spider.retreatMoveTime = 4f;
                motionStage = 1;
            }
        }

        /// <summary>
        /// The roar clip is loaded on every call rather than cached. Blocks are damaged around the
        /// head and each segment that still exists.
        /// </summary>
        private void TriggerEnrageBurst()
        {
            if (PlayerCamera.main != null && PlayerCamera.main.shaker != null)
                PlayerCamera.main.shaker.Shake(FirstRoarDamage);
            AudioClip roarClip = AssetLoader.LoadEmbeddedAudio("assets.roar.ogg", typeof(Plugin).Assembly);
            if (roarClip != null)
                Sound.Play(roarClip, (Vector2)transform.position, false, true);
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
                return;
            DamageEnrageBlocks(world, (Vector2)transform.position);
            if (middle != null)
                DamageEnrageBlocks(world, (Vector2)middle.position);
            if (lower != null)
                DamageEnrageBlocks(world, (Vector2)lower.position);
        }

        /// <summary>
        /// Hits every non-zero block inside a disk of radius 11 blocks for 800 damage. Example: an
        /// offset of (3,4) gives 25, which is at most 121, so it is hit; (8,8) gives 128, so it is
        /// skipped. Disks from nearby centers overlap, so the same block can be hit more than once.
        /// </summary>
        private static void DamageEnrageBlocks(WorldGeneration world, Vector2 origin)
        {
            Vector2Int center = world.WorldToBlockPos(origin);
            const int radius = 11;
            const int radiusSquared = 121;
            const float barricadeDamage = FirstRoarDamage + 300f;
            for (int x = center.x - radius; x <= center.x + radius; x++)
            {
                for (int y = center.y - radius; y <= center.y + radius; y++)
                {
                    int dx = x - center.x;
                    int dy = y - center.y;
                    if (x < 0 || y < 0 || x >= world.width || y >= world.height || dx * dx + dy * dy > radiusSquared || world.GetBlock(new Vector2Int(x, y)) == 0)
                        continue;
                    world.DamageBlock(new Vector2Int(x, y), barricadeDamage, true, false, true);
                }
            }
        }

        /// <summary>
        /// Tries three resource spellings in order and returns the first that loads, or null if
        /// none does.
        /// </summary>
        private GameObject LoadCaveTick()
        {
            return Resources.Load<GameObject>("cavetick") ??
                Resources.Load<GameObject>("caveTick") ??
                Resources.Load<GameObject>("caveticks");
        }

        /// <summary>
        /// Walks backwards so destroyed entries can be removed during the loop. Every live instance
        /// gets its boost extended to 30 seconds from now, and no boost is ever shortened.
        /// </summary>
        internal static void NoteTickKill()
        {
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                ElderWallStriderBehaviour behaviour = instances[i];
                if (behaviour == null)
                {
                    instances.RemoveAt(i);
                    continue;
                }
                behaviour.tickKillBoostUntil = Mathf.Max(behaviour.tickKillBoostUntil, Time.time + TickKillBoostSeconds);
            }
        }

        /// <summary>
        /// Looks up three game methods through Harmony's AccessTools and logs their patch status;
        /// any method that is not found is skipped.
        /// </summary>
        internal static void LogPatchStatus()
        {
            System.Reflection.MethodInfo attack = AccessTools.Method(typeof(Body), "Attack");
            if (attack != null)
                Patches.LogStatus(attack);
            System.Reflection.MethodInfo shoot = AccessTools.Method(typeof(TurretScript), "Shoot");
            if (shoot != null)
                Patches.LogStatus(shoot);
            System.Reflection.MethodInfo animalHit = AccessTools.Method(typeof(SpiderHandler), "AnimalHit");
            if (animalHit != null)
                Patches.LogStatus(animalHit);
        }

        /// <summary>
        /// Runs once. It spawns 40 cave ticks and 3 overgrown ticks at the lower segment, or 5 and
        /// 0 if the middle segment was already defeated.
        /// </summary>
        internal void HandleDeath()
        {
            if (deathHandled)
                return;
            deathHandled = true;
            Vector3 nestSource = lower != null ? lower.position : transform.position;
            SpawnDeathGroup(LoadCaveTick(), middleDefeated ? 5 : 40, (Vector2)nestSource, 2.5f);
            SpawnDeathGroup(Resources.Load<GameObject>("overgrowntick"), middleDefeated ? 0 : 3, (Vector2)nestSource, 3f);
            GrantDeathRelief();
        }

        /// <summary>
        /// Returns early while the head still exists with health above 0.5; a destroyed head
        /// passes. Horror is cleared at any distance, but the mood rewards and the music stop only
        /// apply within ThreatDistance.
        /// </summary>
        private void GrantDeathRelief()
        {
            if (head != null && BuildingEntityHealth.GetHealth(head) > 0.5f)
                return;
            Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (player == null || !player.alive)
                return;
            player.horrifiedLevel = 0f;
            if (Vector2.Distance((Vector2)transform.position, (Vector2)player.transform.position) >= ThreatDistance)
                return;
            player.happiness += 40f;
            player.caffeinated += 600f;
            if (MusicManager.main != null)
            {
                MusicManager.main.StopDrone(15);
                Sound.Play("music/thornbackDefeat", Vector2.zero, true);
                MusicManager.main.StopSong();
            }
            if (PlayerCamera.main != null)
                PlayerCamera.main.threatMusicTime = 0f;
        }

        /// <summary>
        /// Only the two exact segment names are handled; any other name returns before the head
        /// takes damage. The 500 head damage can trigger the first roar or death on the next
        /// Update.
        /// </summary>
        internal void OnSegmentDeath(string segmentName)
        {
            if (segmentName == "Elder Wall Strider Middle")
            {
                middleDefeated = true;
                if (lower != null)
                {
                    // Detaching the lower segment keeps its world position and turns it into a
                    // falling dynamic body. From then on, LateUpdate stops steering it because
                    // middleDefeated is set.
                    lower.SetParent(null, true);
                    Rigidbody2D detachedBody = lower.GetComponent<Rigidbody2D>() ?? lower.gameObject.AddComponent<Rigidbody2D>();
                    detachedBody.bodyType = RigidbodyType2D.Dynamic;
                    detachedBody.gravityScale = 1f;
                    detachedBody.mass = DetachedTailMass;
                }
                SpawnGoreBurst(middle != null ? (Vector2)middle.position : (Vector2)transform.position);
            }
            else if (segmentName == "Elder Wall Strider Lower")
            {
                tailDefeated = true;
                SpawnGoreBurst(lower != null ? (Vector2)lower.position : (Vector2)transform.position);
            }
            else
            {
                return;
            }
            if (head != null)
                BuildingEntityHealth.SetHealth(head, BuildingEntityHealth.GetHealth(head) - SegmentDeathHeadDamage);
        }

        private static void SpawnGoreBurst(Vector2 position)
        {
            Sound.Play("gore", position, false, true);
            GameObject bloodExplosion = Resources.Load<GameObject>("BloodExplosion");
            if (bloodExplosion != null)
                UnityEngine.Object.Instantiate(bloodExplosion, position, Quaternion.identity);
        }

        /// <summary>
        /// A count of 0 or a null prefab spawns nothing. Each spawn is scattered within the given
        /// radius and registered so it does not collide with the body.
        /// </summary>
        private void SpawnDeathGroup(GameObject prefab, int count, Vector2 origin, float radius)
        {
            if (prefab == null)
                return;
            for (int i = 0; i < count; i++)
            {
                Vector2 spawnOffset = Random.insideUnitCircle * radius;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, (Vector3)(origin + spawnOffset), Quaternion.identity);
                IgnoreOwnCollision(spawned);
            }
        }

        /// <summary>
        /// Collects colliders from all children plus every part in allParts. This catches parts
        /// that are no longer children, such as a detached tail. Every own collider then ignores
        /// every collider on the spawned object, so the cost grows with the product of the two
        /// counts.
        /// </summary>
        private void IgnoreOwnCollision(GameObject spawned)
        {
            if (spawned == null)
                return;
            if (!ownTicks.Contains(spawned))
                ownTicks.Add(spawned);
            List<Collider2D> ownColliders = new List<Collider2D>(GetComponentsInChildren<Collider2D>(true));
            foreach (BuildingEntity part in allParts)
            {
                if (part == null)
                    continue;
                Collider2D collider = part.GetComponent<Collider2D>();
                if (collider != null && !ownColliders.Contains(collider))
                    ownColliders.Add(collider);
            }
            Collider2D[] spawnedColliders = spawned.GetComponentsInChildren<Collider2D>(true);
            foreach (Collider2D own in ownColliders)
            {
                if (own == null)
                    continue;
                foreach (Collider2D spawnedCollider in spawnedColliders)
                {
                    if (spawnedCollider != null)
                        Physics2D.IgnoreCollision(own, spawnedCollider, true);
                }
            }
        }

        /// <summary>
        /// Every 0.5 seconds it re-applies collision ignoring, so colliders added to a tick after
        /// it spawned are covered too, and destroyed ticks are pruned.
        /// </summary>
        private void ClipOwnTicks()
        {
            tickClipTimer -= Time.deltaTime;
            if (tickClipTimer > 0f)
                return;
            tickClipTimer = TickClipInterval;
            for (int i = ownTicks.Count - 1; i >= 0; i--)
            {
                if (ownTicks[i] == null)
                {
                    ownTicks.RemoveAt(i);
                    continue;
                }
                IgnoreOwnCollision(ownTicks[i]);
            }
        }

        /// <summary>
        /// Skipped before setup, while dormant or during fast-forward. The player becomes the
        /// target only within seeing distance, when not forcefully de-aggroed, and when forced or
        /// engaged. UpdateIdleTarget can still replace that target in the same frame unless the
        /// spider is aggroed.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || farDormant || Time.timeScale >= 20f)
                return;
            Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (spider != null && player != null)
            {
                if (Vector2.Distance((Vector2)transform.position, (Vector2)player.transform.position) <= spider.seeDistance
                    && !spider.IsForcefullyDeaggroed
                    && (spider.ForcePlayerTarget || engagedUntil > Time.time))
                {
                    spider.target = (Vector2)player.transform.position;
                }
                UpdateIdleTarget(player);
            }
            if (!segmentPoseInitialized)
            {
                middleWorldPosition = middle != null ? middle.position : transform.position;
                lowerWorldPosition = lower != null ? lower.position : transform.position;
                segmentPoseInitialized = true;
            }
            // targets and rotations evaluated against the head's settled pose, and only
            // pursued via smoothing factors below, so external spins or nudges breathe
            // back out instead of snapping
            Vector3 intendedMiddle = transform.TransformPoint(new Vector2(-6.4f, -0.35f));
            Vector3 intendedLower = transform.TransformPoint(new Vector2(-9.6f, -0.7f));
            // These offsets match the spec positions of the middle and lower parts, so a built
            // body starts at its intended pose.
            if (middle != null)
            {
                const float headBlend = 0.14f;
                // The smoothing factor does not depend on frame rate. At 60 fps, dt/0.14 is about
                // 0.119, giving a factor of about 0.112, so roughly 11 percent of the gap closes
                // each frame.
                float factor = 1f - Mathf.Exp(-Time.deltaTime / headBlend);
                middleWorldPosition = Vector3.Lerp(middleWorldPosition, intendedMiddle, factor);
                // Clamped so the middle never trails more than 8 units from the head, even when
                // smoothing lags during fast motion.
                middleWorldPosition = ClampSegmentDistance(middleWorldPosition, transform.position, 8f);
                middle.position = middleWorldPosition;
                middleRotation = Quaternion.Slerp(middleRotation, transform.rotation, factor);
                middle.rotation = middleRotation;
                // The lower target is rebuilt from the smoothed middle pose, and the offset length
                // is scaled by the head's absolute x scale.
                float middleFlipScale = Mathf.Abs(transform.lossyScale.x);
                intendedLower = middleWorldPosition + (Vector3)(middleRotation * new Vector2(-3.7f, -0.3f) * middleFlipScale);
            }
            if (lower != null && !middleDefeated)
            {
                const float middleBlend = 0.22f;
                // A longer time constant than the middle's. At 60 fps the factor is about 0.073,
                // so the tail lags behind the middle.
                float factor = 1f - Mathf.Exp(-Time.deltaTime / middleBlend);
                lowerWorldPosition = Vector3.Lerp(lowerWorldPosition, intendedLower, factor);
                lowerWorldPosition = ClampSegmentDistance(lowerWorldPosition, middleWorldPosition, 5.5f);
                lower.position = lowerWorldPosition;
                lowerRotation = Quaternion.Slerp(lowerRotation, middleRotation, factor);
                lower.rotation = lowerRotation;
            }
            ApplyLegRenderState();
            // Stun is cleared every frame, so stun never persists.
            if (spider != null)
                spider.stunTime = 0f;
            // Leg sprites are stretched from the IK root to the first joint, and from the first
            // joint to the second. Handles with fewer than two segments are skipped.
            for (int i = 0; i < handles.Count; i++)
            {
                IKHandle handle = handles[i];
                if (handle == null || handle.segments == null || handle.segments.Count < 2)
                    continue;
                PlaceLegSprite(upperLegs[i], handle.rootPos, handle.segments[0].pos);
                PlaceLegSprite(lowerLegs[i], handle.segments[0].pos, handle.segments[1].pos);
            }
        }

        /// <summary>
        /// Counts down, then picks a new wander target. De-aggroed: away from the player within ±25
        /// degrees. Aggroed: no new target, check again in 0.5 to 1.2 seconds. Beyond PassiveReach:
        /// any heading. Otherwise: toward the player within ±65 degrees.
        /// </summary>
        private void UpdateIdleTarget(Body player)
        {
            if (spider == null || player == null)
                return;
            idleTargetTimer -= Time.deltaTime;
            if (idleTargetTimer > 0f)
                return;
            Vector2 toPlayer = ((Vector2)player.transform.position - (Vector2)transform.position).normalized;
            // If the two positions coincide, normalizing gives zero, so the head's facing is used
            // instead.
            if (toPlayer == Vector2.zero)
                toPlayer = (Vector2)transform.right;
            Vector2 direction;
            if (spider.IsForcefullyDeaggroed)
            {
                direction = -toPlayer;
                direction = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-25f, 25f)) * direction);
            }
            else if (spider.IsPlayerAggroed)
            {
                idleTargetTimer = Random.Range(0.5f, 1.2f);
                return;
            }
            else if (Vector2.Distance((Vector2)transform.position, (Vector2)player.transform.position) > PassiveReach)
            {
                direction = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)) * Vector2.right);
            }
            else
            {
                direction = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-65f, 65f)) * toPlayer);
            }
            // The target is placed 9 to 17 units away. A de-aggroed spider re-picks sooner, after
            // 1.2 to 2.2 seconds.
            spider.target = (Vector2)transform.position + direction.normalized * Random.Range(9f, 17f);
            spider.moveTime = Random.Range(2.5f, 4.5f);
            idleTargetTimer = spider.IsForcefullyDeaggroed ? Random.Range(1.2f, 2.2f) : Random.Range(2.5f, 4.5f);
        }

        /// <summary>
        /// Example: anchor (0,0), position (10,0) and a maximum of 8 returns (8,0); positions
        /// already within range come back unchanged.
        /// </summary>
        private static Vector3 ClampSegmentDistance(Vector3 position, Vector3 anchor, float maxDistance)
        {
            Vector3 offset = position - anchor;
            if (offset.sqrMagnitude <= maxDistance * maxDistance)
                return position;
            return anchor + offset.normalized * maxDistance;
        }

        /// <summary>
        /// Each pair is visited once because j starts after i, so n colliders give n(n-1)/2 calls.
        /// </summary>
        private void IgnoreInternalCollisions()
        {
            Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null)
                    continue;
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    if (colliders[j] != null)
                        Physics2D.IgnoreCollision(colliders[i], colliders[j], true);
                }
            }
        }

        /// <summary>
        /// Keeps an existing circle collider, or disables any box and adds a circle. Example: a 3
        /// by 2 sprite has extents 1.5 and 1, giving radius 1. With no sprite, unit bounds give
        /// radius 0.5.
        /// </summary>
        private static void EnsureCircleCollider(GameObject part, Sprite sprite)
        {
            if (part == null)
                return;
            CircleCollider2D collider = part.GetComponent<CircleCollider2D>();
            if (collider == null)
            {
                BoxCollider2D box = part.GetComponent<BoxCollider2D>();
                if (box != null)
                    box.enabled = false;
                collider = part.AddComponent<CircleCollider2D>();
            }
            Bounds bounds = sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.one);
            collider.radius = Mathf.Max(0.1f, Mathf.Min(bounds.extents.x, bounds.extents.y));
            collider.offset = bounds.center;
            collider.isTrigger = false;
        }

        /// <summary>
        /// Creates a child on the "Body" layer, or on the head's layer if that layer is missing,
        /// and shares the head's material. Body parts get a circle collider; pincers get a box at
        /// 92 percent of the sprite size, which is 1.84 with the 2 by 2 fallback bounds.
        /// </summary>
        private GameObject CreatePart(string name, Sprite sprite, float health, int sorting, Vector2 localPosition, bool pincer)
        {
            GameObject part = new GameObject(name);
            int bodyLayer = LayerMask.NameToLayer("Body");
            part.layer = bodyLayer >= 0 ? bodyLayer : gameObject.layer;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = localPosition;
            SpriteRenderer renderer = part.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = sorting;
            SpriteRenderer root = GetComponent<SpriteRenderer>();
            if (root != null)
                renderer.sharedMaterial = root.sharedMaterial;
            Collider2D collider;
            if (!pincer)
            {
                CircleCollider2D circle = part.AddComponent<CircleCollider2D>();
                Bounds spriteBounds = sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.one);
                circle.radius = Mathf.Max(0.1f, Mathf.Min(spriteBounds.extents.x, spriteBounds.extents.y));
                circle.offset = spriteBounds.center;
                collider = circle;
            }
            else
            {
                BoxCollider2D box = part.AddComponent<BoxCollider2D>();
                Bounds spriteBounds = sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.one * 2f);
                box.size = spriteBounds.size * 0.92f;
                box.offset = spriteBounds.center;
                collider = box;
            }
            collider.isTrigger = false;
            BuildingEntity entity = part.AddComponent<BuildingEntity>();
            string id = PartId(name);
            string description = PartDescription(name);
            entity.id = id;
            BuildingEntityHealth.SetHealth(entity, health);
            entity.requireGround = false;
            entity.ignoreBodyOptimize = true;
            entity.cantHit = false;
            entity.animal = true;
            // Empty drop arrays mean destroying a part drops no items.
            entity.itemsDropOnDestroy = new ItemDrop[0];
            entity.alwaysDrop = new ItemDrop[0];
            entity.skipDescriptionSet = true;
            entity.fullName = name;
            entity.description = description;
            part.AddComponent<ElderWallStriderPart>().Configure(pincer, spider);
            if (pincer)
                part.AddComponent<ElderWallStriderPincer>().Damage = 80f;
            return part;
        }

        /// <summary>
        /// The order is relied on: Configure treats the first SegmentCount entries as middle then
        /// lower. The positions match the intended offsets used in LateUpdate.
        /// </summary>
        private static (string Name, Sprite Sprite, float Health, int Sorting, Vector2 Position, bool Pincer)[] PartSpecs(Sprite middleSprite, Sprite lowerSprite, Sprite upperHornSprite, Sprite lowerHornSprite)
        {
            return new[]
            {
                ("Elder Wall Strider Middle", middleSprite, 2280f, -2, new Vector2(-6.4f, -0.35f), false),
                ("Elder Wall Strider Lower", lowerSprite, 1500f, -3, new Vector2(-9.6f, -0.7f), false),
                ("Elder Wall Strider Upper Horn", upperHornSprite, 800f, -1, new Vector2(2.85f, 1.8f), true),
                ("Elder Wall Strider Lower Horn", lowerHornSprite, 800f, -1, new Vector2(2.85f, -1.8f), true)
            };
        }

        /// <summary>
        /// Built with the same PartId rule as CreatePart, so registered ids and runtime part ids
        /// agree.
        /// </summary>
        internal static readonly string[] PartBuildingIds =
            { PartId("Elder Wall Strider Middle"), PartId("Elder Wall Strider Lower"), PartId("Elder Wall Strider Upper Horn"), PartId("Elder Wall Strider Lower Horn") };

        /// <summary>
        /// Registers one building definition per spec, with scale 1.35 and the spec position
        /// discarded. Pincer prefabs resize their box to 92 percent of the sprite, and the other
        /// parts get a circle through EnsureCircleCollider.
        /// </summary>
        internal static void RegisterPartBuildings(Sprite middleSprite, Sprite lowerSprite, Sprite upperHornSprite, Sprite lowerHornSprite)
        {
            int bodyLayer = LayerMask.NameToLayer("Body");
            var specs = PartSpecs(middleSprite, lowerSprite, upperHornSprite, lowerHornSprite);
            for (int i = 0; i < specs.Length; i++)
            {
                var (name, sprite, health, sorting, _, pincer) = specs[i];
                string id = PartId(name);
                var definition = new CustomBuildingEntityDefinition
                {
                    Name = name,
                    Description = PartDescription(name),
                    Sprite = sprite,
                    Health = health,
                    SortingOrder = sorting,
                    Scale = Vector3.one * 1.35f,
                    Animal = true,
                    IgnoreBodyOptimize = true,
                    RequireGround = false,
                    ColliderIsTrigger = false,
                    Placement = default(BuildingPlacementType),
                    GenerationStyle = default(BuildingGenerationStyle),
                    RandomFlip = false,
                    Layer = bodyLayer >= 0 ? bodyLayer : (int?)null,
                    RenderReferenceId = "thornbackyoung",
                    AlwaysDrop = new ItemDrop[0],
                    ItemsDropOnDestroy = new ItemDrop[0],
                    Components = new[] { typeof(ElderWallStriderPart) },
                    ConfigurePrefab = pincer ? (System.Action<GameObject>)(go =>
                    {
                        BoxCollider2D box = go.GetComponent<BoxCollider2D>();
                        if (box != null && sprite != null)
                        {
                            box.size = sprite.bounds.size * 0.92f;
                            box.offset = sprite.bounds.center;
                        }
                    }) : go => EnsureCircleCollider(go, sprite)
                };
                BuildingEntityRegistry.Register(id, definition);
            }
        }

        /// <summary>
        /// Example: "Elder Wall Strider Upper Horn" becomes "elderwallstriderUpper Horn", then
        /// "elderwallstriderUpperHorn", then "elderwallstriderupperhorn". A null name gives an
        /// empty string.
        /// </summary>
        private static string PartId(string name)
        {
            return (name ?? string.Empty).Replace("Elder Wall Strider ", "elderwallstrider")
                .Replace(" ", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Names not listed fall back to the name itself.
        /// </summary>
        private static string PartDescription(string name)
        {
            switch (name)
            {
                case "Elder Wall Strider Middle":
                    return "Abdomen of the elder wall strider. Houses ticks seeking vengeance for all living things.";
                case "Elder Wall Strider Lower":
                    return "Tail of the elder wall strider. Spawns ticks to help aid against its prey.";
                case "Elder Wall Strider Upper Horn":
                    return "Upper horn of the elder wall strider. Many an elder thornback has fallen to it.";
                case "Elder Wall Strider Lower Horn":
                    return "Lower horn of the elder wall strider. No barricade can stand in its way.";
                default:
                    return name;
            }
        }

        /// <summary>
        /// Lays a two-segment IK chain straight out along the direction of the local offset: the
        /// joint sits 6.5 out, and the foot sits at 6.5 + 8 = 14.5. The foot is also the first
        /// target.
        /// </summary>
        private void CreateLeg(int index, Vector2 localPosition, Sprite upperSprite, Sprite lowerSprite)
        {
            GameObject leg = new GameObject("Elder Wall Strider Leg " + (index + 1));
            leg.layer = gameObject.layer;
            leg.transform.SetParent(transform, false);
            leg.transform.localPosition = localPosition;
            IKHandle handle = leg.AddComponent<IKHandle>();
            handle.enabled = true;
            handle.alwaysUpdate = true;
            handle.doPos = false;
            Vector2 outward = localPosition.normalized;
            if (outward == Vector2.zero)
                outward = Vector2.down;
            handle.segments = new List<IKSegment>
            {
                new IKSegment { length = 6.5f, pos = (Vector2)(leg.transform.position + (Vector3)outward * 6.5f) },
                new IKSegment { length = 8f, pos = (Vector2)(leg.transform.position + (Vector3)outward * 14.5f) }
            };
            handle.rootPos = (Vector2)leg.transform.position;
            handle.targetPos = handle.segments[1].pos;
            handle.RecalculateLength();
            // The three-point line renderer stays disabled, because the legs are drawn by the
            // sprites instead.
            LineRenderer line = leg.AddComponent<LineRenderer>();
            line.positionCount = 3;
            line.enabled = false;
            // Legs 0 and 3 draw at -4, and legs 1 and 2 at -6. Each lower sprite sits one step
            // behind its upper sprite.
            int legSorting = index == 0 || index == 3 ? -4 : -6;
            upperLegs.Add(CreateLegSprite(leg.transform, "Upper", upperSprite, legSorting));
            lowerLegs.Add(CreateLegSprite(leg.transform, "Lower", lowerSprite, legSorting - 1));
            handles.Add(handle);
        }

        private static SpriteRenderer CreateLegSprite(Transform parent, string name, Sprite sprite, int sorting)
        {
            GameObject legSprite = new GameObject(name + " Leg Sprite");
            legSprite.transform.SetParent(parent, false);
            SpriteRenderer renderer = legSprite.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = sorting;
            // Copies material and layers from the root renderer so the new sprites render
            // alongside the body.
            SpriteRenderer root = parent.root.GetComponent<SpriteRenderer>();
            if (root != null)
            {
                renderer.sharedMaterial = root.sharedMaterial;
                renderer.sortingLayerID = root.sortingLayerID;
                renderer.renderingLayerMask = root.renderingLayerMask;
            }
            return renderer;
        }

        /// <summary>
        /// Runs every LateUpdate. The material is chosen once: the young prefab's material if it
        /// has one, otherwise this root's material at the time of the first call. A missing root
        /// material is restored, and both leg sprites are always forced to match.
        /// </summary>
        private void ApplyLegRenderState()
        {
            SpriteRenderer root = GetComponent<SpriteRenderer>();
            if (root == null)
                return;
            if (!legMaterialResolved)
            {
                legMaterialResolved = true;
                cachedLegMaterial = root.sharedMaterial;
                GameObject youngPrefab = Resources.Load<GameObject>("thornbackyoung");
                SpriteRenderer youngRoot = youngPrefab != null ? youngPrefab.GetComponent<SpriteRenderer>() : null;
                if (youngRoot != null && youngRoot.sharedMaterial != null)
                    cachedLegMaterial = youngRoot.sharedMaterial;
            }
            Material rootMaterial = cachedLegMaterial ?? root.sharedMaterial;
            if (root.sharedMaterial == null && rootMaterial != null)
                root.sharedMaterial = rootMaterial;
            for (int i = 0; i < upperLegs.Count; i++)
            {
                SpriteRenderer upperLeg = upperLegs[i];
                SpriteRenderer lowerLeg = lowerLegs[i];
                if (upperLeg != null)
                {
                    upperLeg.sharedMaterial = rootMaterial;
                    upperLeg.sortingLayerID = root.sortingLayerID;
                    upperLeg.renderingLayerMask = root.renderingLayerMask;
                }
                if (lowerLeg != null)
                {
                    lowerLeg.sharedMaterial = rootMaterial;
                    lowerLeg.sortingLayerID = root.sortingLayerID;
                    lowerLeg.renderingLayerMask = root.renderingLayerMask;
                }
            }
        }

        /// <summary>
        /// Returns null when the child is missing; callers still add that null to keep the lists
        /// aligned.
        /// </summary>
        private static SpriteRenderer FindLegSprite(Transform parent, string name)
        {
            Transform sprite = parent.Find(name);
            return sprite != null ? sprite.GetComponent<SpriteRenderer>() : null;
        }

        /// <summary>
        /// Sets the base tuning absolutely, so it undoes any multipliers from enrage or motion
        /// stages. Attack sounds are only filled when empty: they are copied from another prefab's
        /// spider, and a bite clip is appended.
        /// </summary>
        private void ConfigureSpider(ElderWallStriderSpider value)
        {
            if (value == null)
                return;
            value.legs = handles.ToArray();
            value.legSpeed = 4f;
            value.moveForce = 133333f;
            value.minVectorDotToBite = -1f;
            value.lookForceMult = 0.75f;
            value.stunMult = 0f;
            value.moveRange = 60f;
            value.moveWaitTime = new RangeF(3f, 4f);
            value.seeDistance = 60f;
            value.aggro = 0.95f;
            value.biteSkinDamage = 32f;
            value.biteMuscleDamage = 22f;
            value.bitePain = 55f;
            value.bleedDamage = 34f;
            value.venomAmount = 7f;
            value.biteCoolToSet = 180f;
            value.retreatMoveTime = 180f;
            value.burrowWalls = true;
            value.burrowWallDamage = FirstRoarDamage;
            value.clawAnim = true;
            value.hitConnected = true;
            value.doFallDamage = false;
            value.doDeathExplode = true;
            value.droneToPlay = 10;
            if (value.attackSounds == null || value.attackSounds.Count == 0)
            {
                GameObject thornbackPrefab = Resources.Load<GameObject>("thornbackelder");
                SpiderHandler thornbackSpider = thornbackPrefab != null ? thornbackPrefab.GetComponent<SpiderHandler>() : null;
                value.attackSounds = thornbackSpider != null && thornbackSpider.attackSounds != null ? new List<AudioClip>(thornbackSpider.attackSounds) : new List<AudioClip>();
                AudioClip bite = Resources.Load<AudioClip>("sounds/spiderbite");
                if (bite != null)
                    value.attackSounds.Add(bite);
            }
        }

        /// <summary>
        /// Centers the sprite between the two points, aligns it to them and scales its width to
        /// span them. Example: (0,0) to (3,4) has length 5, so a sprite 2 wide is scaled 2.5 and
        /// placed at (1.5,2). Spans shorter than 0.1 are skipped.
        /// </summary>
        private static void PlaceLegSprite(SpriteRenderer renderer, Vector2 from, Vector2 to)
        {
            if (renderer == null || renderer.sprite == null)
                return;
            Vector2 delta = to - from;
            if (delta.sqrMagnitude < 0.01f)
                return;
            renderer.transform.position = (from + to) * 0.5f;
            renderer.transform.right = delta.normalized;
            float nativeLength = Mathf.Max(0.01f, renderer.sprite.bounds.size.x);
            renderer.transform.localScale = new Vector3(delta.magnitude / nativeLength, 1f, 1f);
        }
    }
}
