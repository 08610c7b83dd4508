/*
 * Keeps one registry set per kind of storage building on a map, filled by spawn and despawn
 * notifications. Each change only sets a dirty flag. On the next tick the networks are rebuilt in
 * one pass: registered buildings touching along cardinal edges are flood-filled into
 * StorageNetwork objects, and each building is mapped to its network. Every 60 ticks each network
 * gets one rebalance step with a budget of 4 stack moves. Batching changes this way means many
 * spawns in one tick cause a single rebuild.
 */
using System.Collections.Generic;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// Per-map component that flood-fills the cable network into discrete
    /// sub-networks (cardinal adjacency for cables/servers/terminals/beacons).
    /// Rebuilds the network graph only when something changes.
    /// </summary>
    public class StorageNetworkManager : MapComponent
    {
        private readonly HashSet<Building_StorageCable> _allCables = new HashSet<Building_StorageCable>();
        private readonly HashSet<Building_StorageServer> _allServers = new HashSet<Building_StorageServer>();
        private readonly HashSet<Building_StorageTerminal> _allTerminals = new HashSet<Building_StorageTerminal>();
        private readonly HashSet<Building_StorageTradeBeacon> _allTradeBeacons = new HashSet<Building_StorageTradeBeacon>();
        /// <summary>
        /// Replaced wholesale on every rebuild, so StorageNetwork objects held from before a
        /// rebuild no longer reflect the map.
        /// </summary>
        private readonly List<StorageNetwork> _networks = new List<StorageNetwork>(2);
        /// <summary>
        /// Filled during a rebuild. Despawn notices remove a building's entry at once, so
        /// GetNetworkOf returns null for it even before the next rebuild.
        /// </summary>
        private readonly Dictionary<Thing, StorageNetwork> _networkOfBuilding = new Dictionary<Thing, StorageNetwork>(64);
        private int _nextNetworkId = 1;
        private bool _dirty;

        public IReadOnlyList<StorageNetwork> Networks => _networks;

        /// <summary>Live view of registered cables on this map. Do not modify.</summary>
        public IReadOnlyCollection<Building_StorageCable> AllCables => _allCables;

        /// <summary>Live view of registered servers on this map. Do not modify.</summary>
        public IReadOnlyCollection<Building_StorageServer> AllServers => _allServers;

        /// <summary>Live view of registered terminals on this map. Do not modify.</summary>
        public IReadOnlyCollection<Building_StorageTerminal> AllTerminals => _allTerminals;

        /// <summary>Live view of registered trade beacons on this map. Do not modify.</summary>
        public IReadOnlyCollection<Building_StorageTradeBeacon> AllTradeBeacons => _allTradeBeacons;

        public StorageNetworkManager(Map map) : base(map)
        {
        }

        /// <summary>
        /// A null map gives null instead of throwing.
        /// </summary>
        public static StorageNetworkManager For(Map map)
        {
            return map?.GetComponent<StorageNetworkManager>();
        }

        // ---------- Registration (called by building lifecycle) ----------

        public void NotifyCableSpawned(Building_StorageCable cable)
        {
            // HashSet.Add returns false for a duplicate, so a repeated spawn notice neither logs
            // nor schedules a rebuild.
            if (_allCables.Add(cable))
            {
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Cable spawned at {cable.Position}. Total cables: {_allCables.Count}");
                RequestRebuild();
            }
        }

        public void NotifyCableDespawned(Building_StorageCable cable)
        {
            if (_allCables.Remove(cable))
            {
                // The despawned cable stays in its network's Cables set until the next rebuild.
                // Only the lookup entry goes now.
                _networkOfBuilding.Remove(cable);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Cable despawned at {cable.Position}. Total cables: {_allCables.Count}");
                RequestRebuild();
            }
        }

        public void NotifyServerSpawned(Building_StorageServer server)
        {
            if (_allServers.Add(server))
            {
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Server '{server.def.defName}' spawned at {server.Position}. Total servers: {_allServers.Count}");
                RequestRebuild();
            }
        }

        public void NotifyServerDespawned(Building_StorageServer server)
        {
            if (_allServers.Remove(server))
            {
                _networkOfBuilding.Remove(server);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Server '{server.def.defName}' despawned at {server.Position}. Total servers: {_allServers.Count}");
                RequestRebuild();
            }
        }

        public void NotifyTerminalSpawned(Building_StorageTerminal terminal)
        {
            if (_allTerminals.Add(terminal))
            {
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Terminal spawned at {terminal.Position}. Total terminals: {_allTerminals.Count}");
                RequestRebuild();
            }
        }

        public void NotifyTerminalDespawned(Building_StorageTerminal terminal)
        {
            if (_allTerminals.Remove(terminal))
            {
                _networkOfBuilding.Remove(terminal);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Terminal despawned at {terminal.Position}. Total terminals: {_allTerminals.Count}");
                RequestRebuild();
            }
        }

        public void NotifyTradeBeaconSpawned(Building_StorageTradeBeacon beacon)
        {
            if (_allTradeBeacons.Add(beacon))
            {
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Trade beacon spawned at {beacon.Position}. Total beacons: {_allTradeBeacons.Count}");
                RequestRebuild();
            }
        }

        public void NotifyTradeBeaconDespawned(Building_StorageTradeBeacon beacon)
        {
            if (_allTradeBeacons.Remove(beacon))
            {
                _networkOfBuilding.Remove(beacon);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Trade beacon despawned at {beacon.Position}. Total beacons: {_allTradeBeacons.Count}");
                RequestRebuild();
            }
        }

        // ---------- Network rebuild ----------

        public void RequestRebuild()
        {
            // Only the first request in a tick logs. Later requests find the flag already set.
            if (!_dirty)
            {
                _dirty = true;
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Network rebuild scheduled");
            }
        }

        /// <summary>
        /// Interval in ticks between rebalance steps (once per second at
        /// 60 ticks per second).
        /// </summary>
        private const int RebalanceInterval = 60;

        /// <summary>
        /// Max stacks moved per network per rebalance cycle, keeping per-second
        /// CPU bounded regardless of stockpile size.
        /// </summary>
        private const int RebalanceMovesPerNetwork = 4;

        public override void MapComponentTick()
        {
            // The rebuild runs before the rebalance check, so a rebalance on the same tick sees
            // the current network layout.
            if (_dirty)
            {
                // Cleared before rebuilding, so a request made during the rebuild schedules
                // another one.
                _dirty = false;
                RebuildNetworks();
            }

            // Periodic rebalance to roll items from low → high priority servers over time.
            if (Find.TickManager.TicksGame % RebalanceInterval == 0)
            {
                RebalanceNetworks();
            }
        }

        private void RebalanceNetworks()
        {
            if (_networks.Count == 0) return;
            // Times all rebalance steps together under one sample name.
            long t0 = Profiler.StartSample();
            for (int i = 0; i < _networks.Count; i++)
            {
                _networks[i].RebalanceStep(RebalanceMovesPerNetwork);
            }
            Profiler.EndSample("NetworkRebalance", t0);
        }

        private void RebuildNetworks()
        {
            long t0 = Profiler.StartSample();
            _networks.Clear();
            _networkOfBuilding.Clear();
            // IDs restart from 1, so an ID is only meaningful within one rebuild.
            _nextNetworkId = 1;

            int total = _allCables.Count + _allServers.Count + _allTerminals.Count + _allTradeBeacons.Count;
            if (total == 0)
            {
                // This message is logged whether or not debug mode is on.
                Log.Message("[SN] Network rebuild: 0 networks (no buildings).");
                Profiler.EndSample("NetworkRebuild", t0);
                return;
            }

            // Collect every registered building as a graph node
            var nodeSet = new HashSet<Thing>(total);
            foreach (var c in _allCables) nodeSet.Add(c);
            foreach (var s in _allServers) nodeSet.Add(s);
            foreach (var t in _allTerminals) nodeSet.Add(t);
            foreach (var b in _allTradeBeacons) nodeSet.Add(b);

            // Flood-fill connected components
            var visited = new HashSet<Thing>(total);
            var queue = new Queue<Thing>();

            // Each node not yet visited starts a new network, then a breadth-first search claims
            // everything reachable from it.
            foreach (var node in nodeSet)
            {
                if (visited.Contains(node)) continue;

                var network = new StorageNetwork { NetworkId = _nextNetworkId++ };
                _networks.Add(network);

                queue.Clear();
                queue.Enqueue(node);
                // Nodes are marked visited when queued rather than when dequeued, so each one is
                // queued and added to a network once.
                visited.Add(node);

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    AddBuildingToNetwork(cur, network);

                    // Check all neighbors of all occupied cells
                    foreach (var occupiedCell in GenAdj.OccupiedRect(cur))
                    {
                        // Checks the four cardinal neighbors of every occupied cell. A multi-cell
                        // building therefore connects through any edge cell. Example: a cable
                        // beside just one cell of a 2×2 server joins it.
                        for (int i = 0; i < 4; i++)
                        {
                            var neighborPos = occupiedCell + GenAdj.CardinalDirections[i];
                            if (!neighborPos.InBounds(map)) continue;

                            // A cell can hold many things. Only those in nodeSet, the registered
                            // storage buildings, join the network.
                            foreach (var neighbor in map.thingGrid.ThingsListAt(neighborPos))
                            {
                                if (visited.Contains(neighbor)) continue;
                                if (!nodeSet.Contains(neighbor)) continue;
                                visited.Add(neighbor);
                                queue.Enqueue(neighbor);
                            }
                        }
                    }
                }
            }

            if (StorageNetworkMod.Debug)
            {
                Log.Message($"[SN] Network rebuild: {_networks.Count} networks, {_allCables.Count} cables, {_allServers.Count} servers, {_allTerminals.Count} terminals, {_allTradeBeacons.Count} beacons");
                foreach (var net in _networks)
                {
                    Log.Message($"[SN]   {net}");
                    // Extra diagnostics
                    foreach (var server in net.Servers)
                    {
                        Log.Message($"[SN]     server '{server.def.defName}' at {server.Position}: " +
                            $"powered={server.IsPowered}, priority={server.GetStoreSettings()?.Priority.ToString() ?? "null"}, " +
                            $"stacks={server.GetStackCount()}/{server.MaxStacks}, " +
                            $"items={server.GetTotalCount()}, faction={server.Faction?.Name ?? "null"}");
                    }
                    foreach (var terminal in net.Terminals)
                    {
                        Log.Message($"[SN]     terminal at {terminal.Position}: " +
                            $"priority={terminal.GetStoreSettings()?.Priority.ToString() ?? "null"}, " +
                            $"legacyContainer={terminal.InnerContainer?.Count ?? -1} stacks, " +
                            $"faction={terminal.Faction?.Name ?? "null"}");
                    }
                    foreach (var beacon in net.TradeBeacons)
                    {
                        Log.Message($"[SN]     beacon at {beacon.Position}: powered={beacon.IsPowered}");
                    }
                }
            }

            Profiler.EndSample("NetworkRebuild", t0);
        }

        /// <summary>
        /// Sorts a node into the matching set by its runtime type. Every node is mapped in the
        /// lookup, matched or not.
        /// </summary>
        private void AddBuildingToNetwork(Thing thing, StorageNetwork network)
        {
            if (thing is Building_StorageCable cable)
                network.Cables.Add(cable);
            else if (thing is Building_StorageServer server)
                network.Servers.Add(server);
            else if (thing is Building_StorageTerminal terminal)
                network.Terminals.Add(terminal);
            else if (thing is Building_StorageTradeBeacon beacon)
                network.TradeBeacons.Add(beacon);

            _networkOfBuilding[thing] = network;
        }

        /// <summary>Get the network a building belongs to (after a rebuild).</summary>
        public StorageNetwork GetNetworkOf(Thing building)
        {
            // Null for buildings that are not registered or that despawned since the last rebuild.
            return _networkOfBuilding.TryGetValue(building, out var net) ? net : null;
        }
    }
}
