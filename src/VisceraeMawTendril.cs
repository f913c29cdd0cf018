/*
 * Runs a hook launched by a maw trap. Cast gives it an owner and direction, then a four-state
 * machine advances it each frame. While flying it raycasts one step ahead. Striking a living body
 * starts drinking, terrain holds the tip for a while, and a building, a shield, or running out of
 * rope sends it back. While drinking, the tip follows the limb and drains blood as long as the
 * building has taken no damage since the cast. FixedUpdate also drags the victim toward the mouth.
 * When the drinking ends or the building is hurt, a yank flings the victim at the maw. On the way
 * back it homes on the maw and destroys itself. OnDestroy tells the maw whether a yank happened.
 */
using UnityEngine;

namespace NewDescents
{
    internal sealed class VisceraeMawTendril : MonoBehaviour
    {
        private enum Mode { Flying, InRock, Drinking, Returning }
        /// <summary>
        /// Both fields are static, so all tendrils share the mask and the 32-slot hit buffer. The
        /// buffer is only read inside the Fly call that fills it.
        /// </summary>
        private static readonly int CastMask = LayerMask.GetMask("Ground", "Body", "Limb");
        private static readonly RaycastHit2D[] Hits = new RaycastHit2D[32];

        private BuildingEntity building; private VisceraeMawTrap maw; private Mode mode;
        private Vector2 direction, seat;
        /// <summary>
        /// paid is the distance flown so far, and until is the deadline for the current mode.
        /// healthWhenCast is the building health used to detect damage while drinking.
        /// </summary>
        private float paid, until, healthWhenCast;
        /// <summary>
        /// hit is reported to the maw on destroy. yanked stops a second yank.
        /// </summary>
        private bool yanked, hit;
        private Limb host;
        private Transform held;
        private Body body;
        private SpriteRenderer[] rope;

        private void Awake() { building = GetComponent<BuildingEntity>(); }
        private void Start()
        {
            // A tendril must receive Cast before its Start runs. Otherwise it has no maw and
            // removes itself.
            if (maw == null) { Destroy(gameObject); return; }
            // BuildRope is called from both Cast and Start. Its null check on rope makes the
            // second call do nothing.
            BuildRope();
        }
        internal void Cast(VisceraeMawTrap owner, Vector2 aim)
        {
            maw = owner;
            // Without a building, healthWhenCast stays 0 and the damage check in Drink is skipped
            // anyway.
            if (building != null) healthWhenCast = CUCoreLib.Helpers.BuildingEntityHealth.GetHealth(building);
            direction = aim - (Vector2)transform.position;
            // An aim point on top of the tendril falls back to straight down.
            if (direction.sqrMagnitude < 1e-4f) direction = Vector2.down;
            direction.Normalize();
            Aim();
            BuildRope();
        }
        private void Update()
        {
            switch (mode)
            {
                case Mode.Flying: Fly(); break;
                // Terrain simply holds the tip until the release time, then it returns.
                case Mode.InRock: if (Time.time >= until) Return(); break;
                case Mode.Drinking: Drink(); break;
                case Mode.Returning: Home(); break;
            }
            DrawRope();
        }
        private void Fly()
        {
            Vector2 from = transform.position;
            // The ray covers only this frame's step, so the tip stops at the first collider it
            // would pass through.
            float range = VisceraeMaw.HookSpeed * Time.deltaTime;
            int count = Physics2D.RaycastNonAlloc(from, direction, Hits, range, CastMask);
            Collider2D touched = null;
            RaycastHit2D nearest = default;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // The hit with the smallest distance is chosen, ignoring the order of the results.
                if (Hits[i].collider != null && Hits[i].distance < nearestDistance)
                { nearestDistance = Hits[i].distance; touched = Hits[i].collider; nearest = Hits[i]; }
            }
            if (touched == null)
            {
                transform.position = from + direction * range;
                paid += range;
                // Once the total flight reaches RopeLength, the tendril returns with hit still
                // false.
                if (paid >= VisceraeMaw.RopeLength) Return();
                return;
            }
            // The tip is placed TipReach back from the contact point along the flight direction.
            transform.position = nearest.point - direction * VisceraeMaw.TipReach;
            Stick(touched, nearest.normal);
        }
        private void Stick(Collider2D touched, Vector2 normal)
        {
            // The lookup uses the collider's own position as the point, not the ray contact.
            Limb limb = Body.LimbFromObject(touched.gameObject, touched.transform.position);
            Body victim = limb != null ? limb.body : touched.GetComponent<Body>();
            if (victim != null)
            {
                Bite(limb, victim);
                return;
            }
            // Striking any building entity ends the cast without damage.
            if (touched.GetComponent<BuildingEntity>() != null) { Return(); return; }
            var world = WorldGeneration.world;
            // Terrain holds the tip for one second. The block half a unit behind the surface
            // (against the normal) takes 50 damage; the surface is half a unit ahead of the tip.
            mode = Mode.InRock; until = Time.time + VisceraeMaw.RockReleaseSeconds;
            Sound.Play(VisceraeMaw.RockClip, transform.position, false, true);
            Instantiate(Resources.Load<GameObject>("DustSmall"), transform.position, Quaternion.identity);
            if (world != null) world.DamageBlock(world.WorldToBlockPos(
                (Vector2)transform.position + direction * VisceraeMaw.TipReach - normal * .5f), VisceraeMaw.TileDamage, true, false, false);
        }
        private void Bite(Limb limb, Body victim)
        {
            // A hit with no limb, or one blocked by a bubble shield, just returns.
            if (limb == null || VisceraeBubbleShield.Blocks(victim)) { Return(); return; }
            // Armour is floored at 1, so pain is never amplified or divided by zero. Armour 4
            // gives AttachPain / 4.
            float armour = Mathf.Max(1, limb.GetArmorReduction());
            limb.pain += VisceraeMaw.AttachPain / armour;
            host = limb;
            held = limb.transform;
            body = victim;
            mode = Mode.Drinking;
            until = Time.time + VisceraeMaw.FeedSeconds;
            // The offset is stored in world space, so it follows the limb's position but not its
            // rotation.
            seat = (Vector2)transform.position - (Vector2)held.position;
            Sound.Play("gore", transform.position, false, true);
        }
        private void Drink()
        {
            // A lost, cut-off or hidden limb, or a dead body, ends the drinking without a yank.
            if (host == null || host.dismembered || !host.gameObject.activeSelf ||
                body == null || body.brainHealth <= 0)
            { Return(); return; }
            transform.position = (Vector2)held.position + seat;
            // Any drop in the building's health below the cast value counts as damage. It stops
            // the drain and forces an immediate yank.
            bool whole = building == null ||
                CUCoreLib.Helpers.BuildingEntityHealth.GetHealth(building) >= healthWhenCast;
            if (whole) body.bloodVolume -= VisceraeMaw.BloodPerSecond * Time.deltaTime;
            if (Time.time >= until || !whole) Yank();
        }
        private void FixedUpdate()
        {
            // The drag runs only while drinking and only while the maw exists.
            if (mode != Mode.Drinking || maw == null) return;
            var fed = body;
            if (fed == null || fed.rb == null || fed.brainHealth <= 0) return;
            var mouth = maw.Mouth() - (Vector2)fed.transform.position;
            if (mouth.sqrMagnitude < .01f) return;
            mouth.Normalize();
            // The push applies only while the victim's speed toward the mouth is under
            // DragMaxSpeed, which caps the pull rather than letting it build up.
            if (Vector2.Dot(fed.rb.velocity, mouth) >= VisceraeMaw.DragMaxSpeed) return;
            // The force scales with the victim's own walking force, so stronger walkers are pulled
            // harder.
            fed.rb.AddForce(mouth * fed.moveForce * VisceraeMaw.DragShareOfWalkForce);
        }
        private void Yank()
        {
            if (yanked) return;
            yanked = true; hit = true;
            // Without a maw, the mouth falls back to the tip position.
            Vector2 mouth = maw != null ? maw.Mouth() : (Vector2)transform.position;
            if (body != null)
            {
                body.SetVelocity((mouth - (Vector2)body.transform.position).normalized * VisceraeMaw.YankSpeed);
                body.Ragdoll();
            }
            Sound.Play(VisceraeMaw.YankClip, mouth, false, true);
            PlayerCamera view = PlayerCamera.main;
            // The shake applies only when the main camera follows the yanked body.
            if (view != null && view.body == body) view.shaker.Shake(VisceraeMaw.YankShake);
            Return();
        }
        private void Return()
        {
            mode = Mode.Returning;
            // This is the homing deadline. When it passes, Home destroys the tendril even if it
            // has not docked.
            until = Time.time + .325f + VisceraeMaw.ReturnTimeout;
            host = null; held = null;
        }
        private void Home()
        {
            if (maw == null) { Destroy(gameObject); return; }
            Vector2 gap = maw.Mouth() - (Vector2)transform.position;
            float away = gap.magnitude;
            if (away <= VisceraeMaw.DockDistance || Time.time >= until)
            {
                Sound.Play(VisceraeMaw.ReturnClip, transform.position, false, true);
                Destroy(gameObject);
                return;
            }
            direction = gap / away;
            // The step is capped at the remaining distance so the tip cannot overshoot the mouth.
            float move = Mathf.Min(VisceraeMaw.ReturnSpeed * Time.deltaTime, away);
            transform.position = (Vector2)transform.position + direction * move;
            Aim();
        }
        /// <summary>
        /// The sprite is drawn pointing down, so down is rotated onto the travel direction.
        /// </summary>
        private void Aim() => transform.rotation = Quaternion.FromToRotation(Vector2.down, direction);

        private void BuildRope()
        {
            if (rope != null || Viscerae.MawRopeSprite == null) return;
            var owner = GetComponent<SpriteRenderer>();
            rope = new SpriteRenderer[VisceraeMaw.RopePieces];
            for (int i = 0; i < rope.Length; i++)
            {
                var part = new GameObject("Tendril " + i);
                part.transform.SetParent(transform, false);
                part.layer = gameObject.layer;
                var drawn = part.AddComponent<SpriteRenderer>();
                drawn.sprite = Viscerae.MawRopeSprite;
                // Rope pieces draw one order behind the tip's renderer, or at 44 when there is
                // none.
                drawn.sortingOrder = owner != null ? owner.sortingOrder - 1 : 44;
                if (owner != null) drawn.sharedMaterial = owner.sharedMaterial;
                drawn.enabled = false;
                rope[i] = drawn;
            }
        }
        private void DrawRope()
        {
            if (rope == null) return;
            // The rope is hidden when the maw is gone or the tip is beyond draw range of the
            // camera.
            if (maw == null || !Viscerae.NearCamera(transform.position, VisceraeMaw.RopeDrawRange))
            {
                for (int i = 0; i < rope.Length; i++)
                    if (rope[i] != null && rope[i].enabled) rope[i].enabled = false;
                return;
            }
            Vector2 start = maw.Mouth();
            Vector2 gap = (Vector2)transform.position - start;
            float away = gap.magnitude;
            Vector2 line = away > 1e-4f ? gap / away : Vector2.down;
            Quaternion turn = Quaternion.FromToRotation(Vector2.down, line);
            // Pieces shown are floor(distance / PieceLength), capped at the pool size. For
            // example, 3.2 units with 0.5-unit pieces shows 6.
            int links = Mathf.Min(rope.Length, Mathf.FloorToInt(away / VisceraeMaw.PieceLength));
            for (int i = 0; i < rope.Length; i++)
            {
                var part = rope[i];
                if (part == null) continue;
                if (part.enabled != (i < links)) part.enabled = i < links;
                if (i >= links) continue;
                // Piece i is centred (i + 0.5) piece lengths from the mouth along the line.
                part.transform.position = start + line * ((i + .5f) * VisceraeMaw.PieceLength);
                part.transform.rotation = turn;
            }
        }
        /// <summary>
        /// The maw always learns the outcome, including when the tendril destroys itself early.
        /// </summary>
        private void OnDestroy() { if (maw != null) maw.Recover(hit); }
    }
}
