/*
 * Custom_Structures is patched only when its GUID is among the chainloader's plug-ins and both its
 * loader and metadata parser types resolve. On each of them, a prefix takes over
 * NormalizeSpawnCounts for arrays longer than five: the prefix sets __result and returns false, so
 * the original never runs. Null arrays and arrays of five or fewer are left to the original.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;

namespace NewDescents
{
    // When Custom_Structures is loaded, spawn-count arrays longer than five are kept whole
    // instead of being normalized.
    internal static class CustomStructuresCompatibility
    {
        private const string CustomStructuresGuid = "com.valnora.morestructures";

        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(CustomStructuresGuid))
                return;

            var loader = AccessTools.TypeByName("Custom_Structures.StructureLoader");
            var metadataParser = AccessTools.TypeByName("Custom_Structures.CommunityStructureMetadataParser");
            if (loader == null || metadataParser == null)
                return;

            Patch(harmony, loader, "KeepSpawnCounts", "StructureLoader");
            Patch(harmony, metadataParser, "KeepMetadataSpawnCounts", "CommunityStructureMetadataParser");
        }
        private static void Patch(Harmony harmony, Type target, string prefixName, string label)
        {
            // Only the overload taking a single int[] is patched. If it is not found, that type is
            // left unpatched.
            var method = AccessTools.Method(target, "NormalizeSpawnCounts", new[] { typeof(int[]) });
            if (method == null)
                return;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(CustomStructuresCompatibility), prefixName));
        }

        private static bool KeepSpawnCounts(int[] raw, ref int[] __result)
        {
            // For example, a 7-long array comes back as a copy of all 7 counts, while a 5-long one
            // goes through the original normalizing.
            if (raw == null || raw.Length <= 5)
                return true;
            __result = (int[])raw.Clone();
            return false;
        }

        /// <summary>
        /// This is the same as KeepSpawnCounts under another parameter name. Harmony binds a
        /// prefix's arguments to the original's parameters by name, so the parser's overload needs
        /// its own prefix.
        /// </summary>
        private static bool KeepMetadataSpawnCounts(int[] counts, ref int[] __result)
        {
            if (counts == null || counts.Length <= 5)
                return true;
            __result = (int[])counts.Clone();
            return false;
        }
    }
}
