// Stands in for the game's Limb: one body part's wounds, healing and worn items.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Limb : MonoBehaviour
{
    public Body body;
    public Rigidbody2D rb;
    public Limb[] connectedLimbs;
    public List<Item> wearables = new List<Item>();
    public bool dismembered, isHead, isAbdomen, isVital, blockedBleeding, broken, dislocated, hasShrapnel, infected;
    public float bleedAmount, totalBleedAmount, skinHealth = 100f, muscleHealth = 100f, pain, skinHealAmount, bandageSlowAmount;
    public float boneHealTimer, dislocationTimer, infectionAmount, disinfectionTime;

    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody2D>();
        if (!body) body = GetComponentInParent<Body>();
    }

    // One update of bleeding and healing; returns the blood this limb loses per second.
    internal float UpdateLimb(float dt)
    {
        float slow = Mathf.Clamp01(bandageSlowAmount / 100f);
        totalBleedAmount = blockedBleeding ? 0f : bleedAmount * (1f - slow);
        bleedAmount = Mathf.Max(0f, bleedAmount - dt * 0.05f * (1f + slow * 10f));
        bandageSlowAmount = Mathf.Max(0f, bandageSlowAmount - dt * 0.1f);
        float heal = Mathf.Min(skinHealAmount, dt);
        skinHealAmount -= heal;
        skinHealth = Mathf.Min(100f, skinHealth + heal);
        pain = Mathf.Max(0f, pain - dt);
        if (broken && (boneHealTimer -= dt) <= 0f) broken = false;
        if (dislocated && (dislocationTimer -= dt) <= 0f) dislocated = false;
        disinfectionTime = Mathf.Max(0f, disinfectionTime - dt);
        if (disinfectionTime > 0f) infectionAmount = Mathf.Max(0f, infectionAmount - dt);
        else if (infected) infectionAmount += dt * 0.1f;
        infected = infectionAmount > 0f;
        return dismembered ? bleedAmount : totalBleedAmount;
    }

    internal void Heal()
    {
        bleedAmount = totalBleedAmount = pain = infectionAmount = 0f;
        skinHealth = muscleHealth = 100f;
        broken = dislocated = hasShrapnel = infected = false;
    }

    // The divisor armour puts on damage: 1 unarmoured.
    public float GetArmorReduction() => 1f + GetLimbWearables().Where(i => i.Stats != null).Sum(i => i.Stats.wearableArmor * Mathf.Max(0f, i.condition));

    // A wound softened by armour.
    internal void Hurt(float skin, float muscle, float bleed, float hurt)
    {
        float armor = Mathf.Max(1f, GetArmorReduction());
        skinHealth -= skin / armor;
        muscleHealth -= muscle / armor;
        bleedAmount += bleed / armor;
        pain += hurt / armor;
    }

    public void DamageWearables(float amount)
    {
        foreach (Item item in GetLimbWearables()) item.condition = Mathf.Max(0f, item.condition - amount * 0.1f);
    }

    public IEnumerable<Item> GetLimbWearables()
    {
        wearables.RemoveAll(i => !i);
        return wearables;
    }

    public void Dismember()
    {
        if (dismembered) return;
        dismembered = true;
        bleedAmount = Mathf.Max(bleedAmount, 50f);
        pain = 100f;
        if (body) body.shock += 50f;
        foreach (Item item in GetLimbWearables().ToList()) { wearables.Remove(item); item.transform.SetParent(null, true); }
    }

    public void SetDisinfect(float time) => disinfectionTime = Mathf.Max(disinfectionTime, time);

    // A sprite drawn on the limb for a while (e.g. a bandage wrap).
    public void CreateTemporarySprite(Sprite sprite, float rotation, Color color, bool follow, float time)
    {
        var go = new GameObject("TemporarySprite");
        go.transform.SetParent(follow ? transform : null, false);
        go.transform.position = transform.position;
        go.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
        var renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = color;
        Destroy(go, time);
    }

    public void OnCollisionEnter2D(Collision2D col) => ImpactDamage(col.relativeVelocity.magnitude);

    // Impacts faster than a jump hurt; bones break on hard ones.
    public void ImpactDamage(float force)
    {
        float excess = force - (body ? body.jumpSpeed : 10f);
        if (excess <= 0f) return;
        Hurt(excess * 2f, excess, 0f, excess * 4f);
        DamageWearables(excess * 0.1f);
        if (excess > 15f) { broken = true; boneHealTimer = Mathf.Max(boneHealTimer, 300f); }
    }
}

// The game's mark for a chilled limb.
public class ChilledLimb : MonoBehaviour { }
