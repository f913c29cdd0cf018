// A small replacement of CUCoreLib: save providers and the run data it keeps inside the game's save.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Saving
{
    public interface ICustomSaveProvider
    {
        int GetVersion();
        JToken Capture();
        void Restore(JToken payload, int version, SaveRestoreContext context);
    }

    public class SaveRestoreContext
    {
        public WorldGeneration World;
    }

    // One line "cucorelib=<json>" in the game's save holds the providers, the player's saved statuses and
    // the [Saveable] components of its limbs and items.
    public static class SaveCoordinator
    {
        const string Prefix = "cucorelib=";
        static Dictionary<string, Type> statusTypes;

        public static JObject Capture()
        {
            var root = new JObject { ["global"] = CaptureProviders(SaveRegistry.Providers), ["world"] = CaptureProviders(SaveRegistry.WorldProviders) };
            Body body = Player();
            if (!body) return root;
            var statuses = new JObject();
            foreach (var pair in BodyStatuses.Of(body).Statuses)
            {
                var options = pair.Key.GetCustomAttribute<StatusOptionsAttribute>();
                if (options != null && options.SaveEnabled) statuses[options.Key ?? pair.Key.FullName] = Fields(pair.Value);
            }
            root["statuses"] = statuses;
            var objects = new JArray();
            foreach (var (path, go) in SavedObjects(body))
                foreach (Component c in go.GetComponents<Component>())
                    if (c && c.GetType().IsDefined(typeof(SaveableAttribute), true))
                        objects.Add(new JObject { ["path"] = path, ["type"] = c.GetType().AssemblyQualifiedName, ["data"] = Fields(c) });
            root["objects"] = objects;
            return root;
        }

        public static void Restore(JObject root, WorldGeneration world)
        {
            var context = new SaveRestoreContext { World = world };
            RestoreProviders(root["global"] as JObject, SaveRegistry.Providers, context);
            Body body = Player();
            if (body && root["statuses"] is JObject statuses)
                foreach (var pair in statuses)
                    if (StatusType(pair.Key) is Type type) Fill(StatusExtensions.Get(body, type), pair.Value as JObject);
            if (body && root["objects"] is JArray objects)
            {
                var targets = SavedObjects(body).ToDictionary(t => t.path, t => t.go);
                foreach (JObject entry in objects.OfType<JObject>())
                {
                    Type type = Type.GetType((string)entry["type"] ?? "");
                    if (type == null || !targets.TryGetValue((string)entry["path"] ?? "", out GameObject go)) continue;
                    Fill(go.GetComponent(type) ?? go.AddComponent(type), entry["data"] as JObject);
                }
            }
            ApplyWorldProviders(root["world"] as JObject, context);
        }

        // The per-world part of the save; a patch may veto it (e.g. when the save was made on leaving the world).
        public static void ApplyWorldProviders(JObject data, SaveRestoreContext context) =>
            RestoreProviders(data, SaveRegistry.WorldProviders, context);

        internal static void Store()
        {
            string line = Prefix + Capture().ToString(Formatting.None) + "\n";
            if (SaveSystem.savePath != null) System.IO.File.AppendAllText(SaveSystem.savePath, line);
            else SaveMemory.SetValue(null, (string)SaveMemory.GetValue(null) + line);
        }

        internal static void Load()
        {
            string text = SaveSystem.savePath != null
                ? System.IO.File.Exists(SaveSystem.savePath) ? System.IO.File.ReadAllText(SaveSystem.savePath) : null
                : (string)SaveMemory.GetValue(null);
            string line = text?.Split('\n').LastOrDefault(l => l.StartsWith(Prefix));
            if (line != null) Restore(JObject.Parse(line.Substring(Prefix.Length)), WorldGeneration.world);
        }

        static readonly FieldInfo SaveMemory = typeof(SaveSystem).GetField("memory", BindingFlags.NonPublic | BindingFlags.Static);

        static Body Player() => WorldGeneration.world && WorldGeneration.world.body ? WorldGeneration.world.body
            : PlayerCamera.main ? PlayerCamera.main.body : null;

        static IEnumerable<(string path, GameObject go)> SavedObjects(Body body)
        {
            for (int i = 0; i < body.limbs.Length; i++)
                if (body.limbs[i]) yield return ("limb:" + i, body.limbs[i].gameObject);
            int n = 0;
            foreach (Item item in body.GetAllItemsThorough())
                yield return ("item:" + n++ + ":" + item.id, item.gameObject);
        }

        static JObject CaptureProviders(Dictionary<string, ICustomSaveProvider> providers)
        {
            var data = new JObject();
            foreach (var pair in providers)
                data[pair.Key] = new JObject { ["version"] = pair.Value.GetVersion(), ["payload"] = pair.Value.Capture() };
            return data;
        }

        static void RestoreProviders(JObject data, Dictionary<string, ICustomSaveProvider> providers, SaveRestoreContext context)
        {
            if (data == null) return;
            foreach (var pair in data)
            {
                if (!providers.TryGetValue(pair.Key, out var provider)) continue;
                try { provider.Restore(pair.Value["payload"], (int?)pair.Value["version"] ?? 0, context); }
                catch (Exception e) { CUCoreLibPlugin.Log?.LogError($"Save provider {pair.Key} could not restore: {e.Message}"); }
            }
        }

        static Type StatusType(string key)
        {
            if (statusTypes == null)
            {
                statusTypes = new Dictionary<string, Type>();
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types.Where(t => typeof(BodyStatus).IsAssignableFrom(t) && !t.IsAbstract))
                        statusTypes[t.GetCustomAttribute<StatusOptionsAttribute>()?.Key ?? t.FullName] = t;
                }
            }
            return statusTypes.TryGetValue(key, out Type type) ? type : null;
        }

        // The saved fields: [JsonProperty] ones, and every public one unless the type opts in.
        static IEnumerable<FieldInfo> SavedFields(Type type)
        {
            bool optIn = type.GetCustomAttribute<JsonObjectAttribute>()?.MemberSerialization == MemberSerialization.OptIn;
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.IsDefined(typeof(JsonPropertyAttribute)) || (f.IsPublic && !optIn && !f.IsInitOnly)) yield return f;
        }

        static JObject Fields(object o)
        {
            var data = new JObject();
            foreach (FieldInfo f in SavedFields(o.GetType())) data[f.Name] = JToken.FromObject(f.GetValue(o) ?? JValue.CreateNull());
            return data;
        }

        static void Fill(object o, JObject data)
        {
            if (data == null) return;
            foreach (FieldInfo f in SavedFields(o.GetType()))
                if (data.TryGetValue(f.Name, out JToken token)) f.SetValue(o, token.ToObject(f.FieldType));
        }
    }
}
