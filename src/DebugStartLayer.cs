/*
 * Lets a developer start a fresh run at a chosen layer and character, with a generated starter
 * kit. The mod options are registered first; the run is then started by one of three routes:
 * auto-launch on the first menu start, the replaced menu StartRun, or an injected Play button.
 * Each route goes through Launch, which sets the shared runStartedFromDebug flag. Later,
 * ApplyOnWorldAwake moves the new world to the target layer, GiveStarterKit fills the player's
 * inventory, and CharacterPatch sets each awaking body's character. These hooks act only while
 * that flag is set and the run is not a loaded save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    /// <summary>
    /// Debug options to start a fresh run at a chosen layer, as a chosen character, with a starter kit:
    /// 0 Off, 1–5 the overworld layers, 6–7 the side depths, 8–14 the deeper layers.
    /// </summary>
    internal static class DebugStartLayer
    {
        /// <summary>
        /// Setting id whose dropdown index (0–14) is the layer choice read by SelectedLayer and
        /// matched in PlayButtonPatch.
        /// </summary>
        internal const string LayerId = "newdescents.debug.startlayer";
        internal const string AutoLaunchId = "newdescents.debug.autolaunch";
        internal const string ReplaceMenuStartId = "newdescents.debug.replacemenustart";
        internal const string CharacterId = "newdescents.debug.character";
        /// <summary>
        /// Index of the Off entry, which is also the fallback when the setting cannot be read.
        /// </summary>
        private const int OffChoice = 0;

        /// <summary>
        /// Character indices follow the order of the character dropdown, so a dropdown value can be
        /// stored directly in charType and characterSelected.
        /// </summary>
        internal const int CharExperiment = 0;
        internal const int CharMilky = 1;
        internal const int CharDune = 2;

        /// <summary>
        /// Reflection handle for PreRunScript's characterSelected. Launch writes it with a null
        /// target, so it is used as a static field, and the write is skipped when the field is not
        /// found.
        /// </summary>
        private static readonly FieldInfo CharacterSelectedField =
            AccessTools.Field(typeof(PreRunScript), "characterSelected");

        // Set only when a run was launched through these options, so loaded and normal runs are left alone.
        private static bool runStartedFromDebug;

        internal static void Register()
        {
            // The order of these choices fixes the numbers used elsewhere: 1–5 are the first five
            // layers, 6 is Toxic Caverns, 7 is Viscerae, and 8–14 are the deeper layers.
            ModOptionsRegistry.Register(ModOptionDefinition.Dropdown(LayerId, $"Start layer {Plugin.BrandTag}",
                "Starts your run off at a chosen layer, with weighted random equipment and stats.",
                Plugin.BrandTag, OffChoice,
                new[]
                {
                    new ModDropdownChoice("off", "Off"),
                    new ModDropdownChoice("layer1", "Gravel lands"),
                    new ModDropdownChoice("layer2", "Deeper gravel lands"),
                    new ModDropdownChoice("layer3", "Dried desert"),
                    new ModDropdownChoice("layer4", "Wasteland"),
                    new ModDropdownChoice("layer5", "Overgrown depths"),
                    new ModDropdownChoice("toxic", "Toxic Caverns"),
                    new ModDropdownChoice("viscerae", "Viscerae"),
                    new ModDropdownChoice("layer6", "Frozen chasm"),
                    new ModDropdownChoice("layer7", "Fungal pools"),
                    new ModDropdownChoice("layer8", "Crystalline hollow"),
                    new ModDropdownChoice("layer9", "Geothermal vents"),
                    new ModDropdownChoice("layer10", "WHERE WE MUST REACH"),
                    new ModDropdownChoice("layer11", "CRIMSON ASCENT"),
                    new ModDropdownChoice("layer12", "Earth / A lab, somewhere…")
                }, null));

            ModOptionsRegistry.Register(ModOptionDefinition.Bool(AutoLaunchId, $"Debug start {Plugin.BrandTag}",
                "Skips the menu and launches straight into the chosen start layer when the game loads.",
                Plugin.BrandTag, false, null));

            ModOptionsRegistry.Register(ModOptionDefinition.Bool(ReplaceMenuStartId, $"Replace menu start {Plugin.BrandTag}",
                "When enabled, starting a new run from the main menu uses the chosen start layer and character. Otherwise they only apply via the Play button below or auto-launch.",
                Plugin.BrandTag, false, null));

            ModOptionsRegistry.Register(ModOptionDefinition.Dropdown(CharacterId, $"Character {Plugin.BrandTag}",
                "Select which character to play as when starting at a chosen layer. Locked characters are not offered.",
                Plugin.BrandTag, CharExperiment,
                new[]
                {
                    new ModDropdownChoice("experiment", "Experiment"),
                    new ModDropdownChoice("milky", "Milky"),
                    new ModDropdownChoice("dune", "Dune")
                }, null));
        }

        /// <summary>
        /// A missing setting yields OffChoice, so all the debug hooks stay inactive.
        /// </summary>
        private static int SelectedLayer()
            => Settings.Get<SettingDropdown>(LayerId)?.value ?? OffChoice;

        /// <summary>
        /// The property pattern is false both for a missing setting and for a false value.
        /// </summary>
        private static bool AutoLaunch()
            => Settings.Get<SettingBool>(AutoLaunchId) is { value: true };

        private static bool ReplaceMenuStart()
            => Settings.Get<SettingBool>(ReplaceMenuStartId) is { value: true };

        internal static int SelectedCharacter()
            => Settings.Get<SettingDropdown>(CharacterId)?.value ?? CharExperiment;

        /// <summary>Starts a new run the way the menu does, flagged as a debug start.</summary>
        private static void Launch(PreRunScript menu)
        {
            // Does nothing while GlobalDark reports darkening, so no second load is started during
            // that transition.
            if (GlobalDark.main != null && GlobalDark.main.IsDarkening()) return;

            // Must be set before loading, because the world awake, starter kit and Body.Awake
            // hooks all test this flag.
            runStartedFromDebug = true;
            CharacterSelectedField?.SetValue(null, SelectedCharacter());
            // Clearing loadedRun makes the run count as fresh, which the later hooks require.
            SaveSystem.loadedRun = false;
            // Copies the menu's run settings and starts the menu's own WaitLoad coroutine, so the
            // load follows the menu's normal path.
            WorldGeneration.runSettings = menu.runSettings;
            menu.StartCoroutine(menu.WaitLoad());
        }

        internal static void ApplyOnWorldAwake(WorldGeneration world)
        {
            // Maps the dropdown choice to a layer index and hands it to LayerRouting.DebugStart.
            // Choices 1–5 give 0–4. Choices 6 and 7 use the side-depth index from CustomDepth.
            // Choices 8–14 subtract 3, so 8 gives 5 and 14 gives 11.
            int choice = SelectedLayer();
            // Off, a loaded save, or a run not started through Launch leaves the world unchanged.
            if (choice <= 0 || SaveSystem.loadedRun) return;
            if (!runStartedFromDebug) return;
            // In the demo, only the first five layers and the two side depths can be chosen. A
            // skipped layer start gets no starter kit either.
            if (LayerRouting.Demo && choice > 7) { kitGivenFor = world; return; }

            // Only choices 6 and 7 carry a biome. All other choices pass Vanilla.
            LayerRouting.Biome biome = choice switch
            {
                7 => LayerRouting.Biome.Viscerae,
                6 => LayerRouting.Biome.Toxic,
                _ => LayerRouting.Biome.Vanilla,
            };
            // Choices 6 and 7 are side depths placed by the routing; the layers after them skip those two entries.
            int target = choice <= 5 ? choice - 1
                : choice <= 7 ? LayerRouting.CustomDepth(biome)
                : choice - 3;
            // A target beyond this world's layer count is skipped. Setting kitGivenFor makes
            // GiveStarterKit return at once for this world, so no kit is given either.
            if (target >= world.amountOfLayers) { kitGivenFor = world; return; }

            LayerRouting.DebugStart(world, target, biome);
        }

        /// <summary>
        /// Remembers the world that already got a kit, or whose layer start was skipped, so
        /// repeated calls for one world give it once and a normal start gives none.
        /// </summary>
        private static WorldGeneration? kitGivenFor;
        private static int kitItemCount;

        /// <summary>
        /// The tier's loadout, plus strength, dexterity and constitution experience scaled by depth.
        /// </summary>
        internal static void GiveStarterKit(WorldGeneration world)
        {
            // Compares by reference, so repeated calls for the same world return here, while a new
            // world object passes.
            if (kitGivenFor == world) return;
            int choice = SelectedLayer();
            if (choice <= 0 || SaveSystem.loadedRun) return;
            if (!runStartedFromDebug) return;
            // Recorded before any item is created, so a later call for this world gives nothing
            // even if an item fails part-way.
            kitGivenFor = world;

            Body body = PlayerCamera.main.body;

            // Experience grows linearly with biomeDepth. For example, depth 4 gives 840 strength,
            // 880 dexterity and 600 constitution.
            int depth = world.biomeDepth;
            body.skills.AddExp((int)Skill.SkillType.Strength, depth * 210f);
            body.skills.AddExp((int)Skill.SkillType.Dexterity, depth * 220f);
            body.skills.AddExp((int)Skill.SkillType.Constitution, depth * 150f);

            // Choices 8–14 are clamped to 7 and get the Viscerae kit. Choice 1 matches no case, so
            // it gets only the experience.
            switch (Mathf.Min(choice, 7))
            {
                case 2:
                    Give(body, "foliagebag");
                    Give(body, "slingbag");
                    Give(body, "emergencylight");
                    Give(body, "flimsyknife");
                    // The canteen is emptied and then filled with 150 ml of biochem.
                    GiveFilled(body, "canteen", "biochem", 150f);
                    GiveCraftable(body, 5);
                    break;
                case 3:
                    Give(body, "foliagebag", 2);
                    // Two distinct random ids from the container loot pool, or fewer if the pool
                    // is short or their wear slots are taken.
                    GiveRandom(body, "container", 2);
                    Give(body, "makeshifthelmet");
                    Give(body, "firestarter");
                    Give(body, "makeshiftdiggingtool");
                    Give(body, "machete");
                    GiveFilled(body, "canteen", "biochem", 300f);
                    GiveRandom(body, "water", 1);
                    GiveDressings(body, 1);
                    GiveRandom(body, "drug", 3);
                    GiveRandom(body, "utility", 2);
                    break;
                case 4:
                    Give(body, "bigpack");
                    // Excludes bigpack from the random containers, since one was just given.
                    GiveRandom(body, "container", 4, "bigpack");
                    Give(body, "makeshifthelmet");
                    Give(body, "pickaxe");
                    Give(body, "machete");
                    Give(body, "wrench");
                    Give(body, "flashlight");
                    GiveFilled(body, "saline", "biochem", 300f);
                    GiveDressings(body, 1);
                    GiveRandom(body, "drug", 4);
                    GiveRandom(body, "utility", 4);
                    GiveRandom(body, "water", 2);
                    break;
                case 5:
                    Give(body, "bigpack");
                    Give(body, "materialpouch");
                    Give(body, "belt");
                    Give(body, "gravbag");
                    GiveRandom(body, "container", 2);
                    Give(body, "bikehelmet");
                    GiveSomeOf(body, 1, "minilaserdrill", "plasmacutter");
                    GiveSomeOf(body, 1, "flashlight", "lantern");
                    GiveFilled(body, "saline", "biochem", 500f);
                    // Random.Range with ints excludes the upper bound, so this gives 2 or 3 small
                    // batteries.
                    Give(body, "smallbattery", UnityEngine.Random.Range(2, 4));
                    Give(body, "mediumbattery");
                    GiveDressings(body, UnityEngine.Random.Range(1, 3));
                    GiveRandom(body, "utility", 5);
                    GiveRandom(body, "water", 3);
                    GiveRandom(body, "drug", 5);
                    break;
                case 6:
                    Give(body, "bigpack");
                    Give(body, "materialpouch");
                    Give(body, "legpouch");
                    Give(body, "brokenbag");
                    Give(body, "gravbag");
                    GiveRandom(body, "container", 2);
                    Give(body, "bikehelmet");
                    GiveSomeOf(body, 1, "flashlight", "lantern");
                    GiveSomeOf(body, 1, "titaniummachete", "titaniumpickaxe");
                    Give(body, "titaniummultitool");
                    Give(body, "smallbattery", UnityEngine.Random.Range(3, 5));
                    Give(body, "mediumbattery", UnityEngine.Random.Range(1, 3));
                    // Gives 2 or 3 distinct dressings, because the upper bound is excluded.
                    GiveDressings(body, UnityEngine.Random.Range(2, 4));
                    GiveRandom(body, "utility", 5);
                    GiveRandom(body, "water", 3);
                    GiveRandom(body, "drug", 5);
                    // traumarig is listed twice, so with all slots free it is picked with chance 2
                    // in 4.
                    GiveSomeOf(body, 1, "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                    break;
                case 7:
                    Give(body, "bigpack");
                    Give(body, "materialpouch");
                    Give(body, "legpouch");
                    Give(body, "brokenbag");
                    Give(body, "gravbag");
                    GiveRandom(body, "container", 2);
                    Give(body, "riothelmet");
                    GiveSomeOf(body, 1, "flashlight", "lantern", "pulselantern");
                    GiveSomeOf(body, 1, "titaniummachete", "titaniumpickaxe");
                    Give(body, "titaniummultitool");
                    Give(body, "smallbattery", UnityEngine.Random.Range(3, 5));
                    Give(body, "mediumbattery", UnityEngine.Random.Range(1, 3));
                    Give(body, "pulsecore");
                    GiveDressings(body, 3);
                    GiveRandom(body, "utility", 5);
                    GiveRandom(body, "water", 3);
                    GiveRandom(body, "drug", 5);
                    // Two picks; the second re-checks slots, so a worn traumarig removes both of
                    // its entries from the second draw.
                    GiveSomeOf(body, 2, "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                    // A 50% chance of also adding bioluminescentgel.
                    if (UnityEngine.Random.value < 0.5f) Give(body, "bioluminescentgel");
                    break;
            }

            // Creates count copies at the player's position and stows each. An id that resolves
            // neither as a prefab nor through CUCoreLib gives nothing at all.
            static void Give(Body body, string id, int count = 1)
            {
                if (!Resolves(id)) return;
                for (int i = 0; i < count; i++)
                {
                    Item item = Utils.Create(id, body.transform.position).GetComponent<Item>();
                    Stow(body, item);
                    kitItemCount++;
                }
            }

            // Assumes the prefab has a WaterContainerItem. DrainAll runs first so only the given
            // liquid and amount are added to an emptied container.
            static void GiveFilled(Body body, string id, string liquid, float ml)
            {
                if (!Resolves(id)) return;
                GameObject go = Utils.Create(id, body.transform.position);
                WaterContainerItem container = go.GetComponent<WaterContainerItem>();
                container.DrainAll();
                container.AddLiquid(liquid, ml);
                Stow(body, go.GetComponent<Item>());
                kitItemCount++;
            }

            // Wearables for a free slot are put on; containers are held; everything else is loaded into
            // a carried container or held, with auto pick-up as the fallback.
            static void Stow(Body body, Item item)
            {
                // wearing means the item is wearable but its slot is already taken by another worn
                // item.
                bool wearing = item.Stats.wearable
                    && body.GetWearableBySlotID(item.Stats.wearSlotId) != null;
                // Wearables whose slot is free go to AutoPickUpItem.
                if (item.Stats.wearable && !wearing)
                {
                    body.AutoPickUpItem(item);
                    return;
                }
                // Containers go straight to a hand slot rather than into another container.
                if (item.container != null) { Hold(body, item); return; }
                // A wearable that cannot be worn is loaded into a carried container or held. If
                // both fail it falls through to the steps below.
                if (wearing && (TryLoad(body, item) || Hold(body, item))) return;
                // Items tagged noautopickup are passed to AutoPickUpItem directly, without loading
                // or holding.
                if (item.Stats.HasTag("noautopickup"))
                {
                    body.AutoPickUpItem(item);
                    return;
                }
                // AutoPickUpItem is the last resort when the item can neither be loaded nor held.
                if (!TryLoad(body, item) && !Hold(body, item)) body.AutoPickUpItem(item);
            }

            static bool Hold(Body body, Item item)
            {
                // Scans from the last slot to the first and uses the first empty slot that allows
                // pickup. Returns false when every slot is full or blocked.
                for (int slot = body.slots.Length - 1; slot >= 0; slot--)
                {
                    if (body.HoldingItem(slot) || !body.slots[slot].canPickUp) continue;
                    body.PickUpItem(item, slot, true);
                    return true;
                }
                return false;
            }

            static bool TryLoad(Body body, Item item)
            {
                // Walks the carried items, trying each container that accepts the item.
                foreach (Item carried in body.GetSurfaceInventoryItems())
                {
                    if (carried.container == null || !carried.container.CanHoldItem(item)) continue;
                    carried.container.LoadItem(item);
                    // Success is judged by the item being parented to the carrying item after
                    // LoadItem; otherwise the next container is tried.
                    if (item.transform.parent == carried.transform) return true;
                }
                return false;
            }

            static void GiveRandom(Body body, string category, int count, params string[] except)
            {
                // An unknown loot category gives nothing. The ids left after removing the excluded
                // ones are passed to GiveDistinct.
                if (!ItemLootPool.pool.TryGetValue(category, out List<string>? ids)) return;
                GiveDistinct(body, ids.Where(id => !except.Contains(id)), count);
            }

            // Dressings are picked by their `dressing` item tag.
            static void GiveDressings(Body body, int count)
                => GiveDistinct(body, Item.GlobalItems
                    .Where(kv => kv.Value.tags != null
                        && kv.Value.tags.Split(new[] { ',' }).Contains("dressing"))
                    .Select(kv => kv.Key), count);

            static void GiveDistinct(Body body, IEnumerable<string> ids, int count)
            {
                // Removes duplicate ids and shuffles them by random sort keys. Because Where and
                // Take are lazy, SlotFree is checked only as each id is reached, after earlier ids
                // have been given. So a second item for a slot just filled is skipped. Fewer than
                // count are given when too few ids qualify.
                foreach (string id in ids.Distinct().OrderBy(_ => UnityEngine.Random.value)
                             .Where(id => SlotFree(body, id)).Take(count)) Give(body, id);
            }

            static void GiveSomeOf(Body body, int count, params string[] ids)
            {
                // Each pick re-filters ids by free slot and picks one at random. Duplicate entries
                // raise an id's odds. Stops early when nothing is left.
                for (int i = 0; i < count; i++)
                {
                    string[] open = ids.Where(id => SlotFree(body, id)).ToArray();
                    if (open.Length == 0) return;
                    Give(body, Utils.PickRandom(open));
                }
            }

            // True for ids unknown to GlobalItems, for non-wearables, and for wearables whose slot
            // is empty.
            static bool SlotFree(Body body, string id)
                => !Item.GlobalItems.TryGetValue(id, out ItemInfo info) || !info.wearable
                   || body.GetWearableBySlotID(info.wearSlotId) == null;

            // Random results of simple recipes (below 10 INT, no repairs, no liquids).
            static void GiveCraftable(Body body, int count)
            {
                // Keeps recipes below 10 INT that are not repairs and whose result is a non-liquid
                // item with an id. Their result ids are deduplicated, shuffled and slot-filtered
                // lazily, as in GiveDistinct.
                foreach (string id in Recipes.recipes
                    .Where(r => r.INT < 10 && !r.isRepair && r.result is { isLiquid: false } result
                                && !string.IsNullOrEmpty(result.id))
                    .Select(r => r.result.id).Distinct()
                    .OrderBy(_ => UnityEngine.Random.value)
                    .Where(id => SlotFree(body, id)).Take(count))
                    Give(body, id);
            }
        }

        /// <summary>An id resolves when it has a prefab in Resources or is registered through CUCoreLib.</summary>
        private static bool Resolves(string id)
            => Resources.Load<GameObject>(id) != null
               || CUCoreLib.Registries.ItemRegistry.TryGetItemInfo(id, out _);

        /// <summary>Reports the patches on the menu start and body awake methods.</summary>
        internal static void LogPatchStatus()
        {
            // Reports the patches on PreRunScript.Start and Body.Awake. Methods that are
            // not found are skipped.
            foreach ((Type type, string name) in new[] { (typeof(PreRunScript), "Start"), (typeof(Body), "Awake") })
            {
                // AccessTools.Method returns null when the method is absent, so that entry is
                // skipped.
                MethodInfo? method = AccessTools.Method(type, name);
                if (method != null) Patches.LogStatus(method);
            }
        }

        /// <summary>
        /// Postfix on PreRunScript.Start, ordered after CUCoreLib's patches.
        /// </summary>
        [HarmonyPatch]
        internal static class MenuLaunchPatch
        {
            /// <summary>
            /// Set on the first menu start whatever the settings are, so auto-launch is tried at
            /// most once per session.
            /// </summary>
            private static bool consumed;

            [HarmonyPatch(typeof(PreRunScript), "Start")]
            [HarmonyPostfix]
            [HarmonyAfter("net.cucorelib")]
            private static void LaunchSelectedLayer(PreRunScript __instance)
            {
                if (consumed) return;
                consumed = true;
                // Auto-launch needs both a layer other than Off and the auto-launch option.
                if (SelectedLayer() <= 0 || !AutoLaunch()) return;
                Launch(__instance);
            }
        }

        /// <summary>
        /// Prefix on PreRunScript.StartRun that can take over the menu's start.
        /// </summary>
        [HarmonyPatch(typeof(PreRunScript), "StartRun")]
        internal static class ReplaceMenuStartPatch
        {
            [HarmonyPrefix]
            private static bool ReplaceStart(PreRunScript __instance)
            {
                // When not replacing, the flag is cleared so a normal start after an earlier debug
                // run is not treated as a debug run. Returning true lets the original StartRun
                // run.
                if (SelectedLayer() <= 0 || !ReplaceMenuStart())
                {
                    runStartedFromDebug = false;
                    return true;
                }

                // Returning false skips the original StartRun, since Launch starts the load
                // itself.
                Launch(__instance);
                return false;
            }
        }

        /// <summary>Adds a Play button right below the start layer option, for launching without replacing the menu start.</summary>
        [HarmonyPatch(typeof(SettingsMenu), "SelectTab", typeof(Setting.SettingCategory))]
        internal static class PlayButtonPatch
        {
            /// <summary>
            /// Runs after CUCoreLib, whose rows are expected to be in ___spawnedSettings already.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyAfter("net.cucorelib")]
            private static void AddPlayButton(SettingsMenu __instance, Setting.SettingCategory category,
                List<GameObject> ___spawnedSettings)
            {
                // Finds the start layer option's position among this tab's settings. It assumes
                // the spawned rows follow the same order.
                int settingIndex = Settings.GetAllSettings()
                    .Where(s => s.category == category).ToList()
                    .FindIndex(s => s.name == LayerId);
                // Returns when another tab is shown or the index has no spawned row.
                if (settingIndex < 0 || settingIndex >= ___spawnedSettings.Count) return;

                RectTransform anchor = ___spawnedSettings[settingIndex].GetComponent<RectTransform>();
                GameObject panel = Utils.Create("Special/GameSettingInput", __instance.content);
                RectTransform panelRect = panel.GetComponent<RectTransform>();
                float panelHeight = panelRect.sizeDelta.y;
                // Rows lower on screen than the anchor are moved down by the panel's height to
                // open a gap.
                foreach (GameObject existing in ___spawnedSettings)
                {
                    RectTransform row = existing.GetComponent<RectTransform>();
                    if (row.anchoredPosition.y < anchor.anchoredPosition.y)
                        row.anchoredPosition -= new Vector2(0f, panelHeight);
                }
                // Places the panel directly under the anchor, assuming centred pivots. For
                // example, anchor height 40 and panelHeight 30 put it 35 lower.
                panelRect.anchoredPosition = anchor.anchoredPosition - new Vector2(0f, (anchor.sizeDelta.y + panelHeight) * 0.5f);
                // Grows the scroll content by the same height so the last row stays reachable.
                __instance.content.sizeDelta += new Vector2(0f, panelHeight);

                // Child 0 is taken as the row's label and cleared, and child 1 as its button,
                // relabelled Play.
                panel.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text = "";
                Button button = panel.transform.GetChild(1).GetComponent<Button>();
                button.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "Play";
                // Enabled only while a pre-run menu exists and no world has been generated.
                button.interactable = PreRunScript.instance != null && WorldGeneration.world == null;
                button.onClick.AddListener(() =>
                {
                    // Re-checks the menu at click time, since it can be gone by then.
                    if (PreRunScript.instance == null) return;
                    Launch(PreRunScript.instance);
                    __instance.Close();
                });
                // The panel is added to the list so it is kept with the tab's other spawned rows.
                ___spawnedSettings.Add(panel);
            }
        }

        // Sets the chosen character on every body that awakes during a debug-started run that is not a loaded save.
        [HarmonyPatch(typeof(Body), "Awake")]
        internal static class CharacterPatch
        {
            /// <summary>
            /// As a prefix, this sets charType before the original Awake runs.
            /// </summary>
            [HarmonyPrefix]
            private static void ApplyCharacter(Body __instance)
            {
                // Loaded saves and normal starts keep their own character.
                if (!runStartedFromDebug || SaveSystem.loadedRun) return;
                __instance.charType = SelectedCharacter();
            }
        }
    }
}
