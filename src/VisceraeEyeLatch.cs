using System;

using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using UnityEngine;

namespace NewDescents;

/// A flying eye. It drifts, charges a body it can see, and latches onto a
/// limb to feed until it lets go and flees.
internal sealed class VisceraeEyeLatch : MonoBehaviour
{
	private enum Mode
	{
		Drift,
		Align,
		Charge,
		Recover,
	}

	// --- Sight --------------------------------------------------------
	// An eye that finds you across the room is a jump scare, so being SEEN
	// is the trigger, not proximity.

	private const float AggroRange = 13f;
	private const float ForgetRange = 26f;
	private const float DormantRange = 80f;
	private const float SightInterval = 0.12f;
	private const float SightMemorySeconds = 1f;
	private const float ForgetBlindSeconds = 3.5f;
	private const float AnimationRate = 6f;

	// --- Drift --------------------------------------------------------
	// The wander WEAVES about a heading rather than holding it: a constant
	// speed in a straight line looks like a pendulum, and this reads as a
	// GHOST. Sine terms on the heading and one on the speed.

	private const float DriftSpeed = 5.2f;
	private const float DriftSpeedBreath = 1.1f;
	private const float DriftSweepDegrees = 34f;
	private const float DriftSweepSeconds = 3.4f;
	private const float DriftLaneDegrees = 11f;
	private const float DriftTurn = 230f;

	// --- Charge -------------------------------------------------------

	private const float AlignSeconds = 0.5f;
	private const float AlignSpeed = 4.2f;
	private const float AlignTurn = 380f;
	// The charge reads as a HIT rather than a committee.
	private const float ChargeSpeed = 13.5f;
	private const float ChargeTurn = 240f;
	// Each charge that finds NOTHING is a little faster than the last, up to
	// ChargeMaxSpeed. Giving up or losing interest resets it to ChargeSpeed.
	private const float ChargeSpeedStep = 1.4f;
	private const float ChargeMaxSpeed = 21f;
	private const float ChargeSeconds = 1.5f;
	private const float ChargeMinSeconds = 0.4f;
	private const float RecoverSeconds = 0.9f;
	private const float RecoverSpeed = 7.5f;
	private const float RecoverTurn = 280f;
	private const float TurnSettleSeconds = 0.22f;
	private const float TurnResponse = 12f;

	// --- Collision ----------------------------------------------------

	private const float Acceleration = 26f;
	private const float Deceleration = 8f;
	private const float SlideSeconds = 0.18f;
	private const float BonkCooldown = 0.3f;
	private const float BonkCloseSpeed = 1.5f;
	private const int BonksBeforeGivingUp = 2;
	private const float GiveUpSeconds = 1.2f;

	// --- The blades ---------------------------------------------------
	// Saw blades close ahead are steered around.

	private const float BladeLook = 6f;
	private const float BladeClear = 2.2f;
	private const float BladeSample = 0.12f;
	private const float BladeTurn = 150f;
	private const float BladeSideBand = 0.3f;

	// --- The graft ----------------------------------------------------

	private const float FeedTime = 8f;
	private const float FleeTime = 4f;

	private const float AttachReach = 8f;

	private const float AttachRadius = 2f;

	/// Gap between the eye and the limb. Small enough to read as fused, large
	/// enough that the sprite does not sit through the middle of the limb.
	private const float SeatDistance = 0.6f;

	/// The latch is PAIN, not wear: a small bleed, some tissue loss, and a
	/// real pain jolt.
	private const float AttachSkinDamage = 12f;
	private const float AttachMuscleDamage = 8f;
	private const float AttachPain = 70f;

	/// The latch does not push the limb's pain past this.
	private const float AttachPainCap = 70f;
	private const float AttachBleed = 6f;
	private const float BleedPerSecond = 1.6f;
	private const float BloodPerSecond = 2.4f;

	private const float EyeMass = 0.1f;

	private const int ThreatTheme = 11;

	private const float ThreatSeconds = 5f;

	private BuildingEntity building;
	private Rigidbody2D rigid;
	private SpriteRenderer renderer;
	private float facing;
	private float speed = DriftSpeed;
	private float chargeSpeed = ChargeSpeed;
	private float turnRate;
	private float wanderAngle;
	private float wanderPhase;
	private float bladeSide = 1f;
	private float aimDegrees;
	private float recoverDegrees;
	private Vector2 seat;

	private static readonly Collider2D[] Blades = new Collider2D[32];
	private static readonly int DescriptorLayer =
		LayerMask.NameToLayer("Descriptor");
	private static readonly int GroundMask = LayerMask.GetMask("Ground");
	private static readonly int PlayerMask = LayerMask.GetMask("Body", "Limb");
	private static readonly Collider2D[] Touch = new Collider2D[64];
	private Limb host;
	private Mode mode = Mode.Drift;
	private float sightAt;
	private float seeUntil;
	private float chargeStart;
	private int bonks;
	private float giveUpUntil;
	private float stateUntil;
	private float hurtUntil;
	private Vector2 slideNormal;
	private float slideUntil;
	private float bonkUntil;
	private float bladeAvoid;
	private float bladeSampleAt;

	/// Only the host (or a single-player game) decides latches and damage.
	private static bool Authority
	{
		get
		{
			return !MultiplayerApi.IsRunning || MultiplayerApi.IsServer;
		}
	}
	private bool latched;
	private bool engaged;
	private bool fleeing;
	private int flyingLayer;

	private void Start()
	{
		building = GetComponent<BuildingEntity>();
		rigid = GetComponent<Rigidbody2D>();
		renderer = GetComponent<SpriteRenderer>();

		// The descriptor puts a damaging crate on itself. The eye does its
		// harm through the latch instead.
		DamagingCrate hazard = GetComponent<DamagingCrate>();
		if (hazard != null)
			hazard.enabled = false;

		if (rigid != null)
			rigid.collisionDetectionMode = CollisionDetectionMode2D.Continuous;

		flyingLayer = gameObject.layer;
		facing = UnityEngine.Random.Range(0f, 360f);
		wanderAngle = facing;
		wanderPhase = UnityEngine.Random.Range(0f, 6.28f);
		bladeSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
		sightAt = Time.time;
	}

	private void Update()
	{
		// Below half a health point the eye does nothing at all. The same gate guards FixedUpdate and Hit.
		if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
			return;

		if (rigid != null && rigid.mass != EyeMass)
			rigid.mass = EyeMass;

		Animate();

		if (latched)
		{
			PlayThreatMusic();
			Feed();

			return;
		}

		Body quarry = VisceraeEye.NearestBody(transform.position);
		float reach = Reach(quarry);

		// Latching is tried before sight, so an eye within 8 units grabs any limb within 2 even if
		// it never saw the body. A fleeing eye never latches.
		if (!fleeing && reach < AttachReach && Attach())
			return;

		// Seen, not standing near.
		if (Time.time >= sightAt)
		{
			sightAt = Time.time + SightInterval;

			if (reach < AggroRange && Sees(quarry))
			{
				seeUntil = Time.time + SightMemorySeconds;
				PlayThreatMusic();
			}
		}

		if (!engaged)
		{
			// Engages only while a sighting from the last second is remembered. Sight is sampled
			// every 0.12s, so the memory bridges the samples.
			if (reach < AggroRange && Time.time < seeUntil)
				engaged = true;
		}
		else if (reach > ForgetRange
				|| Time.time >= seeUntil + ForgetBlindSeconds)
			LoseInterest();
	}

	private void FixedUpdate()
	{
		if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
			return;

		if (latched)
			return;

		if (VisceraeMonsters.HoldStill(rigid))
			return;

		Body quarry = VisceraeEye.NearestBody(transform.position);

		Vector2 position = rigid != null
			? rigid.position
			: (Vector2) transform.position;

		// Asleep where nobody is.
		if (!engaged && !fleeing && quarry != null && rigid != null
				&& ((Vector2) quarry.transform.position - position)
					.sqrMagnitude > DormantRange * DormantRange)
		{
			if (!rigid.IsSleeping())
			{
				rigid.velocity = Vector2.zero;
				rigid.Sleep();
			}

			return;
		}

		Vector2 toward = Vector2.zero;

		// A dead or absent quarry leaves toward at zero. Aim then holds the current facing, and
		// EndCharge keeps the current heading.
		if (quarry != null && quarry.brainHealth > 0f)
		{
			toward = (Vector2) quarry.transform.position - position;
			float distance = toward.magnitude;

			if (distance > 0.0001f)
				toward /= distance;
		}

		if (fleeing)
		{
			Aim(-toward, RecoverTurn, RecoverSpeed);

			if (Time.time >= stateUntil)
			{
				fleeing = false;
				mode = Mode.Drift;
			}

			return;
		}

		switch (mode)
		{
		case Mode.Align:
			Aim(toward, AlignTurn, AlignSpeed);

			if (Time.time >= stateUntil)
				BeginCharge();
			break;

		case Mode.Charge:
			Fly(aimDegrees, ChargeTurn, chargeSpeed);

			// ChargeMinSeconds stops a charge from ending at once when the quarry starts out
			// behind it. A negative dot means the quarry has been passed.
			if (Time.time >= chargeStart + ChargeMinSeconds
					&& (Time.time >= stateUntil
						|| Vector2.Dot(Heading(), toward) < 0f))
				EndCharge(toward);
			break;

		case Mode.Recover:
			Fly(recoverDegrees, RecoverTurn, RecoverSpeed);

			if (Time.time >= stateUntil)
			{
				if (engaged)
					BeginAlign();
				else
					LoseInterest();
			}

			break;

		default:
			if (engaged && Time.time >= giveUpUntil)
				BeginAlign();
			else
				Fly(WanderAngle(), DriftTurn,
					DriftSpeed + SpeedBreath());
			break;
		}
	}

	private float Reach(Body body)
	{
		if (body == null)
			return float.MaxValue;

		return Vector2.Distance(
			rigid != null ? rigid.position : (Vector2) transform.position,
			(Vector2) body.transform.position);
	}

	private void BeginAlign()
	{
		if (rigid != null && rigid.IsSleeping())
			rigid.WakeUp();

		mode = Mode.Align;
		stateUntil = Time.time + AlignSeconds;
	}

	private float WanderAngle()
	{
		float t = Time.time * 6.283f / DriftSweepSeconds + wanderPhase;

		// The lane term keeps the heading turning one way on average.
		wanderAngle += (DriftSweepDegrees * Mathf.Sin(t)
			+ DriftLaneDegrees * Mathf.Sign(Mathf.Sin(wanderPhase)))
			* Time.deltaTime;

		return wanderAngle;
	}

	private float SpeedBreath()
	{
		float t = Time.time * 6.283f / DriftSweepSeconds + wanderPhase;

		// A second frequency, so the surge never lines up with the weave.
		return DriftSpeedBreath * Mathf.Sin(t * 1.7f);
	}

	/// Anything on the ground layer between the eye and the body blocks
	/// sight.
	private bool Sees(Body body)
	{
		if (body == null)
			return false;

		Vector2 from = rigid != null
			? rigid.position
			: (Vector2) transform.position;

		RaycastHit2D[] hits = Physics2D.LinecastAll(
			from, (Vector2) body.transform.position, GroundMask);

		for (int i = 0; i < hits.Length; i++)
		{
			if (hits[i].collider == null)
				continue;

			// Its own housing does not block it.
			if (hits[i].transform.root == transform.root)
				continue;

			return false;
		}

		return true;
	}

	private void BeginCharge()
	{
		aimDegrees = facing;
		mode = Mode.Charge;
		chargeStart = Time.time;
		stateUntil = Time.time + ChargeSeconds;
	}

	private void EndCharge(Vector2 toward)
	{
		recoverDegrees = Degrees(
			toward.sqrMagnitude < 0.0001f ? Heading() : toward);

		// A whiff is not a relief. Each one costs the player a little more
		// room, so an eye that keeps missing becomes one they have to run.
		chargeSpeed = Mathf.Min(ChargeMaxSpeed, chargeSpeed + ChargeSpeedStep);

		mode = Mode.Recover;
		stateUntil = Time.time + RecoverSeconds;
	}

	private void Bonked(Vector2 normal)
	{
		float away = Degrees(Reflect(Heading(), normal));

		if (mode != Mode.Charge)
		{
			// Drifting into a wall is just drifting the other way. The slide
			// still carries it, which is the collision.
			wanderAngle = away;

			return;
		}

		recoverDegrees = away;
		bonks++;

		// With BonksBeforeGivingUp at 2, the first wall hit in a charge recovers and the second
		// drops it to drift.
		if (bonks < BonksBeforeGivingUp)
		{
			mode = Mode.Recover;
			stateUntil = Time.time + RecoverSeconds;

			return;
		}

		// Gives up for a moment before it may want the player again.
		bonks = 0;
		chargeSpeed = ChargeSpeed;
		wanderAngle = facing;
		mode = Mode.Drift;
		// Until this passes, the default case keeps drifting instead of aligning.
		giveUpUntil = Time.time + GiveUpSeconds;
	}

	/// Out of the fight entirely, so the next pass starts from standing still.
	private void LoseInterest()
	{
		engaged = false;
		bonks = 0;
		chargeSpeed = ChargeSpeed;
		wanderAngle = facing;
		mode = Mode.Drift;
	}

	/// The latch has to travel with the limb.
	private void LateUpdate()
	{
		if (!latched || host == null || rigid == null)
			return;

		// Held at the seat offset every frame, with velocity zeroed so physics does not carry it
		// off.
		rigid.MovePosition((Vector2) host.transform.position + seat);
		rigid.velocity = Vector2.zero;
	}

	private void Fly(float target, float maxRate, float wanted)
	{
		// The blades are asked about while there is still room to ANSWER
		// them, not when the eye is against one.
		if (Time.time >= bladeSampleAt)
		{
			bladeSampleAt = Time.time + BladeSample;
			bladeAvoid = BladeBias();
		}

		TurnTowards(target + bladeAvoid, maxRate);

		Vector2 heading = Heading();
		Look(heading);

		if (rigid == null)
			return;

		// With Acceleration 26 against Deceleration 8, it speeds up about three times faster than
		// it slows.
		speed = Mathf.Lerp(speed, wanted,
			Mathf.Clamp01(
				(wanted > speed ? Acceleration : Deceleration) * Time.deltaTime));

		Vector2 velocity = heading * speed;

		// For a moment after a hit, velocity into the surface is cancelled,
		// so it slides along it rather than stopping against it.
		if (Time.time < slideUntil)
		{
			float into = Vector2.Dot(velocity, slideNormal);

			// Only the inward part is removed. Motion along or away from the surface is kept.
			if (into < 0f)
				velocity += slideNormal * -into;
		}

		rigid.velocity = velocity;
	}

	/// Which way to lean away from a saw, or zero for no answer.
	///
	/// ONLY ones close ahead count.
	private float BladeBias()
	{
		Vector2 from = rigid != null
			? rigid.position
			: (Vector2) transform.position;

		Vector2 heading = Heading();
		Vector2 side = new Vector2(-heading.y, heading.x);
		int count = Physics2D.OverlapCircleNonAlloc(
			from, BladeLook, Blades, GroundMask);

		float nearest = float.MaxValue;
		float nearSide = 0f;

		for (int i = 0; i < count; i++)
		{
			Collider2D blade = Blades[i];

			if (blade == null)
				continue;

			if (blade.transform.root == transform.root)
				continue;

			if (blade.GetComponentInParent<SawbladeScript>() == null)
				continue;

			Vector2 offset = (Vector2) blade.transform.position - from;
			float ahead = Vector2.Dot(heading, offset);

			if (ahead <= 0f)
				continue;

			float across = Vector2.Dot(side, offset);

			if (Mathf.Abs(across) > BladeClear)
				continue;

			if (ahead >= nearest)
				continue;

			nearest = ahead;
			nearSide = across;
		}

		if (nearest == float.MaxValue)
			return 0f;

		// Near the centre line it KEEPS the side it had, so it does not flip
		// between samples.
		if (Mathf.Abs(nearSide) > BladeSideBand)
			bladeSide = -Mathf.Sign(nearSide);

		// The lean shrinks with distance. A saw 1.5 ahead gives 150 * (1 - 1.5/6) = 112.5 degrees,
		// and one at 6 gives 0.
		return bladeSide * BladeTurn * (1f - nearest / BladeLook);
	}

	private void Aim(Vector2 desired, float maxRate, float wanted)
	{
		Fly(desired.sqrMagnitude < 0.0001f ? facing : Degrees(desired),
			maxRate, wanted);
	}

	/// **Settles** rather than snaps.
	private void TurnTowards(float target, float maxRate)
	{
		float error = Mathf.DeltaAngle(facing, target);
		// The rate is the error spread over TurnSettleSeconds, then capped. At 22 degrees off it
		// asks for 100 deg/s, so the turn slows as it closes in.
		float desired = Mathf.Sign(error)
			* Mathf.Min(maxRate, Mathf.Abs(error) / TurnSettleSeconds);

		turnRate = Mathf.Lerp(turnRate, desired,
			Mathf.Clamp01(TurnResponse * Time.deltaTime));

		facing += turnRate * Time.deltaTime;
	}

	private Vector2 Heading()
	{
		float radians = facing * Mathf.Deg2Rad;

		return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
	}

	private static float Degrees(Vector2 direction)
	{
		return Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
	}

	/// The sprite faces the other way, hence the half turn.
	private void Look(Vector2 direction)
	{
		if (rigid == null || direction.sqrMagnitude < 0.0001f)
			return;

		// The half turn, wrapped into -180..180.
		float angle = Mathf.DeltaAngle(0f, Degrees(direction) - 180f);

		// SNAP, never lerp.
		rigid.angularVelocity = 0f;
		rigid.MoveRotation(angle);
	}

	private static Vector2 Reflect(Vector2 vector, Vector2 normal)
	{
		if (normal.sqrMagnitude < 0.0001f)
			return vector;

		// Expects a unit normal. Hit passes a normalized one.
		return vector - 2 * Vector2.Dot(vector, normal) * normal;
	}

	private void Animate()
	{
		if (renderer == null)
			return;

		Sprite[] frames = Time.time < hurtUntil
			? Viscerae.EyeHurtFrames
			: latched ? Viscerae.EyeAttachedFrames : Viscerae.EyeFrames;

		if (frames == null || frames.Length == 0)
			return;

		// The frame advances six times a second and wraps over the frame count.
		renderer.sprite = frames[
			Mathf.FloorToInt(Time.time * AnimationRate) % frames.Length];
	}

	// --- The graft ----------------------------------------------------

	private void Feed()
	{
		if (host == null || host.dismembered || !host.gameObject.activeSelf
				|| host.body == null || host.body.brainHealth <= 0f)
		{
			LetGo(false);
			return;
		}

		// Clients still let go of a lost host above, but only the authority drains blood and ends
		// the feed.
		if (!Authority)
			return;

		float seconds = Time.deltaTime;
		host.bleedAmount += BleedPerSecond * seconds;
		host.body.bloodVolume -= BloodPerSecond * seconds;

		// After 8s of feeding it flees for 4s and cannot latch in that time.
		if (Time.time >= stateUntil)
			LetGo(true);
	}

	private static void PlayThreatMusic()
	{
		PlayerCamera camera = PlayerCamera.main;

		if (camera == null)
			return;

		camera.currentThreatTheme = ThreatTheme;
		camera.threatMusicTime = ThreatSeconds;
	}

	private bool LatchPlayer(GameObject touched, Vector2 point)
	{
		if (!Authority || fleeing)
			return false;

		Limb limb = Body.LimbFromObject(touched, point);

		// When the touched object yields no limb, the area around the eye is searched instead.
		if (limb == null)
			return Attach();

		return Take(limb);
	}

	/// The limb comes from WHERE the eye is, not which object reported.
	private bool Attach()
	{
		if (!Authority || fleeing)
			return false;

		Vector2 position = rigid != null
			? rigid.position
			: (Vector2) transform.position;

		int count = Physics2D.OverlapCircleNonAlloc(
			position, AttachRadius, Touch, PlayerMask);

		for (int i = 0; i < count; i++)
		{
			Collider2D found = Touch[i];

			if (found == null)
				continue;

			if (Take(Body.LimbFromObject(found.gameObject, position)))
				return true;
		}

		return false;
	}

	/// Whether this limb will take the graft at all.
	private bool Take(Limb limb)
	{
		if (limb == null || limb.body == null || limb.body.brainHealth <= 0f
				|| limb.dismembered)
			return false;

		// Returns true so the caller stops searching. A shielded body sends the eye fleeing
		// instead of being latched.
		if (VisceraeBubbleShield.Blocks(limb.body))
		{
			LetGo(true);
			return true;
		}

		Latch(limb);
		return true;
	}

	private void Latch(Limb limb)
	{
		host = limb;
		latched = true;
		engaged = false;
		fleeing = false;
		stateUntil = Time.time + FeedTime;

		// LetGo restores the layer recorded in Start.
		gameObject.layer = DescriptorLayer;

		// Armour softens the latch and takes some wear from it.
		float armour = Mathf.Max(1f, limb.GetArmorReduction());
		limb.DamageWearables(0.25f);

		limb.skinHealth -= AttachSkinDamage / armour;
		limb.muscleHealth -= AttachMuscleDamage / armour;
		// Max, not add, so the latch never lowers a bleed the limb already has.
		limb.bleedAmount = Mathf.Max(limb.bleedAmount,
			AttachBleed / armour);

		limb.pain += Mathf.Min(AttachPain / armour,
			Mathf.Max(0f, AttachPainCap - limb.pain));

		limb.body.eyeScareTime = Mathf.Max(limb.body.eyeScareTime, 4f);

		PlayThreatMusic();

		// Seated flat against the limb, on the side it came from.
		Vector2 outward = (Vector2) transform.position
			- (Vector2) limb.transform.position;

		// When the eye is almost on the limb's centre the direction means nothing, so it seats
		// above.
		if (outward.sqrMagnitude < 0.01f)
			outward = Vector2.up;

		seat = outward.normalized * SeatDistance;

		// Facing into the body, so it reads as fused rather than floating.
		facing = Degrees(-outward);
		turnRate = 0f;
		Look(Heading());

		if (rigid != null)
		{
			// Loses its own velocity AND its own spin, so it seats rather
			// than carrying the fall it arrived with.
			rigid.velocity = Vector2.zero;
			rigid.angularVelocity = 0f;
			rigid.freezeRotation = true;
		}
	}

	private void LetGo(bool fled)
	{
		latched = false;
		host = null;
		seat = Vector2.zero;

		gameObject.layer = flyingLayer;

		if (rigid != null)
			rigid.freezeRotation = false;

		bonks = 0;
		chargeSpeed = ChargeSpeed;
		wanderAngle = facing;
		mode = Mode.Drift;
		// Cleared so a freshly released eye neither waits out an old give-up nor slides off an old
		// contact.
		giveUpUntil = 0f;
		slideUntil = 0f;

		if (!fled)
			return;

		fleeing = true;
		stateUntil = Time.time + FleeTime;
	}

	private void OnCollisionEnter2D(Collision2D collision)
	{
		Hit(collision);
	}

	private void OnCollisionStay2D(Collision2D collision)
	{
		Hit(collision);
	}

	private void Hit(Collision2D collision)
	{
		if (collision == null || latched)
			return;

		if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f)
			return;

		// Its own housing does not touch it.
		if (collision.transform.root == transform.root)
			return;

		// Only the host decides.
		if (!Authority)
			return;

		// Only the first contact point is used.
		ContactPoint2D contact = collision.GetContact(0);
		GameObject other = collision.gameObject;

		if (other.GetComponentInParent<Body>() != null
				|| other.GetComponentInParent<Limb>() != null)
		{
			LatchPlayer(other, contact.point);

			return;
		}

		if (contact.normal.sqrMagnitude < 0.0001f)
			return;

		// The slide is refreshed on every contact, even ones too soft to bonk.
		slideNormal = contact.normal.normalized;
		slideUntil = Time.time + SlideSeconds;

		if (Time.time < bonkUntil)
			return;

		// Only a closing speed over 1.5 into the surface counts. The cooldown matters because
		// OnCollisionStay2D calls this every physics step.
		if (Vector2.Dot(rigid != null ? rigid.velocity : Heading() * speed,
				slideNormal) > -BonkCloseSpeed)
			return;

		bonkUntil = Time.time + BonkCooldown;
		Bonked(slideNormal);
	}

	public void AnimalHit(float damage)
	{
		hurtUntil = Time.time + 0.45f;
	}

	public void AnimalDeath()
	{
		if (latched)
			LetGo(false);

		Sound.Play("gore",
			(Vector2) transform.position, false, true, null, 1, 1, false, false);

		VisceraeAssimilation.Wrecked(building);
	}
}
