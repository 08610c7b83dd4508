/*
 * Keeps a static, per-map list of terminals across all loaded maps. Register and Unregister look
 * up the list through the terminal's current Map, so both must be called while the terminal still
 * has one. GetTerminals returns the live list, or a shared empty one.
 */
using System.Collections.Generic;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// Static registry of all live terminals across all loaded maps.
    /// Maintained by Building_StorageTerminal SpawnSetup / DeSpawn.
    /// </summary>
    public static class TerminalRegistry
    {
        private static readonly Dictionary<Map, List<Building_StorageTerminal>> _byMap
            = new Dictionary<Map, List<Building_StorageTerminal>>();
        /// <summary>
        /// Shared empty result for maps with no entry. Callers must not add to it.
        /// </summary>
        private static readonly List<Building_StorageTerminal> _empty = new List<Building_StorageTerminal>(0);

        public static void Register(Building_StorageTerminal terminal)
        {
            Map m = terminal?.Map;
            // Terminals without a map are silently ignored.
            if (m == null) return;
            if (!_byMap.TryGetValue(m, out var list))
            {
                list = new List<Building_StorageTerminal>();
                _byMap[m] = list;
            }
            // A linear Contains check keeps a terminal from being listed twice.
            if (!list.Contains(terminal))
                list.Add(terminal);
        }

        public static void Unregister(Building_StorageTerminal terminal)
        {
            Map m = terminal?.Map;
            // If Map is already null at this point, the terminal stays listed under its old map.
            if (m == null) return;
            if (_byMap.TryGetValue(m, out var list))
                list.Remove(terminal);
        }

        public static List<Building_StorageTerminal> GetTerminals(Map map)
        {
            if (map == null) return _empty;
            // Returns the registry's own list. Callers must not modify it, and should copy it if
            // terminals may register or unregister while they iterate.
            return _byMap.TryGetValue(map, out var list) ? list : _empty;
        }
    }
}
