/*
 * Groups one physically connected set of cables, servers, terminals and trade beacons, and answers
 * content queries by summing over its powered servers. Totals are cached and rebuilt only when a
 * hash of each server's IndexVersion and power state changes. TryStore tries servers from highest
 * to lowest priority. TryWithdraw and WithdrawInto walk the servers in set order. RebalanceStep
 * moves whole stacks from lower- to higher-priority powered servers, within a move budget. The
 * aggregate dictionaries and lists are handed to callers directly, so callers share them and they
 * change whenever the cache rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// A network is a flood-filled cluster of cables / servers / terminals /
    /// trade beacons that are physically connected.  A terminal stores into
    /// any server in the same network.  Multiple disconnected networks on the
    /// same map are supported.
    /// </summary>
    public class StorageNetwork
    {
        /// <summary>
        /// StorageNetworkManager fills these sets during a rebuild, and each registered building is
        /// added to exactly one network per rebuild.
        /// </summary>
        public readonly HashSet<Building_StorageCable> Cables = new HashSet<Building_StorageCable>();
        public readonly HashSet<Building_StorageServer> Servers = new HashSet<Building_StorageServer>();
        public readonly HashSet<Building_StorageTerminal> Terminals = new HashSet<Building_StorageTerminal>();
        public readonly HashSet<Building_StorageTradeBeacon> TradeBeacons = new HashSet<Building_StorageTradeBeacon>();

        /// <summary>
        /// Set by the manager from a counter that restarts at 1 on every rebuild, so the same
        /// physical network can get a different ID after a rebuild.
        /// </summary>
        public int NetworkId;

        // ---------- Passive-trade helpers ----------

        /// <summary>True if at least one trade beacon in this network is powered.</summary>
        public bool HasPoweredTradeBeacon
        {
            get
            {
                // Finding one powered beacon is enough. An empty set gives false.
                foreach (var b in TradeBeacons)
                {
                    if (b.IsPowered) return true;
                }
                return false;
            }
        }

        // ---------- Aggregate cache ----------

        private int _aggregateVersion = int.MinValue;
        /// <summary>
        /// These fields hold the aggregate built for the hash stored in _aggregateVersion, which
        /// starts at int.MinValue so that the first query builds the cache.
        /// </summary>
        private int _aggregateTotalCount;
        private int _aggregateStackCount;
        private float _aggregateTotalMass;
        private readonly Dictionary<ThingDef, int> _aggregateTotalByDef = new Dictionary<ThingDef, int>(32);
        /// <summary>
        /// Per-def lists of references to stacks held by servers. Rebuilds clear these lists in
        /// place instead of removing them, so a def that disappears keeps an empty list.
        /// </summary>
        private readonly Dictionary<ThingDef, List<Thing>> _aggregateStacksByDef = new Dictionary<ThingDef, List<Thing>>(32);
        private readonly List<ThingDef> _aggregateDistinctDefs = new List<ThingDef>(32);
        /// <summary>
        /// Shared empty result for defs the network has never held. Callers must not add to it.
        /// </summary>
        private static readonly List<Thing> _emptyList = new List<Thing>(0);

        /// <summary>
        /// Reusable buffer for rebalancing. Stable singleton — avoids allocating
        /// a fresh list every rebalance cycle.
        /// </summary>
        private readonly List<Building_StorageServer> _rebalanceBuf = new List<Building_StorageServer>(8);

        /// <summary>
        /// Cheap content hash based on server count + index versions + powered states.
        /// Detects structural changes AND item add/remove without per-frame rebuilds.
        /// </summary>
        private int ComputeContentHash()
        {
            // Seeds the hash with the server count, then folds in each server's IndexVersion and a
            // 0/1 power bit using multiplier 31, wrapping on overflow. Example: one powered server
            // with IndexVersion 5 gives h = 1, then 1*31+5 = 36, then 36*31+1 = 1117.
            int h = Servers.Count;
            foreach (var s in Servers)
            {
                h = unchecked(h * 31 + s.IndexVersion);
                h = unchecked(h * 31 + (s.IsPowered ? 1 : 0));
            }
            return h;
        }

        private void EnsureAggregateValid()
        {
            int hash = ComputeContentHash();
            // A matching hash means no server's index version or power state has changed, so the
            // cached totals are kept as they are.
            if (hash == _aggregateVersion) return;

            _aggregateTotalByDef.Clear();
            // Only the lists are emptied, so their storage is reused. Their dictionary keys
            // survive, which is why GetStacksByDef can return an empty list for a def that is
            // gone.
            foreach (var kv in _aggregateStacksByDef) kv.Value.Clear();
            _aggregateDistinctDefs.Clear();
            _aggregateTotalCount = 0;
            _aggregateStackCount = 0;
            _aggregateTotalMass = 0f;

            foreach (var server in Servers)
            {
                // Contents of unpowered servers are left out of every total, stack list and
                // distinct-def list.
                if (!server.IsPowered) continue;

                _aggregateTotalCount += server.GetTotalCount();
                _aggregateStackCount += server.GetStackCount();
                _aggregateTotalMass += server.GetTotalMass();

                foreach (var def in server.GetDistinctDefs())
                {
                    // total
                    int cur;
                    // cur is 0 when the def is new. The known flag makes sure each def enters the
                    // distinct list once, in the order it is first met.
                    bool known = _aggregateTotalByDef.TryGetValue(def, out cur);
                    _aggregateTotalByDef[def] = cur + server.GetTotalByDef(def);
                    if (!known) _aggregateDistinctDefs.Add(def);

                    // stacks
                    if (!_aggregateStacksByDef.TryGetValue(def, out List<Thing> list))
                    {
                        list = new List<Thing>(4);
                        _aggregateStacksByDef[def] = list;
                    }
                    // Appends references to the server's own Thing objects, so the aggregate
                    // points at live stacks that the servers may later change.
                    list.AddRange(server.GetStacksByDef(def));
                }
            }

            _aggregateVersion = hash;
        }

        // ---------- Cached accessors ----------

        public int GetTotalCount()
        {
            // Every cached accessor first hashes all servers, so each call costs one pass over
            // Servers even when the cache is valid.
            EnsureAggregateValid();
            return _aggregateTotalCount;
        }

        public int GetStackCount()
        {
            EnsureAggregateValid();
            return _aggregateStackCount;
        }

        public float GetTotalMass()
        {
            EnsureAggregateValid();
            return _aggregateTotalMass;
        }

        public int GetTotalByDef(ThingDef def)
        {
            EnsureAggregateValid();
            // A def not held by any powered server returns 0.
            return _aggregateTotalByDef.TryGetValue(def, out int c) ? c : 0;
        }

        /// <summary>Returns the shared aggregated list. Caller MUST NOT modify.</summary>
        public List<Thing> GetStacksByDef(ThingDef def)
        {
            EnsureAggregateValid();
            // Returns the live shared list. Its contents are rebuilt in place the next time the
            // hash changes.
            return _aggregateStacksByDef.TryGetValue(def, out var list) ? list : _emptyList;
        }

        /// <summary>Returns the shared aggregated list. Caller MUST NOT modify.</summary>
        public IReadOnlyList<ThingDef> GetDistinctDefs()
        {
            EnsureAggregateValid();
            return _aggregateDistinctDefs;
        }

        /// <summary>
        /// Not cached: sums MaxStacks over powered servers on each call. Example: powered servers
        /// of 20 and 40 plus one unpowered server of 30 give 60.
        /// </summary>
        public int GetTotalCapacity()
        {
            int cap = 0;
            foreach (var s in Servers)
            {
                if (s.IsPowered)
                    cap += s.MaxStacks;
            }
            return cap;
        }

        public bool HasPoweredServer
        {
            get
            {
                foreach (var s in Servers)
                {
                    // True as soon as one server is powered. No servers gives false.
                    if (s.IsPowered) return true;
                }
                return false;
            }
        }

        // ---------- Store / Withdraw ----------

        public bool TryStore(Thing thing)
        {
            // TryStore rejects null, destroyed and empty stacks before looking at any server.
            if (thing == null || thing.Destroyed) return false;
            if (thing.stackCount <= 0) return false; // nothing to store

            // Sort servers by priority descending; try highest first
            if (Servers.Count == 0) return false;
            // Sorts a fresh copy so the Servers set itself is left untouched. List.Sort is
            // unstable, so servers of equal priority are tried in no fixed order.
            var sorted = new List<Building_StorageServer>(Servers);
            sorted.Sort(_serverPriorityDesc);

            foreach (var server in sorted)
            {
                // Captured before accepting because accepting may change or consume the stack, and
                // the log reports the original amount.
                int before = thing.stackCount;
                // Stops at the first server whose TryAcceptItem reports success. Power is not
                // checked here, so that depends on the server's own CanAccept.
                if (server.CanAccept(thing) && server.TryAcceptItem(thing))
                {
                    if (StorageNetworkMod.Debug)
                        Log.Message($"[SN] Network#{NetworkId}: stored {thing.def.label}×{before} → server '{server.def.defName}' at {server.Position} (now {server.GetStackCount()}/{server.MaxStacks} stacks)");
                    return true;
                }
            }

            if (StorageNetworkMod.Debug)
            {
                // The debug path repeats the likely rejection checks for each server, in order:
                // power, missing settings, filter, then capacity.
                Log.Message($"[SN] Network#{NetworkId}: TryStore FAILED for {thing.def.label}×{thing.stackCount} ({Servers.Count} servers checked)");
                foreach (var s in Servers)
                {
                    string reason;
                    if (!s.IsPowered) reason = "no power";
                    else if (s.GetStoreSettings() == null) reason = "settings null";
                    else if (!s.GetStoreSettings().AllowedToAccept(thing)) reason = "filter DISALLOWS";
                    else if (s.IsFull) reason = $"capacity FULL {s.GetStackCount()}/{s.MaxStacks}";
                    else reason = "??? (CanAccept passed but TryAcceptItem failed)";
                    Log.Message($"[SN]   → server '{s.def.defName}' at {s.Position}: {reason}");
                }
            }
            return false;
        }

        /// <summary>
        /// Withdraw up to <paramref name="count"/> of <paramref name="def"/>.
        /// Returns a created Thing (may be fewer than requested), or null.
        /// </summary>
        public Thing TryWithdraw(ThingDef def, ThingDef stuff, int count)
        {
            // TryWithdraw walks the servers in set order rather than by priority, and skips
            // unpowered ones.
            if (count <= 0) return null;
            if (Servers.Count == 0) return null;

            int remaining = count;
            Thing result = null;
            foreach (var server in Servers)
            {
                if (!server.IsPowered) continue;
                if (remaining <= 0) break;
                // Once the result has a stackLimit of 1 or less, nothing more can merge into it,
                // so the loop stops after the first part.
                if (result != null && result.def.stackLimit <= 1) break;

                // Stuff-aware: only withdraw matching the requested (def, stuff)
                Thing part = server.WithdrawForCarrier(def, stuff, remaining);
                if (part != null)
                {
                    // Only merge parts that can stack with the result so far;
                    // otherwise put the part back and stop.
                    if (result != null && !result.CanStackWith(part))
                    {
                        server.TryAcceptItem(part); // put it back
                        break;
                    }
                    // Read before merging, because absorbing moves units out of part. Example: a
                    // request of 75 where server A gives 50 and server B gives 25 takes remaining
                    // from 75 to 25 to 0, and the loop ends.
                    int got = part.stackCount;
                    if (result == null)
                        result = part;
                    else
                        result.TryAbsorbStack(part, false);
                    remaining -= got;
                }
            }

            if (StorageNetworkMod.Debug && result != null)
                Log.Message($"[SN] Network#{NetworkId}: withdrew {result.def.label}×{result.stackCount} (requested {count})");
            return result;
        }

        /// <summary>
        /// Bill-ingredient pull: extracts up to <paramref name="count"/> units of
        /// a non-stackable or non-uniform (def,stuff) instance from the network,
        /// appending each removed instance to <paramref name="results"/> instead
        /// of merging into a single stack.
        /// </summary>
        public int WithdrawInto(ThingDef def, ThingDef stuff, int count, List<Thing> results)
        {
            // WithdrawInto returns 0 and leaves results untouched for a non-positive count, a null
            // list or an empty network.
            if (count <= 0 || results == null || Servers.Count == 0) return 0;

            int removed = 0;
            int remaining = count;
            foreach (var server in Servers)
            {
                if (remaining <= 0) break;
                if (!server.IsPowered) continue;

                // Each server appends its removed instances to results and returns how many units
                // it took. The logged results.Count includes anything that was in the list before
                // this call.
                int got = server.WithdrawInto(def, stuff, remaining, results);
                removed += got;
                remaining -= got;
            }

            if (StorageNetworkMod.Debug && removed > 0)
                Log.Message($"[SN] Network#{NetworkId}: WithdrawInto {def.label}×{removed} into {results.Count} stacks (requested {count})");

            return removed;
        }

        /// <summary>
        /// True if any server reports it can accept the thing. Power and filter rules are left to
        /// each server's CanAccept.
        /// </summary>
        public bool CanAccept(Thing thing)
        {
            if (thing == null || thing.Destroyed) return false;
            foreach (var server in Servers)
            {
                if (server.CanAccept(thing)) return true;
            }
            return false;
        }

        // ---------- Rebalance ----------

        /// <summary>
        /// One slow rebalance step: moves stacks from lower-priority servers into
        /// higher-priority ones that accept them, so the network effectively treats
        /// high-priority servers as the preferred pool over time.
        /// </summary>
        /// <param name="maxMoves">Budget cap for this call.</param>
        /// <returns>Number of stacks actually moved.</returns>
        public int RebalanceStep(int maxMoves)
        {
            // RebalanceStep needs at least two servers, and at least two of them powered, before
            // it does anything.
            if (maxMoves <= 0 || Servers.Count < 2) return 0;

            // Collect powered servers into the reusable buffer and sort by
            // priority desc. Avoids a per-call List allocation.
            _rebalanceBuf.Clear();
            foreach (var s in Servers)
                if (s.IsPowered) _rebalanceBuf.Add(s);
            if (_rebalanceBuf.Count < 2) return 0;

            _rebalanceBuf.Sort(_serverPriorityDesc);
            // The buffer is sorted by descending priority, so equal first and last priorities mean
            // every powered server has the same priority.
            if (PriorityOf(_rebalanceBuf[0]) == PriorityOf(_rebalanceBuf[_rebalanceBuf.Count - 1])) return 0; // no diversity

            int moved = 0;
            // Lowest-priority servers act as donors.
            for (int donorIdx = _rebalanceBuf.Count - 1; donorIdx >= 1 && moved < maxMoves; donorIdx--)
            {
                var donor = _rebalanceBuf[donorIdx];
                int donorPri = PriorityOf(donor);
                // Try to push stacks into every higher-priority server (idx 0..donorIdx-1).
                for (int recvIdx = 0; recvIdx < donorIdx && moved < maxMoves; recvIdx++)
                {
                    var recv = _rebalanceBuf[recvIdx];
                    // Because the list is sorted, once a receiver's priority is no higher than the
                    // donor's, all later receivers are no higher either. Example: priorities
                    // [3,2,2,1] let the donor at index 3 push to indices 0 to 2, while the donor
                    // at index 2 pushes only to index 0.
                    if (PriorityOf(recv) <= donorPri) break; // ties — not worth it
                    // Passes on the unspent part of the budget, so the total moved across all
                    // pairs stays within maxMoves.
                    moved += MoveAcceptedStacks(donor, recv, maxMoves - moved);
                }
            }

            if (StorageNetworkMod.Debug && moved > 0)
                Log.Message($"[SN] Network#{NetworkId}: rebalanced {moved} stack(s) toward higher-priority servers");

            return moved;
        }

        /// <summary>
        /// Cached comparer used for priority sorting so we don't allocate a new
        /// delegate every call. Stable singleton.
        /// </summary>
        private static readonly Comparison<Building_StorageServer> _serverPriorityDesc =
            (a, b) => PriorityOf(b).CompareTo(PriorityOf(a));

        /// <summary>
        /// A server without store settings counts as priority 0, both when sorting and when
        /// comparing donors with receivers.
        /// </summary>
        private static int PriorityOf(Building_StorageServer s)
        {
            var st = s.GetStoreSettings();
            return st != null ? (int)st.Priority : 0;
        }

        /// <summary>
        /// Counts stacks, not units: each successful TryAcceptItem adds one to moved, whatever its
        /// size.
        /// </summary>
        private static int MoveAcceptedStacks(Building_StorageServer source, Building_StorageServer dest, int budget)
        {
            if (budget <= 0) return 0;
            int moved = 0;
            // Iterate a snapshot of defs since we mutate as we go
            var defs = new List<ThingDef>(source.GetDistinctDefs());
            for (int d = 0; d < defs.Count && moved < budget; d++)
            {
                var stacks = new List<Thing>(source.GetStacksByDef(defs[d]));
                for (int i = 0; i < stacks.Count && moved < budget; i++)
                {
                    var t = stacks[i];
                    if (t == null || t.Destroyed) continue; // skip pruned/destroyed
                    // The destination's CanAccept is checked before each transfer. A rejected
                    // stack is skipped rather than ending the loop.
                    if (!dest.CanAccept(t)) continue;
                    if (dest.TryAcceptItem(t)) moved++;
                }
            }
            return moved;
        }

        /// <summary>
        /// Compact debug summary with building counts for terminals, servers, cables and beacons.
        /// </summary>
        public override string ToString()
        {
            return $"Network#{NetworkId} (T:{Terminals.Count} S:{Servers.Count} C:{Cables.Count} B:{TradeBeacons.Count})";
        }

        public string DescribeShort()
        {
            var sb = new StringBuilder();
            // Localized summary. The beacon part appears only when beacons exist, and the stack
            // part only when servers exist.
            sb.Append("StorageNetwork_NetDescribe".Translate(NetworkId, Terminals.Count, Servers.Count).Resolve());
            if (TradeBeacons.Count > 0)
            {
                sb.Append(", ");
                sb.Append("StorageNetwork_NetDescribeBeacons".Translate(TradeBeacons.Count).Resolve());
            }
            if (Servers.Count > 0)
            {
                sb.Append("  |  ");
                // Both numbers count only powered servers. GetStackCount also refreshes the
                // aggregate cache if it is stale.
                sb.Append("StorageNetwork_NetDescribeStacks".Translate(GetStackCount(), GetTotalCapacity()).Resolve());
            }
            return sb.ToString();
        }
    }
}
