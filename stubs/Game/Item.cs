// Stands in for the game's items: Item and its definition ItemInfo, drops, loot pools, containers, liquid containers and batteries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Item : MonoBehaviour
{
    public static Dictionary<string, ItemInfo> GlobalItems = new Dictionary<string, ItemInfo>();
    public string id;
    public float condition = 1f, decayMultiplier = 1f;
    public bool isWet, canGetWet, favourited;
    public Container container;
    private float dryTime;

    public ItemInfo Stats => id != null && GlobalItems.TryGetValue(id, out ItemInfo info) ? info : null;
    public string fullName => Stats == null ? id : isWet && canGetWet ? "<color=#7d9ed1>Wet " + Stats.fullName + "</color>" : Stats.fullName;

    private void Awake()
    {
        if (!container) container = GetComponent<Container>();
        if (Stats != null && Stats.HasTag("cangetwet")) canGetWet = true;
    }

    private void Update()
    {
        if (canGetWet && FluidManager.main && WorldGeneration.world)
        {
            Vector2Int cell = WorldGeneration.world.WorldToBlockPos(transform.position);
            if (FluidManager.main.GetLiquid(cell.x, cell.y) != 0) { isWet = true; dryTime = 60f; }
            else if (isWet && (dryTime -= Time.deltaTime) <= 0f) isWet = false;
        }
        HandleDecay();
        if (condition <= 0f && Stats != null && Stats.destroyAtZeroCondition) Destroy(gameObject);
    }

    // Condition moves by rotSpeed per 100 s, six times faster when wet; a negative rotSpeed restores it.
    public void HandleDecay()
    {
        ItemInfo info = Stats;
        if (info == null || info.rotSpeed == 0f) return;
        condition = Mathf.Clamp01(condition - info.rotSpeed * decayMultiplier * (isWet ? 6f : 1f) * Time.deltaTime * 0.01f);
    }

    private void OnWillRenderObject() { }

    public Container ParentContainer() => transform.parent ? transform.parent.GetComponent<Container>() : null;
    public bool TryGetParentContainer(out Container parent) => (parent = ParentContainer()) != null;
}

public class ItemInfo
{
    public string fullName, description, category, tags = "", wearSlotId, desiredWearLimb;
    public List<CraftingQuality> qualities = new List<CraftingQuality>();
    public bool wearable, usable, usableWithLMB, usableOnLimb, destroyAtZeroCondition;
    public float wearableArmor, rotSpeed, weight;
    public Recognition rec = new Recognition(0);
    private string[] tagList;

    public bool HasTag(string tag)
    {
        if (tagList == null) SetTags();
        return Array.IndexOf(tagList, tag) >= 0;
    }

    // Re-reads the comma list after tags changed.
    public void SetTags() => tagList = (tags ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
}

public class Recognition
{
    public int level;
    public bool recognizable = true;
    public Recognition(int level) { this.level = level; }
}

public class CraftingQuality
{
    public string id;
    public float amount;
    public CraftingQuality(string id) : this(id, 1f) { }
    public CraftingQuality(string id, float amount) { this.id = id; this.amount = amount; }
}

public class ItemDrop
{
    public string id;
    public float chance = 1f, conditionMin = 1f, conditionMax = 1f;
}

public static class ItemLootPool
{
    public static Dictionary<string, List<string>> pool = new Dictionary<string, List<string>>();
}

// An item that holds other items: its contents are the children of its transform.
public class Container : MonoBehaviour
{
    public float capacity = 10f, maxWeightPerItem = 100f, encumbranceReduction;
    public string[] tagRestriction;

    public IEnumerable<Item> Contents()
    {
        foreach (Transform child in transform)
            if (child.TryGetComponent(out Item item)) yield return item;
    }

    private static float Weight(Item item) => item.Stats?.weight ?? 0f;
    public float GetHoldingWeight() => Contents().Sum(Weight);

    public bool CanHoldItem(Item item) =>
        item && !transform.IsChildOf(item.transform) && Weight(item) <= maxWeightPerItem && GetHoldingWeight() + Weight(item) <= capacity
        && (tagRestriction == null || tagRestriction.Length == 0 || (item.Stats != null && tagRestriction.Any(item.Stats.HasTag)));

    public bool LoadItem(Item item)
    {
        if (!CanHoldItem(item)) return false;
        Body holder = item.GetComponentInParent<Body>();
        if (holder) holder.ReleaseItem(item);
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        return true;
    }
}

public class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();
    public float Capacity = 500f;
    public float CurrentTotal => stack.Sum(s => s.amount);

    public bool HasLiquid(string id) => stack.Exists(s => s.liquidId == id && s.amount > 0f);

    public void AddLiquid(string id, float ml)
    {
        ml = Mathf.Min(ml, Capacity - CurrentTotal);
        if (ml <= 0f) return;
        LiquidStack s = stack.Find(x => x.liquidId == id);
        if (s == null) stack.Add(new LiquidStack(id, ml));
        else s.amount += ml;
        UpdateCondition();
    }

    // Takes one amount from each stack entry, in order.
    public void Drain(List<float> perEntryAmounts)
    {
        for (int i = 0; i < stack.Count && i < perEntryAmounts.Count; i++) stack[i].amount -= perEntryAmounts[i];
        stack.RemoveAll(s => s.amount <= 0f);
        UpdateCondition();
    }

    public void DrainAll() { stack.Clear(); UpdateCondition(); }

    public void UpdateCondition()
    {
        if (TryGetComponent(out Item item)) item.condition = Capacity > 0f ? CurrentTotal / Capacity : 0f;
    }

    // Each liquid gives its share of the amount to its drink, injection or wound effect.
    public void Drink(Body body, float amount) => Use(amount, (type, ml) => type.onDrink?.Invoke(ml, body));
    public void Inject(Limb limb, float amount) => Use(amount, (type, ml) => type.onInject?.Invoke(ml, limb));
    public void HealthUse(Limb limb, float amount) => Use(amount, (type, ml) => { if (type.healthUsable) type.onHealthUse?.Invoke(ml, limb); });

    private void Use(float amount, Action<LiquidType, float> effect)
    {
        float total = CurrentTotal;
        amount = Mathf.Min(amount, total);
        if (amount <= 0f) return;
        var shares = stack.Select(s => amount * s.amount / total).ToList();
        var used = stack.ToList();
        Drain(shares);
        for (int i = 0; i < used.Count; i++)
            if (Liquids.Registry.TryGetValue(used[i].liquidId, out LiquidType type)) effect(type, shares[i]);
    }
}

// A device that runs on a loaded battery; its charge is the holder item's condition.
public class BatteryItem : MonoBehaviour
{
    public bool hasBattery, batteryWasFavourited;
    public string batteryType = "";
    public float maxCharge, drainPerSecond;

    public float GetCharge() => hasBattery && TryGetComponent(out Item item) ? item.condition * maxCharge : 0f;

    public void LoadBattery(Item battery)
    {
        if (hasBattery || !battery || !TryGetComponent(out Item holder)) return;
        batteryType = battery.id;
        maxCharge = 100f;
        holder.condition = battery.condition;
        batteryWasFavourited = battery.favourited;
        hasBattery = true;
        Destroy(battery.gameObject);
    }

    public void UnloadBattery(bool skipSpawn = false)
    {
        if (!hasBattery || !TryGetComponent(out Item holder)) return;
        if (!skipSpawn)
        {
            GameObject spawned = CustomInstantiate.InstantiateReturn(batteryType, transform.position, Quaternion.identity, holder.condition);
            if (spawned && spawned.TryGetComponent(out Item battery)) battery.favourited = batteryWasFavourited;
        }
        holder.condition = 0f;
        maxCharge = 0f;
        batteryType = "";
        batteryWasFavourited = false;
        hasBattery = false;
    }

    private void Update()
    {
        hasBattery = !string.IsNullOrEmpty(batteryType);
        if (hasBattery && drainPerSecond > 0f && TryGetComponent(out Item item) && maxCharge > 0f)
            item.condition = Mathf.Max(0f, item.condition - drainPerSecond * Time.deltaTime / maxCharge);
    }
}
