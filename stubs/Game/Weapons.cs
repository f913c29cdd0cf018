// Stands in for the game's weapons: guns, ammunition, and the attack, shot and explosion descriptions.
using UnityEngine;

public class GunScript : MonoBehaviour
{
    public enum AmmoType { pistol, rifle, shotgun }
    public enum FiringMode { semiAuto, auto }
    public enum RoundInChamber { empty, ammo, casing }
    public enum FeedType { magazine, internalMagazine }

    public AmmoType ammoType;
    public FiringMode firingMode;
    public FeedType feedType;
    public string customRack, customUnrack, fireSound;
    public int magCapacity = 10, shotsPerFire = 1, roundsInMag;
    public float desiredGasTime = 0.1f, knockBack, loudness, verticalSpread, conditionLossPerShot, structureDamage, animalDamage;
    public RoundInChamber roundInChamber;
    public bool racked;
    public ParticleSystem muzzleParticle;
    public Transform barrel;
    private float gasTime;

    // Each ammo item of the gun's calibre is one round.
    public void LoadMag(AmmoScript ammo)
    {
        if (!ammo || ammo.ammoType != ammoType || roundsInMag >= magCapacity) return;
        roundsInMag++;
        Destroy(ammo.gameObject);
    }

    public void UnloadMag()
    {
        for (; roundsInMag > 0; roundsInMag--) Utils.Create(AmmoScript.AmmoTypeToItem(ammoType), transform.position);
    }

    public float JamChance() => TryGetComponent(out Item item) ? Mathf.Clamp01(1f - item.condition) * 0.2f : 0f;

    // Ejects the chamber and feeds the next round.
    public void Rack()
    {
        roundInChamber = roundsInMag > 0 ? RoundInChamber.ammo : RoundInChamber.empty;
        if (roundsInMag > 0) roundsInMag--;
        racked = true;
    }

    public void Fire(bool suicide)
    {
        if (roundInChamber != RoundInChamber.ammo) { Sound.Play("miniClick", transform.position); return; }
        roundInChamber = RoundInChamber.casing;
        racked = false;
        Body holder = GetComponentInParent<Body>();
        if (suicide && holder) { holder.brainHealth = 0f; return; }
        Vector2 from = barrel ? (Vector2)barrel.position : (Vector2)transform.position;
        Vector2 dir = (Vector2)transform.right * (holder && !holder.isRight ? -1f : 1f);
        for (int i = 0; i < shotsPerFire; i++)
            TurretScript.Shoot(new FireInfo { pos = from, dir = dir + (Vector2)transform.up * Random.Range(-1f, 1f) * verticalSpread, ignoreBody = false, ignoreTrans = holder ? holder.transform : null, structureDamage = structureDamage, animalDamage = animalDamage });
        if (fireSound != null) Sound.Play(fireSound, from);
        if (muzzleParticle) muzzleParticle.Play();
        if (holder) holder.hearingLoss += loudness;
        if (TryGetComponent(out Item item)) item.condition -= conditionLossPerShot * 0.01f;
        if (firingMode != FiringMode.semiAuto && Random.value > JamChance()) gasTime = desiredGasTime;
    }

    private void Update()
    {
        if (gasTime > 0f && (gasTime -= Time.deltaTime) <= 0f) Rack();
    }
}

public class AmmoScript : MonoBehaviour
{
    public GunScript.AmmoType ammoType;
    public static string AmmoTypeToItem(GunScript.AmmoType type) => type + "ammo";
}

public class AttackInfo
{
    public float damage, structuralDamage, attackCooldownMult = 1f, distance = 2f, knockBack, cooldown = 0.5f, staminaUse, volume = 1f, rotateAmount;
    public bool piercing, physicalSwing, doAttackAnim, unarmed;
    public Object attackAnim;
    public string[] swingSounds;
}

public class FireInfo
{
    public Vector2 pos, dir;
    public bool ignoreBody, doTinnitus = true;
    public Transform ignoreTrans;
    public float structureDamage, animalDamage, damage = 30f;
}

public class ExplosionParams
{
    public Vector2 position;
    public float range = 5f, structuralDamage, velocity, skinDamageChance, bleedChance, boneBreakChance, dislocationChance, disfigureChance, shrapnelChance;
    public RangeF skinDamage, muscleDamage, bleedAmount;
}
