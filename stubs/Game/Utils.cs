// Stands in for the game's helpers: spawning by id, timed operations, float ranges and layer numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Utils
{
    // Spawns the prefab registered under id (an item, building or effect).
    public static GameObject Create(string id, Vector2 pos, float rot = 0f)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        return prefab ? UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, 0f, rot)) : null;
    }

    public static GameObject Create(string resourcePath, Transform parent)
    {
        GameObject prefab = Resources.Load<GameObject>(resourcePath);
        return prefab ? UnityEngine.Object.Instantiate(prefab, parent) : null;
    }

    public static T PickRandom<T>(T[] items) => items[UnityEngine.Random.Range(0, items.Length)];
}

public static class CustomInstantiate
{
    public static GameObject InstantiateReturn(string id, Vector3 pos, Quaternion rot, float? condition = null)
    {
        GameObject go = Utils.Create(id, pos, rot.eulerAngles.z);
        if (go && condition.HasValue && go.TryGetComponent(out Item item)) item.condition = condition.Value;
        return go;
    }
}

// Runs named operations that tick once a second; asking again for a running id adds to its time.
public class CoUtils : MonoBehaviour
{
    private class Op { public Action tick; public float remaining, untilTick = 1f; }
    private static CoUtils _instance;
    private readonly Dictionary<string, Op> ops = new Dictionary<string, Op>();

    public static CoUtils instance
    {
        get
        {
            if (_instance) return _instance;
            var go = new GameObject("CoUtils");
            DontDestroyOnLoad(go);
            return _instance = go.AddComponent<CoUtils>();
        }
    }

    public void DoTimedOp(string id, Action tick, float seconds)
    {
        if (ops.TryGetValue(id, out Op op)) { op.tick = tick; op.remaining += seconds; }
        else ops[id] = new Op { tick = tick, remaining = seconds };
    }

    private void Update()
    {
        foreach (KeyValuePair<string, Op> kv in ops.ToList())
        {
            Op op = kv.Value;
            for (op.untilTick -= Time.deltaTime; op.untilTick <= 0f && op.remaining > 0f; op.untilTick += 1f)
            {
                op.remaining -= 1f;
                op.tick();
            }
            if (op.remaining <= 0f) ops.Remove(kv.Key);
        }
    }
}

[Serializable]
public struct RangeF
{
    public float min, max;
    public RangeF(float min, float max) { this.min = min; this.max = max; }
    public static RangeF operator *(RangeF r, float f) => new RangeF(r.min * f, r.max * f);
}

public static class Layers
{
    public const int structure = 11;
}
