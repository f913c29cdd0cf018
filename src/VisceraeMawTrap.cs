/*
 * Runs one maw as a per-frame state machine: Waiting scans for the nearest living body with a
 * clear ground line, Charging builds wind-up while rechecking sight, Unwinding drains it, and Cast
 * idles until the spawned tendril calls Recover. Timers are absolute Time.time deadlines, except
 * charge, which sums deltaTime. Fire aims the tendril at the last position seen, not the target's
 * live position.
 */
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents
{
    // The Maw is a grazing trap, and usually it just stands there. Comes to life when a body is within reach and in sight, winds up with a noise that tracks the wind-up, and throws a whip of flesh across the room. The whole thing is scheduled on Update rather than a coroutine, so it stops cleanly the instant the maw dies.
    internal sealed class VisceraeMawTrap : MonoBehaviour
    {
        private static readonly int BodyMask = LayerMask.GetMask("Body");
        private static readonly int GroundMask = LayerMask.GetMask("Ground");
        /// <summary>
        /// Shared by every maw; Seen reads it right after filling it in the same call, so nothing
        /// in it outlives one scan.
        /// </summary>
        private static readonly Collider2D[] Bodies = new Collider2D[64];

        private enum Mode
        {
            Waiting,
            Charging,
            Unwinding,
            Cast,
        }

        private BuildingEntity building;
        private Mode mode;
        /// <summary>
        /// Seconds of wind-up: grows by deltaTime while charging, shrinks at the same rate while
        /// unwinding, and resets to 0 on firing.
        /// </summary>
        private float charge;
        private float readyAt;
        private float clickAt;
        private float scanAt;
        private float sightAt;
        /// <summary>
        /// Deadline after which the target counts as lost; each clear sight check pushes it 0.5
        /// seconds ahead.
        /// </summary>
        private float seeUntil;
        private bool spoken;
        private Body target;
        private Vector2 lastSeen;
        private VisceraeMawTendril tendril;

        private void Start()
        {
            building = GetComponent<BuildingEntity>();
        }

        //Where the cast begins, lowered to the lower seg
        internal Vector2 Mouth()
        {
            return (Vector2)transform.position - Vector2.up * VisceraeMaw.MouthDrop;
        }

        private void Update()
        {
            // A maw at or under half health does nothing, even mid-charge; without a
            // BuildingEntity the check is skipped.
            if (building != null && CUCoreLib.Helpers.BuildingEntityHealth.GetHealth(building) < 0.5f)
            {
                return;
            }
            // Specific check if player body is near
            if (!VisceraeAssimilation.AnyBodyNoticed(Mouth(), VisceraeMaw.AttackRange))
            {
                return;
            }
            // While no body is noticed near the mouth, the machine pauses: charge stops changing,
            // but deadlines keep passing. Cast has no case because the tendril ends it.
            switch (mode)
            {
                case Mode.Waiting:
                    Listen();
                    break;
                case Mode.Charging:
                    Charge();
                    break;
                case Mode.Unwinding:
                    Unwind();
                    break;
            }
        }

        private void Listen()
        {
            // readyAt holds the maw off after a cast or a finished unwind; scanAt limits the
            // overlap query to once every 0.2 seconds.
            if (Time.time < readyAt || Time.time < scanAt)
            {
                return;
            }
            scanAt = Time.time + VisceraeMaw.ScanSeconds;

            Body seen = Seen();
            if (seen == null)
            {
                return;
            }
            target = seen;
            lastSeen = seen.transform.position;
            charge = 0f;
            spoken = false;
            clickAt = Time.time;
            sightAt = Time.time + VisceraeMaw.SightSeconds;
            seeUntil = Time.time + VisceraeMaw.SightMemorySeconds;
            mode = Mode.Charging;
        }

        private void Charge()
        {
            charge += Time.deltaTime;
            Click();

            Body body = target;

            // Target gone or dead
            if (body == null || body.brainHealth <= 0f)
            {
                Break();
                return;
            }

            // A blocked check leaves seeUntil alone, so the target is lost about 0.5 seconds after
            // its last clear check.
            if (Time.time >= sightAt)
            {
                sightAt = Time.time + VisceraeMaw.SightSeconds;
                if (Clear(body))
                {
                    seeUntil = Time.time + VisceraeMaw.SightMemorySeconds;
                    lastSeen = body.transform.position;
                }
            }

            // Lost body
            if (Time.time >= seeUntil)
            {
                Break();
                return;
            }

            // Announce is only 0.1s reaction window on oneself
            if (charge >= VisceraeMaw.ChargeSeconds - VisceraeMaw.AlertBeforeFiring)
            {
                // From 4.4 seconds this runs each frame, but the spoken flag lets the line through
                // once.
                Say();
            }
            if (charge >= VisceraeMaw.ChargeSeconds)
            {
                Fire();
            }
        }

        private void Unwind()
        {
            Body body = target;
            // Seeing the target again resumes charging with the wind-up that is left, not from
            // zero.
            if (body != null && body.brainHealth > 0f && Clear(body))
            {
                mode = Mode.Charging;
                lastSeen = body.transform.position;
                seeUntil = Time.time + VisceraeMaw.SightMemorySeconds;
                sightAt = Time.time + VisceraeMaw.SightSeconds;
                return;
            }
            // A 3-second wind-up takes 3 seconds to drain, and the clicks slow as charge falls.
            charge -= Time.deltaTime;
            Click();
            if (charge > 0f)
            {
                return;
            }
            charge = 0f;
            target = null;
            mode = Mode.Waiting;
            readyAt = Time.time + VisceraeMaw.RetrySeconds;
        }

        // Points of no return
        private void Break()
        {
            // Past 3.5 seconds a lost or dead target no longer cancels the attack: the maw fires
            // at lastSeen anyway.
            if (charge > VisceraeMaw.LateSeconds){
                Fire();
                return;
            }
            mode = Mode.Unwinding;
        }

        // Warn the target once per charge
        private void Say()
        {
            if (spoken || target == null || target.talker == null)
            {
                return;
            }
            spoken = true;
            target.talker.Talk(LocaleRegistry.Get(VisceraeMaw.AlertKey, VisceraeMaw.AlertLine), null, true, false);
        }

        // Wind-up clicks
        private void Click()
        {
            if (Time.time < clickAt)
            {
                return;
            }
            // The wait shrinks as charge grows: 0 gives 0.9 seconds, 2.25 gives about 0.49, 4.5
            // gives 0.075.
            clickAt = Time.time + VisceraeMaw.ClickInterval(charge);
            Sound.Play(VisceraeMaw.ClickClip, (Vector2)transform.position, false, false, null, VisceraeMaw.ClickVolume, 1f, false, false);
        }

        private void Fire()
        {
            Vector2 mouth = Mouth();
            // A late fire from Break, before charge reached 4.4, still gets its warning here.
            Say();
            Sound.Play(VisceraeMaw.FireClip, mouth, false, true, null, 1f, 1f, false, false);
            // Mode becomes Cast before the spawn, so Recover on a failed spawn sees Cast and
            // applies the 5-second miss delay.
            mode = Mode.Cast;
            charge = 0f;
            target = null;
            GameObject spawned = BuildingEntityRegistry.Spawn(VisceraeMaw.TendrilId, mouth);
            tendril = spawned != null ? spawned.GetComponent<VisceraeMawTendril>() : null;
            if (tendril == null)
            {
                Recover(false);
                return;
            }
            tendril.Cast(this, lastSeen);
        }

        // Called by the tendril when the cast ends
        internal void Recover(bool hit)
        {
            tendril = null;
            // Outside Cast only the tendril reference is dropped; in Cast the maw waits 12 seconds
            // after a hit or 5 after a miss before scanning again.
            if (mode != Mode.Cast)
            {
                return;
            }
            mode = Mode.Waiting;
            readyAt = Time.time + (hit ? VisceraeMaw.RechargeHit : VisceraeMaw.RechargeMiss);
        }

        // Does the maw's line carry to something it can eat.
        private Body Seen()
        {
            Vector2 mouth = Mouth();
            int found = Physics2D.OverlapCircleNonAlloc(mouth, VisceraeMaw.AttackRange, Bodies, BodyMask);
            // A full buffer may have cut off bodies, so the scan finds nothing this round.
            if (found == Bodies.Length)
            {
                return null;
            }
            Body best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                Collider2D hit = Bodies[i];
                if (hit == null)
                {
                    continue;
                }
                Limb limb = Body.LimbFromObject(hit.gameObject, hit.transform.position);
                Body body = limb != null ? limb.body : hit.GetComponent<Body>();
                // Colliders map to their owning Body through the limb, so several hits can name
                // one body; a repeat of the current best is skipped.
                if (body == null || body == best || body.brainHealth <= 0f)
                {
                    continue;
                }
                float distance = ((Vector2)body.transform.position - mouth).sqrMagnitude;
                if (distance >= bestDistance || !Clear(body))
                {
                    continue;
                }
                best = body;
                bestDistance = distance;
            }
            return best;
        }

        private bool Clear(Body body)
        {
            RaycastHit2D blocked = Physics2D.Linecast(Mouth(), body.transform.position, GroundMask);
            // Ground that belongs to the maw's own hierarchy does not block the view.
            return !blocked || blocked.collider == null || blocked.collider.transform.root == transform.root;
        }

        // The cast is held by the scene it is in and has to end with the maw
        private void OnDestroy()
        {
            if (tendril != null)
            {
                Destroy(tendril.gameObject);
            }
        }
    }
}
