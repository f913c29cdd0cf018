/*
 * Tracks where a run stands among vanilla and added layers as a depth plus a biome, and decides
 * where each layer transition leads. Reset binds the state to a world and resolves the policy.
 * Prepare walks ahead from the current location through any forks to a pending location, taking
 * option 0 in Insert mode or the stored answers in Choose mode. Choose re-runs Prepare after an
 * answer, and CommitDepth makes the pending location current and writes its depth to the world.
 * Only a single-player game or the host decides routes, while clients take the depth they are
 * given. ApplyPresentation then swaps the world's per-depth title, curve, drone, profile, grain
 * and loading image for a custom layer, and the demo instead stretches the world's arrays to hold
 * its extra depths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    // Routes a run through the extra layers: they are either inserted after the
    // vanilla ones or offered as replacements at forks, depending on the policy.
    // Only depth and the current biome are tracked here.
    internal static class LayerRouting
    {
        /// <summary>
        /// Key of the dropdown that Register creates and Reset reads back.
        /// </summary>
        internal const string SettingId = "newdescents.layerrouting";

        /// <summary>
        /// The vanilla depth at which ForkAt opens the first fork (slot 0).
        /// </summary>
        internal const int OvergrownDepth = 4;

        /// <summary>
        /// It is -1 in the demo and 5 otherwise; outside the demo it is the depth of the last two
        /// forks and also the depth Viscerae shares.
        /// </summary>
        internal static int FrozenDepth => Demo ? -1 : 5;
        /// <summary>
        /// Outside the demo, Toxic shares depth 4 with the Overgrown layer and Viscerae shares
        /// depth 5, so both are editions of an existing depth. In the demo they take their own
        /// depths 5 and 6, which ExtendArrays makes room for.
        /// </summary>
        internal static int CustomDepth(Biome biome) => biome == Biome.Toxic ? (Demo ? 5 : 4) : (Demo ? 6 : FrozenDepth);

        internal static Biome BiomeAt(int depth)
        {
            // Only the demo fixes a biome by depth; elsewhere the biome comes from the route, so a
            // bare depth always reads as Vanilla.
            if (Demo)
                return depth == CustomDepth(Biome.Toxic) ? Biome.Toxic
                    : depth == CustomDepth(Biome.Viscerae) ? Biome.Viscerae : Biome.Vanilla;
            return Biome.Vanilla;
        }
        /// <summary>
        /// Any depth other than the Toxic one gets the Viscerae title, so it only gives the right
        /// title for the two custom depths.
        /// </summary>
        internal static string CustomTitle(int depth) => depth == CustomDepth(Biome.Toxic) ? LocaleRegistry.Get("customlayertitle6", "Toxic Caverns") : LocaleRegistry.Get("customlayertitle7", "Viscerae");

        /// <summary>
        /// The first fork the last Prepare met in Choose mode, or null; OptionLocation and
        /// OptionLabel read it.
        /// </summary>
        private static Fork? fork;
        /// <summary>
        /// Target of a Skip jump, meaningful only while hasDestination is set; Prepare uses it
        /// once.
        /// </summary>
        private static Location destination;
        private static bool hasDestination;
        /// <summary>
        /// Set once Prepare has computed Pending and PendingPrevious; CommitDepth uses them only
        /// while this holds.
        /// </summary>
        private static bool ready;

        internal static Location Current { get; private set; }
        internal static Location Pending { get; private set; }
        /// <summary>
        /// The location the walk stood on before its last step, which becomes Previous on commit;
        /// with two steps it is the middle stop.
        /// </summary>
        internal static Location PendingPrevious { get; private set; }
        internal static bool InsertMode => Policy == Mode.Insert;

        /// <summary>
        /// A single-player game, or the host of a multiplayer one, is the deciding machine.
        /// </summary>
        internal static bool IsAuthority => !MultiplayerApi.IsRunning || MultiplayerApi.IsHost;
        /// <summary>
        /// Returns -1 when no fork is pending.
        /// </summary>
        internal static int ForkSlot => fork.HasValue ? fork.Value.Slot : -1;
        internal static int SelectedOption { get; private set; }
        internal static bool HasPending => ready;

        // The destinations of the pending fork's options.
        internal static Location? OptionLocation(int index)
        {
            // Gives null here and an empty label in OptionLabel when the last Prepare met no fork,
            // as in Insert mode or the demo; an index other than 0 selects the second option.
            if (!fork.HasValue) return null;
            return fork.Value.Option(index);
        }

        internal static string OptionLabel(int index)
        {
            if (!fork.HasValue) return "";
            return Title(fork.Value.Option(index));
        }

        // ----------------------------------------------------------------
        // Options
        // ----------------------------------------------------------------

        internal static void Register()
        {
            // The demo offers no routing choice, so only the UI strings are registered.
            if (Demo)
            {
                LayerChoiceUI.RegisterLocale();
                return;
            }

            // Default index 0 is Auto, and the choice order matches the Mode enum, which Reset
            // relies on when it casts the stored index.
            ModOptionsRegistry.Register(ModOptionDefinition.Dropdown(
                SettingId,
                "Layer routing " + Plugin.BrandTag,
                "Auto inserts extra biomes on Normal/Desolate and offers replacements on Paradise/Relaxed. Changes apply to new runs; Custom/Endless default to Insert.",
                Plugin.BrandTag,
                0,
                new ModDropdownChoice[]
                {
                    new ModDropdownChoice("auto", "Auto (difficulty)"),
                    new ModDropdownChoice("insert", "Insert extra layers"),
                    new ModDropdownChoice("choose", "Choose replacement layers")
                },
                null));

            LayerChoiceUI.RegisterLocale();
        }

        internal static void CapturePreset(PreRunScript menu)
        {
            // An out-of-range index, such as no preset being selected, is recorded as "custom".
            var selected = menu.currentPreset;
            Preset = selected >= 0 && selected < RunSettings.presets.Count
                ? RunSettings.presets[selected].presetName : "custom";
        }

        // ----------------------------------------------------------------
        // Story
        // ----------------------------------------------------------------

        internal static void Reset(WorldGeneration world)
        {
            LayerChoiceUI.Clear();
            // Is and Observe ignore any world other than owner, so calls from a stale world change
            // nothing.
            owner = world;
            // In the demo, the world's arrays are stretched to reach the extra depths before play
            // starts.
            if (Demo) ExtendArrays(world);
            Current = new Location(world.debugStartDepth, BiomeAt(world.debugStartDepth));
            Previous = new Location(-1);
            // A loaded run has no menu preset, so Auto resolves to Insert for it.
            if (SaveSystem.loadedRun) Preset = "custom";

            var setting = Settings.Get<SettingDropdown>(SettingId);
            // A missing setting counts as Auto.
            var option = setting == null ? 0 : setting.value;

            // The demo always inserts; Auto offers choices on Paradise and Relaxed.
            Policy = Demo ? Mode.Insert : option == 0
                ? ((string.Equals(Preset, "paradise", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Preset, "relaxed", StringComparison.OrdinalIgnoreCase))
                            ? Mode.Choose
                            : Mode.Insert)
                : (Mode)option;

            // Pending state and fork answers from an earlier run must not carry over. Example:
            // Auto with preset "Relaxed" gives Choose, while dropdown index 2 casts straight to
            // Mode.Choose.
            ResetPending();
            presentedWorld = null; // the new world wants its own fields read afresh
            titles = null;
            LayerRoutePersistence.ResetLoad();
        }

        internal static bool Is(WorldGeneration world, Biome biome)
        {
            // True only while the route's location has this biome and lies at the depth the world
            // is actually on, so a Current left behind after the world moved reads false.
            return world != null && world == owner && world.biomeOverride == WorldGeneration.OverrideSceneType.none
                && Current.Biome == biome && Current.Depth == world.biomeDepth;
        }

        internal static bool IsCustom(WorldGeneration world) => Is(world, Biome.Toxic) || Is(world, Biome.Viscerae);

        /// <summary>
        /// Folds a depth change made outside CommitDepth into Current.
        /// </summary>
        internal static void Observe(WorldGeneration world)
        {
            if (world == null || world != owner) return;
            if (Demo)
            {
                // In the demo the biome follows from the depth alone, and Previous is taken to be
                // the depth just above.
                var here = new Location(world.biomeDepth, BiomeAt(world.biomeDepth));
                if (Current.Depth == here.Depth && Current.Biome == here.Biome) return;
                Previous = new Location(world.biomeDepth - 1, BiomeAt(world.biomeDepth - 1));
                Current = here;
                return;
            }

            // A custom layer is left where it was set.
            if (Current.Biome != Biome.Vanilla) return;
            // An unchanged depth means there is nothing to record.
            if (Current.Depth == world.biomeDepth) return;
            // A move to another depth is recorded as a vanilla step. Pending answers are dropped
            // because they were worked out from the old location.
            Previous = Current;
            Current = new Location(world.biomeDepth, Biome.Vanilla);
            ResetPending();
        }

        /// <summary>
        /// A transition of the given number of steps needs routing when a jump is pending, when the
        /// route stands on a custom layer, or when a fork lies at any of the next depths counted
        /// from the world's depth. Example: world depth 3 with steps 2 checks depths 3 and 4 and
        /// finds the fork at 4.
        /// </summary>
        internal static bool NeedsRouting(WorldGeneration world, int steps = 1)
        {
            if (Demo) return false;
            if (world == null || world.biomeOverride != WorldGeneration.OverrideSceneType.none) return false;
            if (hasDestination) return true;
            if (IsCustom(world)) return true;
            for (int step = 0; step < steps; step++)
                if (ForkAt(new Location(world.biomeDepth + step, Biome.Vanilla)).HasValue)
                    return true;
            return false;
        }

        // 0 = Toxic, 1 = Viscerae.
        private static int ChoiceIndex(int depth)
        {
            // Outside the demo, depth 4 gives 0, depth 5 gives 1 and any other depth gives -1; in
            // the demo the depths are 5 and 6.
            if (depth == CustomDepth(Biome.Toxic)) return 0;
            if (depth == CustomDepth(Biome.Viscerae)) return 1;
            return -1;
        }

        /// <summary>
        /// There are three forks, each with its own selection slot: Vanilla 4 leads to Toxic 4 or
        /// Vanilla 5; Toxic 4 leads to Vanilla 5 or Viscerae 5; Vanilla 5 leads to Viscerae 5 or
        /// Vanilla 6. Taking option 0 everywhere, as Insert mode does, visits Vanilla 4, Toxic 4,
        /// Vanilla 5, Viscerae 5 and then Vanilla 6.
        /// </summary>
        private static Fork? ForkAt(Location here)
        {
            if (Demo) return null;
            if (here.Biome == Biome.Vanilla && here.Depth == OvergrownDepth)
                return new Fork(0, new Location(OvergrownDepth, Biome.Toxic), new Location(FrozenDepth, Biome.Vanilla));
            if (here.Biome == Biome.Toxic && here.Depth == OvergrownDepth)
                return new Fork(1, new Location(FrozenDepth, Biome.Vanilla), new Location(FrozenDepth, Biome.Viscerae));
            if (here.Biome == Biome.Vanilla && here.Depth == FrozenDepth)
                return new Fork(2, new Location(FrozenDepth, Biome.Viscerae), new Location(FrozenDepth + 1, Biome.Vanilla));
            return null;
        }

        private static Location NextAfter(Location here, WorldGeneration world)
        {
            // Any biome steps to the vanilla layer one deeper, so Viscerae 5 leads to Vanilla 6.
            // From the last layer the route wraps to depth 1; with 8 layers, depth 7 is followed
            // by depth 1.
            return here.Depth >= world.amountOfLayers - 1
                ? new Location(1, Biome.Vanilla)
                : new Location(here.Depth + 1, Biome.Vanilla);
        }

        // ----------------------------------------------------------------
        // Transition
        // ----------------------------------------------------------------

        // Walk the crossings a step covers, taking the selected option at each
        // fork; the first fork met is the one offered to the player.
        internal static void Prepare(WorldGeneration world, int steps = 1)
        {
            // Only the deciding machine walks the forks.
            if (world == null || !IsAuthority) return;
            if (Demo)
            {
                ResetPending();
                return;
            }

            // A Skip destination is taken as it is: no forks are walked and none is offered.
            if (hasDestination)
            {
                hasDestination = false;
                PendingPrevious = Current;
                Pending = destination;
                fork = null;
                ready = true;
                LogPrepare($"jump pending={Pending.Depth}/{Pending.Biome}");
                return;
            }

            // Observe runs first so that a depth change made elsewhere is in Current before the
            // walk starts from it; it may also clear the stored answers.
            Observe(world);
            // Remembered so that Choose can repeat the walk with the same length.
            pendingSteps = steps;
            var here = Current;
            fork = null;
            SelectedOption = 0;
            ready = false;

            for (int step = 0; step < steps; step++)
            {
                // Overwritten on each step, so it ends as the location one step before Pending.
                PendingPrevious = here;
                var opened = ForkAt(here);
                if (opened == null)
                {
                    here = NextAfter(here, world);
                    continue;
                }

                // Choose mode follows the stored answer for this fork's slot, and an unanswered
                // fork follows option 0; Insert mode ignores answers.
                var next = InsertMode ? 0 : selections[opened.Value.Slot] ?? 0;
                // Only the first fork is offered, and later forks in the same walk use their
                // stored answers. Example: two steps from Vanilla 4 with nothing answered go to
                // Toxic 4 and then Vanilla 5, offering fork slot 0.
                if (!InsertMode && !fork.HasValue)
                {
                    fork = opened;
                    SelectedOption = next;
                }
                here = opened.Value.Option(next);
            }

            Pending = here;
            ready = true;
            LogPrepare($"ready pending={Pending.Depth}/{Pending.Biome} fork={ForkSlot} option={SelectedOption}");
        }

        private static string lastPrepareLog;

        private static void LogPrepare(string result)
        {
            var line = $"Prepare: current={Current.Depth}/{Current.Biome} policy={Policy} steps={pendingSteps} -> {result}";
            if (line == lastPrepareLog) return;
            lastPrepareLog = line;
        }

        internal static void Choose(int slot, int option)
        {
            // Answers from a client, or for a slot outside 0-2 or an option outside 0-1, are
            // dropped.
            if (!IsAuthority || slot < 0 || slot >= selections.Length || option < 0 || option > 1) return;

            // A repeated submission of the same answer changes nothing.
            if (selections[slot] == option) return;

            selections[slot] = option;
            // The walk is redone with the stored length, so Pending and the offered fork follow
            // the new answer at once.
            Prepare(owner, pendingSteps);
        }

        internal static void CommitDepth(WorldGeneration world, int vanillaDepth)
        {
            if (!IsAuthority)
            {
                // A client takes the depth it was given.
                world.biomeDepth = vanillaDepth;
                return;
            }

            // Without a prepared walk, the world's own vanilla depth is taken, with a biome only
            // the demo derives.
            Previous = ready ? PendingPrevious : Current;
            Current = ready ? Pending : new Location(vanillaDepth, BiomeAt(vanillaDepth));
            world.biomeDepth = Current.Depth;
            // Clearing here also forgets every fork answer, so the next transition starts a fresh
            // walk.
            ResetPending();
            // Presentation and the broadcast both follow the new Current, so they come after it is
            // set.
            ApplyPresentation(world);
            LayerRoutePersistence.Broadcast();
        }

        // ----------------------------------------------------------------
        // Presentation
        // ----------------------------------------------------------------

        internal static int NextAchievementDepth(WorldGeneration world)
        {
            // The pending depth can equal the current one, as when Vanilla 4 leads to Toxic 4.
            return ready ? Pending.Depth : world.biomeDepth + 1;
        }

        // ----------------------------------------------------------------
        // The metro route
        // ----------------------------------------------------------------

        // Every depth, each followed by the edition stops at that depth.
        internal static List<Location> RouteStops(WorldGeneration world)
        {
            // The capacity is the number of layers plus the two custom editions.
            var stops = new List<Location>(world.amountOfLayers + 2);
            for (int depth = 0; depth < world.amountOfLayers; depth++)
            {
                stops.Add(new Location(depth, BiomeAt(depth)));
                // Example outside the demo with 8 layers: stops 0-4 are depths 0-4, stop 5 is
                // Toxic 4, stop 6 is depth 5, stop 7 is Viscerae 5, and stops 8 and 9 are depths 6
                // and 7. In the demo each depth appears once, with its fixed biome.
                if (!Demo)
                {
                    var edition = ChoiceIndex(depth);
                    if (edition >= 0)
                        stops.Add(new Location(depth, edition == 0 ? Biome.Toxic : Biome.Viscerae));
                }
            }
            return stops;
        }

        internal static int NextStop(WorldGeneration world)
        {
            var route = RouteStops(world);
            for (int stop = 0; stop < route.Count; stop++)
                if (route[stop].Depth == Current.Depth && route[stop].Biome == Current.Biome)
                {
                    // The stop after the last one wraps to stop 0.
                    return (stop + 1) % route.Count;
                }
            return world.biomeDepth + 1;
        }

        internal static void Skip(WorldGeneration world, int stop)
        {
            // Ignored without a world, while the world is generating or missing, and on a client.
            if (world == null || world.generatingWorld || !world.worldExists || !IsAuthority) return;

            var route = RouteStops(world);
            // The exception message gives the valid range of stop indices.
            if (stop < 0 || stop >= route.Count)
                throw new Exception($"There is no layer {stop} in this run (0-{route.Count - 1}).");

            // A jump records its destination directly, and Prepare holds it
            // unchanged rather than walking the forks.
            destination = route[stop];
            hasDestination = true;
            // The world is set one depth short of the destination before it regenerates, and
            // Prepare then hands the stored destination to CommitDepth.
            world.biomeDepth = destination.Depth - 1;
            world.StartCoroutine(world.RegenerateWorld(false));
        }

        // ----------------------------------------------------------------
        // Console tools
        // ----------------------------------------------------------------

        internal static void DebugStart(WorldGeneration world, int depth, Biome biome)
        {
            // Both the world's starting depth and its current depth are set so the run begins
            // there, and Previous marks that there is no earlier layer.
            Current = new Location(depth, biome);
            Previous = new Location(-1);
            world.debugStartDepth = depth;
            world.biomeDepth = depth;
            ResetPending();
        }

        /// <summary>
        /// Puts back a saved route for the given world: it becomes the owner and moves to the saved
        /// depth, while pending state is cleared.
        /// </summary>
        internal static void Restore(WorldGeneration world, Location current, Location previous, Mode policy, string preset)
        {
            owner = world;
            Current = current;
            Previous = previous;
            Policy = policy;
            Preset = preset;
            if (world != null) world.biomeDepth = current.Depth;
            ResetPending();
        }

        /// <summary>
        /// Clears the answers too, so every fork is asked again after a commit or a depth change.
        /// </summary>
        internal static void ResetPending()
        {
            ready = false;
            pendingSteps = 1;
            hasDestination = false;
            fork = null;
            SelectedOption = 0;
            for (int i = 0; i < selections.Length; i++) selections[i] = null;
        }

        internal static string Title(Location location)
        {
            if (location.Biome == Biome.Toxic) return LocaleRegistry.Get("customlayertitle6", "Toxic Caverns");
            if (location.Biome == Biome.Viscerae) return LocaleRegistry.Get("customlayertitle7", "Viscerae");
            // Vanilla title keys are one-based, so depth 4 reads "layertitle5".
            return Locale.GetOther("layertitle" + (location.Depth + 1).ToString());
        }

        /// <summary>
        /// A place on the route; a custom biome shares its depth number with a vanilla layer, so
        /// both fields are needed to tell them apart, and depth -1 marks no place.
        /// </summary>
        internal readonly struct Location
        {
            internal readonly int Depth;
            internal readonly Biome Biome;

            internal Location(int depth, Biome biome = Biome.Vanilla)
            {
                Depth = depth;
                Biome = biome;
            }
        }

        /// <summary>
        /// Slot indexes the selections array; Option(0) is First and any other index is Second.
        /// </summary>
        private readonly struct Fork
        {
            internal readonly int Slot;
            internal readonly Location First;
            internal readonly Location Second;

            internal Fork(int slot, Location first, Location second)
            {
                Slot = slot;
                First = first;
                Second = second;
            }

            internal Location Option(int index) => index == 0 ? First : Second;
        }

        // Capture the chosen preset before the run starts loading.
        [HarmonyPatch(typeof(PreRunScript), "WaitLoad")]
        private static class PresetPatch
        {
            [HarmonyPrefix]
            private static void Prefix(PreRunScript __instance)
            {
                // Skipped for loaded runs, whose preset Reset sets to "custom".
                if (!SaveSystem.loadedRun)
                    CapturePreset(__instance);
            }
        }

        internal enum Biome
        {
            Vanilla,
            Toxic,
            Viscerae,
        }

        /// <summary>
        /// Values 0-2 follow the dropdown's choice order, and Reset always resolves Auto to Insert
        /// or Choose, so Policy never holds Auto.
        /// </summary>
        internal enum Mode
        {
            Auto,
            Insert,
            Choose,
        }

        /// <summary>
        /// Colour filter applied to the cloned profile for the Toxic layer.
        /// </summary>
        private static readonly Color ToxicTint = new Color(0.72f, 0.95f, 0.82f, 1f);

        /// <summary>
        /// Fields looked up by name once. The noise field is read with a null instance, as a
        /// static, and ApplyPresentation treats a failed lookup or a null value as absent.
        /// </summary>
        private static readonly FieldInfo ProfileNoiseField = AccessTools.Field(typeof(WorldGeneration), "biomeProfileNoise");
        private static readonly FieldInfo LayerImagesField = AccessTools.Field(typeof(WorldGeneration), "layerGenerationImages");

        internal static bool Demo => CUCoreUtils.IsDemo();
        internal static bool SupportsChoices => !Demo;

        /// <summary>
        /// Depth -1 means the run has no previous layer yet.
        /// </summary>
        internal static Location Previous { get; private set; } = new Location(-1);

        internal static Mode Policy { get; private set; } = Mode.Insert;
        internal static string Preset { get; private set; } = "normal";

        private static WorldGeneration owner; // the world this route belongs to
        /// <summary>
        /// One answer per fork slot 0-2, where null means unanswered, which the walk treats as
        /// option 0.
        /// </summary>
        private static readonly int?[] selections = new int?[3];
        private static int pendingSteps = 1;

        // The demo's extra layers need slots past the vanilla arrays; each new
        // slot copies the last vanilla entry.
        private static void ExtendArrays(WorldGeneration world)
        {
            // Example: in the demo Viscerae sits at depth 6, so every array must reach at least 7
            // entries.
            var length = Mathf.Max(world.amountOfLayers, CustomDepth(Biome.Viscerae) + 1);
            if (world.amountOfLayers < length) world.amountOfLayers = length;
            world.biomeTitles = Tail(world.biomeTitles, length);
            world.temperatureCurves = Tail(world.temperatureCurves, length);
            world.backgroundDrones = Tail(world.backgroundDrones, length);
            ExtendField(world, "biomeProfiles", length);
            ExtendStaticField("biomeProfileNoise", length);
        }

        /// <summary>
        /// Returns the source itself when it is null or already long enough; otherwise, growing 5
        /// entries to 7 fills entries 5 and 6 with copies of entry 4.
        /// </summary>
        private static T[] Tail<T>(T[] source, int length)
        {
            if (source == null || source.Length >= length) return source;
            var extended = new T[length];
            Array.Copy(source, extended, source.Length);
            for (var depth = source.Length; depth < length; depth++) extended[depth] = source[source.Length - 1];
            return extended;
        }

        private static void ExtendField(WorldGeneration world, string name, int length)
        {
            var field = AccessTools.Field(typeof(WorldGeneration), name);
            // A missing field, a value that is not an array, or an array already long enough is
            // left alone.
            if (!(field?.GetValue(world) is Array source) || source.Length >= length) return;
            var extended = Array.CreateInstance(field.FieldType.GetElementType(), length);
            Array.Copy(source, extended, source.Length);
            var tail = source.GetValue(source.Length - 1);
            for (var depth = source.Length; depth < length; depth++) extended.SetValue(tail, depth);
            field.SetValue(world, extended);
        }

        private static void ExtendStaticField(string name, int length)
        {
            var field = AccessTools.Field(typeof(WorldGeneration), name);
            // Same as ExtendField but for the static field, read and written with a null target.
            if (!(field?.GetValue(null) is Array source) || source.Length >= length) return;
            var extended = Array.CreateInstance(field.FieldType.GetElementType(), length);
            Array.Copy(source, extended, source.Length);
            var tail = source.GetValue(source.Length - 1);
            for (var depth = source.Length; depth < length; depth++) extended.SetValue(tail, depth);
            field.SetValue(null, extended);
        }

        /// <summary>
        /// Snapshot of presentedWorld's vanilla per-depth entries, taken when a world is first
        /// presented and used to undo custom overwrites.
        /// </summary>
        private static WorldGeneration presentedWorld;
        /// <summary>
        /// The biome currently written into the custom slots of presentedWorld.
        /// </summary>
        private static Biome presentedBiome;
        private static string[] titles;
        private static AnimationCurve[] temperatures;
        private static AudioClip[] drones;
        private static UnityEngine.Rendering.VolumeProfile[] profiles;
        private static Sprite[] loadingImages;
        private static float[] profileNoise;
        private static Sprite toxicLoadingImage, visceraeLoadingImage;
        private static UnityEngine.Rendering.VolumeProfile toxicProfile;

        // Puts the current custom layer's title, curve, drone, profile, grain and
        // loading image into the world's slot at its depth, after restoring the
        // vanilla entries this may have overwritten before.
        internal static void ApplyPresentation(WorldGeneration world)
        {
            if (world == null || world.biomeOverride != WorldGeneration.OverrideSceneType.none) return;

            if (Demo)
            {
                ApplyDemoPresentation(world);
                return;
            }

            var noise = ProfileNoiseField?.GetValue(null) as float[];
            var layerImages = LayerImagesField?.GetValue(world) as Sprite[];
            // A new world, or one whose snapshot Reset cleared, gets a fresh snapshot of its
            // vanilla entries.
            if (presentedWorld != world)
            {
                presentedWorld = world;
                presentedBiome = Biome.Vanilla;
                titles = (string[])world.biomeTitles.Clone();
                temperatures = (AnimationCurve[])world.temperatureCurves.Clone();
                drones = (AudioClip[])world.backgroundDrones.Clone();
                profiles = (UnityEngine.Rendering.VolumeProfile[])world.biomeProfiles.Clone();
                loadingImages = layerImages == null ? null : (Sprite[])layerImages.Clone();
                // The grain array is static and outlives a world: the slots a custom layer wrote
                // go back to vanilla before the new snapshot is taken.
                if (noise != null && profileNoise != null)
                    foreach (int customDepth in new[] { CustomDepth(Biome.Toxic), CustomDepth(Biome.Viscerae) })
                        noise[customDepth] = profileNoise[customDepth];
                profileNoise = noise == null ? null : (float[])noise.Clone();
                if (noise == null) Plugin.Logger.LogError("WorldGeneration.biomeProfileNoise is gone; a custom layer keeps the film grain of the vanilla layer it replaced.");
            }
            // Vanilla unless the route currently stands on a custom layer at the world's depth.
            var wanted = IsCustom(world) ? Current.Biome : Biome.Vanilla;
            // Nothing is rewritten when the slots already show this biome.
            if (presentedBiome == wanted) return;

            // Restore every slot a custom layer may have rewritten.
            foreach (int customDepth in new[] { CustomDepth(Biome.Toxic), CustomDepth(Biome.Viscerae) })
            {
                world.biomeTitles[customDepth] = titles[customDepth];
                world.temperatureCurves[customDepth] = temperatures[customDepth];
                world.backgroundDrones[customDepth] = drones[customDepth];
                world.biomeProfiles[customDepth] = profiles[customDepth];
                if (layerImages != null) layerImages[customDepth] = loadingImages[customDepth];
                if (noise != null) noise[customDepth] = profileNoise[customDepth];
            }
            presentedBiome = wanted;
            if (wanted == Biome.Vanilla) return;

            // A custom layer takes its temperature curve and drone from the depth-4 snapshot. It
            // takes its profile and grain from FrozenDepth for Toxic, with a tint, or from the
            // next depth for Viscerae; Viscerae at depth 5 therefore takes depth 6's profile and
            // grain.
            var depth = Current.Depth;
            world.biomeTitles[depth] = Title(Current);
            world.temperatureCurves[depth] = temperatures[4];
            world.backgroundDrones[depth] = drones[4];
            var inherited = wanted == Biome.Toxic ? FrozenDepth : FrozenDepth + 1;
            world.biomeProfiles[depth] = wanted == Biome.Toxic
                ? ToxicProfile(profiles[inherited])
                : profiles[inherited];
            if (noise != null) noise[depth] = profileNoise[inherited];
            // The loading image is written only when the world's image array could be read.
            if (layerImages != null) layerImages[depth] = LoadingImage(wanted);
        }

        private static UnityEngine.Rendering.VolumeProfile ToxicProfile(UnityEngine.Rendering.VolumeProfile ice)
        {
            // Built once and cached, so later calls return the cached profile whatever profile is
            // passed in.
            if (toxicProfile != null) return toxicProfile;
            // Clone the component instances rather than mutate the shared profile.
            var clone = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            for (int i = 0; i < ice.components.Count; i++)
                clone.components.Add(UnityEngine.Object.Instantiate(ice.components[i]));
            // A component missing from the source profile is left out of the tint.
            if (clone.TryGet(out UnityEngine.Rendering.Universal.ColorAdjustments adjust))
            {
                adjust.colorFilter.overrideState = true;
                adjust.colorFilter.value = ToxicTint;
            }
            if (clone.TryGet(out UnityEngine.Rendering.Universal.WhiteBalance balance))
            {
                balance.temperature.overrideState = true;
                balance.temperature.value = 0f;
            }
            return toxicProfile = clone;
        }

        private static Sprite LoadingImage(Biome biome)
        {
            // Each sprite is loaded through AssetLoader on first use and kept; any biome other
            // than Toxic gets the Viscerae image.
            if (biome == Biome.Toxic) return toxicLoadingImage ?? (toxicLoadingImage = AssetLoader.LoadUISprite("images.ToxicCaverns.worldgen.png", typeof(LayerRouting).Assembly));
            return visceraeLoadingImage ?? (visceraeLoadingImage = AssetLoader.LoadUISprite("images.Viscerae.worldgen.png", typeof(LayerRouting).Assembly));
        }

        private static void ApplyDemoPresentation(WorldGeneration world)
        {
            // Only the titles change; the other entries at the new depths are the copies
            // ExtendArrays placed there.
            ExtendArrays(world);
            world.biomeTitles[CustomDepth(Biome.Toxic)] = CustomTitle(CustomDepth(Biome.Toxic));
            world.biomeTitles[CustomDepth(Biome.Viscerae)] = CustomTitle(CustomDepth(Biome.Viscerae));
        }
    }
}
