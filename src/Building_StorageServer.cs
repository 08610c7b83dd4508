/*
 * Stores item stacks inside a building, capped at a slot count read from a capacity stat, and
 * exposes them to hauling and network code through the store-settings, thing-holder and haul
 * interfaces. Items enter through TryAcceptItem and leave through WithdrawForCarrier or
 * WithdrawInto. Both paths require IsPowered, which is false while the building is unpowered or
 * overheated, and both mark stale a per-def index that queries rebuild lazily from the container.
 * TickRare drives the overheat state. Settings are created on make, spawn or load if absent, and
 * despawning drops the contents unless the building is being replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Verse;
using RimWorld;
using UnityEngine;
using HarmonyLib;

namespace StorageNetwork
{
    /// <summary>
    /// Compact server building that faithfully implements IStoreSettingsParent,
    /// IThingHolder, IHaulSource, and IHaulDestination for the vanilla RimWorld
    /// hauling pipeline.
    ///
    /// Added performance optimizations:
    /// - Total count and per-def stack caches with dirty-flag invalidation
    /// - _cachedInspectStr for the inspect panel (rebuilt at most once per frame)
    ///
    /// Overheat system — server shuts down when ambient temp exceeds 100 C.
    /// Recovers below 46 C.
    /// </summary>
    public class Building_StorageServer : Building, IStoreSettingsParent, IThingHolder, IHaulSource, IHaulDestination
    {
        /// <summary>
        /// Holds the stored stacks. The constructor creates it as SN_ServerThingOwner, and
        /// ExposeData swaps in a new one if the saved owner has another type.
        /// </summary>
        private ThingOwner<Thing> innerContainer;
        /// <summary>
        /// Player filter for this server. Every accept path rejects items it disallows, and
        /// _TryAcceptItem refuses everything while it is null.
        /// </summary>
        protected StorageSettings settings;

        // Power
        private RimWorld.CompPowerTrader _powerComp;

        // Overheat (server shuts down above 100 C, recovers below 46 C)
        private const float OverheatTriggerC = 100f;
        /// <summary>
        /// The gap between the thresholds stops the server from switching back and forth. A server
        /// that tripped at 101 C stays off at 60 C and resumes only once the ambient temperature is
        /// below 46 C, for example 45 C.
        /// </summary>
        private const float OverheatRecoveryC = 46f;

        // Caches
        private Dictionary<ThingDef, int> _totalByDef = new Dictionary<ThingDef, int>(32);
        /// <summary>
        /// Per-def lists of the container's stacks, filled by EnsureIndexValid. Lists are cleared
        /// and reused rather than removed, so a def whose stacks are all gone stays as an empty
        /// list.
        /// </summary>
        private Dictionary<ThingDef, List<Thing>> _stacksByDef = new Dictionary<ThingDef, List<Thing>>(32);
        /// <summary>
        /// Set to false after any container change; the next query rebuilds both dictionaries from
        /// innerContainer.
        /// </summary>
        private bool _indexValid = false;
        /// <summary>
        /// Rises on every invalidation and is exposed as IndexVersion, so outside code can tell
        /// that the contents may have changed since it last looked.
        /// </summary>
        private int _indexVersion = 0;

        // Inspect cache: rebuilt at most once per frame
        private int _cachedInspectFrame = -1;
        /// <summary>
        /// Text built in the frame stored in _cachedInspectFrame, reused when the panel asks more
        /// than once in that frame.
        /// </summary>
        private string _cachedInspectStr;

        /// <summary>
        /// Reported as false, so the server does not offer itself as a haul destination even though
        /// Accepts is implemented.
        /// </summary>
        public bool HaulDestinationEnabled => false;

        // ================================================================
        // IHaulDestination
        // ================================================================

        public bool Accepts(Thing t)
        {
            // Null and filtered-out items are refused. An item already held here passes with no
            // space check; otherwise the container's own count-can-accept decides. Unlike
            // CanAccept, this check consults neither power nor MaxStacks.
            if (t == null) return false;
            if (settings == null || !settings.AllowedToAccept(t)) return false;
            if (t.ParentHolder == (IThingHolder)this) return true;
            if (innerContainer == null) return false;
            return innerContainer.GetCountCanAccept(t, true) > 0;
        }

        public ThingOwner<Thing> InnerContainer => innerContainer;

        // IStoreSettingsParent.StorageTabVisible
        public bool StorageTabVisible => true;

        // ================================================================
        // IStoreSettingsParent
        // ================================================================

        public StorageSettings GetStoreSettings() => settings;

        /// <summary>
        /// The def's fixed settings act as the parent that limits what the player filter can allow;
        /// this is null when the def sets none.
        /// </summary>
        public StorageSettings GetParentStoreSettings() => def.building?.fixedStorageSettings;

        public void Notify_SettingsChanged()
        {
            if (StorageNetworkMod.Debug)
                Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": settings changed");
        }

        // ================================================================
        // Construction
        // ================================================================

        public Building_StorageServer()
        {
            // Created here so the container exists before any load or spawn touches it.
            innerContainer = new SN_ServerThingOwner(this);
        }

        public override void PostMake()
        {
            base.PostMake();
            if (settings == null)
            {
                settings = new StorageSettings(this);
                // The new settings are seeded from the def's default storage settings when the def
                // has any.
                if (def.building?.defaultStorageSettings != null)
                    settings.CopyFrom(def.building.defaultStorageSettings);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            // ★ SAFETY: Ensure settings exists BEFORE notifying network.
            // PostMake may not have run (e.g., ThingMaker.MakeThing + Spawn path).
            if (settings == null)
            {
                settings = new StorageSettings(this);
                if (def.building?.defaultStorageSettings != null)
                    settings.CopyFrom(def.building.defaultStorageSettings);
            }

            base.SpawnSetup(map, respawningAfterLoad);
            // Fetched after base setup. When the def has no power comp, IsPowered checks only
            // overheating.
            _powerComp = GetComp<CompPowerTrader>();
            // Notify RimWorld's LinkGrid about this building.
            map.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
            // Redraw the map mesh at this cell
            map.mapDrawer.MapMeshDirty(Position, RimWorld.MapMeshFlagDefOf.Things);
            // The index is marked stale so the first query reads the contents present at spawn,
            // including items restored from a save.
            InvalidateTotalCache();

            // Register with the network manager
            StorageNetworkManager.For(map)?.NotifyServerSpawned(this);

            // ★ Post-spawn diagnostic: verify the ThingOwner and def are intact.
            int ownerCount = innerContainer?.Count ?? -1;
            int totalCount = GetTotalCount();
            if (StorageNetworkMod.Debug)
            {
                Log.Message("[SN] Server '" + def.defName + "' at " + Position
                    + $" POST-SPAWN (respawningAfterLoad={respawningAfterLoad}): "
                    + $"innerContainer={ownerCount} stacks, {totalCount} total items, "
                    + $"faction={Faction?.Name ?? "null"}");
                if (respawningAfterLoad && innerContainer != null)
                {
                    // At most the first ten stacks are logged.
                    for (int i = 0; i < System.Math.Min(innerContainer.Count, 10); i++)
                    {
                        var t = innerContainer[i];
                        if (t != null)
                            Log.Message($"[SN]   [{i}] {t.def.label}×{t.stackCount}");
                    }
                }
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Map is read now because it is null after base.DeSpawn, and the link grid, mesh and
            // manager calls below all need it.
            Map prey = Map;

            // ★ Eject items BEFORE despawn unless the building is being replaced.
            // This guarantees the innerContainer is empty after vanilla
            // DeSpawn runs, so it won't also try to drop the items.
            if (mode != DestroyMode.WillReplace && innerContainer != null && prey != null)
            {
                if (innerContainer.Count > 0)
                {
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position
                        + " despawning (mode=" + mode + ") — ejecting "
                        + innerContainer.Count + " stacks (" + GetTotalCount() + " items)");
                }
                // Stacks are placed on or near the server's cell. With WillReplace nothing is
                // dropped here.
                innerContainer.TryDropAll(Position, prey, ThingPlaceMode.Near);
            }

            base.DeSpawn(mode);
            // Linked neighbours and the mesh at this cell are refreshed so that adjacent
            // connections redraw without this building.
            if (prey != null)
            {
                prey.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
                prey.mapDrawer.MapMeshDirty(Position, RimWorld.MapMeshFlagDefOf.Things);
            }
            // Unregister from network manager
            StorageNetworkManager.For(prey)?.NotifyServerDespawned(this);
        }

        // ================================================================
        // TickRare — overheat lifecycle (checked once per 250 ticks per server)
        // ================================================================

        public override void TickRare()
        {
            base.TickRare();
            UpdateOverheatState();
        }

        private void UpdateOverheatState()
        {
            // An unspawned server keeps its last overheat state.
            if (!Spawned || Map == null) return;

            float temp = AmbientTemperature;
            // Only the recovery threshold can clear the flag and only the trigger threshold can
            // set it, so any temperature from 46 C to 100 C leaves it unchanged.
            if (IsOverheated)
            {
                if (temp < OverheatRecoveryC)
                    IsOverheated = false;
            }
            else if (temp > OverheatTriggerC)
            {
                IsOverheated = true;
            }
        }

        // ================================================================
        // Damage / deconstruction
        // ================================================================

        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            // Only damage instigated by pawns reaches the server.
            if (!(dinfo.Instigator is Pawn))
            {
                // Marking the damage absorbed cancels it. Any damage whose instigator is not a
                // pawn, including damage with no instigator, never reaches the server.
                absorbed = true;
                return;
            }
            base.PreApplyDamage(ref dinfo, out absorbed);
        }

        public override AcceptanceReport DeconstructibleBy(Faction faction)
        {
            // Deconstruction is refused while anything is stored, and the message gives the stack
            // count, so the player must empty the server first.
            if (innerContainer != null && innerContainer.Count > 0)
            {
                int stacks = innerContainer.Count;
                return new AcceptanceReport("StorageNetwork_DeconstructNotEmpty".Translate(stacks));
            }
            return base.DeconstructibleBy(faction);
        }

        // ================================================================
        // Cache
        // ================================================================

        public void InvalidateTotalCache()
        {
            // Cheap enough to call after every change, because the rebuild happens only on the
            // next query.
            _indexValid = false;
            _indexVersion++;
        }

        private void EnsureIndexValid()
        {
            // Rebuilds the totals and the stack lists in one pass over the container. For example,
            // stacks of 30 and 45 steel give _totalByDef[steel] = 75 and a two-item list in
            // container order.
            if (_indexValid) return;

            _totalByDef.Clear();
            foreach (var kv in _stacksByDef)
                kv.Value.Clear();

            if (innerContainer != null)
            {
                int count = innerContainer.Count;
                for (int i = 0; i < count; i++)
                {
                    Thing t = innerContainer[i];
                    if (t == null) continue;

                    int prev;
                    // TryGetValue leaves prev at 0 the first time a def is seen.
                    _totalByDef.TryGetValue(t.def, out prev);
                    _totalByDef[t.def] = prev + t.stackCount;

                    List<Thing> list;
                    if (!_stacksByDef.TryGetValue(t.def, out list))
                    {
                        list = new List<Thing>(4);
                        _stacksByDef[t.def] = list;
                    }
                    list.Add(t);
                }
            }

            _indexValid = true;
        }

        // ================================================================
        // Capacity
        // ================================================================

        public int MaxStacks => Mathf.RoundToInt(this.GetStatValue(SN_DefOf.SN_StorageCapacity));
        /// <summary>
        /// Each held Thing uses one slot whatever its size, so MaxStacks, the rounded capacity
        /// stat, limits stacks rather than items.
        /// </summary>
        public int GetStackCount() => innerContainer?.Count ?? 0;
        /// <summary>
        /// Full counts slots only. A full server can still take items that merge into partial
        /// stacks, which CanAccept and _TryAcceptItem allow.
        /// </summary>
        public bool IsFull => GetStackCount() >= MaxStacks;

        // ================================================================
        // Accept check
        // ================================================================

        public bool CanAccept(Thing thing)
        {
            if (thing == null || thing.Destroyed) return false;
            if (!IsPowered) return false; // fail-close: no accept while unpowered

            if (settings != null && !settings.AllowedToAccept(thing))
                return false;

            // With a free slot, any allowed item is accepted; the merge check below runs only at
            // capacity.
            if (GetStackCount() < MaxStacks)
                return true;

            // At capacity — check if a stackable slot has room
            return ComputeMergeSpace(thing) >= thing.stackCount;
        }

        private int ComputeMergeSpace(Thing t)
        {
            // Adds up the room left in same-def stacks with matching stuff. With a limit of 75 and
            // stacks of 70 and 50, that is 5 + 25 = 30, so at capacity a stack of 30 fits and 31
            // does not. Defs with a stack limit of 1 never merge and give 0.
            if (t.def.stackLimit <= 1) return 0;
            EnsureIndexValid();
            if (!_stacksByDef.TryGetValue(t.def, out var candidates) || candidates.Count == 0)
                return 0;

            int total = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                Thing existing = candidates[i];
                if (existing == null) continue;
                // Stuff has to match only for defs made from stuff.
                if (existing.def.MadeFromStuff && existing.Stuff != t.Stuff) continue;

                int room = existing.def.stackLimit - existing.stackCount;
                if (room > 0) total += room;
            }
            return total;
        }

        private bool HasMergeableStackFor(Thing t)
        {
            // Uses the same matching as ComputeMergeSpace but stops at the first stack with any
            // room. It answers whether a merge is possible at all, not how much fits.
            if (t.def.stackLimit <= 1) return false;
            EnsureIndexValid();
            if (!_stacksByDef.TryGetValue(t.def, out var candidates) || candidates.Count == 0)
                return false;

            for (int i = 0; i < candidates.Count; i++)
            {
                Thing existing = candidates[i];
                if (existing == null) continue;
                if (existing.def.MadeFromStuff && existing.Stuff != t.Stuff) continue;
                if (existing.stackCount < existing.def.stackLimit) return true;
            }
            return false;
        }

        /// <summary>
        /// Starts false, so a new or loaded server counts as not overheated until a TickRare check
        /// sees a high temperature.
        /// </summary>
        public bool IsOverheated { get; private set; } = false;

        /// <summary>True when the building has power AND is not overheated. All normal operations gate on this.</summary>
        public bool IsPowered
        {
            get
            {
                // Without a power comp, the server counts as powered unless it is overheated.
                if (_powerComp == null) return !IsOverheated;
                if (!_powerComp.PowerOn) return false;
                if (IsOverheated) return false;
                return true;
            }
        }

        /// <summary>
        /// Reflects power alone and ignores overheating; IsPowered tells whether the server can
        /// actually operate.
        /// </summary>
        public bool HasPower => _powerComp == null || _powerComp.PowerOn;
        public int IndexVersion => _indexVersion;

        // ================================================================
        // Inventory queries
        // ================================================================

        public int GetTotalCount()
        {
            // Walks the container directly rather than the index, so the result is right even
            // while the index is stale.
            if (innerContainer == null) return 0;
            int total = 0;
            for (int i = 0; i < innerContainer.Count; i++)
            {
                Thing t = innerContainer[i];
                if (t != null) total += t.stackCount;
            }
            return total;
        }

        public float GetTotalMass()
        {
            // Each stack adds its per-item mass stat times its size; for example, 20 items at 0.5
            // kg add 10 kg.
            if (innerContainer == null) return 0f;
            float total = 0f;
            for (int i = 0; i < innerContainer.Count; i++)
            {
                Thing t = innerContainer[i];
                if (t != null) total += t.GetStatValue(StatDefOf.Mass, true) * t.stackCount;
            }
            return total;
        }

        public int GetTotalByDef(ThingDef def)
        {
            EnsureIndexValid();
            // A def that is not held gives 0.
            _totalByDef.TryGetValue(def, out int total);
            return total;
        }

        /// <summary>
        /// Shared empty list returned for defs that were never indexed; callers must not add to it.
        /// </summary>
        private static readonly List<Thing> _emptyList = new List<Thing>(0);

        public List<Thing> GetStacksByDef(ThingDef def)
        {
            EnsureIndexValid();
            _stacksByDef.TryGetValue(def, out var list);
            // This is the live index list, which the next rebuild clears and refills, so it should
            // not be kept across container changes.
            return list ?? _emptyList;
        }

        public IEnumerable<ThingDef> GetDistinctDefs()
        {
            EnsureIndexValid();
            // Only defs with at least one held stack appear, because _totalByDef is cleared
            // completely on each rebuild.
            return _totalByDef.Keys;
        }

        // ================================================================
        // IThingHolder
        // ================================================================

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            // Adds any stored things that are themselves thing holders, so game code can walk into
            // nested contents.
            ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, GetDirectlyHeldThings());
        }

        // ================================================================
        // IHaulSource
        // ================================================================

        public bool HaulSourceEnabled => IsPowered;

        // ================================================================
        // Save / Load
        // ================================================================

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            Scribe_Deep.Look(ref settings, "settings", this);

            // PostLoadInit is the last load pass, after all saved references have been resolved.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Migrate old saves: if innerContainer is a vanilla ThingOwner
                // (from a save before SN_ServerThingOwner existed), replace it,
                // preserving the items already loaded into the old container.
                if (innerContainer == null)
                {
                    innerContainer = new SN_ServerThingOwner(this);
                }
                else if (!(innerContainer is SN_ServerThingOwner))
                {
                    var oldContainer = innerContainer;
                    var newContainer = new SN_ServerThingOwner(this);
                    // Transfer all items from old container to new (preserving stackCount).
                    for (int i = oldContainer.Count - 1; i >= 0; i--)
                    {
                        // The loop runs backwards because each transfer removes the item from the
                        // old container. In a forward loop that removal would shift later indices.
                        if (oldContainer[i] is Thing t)
                        {
                            oldContainer.TryTransferToContainer(t, newContainer, t.stackCount, true);
                        }
                    }
                    innerContainer = newContainer;
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": migrated innerContainer to SN_ServerThingOwner");
                }
                // Ensure settings exist
                if (settings == null)
                {
                    settings = new StorageSettings(this);
                    if (def.building?.defaultStorageSettings != null)
                        settings.CopyFrom(def.building.defaultStorageSettings);
                }
                // The index is rebuilt from the loaded contents on first use.
                InvalidateTotalCache();
            }
        }

        // ================================================================
        // Carrier API: person-to-person item transfer
        // ================================================================

        /// <summary>Pull up to count items of wantDef from this server. Returns a Thing ready to deliver, or null.</summary>
        public Thing WithdrawForCarrier(ThingDef wantDef, ThingDef wantStuff, int count)
        {
            // The finally block ends the timing sample even on an early return or an exception.
            long __sn_p = Profiler.StartSample();
            try
            {
                return _WithdrawForCarrier(wantDef, wantStuff, count);
            }
            finally
            {
                Profiler.EndSample("Server.WithdrawForCarrier", __sn_p);
            }
        }

        private Thing _WithdrawForCarrier(ThingDef wantDef, ThingDef wantStuff, int count)
        {
            if (count <= 0 || innerContainer == null) return null;
            if (!IsPowered) return null; // cannot operate without power

            // The index is read before invalidation and is not rebuilt during the loop, so
            // removing stacks from the container does not disturb the iteration.
            List<Thing> stacks = GetStacksByDef(wantDef);
            if (stacks.Count == 0) return null;

            // Invalidated up front because any pass through the loop may remove or shrink stacks.
            InvalidateTotalCache();

            int remaining = count;
            Thing merged = null; // merge accumulator — from active server

            // Iterate from end to beginning.
            for (int i = stacks.Count - 1; i >= 0 && remaining > 0; i--)
            {
                Thing stack = stacks[i];
                if (stack == null || stack.Destroyed) continue;
                if (wantStuff != null && stack.Stuff != wantStuff) continue;

                // ★ Stop collecting different materials when wantStuff wasn't
                //   specified. First stack found sets the material; subsequent
                //   must match. Prevents silver+steel in one carrier trip.
                //   Items with stackLimit<=1 don't merge either.
                if (merged != null && (merged.def.stackLimit <= 1 || !merged.CanStackWith(stack)))
                    break;

                // Whole stacks leave the container as they are, while a partial take splits off
                // only the needed count. For example, with stacks of 30 and 50 and a count of 60,
                // the 50 is taken whole, then 10 are split from the 30 and absorbed, returning one
                // Thing of 60 and leaving 20 stored.
                int take = Mathf.Min(stack.stackCount, remaining);
                if (take == stack.stackCount)
                {
                    innerContainer.Remove(stack);
                    if (merged == null) merged = stack;
                    else merged.TryAbsorbStack(stack, false);
                }
                else
                {
                    Thing split = stack.SplitOff(take);
                    if (merged == null) merged = split;
                    else merged.TryAbsorbStack(split, false);
                }
                remaining -= take;
            }

            if (StorageNetworkMod.Debug && merged != null)
                Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": withdrew " + merged.def.label + "×" + merged.stackCount + " (requested " + count + ")");

            // The result may hold fewer items than requested when stock runs out or the material
            // changes, and it is null when nothing matched.
            return merged;
        }

        /// <summary>
        /// Withdraw up to count items of wantDef by stack-level splitting.
        /// Multiple SplitOff results may be returned (one per source stack).
        /// Appends results to the provided list.
        /// Returns total items removed from this server.
        /// </summary>
        public int WithdrawInto(ThingDef wantDef, ThingDef wantStuff, int count, List<Thing> results)
        {
            // Selects stacks the same way as _WithdrawForCarrier, but it never stops on a material
            // change and never merges. Each source stack adds its own Thing to results, so a null
            // wantStuff can return mixed materials.
            if (count <= 0 || innerContainer == null || results == null) return 0;
            if (!IsPowered) return 0;

            List<Thing> stacks = GetStacksByDef(wantDef);
            if (stacks.Count == 0) return 0;

            InvalidateTotalCache();

            int removed = 0;
            int remaining = count;

            for (int i = stacks.Count - 1; i >= 0 && remaining > 0; i--)
            {
                Thing stack = stacks[i];
                if (stack == null || stack.Destroyed) continue;
                if (wantStuff != null && stack.Stuff != wantStuff) continue;

                int take = Mathf.Min(stack.stackCount, remaining);
                if (take == stack.stackCount)
                {
                    innerContainer.Remove(stack);
                    results.Add(stack);
                }
                else
                {
                    Thing split = stack.SplitOff(take);
                    // Original stays in the container — it only shrinks
                    results.Add(split);
                }
                removed += take;
                remaining -= take;
            }

            if (StorageNetworkMod.Debug && removed > 0)
                Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": WithdrawInto " + wantDef.label + "×" + removed + " (" + results.Count + " stacks total, requested " + count + ")");

            // The total equals count unless matching stock ran out. Because the method only
            // appends, results may already contain items from earlier calls.
            return removed;
        }

        /// <summary>
        /// Accept a fully ready Thing directly into inner container.
        /// Item must be standalone — not yet added. Accepts full stack;
        /// caller is responsible for any partial-stack splitting before call.
        /// Returns true if accepted.
        /// </summary>
        public bool TryAcceptItem(Thing incoming)
        {
            long __sn_p = Profiler.StartSample();
            try
            {
                return _TryAcceptItem(incoming);
            }
            finally
            {
                Profiler.EndSample("Server.TryAcceptItem", __sn_p);
            }
        }

        private bool _TryAcceptItem(Thing incoming)
        {
            if (incoming == null || incoming.Destroyed || innerContainer == null) return false;
            if (incoming.stackCount <= 0) return false;
            // The power check comes before the filter and capacity checks, so an unpowered server
            // rejects every item.
            if (!IsPowered)
            {
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": REJECT " + incoming.def.label + "×" + incoming.stackCount + " — NO POWER");
                return false;
            }

            // ★ DIAGNOSTIC: trace rejection chain
            if (settings == null)
            {
                Log.Warning("[SN] Server '" + def.defName + "' at " + Position
                    + ": settings IS NULL — XML defaultStorageSettings missing?");
                return false;
            }
            if (!settings.AllowedToAccept(incoming))
            {
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": REJECT " + incoming.def.label + "×" + incoming.stackCount + " — filter DISALLOWS (check ITab_Storage)");
                return false;
            }
            // Slots are checked first, and merge room only when the server is full. The whole
            // stack has to fit, because any partial splitting is left to the caller.
            if (GetStackCount() >= MaxStacks && ComputeMergeSpace(incoming) < incoming.stackCount)
            {
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": REJECT " + incoming.def.label + "×" + incoming.stackCount + " — FULL " + GetStackCount() + "/" + MaxStacks);
                return false;
            }

            // Ensure not parented to something else before adding
            if (incoming.Spawned)
                incoming.DeSpawn(DestroyMode.Vanish);

            // Merging with existing stacks lets a full server take the item without a new slot,
            // which matches the merge-space check above.
            bool accepted = innerContainer.TryAddOrTransfer(incoming, canMergeWithExistingStacks: true);
            if (accepted)
            {
                // The index is invalidated only when the container actually changed.
                InvalidateTotalCache();
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": ACCEPT " + incoming.def.label + "×" + incoming.stackCount + " → " + GetStackCount() + "/" + MaxStacks + " stacks");
            }
            else if (StorageNetworkMod.Debug)
            {
                Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": TryAddOrTransfer FAILED for " + incoming.def.label + "×" + incoming.stackCount);
            }
            return accepted;
        }

        /// <summary>Delegate to shared multi-cell overlay printer for consistency with cables.</summary>
        public void PrintForOverlay(SectionLayer layer)
        {
            StorageNetworkGraphics.PrintMultiCellOverlay(layer, this);
        }

        // ================================================================
        // Inspect string
        // ================================================================

        public override string GetInspectString()
        {
            long __sn_p = Profiler.StartSample();
            try
            {
                // The frame count keys the cache, so changes made later in a frame show from the
                // next frame.
                int frame = Time.frameCount;
                // Cache hit: same server, same frame → skip string build entirely.
                if (_cachedInspectStr != null && _cachedInspectFrame == frame)
                    return _cachedInspectStr;

                var sb = new StringBuilder(base.GetInspectString());
                if (sb.Length > 0) sb.AppendLine();

                // The capacity line shows used slots, the slot cap and the total item count.
                sb.Append("StorageNetwork_InspectCapacity".Translate(GetStackCount(), MaxStacks, GetTotalCount()).Resolve());

                // The power line appears only for defs with a power comp. Overheating takes
                // precedence over power state and shows the recovery temperature.
                if (_powerComp != null)
                {
                    sb.AppendLine();
                    if (IsOverheated)
                    {
                        sb.Append("StorageNetwork_InspectOverheated".Translate(OverheatRecoveryC.ToString("F0")).Resolve());
                    }
                    else if (_powerComp.PowerOn)
                    {
                        sb.Append("StorageNetwork_InspectPowerOn".Translate().Resolve());
                    }
                    else
                    {
                        sb.Append("StorageNetwork_InspectPowerOff".Translate().Resolve());
                    }
                }

                var network = StorageNetworkManager.For(Map)?.GetNetworkOf(this);
                sb.AppendLine();
                if (network != null)
                    sb.Append(network.DescribeShort());
                else
                    sb.Append("StorageNetwork_InspectNoNetwork".Translate().Resolve());

                // Trailing newlines are trimmed so the panel has no blank last line.
                _cachedInspectStr = sb.ToString().TrimEndNewlines();
                _cachedInspectFrame = frame;
                return _cachedInspectStr;
            }
            finally
            {
                Profiler.EndSample("Server.GetInspectString", __sn_p);
            }
        }

        private void AddDev(ThingDef def, int count)
        {
            // Refuses only when every slot is used; power and the storage filter are not checked.
            if (GetStackCount() >= MaxStacks)
            {
                Log.Message("[SN] Server '" + this.def.defName + "': server full, cannot add dev item");
                return;
            }
            Thing t = ThingMaker.MakeThing(def);
            t.stackCount = count;
            innerContainer.TryAdd(t);
            InvalidateTotalCache();
        }

        private void DebugDumpContents()
        {
            var inner = innerContainer;
            if (inner == null) { Log.Message("[SN] Server " + def.defName + ": innerContainer is null"); return; }
            Log.Message("[SN] Server '" + def.defName + "' at " + Position + ": " + inner.Count + "/" + MaxStacks + " stacks, " + GetTotalCount() + " items");
            for (int i = 0; i < inner.Count; i++)
            {
                Thing t = inner[i];
                Log.Message("  [" + i + "] " + t.def.label + " ×" + t.stackCount);
            }
        }

        private void DebugDumpSettingsFilter()
        {
            var cfg = def.building?.fixedStorageSettings;
            if (cfg == null) { Log.Message("[SN] Server '" + def.defName + "': def.building.fixedStorageSettings IS NULL"); }
            else
            {
                var defFilter = cfg.filter;
                Log.Message("[SN] Server '" + def.defName + "': fixedStorageSettings.filter:");
                Log.Message($"  AllowedDefCount = {defFilter.AllowedDefCount}");
                int printed = 0;
                foreach (var td in defFilter.AllowedThingDefs)
                {
                    // At most 15 allowed defs are listed, followed by a count of the rest.
                    if (printed++ >= 15) { Log.Message($"  ... and {defFilter.AllowedDefCount - 15} more"); break; }
                    Log.Message("  allowed: " + td.defName);
                }
            }
            if (settings == null) { Log.Message("[SN] settings IS NULL"); return; }
            Log.Message($"[SN] settings.filter.AllowedDefCount = {settings.filter.AllowedDefCount}");
        }

        private void DebugAdd500Steel() => AddDev(RimWorld.ThingDefOf.Steel, 500);

        private void DebugCacheInvalidate()
        {
            InvalidateTotalCache();
            // Logging the version after the bump shows how many invalidations have happened so
            // far.
            Log.Message("[SN] Server '" + def.defName + "': cache invalidated (version " + IndexVersion + ")");
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            // Base gizmos are passed through and nothing is added.
            foreach (var g in base.GetGizmos())
                yield return g;
        }
    }
}
