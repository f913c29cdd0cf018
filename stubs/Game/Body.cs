// Stands in for the game's Body: a creature's limbs, vitals, inventory and actions.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public enum SleepQuality { Bad, Fair, Decent, Great, Uncomfy, Good, Comfy }
    public enum FoodType { standard, meat }
    [System.Serializable] public class Slot { public bool canPickUp = true; public Item item; }

    public Limb[] limbs;
    public Talker talker;
    public Rigidbody2D rb;
    public BoxCollider2D col;
    public Animator armsAnimator;
    public Skills skills;
    public int charType, handSlot;
    public Slot[] slots = { new Slot(), new Slot() };
    public Vector3 targetLookPos;
    public Vector2 lastTimeStepVelocity;
    public bool conscious = true, sleeping, standing = true, alive = true, isRight = true, eyeGone, bothEyesGone, forceWalk, lastStandUsed;
    public float venomTotal, adrenaline, eyeScareTime, eyePanicTime, temperature = 37f, snowAmount, attackCooldown;
    public float brainHealth = 100f, sicknessAmount, thirst = 100f, hunger = 100f, bloodVolume = 100f, internalBleeding;
    public float radiationSickness, septicShock, happiness = 50f, dirtyness, immunity, consciousness = 100f, shock, hearingLoss;
    public float moveForce = 40f, jumpSpeed = 10f, actualJumpSpeed = 10f;
    public float energy = 100f, horrifiedLevel, stamina = 100f, focusedLevel, caffeinated;
    private Vector2 origColSize;

    // Blood regained per second; none while starving or parched.
    public float bloodRegenSpeed => bloodVolume < 100f && hunger > 0f && thirst > 0f ? 0.1f : 0f;
    // Hunger lost this update.
    public float BaseHungerRate => Time.deltaTime * 0.01f;

    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody2D>();
        if (!col) col = GetComponent<BoxCollider2D>();
        if (col) origColSize = col.size;
        if (limbs == null || limbs.Length == 0) limbs = GetComponentsInChildren<Limb>();
        foreach (Limb limb in limbs) limb.body = this;
        if (!talker) talker = GetComponentInChildren<Talker>();
    }

    private void Update()
    {
        if (rb) lastTimeStepVelocity = rb.velocity;
        HandleVariableUpdates();
    }

    private void HandleVariableUpdates()
    {
        if (!alive) return;
        float dt = Time.deltaTime;
        attackCooldown = Mathf.Max(0f, attackCooldown - dt);
        eyeScareTime = Mathf.Max(0f, eyeScareTime - dt);
        eyePanicTime = Mathf.Max(0f, eyePanicTime - dt);
        hunger = Mathf.Max(-50f, hunger - BaseHungerRate);
        thirst = Mathf.Max(-50f, thirst - BaseHungerRate * 1.5f);
        float bleeding = internalBleeding;
        foreach (Limb limb in limbs) if (limb) bleeding += limb.UpdateLimb(dt);
        bloodVolume = Mathf.Min(100f, bloodVolume + (bloodRegenSpeed - bleeding * 0.01f) * dt);
        venomTotal = Mathf.Max(0f, venomTotal - dt * 0.5f);
        adrenaline = Mathf.Max(0f, adrenaline - dt);
        stamina = Mathf.Min(100f, stamina + dt * 10f);
        if (bloodVolume < 50f) brainHealth -= (50f - bloodVolume) * 0.02f * dt;
        if (hunger <= -50f || thirst <= -50f) brainHealth -= 0.5f * dt;
        consciousness = Mathf.MoveTowards(consciousness, Mathf.Min(100f, brainHealth) - shock, dt * 5f);
        conscious = !sleeping && consciousness > 20f;
        if (brainHealth <= 0f || bloodVolume <= 0f)
        {
            if (!lastStandUsed) LastStand();
            else Die();
        }
    }

    // The one last stand a body gets when it would die.
    public void LastStand()
    {
        lastStandUsed = true;
        brainHealth = Mathf.Max(brainHealth, 25f);
        bloodVolume = Mathf.Max(bloodVolume, 40f);
        consciousness = Mathf.Max(consciousness, 50f);
        adrenaline = 100f;
        foreach (Limb limb in limbs) limb.bleedAmount = 0f;
    }

    // Restores the body and every limb to full health.
    public void FullHeal()
    {
        brainHealth = bloodVolume = consciousness = 100f;
        internalBleeding = sicknessAmount = radiationSickness = septicShock = shock = venomTotal = 0f;
        alive = conscious = true;
        lastStandUsed = false;
        foreach (Limb limb in limbs) limb.Heal();
    }

    public void Die()
    {
        alive = conscious = false;
        brainHealth = Mathf.Min(brainHealth, 0f);
        Ragdoll();
    }

    public void Eat(float amount, float weightGain, FoodType type) => hunger = Mathf.Min(100f, hunger + amount);
    public void Drink(float amount) => thirst = Mathf.Min(100f, thirst + amount);
    public void Scream() { adrenaline += 10f; Sound.Play("scream", transform.position); }
    public void DoGoreSound() => Sound.Play("gore", transform.position);
    public void Ragdoll() => standing = false;
    public void Stand(bool force) { if (force || conscious) standing = true; }
    public void WakeUp() { sleeping = false; conscious = consciousness > 20f; }

    public void SetVelocity(Vector2 velocity)
    {
        if (rb) rb.velocity = velocity;
        foreach (Limb limb in limbs) if (limb.rb) limb.rb.velocity = velocity;
    }

    public static Limb LimbFromObject(GameObject go, Vector2 point)
    {
        if (!go) return null;
        Limb limb = go.GetComponentInParent<Limb>();
        if (limb) return limb;
        Body body = go.GetComponentInParent<Body>();
        if (!body || body.limbs == null) return null;
        return body.limbs.Where(l => l).OrderBy(l => ((Vector2)l.transform.position - point).sqrMagnitude).FirstOrDefault();
    }

    // Swings at what lies toward targetLookPos; true when something was hit.
    public bool Attack(AttackInfo atk, int hand)
    {
        if (atk == null || attackCooldown > 0f || !conscious) return false;
        attackCooldown = atk.cooldown * (atk.attackCooldownMult > 0f ? atk.attackCooldownMult : 1f);
        stamina -= atk.staminaUse;
        Vector2 origin = transform.position;
        Vector2 dir = ((Vector2)targetLookPos - origin).normalized;
        RaycastHit2D[] hits = Physics2D.RaycastAll(origin, dir, atk.distance);
        foreach (RaycastHit2D hit in hits)
        {
            Transform t = hit.transform;
            if (t == null || t.root == transform.root) continue;
            Limb limb = t.GetComponentInParent<Limb>();
            if (limb)
            {
                limb.Hurt(atk.damage, atk.damage * 0.5f, atk.piercing ? atk.damage * 0.5f : 0f, atk.damage);
                return true;
            }
            BuildingEntity building = t.GetComponentInParent<BuildingEntity>();
            if (building)
            {
                building.Damage(building.animal ? atk.damage : atk.structuralDamage);
                return true;
            }
            if (WorldGeneration.world && t.gameObject.layer == LayerMask.NameToLayer("Ground"))
            {
                WorldGeneration.world.DamageBlock(WorldGeneration.world.WorldToBlockPos(hit.point + dir * 0.1f), atk.structuralDamage, false, false, false);
                return true;
            }
        }
        return false;
    }

    // A hard landing hurts the shins.
    private void OnCollisionEnter2D(Collision2D collision)
    {
        float limit = Mathf.Max(actualJumpSpeed * 2f, jumpSpeed * 1.5f);
        float fall = -lastTimeStepVelocity.y * 0.3f;
        if (fall < limit) return;
        shock += fall - limit;
        foreach (Limb limb in limbs) if (limb.name.StartsWith("Shin")) limb.ImpactDamage(fall);
    }

    // Inventory: hand slots hold items, limbs wear them, carried containers hold the rest.
    public bool HoldingItem(int slot) => slot >= 0 && slot < slots.Length && slots[slot].item;
    public Item GetItem(int slot) => HoldingItem(slot) ? slots[slot].item : null;

    public void PickUpItem(Item item, int slot, bool silent)
    {
        if (!item || slot < 0 || slot >= slots.Length || HoldingItem(slot) || !slots[slot].canPickUp) return;
        ReleaseItem(item);
        slots[slot].item = item;
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
    }

    public void AutoPickUpItem(Item item)
    {
        if (!item) return;
        ItemInfo info = item.Stats;
        if (info != null && info.wearable && GetWearableBySlotID(info.wearSlotId) == null) { WearItem(item); return; }
        for (int i = 0; i < slots.Length; i++)
            if (!HoldingItem(i) && slots[i].canPickUp) { PickUpItem(item, i, true); return; }
        foreach (Item carried in GetSurfaceInventoryItems())
            if (carried.container && carried.container.LoadItem(item)) return;
    }

    public void WearItem(Item item)
    {
        string wanted = item.Stats?.desiredWearLimb;
        Limb limb = limbs.FirstOrDefault(l => l.name == wanted) ?? limbs.FirstOrDefault(l => !l.isHead) ?? limbs[0];
        ReleaseItem(item);
        limb.wearables.Add(item);
        item.transform.SetParent(limb.transform, false);
        item.transform.localPosition = Vector3.zero;
    }

    // Forgets an item that leaves the hands or a limb.
    public void ReleaseItem(Item item)
    {
        foreach (Slot slot in slots) if (slot.item == item) slot.item = null;
        foreach (Limb limb in limbs) limb.wearables.Remove(item);
    }

    public Item GetWearableBySlotID(string slotId) =>
        limbs.SelectMany(l => l.GetLimbWearables()).FirstOrDefault(i => i.Stats != null && i.Stats.wearSlotId == slotId);

    public IEnumerable<Item> GetSurfaceInventoryItems() =>
        slots.Where(s => s.item).Select(s => s.item).Concat(limbs.SelectMany(l => l.GetLimbWearables())).ToList();

    public IEnumerable<Item> GetAllItemsThorough()
    {
        var all = new List<Item>();
        foreach (Item item in GetSurfaceInventoryItems()) AddWithContents(item, all);
        return all;
    }

    private static void AddWithContents(Item item, List<Item> all)
    {
        all.Add(item);
        if (item.container) foreach (Item inner in item.container.Contents()) AddWithContents(inner, all);
    }

    // Uses an item: drinks from a liquid container; the item's own effect is its use hook.
    public void UseItem(Item item)
    {
        if (!item || item.Stats == null || !item.Stats.usable || !alive) return;
        DrinkFrom(item);
    }

    // The held item's click use, a path of its own beside UseItem.
    public void UseItemInHand()
    {
        if (!conscious || !HoldingItem(handSlot)) return;
        Item item = GetItem(handSlot);
        if (item.Stats != null && item.Stats.usable && item.Stats.usableWithLMB) DrinkFrom(item);
    }

    private void DrinkFrom(Item item)
    {
        if (item.TryGetComponent(out WaterContainerItem water) && water.CurrentTotal > 0f) water.Drink(this, Mathf.Min(water.CurrentTotal, 50f));
    }

    // Uses an item on a limb: a limb-usable liquid container injects, any other pours its health-usable liquids on the wound;
    // the item's own effect is its limb-use hook.
    public void UseItemOnLimb(Item item, Limb limb)
    {
        if (!item || !limb || item.Stats == null || !item.TryGetComponent(out WaterContainerItem water) || water.CurrentTotal <= 0f) return;
        if (item.Stats.usableOnLimb) water.Inject(limb, Mathf.Min(water.CurrentTotal, 10f));
        else water.HealthUse(limb, Mathf.Min(water.CurrentTotal, 50f));
    }

    // Pours the first liquid container into the second.
    public void CombineItems(Item it1, Item it2)
    {
        if (!it1 || !it2 || !it1.TryGetComponent(out WaterContainerItem from) || !it2.TryGetComponent(out WaterContainerItem to)) return;
        var amounts = new List<float>();
        float room = to.Capacity - to.CurrentTotal;
        foreach (LiquidStack s in from.stack)
        {
            float ml = Mathf.Min(s.amount, room);
            room -= ml;
            amounts.Add(ml);
            to.AddLiquid(s.liquidId, ml);
        }
        from.Drain(amounts);
    }
}

public static class Food
{
    public const int Standard = (int)Body.FoodType.standard;
}
