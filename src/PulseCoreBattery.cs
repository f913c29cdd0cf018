/*
 * Pulse Core batteries are handled by Harmony patches that take over loading, unloading and
 * per-frame checks on battery slots, plus a decay hook for loose activated cores. A weak table
 * keyed by the holder item keeps a charge snapshot taken on load and refreshed every half second.
 * When a later reading climbs above that snapshot, an explosion fires and the battery is unloaded
 * without spawning. When the charge runs out, the holder is blown up and destroyed. Unloading
 * writes the snapshot back into the spawned battery's custom data, and the next load reads it
 * again.
 */
using System.Runtime.CompilerServices;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace NewDescents
{
    // Pulse Core batteries keep their best charge in the item's save data. A loaded battery that
    // gains charge beyond its recorded best explodes, and one that drains empty destroys its holder.
    internal static class PulseCoreBattery
    {
        /// <summary>
        /// Per-holder charge snapshot. Recorded stays false for state created lazily in Update, so
        /// the first half-second of readings cannot trigger an overcharge.
        /// </summary>
        private sealed class SlottedCharge
        {
            public float HighestCharge;
            public float NextRecordTime;
            public bool Recorded;
        }

        private const string ItemId = "pulsecore";
        private const string ActivatedItemId = "activatedpulsecore";
        /// <summary>
        /// Keys are holder items, not batteries, so an entry goes away with the holder and never
        /// keeps it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Item, SlottedCharge> Slotted = new();

        /// <summary>
        /// Overcharge buildup of a loose activated core, together with whether it has been read
        /// from save data and when it is next written back.
        /// </summary>
        private sealed class OverchargeState
        {
            public float Overcharge;
            public bool Loaded;
            public float NextSaveTime;
        }

        private static readonly ConditionalWeakTable<Item, OverchargeState> OverchargeStates = new();
        private const float MaxCharge = 200f;
        private const string HighestChargeKey = "highestcharge";
        private const string OverchargeKey = "overcharge";
        private const float RecordInterval = 0.5f;
        private const float OverchargeMargin = 0.1f;
        private const float OverchargeExplosionThreshold = 2.5f;

        private static bool IsPulseCore(string id) => id == ItemId || id == ActivatedItemId;

        [HarmonyPatch(typeof(BatteryItem), nameof(BatteryItem.LoadBattery))]
        private static class LoadPatch
        {
            /// <summary>
            /// Returning true lets the game's own LoadBattery run. That happens for anything other
            /// than a Pulse Core battery, or when the slot is already full.
            /// </summary>
            private static bool Prefix(BatteryItem __instance, Item battery)
            {
                if (__instance == null || battery == null || !IsPulseCore(battery.id) ||
                    battery.Stats == null || !battery.Stats.HasTag("battery") || __instance.hasBattery) return true;
                var holder = __instance.GetComponent<Item>();
                if (holder == null) return true;

                Sound.Play("batteryinsert", __instance.transform.position, false, true);
                __instance.batteryType = battery.id;
                __instance.maxCharge = MaxCharge;
                // Charge seems to be carried as the holder's condition scaled by maxCharge, so a
                // battery at condition 0.75 loads as 150 of 200.
                holder.condition = battery.condition;
                __instance.batteryWasFavourited = battery.favourited;

                // ConditionalWeakTable.Add throws on an existing key, so any stale entry from an
                // earlier battery is removed first.
                Slotted.Remove(holder);
                Slotted.Add(holder, new SlottedCharge
                {
                    HighestCharge = Mathf.Max(
                        battery.condition * MaxCharge,
                        ItemRegistry.GetCustomData(battery, HighestChargeKey, 0f)),
                    NextRecordTime = Time.time + RecordInterval,
                    Recorded = true
                });

                // The battery's data now lives on the holder and in Slotted, so the loose item is
                // destroyed and the original method is skipped.
                Object.Destroy(battery.gameObject);
                return false;
            }
        }

        [HarmonyPatch(typeof(BatteryItem), nameof(BatteryItem.UnloadBattery))]
        private static class UnloadPatch
        {
            /// <summary>
            /// Overcharge calls this with skipSpawn true, so the battery is simply removed with no
            /// item left behind.
            /// </summary>
            private static bool Prefix(BatteryItem __instance, bool skipSpawn = false)
            {
                if (__instance == null || !IsPulseCore(__instance.batteryType)) return true;

                var holder = __instance.GetComponent<Item>();
                SlottedCharge state = null;
                if (holder != null) Slotted.TryGetValue(holder, out state);

                if (!skipSpawn)
                {
                    // The spawned battery gets the holder's current condition, which carries the
                    // remaining charge back to the loose item.
                    GameObject spawned = CustomInstantiate.InstantiateReturn(
                        __instance.batteryType, __instance.transform.position, Quaternion.identity,
                        holder?.condition);
                    var item = spawned != null ? spawned.GetComponent<Item>() : null;
                    if (item == null) return false;

                    Sound.Play("batteryinsert", __instance.transform.position, false, true);
                    item.favourited = __instance.batteryWasFavourited;
                    // Saving the snapshot here is what LoadPatch reads back the next time this
                    // battery is inserted.
                    if (state != null)
                        ItemRegistry.SetCustomData(item, HighestChargeKey, state.HighestCharge);

                    if (PlayerCamera.main != null && PlayerCamera.main.body != null)
                        PlayerCamera.main.body.AutoPickUpItem(item);
                }

                // Clearing the entry means a later battery in this holder starts with fresh state.
                if (holder != null) Slotted.Remove(holder);
                __instance.batteryWasFavourited = false;
                if (holder != null) holder.condition = 0f;
                __instance.maxCharge = 0f;
                __instance.batteryType = string.Empty;

                return false;
            }
        }

        [HarmonyPatch(typeof(BatteryItem), "Update")]
        private static class UpdatePatch
        {
            /// <summary>
            /// Runs after the game's own Update. Clients in a multiplayer session skip it, so only
            /// the server or a single-player game acts.
            /// </summary>
            private static void Postfix(BatteryItem __instance)
            {
                if (__instance == null || !IsPulseCore(__instance.batteryType)) return;
                if (MultiplayerApi.IsRunning && !MultiplayerApi.IsServer) return;

                var holder = __instance.GetComponent<Item>();
                if (holder == null) return;

                float charge = Mathf.Max(0f, __instance.GetCharge());
                // A holder with no entry, for example after a reload, only gets a baseline from
                // its current charge, with Recorded left false.
                if (!Slotted.TryGetValue(holder, out var state))
                {
                    Slotted.Add(holder, new SlottedCharge
                    {
                        HighestCharge = charge,
                        NextRecordTime = Time.time + RecordInterval
                    });
                    return;
                }

                // The margin absorbs small fluctuations: with a snapshot of 150, a reading of
                // 150.05 passes but 150.2 triggers the explosion.
                bool overchargeWarning = state.Recorded && charge > state.HighestCharge + OverchargeMargin;
                if (overchargeWarning)
                    Overcharge(__instance.transform.position, __instance);
                else if (charge <= 0f && state.HighestCharge > 0f)
                    Deplete(holder);
                else if (Time.time >= state.NextRecordTime)
                {
                    // The snapshot is overwritten with the current reading even when it is lower,
                    // so it follows the charge down as it drains.
                    state.HighestCharge = charge;
                    state.NextRecordTime = Time.time + RecordInterval;
                    state.Recorded = true;
                }
            }
        }

        // Only the activated variant builds overcharge from decay.
        [HarmonyPatch(typeof(Item), nameof(Item.HandleDecay))]
        private static class ActivatedPulseCoreOverchargePatch
        {
            /// <summary>
            /// Runs after the game's HandleDecay, once per decay tick of the item.
            /// </summary>
            private static void Postfix(Item __instance)
            {
                if (__instance == null || __instance.id != ActivatedItemId) return;
                // Only the server tracks overcharge and triggers the explosion.
                if (MultiplayerApi.IsRunning && !MultiplayerApi.IsServer) return;
                // Only once the battery has built full charge.
                if (__instance.condition < 0.999f) return;
                float rotSpeed = __instance.Stats?.rotSpeed ?? 0f;
                // Only a negative rot speed, which is decay working backwards, adds overcharge.
                if (rotSpeed >= 0f) return;

                if (!OverchargeStates.TryGetValue(__instance, out var state))
                {
                    state = new OverchargeState();
                    OverchargeStates.Add(__instance, state);
                }
                // Saved progress is read once per in-memory state, so buildup survives saving and
                // reloading.
                if (!state.Loaded)
                {
                    state.Overcharge = ItemRegistry.GetCustomData(__instance, OverchargeKey, 0f);
                    state.Loaded = true;
                }

                // For example, rotSpeed -0.5, multiplier 1 and a dry core add 0.005 per second of
                // game time, reaching 2.5 after about 500 seconds, or about 83 seconds when wet.
                float added = Mathf.Abs(rotSpeed) * __instance.decayMultiplier
                              * (__instance.isWet ? 6f : 1f) * Time.deltaTime * 0.01f;
                state.Overcharge += added;
                if (state.Overcharge >= OverchargeExplosionThreshold)
                {
                    // Forget the in-memory state before destruction; Destroy is deferred.
                    OverchargeStates.Remove(__instance);
                    Deplete(__instance);
                    return;
                }

                // Custom data is written at most once a second rather than every frame.
                if (Time.time >= state.NextSaveTime)
                {
                    ItemRegistry.SetCustomData(__instance, OverchargeKey, state.Overcharge);
                    state.NextSaveTime = Time.time + 1f;
                }
            }
        }

        /// <summary>
        /// A large blast at the battery's position, followed by removal of the battery from its
        /// slot without dropping an item.
        /// </summary>
        private static void Overcharge(Vector2 position, BatteryItem battery)
        {
            WorldGeneration.CreateExplosion(new ExplosionParams
            {
                position = position,
                muscleDamage = new RangeF(0f, 48f),
                skinDamage = new RangeF(0f, 60f),
                skinDamageChance = 0.16f,
                boneBreakChance = 0.048f,
                dislocationChance = 0.108f,
                disfigureChance = 0.12f,
                bleedChance = 0.12f,
                bleedAmount = new RangeF(3.2f, 24f),
                structuralDamage = 400f,
                range = 9.6f,
                velocity = 48f,
                shrapnelChance = 0.32f
            });

            battery.UnloadBattery(true);
        }

        /// <summary>
        /// A smaller blast, then destruction of the whole host item, whether that is the holder or
        /// the loose activated core.
        /// </summary>
        private static void Deplete(Item hostItem)
        {
            WorldGeneration.CreateExplosion(new ExplosionParams
            {
                position = hostItem.transform.position,
                bleedAmount = new RangeF(0f, 2f),
                shrapnelChance = 0f,
                skinDamage = new RangeF(7f, 10f),
                muscleDamage = new RangeF(8f, 10f),
                range = 3f,
                disfigureChance = 0f,
                boneBreakChance = 0f,
                dislocationChance = 0f,
                velocity = 30f,
                bleedChance = 0.1f,
                skinDamageChance = 0.5f,
                structuralDamage = 200f
            });
            Object.Destroy(hostItem.gameObject);
        }
    }
}
