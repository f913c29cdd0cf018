/*
 * Four trap behaviours for viscerae buildings: a claw trap, a bile bladder, a maw and an eyestalk.
 * Each one's Update does nothing while its BuildingEntity health is below 0.5. The claw trap and
 * the maw act only while VisceraeAssimilation.AnyBodyNoticed holds near them. They use cooldown
 * timers and Body-layer overlap queries, and hand each limb found through Body.LimbFromObject to
 * VisceraeHazards.Bite. The bladder picks its sac frame from VisceraeHeartbeat.Beat, bursts only
 * on the server, and splashes ichor burn if wrecked while still angered. The eyestalk feeds
 * assimilation to the local body while it has line of sight to it.
 */
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using UnityEngine;

namespace NewDescents
{
    /// <summary>Toothed claws that spring up and bite whatever stands over them.</summary>
    internal sealed class VisceraeClawTrapBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This is wider than StrikeRadius, so a body between 2.2 and 2.6 units away can start a
        /// surge but is not bitten by it.
        /// </summary>
        private const float TriggerRadius = 2.6f;
        private const float StrikeRadius = 2.2f;
        private static readonly int BodyLayer = LayerMask.GetMask("Body");
        /// <summary>
        /// Every claw trap reuses this buffer, filling and reading it within one call. Hits beyond
        /// 64 are dropped.
        /// </summary>
        private static readonly Collider2D[] Bodies = new Collider2D[64];

        private BuildingEntity building;
        private Transform[] claws;
        private float cooldown;
        private float strikeUntil;
        private float nextStrike;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            // With no sprite, claws stays null. Update then loops over zero claws but still surges
            // and strikes.
            if (Viscerae.ClawSprite == null)
            {
                return;
            }
            claws = new Transform[3];
            for (int i = 0; i < claws.Length; i++)
            {
                GameObject claw = new GameObject("Claw " + i);
                claw.transform.SetParent(transform, false);
                // (i - 1) * 0.42 puts the three claws at x = -0.42, 0 and 0.42. Zero scale hides
                // them until a surge.
                claw.transform.localPosition = new Vector3((i - 1) * 0.42f, 0.1f, -0.02f);
                claw.transform.localScale = Vector3.zero;
                SpriteRenderer renderer = claw.AddComponent<SpriteRenderer>();
                renderer.sprite = Viscerae.ClawSprite;
                renderer.sortingOrder = 45;
                claws[i] = claw.transform;
            }
        }

        private void Update()
        {
            if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
            {
                return;
            }
            // This gate also skips the cooldown countdown below, so the cooldown only runs down
            // while a body is noticed.
            if (!VisceraeAssimilation.AnyBodyNoticed(transform.position, TriggerRadius))
            {
                return;
            }

            bool surging = Time.time < strikeUntil;
            for (int i = 0; i < (claws?.Length ?? 0); i++)
            {
                if (claws[i] == null)
                {
                    continue;
                }
                Vector3 target = surging ? Vector3.one : Vector3.zero;
                // MoveTowards limits the vector's length of travel, not each axis. Going from zero
                // to (1,1,1) covers about 1.73 units, which takes about 0.25 s at 7 units per
                // second.
                Vector3 scale = Vector3.MoveTowards(claws[i].localScale, target, Time.deltaTime * 7f);
                if (scale != claws[i].localScale)
                {
                    claws[i].localScale = scale;
                }
            }

            if (surging)
            {
                // nextStrike is reset to 0 on trigger, so the first bite lands on the next frame.
                // After that it bites every 0.25 s, about five times in the 1.1 s surge.
                if (Time.time >= nextStrike)
                {
                    nextStrike = Time.time + 0.25f;
                    Strike();
                }
                return;
            }

            // This is reached only outside a surge. The 7 s set below therefore starts after the
            // 1.1 s surge, so triggers come at least about 8.1 s apart.
            cooldown -= Time.deltaTime;
            if (cooldown > 0f)
            {
                return;
            }
            // Finding no body rechecks after 0.1 s instead of every frame.
            if (Physics2D.OverlapCircleNonAlloc(transform.position, TriggerRadius, Bodies, BodyLayer) == 0)
            {
                cooldown = 0.1f;
                return;
            }
            cooldown = 7.0f;
            strikeUntil = Time.time + 1.1f;
            nextStrike = 0f;
            Sound.Play("gore", transform.position, false, true, null);
        }

        private void Strike()
        {
            // The area is queried again on each bite, so a body that walks in mid-surge is bitten
            // too. Each caught collider that resolves to a limb is bitten separately.
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, StrikeRadius, Bodies, BodyLayer);
            for (int i = 0; i < count; i++)
            {
                Collider2D collider = Bodies[i];
                if (collider == null) { continue; }
                Limb limb = Body.LimbFromObject(collider.gameObject, collider.transform.position);
                if (limb != null)
                {
                    VisceraeHazards.Bite(limb, 34f, 6f, 0f, 5.0f);
                }
            }
        }
    }

    /// <summary>Bursts over a body that comes beneath it. Wrecked while still angered, it splashes
    /// ichor burn instead - less of it, the more exposure the body already has.</summary>
    internal sealed class VisceraeBileBladderBehaviour : MonoBehaviour
    {
        private const float TriggerRadius = 3.4f;
        /// <summary>
        /// This is the lower end of the lerp in OnDestroy, reached at 100 exposure.
        /// </summary>
        private const float WreckBurnShare = 0.4f;
        private const float SplashRadius = 3.0f;
        /// <summary>
        /// Beat runs 0-7, so dividing by 4 gives only step 0 or 1.
        /// </summary>
        private const int BeatsPerFrame = 4;
        private static readonly int BodyLayer = LayerMask.GetMask("Body");

        private BuildingEntity building;
        private VisceraeAnatomyMarker marker;
        private SpriteRenderer spriteRenderer;
        private Sprite[] frames;
        /// <summary>
        /// -1 matches no step, so the first FillSac always sets a sprite.
        /// </summary>
        private int frame = -1;
        /// <summary>
        /// Once set, this stops every later Update.
        /// </summary>
        private bool burst;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            marker = GetComponent<VisceraeAnatomyMarker>();
            spriteRenderer = GetComponent<SpriteRenderer>();
            frames = Viscerae.BileBladderFrames;
        }

        private void Update()
        {
            if (burst || (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f))
            {
                return;
            }

            FillSac();
            // The server takes the body nearest the sac; a client uses its own player's body.
            // Clients still animate the sac and check distance, but return before bursting.
            Body victim = MultiplayerApi.IsServer ? VisceraeEye.NearestBody(transform.position) : (PlayerCamera.main != null ? PlayerCamera.main.body : null);
            if (victim == null)
            {
                return;
            }
            // Distance is measured from a point 1.4 units below the sac.
            if (Vector2.Distance(victim.transform.position, (Vector2)transform.position + Vector2.down * 1.4f) > TriggerRadius)
            {
                return;
            }
            // Only the server bursts the sac.
            if (!MultiplayerApi.IsServer)
            {
                return;
            }
            burst = true;
            if (marker != null)
            {
                // Clearing Angers before the wreck keeps OnDestroy from adding an ichor splash on
                // top of the burst.
                marker.Angers = false;
            }
            Sound.Play("gore", transform.position, false, true, null);
            // The splash is centred one unit below the sac, with a radius of 3.
            Collider2D[] bodies = Physics2D.OverlapCircleAll((Vector2)transform.position + Vector2.down, SplashRadius, BodyLayer);
            // Each limb caught is bitten; the extra parasites go to each body once.
            var dosed = new System.Collections.Generic.HashSet<Body>();
            foreach (Collider2D collider in bodies)
            {
                Limb limb = Body.LimbFromObject(collider.gameObject, collider.transform.position);
                if (limb == null)
                {
                    continue;
                }
                VisceraeHazards.Bite(limb, 16f, 10f, 6f, 4f);
                if (dosed.Add(limb.body))
                {
                    VisceraeHazards.AddParasite(limb.body, 5f);
                }
            }
            if (building != null)
            {
                // Zero health makes every later Update return, even apart from burst.
                BuildingEntityHealth.SetHealth(building, 0f);
            }
        }

        /// <summary>Destroyed while still angered, it splashes ichor burn on whatever stands near.</summary>
        private void OnDestroy()
        {
            // The splash needs both conditions: still angered, and health already below 0.5.
            if (marker == null || !marker.Angers)
            {
                return;
            }
            if (building == null || BuildingEntityHealth.GetHealth(building) >= 0.5f)
            {
                return;
            }
            Collider2D[] caught = Physics2D.OverlapCircleAll(transform.position, SplashRadius, BodyLayer);
            // The burn is the whole body's, so each body is splashed once however many of its
            // colliders are caught.
            var splashed = new System.Collections.Generic.HashSet<Body>();
            foreach (Collider2D collider in caught)
            {
                Limb limb = Body.LimbFromObject(collider.gameObject, collider.transform.position);
                if (limb == null || !splashed.Add(limb.body))
                {
                    continue;
                }
                float exposed = limb.body.GetStatus<VisceraeIchorBurnStatus>().Exposure;
                // Mathf.Lerp clamps its fraction. Exposure 0 gives 40, exposure 50 gives 40 * 0.7
                // = 28, and exposure 100 or more gives 16.
                float burn = 40f * Mathf.Lerp(1f, WreckBurnShare, exposed / 100f);
                VisceraeHazards.AddIchorBurn(limb.body, burn);
            }
        }

        private void FillSac()
        {
            // With fewer than two frames the sprite is left as it is.
            if (spriteRenderer == null || frames == null || frames.Length < 2)
            {
                return;
            }
            // Beats 0-3 show frame 0 and beats 4-7 show frame 1. Since Beat never exceeds 7,
            // frames past the second are never chosen.
            int step = (VisceraeHeartbeat.Beat / BeatsPerFrame) % frames.Length;
            if (step == frame)
            {
                return;
            }
            frame = step;
            spriteRenderer.sprite = frames[step];
        }
    }

    /// <summary>A mouth that snaps shut on a body that comes within reach.</summary>
    internal sealed class VisceraeMawBehaviour : MonoBehaviour
    {
        private const float TriggerRadius = 1.9f;
        private static readonly int BodyLayer = LayerMask.GetMask("Body");
        private static readonly Collider2D[] Bodies = new Collider2D[64];

        private BuildingEntity building;
        /// <summary>
        /// These defaults are replaced in Start from the actual resting scale.
        /// </summary>
        private Vector3 open = Vector3.one;
        private Vector3 shut = new Vector3(1.15f, 0.7f, 1f);
        private float cooldown;
        private float chompUntil;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            // A resting scale of (1,1,1) gives a shut scale of (1.18, 0.62, 1).
            open = transform.localScale;
            shut = open;
            shut.y *= 0.62f;
            shut.x *= 1.18f;
        }

        private void Update()
        {
            if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
            {
                return;
            }
            if (!VisceraeAssimilation.AnyBodyNoticed(transform.position, TriggerRadius))
            {
                return;
            }

            bool chomping = Time.time < chompUntil;
            Vector3 target = chomping ? shut : open;
            Vector3 scale = Vector3.MoveTowards(transform.localScale, target, Time.deltaTime * 6f);
            if (scale != transform.localScale)
            {
                transform.localScale = scale;
            }
            if (chomping)
            {
                return;
            }

            // The countdown only runs while a body is noticed and no chomp is under way. The 2.6 s
            // set below therefore follows the 0.3 s chomp, about 2.9 s in all.
            cooldown -= Time.deltaTime;
            if (cooldown > 0f)
            {
                return;
            }
            // The first collider that resolves to a limb is bitten and the method returns, so each
            // chomp bites exactly one limb.
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, TriggerRadius, Bodies, BodyLayer);
            for (int i = 0; i < count; i++)
            {
                Collider2D collider = Bodies[i];
                if (collider == null) { continue; }
                Limb limb = Body.LimbFromObject(collider.gameObject, collider.transform.position);
                if (limb == null)
                {
                    continue;
                }
                cooldown = 2.6f;
                chompUntil = Time.time + 0.3f;
                Sound.Play("gore", transform.position, false, true, null);
                VisceraeHazards.Bite(limb, 22f, 14f, 1.0f, 3.0f);
                return;
            }
            // Finding no limb rechecks after 0.1 s.
            cooldown = 0.1f;
        }
    }

    /// <summary>Watches the local body: while it is seen it assimilates, the description changes
    /// and the stalk leans toward it.</summary>
    internal sealed class VisceraeEyestalkBehaviour : MonoBehaviour
    {
        private const float WatchRange = 13.0f;
        /// <summary>
        /// This range gates only the sway and alpha. Assimilation and the description change run at
        /// any camera distance.
        /// </summary>
        private const float CosmeticRange = 64f;
        private static readonly int GroundMask = LayerMask.GetMask("Ground");
        private static readonly RaycastHit2D[] Sight = new RaycastHit2D[64];

        private BuildingEntity building;
        private SpriteRenderer renderer;
        private float phase;
        private bool watched;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
            renderer = GetComponent<SpriteRenderer>();
            // A random phase of up to about 2π keeps neighbouring stalks from swaying in step.
            phase = UnityEngine.Random.Range(0f, 6.28f);
        }

        private void Update()
        {
            if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
            {
                return;
            }
            // Only the local body is watched, so each client adds assimilation to its own body.
            Body body = MultiplayerCompat.LocalBody;
            if (body == null || renderer == null)
            {
                return;
            }
            bool seen = Vector2.Distance(body.transform.position, transform.position) <= WatchRange && Sees(body);
            // A sleeping body gains no assimilation, but still counts as seen for the description
            // and the lean.
            if (seen && !body.sleeping)
            {
                VisceraeAssimilation.Add(body, Time.deltaTime * VisceraeAssimilation.WatchedRate);
            }
            // The description is rewritten only when seen changes, not every frame.
            if (building != null && seen != watched)
            {
                watched = seen;
                building.description = Locale.GetBuilding(seen ? "eyestalkgazedsc" : "eyestalkdsc");
            }
            if (!Viscerae.NearCamera(transform.position, CosmeticRange))
            {
                return;
            }
            // A body 2 units to the right gives a lean of 0.1; one 10 units away is clamped to
            // 0.12. Scaled by Rad2Deg * 0.4, that is about 2.75 degrees, on top of a ±2.5 degree
            // sway.
            float lean = seen ? Mathf.Clamp((body.transform.position.x - transform.position.x) * 0.05f, -0.12f, 0.12f) : 0f;
            transform.rotation = Quaternion.Euler(0f, 0f, lean * Mathf.Rad2Deg * 0.4f + Mathf.Sin(Time.time * 1.6f + phase) * 2.5f);
            Color color = renderer.color;
            // Alpha pulses between 0.7 and 1.0.
            color.a = 0.85f + Mathf.Sin(Time.time * 4f + phase) * 0.15f;
            renderer.color = color;
        }

        private bool Sees(Body body)
        {
            int count = Physics2D.LinecastNonAlloc(transform.position, body.transform.position, Sight, GroundMask);
            // A full buffer may have dropped hits, so sight counts as blocked.
            if (count == Sight.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                RaycastHit2D hit = Sight[i];
                // Ground hits on objects under the eyestalk's own root are ignored. Any other
                // Ground hit blocks sight.
                if (hit.collider == null || hit.transform.root == transform.root)
                {
                    continue;
                }
                return false;
            }
            return true;
        }
    }
}
