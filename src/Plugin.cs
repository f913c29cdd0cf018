/*
 * Bootstraps the mod under BepInEx: Awake registers settings, event hooks, Harmony patches, tiles,
 * structures and reloadable content, then logs the status of each patch set, while Start installs
 * the compatibility patches and runs a version check, and LateUpdate drives one per-frame update.
 * A single Harmony instance keyed by ModGUID is shared by PatchAll and every installer that takes
 * it. Content from the two biomes, ToxicCaverns and Viscerae, is registered in three stages: tiles
 * in Awake, structures right after, then buildings, materials, liquids and recipes through the
 * reloadable path once hot reload is enabled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using CUCoreLib.Registries;
using HarmonyLib;
using System;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// BepInEx refuses to load the mod without CUCoreLib; the soft dependencies only order loading
    /// when those mods are present and never block it.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(QoLUnknownGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WmitfGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CustomStructuresGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TogetherGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID names the Harmony instance, the hot-reload registration, the version check
        /// and the owner passed to WMITF for each Strider part.
        /// </summary>
        public const string ModGUID = "net.valnora.newdescents";
        public const string ModName = "New Descents";
        public const string ModVersion = "1.1.0";

        // The attribution line: the whole phrase compressed to 70% and coloured over a
        // white-to-blue span, one letter per colour stop.
        internal const string BrandTag = "<size=70%>" +
            "<color=#FFFFFF>(</color><color=#F7FAFC>N</color><color=#F0F5FA>e</color><color=#E8F0F7>w</color><color=#E1EBF5> </color>" +
            "<color=#D9E6F2>D</color><color=#D1E1EF>e</color><color=#CADDED>s</color><color=#C2D8EA>c</color><color=#BAD3E7>e</color>" +
            "<color=#B3CEE5>n</color><color=#ABC9E2>t</color><color=#A4C4E0>s</color><color=#9CBFDD>)</color></size>";

        private const string QoLUnknownGuid = "org.bepinex.plugins.qol_unknown";
        private const string WmitfGuid = "com.valnora.whatmodisthisfrom";
        private const string CustomStructuresGuid = "com.valnora.morestructures";
        internal const string TogetherGuid = "CasualtiesMP";

        internal static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Created with the plugin and passed to every method that installs patches, so all of this
        /// mod's patches share one Harmony id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(ModGUID);

        // WMITF keys its custom-building rows by mod GUID, so every part of the Elder Strider
        // is registered under this mod.
        private BaseUnityPlugin Wmitf =>
            Chainloader.PluginInfos.TryGetValue(WmitfGuid, out var info)
            && info.Metadata.Version >= new System.Version(1, 0, 1)
            ? info.Instance : null;

        /// <summary>
        /// Settings, routing and route persistence are registered before PatchAll and the full-game
        /// patches, and every LogPatchStatus call comes after all patching so it reports the final
        /// state.
        /// </summary>
        private void Awake()
        {
            // Assigned first because the other classes log through the static Plugin.Logger,
            // including the warnings in QoLSaveArt.
            Logger = base.Logger;
            DebugStartLayer.Register();
            VisceraeHeartbeat.RegisterSetting();
            EffectsQuality.RegisterSetting();
            LayerRouting.Register();
            LayerRoutePersistence.Register(harmony);
            // Routes CUCoreLib's heal and last-stand notifications to ConditionResets.
            CUCoreLib.Helpers.CUCoreUtils.OnHealPlayer += ConditionResets.OnHealed;
            CUCoreLib.Helpers.CUCoreUtils.OnLastStand += ConditionResets.OnLastStand;
            MultiplayerCompat.Register();
            // Applies every attribute-declared patch class in the assembly, such as
            // ChunkTiles.SetBlockPatch and StoryFragments; QoLSaveArt carries no attribute and is
            // patched by hand from Start.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Patches.InstallFullGamePatches(harmony);
            ToxicCaverns.Initialize();
            Viscerae.Initialize();
            UniqueTooltips.Initialize();
            LayerDialogue.RegisterLocale();
            LoadingTips.RegisterLocale();
            LimbConditionTips.RegisterLocale();
            ToxicCaverns.RegisterTiles();
            Viscerae.RegisterTiles();
            RegisterStructures();
            // Hot reload is enabled for this GUID before the reloadable content below is
            // registered.
            CUCoreLib.ContentReload.ContentReloadManager.EnableHotReload(ModGUID);
            RegisterReloadable();
            RegisterWmitfAttribution();
            Patches.LogWorldGenerationPatchStatus();
            Patches.TalkerMarkupRevealPatch.LogPatchStatus();
            DebugStartLayer.LogPatchStatus();
            LiquidVisuals.LogPatchStatus();
            VisceraeRadiationLine.LogPatchStatus();
            VisceraeHazards.LogPatchStatus();
            ParasiteReductionPatches.LogPatchStatus();
            VisceraeBubbleShield.LogPatchStatus();
            VisceraeThornSlinger.LogPatchStatus();
            HemostaticAssimilator.LogPatchStatus();
            CarmineContainers.LogPatchStatus();
            CarmineSymbiosis.LogPatchStatus();
            InfiniteSteak.LogPatchStatus();
            BloodvineCordage.LogPatchStatus();
            VisceraeBileCup.LogPatchStatus();
            HematiteWeaver.LogPatchStatus();
            VisceraeAssimilation.LogPatchStatus();
            VisceraeMaterialRegen.LogPatchStatus();
            UniqueTooltips.LogPatchStatus();
            ElderWallStriderBehaviour.LogPatchStatus();
            Logger.LogInfo("Ad astra per aspera.");
            Logger.LogInfo("Here be dragons~");
        }

        /// <summary>
        /// Six structures, each loaded from an embedded ms2.json resource under the id given here.
        /// </summary>
        private static void RegisterStructures()
        {
            RegisterStructure("dunerest", "NewDescents.DuneRest.ms2.json");
            RegisterStructure("livingslime", "NewDescents.LivingSlime.ms2.json");
            RegisterStructure("wastepipe", "NewDescents.WastePipe.ms2.json");
            RegisterStructure("sancturary", "NewDescents.Sancturary.ms2.json");
            RegisterStructure("batteryreststation", "NewDescents.BatteryRestStation.ms2.json");
            RegisterStructure("ancientcache", "NewDescents.AncientCache.ms2.json");
        }

        /// <summary>
        /// Compatibility installers run here rather than in Awake; QoLSaveArt.Install, for one,
        /// checks the Chainloader itself and returns quietly when its target mod is absent.
        /// </summary>
        private void Start()
        {
            GringlevineRopeCompatibility.Install(harmony);
            CustomStructuresCompatibility.Install(harmony);
            Patches.QoLTransitionCompatibility.Install(harmony);
            QoLSaveArt.Install(harmony);
            try
            {
                // Resolved by reflection on the exact (string, Action<string, string>) signature;
                // if no such overload exists GetMethod yields null and the call is skipped.
                var check = typeof(CUCoreLib.Helpers.CUCoreUtils).GetMethod("CheckModVersion",
                    new System.Type[] { typeof(string), typeof(Action<string, string>) });
                // No callback is passed, and any exception is swallowed so the hot-refresh setup
                // below still runs.
                check?.Invoke(null, new object[] { ModGUID, null });
            }
            catch (Exception) { }
            CUCoreLib.ContentReload.ContentReloadManager.ConfigureAutoHotRefresh(ModGUID, false, out _);
        }

        private void LateUpdate()
        {
            GringlevineLightCulling.Update();
        }

        /// <summary>
        /// Spawn counts are set to five zeros only when the tile registration reports success; a
        /// failed registration leaves the registry untouched.
        /// </summary>
        private static void RegisterStructure(string id, string resourcePath)
        {
            if (StructureTileCompatibility.Register(id, resourcePath))
                StructureRegistry.TrySetSpawnCounts(id, new int[] { 0, 0, 0, 0, 0 });
        }

        /// <summary>
        /// Each biome registers buildings, then materials and liquids, then recipes, and Viscerae's
        /// moodles come last.
        /// </summary>
        private static void RegisterReloadable()
        {
            ToxicCaverns.RegisterBuildings();
            ToxicCaverns.RegisterMaterialsAndLiquids();
            ToxicCaverns.RegisterRecipes();

            Viscerae.RegisterBuildings();
            Viscerae.RegisterMaterialsAndLiquids();
            Viscerae.RegisterRecipes();
            VisceraeHazards.RegisterMoodles();
        }

        /// <summary>
        /// Goes ahead only when WMITF is loaded at version 1.0.1 or later and exposes
        /// RegisterBuildingEntity(string, string); each Strider part id is sent with ModGUID, and
        /// an exception from any call ends the loop for the parts after it.
        /// </summary>
        private void RegisterWmitfAttribution()
        {
            var wmitf = Wmitf;
            if (wmitf == null) return;
            var register = wmitf.GetType().GetMethod("RegisterBuildingEntity",
                new System.Type[] { typeof(string), typeof(string) });
            if (register == null) return;
            try
            {
                foreach (var partId in ElderWallStriderBehaviour.PartBuildingIds)
                    register.Invoke(wmitf, new object[] { partId, ModGUID });
            }
            catch (System.Exception) { }
        }
    }
}
