/*
 * Drives flying animals on the server. Each frame the sprite cycles through a frame array, the
 * nearest living Body within search range becomes a unit direction, and a bat or moth pattern
 * turns that into a desired velocity that the rigidbody eases toward. Start configures only
 * objects whose name contains "fublackbat" and disables the component on anything else. Contact
 * handlers bite a limb on a cooldown and knock the flyer back. dashUntil is shared between
 * steering and the bite recoil, and health below 0.5 stops both movement and biting.
 */
using UnityEngine;
using CUCoreLib.Helpers;

namespace NewDescents
{
    // ---------- Flying animal steering ----------
    internal sealed class VisceraeFlyer : MonoBehaviour
    {
        private BuildingEntity building;
        private Rigidbody2D rigid;
        private SpriteRenderer renderer;
        private Sprite[] frames;
        /// <summary>
        /// These defaults are replaced by Configure before any Update runs.
        /// </summary>
        private float flapRate = 8, speed = 2, contactDamage = 15;
        private float digestionOnBite, parasiteOnBite, scareOnBite;
        /// <summary>
        /// The first three are deadlines in Time.time seconds. wanderPhase is a random offset so
        /// flyers spawned together do not move in step.
        /// </summary>
        private float hitCooldown, retargetTime, dashUntil, wanderPhase;
        /// <summary>
        /// Prey farther than SearchRange (26 units) from the flyer is ignored.
        /// </summary>
        private const float AggroRange = 17, SearchRange = 26;
        /// <summary>
        /// For bats this holds the locked dash direction. For moths it holds the current wander
        /// heading.
        /// </summary>
        private Vector2 wanderTarget = Vector2.up;

        private bool isBat;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            rigid = GetComponent<Rigidbody2D>();
            renderer = GetComponentInChildren<SpriteRenderer>();
            if (name.ToLowerInvariant().Contains("fublackbat"))
            {
                isBat = true;
                // The arguments map as frames, 13 frames per second, speed 6.5, bite 15, digestion
                // 0.4, parasite 0, scare 9.
                Configure(Viscerae.BatFrames, 13, 6.5f, 15, .4f, 0, 9);
                return;
            }
            enabled = false;
        }

        private void Configure(Sprite[] sprites, float animationsPerSecond,
            float moveSpeed, float bite, float digestion, float parasite, float scare)
        {
            frames = sprites;
            // The rate is clamped to at least 1, so the frame index in Animate always advances.
            flapRate = Mathf.Max(1, animationsPerSecond);
            speed = moveSpeed;
            contactDamage = bite;
            digestionOnBite = digestion;
            parasiteOnBite = parasite;
            scareOnBite = scare;
            // 6.28 is roughly 2π, so the phase can fall anywhere in a full sine cycle.
            wanderPhase = UnityEngine.Random.Range(0, 6.28f);
        }

        private void Update()
        {
            // An entity that is nearly destroyed neither animates nor moves.
            if (building != null && BuildingEntityHealth.GetHealth(building) < .5f) return;
            Animate();
            // Animation still runs during fast-forward. Only the steering is skipped and the body
            // is frozen.
            if (VisceraeMonsters.HoldStill(rigid)) return;
            // Only the server simulates the flyers.
            if (!CUCoreLib.Networking.MultiplayerApi.IsServer) return;

            Body prey = VisceraeEye.NearestBody(transform.position);
            // Falls back to the transform position when there is no rigidbody.
            Vector2 here = rigid != null ? rigid.position : (Vector2)transform.position;
            Vector2 toward = Vector2.zero;
            bool hasTarget = false;
            if (prey != null && prey.brainHealth > 0 &&
                Vector2.Distance(prey.transform.position, here) <= SearchRange)
            {
                toward = ((Vector2)prey.transform.position - here).normalized;
                // If the prey sits exactly on the flyer, normalized yields zero, and this check
                // treats that case as no target.
                hasTarget = toward.sqrMagnitude > 0.0001f;
            }

            Steer(isBat ? BatDirection(toward, hasTarget) : MothDirection(toward, hasTarget));
        }

        private Vector2 BatDirection(Vector2 toward, bool hasTarget)
        {
            // With a target, each expired dash starts a new 0.45 s dash aimed at the prey's
            // current direction. For example, at t = 10 dashUntil becomes 10.45 and re-aiming
            // happens at 10.45. A bite pushes dashUntil 0.8 s ahead, so no re-aim happens and the
            // stored direction is reused until then.
            if (hasTarget && Time.time >= dashUntil)
            {
                dashUntil = Time.time + .45f;
                wanderTarget = toward;
                retargetTime = Time.time + UnityEngine.Random.Range(1.1f, 2.3f);
            }
            if (hasTarget && Time.time < dashUntil + .35f)
                return wanderTarget.normalized * speed * 1.9f;

            // These are two sines at different rates, giving a looping sweep up to 1 unit wide and
            // 0.7 tall.
            Vector2 sweep = new Vector2(Mathf.Sin(Time.time * 2.1f + wanderPhase),
                                        Mathf.Cos(Time.time * 3.3f + wanderPhase) * .7f);
            // Without prey the bat drifts at most 0.4 times speed along the sweep.
            if (!hasTarget) return sweep * speed * .4f;
            return (sweep + toward * .35f).normalized * speed * .5f;
        }

        private Vector2 MothDirection(Vector2 toward, bool hasTarget)
        {
            Vector2 flutter = new Vector2(Mathf.Sin(Time.time * 5.2f + wanderPhase),
                                          Mathf.Sin(Time.time * 2.6f + wanderPhase) * .8f);
            if (!hasTarget)
            {
                // A new random heading is drawn every 2 to 4 seconds while no prey is present.
                if (Time.time >= retargetTime)
                {
                    retargetTime = Time.time + UnityEngine.Random.Range(2f, 4f);
                    float angle = UnityEngine.Random.Range(0, 6.28f);
                    wanderTarget = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                }
                return (wanderTarget + flutter) * speed * .45f;
            }
            // across is toward rotated 90° counterclockwise. Mixing 0.8 toward with 0.55 across
            // makes the moth close in on a curving path instead of a straight line.
            Vector2 across = new Vector2(-toward.y, toward.x);
            return (toward * .8f + across * .55f + flutter * .5f).normalized * speed * .9f;
        }

        private void Steer(Vector2 desired)
        {
            if (rigid == null) return;
            // The velocity change is capped at speed × 2.2 per second. For a bat that is 14.3
            // units/s², so reaching dash speed from rest takes about 0.86 s.
            rigid.velocity = Vector2.MoveTowards(rigid.velocity, desired, speed * 2.2f * Time.deltaTime);
            // Face the way of travel by mirroring the sprite.
            if (renderer == null) return;
            // Near-vertical motion keeps the current facing, which avoids flipping back and forth
            // around x = 0.
            if (Mathf.Abs(desired.x) < .05f) return;
            // Keeps the scale's magnitude and sets only its sign: negative when moving left.
            float face = Mathf.Abs(transform.localScale.x) * (desired.x < 0 ? -1 : 1);
            if (Mathf.Approximately(face, transform.localScale.x)) return;
            Vector3 mirrored = transform.localScale;
            mirrored.x = face;
            transform.localScale = mirrored;
        }

        private void Animate()
        {
            if (renderer == null || frames == null || frames.Length == 0) return;
            // The frame index is floor(time × rate) mod count. At 13 fps with 4 frames, t = 1.0
            // gives 13 mod 4 = 1.
            renderer.sprite = frames[Mathf.FloorToInt(Time.time * flapRate) % frames.Length];
        }

        private void OnCollisionEnter2D(Collision2D collision)
        { if (collision != null) Contact(collision.gameObject, collision.GetContact(0).point); }

        private void OnCollisionStay2D(Collision2D collision)
        { if (collision != null) Contact(collision.gameObject, collision.GetContact(0).point); }

        private void OnTriggerEnter2D(Collider2D collider)
        { if (collider != null) Contact(collider.gameObject, collider.ClosestPoint(transform.position)); }

        private void Contact(GameObject target, Vector2 point)
        {
            if (Time.time < hitCooldown) return;
            if (building != null && BuildingEntityHealth.GetHealth(building) < .5f) return;
            // Colliders in the flyer's own hierarchy are skipped.
            if (target == null || target.transform.root == transform.root) return;
            // Only the server decides who takes the hit.
            if (!CUCoreLib.Networking.MultiplayerApi.IsServer) return;
            Limb limb = Body.LimbFromObject(target, point);
            if (limb == null || limb.body == null) return;
            // Bats can bite every 0.55 s. Other flyers wait 0.9 s.
            hitCooldown = Time.time + (isBat ? .55f : .9f);
            VisceraeHazards.Bite(limb, contactDamage, digestionOnBite, parasiteOnBite, scareOnBite);
            // Recoil after the bite.
            Vector2 away = (rigid != null ? rigid.position : (Vector2)transform.position) - point;
            // If the contact point is at the flyer's centre, the recoil goes straight up.
            if (away.sqrMagnitude < .01f) away = Vector2.up;
            // Recoil speed is 1.3 times speed, which is 8.45 units/s for a bat. Steer then eases
            // back from this.
            if (rigid != null) rigid.velocity = away.normalized * speed * 1.3f;
            dashUntil = Time.time + .8f;
        }

        /// <summary>
        /// A hit rerolls the wander phase. For a bat it also ends the current dash, so the next
        /// Update with prey re-aims at once.
        /// </summary>
        public void AnimalHit(float damage) { wanderPhase = UnityEngine.Random.Range(0, 6.28f); if (isBat) dashUntil = Time.time; }
        public void AnimalDeath()
        {
            Sound.Play("gore", transform.position, false, true);
            VisceraeAssimilation.Wrecked(building);
        }
    }
}
