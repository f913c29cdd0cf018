// Stands in for the game's traps and hazards: bear trap, barbed fence, crates, spikes, saw, coil, cactus, glass, turret, radiation line.
using UnityEngine;

public class BearTrap : MonoBehaviour
{
    private bool activated;

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (activated || !other || !other.TryGetComponent(out Limb limb)) return;
        activated = true;
        limb.Hurt(30f, 25f, 20f, 60f);
        if (Random.value < 0.5f) { limb.broken = true; limb.boneHealTimer = 300f; }
    }
}

public class BarbedFence : MonoBehaviour
{
    private float soundPlayCooldown;

    private void Update() => soundPlayCooldown = Mathf.Max(0f, soundPlayCooldown - Time.deltaTime);

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!collision || !collision.TryGetComponent(out Limb limb)) return;
        limb.Hurt(5f, 0f, 3f, 10f);
        if (soundPlayCooldown > 0f) return;
        soundPlayCooldown = 1f;
        Sound.Play("fleshrip", transform.position);
    }
}

// A falling or thrown crate that hurts what it hits fast.
public class DamagingCrate : MonoBehaviour
{
    public int type;
    private Vector2 prevFrameSpeed;

    private void FixedUpdate()
    {
        if (TryGetComponent(out Rigidbody2D rb)) prevFrameSpeed = rb.velocity;
    }

    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null || collision.contactCount == 0 || prevFrameSpeed.magnitude <= 6f) return;
        Limb limb = Body.LimbFromObject(collision.gameObject, collision.GetContact(0).point);
        if (limb) limb.Hurt(prevFrameSpeed.magnitude * 2f, prevFrameSpeed.magnitude, 0f, prevFrameSpeed.magnitude * 3f);
    }
}

public class SpikeStabberScript : MonoBehaviour
{
    public float cooldown;

    private void Update() => cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);

    public void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision && (collision.GetComponentInParent<Body>() || collision.GetComponentInParent<SpiderHandler>())) CheckStab();
    }

    // Stabs along its up axis; each limb on the line is hit half the time.
    public void CheckStab()
    {
        if (cooldown > 0f) return;
        cooldown = 2f;
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(transform.position, transform.up, 6f))
            if (hit.transform && hit.transform.TryGetComponent(out Limb limb) && Random.value < 0.5f) limb.Hurt(25f, 20f, 15f, 40f);
    }
}

public class SawbladeScript : MonoBehaviour
{
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null || collision.contactCount == 0) return;
        Limb limb = Body.LimbFromObject(collision.gameObject, collision.GetContact(0).point);
        if (limb) limb.Hurt(20f, 15f, 20f, 30f);
    }
}

public class CoilScript : MonoBehaviour
{
    public float cooldown;

    private void Update() => cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);

    public void Shock(Limb limb)
    {
        if (cooldown > 0f || !limb) return;
        cooldown = 2f;
        limb.Hurt(10f, 0f, 0f, 40f);
        if (limb.body) limb.body.shock += 30f;
    }

    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null || collision.contactCount == 0 || !collision.collider) return;
        Limb limb = Body.LimbFromObject(collision.collider.gameObject, collision.GetContact(0).point);
        if (limb) Shock(limb);
    }
}

public class CactusScript : MonoBehaviour
{
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null || collision.contactCount == 0) return;
        Limb limb = Body.LimbFromObject(collision.gameObject, collision.GetContact(0).point);
        if (limb) { limb.Hurt(3f, 0f, 1f, 8f); limb.hasShrapnel = true; }
    }
}

// Glass on the ground cuts bare feet walking over it.
public class GroundGlass : MonoBehaviour
{
    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null || !collision.gameObject.TryGetComponent(out Body body) || body.GetWearableBySlotID("feet") != null) return;
        foreach (Limb limb in body.limbs) if (limb.name.StartsWith("Shin")) limb.Hurt(8f, 2f, 6f, 15f);
    }
}

public class TurretScript : MonoBehaviour
{
    // A shot along info.dir: the first limb, animal or ground cell on the line takes it.
    public static void Shoot(FireInfo info)
    {
        RaycastHit2D[] hits = Physics2D.RaycastAll(info.pos, info.dir, 200f, LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor"));
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit2D hit in hits)
        {
            if (!hit.collider || hit.transform == info.ignoreTrans || (info.ignoreTrans && hit.transform.IsChildOf(info.ignoreTrans))) continue;
            if (hit.collider.TryGetComponent(out Limb limb))
            {
                if (info.ignoreBody) continue;
                limb.Hurt(info.damage, info.damage * 0.5f, info.damage * 0.5f, info.damage);
                return;
            }
            BuildingEntity building = hit.collider.GetComponentInParent<BuildingEntity>();
            if (building && building.animal)
            {
                building.Damage(info.animalDamage);
                return;
            }
            if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Ground") && WorldGeneration.world)
            {
                WorldGeneration.world.DamageBlock(WorldGeneration.world.WorldToBlockPos(hit.point + info.dir.normalized * 0.1f), info.structureDamage, false, false, false);
                return;
            }
        }
        if (info.doTinnitus && PlayerCamera.main && PlayerCamera.main.body) PlayerCamera.main.body.hearingLoss += 1f;
    }
}

// The radiation band: bodies below an active line take radiation.
public class RadiationLine : MonoBehaviour
{
    public bool active;

    private void Update()
    {
        Body body = PlayerCamera.main ? PlayerCamera.main.body : null;
        if (active && body && body.transform.position.y < transform.position.y) body.radiationSickness += Time.deltaTime;
    }
}
