/*
 * Runs a storage terminal building that passes items to and from a shared storage network, and
 * falls back to its own saved container when it belongs to no network. Items that arrive on its
 * cells go through Notify_ReceivedThing, which stores them in the network or ejects them beside
 * the footprint. The withdraw paths (WithdrawForCarrier, WithdrawInto, TryDropThing) pull from the
 * network first, and otherwise from the legacy container through a per-def index that is rebuilt
 * lazily. On each rare tick the terminal releases stale dummy reservations, prunes its taken-out
 * records, moves legacy stacks into the network and stores loose items found on its cells again.
 * Two pieces of shared state stop dropped items from being pulled straight back in: the
 * _inProcessOfUITake flag, set while a gizmo drop runs, and the _takenOutItems tick map, checked
 * for TakenOutGraceTicks afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    /// <summary>
    /// Acts as a Building_Storage whose real contents usually live in the network. The
    /// innerContainer is only the per-terminal holding used by old saves or when no network is
    /// reachable, and IThingHolder and IHaulSource expose that container to the game.
    /// </summary>
    public class Building_StorageTerminal : Building_Storage, IThingHolder, IHaulSource, IStoreSettingsParent
    {
        /// <summary>
        /// Legacy per-terminal contents. It is saved deeply in ExposeData, drained into the network
        /// by TryDrainLegacyContainer and dropped on the ground by DeSpawn unless the terminal is
        /// being replaced.
        /// </summary>
        private ThingOwner<Thing> innerContainer;

        public ThingOwner<Thing> InnerContainer => innerContainer;

        /// <summary>
        /// Saved under "allowAnimals" with a default of false. Nothing in this class reads it.
        /// </summary>
        public bool allowAnimals;

        public Building_StorageTerminal()
        {
            // Allows many stacks, and LookMode.Deep makes the whole held Things part of the save
            // rather than references to them.
            innerContainer = new ThingOwner<Thing>(
                this, oneStackOnly: false,
                contentsLookMode: LookMode.Deep);
        }

        // ---------------------------------------------------------
        // TAKEN-OUT TRACKING + grace period
        // ---------------------------------------------------------

        // Items recently taken out via our gizmo. When Notify_ReceivedThing fires for one of
        // these, we don't re-absorb them.
        private const int TakenOutGraceTicks = 1500; // ~25s; items marked for cleanup after this

        /// <summary>
        /// Maps each dropped Thing to the game tick at which it was marked. Entries are read by
        /// IsTakenOutRecently and pruned in _TickRare once they are TakenOutGraceTicks old or their
        /// Thing is destroyed.
        /// </summary>
        private readonly Dictionary<Thing, int> _takenOutItems = new Dictionary<Thing, int>();

        // Flag set during TryDropThing. Stops Notify_ReceivedThing from re-absorbing dropped items.
        private bool _inProcessOfUITake;

        private void MarkAsTakenOut(Thing t)
        {
            if (t == null) return;
            // Marking the same Thing again overwrites its tick, which restarts its grace period.
            _takenOutItems[t] = Find.TickManager.TicksGame;
        }

        private bool IsTakenOutRecently(Thing t)
        {
            if (t == null) return false;
            if (!_takenOutItems.TryGetValue(t, out int tick)) return false;

            // Example: marked at tick 10000. At tick 11499 the difference is 1499, still under
            // 1500, so it counts as recent. At tick 11500 the entry is removed and false is
            // returned.
            if (Find.TickManager.TicksGame - tick < TakenOutGraceTicks)
                return true;

            // An expired entry is dropped lazily here as well as in the rare-tick prune.
            _takenOutItems.Remove(t);
            return false;
        }

        /// <summary>
        /// Invalidates the legacy index only. The next Get* query without a network rebuilds it.
        /// The version bump changes IndexVersion only while the terminal has no network.
        /// </summary>
        public void InvalidateTotalCache()
        {
            _indexValid = false;
            _indexVersion++;
        }

        // ---------------------------------------------------------
        // PER-TERMINAL INDEX CACHE
        //
        //   Used only when the terminal has no network: indexes the legacy
        //   innerContainer (items loaded from old saves) so queries don't
        //   re-scan the container every time.
        //
        // INVALIDATION:
        //   - InvalidateTotalCache(): bumps version + clears flag → cache lazily
        //     rebuilt on next query.
        // ---------------------------------------------------------
        private bool _indexValid;
        /// <summary>
        /// These four fields and both dictionaries describe the legacy container only, and they
        /// hold meaning only while _indexValid is true.
        /// </summary>
        private int _totalCount;             // total item count in legacy container
        private float _totalMass;            // total mass
        private int _stackCount;             // number of stacks in legacy container
        private int _indexVersion;           // monotonic change counter for external invalidation
        private readonly Dictionary<ThingDef, int> _totalByDef
            = new Dictionary<ThingDef, int>(32);
        /// <summary>
        /// The lists stored here are handed out directly by GetStacksByDef. A rebuild clears and
        /// refills them in place, so a caller's list changes under it after the next invalidation.
        /// </summary>
        private readonly Dictionary<ThingDef, List<Thing>> _stacksByDef
            = new Dictionary<ThingDef, List<Thing>>(32);
        /// <summary>
        /// Shared empty result for defs with no stacks. Callers must not add to it.
        /// </summary>
        private static readonly List<Thing> _emptyList = new List<Thing>(0);

        /// <summary>
        /// Rebuilds the whole legacy index in one pass over innerContainer when it has been
        /// invalidated. A valid index returns at once.
        /// </summary>
        private void EnsureIndexValid()
        {
            if (_indexValid) return;

            _totalByDef.Clear();
            // Lists are emptied but their keys are kept. A def that has left the container
            // therefore still maps to an empty list, which callers see as a zero count.
            foreach (var kv in _stacksByDef)
                kv.Value.Clear();
            _totalCount = 0;
            _totalMass = 0f;
            _stackCount = 0;

            if (innerContainer != null)
            {
                // Takes the container's slot count directly, so it counts null slots that the loop
                // below skips.
                _stackCount = innerContainer.Count;
                for (int i = 0; i < innerContainer.Count; i++)
                {
                    Thing t = innerContainer[i];
                    if (t == null) continue;

                    _totalByDef.TryGetValue(t.def, out int cur);
                    // Per-def running total. Example: stacks of 30 and 50 of one def give 80 for
                    // that def.
                    _totalByDef[t.def] = cur + t.stackCount;

                    if (!_stacksByDef.TryGetValue(t.def, out var list))
                    {
                        list = new List<Thing>(4);
                        _stacksByDef[t.def] = list;
                    }
                    list.Add(t);

                    _totalCount += t.stackCount;
                    // Mass is per-unit mass times the stack size. Example: 75 items at a mass of
                    // 0.5 each add 37.5.
                    _totalMass += t.GetStatValue(StatDefOf.Mass) * t.stackCount;
                }
            }

            // Set only after the full pass, so an exception partway through leaves the index
            // invalid and it is rebuilt on the next query.
            _indexValid = true;
        }

        // ---------------------------------------------------------
        // PUBLIC QUERY API — used by UI and Gizmo. 
        // 
        // Network-aware: if we belong to a network, query the network.
        // Otherwise fall back to our legacy innerContainer.
        // ---------------------------------------------------------

        /// <summary>
        /// The network we're currently part of, or null if disconnected.
        /// Computed on-demand because our network can change while we're alive
        /// (cable built/demolished adjacent).
        /// </summary>
        public StorageNetwork Network
        {
            get
            {
                // Looks the network up again on every access, so each Get* call below pays for a
                // manager lookup. It yields null when the map has no manager or the terminal
                // belongs to no network.
                var mgr = StorageNetworkManager.For(Map);
                return mgr?.GetNetworkOf(this);
            }
        }

        /// <summary>
        /// Change counter for the gizmo/UI. Combines the network's
        /// stack count, total count and server count; without a network
        /// it is our own version.
        /// </summary>
        public int IndexVersion
        {
            get
            {
                var net = Network;
                // Example with a network: 3 stacks, 70000 items, 2 servers. 3<<16 = 196608, and
                // 70000 & 0xFFFF = 4464, which XOR to 201072. XOR with 2 gives 201074. Different
                // states can give the same value, so it only signals likely change.
                if (net != null)
                    // Combine a few network signals into one "version" for UI
                    // invalidation.
                    return (net.GetStackCount() << 16) ^ (net.GetTotalCount() & 0xFFFF) ^ net.Servers.Count;
                return _indexVersion;
            }
        }

        /// <summary>
        /// Each of the Get* queries below prefers the network's figures. Only without a network do
        /// they rebuild the legacy index if needed and answer from it.
        /// </summary>
        public int GetTotalCount()
        {
            var net = Network;
            if (net != null)
                return net.GetTotalCount();

            EnsureIndexValid();
            return _totalCount;
        }

        public float GetTotalMass()
        {
            var net = Network;
            if (net != null)
                return net.GetTotalMass();

            EnsureIndexValid();
            return _totalMass;
        }

        public int GetStackCount()
        {
            var net = Network;
            if (net != null)
                return net.GetStackCount();

            EnsureIndexValid();
            return _stackCount;
        }

        public int GetTotalByDef(ThingDef def)
        {
            var net = Network;
            if (net != null)
                return net.GetTotalByDef(def);

            EnsureIndexValid();
            return _totalByDef.TryGetValue(def, out int n) ? n : 0;
        }

        public List<Thing> GetStacksByDef(ThingDef def)
        {
            var net = Network;
            if (net != null)
                return net.GetStacksByDef(def);

            EnsureIndexValid();
            // Returns the cached list itself, not a copy (see _stacksByDef).
            return _stacksByDef.TryGetValue(def, out var list) ? list : _emptyList;
        }

        public IEnumerable<ThingDef> GetDistinctDefs()
        {
            var net = Network;
            if (net != null)
                return net.GetDistinctDefs();

            EnsureIndexValid();
            // Returns the live key collection of the cache, so it can also include defs whose
            // totals came from stacks that are now gone only if a rebuild has not yet run.
            return _totalByDef.Keys;
        }

        // ---------------------------------------------------------
        // RESERVATION TRACKING (PhysicalInteraction API)
        //
        // Dummy reservations we created are tracked here so they can be
        // released when stale, on despawn and before save.
        // ---------------------------------------------------------

        private readonly List<MyReservation> _myReservations = new List<MyReservation>();

        /// <summary>
        /// One dummy reservation this terminal made on the game's physical interaction reservation
        /// manager. The claimant, job and thing triple is what TryRelease needs later.
        /// </summary>
        private struct MyReservation
        {
            public Thing thing;
            public Pawn claimant;
            public Job dummyJob;
            /// <summary>
            /// Set from TicksGame when tracked. _TickRare will not judge an entry by its claimant's
            /// job until TakenOutGraceTicks have passed since then.
            /// </summary>
            public int tickSpawned; // grace period — don't release right after creation
        }

        /// <summary>Track a reservation we just created.</summary>
        public void TrackReservation(Thing thing, Pawn claimant, Job dummyJob)
        {
            // Any null part makes the call a no-op, so every tracked entry starts with all three
            // set.
            if (thing == null || claimant == null || dummyJob == null) return;

            // Avoid duplicates
            for (int i = 0; i < _myReservations.Count; i++)
            {
                var r = _myReservations[i];
                // Only an exact triple counts as a duplicate. The same thing with another claimant
                // or job gets its own entry.
                if (r.thing == thing && r.claimant == claimant && r.dummyJob == dummyJob)
                    return;
            }

            _myReservations.Add(new MyReservation
            {
                thing = thing,
                claimant = claimant,
                dummyJob = dummyJob,
                tickSpawned = Find.TickManager.TicksGame
            });
        }

        /// <summary>Untrack a reservation we just released.</summary>
        public void UntrackReservation(Thing thing)
        {
            // Only removes tracking. It does not call TryRelease, so the caller is expected to
            // have released the reservation already.
            if (thing == null) return;
            // Iterates backwards so that RemoveAt does not skip the next entry. Every entry for
            // this thing is removed, whatever its claimant.
            for (int i = _myReservations.Count - 1; i >= 0; i--)
            {
                if (_myReservations[i].thing == thing)
                    _myReservations.RemoveAt(i);
            }
        }

        /// <summary>
        /// Before save, we release our reservations so the things are
        /// cleanly released.
        /// </summary>
        public void ReleaseAllMyReservationsForSave()
        {
            // Releases the reservations and forgets them. Tracking is not saved, so entries would
            // otherwise be lost across a save and load.
            ReleaseAllMyReservations();
        }

        private void ReleaseAllMyReservations()
        {
            var mgr = Map?.physicalInteractionReservationManager;
            // Without a map or manager nothing can be released, so tracking is simply dropped.
            if (mgr == null)
            {
                _myReservations.Clear();
                return;
            }

            for (int i = 0; i < _myReservations.Count; i++)
            {
                var r = _myReservations[i];
                // Entries whose thing is destroyed are skipped for release, yet the list is still
                // cleared after the loop.
                if (r.thing != null && !r.thing.Destroyed && r.claimant != null && r.dummyJob != null)
                    mgr.TryRelease(r.claimant, r.dummyJob, r.thing);
            }
            _myReservations.Clear();
        }

        /// <summary>
        /// Linear scan matching on thing only. Used as a guard in Notify_ReceivedThing and
        /// TryReabsorbOrphans.
        /// </summary>
        private bool IsOurReservation(Thing thing)
        {
            if (thing == null) return false;
            for (int i = 0; i < _myReservations.Count; i++)
            {
                if (_myReservations[i].thing == thing) return true;
            }
            return false;
        }

        // IHaulSource — vanilla haul jobs can target us for pickup.
        public bool HaulSourceEnabled => true;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            // Lets the game reach things held inside items in the legacy container.
            ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, GetDirectlyHeldThings());
        }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        // ---------------------------------------------------------
        // SPAWN / DESPAWN → linkGrid notify
        // ---------------------------------------------------------

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);

            // Registration happens before the linkGrid and manager notifications, and DeSpawn
            // undoes it first.
            TerminalRegistry.Register(this);

            // Force vanilla linkGrid to rediscover adjacent linkers.
            map.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
            // The adjacent linkers are told about this building and the mesh is redrawn so
            // connecting graphics update.
            map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things);

            // Tell the manager we exist.
            StorageNetworkManager.For(map)?.NotifyTerminalSpawned(this);

            // DEBUG: report what we found in innerContainer on spawn (post-load migration)
            int preCount = innerContainer?.Count ?? -1;
            // preCount is -1 when the container is null, so the log can tell a missing container
            // apart from an empty one.
            if (StorageNetworkMod.Debug)
                Log.Message($"[SN] Terminal at {Position} POST-SPAWN " +
                            $"(respawningAfterLoad={respawningAfterLoad}): " +
                            $"legacy innerContainer={preCount} stacks, " +
                            $"faction={Faction?.Name ?? "null"}");

            // Dump legacy item list for visibility
            if (StorageNetworkMod.Debug && respawningAfterLoad && innerContainer != null && innerContainer.Count > 0)
            {
                // Logs at most the first 10 legacy stacks to keep the log short.
                for (int i = 0; i < Math.Min(innerContainer.Count, 10); i++)
                {
                    var t = innerContainer[i];
                    if (t != null)
                        Log.Message($"[SN]   legacy [{i}] {t.def.label}×{t.stackCount}");
                }
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Map is read before base.DeSpawn so that the linkGrid, mesh and manager notifications
            // after it still have the map to work on.
            Map map = Map;
            TerminalRegistry.Unregister(this);
            // Reservations are released while the terminal is still spawned on its map.
            ReleaseAllMyReservations();

            // WillReplace skips the drop, so a replacing build keeps the legacy stacks in this
            // terminal's container. In any other mode they are placed near Position before the
            // building leaves.
            if (mode != DestroyMode.WillReplace && innerContainer != null && map != null && innerContainer.Count > 0)
            {
                Log.Message($"[SN] Terminal at {Position} despawning — dropping {innerContainer.Count} legacy stacks");
                innerContainer.TryDropAll(Position, map, ThingPlaceMode.Near);
            }

            base.DeSpawn(mode);

            if (map != null)
            {
                map.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
                map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things);
            }

            // Tell manager we left.
            StorageNetworkManager.For(map)?.NotifyTerminalDespawned(this);
        }

        /// <summary>
        /// Wraps the real work in a profiler sample. The finally ensures EndSample runs even if the
        /// tick throws.
        /// </summary>
        public override void TickRare()
        {
            long _prof_sample = Profiler.StartSample();
            try { _TickRare(); }
            finally { Profiler.EndSample("Terminal.TickRare", _prof_sample); }
        }

        private void _TickRare()
        {
            base.TickRare();
        // Without a reservation manager the whole rare tick stops here, including the prune, drain
        // and reabsorb steps below.
        if (Map?.physicalInteractionReservationManager == null) return;

        var mgr = Map.physicalInteractionReservationManager;
        int now = Find.TickManager.TicksGame;

        // Release any of our integrated reservations where conditions are invalid.
        for (int i = _myReservations.Count - 1; i >= 0; i--)
        {
            var r = _myReservations[i];

            bool stale = false;
            string reason = null;

            // The checks run in order, and the first failing one sets the logged reason. The job
            // check below is reached only for a live, spawned thing on this map with a live
            // claimant.
            if (r.thing == null) { stale = true; reason = "thing null"; }
            else if (r.thing.Destroyed) { stale = true; reason = "thing destroyed"; }
            else if (r.thing.MapHeld != Map) { stale = true; reason = "wrong map"; }
            else if (r.claimant == null || r.claimant.Destroyed) { stale = true; reason = "claimant null/destroyed"; }
            else if (!r.thing.Spawned) { stale = true; reason = "thing despawned (picked up)"; }
            else
            {
                // Grace period — don't release within the first TakenOutGraceTicks ticks
                if (now - r.tickSpawned < TakenOutGraceTicks)
                    continue;

                // The thing counts as still in use if the claimant's current job targets it
                // through targetA, B, C or any entry of targetQueueA. targetQueueB is not checked
                // here.
                bool pointed = false;
                Job curJob = r.claimant.CurJob;
                if (curJob != null)
                {
                    if (curJob.targetA.Thing == r.thing) pointed = true;
                    else if (curJob.targetB.Thing == r.thing) pointed = true;
                    else if (curJob.targetC.Thing == r.thing) pointed = true;
                    else if (curJob.targetQueueA != null)
                    {
                        for (int k = 0; k < curJob.targetQueueA.Count; k++)
                        {
                            if (curJob.targetQueueA[k].Thing == r.thing) { pointed = true; break; }
                        }
                    }
                }

                if (!pointed)
                {
                    stale = true;
                    reason = $"pawn {r.claimant.LabelShort} CurJob={curJob?.def?.defName ?? "null"} no longer targets {r.thing.def.label}";
                }
            }

            if (stale)
            {
                // Release is attempted only when all parts are present. The entry is removed
                // either way.
                if (r.thing != null && r.claimant != null && r.dummyJob != null) mgr.TryRelease(r.claimant, r.dummyJob, r.thing);

                _myReservations.RemoveAt(i);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] Terminal at {Position}: cleaned up stale dummy reservation ({reason})");
            }
        }

        // Prune old taken-out tracking
        if (_takenOutItems.Count > 0)
        {
            // Expired or destroyed keys are gathered first and removed after the foreach, because
            // changing a Dictionary while enumerating it throws.
            List<Thing> toRemove = null;
            foreach (var kv in _takenOutItems)
            {
                bool expired = (now - kv.Value) >= TakenOutGraceTicks;
                bool destroyed = kv.Key == null || kv.Key.Destroyed;
                if (expired || destroyed)
                {
                    if (toRemove == null) toRemove = new List<Thing>(4);
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
                for (int i = 0; i < toRemove.Count; i++)
                    _takenOutItems.Remove(toRemove[i]);
        }

        // ─── MIGRATION + ORPHAN REABSORB ─────────────────────────────────────
        //   1. Drain legacy innerContainer into network (old loaded saves)
        //   2. Sweep our cells for loose stacks (e.g. our rejection ejects)
        //      and re-absorb them once the network can take them.
        TryDrainLegacyContainer();
        // Runs after the drain, so loose items on the cells are handled with the network state the
        // drain left behind.
        TryReabsorbOrphans();
        }

        /// <summary>
        /// Sweep the occupied cells for loose stacks and
        /// re-absorb them into the network if now possible.
        /// Guards:
        ///   - network must exist
        ///   - skipped if reserved by any player faction member
        ///   - skipped if it is one of our own reservations
        ///   - skipped if tracked as recently taken-out
        ///   - skipped if a player pawn's job targets it
        /// </summary>
        private void TryReabsorbOrphans()
        {
            // Stores loose items lying on the terminal's own cells into the network, for example
            // items ejected earlier when the network was full. With no network it does nothing.
            if (Map == null) return;
            StorageNetwork net = Network;
            if (net == null) return;

            var reservations = Map.physicalInteractionReservationManager;
            var genericReservations = Map.reservationManager;
            int absorbed = 0, skippedReserved = 0, skippedOurs = 0;

            var plotRect = Verse.GenAdj.OccupiedRect(this);
            foreach (IntVec3 cell in plotRect)
            {
                // A footprint at the map edge can reach past the bounds, and such cells are
                // skipped.
                if (!cell.InBounds(Map)) continue;

                var things = Map.thingGrid.ThingsListAt(cell);
                // Walks the cell's list from the end, so an item that leaves the list while it is
                // being stored does not shift entries that have not yet been visited.
                for (int i = things.Count - 1; i >= 0; i--)
                {
                    Thing t = things[i];
                    if (t == null || t.Destroyed || !t.Spawned) continue;
                    // Only item-category things with a positive stack are candidates. Buildings
                    // and pawns on the cell are ignored.
                    if (t.def.category != ThingCategory.Item) continue;
                    if (t.stackCount <= 0) continue;

                    // Skip if reserved by anyone of the player faction
                    if (genericReservations != null && genericReservations.IsReservedByAnyoneOf(t, Faction.OfPlayer))
                    {
                        skippedReserved++;
                        continue;
                    }

                    // Skip our own dummy reservations
                    if (IsOurReservation(t))
                    {
                        skippedOurs++;
                        continue;
                    }

                    // Skip if tracked as recently taken out (consumer probably coming for it)
                    if (IsTakenOutRecently(t))
                    {
                        // Recently taken-out items are counted together with this terminal's own
                        // reservations, under skippedOurs.
                        skippedOurs++;
                        continue;
                    }

                    // Also check raw pawn.CurJob targets
                    if (IsTargetedByAnyPlayerPawn(t))
                    {
                        skippedReserved++;
                        continue;
                    }

                    // Release any PIM remnants before attempting storage
                    if (reservations != null)
                        reservations.ReleaseAllForTarget(t);

                    // A rejected item stays where it lies and is tried again on the next rare
                    // tick.
                    if (net.TryStore(t))
                    {
                        absorbed++;
                        if (StorageNetworkMod.Debug)
                            Log.Message($"[SN] Terminal at {Position}: re-absorbed orphan {t.def.label}×{t.stackCount} at {t.Position}");
                    }
                }
            }

            if (StorageNetworkMod.Debug && (absorbed > 0 || skippedReserved > 0 || skippedOurs > 0))
                Log.Message($"[SN] Terminal at {Position}: TryReabsorbOrphans done — " +
                            $"absorbed={absorbed}, skippedReserved={skippedReserved}, skippedOurs={skippedOurs}");
        }

        /// <summary>
        /// If this terminal has items in its legacy per-terminal innerContainer
        /// (from pre-network save) AND it's now part of a network, migrate those
        /// items into the network pool. Runs on TickRare.
        /// No-op if no legacy items or no network.
        /// </summary>
        private void TryDrainLegacyContainer()
        {
            // The cheap empty check comes before the network lookup, so terminals with no legacy
            // items pay nothing here.
            if (innerContainer == null || innerContainer.Count == 0) return;

            var net = Network;
            if (net == null) return; // No network yet — try again next tick

            int migrated = 0;
            int before = innerContainer.Count;

            // Walks from the end so that stacks leaving the container during storing do not shift
            // unvisited ones. Rejected stacks stay in place and are retried on later rare ticks.
            for (int i = innerContainer.Count - 1; i >= 0; i--)
            {
                Thing t = innerContainer[i];
                if (t == null) continue;

                if (net.TryStore(t))
                    migrated++;
                // If network rejected it, leave in container — will try again
            }

            if (migrated > 0)
            {
                // Invalidates only when something moved, so the legacy index is not rebuilt when
                // nothing changed.
                InvalidateTotalCache();
                Log.Message($"[SN] Terminal at {Position}: migrated {migrated}/{before} legacy stacks into network #{net.NetworkId}");
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Passing this as the owner lets the loaded container be attached to the terminal.
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            Scribe_Values.Look(ref allowAnimals, "allowAnimals", false);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // A save without the "innerContainer" node leaves the field null, and an empty
                // container is made so later code can rely on it existing.
                if (innerContainer == null)
                    innerContainer = new ThingOwner<Thing>(
                        this, oneStackOnly: false,
                        contentsLookMode: LookMode.Deep);

                // The index fields are not saved, so the index is marked stale and rebuilt from
                // the loaded contents on first query.
                InvalidateTotalCache();

                if (innerContainer.Count > 0)
                    Log.Message($"[SN] Terminal at {Position}: loaded {innerContainer.Count} legacy stacks — will migrate to network in TickRare");
            }
        }

        // ---------------------------------------------------------
        // ABSORB-ON-ARRIVAL HOOK
        //
        // When items arrive at our cells, we despawn them and store them
        // in the network. If the network can't take them, they are ejected
        // to a cell outside our footprint.
        // ---------------------------------------------------------

        public override void Notify_ReceivedThing(Thing newItem)
        {
            // Profiler wrapper like TickRare's. EndSample runs even when the handler throws.
            long _prof_sample = Profiler.StartSample();
            try { _Notify_ReceivedThing(newItem); }
            finally { Profiler.EndSample("Notify_ReceivedThing", _prof_sample); }
        }

        private void _Notify_ReceivedThing(Thing newItem)
        {
            // The base call runs first, before any of the terminal's own filtering.
            base.Notify_ReceivedThing(newItem);

            if (StorageNetworkMod.Debug)
                Log.Message($"[SN] Terminal at {Position}: Notify_ReceivedThing called with " +
                            $"{newItem?.def?.label ?? "null"}×{newItem?.stackCount ?? 0} " +
                            $"(spawned={newItem?.Spawned}, destroyed={newItem?.Destroyed}, " +
                            $"isProxy={newItem is StorageProxyThing}, " +
                            $"isOurReservation={newItem != null && IsOurReservation(newItem)})");

            if (newItem == null || newItem.Destroyed) return;

            // ALWAYS discard proxies.
            if (newItem is StorageProxyThing)
            {
                newItem.Destroy(DestroyMode.Vanish);
                return;
            }

            // BLOCK our own reservation items from re-entering storage.
            if (IsOurReservation(newItem))
                return;

            // Items dropped by our own take: mark them and leave them be.
            if (_inProcessOfUITake)
            {
                MarkAsTakenOut(newItem);
                return;
            }

            if (IsTakenOutRecently(newItem))
                return;

            // Only spawned items go on. The ones that pass are despawned before storing, so they
            // leave the map whether or not the network accepts them.
            if (!newItem.Spawned) return;

            StorageNetwork net = Network;
            Thing thing = newItem;
            thing.DeSpawn(DestroyMode.Vanish);

            // Without a network, or if TryStore refuses, the despawned item is placed back on the
            // map next to the terminal.
            if (net != null && net.TryStore(thing))
            {
                InvalidateTotalCache();
                return;
            }

            EjectAwayFromOurCells(thing);
        }

        /// <summary>
        /// Places the item near Position with a validator that refuses every cell of the footprint,
        /// so an ejected item cannot land back on the terminal and trigger this handler again.
        /// </summary>
        private void EjectAwayFromOurCells(Thing thing)
        {
            if (Map == null) return;
            CellRect rect = this.OccupiedRect();
            bool placed = GenPlace.TryPlaceThing(
                thing, Position, Map, ThingPlaceMode.Near,
                null,
                (IntVec3 cell) => !rect.Contains(cell));

            // Logged at warning level whether or not placement succeeded. The message names the
            // network as full when one exists.
            Log.Warning($"[SN] Terminal at {Position}: rejected {thing.def.label}×{thing.stackCount} → " +
                        $"{(placed ? "ejected to adjacent cell" : "FAILED to place (no space?)")} " +
                        $"(network={(Network != null ? $"#{Network.NetworkId} full" : "none")})");
        }

        // ---------------------------------------------------------
        // CARRIER API: withdraw/deposit.
        //
        // We return actual Things (not clones):
        //   - Withdraw:   splits the chosen stack and returns the split piece.
        //   - Deposit:    the incoming Thing is stored in the network, or in
        //                 our legacy container when there is no network.
        // ---------------------------------------------------------

        /// <summary>
        /// Withdraw up to `count` items of the requested def from storage.
        /// Returns a Thing (possibly the split-off stack) or null if nothing fits.
        /// Only returns items whose def == wantDef exactly.
        /// Network-aware: pulls from the network pool when available.
        /// </summary>
        public Thing WithdrawForCarrier(ThingDef wantDef, ThingDef wantStuff, int count)
        {
            long _prof_sample = Profiler.StartSample();
            try { return _WithdrawForCarrier(wantDef, wantStuff, count); }
            finally { Profiler.EndSample("WithdrawForCarrier", _prof_sample); }
        }

        /// <summary>
        /// Returns one Thing of up to count units. The network is tried first, and the legacy
        /// container is used when there is no network or when the network returns nothing.
        /// </summary>
        private Thing _WithdrawForCarrier(ThingDef wantDef, ThingDef wantStuff, int count)
        {
            if (count <= 0) return null;


            // ---------------------------------------------------------
            // NETWORK MODE: try network pool first.
            // We pull from the whole network rather than this terminal.
            // ---------------------------------------------------------
            var net = Network;
            if (net != null)
            {
                var result = net.TryWithdraw(wantDef, wantStuff, count);
                if (result != null) return result;
                // If the network couldn't fulfill, fall through to legacy below.
            }

            // LEGACY: withdraw from our own per-terminal container only.
            if (innerContainer == null) return null;
            EnsureIndexValid();


            // Uses the per-def candidate list from the index, so only exact def matches are
            // considered.
            if (!_stacksByDef.TryGetValue(wantDef, out var candidates) || candidates.Count == 0)
                return null;

            // Invalidated before the loop. The candidates list is not touched by
            // innerContainer.Remove, so the loop keeps a stable view, and the next query rebuilds
            // the index.
            InvalidateTotalCache();

            int want = count;
            Thing withdrawn = null;

            // Example with candidates [30, 50] and count 60: i=1 removes the whole 50 as the
            // result, and want becomes 10. Then i=0 splits off 10 and absorbs it, giving 60.
            for (int i = candidates.Count - 1; i >= 0 && want > 0; i--)
            {
                Thing t = candidates[i];
                if (t == null || t.Destroyed) continue;

                // With a stuff given, stacks of another stuff are skipped. With null, any stuff is
                // accepted.
                if (wantStuff != null && t.Stuff != wantStuff) continue;

                // If we already have an accumulated result, stop if this candidate
                // can't stack with it.
                if (withdrawn != null && (withdrawn.def.stackLimit <= 1 || !withdrawn.CanStackWith(t)))
                    break;

                int take = Math.Min(t.stackCount, want);
                if (take == t.stackCount)
                {
                    // A whole stack leaves the container. A partial take uses SplitOff below and
                    // leaves the remainder in the container.
                    innerContainer.Remove(t);
                    if (withdrawn == null)
                        withdrawn = t;
                    else
                        withdrawn.TryAbsorbStack(t, respectStackLimit: false);
                }
                else
                {
                    Thing piece = t.SplitOff(take);
                    if (withdrawn == null)
                        withdrawn = piece;
                    else
                        withdrawn.TryAbsorbStack(piece, respectStackLimit: false);
                }
                want -= take;
            }

            if (StorageNetworkMod.Debug && withdrawn != null)
            {
                Log.Message($"[SN] Terminal at {Position}: withdrew {withdrawn.def.label}×{withdrawn.stackCount} " +
                            $"from LEGACY container (no network or empty)");
            }

            return withdrawn;
        }

        /// <summary>
        /// Try to accept an incoming Thing from a carrier.
        /// Returns true if it was stored.
        /// Network-aware: deposit goes into the network pool.
        /// </summary>
        public bool DepositFromCarrier(Thing incoming)
        {
            // Stores into the network when possible. Otherwise it falls back to the legacy
            // container, merging with existing stacks, and returns whether either store worked.
            long _prof_sample = Profiler.StartSample();
            try
            {
                if (incoming == null) return false;

                var net = Network;
                if (net != null && net.TryStore(incoming))
                {
                    InvalidateTotalCache();
                    return true;
                }

                // LEGACY: deposit into our own per-terminal container.
                if (innerContainer == null) return false;
                // Reached both when there is no network and when the network refuses, so the
                // legacy container can grow even while a network exists.
                bool ok = innerContainer.TryAddOrTransfer(incoming, canMergeWithExistingStacks: true);
                if (ok)
                {
                    // Invalidate so the cached counts reflect the new inventory.
                    InvalidateTotalCache();
                    if (StorageNetworkMod.Debug)
                        Log.Message($"[SN] Terminal at {Position}: deposited {incoming.def.label} into LEGACY container (no network)");
                }
                return ok;
            }
            finally { Profiler.EndSample("DepositFromCarrier", _prof_sample); }
        }

        /// <summary>
        /// Withdraw items of exactly the given def (and stuff if specified)
        /// from storage and append the resulting Things (possibly splits)
        /// to `results`. Used by the withdraw gizmo. Returns number withdrawn.
        /// Network-aware: uses network pool.
        /// </summary>
        public int WithdrawInto(ThingDef def, ThingDef stuff, int count, List<Thing> results)
        {
            // Without a network, candidates are appended to results one piece each, with no
            // merging, and the number of units taken is returned.
            if (count <= 0 || results == null) return 0;

            var net = Network;
            if (net != null)
                return net.WithdrawInto(def, stuff, count, results);

            // Legacy: no network, withdraw from our own container.
            if (innerContainer == null) return 0;


            EnsureIndexValid();
            if (!_stacksByDef.TryGetValue(def, out var candidates) || candidates.Count == 0)
                return 0;

            // Same ordering as in _WithdrawForCarrier: the index is marked stale before taking
            // stacks, and the cached candidates list stays intact for the loop.
            InvalidateTotalCache();

            int withdrawn = 0;
            int want = count;

            for (int i = candidates.Count - 1; i >= 0 && want > 0; i--)
            {
                Thing t = candidates[i];
                if (t == null || t.Destroyed) continue;
                if (stuff != null && t.Stuff != stuff) continue;

                // Example with candidates [40, 40] and count 50: the last stack is removed whole
                // (40), then 10 is split from the first. results gets two Things and the return
                // value is 50.
                int take = Math.Min(t.stackCount, want);
                if (take == t.stackCount)
                {
                    innerContainer.Remove(t);
                    results.Add(t);
                }
                else
                {
                    results.Add(t.SplitOff(take));
                }
                withdrawn += take;
                want -= take;
            }

            return withdrawn;
        }

        /// <summary>
        /// Withdraw items from storage by def+stuff and drop them near the
        /// terminal, outside its own cells. Whatever can't be placed is put
        /// back into storage; if that also fails, it is destroyed.
        /// This is what the gizmo uses. Returns the number of items dropped.
        /// </summary>
        public int TryDropThing(ThingDef def, ThingDef stuff, int requested)
        {
            // Withdraws up to requested units and places them beside the terminal. Any piece that
            // cannot be placed is stored again, or destroyed if storing fails too.
            if (requested <= 0 || Map == null) return 0;

            // Withdraw from pool, then drop
            List<Thing> withdrawn = new List<Thing>();
            // Only this call's own pieces are handled, because results starts empty.
            WithdrawInto(def, stuff, requested, withdrawn);
            if (withdrawn.Count == 0) return 0;

            CellRect rect = this.OccupiedRect();

            // Placement validator that refuses footprint cells, so a dropped stack never lands on
            // the terminal's own cells.
            bool SkipOurCell(IntVec3 cell) => !rect.Contains(cell);

            int dropped = 0;
            // Flag prevents Notify_ReceivedThing from re-absorbing dropped items.
            _inProcessOfUITake = true;
            try
            {
                for (int i = 0; i < withdrawn.Count; i++)
                {
                    Thing t = withdrawn[i];
                    if (t == null || t.Destroyed) continue;

                    // The stack size is read before placing, because placement may merge the piece
                    // into another stack and change its count. dropped therefore adds units
                    // actually handed out.
                    int itemCount = t.stackCount;
                    if (GenPlace.TryPlaceThing(t, Position, Map, ThingPlaceMode.Near,
                                              out Thing _, null, SkipOurCell))
                    {
                        dropped += itemCount;
                    }
                    else
                    {
                        // DepositFromCarrier tries the network and then the legacy container. Only
                        // when both refuse is the piece destroyed.
                        if (!DepositFromCarrier(t))
                        {
                            Log.Warning($"[SN] Terminal at {Position}: TryDropThing FAILED to place AND return — destroying {t.LabelCap}");
                            t.Destroy(DestroyMode.Vanish);
                        }
                    }
                }
            }
            finally
            {
                _inProcessOfUITake = false;
            }

            return dropped;
        }

        // ---------------------------------------------------------
        // OVERLAY DRAW: PrintForOverlay
        // ---------------------------------------------------------

        public void PrintForOverlay(SectionLayer layer)
        {
            // Overlay drawing is passed straight to StorageNetworkGraphics for this terminal's
            // cells.
            StorageNetworkGraphics.PrintMultiCellOverlay(layer, this);
        }

        // ---------------------------------------------------------
        // INSPECT
        // ---------------------------------------------------------

        private int _cachedInspectFrame = -1;
        private string _cachedInspectStr = null;

        public override string GetInspectString()
        {
            long _prof_sample = Profiler.StartSample();
            try
            {
                // Caches the built string per Unity frame, so repeated calls in one frame reuse it
                // instead of querying the network again.
                int curFrame = UnityEngine.Time.frameCount;
                if (_cachedInspectStr != null && _cachedInspectFrame == curFrame)
                    return _cachedInspectStr;

                // Starts from the base inspect text. A line break is added only when that text is
                // not empty, so the result has no leading blank line.
                var sb = new StringBuilder(base.GetInspectString());
                StorageNetwork net = Network;
                if (net != null)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(net.DescribeShort());
                    sb.AppendLine();
                    sb.Append("StorageNetwork_InspectContents".Translate(net.GetStackCount(), net.GetTotalCount()).Resolve());
                }
                else
                {
                    // Not connected yet — local state only.
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append("StorageNetwork_InspectTerminalNoNetwork".Translate().Resolve());
                    // Show legacy innerContainer count in case terminal was loaded from a pre-network save.
                    if (innerContainer != null && innerContainer.Count > 0)
                    {
                        sb.AppendLine();
                        sb.Append("StorageNetwork_InspectLegacyItems".Translate(innerContainer.Count).Resolve());
                    }
                }
                // Trailing newlines are trimmed before caching, so the stored string matches what
                // is returned.
                _cachedInspectStr = sb.ToString().TrimEndNewlines();
                _cachedInspectFrame = curFrame;
                return _cachedInspectStr;
            }
            finally { Profiler.EndSample("GetInspectString", _prof_sample); }
        }

        /// <summary>
        /// Dev helper that creates one stack of the def with the given count and adds it to the
        /// legacy container, merging if possible. A later rare tick moves it into a network if one
        /// exists.
        /// </summary>
        private void AddDevLegacy(ThingDef def, int count)
        {
            Thing thing = ThingMaker.MakeThing(def, null);
            thing.stackCount = count;
            innerContainer.TryAdd(thing, canMergeWithExistingStacks: true);
            InvalidateTotalCache();
            Log.Message($"[SN] DEV: added {def.label}×{count} to LEGACY container. Use TickRare or build cable→server to migrate.");
        }

        /// <summary>
        /// Returns true if any spawned player-faction pawn's current job targets t through targetA,
        /// B, C, targetQueueA or targetQueueB. It returns on the first match.
        /// </summary>
        private bool IsTargetedByAnyPlayerPawn(Thing t)
        {
            if (t == null || Map == null) return false;

            List<Pawn> pawns = Map.mapPawns.SpawnedPawnsInFaction(Faction.OfPlayer);
            if (pawns == null) return false;

            for (int i = 0; i < pawns.Count; i++)
            {
                Job job = pawns[i]?.CurJob;
                if (job == null) continue;

                if (job.targetA.Thing == t) return true;
                if (job.targetB.Thing == t) return true;
                if (job.targetC.Thing == t) return true;
                if (job.targetQueueA != null)
                {
                    for (int k = 0; k < job.targetQueueA.Count; k++)
                    {
                        if (job.targetQueueA[k].Thing == t) return true;
                    }
                }
                if (job.targetQueueB != null)
                {
                    for (int k = 0; k < job.targetQueueB.Count; k++)
                    {
                        if (job.targetQueueB[k].Thing == t) return true;
                    }
                }
            }
            return false;
        }

        // ---------------------------------------------------------
        // GIZMOS + DEV TOOLS
        // ---------------------------------------------------------

        private void OpenTerminalWindow() => Find.WindowStack.Add(new Window_StorageTerminal(this));
        private void OpenSettingsWindow() => Find.WindowStack.Add(new Window_TerminalSettings(this));
        private void DevAddSteel() => AddDevLegacy(ThingDefOf.Steel, 500);
        /// <summary>
        /// Logs the network's servers, cables, terminals, totals and per-def counts, or the raw
        /// legacy container when there is no network.
        /// </summary>
        private void DevDumpContainer()
        {
            var net = Network;
            if (net != null)
            {
                Log.Message($"[SN] Terminal at {Position} — Network #{net.NetworkId}:");
                Log.Message($"  Servers: {net.Servers.Count}, Cables: {net.Cables.Count}, Terminals: {net.Terminals.Count}");
                Log.Message($"  Aggregate: {net.GetStackCount()} stacks / {net.GetTotalCount()} items / capacity {net.GetTotalCapacity()}");
                foreach (ThingDef def in net.GetDistinctDefs())
                    Log.Message($"  {def.label}: ×{net.GetTotalByDef(def)}");
            }
            else
            {
                Log.Message($"[SN] Terminal at {Position} — NO NETWORK. Legacy innerContainer: {innerContainer?.Count ?? 0} stacks");
                if (innerContainer != null)
                {
                    for (int i = 0; i < innerContainer.Count; i++)
                    {
                        var t = innerContainer[i];
                        Log.Message($"  [{i}] {t.def.label} ×{t.stackCount}");
                    }
                }
            }
        }
        /// <summary>
        /// Asks the map's manager for a rebuild. The log line is written even when no manager
        /// exists.
        /// </summary>
        private void DevRebuildNetwork() { StorageNetworkManager.For(Map)?.RequestRebuild(); Log.Message("[SN] Network rebuild requested manually."); }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var g in base.GetGizmos()) yield return g;

            // Opens Window_StorageTerminal for this terminal.
            yield return new Command_Action
            {
                defaultLabel = "StorageNetwork_RegisterItems".Translate(),
                defaultDesc = "StorageNetwork_RegisterItemsDesc".Translate(),
                icon = VerseTextures.UI_RefreshStorage,
                action = OpenTerminalWindow
            };

            // Terminal storage settings (priority + per-category filters + allowAnimals)
            yield return new Command_Action
            {
                defaultLabel = "StorageNetwork_TerminalSettings".Translate(),
                defaultDesc = "StorageNetwork_TerminalSettingsDesc".Translate(),
                icon = ContentFinder<Texture2D>.Get("UI/Icons/SettingsTab/StorageSettings", true),
                action = OpenSettingsWindow
            };

            // Dev tools — only visible in god mode.
            if (DebugSettings.godMode)
            {
                yield return new Command_Action
                {
                    defaultLabel = "Dev: add 500 Steel (legacy)",
                    action = DevAddSteel
                };
                yield return new Command_Action
                {
                    defaultLabel = "Dev: dump container",
                    action = DevDumpContainer
                };
                yield return new Command_Action
                {
                    defaultLabel = "Dev: rebuild network",
                    action = DevRebuildNetwork
                };
                // Debug logging toggle that doesn't need the console.
                yield return new Command_Action
                {
                    defaultLabel = $"Dev: debug logging = {(StorageNetworkMod.Debug ? "ON" : "OFF")}",
                    action = delegate
                    {
                        StorageNetworkMod.Debug = !StorageNetworkMod.Debug;
                        Log.Message($"[SN] Debug logging = {StorageNetworkMod.Debug}");
                    }
                };
                // Profiler toggle — enables per-method timing counters;
                // dump them with the Dev: dump profiler gizmo.
                yield return new Command_Action
                {
                    defaultLabel = $"Dev: profiler = {(Profiler.Enabled ? "ON" : "OFF")}",
                    action = delegate
                    {
                        Profiler.Enabled = !Profiler.Enabled;
                        // Counters are reset only when turning profiling on, so a new run starts
                        // from zero. Turning it off keeps the collected counts for dumping.
                        if (Profiler.Enabled) Profiler.Reset();
                        Log.Message($"[SN] Profiler = {Profiler.Enabled}");
                    }
                };
                yield return new Command_Action
                {
                    defaultLabel = "Dev: dump profiler",
                    action = delegate { Profiler.Dump(); }
                };
                yield return new Command_Action
                {
                    defaultLabel = "Dev: reset profiler",
                    action = delegate { Profiler.Reset(); Log.Message("[SN] Profiler counters reset."); }
                };
            }
        }
    }
}
