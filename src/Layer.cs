/*
 * Gives two custom layers, Toxic Caverns and Viscerae, character dialogue, and stores and syncs
 * the layer route that LayerRouting tracks. LayerDialogue registers its locale lines, speaks a
 * random arrival line when a layer loads, and speaks a departure line when the save panel appears,
 * subject to a cooldown. LayerRoutePersistence turns the current and previous locations, policy
 * and preset into a versioned JObject. It stores that object through a global save provider and
 * broadcasts it from the host to clients, checking it before LayerRouting.Restore accepts it.
 * Harmony patches on saving, SaveAndExit, ContinueRun and TryLoadGame send the descent save
 * through SaveDestination and write the pending depth into the save. They also swap the
 * achievement depth arithmetic and reset the per-load flags around each load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace NewDescents {
    internal static class LayerDialogue {
        private const string DustMaskId = "dustmask";
        private const string ToxicArrivalMaskKey = "toxicentermask";
        private const string ToxicArrivalMaskLine = "Good thing I have a dust mask for this.";

        /// <summary>
        /// Each entry pairs a locale key with its English line; RegisterPool registers both under
        /// "other", and Say hands both to LocaleRegistry.Get.
        /// </summary>
        private static readonly (string key, string line)[] ToxicArrival = {
            ("toxicenter1", "Wow, this is incredibly green."),
            ("toxicenter2", "Are those toxic fumes in the air?"),
            ("toxicenter3", "Urgh... ticks...")
        };

        private static readonly (string key, string line)[] ToxicDeparture = {
            ("toxicexit1", "I never want to see a cave tick again."),
            ("toxicexit2", "My fur's all singed now..."),
            ("toxicexit3", "My sense of smell is all fuzzy now"),
            ("toxicexit4", "Finally free of this place..."),
            ("toxicexit5", "What awaits me next?")
        };

        private static readonly (string key, string line)[] VisceraeArrival = {
            ("visceraeenter1", "This layer smells AWFUL."),
            ("visceraeenter2", "Great, I'm now in some living thing."),
            ("visceraeenter3", "Hopefully this place doesn't find me tasty..."),
            ("visceraeenter4", "This place is innerving."),
            ("visceraeenter5", "This blood looks unnatural..."),
            ("visceraeenter6", "I want to throw up...")
        };

        private static readonly (string key, string line)[] VisceraeDeparture = {
            ("visceraeexit1", "Still unnerving."),
            ("visceraeexit2", "My mind's still so fuzzy..."),
            ("visceraeexit3", "Get me out of this place"),
            ("visceraeexit4", "Need.. to.. leave."),
            ("visceraeexit5", "Not today, living biome.")
        };

        /// <summary>
        /// Detects the moment the save panel appears, so a departure line plays at most once per
        /// appearance; it clears whenever the panel is hidden.
        /// </summary>
        private static bool promptSeen;
        /// <summary>
        /// Starts at negative infinity so the first cooldown check passes: Time.time minus negative
        /// infinity is positive infinity, never below 60.
        /// </summary>
        private static float lastDepartureTime = float.NegativeInfinity;
        private const float DepartureCooldownSeconds = 60f;

        internal static void RegisterLocale() {
            LocaleRegistry.Register("other", "customlayertitle6", "Toxic Caverns");
            LocaleRegistry.Register("other", "customlayertitle7", "Viscerae");
            LocaleRegistry.Register("other", ToxicArrivalMaskKey, ToxicArrivalMaskLine);
            RegisterPool(ToxicArrival);
            RegisterPool(ToxicDeparture);
            RegisterPool(VisceraeArrival);
            RegisterPool(VisceraeDeparture);
        }

        private static void RegisterPool((string key, string line)[] pool) {
            foreach ((string key, string line) in pool) {
                LocaleRegistry.Register("other", key, line);
            }
        }

        internal static void OnLayerLoaded(WorldGeneration world) {
            // A freshly loaded layer starts with no prompt seen and no cooldown, so its first
            // departure prompt can always speak.
            promptSeen = false;
            lastDepartureTime = float.NegativeInfinity;
            Body body = PlayerCamera.main == null ? null : PlayerCamera.main.body;
            if (body == null) return;
            if (ToxicCaverns.IsLayer(world)) {
                // A carried dust mask replaces the random arrival pool with the single mask line;
                // Viscerae has no such variant.
                if (HasDustMask(body)) {
                    Say(body, ToxicArrivalMaskKey, ToxicArrivalMaskLine);
                } else {
                    Say(body, ToxicArrival);
                }
            } else if (Viscerae.IsLayer(world)) {
                Say(body, VisceraeArrival);
            }
        }

        internal static void NoteBottomPrompt(WorldGeneration world) {
            bool visible = world != null && world.savePanel != null
                && world.savePanel.activeSelf;
            // A missing world or panel counts as hidden, which re-arms the prompt for its next
            // appearance.
            if (!visible) { promptSeen = false; return; }
            if (promptSeen) return;
            // Set before the body and cooldown checks, so an appearance skipped by either check
            // does not retry until the panel hides and shows again.
            promptSeen = true;
            Body body = PlayerCamera.main == null ? null : PlayerCamera.main.body;
            if (body == null) return;
            // Example: a line spoken at t=100 blocks a reappearance at t=130 (30 < 60), but one at
            // t=170 speaks (70 ≥ 60).
            if (Time.time - lastDepartureTime < DepartureCooldownSeconds) return;
            if (ToxicCaverns.IsLayer(world)) {
                // The cooldown timestamp advances only when a line is actually spoken, so a prompt
                // on an ordinary layer never starts a cooldown.
                lastDepartureTime = Time.time;
                Say(body, ToxicDeparture);
            } else if (Viscerae.IsLayer(world) && !VisceraeAssimilation.AtMax(body)) {
                lastDepartureTime = Time.time;
                Say(body, VisceraeDeparture);
            }
        }

        private static bool HasDustMask(Body body) {
            foreach (Item item in body.GetAllItemsThorough()) {
                if (item != null && item.id == DustMaskId) return true;
            }
            return false;
        }

        private static void Say(Body body, (string key, string line)[] pool) {
            (string key, string line) = pool[UnityEngine.Random.Range(0, pool.Length)];
            Say(body, key, line);
        }

        private static void Say(Body body, string key, string line) {
            // A body without a talker stays silent instead of failing.
            if (body.talker == null) return;
            body.talker.Talk(LocaleRegistry.Get(key, line), null, true, false);
        }
    }

    /// <summary>
    /// Keeps LayerRouting's state across saves, loads and multiplayer, and patches the game's save
    /// and continue paths so a descent stores its destination.
    /// </summary>
    internal static class LayerRoutePersistence {
        /// <summary>
        /// One key names the global save provider, the sync module and the client message handler.
        /// </summary>
        private const string Key = "newdescents.route";
        /// <summary>
        /// descentSave is true only while SaveDestination runs SaveGame; skipWorldRestore comes
        /// from a restored payload's descent flag; restored records that the provider ran during
        /// the current load.
        /// </summary>
        private static bool descentSave, skipWorldRestore, restored;
        /// <summary>
        /// Host payload waiting for a world to exist; ApplyPendingRemote consumes it.
        /// </summary>
        private static JObject remote;

        internal static void Register(Harmony harmony) {
            // In the demo nothing is registered or patched, so saves and the network carry no
            // route data.
            if (LayerRouting.Demo) return;
            CUCoreLib.Registries.SaveRegistry.RegisterGlobalProvider(Key, new Provider());
            CUCoreLib.Networking.MultiplayerApi.RegisterSyncModule(
                Key, () => Capture(false), ApplyRemote);
            CUCoreLib.Networking.MultiplayerApi.RegisterClientHandler(
                Key, token => ApplyRemote(token as JObject));
            MethodInfo restore =
                AccessTools.Method("CUCoreLib.Saving.SaveCoordinator:ApplyWorldProviders");
            // A missing restore method fails registration instead of leaving saves without the
            // descent gate.
            if (restore == null)
                throw new MissingMethodException("CUCoreLib world restore seam is unavailable.");
            harmony.Patch(restore,
                prefix: new HarmonyMethod(typeof(LayerRoutePersistence), nameof(AllowWorldRestore)));
            harmony.Patch(
                AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.SaveGame)),
                transpiler: new HarmonyMethod(
                    typeof(SaveBiomePatch), nameof(SaveBiomePatch.Transpiler)));
            MethodInfo save = AccessTools.Method(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit));
            harmony.Patch(save,
                prefix: new HarmonyMethod(typeof(DescentSavePatch), nameof(DescentSavePatch.Prefix)),
                transpiler: new HarmonyMethod(typeof(DescentSavePatch), nameof(DescentSavePatch.Transpiler)));
            MethodInfo cont = AccessTools.Method(typeof(WorldGeneration),
                nameof(WorldGeneration.ContinueRun));
            harmony.Patch(cont,
                prefix: new HarmonyMethod(typeof(ContinuePatch), nameof(ContinuePatch.Prefix)),
                transpiler: new HarmonyMethod(typeof(ContinuePatch),
                    nameof(ContinuePatch.Transpiler)));
            harmony.Patch(AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame)),
                prefix: new HarmonyMethod(typeof(LoadPatch), nameof(LoadPatch.Prefix)),
                postfix: new HarmonyMethod(typeof(LoadPatch), nameof(LoadPatch.Postfix)),
                finalizer: new HarmonyMethod(typeof(LoadPatch), nameof(LoadPatch.Finalizer)));
        }

        internal static void ResetLoad() { descentSave = false;skipWorldRestore = false;restored = false; }

        internal static void Broadcast() {
            if (LayerRouting.Demo) return;
            if (CUCoreLib.Networking.MultiplayerApi.IsRunning
                && CUCoreLib.Networking.MultiplayerApi.IsHost)
                CUCoreLib.Networking.MultiplayerApi.Broadcast(Key, Capture(false), false, true);
        }

        private static void ApplyRemote(JObject payload) {
            // The authority never takes route state from others; clients keep the payload and try
            // to apply it at once.
            if (LayerRouting.IsAuthority || payload == null) return;
            remote = payload;ApplyPendingRemote(WorldGeneration.world);
        }

        internal static void ApplyPendingRemote(WorldGeneration world) {
            if (remote == null || world == null || LayerRouting.IsAuthority) return;
            // Cleared only after Restore returns, then presentation is refreshed from the new
            // route state.
            Restore(world, remote); remote = null; LayerRouting.ApplyPresentation(world);
        }

        private static JObject Capture(bool descending) {
            WorldGeneration world = WorldGeneration.world;
            // A descent capture needs a pending location; otherwise the live world is observed
            // first so Current matches it.
            descending = descending && LayerRouting.HasPending;
            if (!descending) LayerRouting.Observe(world);
            LayerRouting.Location current = descending ? LayerRouting.Pending : LayerRouting.Current;
            LayerRouting.Location previous =
                descending ? LayerRouting.PendingPrevious : LayerRouting.Previous;
            // Example: with a pending Viscerae location at depth 5, a descent save writes depth 5,
            // biome 2 and descent true.
            return new JObject {
                ["schema"] = 1, ["depth"] = current.Depth, ["biome"] = (int)current.Biome,
                ["previousDepth"] = previous.Depth, ["previousBiome"] = (int)previous.Biome,
                ["policy"] = (int)LayerRouting.Policy, ["preset"] = LayerRouting.Preset,
                ["descent"] = descending
            };
        }

        private static void Restore(WorldGeneration world, JObject payload) {
            int depth = (int?)payload["depth"] ?? -1;
            int biome = (int?)payload["biome"] ?? -1;
            int policy = (int?)payload["policy"] ?? -1;
            // Missing depth, biome or policy defaults to -1 and fails here. Biome 1 is allowed
            // only at depth 4 and biome 2 only at depth 5, so depth 3 with biome 1 throws.
            if ((int?)payload["schema"] != 1 || world == null || depth < 0
                || depth >= world.amountOfLayers || biome < 0 || biome > 2
                || (biome == 1 && depth != 4) || (biome == 2 && depth != 5)
                || policy < 1 || policy > 2)
                throw new InvalidOperationException("Invalid New Descents route state; refusing to reinterpret this world.");
            int previousDepth = (int?)payload["previousDepth"] ?? -1;
            // A missing predecessor reads as depth -1, biome 0, which passes the check below.
            int previousBiome = (int?)payload["previousBiome"] ?? 0;
            if (previousDepth < -1 || previousDepth >= world.amountOfLayers
                || previousBiome < 0 || previousBiome > 2)
                throw new InvalidOperationException("Invalid New Descents predecessor.");
            LayerRouting.Restore(world, new LayerRouting.Location(depth, (LayerRouting.Biome)biome),
                new LayerRouting.Location(previousDepth, (LayerRouting.Biome)previousBiome),
                (LayerRouting.Mode)policy, (string)payload["preset"] ?? "custom");
        }

        /// <summary>
        /// A false return from a Harmony prefix skips ApplyWorldProviders, so world providers are
        /// not reapplied when the save was taken mid-descent.
        /// </summary>
        private static bool AllowWorldRestore() => !skipWorldRestore;

        internal static void SaveDestination() {
            descentSave = true;
            // The finally clears the flag even if SaveGame throws, so later ordinary saves record
            // the current location.
            try { SaveSystem.SaveGame(); } finally { descentSave = false; }
        }

        private static void SetSavedBiome(SaveInfo save) {
            // Only the descent save redirects the saved biome, and only to a pending location.
            if (!descentSave || !LayerRouting.HasPending) return;
            save.biome = LayerRouting.Pending.Depth;
            // Saving a pending depth of 10 also zeroes totalTraveled.
            if (save.biome == 10) save.totalTraveled = 0;
        }

        /// <summary>
        /// Replaces each "load biomeDepth, load 1, add" run with a call to NextAchievementDepth.
        /// The object reference that fed the field load becomes the call's input.
        /// </summary>
        private static IEnumerable<CodeInstruction> RouteAchievement(
            IEnumerable<CodeInstruction> instructions) {
            var codes = new List<CodeInstruction>(instructions);
            FieldInfo depth = AccessTools.Field(typeof(WorldGeneration), "biomeDepth");
            for (int i = 0; i < codes.Count; i++) {
                if (i + 2 < codes.Count && codes[i].LoadsField(depth, false)
                    && codes[i + 1].LoadsConstant(1L) && codes[i + 2].opcode == OpCodes.Add) {
                    codes[i].opcode = OpCodes.Call;
                    codes[i].operand = AccessTools.Method(typeof(LayerRouting),
                        nameof(LayerRouting.NextAchievementDepth));
                    yield return codes[i];
                    // Skips the constant and the add, which the call now stands in for.
                    i += 2; continue;
                }
                yield return codes[i];
            }
        }

        private sealed class Provider : CUCoreLib.Saving.ICustomSaveProvider {
            public int GetVersion() => 1;
            public JToken Capture() => LayerRoutePersistence.Capture(
                LayerRoutePersistence.descentSave);
            public void Restore(JToken payload, int version, CUCoreLib.Saving.SaveRestoreContext context) {
                // Only version 1 and a JSON object are accepted; anything else stops the restore.
                if (version != 1 || payload is not JObject value)
                    throw new InvalidOperationException("Unsupported New Descents route save version.");
                LayerRoutePersistence.Restore(context.World, value);
                // A save marked as a descent makes AllowWorldRestore block the world providers for
                // the rest of this load.
                LayerRoutePersistence.skipWorldRestore = (bool?)value["descent"] ?? false;
                LayerRoutePersistence.restored = true;
            }
        }

        /// <summary>
        /// Inserts a SetSavedBiome call right after SaveGame stores cheatedSave. The receiver is
        /// found by searching back from two instructions before the store for the nearest local
        /// load, which skips the stored value at i - 1.
        /// </summary>
        private static class SaveBiomePatch {
            [HarmonyTranspiler]
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                var codes = new List<CodeInstruction>(instructions);
                FieldInfo field = AccessTools.Field(typeof(SaveInfo), nameof(SaveInfo.cheatedSave));
                if (field == null) throw new InvalidOperationException("SaveInfo.cheatedSave is gone.");
                int matches = 0;
                for (int i = 0; i < codes.Count; i++) {
                    yield return codes[i];
                    if (codes[i].StoresField(field)) {
                        int source = i - 2;
                        while (source >= 0 && !codes[source].IsLdloc()) source--;
                        if (source < 0)
                            throw new InvalidOperationException("SaveInfo serialization receiver changed.");
                        // A fresh copy that reloads the SaveInfo local without taking over its
                        // labels, so branches into the original load keep their targets.
                        yield return new CodeInstruction(codes[source].opcode, codes[source].operand);
                        yield return CodeInstruction.Call(typeof(LayerRoutePersistence),
                            nameof(SetSavedBiome));
                        matches++;
                    }
                }
                // Exactly one cheatedSave store is required; zero or several would make the
                // insertion point ambiguous.
                if (matches != 1)
                    throw new InvalidOperationException("SaveInfo serialization seam changed.");
            }
        }

        private static class DescentSavePatch {
            [HarmonyPrefix]
            internal static bool Prefix(WorldGeneration __instance) {
                // Returning false cancels SaveAndExit in Viscerae at full assimilation.
                if (Viscerae.IsLayer(__instance) && VisceraeAssimilation.AtMax(__instance.body))
                    return false;
                // Clients run the original unchanged; only the authority prepares the route before
                // the layer is left.
                if (!LayerRouting.IsAuthority) return true;
                LayerRouting.Prepare(__instance, 1); return true;
            }
            [HarmonyTranspiler]
            internal static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) {
                MethodInfo save = AccessTools.Method(typeof(SaveSystem),
                    nameof(SaveSystem.SaveGame));
                int matches = 0;
                // RouteAchievement runs first, then the single SaveGame call is pointed at
                // SaveDestination, which calls SaveGame() with no arguments itself.
                foreach (CodeInstruction code in LayerRoutePersistence.RouteAchievement(instructions)) {
                    if (code.Calls(save)) {
                        code.operand = AccessTools.Method(typeof(LayerRoutePersistence),
                            nameof(LayerRoutePersistence.SaveDestination));
                        matches++;
                    }
                    yield return code;
                }
                if (matches != 1)
                    throw new InvalidOperationException("SaveAndExit save seam changed.");
            }
        }

        private static class ContinuePatch {
            [HarmonyPrefix]
            internal static bool Prefix(WorldGeneration __instance) {
                if (!LayerRouting.IsAuthority) return true;
                // ContinueRun prepares the route exactly as SaveAndExit does, but it has no
                // Viscerae block and no save redirect.
                LayerRouting.Prepare(__instance, 1); return true;
            }
            [HarmonyTranspiler]
            internal static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions) => LayerRoutePersistence.RouteAchievement(instructions);
        }

        private static class LoadPatch {
            /// <summary>
            /// Runs before other prefixes so every load starts with the flags cleared.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            internal static void Prefix() => LayerRoutePersistence.ResetLoad();

            /// <summary>
            /// Runs after CUCoreLib's postfix, so restored shows whether the provider ran; if it
            /// did not, routing observes the loaded world instead.
            /// </summary>
            [HarmonyPostfix, HarmonyAfter("net.cucorelib")]
            internal static void Postfix() {
                WorldGeneration world = WorldGeneration.world;
                if (world == null) return;
                if (!LayerRoutePersistence.restored) LayerRouting.Observe(world);
                LayerRoutePersistence.ApplyPendingRemote(world);
            }
            [HarmonyFinalizer]
            internal static void Finalizer() => skipWorldRestore = false;
        }
    }
}
