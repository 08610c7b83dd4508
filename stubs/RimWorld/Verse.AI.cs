// Plain stand-in for RimWorld's Verse.AI namespace (jobs, reservations, paths, closest-thing
// searches): only what the mod and its host use, with the plainest behaviour that lets them run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse.AI
{
    /// <summary>
    /// Imitates the game's job, reservation, pathing and closest-thing search types with list scans
    /// and a breadth-first search. Starting a job reserves its first target, and ending it releases
    /// the pawn's claims. Closest-thing searches filter candidates through a full path search.
    /// Reservations live in plain lists owned by each map's managers.
    /// </summary>
    public enum PathEndMode { None, OnCell, Touch, InteractionCell, ClosestTouch }
    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors, PassAllDestroyableThings }
    public enum Danger { None, Some, Deadly }
    public enum TargetIndex { None, A, B, C }
    public enum JobCondition { None, Succeeded, Incompletable, InterruptForced }
    public enum ThingRequestGroup { Undefined, Nothing, Everything, HaulableEver, FoodSourceNotPlantOrTree, Medicine, Drug }

    public static class ThingRequestGroupUtility
    {
        public static bool Includes(this ThingRequestGroup group, ThingDef def)
        {
            switch (group)
            {
                case ThingRequestGroup.Everything: return true;
                case ThingRequestGroup.HaulableEver: return def.EverHaulable;
                case ThingRequestGroup.FoodSourceNotPlantOrTree: return def.IsNutritionGivingIngestible;
                case ThingRequestGroup.Medicine: return def.IsMedicine;
                case ThingRequestGroup.Drug: return def.ingestible != null && def.ingestible.drugCategory != DrugCategory.None;
                default: return false;
            }
        }
    }

    public struct ThingRequest
    {
        public ThingDef singleDef;
        public ThingRequestGroup group;
        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };
        public bool Accepts(Thing t) => singleDef != null ? t.def == singleDef : group.Includes(t.def);
    }

    public struct TraverseParms
    {
        public Pawn pawn;
        public TraverseMode mode;
        public Danger maxDanger;
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn)
            => new TraverseParms { pawn = pawn, maxDanger = maxDanger, mode = mode };
        public static implicit operator TraverseParms(Pawn pawn) => For(pawn);
    }

    public struct LocalTargetInfo : IEquatable<LocalTargetInfo>
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }
        public static readonly LocalTargetInfo Invalid = new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public static bool operator ==(LocalTargetInfo a, LocalTargetInfo b) => a.thingInt == b.thingInt && (a.thingInt != null || a.cellInt == b.cellInt);
        public static bool operator !=(LocalTargetInfo a, LocalTargetInfo b) => !(a == b);
        public bool Equals(LocalTargetInfo o) => this == o;
        public override bool Equals(object o) => o is LocalTargetInfo l && this == l;
        public override int GetHashCode() => thingInt?.GetHashCode() ?? cellInt.GetHashCode();
        public override string ToString() => thingInt != null ? thingInt.ToString() : cellInt.ToString();
    }

    public class JobDef : Def { }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public List<LocalTargetInfo> targetQueueA, targetQueueB;
        public List<int> countQueue;
        public int count = -1;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : targetC;
        public void SetTarget(TargetIndex ind, LocalTargetInfo target)
        {
            if (ind == TargetIndex.A) targetA = target;
            else if (ind == TargetIndex.B) targetB = target;
            else targetC = target;
        }
        public override string ToString() => def?.defName + " " + targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class ThinkNode { }
    public class ThinkTreeDef : Def { }
    public struct JobIssueParams { }
    public enum JobTag { Misc }

    public struct ThinkResult
    {
        private readonly Job job;
        public ThinkResult(Job job) { this.job = job; }
        public Job Job => job;
        public static ThinkResult NoJob => new ThinkResult(null);
    }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            return new ThinkResult(TryGiveJob(pawn));
        }
    }

    public partial class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public readonly List<Job> startedJobs = new List<Job>();
        public Pawn_JobTracker(Pawn newPawn) { pawn = newPawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, ThinkTreeDef thinkTree = null,
            JobTag? tag = null, bool fromQueue = false, bool canReturnCurJobToPool = false,
            bool? keepCarryingThingOverride = null, bool continueSleeping = false, bool addToJobsThisTick = true,
            bool preToilReservationsCanFail = false)
        {
            // Unlike RimWorld, where the job driver makes reservations and ending a job goes on to
            // look for a next job, this stub reserves only targetA, and only when targetA is a
            // spawned thing. Ending the job here only releases reservations and clears curJob.
            if (curJob != null) EndCurrentJob(JobCondition.InterruptForced);
            curJob = newJob;
            startedJobs.Add(newJob);
            var t = newJob.targetA.Thing;
            if (t != null && t.Spawned && !pawn.Map.reservationManager.Reserve(pawn, newJob, t) && !preToilReservationsCanFail)
                Log.Error($"{pawn.LabelShort} failed to reserve {t}");
        }
    }

    public partial class Pawn_JobTracker
    {
        public void EndCurrentJob(JobCondition condition)
        {
            pawn.Map?.physicalInteractionReservationManager.ReleaseClaimedBy(pawn, curJob);
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
            curJob = null;
        }
    }

    public class ReservationManager
    {
        private readonly Map map;
        private readonly List<(Pawn claimant, Job job, LocalTargetInfo target)> reservations = new List<(Pawn, Job, LocalTargetInfo)>();
        public ReservationManager(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReserve(Pawn claimant, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
        {
            if (!target.IsValid) return false;
            return ignoreOtherReservations || !reservations.Any(r => r.target == target && r.claimant != claimant);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true, bool ignoreOtherReservations = false)
        {
            if (!CanReserve(claimant, target, maxPawns, stackCount, layer, ignoreOtherReservations)) return false;
            reservations.Add((claimant, job, target));
            return true;
        }

        public bool IsReservedByAnyoneOf(LocalTargetInfo target, Faction faction) => reservations.Any(r => r.target == target && r.claimant.Faction == faction);
        public void ReleaseAllClaimedBy(Pawn claimant) => reservations.RemoveAll(r => r.claimant == claimant);
    }

    public class ReservationLayerDef : Def { }

    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
            => p.Map != null && p.Map.reservationManager.CanReserve(p, target, maxPawns, stackCount, layer, ignoreOtherReservations);
        public static bool CanReserveNew(this Pawn p, LocalTargetInfo target) => p.CanReserve(target);
    }

    public class PhysicalInteractionReservationManager
    {
        public class PhysicalInteractionReservation
        {
            public LocalTargetInfo target;
            public Pawn claimant;
            public Job job;
        }

        private readonly List<PhysicalInteractionReservation> reservations = new List<PhysicalInteractionReservation>();

        public void Reserve(Pawn claimant, Job job, LocalTargetInfo target)
        {
            if (!IsReservedBy(claimant, target))
                reservations.Add(new PhysicalInteractionReservation { target = target, claimant = claimant, job = job });
        }

        public bool IsReservedBy(Pawn claimant, LocalTargetInfo target) => reservations.Any(r => r.target == target && r.claimant == claimant);
        public Pawn FirstReserverOf(LocalTargetInfo target) => reservations.FirstOrDefault(r => r.target == target)?.claimant;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release(Pawn claimant, Job job, LocalTargetInfo target)
        {
            int i = reservations.FindIndex(r => r.target == target && r.claimant == claimant && r.job == job);
            if (i < 0) { Log.Warning($"{claimant} tried to release reservation on {target} which it does not hold"); return; }
            reservations.RemoveAt(i);
        }

        public void TryRelease(Pawn claimant, Job job, LocalTargetInfo target)
        {
            if (reservations.Any(r => r.target == target && r.claimant == claimant && r.job == job)) Release(claimant, job, target);
        }

        public void ReleaseAllForTarget(LocalTargetInfo target) => reservations.RemoveAll(r => r.target == target);
        public void ReleaseClaimedBy(Pawn claimant, Job job) => reservations.RemoveAll(r => r.claimant == claimant && r.job == job);
    }

    public class PawnPath : IDisposable
    {
        public bool Found;
        public float TotalCost;
        /// <summary>
        /// RimWorld pools paths and ReleaseToPool hands one back, while here both this and Dispose
        /// do nothing.
        /// </summary>
        public void ReleaseToPool() { }
        public void Dispose() { }
    }

    public class PathFinder
    {
        private readonly Map map;
        public PathFinder(Map map) { this.map = map; }

        /// <summary>Breadth-first over standable cells; each step costs 12, as in the mod's bound.</summary>
        public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo dest, TraverseParms traverseParms, object tuning = null, PathEndMode peMode = PathEndMode.OnCell)
        {
            var goal = dest.HasThing ? dest.Thing.OccupiedRect() : new CellRect(dest.Cell.x, dest.Cell.z, 1, 1);
            var dist = new Dictionary<IntVec3, int> { [start] = 0 };
            var queue = new Queue<IntVec3>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                bool reached = goal.Contains(c) || (peMode == PathEndMode.Touch && GenAdj.CardinalDirections.Any(d => goal.Contains(c + d)));
                if (reached) return new PawnPath { Found = true, TotalCost = dist[c] * 12f };
                foreach (var d in GenAdj.CardinalDirections)
                {
                    var n = c + d;
                    if (!n.InBounds(map) || dist.ContainsKey(n)) continue;
                    if (!goal.Contains(n) && n.GetThingList(map).Any(t => t.def.passability == Traversability.Impassable)) continue;
                    dist[n] = dist[c] + 1;
                    queue.Enqueue(n);
                }
            }
            return new PawnPath { Found = false };
        }

        public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo dest, Pawn pawn, object tuning = null, PathEndMode peMode = PathEndMode.OnCell)
            => FindPathNow(start, dest, TraverseParms.For(pawn), tuning, peMode);
    }

    public class Reachability
    {
        private readonly Map map;
        public Reachability(Map map) { this.map = map; }
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams)
            => map.pathFinder.FindPathNow(start, dest, traverseParams, null, peMode).Found;
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseMode traverseMode, Danger maxDanger)
            => CanReach(start, dest, peMode, new TraverseParms { mode = traverseMode, maxDanger = maxDanger });
    }

    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
            => pawn.Spawned && pawn.Map.reachability.CanReach(pawn.Position, dest, peMode, TraverseParms.For(pawn, maxDanger));
    }

    public class RegionProcessorClosestThingReachable
    {
        private readonly bool lookInHaulSources;
        private ThingRequest req;
        private TraverseParms traverseParams;
        private readonly IntVec3 root;
        private readonly Predicate<Thing> validator;
        private readonly float maxDistSquared;
        public Thing closestThing;
        private float closestDistSquared = float.MaxValue;

        public RegionProcessorClosestThingReachable(IntVec3 root, ThingRequest req, TraverseParms traverseParams, float maxDistance, Predicate<Thing> validator, bool lookInHaulSources)
        {
            this.root = root;
            this.req = req;
            this.traverseParams = traverseParams;
            this.validator = validator;
            this.lookInHaulSources = lookInHaulSources;
            maxDistSquared = maxDistance * maxDistance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RegionProcessor(Region reg)
        {
            // Unlike RimWorld, which checks only the things listed in the given region, this stub
            // scans every thing on the map regardless of region, then returns false to end the
            // traversal.
            foreach (var t in reg.Map.listerThings.AllThings.ToList())
                if (req.Accepts(t)) ProcessThing(reg, t);
            if (lookInHaulSources)
                foreach (var t in HaulSourceThings(reg.Map))
                    if (req.Accepts(t)) ProcessThing(reg, t);
            return false;
        }

        private static IEnumerable<Thing> HaulSourceThings(Map map)
            => map.haulDestinationManager.AllHaulSourcesListForReading.SelectMany(s => s.GetDirectlyHeldThings()?.ToList() ?? new List<Thing>());

        private void ProcessThing(Region reg, Thing t)
        {
            float d = (t.PositionHeld - root).LengthHorizontalSquared;
            if (d > maxDistSquared || d >= closestDistSquared) return;
            if (validator != null && !validator(t)) return;
            closestThing = t;
            closestDistSquared = d;
        }
    }
}

namespace Verse
{
    using Verse.AI;

    public static class GenClosest
    {
        /// <summary>One region covers the whole stand-in map, so a search is one region pass.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode,
            TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null,
            IEnumerable<Thing> customGlobalSearchSet = null, int searchRegionsMin = 0, int searchRegionsMax = -1,
            bool forceAllowGlobalSearch = false, RegionType traversableRegionTypes = RegionType.Set_Passable,
            bool ignoreEntirelyForbiddenRegions = false, bool lookInHaulSources = false)
        {
            var processor = new RegionProcessorClosestThingReachable(root, thingReq, traverseParams, maxDistance,
                t => t.SpawnedParentOrMe is Thing at && map.reachability.CanReach(root, at, peMode, traverseParams) && (validator == null || validator(t)),
                lookInHaulSources);
            var region = root.GetRegion(map);
            if (region != null) processor.RegionProcessor(region);
            return processor.closestThing;
        }
    }
}
