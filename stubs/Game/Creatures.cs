// Stands in for the game's creatures: the spider-like animal handler, its IK legs, and traders.
using System.Collections.Generic;
using UnityEngine;

public class SpiderHandler : MonoBehaviour
{
    public Vector2 target;
    public float biteSkinDamage = 10f, biteMuscleDamage = 5f, bitePain = 20f, bleedDamage = 5f, venomAmount, biteCooldown, biteCoolToSet = 2f, minVectorDotToBite = 0.5f;
    public float stunTime, stunMult = 1f, moveTime, moveForce = 100f, lookForceMult = 1f, legSpeed = 1f, moveRange = 10f, seeDistance = 15f;
    public float aggro = 0.5f, retreatMoveTime, retreatHealth, burrowWallDamage;
    public RangeF moveWaitTime = new RangeF(1f, 3f);
    public bool burrowWalls, clawAnim, hitConnected, doFallDamage = true, doDeathExplode;
    public int droneToPlay;
    public IKHandle[] legs;
    public List<AudioClip> attackSounds = new List<AudioClip>();
    private float maxHealth = 1f, timeOffset, waitTime;

    private void Start()
    {
        if (TryGetComponent(out BuildingEntity building)) maxHealth = Mathf.Max(building.health, 0.01f);
        timeOffset = Random.value;
        target = transform.position;
    }

    // Steers toward the target; picks the player when seen, else wanders.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        biteCooldown = Mathf.Max(0f, biteCooldown - dt);
        if (stunTime > 0f) { stunTime -= dt; return; }
        moveTime += dt;
        Body player = PlayerCamera.main ? PlayerCamera.main.body : null;
        if (player && Vector2.Distance(player.transform.position, transform.position) <= seeDistance && Random.value < aggro * dt) target = player.transform.position;
        else if (moveTime > waitTime)
        {
            target = (Vector2)transform.position + Random.insideUnitCircle * moveRange;
            moveTime = 0f;
            waitTime = Random.Range(moveWaitTime.min, moveWaitTime.max);
        }
        if (TryGetComponent(out Rigidbody2D rb)) rb.AddForce((target - (Vector2)transform.position).normalized * moveForce * dt);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        CheckForLimbDamage(collision);
        CheckForBlockDamage(collision);
    }

    public void CheckForLimbDamage(Collision2D collision)
    {
        if (collision == null || collision.contactCount == 0 || biteCooldown > 0f) return;
        Limb limb = Body.LimbFromObject(collision.gameObject, collision.GetContact(0).point);
        Vector2 toLimb = limb ? ((Vector2)limb.transform.position - (Vector2)transform.position).normalized : Vector2.zero;
        if (limb && Vector2.Dot(transform.right, toLimb) >= minVectorDotToBite) DamageLimb(limb);
    }

    public void CheckForBlockDamage(Collision2D collision)
    {
        if (!burrowWalls || collision == null || collision.contactCount == 0 || !WorldGeneration.world) return;
        ContactPoint2D contact = collision.GetContact(0);
        WorldGeneration.world.DamageBlock(WorldGeneration.world.WorldToBlockPos(contact.point - contact.normal * 0.5f), burrowWallDamage, true, false, true);
    }

    public virtual void DamageLimb(Limb limb)
    {
        if (!limb) return;
        limb.Hurt(biteSkinDamage, biteMuscleDamage, bleedDamage, bitePain);
        if (limb.body) limb.body.venomTotal += venomAmount;
        biteCooldown = biteCoolToSet;
        hitConnected = true;
        if (attackSounds != null && attackSounds.Count > 0) Sound.Play(attackSounds[Random.Range(0, attackSounds.Count)], transform.position);
    }

    public void AnimalHit(float damage)
    {
        stunTime = Mathf.Max(stunTime, damage * 0.01f * stunMult);
        if (PlayerCamera.main && PlayerCamera.main.body) target = PlayerCamera.main.body.transform.position;
        PlayThreatMusic();
    }

    public void AnimalDeath()
    {
        enabled = false;
        if (!doDeathExplode) return;
        GameObject blood = Resources.Load<GameObject>("BloodExplosion");
        if (blood) Instantiate(blood, transform.position, Quaternion.identity);
    }

    public void PlayThreatMusic()
    {
        if (!PlayerCamera.main) return;
        PlayerCamera.main.currentThreatTheme = droneToPlay;
        PlayerCamera.main.threatMusicTime = Mathf.Max(PlayerCamera.main.threatMusicTime, 10f);
    }
}

// A two-or-more joint leg solved toward targetPos (FABRIK).
public class IKHandle : MonoBehaviour
{
    public bool alwaysUpdate, doPos = true;
    public List<IKSegment> segments = new List<IKSegment>();
    public Vector2 rootPos, targetPos;
    public float totalLength;

    public void RecalculateLength()
    {
        totalLength = 0f;
        foreach (IKSegment s in segments) totalLength += s.length;
    }

    private void LateUpdate()
    {
        if (segments.Count == 0) return;
        if (doPos) rootPos = transform.position;
        for (int iteration = 0; iteration < 4; iteration++)
        {
            segments[segments.Count - 1].pos = targetPos;
            for (int i = segments.Count - 2; i >= 0; i--)
                segments[i].pos = segments[i + 1].pos + (segments[i].pos - segments[i + 1].pos).normalized * segments[i + 1].length;
            Vector2 from = rootPos;
            foreach (IKSegment s in segments) from = s.pos = from + (s.pos - from).normalized * s.length;
        }
    }
}

public class IKSegment
{
    public float length;
    public Vector2 pos;
}

public class TraderScript : MonoBehaviour
{
    public float reputation = 50f;
    public bool metPlayer;

    public void MeetPlayer(Body body) => metPlayer = true;

    private void OnTriggerEnter2D(Collider2D other)
    {
        Body body = other ? other.GetComponentInParent<Body>() : null;
        if (!metPlayer && body && PlayerCamera.main && body == PlayerCamera.main.body) MeetPlayer(body);
    }
}
