// Stand-in for the game's liquids: the world's liquid type per cell (FluidManager, drawn as one particle per cell
// near the camera), and the drinkable/injectable liquid registry used by containers.
using System.Collections.Generic;
using UnityEngine;

public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    // Bytes 1..VanillaLiquidCount are the game's own liquids (one particle prefab each); later bytes are added ones.
    public const int VanillaLiquidCount = 5;
    // Liquid type per cell, 0 = none; byte b is drawn by liquidParticles[b - 1].
    public byte[,] fluid;
    public List<GameObject> LiquidParticlePrefabs = new List<GameObject>();
    private List<ParticleSystem> liquidParticles = new List<ParticleSystem>();
    const int RenderReach = 48;

    void Awake() { main = this; }

    void Start()
    {
        liquidParticles.Clear();
        foreach (GameObject prefab in LiquidParticlePrefabs)
        {
            GameObject copy = Instantiate(prefab, transform);
            ParticleSystem system = copy.GetComponent<ParticleSystem>();
            system.Play();
            liquidParticles.Add(system);
        }
    }

    void Update() => RenderFluids();

    bool Sized()
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return fluid != null;
        if (fluid == null || fluid.GetLength(0) != world.width || fluid.GetLength(1) != world.height)
            fluid = new byte[world.width, world.height];
        return true;
    }

    public void Clear()
    {
        if (Sized()) System.Array.Clear(fluid, 0, fluid.Length);
    }

    bool Inside(int x, int y) => Sized() && x >= 0 && y >= 0 && x < fluid.GetLength(0) && y < fluid.GetLength(1);

    public byte GetLiquid(int x, int y) => Inside(x, y) ? fluid[x, y] : (byte)0;

    public void SetLiquid(int x, int y, byte liquid)
    {
        if (Inside(x, y)) fluid[x, y] = liquid;
    }

    // Fills up to `amount` open, dry cells from `start`, lowest rows first, like liquid settling into a basin.
    public void StartFill(Vector2Int start, byte liquid, int amount)
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null || !Inside(start.x, start.y)) return;
        var seen = new HashSet<Vector2Int> { start };
        var open = new List<Vector2Int> { start };
        while (amount > 0 && open.Count > 0)
        {
            int lowest = 0;
            for (int i = 1; i < open.Count; i++) if (open[i].y < open[lowest].y) lowest = i;
            Vector2Int cell = open[lowest];
            open.RemoveAt(lowest);
            if (!Inside(cell.x, cell.y) || world.GetBlock(cell) != 0 || fluid[cell.x, cell.y] != 0) continue;
            fluid[cell.x, cell.y] = liquid;
            amount--;
            foreach (Vector2Int next in new[] { cell + Vector2Int.down, cell + Vector2Int.left, cell + Vector2Int.right, cell + Vector2Int.up })
                if (seen.Add(next)) open.Add(next);
        }
    }

    // One unit particle per liquid cell around the camera, in the system of its liquid type.
    void RenderFluids()
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null || !Sized() || liquidParticles.Count == 0) return;
        Vector3 eye = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        Vector2Int c = world.WorldToBlockPos(eye);
        var cells = new List<ParticleSystem.Particle>[liquidParticles.Count];
        for (int i = 0; i < cells.Length; i++) cells[i] = new List<ParticleSystem.Particle>();
        for (int x = c.x - RenderReach; x <= c.x + RenderReach; x++)
            for (int y = c.y - RenderReach; y <= c.y + RenderReach; y++)
            {
                int liquid = GetLiquid(x, y);
                if (liquid == 0 || liquid > cells.Length) continue;
                cells[liquid - 1].Add(new ParticleSystem.Particle
                {
                    position = world.BlockToWorldPos(new Vector2Int(x, y)),
                    startSize3D = Vector3.one
                });
            }
        for (int i = 0; i < cells.Length; i++)
            if (liquidParticles[i] != null) liquidParticles[i].SetParticles(cells[i].ToArray(), cells[i].Count);
    }
}

public class LiquidType
{
    public delegate void OnDrink(float amount, Body body);
    public delegate void OnHealthUse(float amount, Limb limb);
    public string id, name, description;
    public Color color = Color.white;
    public float valuePerLiter, injectionSickness;
    public bool unobtainable, healthUsable, injectable;
    public OnDrink onDrink;
    public OnHealthUse onHealthUse, onInject;
}

[System.Serializable]
public class LiquidStack
{
    public string liquidId;
    public float amount;
    public LiquidStack(string liquidId, float amount) { this.liquidId = liquidId; this.amount = amount; }
}

public static class Liquids
{
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>
    {
        ["water"] = new LiquidType { id = "water", color = new Color(0.3f, 0.5f, 1f), onDrink = (ml, body) => body.thirst += ml * 0.1f },
        ["redblood"] = new LiquidType
        {
            id = "redblood", color = new Color(0.6f, 0f, 0f),
            onDrink = (ml, body) => { body.thirst += ml * 0.02f; body.sicknessAmount += ml * 0.05f; },
            onInject = (ml, limb) => limb.body.bloodVolume += ml * 0.02f
        },
        ["saline"] = new LiquidType { id = "saline", color = new Color(0.9f, 0.9f, 1f), onInject = (ml, limb) => limb.body.bloodVolume += ml * 0.01f },
        ["biochem"] = new LiquidType { id = "biochem", color = new Color(0.6f, 0.9f, 0.2f), onDrink = (ml, body) => body.sicknessAmount += ml * 0.1f },
        ["sap"] = new LiquidType { id = "sap", color = new Color(0.8f, 0.6f, 0.2f), onDrink = (ml, body) => body.hunger += ml * 0.02f },
    };
}
