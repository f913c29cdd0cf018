/*
 * Queues local progress and the local body's stat changes, then sends them through CUCoreLib's
 * MultiplayerApi in throttled batches. ShareAssimilation adds to a pending amount that Flush
 * broadcasts at most every half second. OnAssimilation, registered once by Register, receives that
 * amount and applies it divided by the player count. ReportBodyDelta and ReportLimbDelta sum
 * deltas per field, the limb ones keyed by limb index. Flush passes these to MultiplayerApi.Apply
 * at most every quarter second and then clears them, so queued values leave only when Flush is
 * called. PlayerCount reads a player registry found by reflection and caches the result for one
 * second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CUCoreLib.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace NewDescents
{
    // Multiplayer compatibility via CUCoreLib's MultiplayerApi.  Progress stays
    // on the owning body's machine; only shared progress amounts and the local
    // body's deltas travel over the network.
    internal static class MultiplayerCompat
    {
        internal const string AssimilationChannel = "net.valnora.newdescents.assimilation";
        private const float AssimilationFlushSeconds = 0.5f;
        private const float DamageFlushSeconds = 0.25f;

        /// <summary>
        /// Starting at -100 lets the first Flush after startup pass the interval check, since
        /// Time.time minus -100 is well over 0.5.
        /// </summary>
        private static float assimilationFlush = -100f;
        private static readonly Dictionary<string, float> PendingBody = new();
        /// <summary>
        /// Limbs are keyed by their index in body.limbs rather than by reference, so Flush looks
        /// each limb up again on the current local body.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, float>> PendingLimb = new();
        private static float damageFlush = -100f;
        private static int cachedPlayerCount = 1;
        private static float playerCountTime = -100f;
        private static bool registered;
        private static float pendingAssimilation;
        private static FieldInfo netBodyInstances;
        private static PropertyInfo netBodyIsPlayer;

        internal static Body LocalBody =>
            PlayerCamera.main != null ? PlayerCamera.main.body : null;

        internal static bool IsOwner(Body body)
        {
            if (body == null) return false;
            // Outside a session every non-null body counts as owned, so single-player paths behave
            // as before.
            if (!MultiplayerApi.IsRunning) return true;
            return body == LocalBody;
        }

        private static bool ReportsToHost =>
            MultiplayerApi.IsRunning && MultiplayerApi.IsClient && !MultiplayerApi.IsServer;

        internal static void Register()
        {
            // Stops the handler from being registered a second time.
            if (registered) return;
            registered = true;
            MultiplayerApi.RegisterHandler(AssimilationChannel, OnAssimilation);
        }

        internal static void ShareAssimilation(float amount)
        {
            if (amount <= 0f) return;
            pendingAssimilation += amount;
        }

        // A peer shared progress; each machine applies its share divided by
        // the connected player count.
        private static void OnAssimilation(JToken payload)
        {
            // A missing payload or amount field yields 0, which the next check drops.
            float amount = payload?["amount"]?.Value<float?>() ?? 0f;
            if (amount <= 0f) return;
            // For example, 3 shared while 3 players are counted applies 1 on each machine.
            VisceraeAssimilation.ApplySharedProgress(amount / PlayerCount());
        }

        // Queue the change to apply to the local body; sent to the host on flush.
        internal static void ReportBodyDelta(Body body, string field, float delta)
        {
            if (!ReportsToHost || body == null || body != LocalBody || delta == 0f) return;
            // Deltas to the same field add up, so -5 then -3 queue -8 and go out as one Apply.
            PendingBody[field] = Get(PendingBody, field) + delta;
        }

        internal static void ReportLimbDelta(Limb limb, string field, float delta)
        {
            // Only the limbs of a joined client's own body are queued, as in ReportBodyDelta.
            if (!ReportsToHost || limb == null || limb.body != LocalBody || delta == 0f) return;
            // IndexOf returns -1 when the limb is not in its body's array, and such limbs are
            // skipped.
            int index = limb.body != null && limb.body.limbs != null
                ? Array.IndexOf(limb.body.limbs, limb)
                : -1;
            if (index < 0) return;
            if (!PendingLimb.TryGetValue(index, out Dictionary<string, float> fields))
            {
                fields = new Dictionary<string, float>();
                PendingLimb[index] = fields;
            }
            fields[field] = Get(fields, field) + delta;
        }

        private static float Get(Dictionary<string, float> map, string key) =>
            map.TryGetValue(key, out float value) ? value : 0f;

        // Called from the per-frame ticker; cheap when nothing is queued.
        internal static void Flush()
        {
            if (!MultiplayerApi.IsRunning) return;

            // Progress share — broadcast to every machine.  Nothing here writes
            // a peer's body.
            if (pendingAssimilation > 0f && Time.time - assimilationFlush >= AssimilationFlushSeconds)
            {
                // The pending amount is zeroed before broadcasting so that later shares start a
                // new batch.
                float amount = pendingAssimilation;
                pendingAssimilation = 0f;
                assimilationFlush = Time.time;
                MultiplayerApi.BroadcastEverywhere(
                    AssimilationChannel,
                    new JObject { ["amount"] = amount },
                    true);
            }

            // Only a client that is not also the server sends deltas, and only these machines fill
            // the queues.
            if (!ReportsToHost || Time.time - damageFlush < DamageFlushSeconds) return;
            Body body = LocalBody;
            // With no local body, the queues and the timer are left as they are, and they are sent
            // on a later flush once a body exists.
            if (body == null) return;
            damageFlush = Time.time;

            foreach (KeyValuePair<string, float> pair in PendingBody)
                MultiplayerApi.Apply(body, pair.Key, pair.Value);
            PendingBody.Clear();

            if (body.limbs != null)
            {
                foreach (KeyValuePair<int, Dictionary<string, float>> limbEntry in PendingLimb)
                {
                    // Indexes queued against a limbs array that has since shrunk are skipped.
                    if (limbEntry.Key < 0 || limbEntry.Key >= body.limbs.Length) continue;
                    Limb limb = body.limbs[limbEntry.Key];
                    if (limb == null) continue;
                    foreach (KeyValuePair<string, float> field in limbEntry.Value)
                        MultiplayerApi.Apply(limb, field.Key, field.Value);
                }
            }
            // This runs even when body.limbs is null, so limb deltas queued in that case are
            // discarded.
            PendingLimb.Clear();
        }

        // Connected player count, cached for a second; outside a session this
        // stays 1.
        internal static int PlayerCount()
        {
            if (!MultiplayerApi.IsRunning) return 1;
            if (Time.time - playerCountTime < 1f) return cachedPlayerCount;
            playerCountTime = Time.time;
            int count = CountPlayers();
            // CountPlayers can return 0 when no instance reports is_player. Clamping the count to
            // 1 keeps the division in OnAssimilation from dividing by zero.
            cachedPlayerCount = count < 1 ? 1 : count;
            return cachedPlayerCount;
        }

        private static int CountPlayers()
        {
            if (!TryResolveNetBody() ||
                netBodyInstances.GetValue(null) is not System.Collections.IList all)
                return 1;

            var count = 0;
            foreach (object body in all)
            {
                if (body == null) continue;
                try
                {
                    // If the property getter throws, that entry is skipped and not counted.
                    if (netBodyIsPlayer.GetValue(body) is bool isPlayer && isPlayer) count++;
                }
                catch (Exception)
                {
                }
            }

            return count;
        }

        private static bool TryResolveNetBody()
        {
            // Both members are cached once found. A failed lookup is retried on the next call,
            // which PlayerCount limits to once a second.
            if (netBodyInstances != null && netBodyIsPlayer != null) return true;
            // The registry type is a KROK.MP class, not a CUCoreLib one.
            Type type = MultiplayerApi.ResolveKrokMpType("NetBody");
            if (type == null) return false;
            netBodyInstances = MultiplayerApi.FindKrokMpMember(type, "all_instances") as FieldInfo;
            netBodyIsPlayer = MultiplayerApi.FindKrokMpMember(type, "is_player") as PropertyInfo;
            return netBodyInstances != null && netBodyIsPlayer != null;
        }
    }
}
