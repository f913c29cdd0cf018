// A small replacement of CUCoreLib: its multiplayer API, alone or in a session the host's part starts (what it sends
// lands in an outbox, as no other machine is reached), and hot reload.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace CUCoreLib.Networking
{
    public static class MultiplayerApi
    {
        const string KrokMpGuid = "CasualtiesMP";
        static readonly Dictionary<string, Action<JToken>> handlers = new Dictionary<string, Action<JToken>>();
        static readonly Dictionary<string, Action<JToken>> clientHandlers = new Dictionary<string, Action<JToken>>();
        static readonly Dictionary<string, (Func<JObject> capture, Action<JObject> apply)> syncModules = new Dictionary<string, (Func<JObject>, Action<JObject>)>();

        // The session the host's part started: as host (true) or as a client (false). With none, single player, this
        // machine is its own server, host and client; a host is a client of its own server too.
        static bool? asHost;
        static readonly List<(string Key, JToken Payload)> Outbox = new List<(string, JToken)>();

        public static bool IsRunning => asHost.HasValue;
        public static bool IsHost => asHost != false;
        public static bool IsServer => asHost != false;
        public static bool IsClient => true;

        // Starts a session as host or as client, or ends it (null); returns its outbox, empty.
        public static List<(string Key, JToken Payload)> Session(bool? host)
        {
            asHost = host;
            Outbox.Clear();
            return Outbox;
        }

        public static void RegisterHandler(string channel, Action<JToken> handler) => handlers[channel] = handler;
        public static void RegisterClientHandler(string key, Action<JToken> handler) => clientHandlers[key] = handler;
        public static void RegisterSyncModule(string key, Func<JObject> capture, Action<JObject> apply) => syncModules[key] = (capture, apply);

        // To the peers: in a session into the outbox; alone it goes nowhere.
        public static void Broadcast(string key, JToken payload, bool includeSelf, bool reliable)
        {
            if (IsRunning) Outbox.Add((key, payload));
            if (includeSelf) Receive(key, payload);
        }

        // To every machine, this one included.
        public static void BroadcastEverywhere(string channel, JObject payload, bool reliable) => Broadcast(channel, payload, true, reliable);

        // Delivers a message as a peer's arrival would.
        public static void Receive(string channel, JToken payload)
        {
            if (handlers.TryGetValue(channel, out var h)) h(payload);
            if (clientHandlers.TryGetValue(channel, out var c)) c(payload);
        }

        // What a joining peer would get for a sync module, applied to the given module.
        public static JObject Sync(string key)
        {
            if (!syncModules.TryGetValue(key, out var m)) return null;
            JObject state = m.capture();
            m.apply(state);
            return state;
        }

        // The host applies changes itself; a client sends them to the host as "apply" (the body or limb by name).
        public static void Apply(Body body, string field, float delta) => Add(body, field, delta);
        public static void Apply(Limb limb, string field, float delta) => Add(limb, field, delta);

        static void Add(UnityEngine.Component target, string field, float delta)
        {
            FieldInfo f = target == null ? null : AccessTools.Field(target.GetType(), field);
            if (f == null || f.FieldType != typeof(float)) return;
            if (IsServer) f.SetValue(target, (float)f.GetValue(target) + delta);
            else Outbox.Add(("apply", new JObject { ["target"] = target.name, ["field"] = field, ["delta"] = delta }));
        }

        public static Type ResolveKrokMpType(string name)
        {
            if (!Chainloader.PluginInfos.TryGetValue(KrokMpGuid, out var info) || info.Instance == null) return null;
            Assembly asm = info.Instance.GetType().Assembly;
            return asm.GetType(name) ?? asm.GetTypes().FirstOrDefault(t => t.Name == name);
        }

        public static MemberInfo FindKrokMpMember(Type type, string name) =>
            type?.GetMember(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).FirstOrDefault();
    }
}

namespace CUCoreLib.ContentReload
{
    public static class ContentReloadManager
    {
        static readonly HashSet<string> hotReload = new HashSet<string>(), autoRefresh = new HashSet<string>();

        public static void EnableHotReload(string guid) => hotReload.Add(guid);

        // Returns whether the mod is registered for hot reload.
        public static bool ConfigureAutoHotRefresh(string guid, bool enabled, out bool wasEnabled)
        {
            wasEnabled = autoRefresh.Contains(guid);
            if (enabled) autoRefresh.Add(guid);
            else autoRefresh.Remove(guid);
            return hotReload.Contains(guid);
        }
    }
}
