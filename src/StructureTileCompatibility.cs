/*
 * Structures are registered through a wrapper that turns on a thread-local flag. While the flag is
 * on, a prefix on grid parsing rewrites the glyph maps: each entity glyph whose value resolves to
 * a tile index becomes a block glyph with that index. The caller's dictionaries are copied before
 * the first change, so they are left as they were.
 */
using System.Collections.Generic;
using CUCoreLib.Registries;
using HarmonyLib;

namespace NewDescents
{
    // While this mod registers its structures, entity-map glyphs that name a registered tile are
    // moved into the block map so they are placed as tiles instead of entities.
    [HarmonyPatch(typeof(StructureRegistry), nameof(StructureRegistry.ParseStringGrid))]
    internal static class StructureTileCompatibility
    {
        [System.ThreadStatic]
        private static bool registeringStructure;
        internal static bool Register(string id, string resourcePath)
        {
            // The previous value is restored rather than cleared, so a nested registration on the
            // same thread keeps the flag set for the outer call.
            bool previous = registeringStructure;
            registeringStructure = true;
            try { return StructureRegistry.RegisterFromEmbeddedJson(id, resourcePath, typeof(Plugin).Assembly); }
            finally { registeringStructure = previous; }
        }

        [HarmonyPrefix]
        private static void ResolveTileMarkers(ref Dictionary<char, int> blockMap, ref Dictionary<char, string> entityMap,
                                               ref Dictionary<char, int> liquidMap)
        {
            if (!registeringStructure || entityMap == null) return;

            // The loop walks this original map while changes go to copies, so it never modifies
            // the dictionary it is enumerating.
            Dictionary<char, string> sourceEntities = entityMap;
            foreach (var entry in sourceEntities)
            {
                // '*' and '0' stay entity glyphs even if their value names a tile.
                if (entry.Key == '*' || entry.Key == '0' ||
                    !TileRegistry.TryGetIndex(entry.Value, out ushort tileIndex)) continue;

                // Copies are made on the first match only. If no glyph names a tile, the caller's
                // maps pass through untouched.
                if (ReferenceEquals(entityMap, sourceEntities))
                {
                    blockMap = new Dictionary<char, int>(blockMap);
                    entityMap = new Dictionary<char, string>(entityMap);
                    if (liquidMap != null) liquidMap = new Dictionary<char, int>(liquidMap);
                }
                // For example, 'T' mapped to a tile id that resolves to index 12 becomes
                // blockMap['T'] = 12, and 'T' is dropped from the entity and liquid maps.
                blockMap[entry.Key] = tileIndex;
                entityMap.Remove(entry.Key);
                liquidMap?.Remove(entry.Key);
            }
        }
    }
}
