// Stand-in for the game's localisation tables, buildings (placed entities with health and drops), climbables,
// cave-tick spawners and its build info (the edition: demo or the full game).
using System.Collections.Generic;
using UnityEngine;

namespace InfestedPlanet
{
    public static class BuildInfo
    {
        public static bool demo;
    }
}

public static class Locale
{
    // category ("moodle", "building", "other", ...) -> key -> text
    public static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

    static Locale()
    {
        string[] titles =
        {
            "Gravel lands", "Deeper gravel lands", "Dried desert", "Wasteland", "Overgrown depths", "Frozen chasm",
            "Fungal pools", "Crystalline hollow", "Geothermal vents", "WHERE WE MUST REACH", "CRIMSON ASCENT", "Earth",
        };
        for (int i = 0; i < titles.Length; i++) Set("other", "layertitle" + (i + 1), titles[i]);
        Set("other", "genpreprocess", "Preparing...");
        Set("other", "gencreatingterrain", "Creating terrain...");
        Set("other", "gencreatingbackground", "Creating background...");
        Set("other", "genplacingentities", "Placing entities...");
        Set("moodle", "focused", "Focused");
        Set("moodle", "focuseddsc", "Your mind is sharp.");
    }

    public static void Set(string category, string key, string text)
    {
        if (!tables.TryGetValue(category, out var table)) tables[category] = table = new Dictionary<string, string>();
        table[key] = text;
    }

    // The text, or the key itself when none is registered.
    public static string Get(string category, string key)
        => key != null && tables.TryGetValue(category, out var table) && table.TryGetValue(key, out string text) ? text : key;

    public static string GetMoodle(string key) => Get("moodle", key);
    public static string GetBuilding(string key) => Get("building", key);
    public static string GetOther(string key) => Get("other", key);
}

public class BuildingEntity : MonoBehaviour
{
    public string id, fullName, description, hitSound;
    public float health = 100f;
    public bool animal, requireGround, cantHit, skipDescriptionSet, ignoreBodyOptimize;
    public Vector2Int blockPlacedOn;
    public ItemDrop[] itemsDropOnDestroy = new ItemDrop[0], alwaysDrop = new ItemDrop[0];
    public int guaranteedDropAmount;
    public string[] itemCategoriesToAdd = new string[0];
    private bool destroyed;
    private float lastHealth;

    void Start()
    {
        lastHealth = health;
        if (skipDescriptionSet || string.IsNullOrEmpty(id)) return;
        fullName = Locale.GetBuilding(id);
        description = Locale.GetBuilding(id + "dsc");
    }

    // Health taken by others (attacks lower it directly) breaks the building once it runs out.
    void LateUpdate()
    {
        if (health <= 0f && lastHealth > 0f) Break();
        lastHealth = health;
    }

    public void Damage(float amount)
    {
        if (destroyed || cantHit || amount <= 0f) return;
        health -= amount;
        if (hitSound != null) Sound.Play(hitSound, transform.position);
        if (animal) SendMessage("AnimalHit", amount);
        if (health <= 0f) Break();
    }

    // Falls apart once the block it stands on is gone.
    public void CheckSeating()
    {
        WorldGeneration world = WorldGeneration.world;
        if (this == null || !requireGround || world == null || world.GetBlock(blockPlacedOn) != 0) return;
        Break();
    }

    public void Break()
    {
        if (destroyed) return;
        destroyed = true;
        Vector2 pos = transform.position;
        foreach (ItemDrop drop in alwaysDrop) WorldGeneration.SpawnDrop(drop, pos);
        int dropped = 0;
        foreach (ItemDrop drop in itemsDropOnDestroy)
            if (Random.value < drop.chance) { WorldGeneration.SpawnDrop(drop, pos); dropped++; }
        for (; dropped < guaranteedDropAmount && itemsDropOnDestroy.Length > 0; dropped++)
            WorldGeneration.SpawnDrop(itemsDropOnDestroy[Random.Range(0, itemsDropOnDestroy.Length)], pos);
        foreach (string category in itemCategoriesToAdd)
            if (ItemLootPool.pool.TryGetValue(category, out List<string> ids) && ids.Count > 0)
                Utils.Create(ids[Random.Range(0, ids.Count)], pos, 0f);
        if (animal) SendMessage("AnimalDeath");
        Destroy(gameObject);
    }
}

public class Climbable : MonoBehaviour
{
    public bool autoSet = true;
    public List<Vector2> points = new List<Vector2>();
    public float downwardsVelocity;

    // With autoSet, the climbable line runs up the middle of its collider.
    void Start()
    {
        if (!autoSet || points.Count > 0) return;
        Collider2D col = GetComponent<Collider2D>();
        Bounds b = col != null ? col.bounds : new Bounds(transform.position, Vector3.one);
        points.Add(new Vector2(b.center.x, b.min.y));
        points.Add(new Vector2(b.center.x, b.center.y + b.extents.y));
    }
}

public class CaveTickSpawner : MonoBehaviour
{
    public int amount = 3;
    public float radius = 2f;
    private bool spent;

    // The player's body entering the trigger releases the ticks once.
    void OnTriggerEnter2D(Collider2D other)
    {
        Body body = other != null ? other.GetComponentInParent<Body>() : null;
        if (spent || body == null || PlayerCamera.main == null || body != PlayerCamera.main.body) return;
        spent = true;
        GameObject tick = Resources.Load<GameObject>("cavetick");
        if (tick != null)
            for (int i = 0; i < amount; i++)
                Instantiate(tick, (Vector2)transform.position + Random.insideUnitCircle * radius, Quaternion.identity);
        Destroy(gameObject);
    }
}
