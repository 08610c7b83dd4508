/*
 * Four vanilla patches make terminal contents count as colony stock and as items that can be
 * fetched. The resource counter postfix adds the totals of each network once, plus each
 * unnetworked terminal's own totals, into the counted amounts. The item-availability postfix turns
 * a false answer into true when non-forbidden ground stacks plus usable terminal stock reach the
 * needed amount. The job-package postfix catches jobs whose first target sits unspawned inside a
 * terminal or a networked server, retargets them at a stack withdrawn for the pawn, and drops the
 * job when that fails. The closest-thing fallback returns a terminal stack, chosen by lowest path
 * cost, when vanilla found nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // ══════════════════════════════════════════════════════════
    // ResourceCounter
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(ResourceCounter), "UpdateResourceCounts")]
    static class Patch_ResourceCounter_AddTerminals
    {
        /// <summary>
        /// These refs are built once and give direct access to the counter's private map and count
        /// dictionary.
        /// </summary>
        static readonly AccessTools.FieldRef<ResourceCounter, Map> _mapRef =
            AccessTools.FieldRefAccess<ResourceCounter, Map>("map");
        static readonly AccessTools.FieldRef<ResourceCounter, Dictionary<ThingDef, int>> _countedAmountsRef =
            AccessTools.FieldRefAccess<ResourceCounter, Dictionary<ThingDef, int>>("countedAmounts");

        // PERF: Static HashSet, no allocation per frame
        static readonly HashSet<StorageNetwork> _seenNetworks = new HashSet<StorageNetwork>();

        static void Postfix(ResourceCounter __instance)
        {
            long sample = Profiler.StartSample();
            try { _Postfix(__instance); }
            finally { Profiler.EndSample("Patch_ResourceCounter", sample); }
        }

        static void _Postfix(ResourceCounter __instance)
        {
            Map map = _mapRef.Invoke(__instance);
            if (map == null) return;

            // PERF: Use registry, no GetAllTerminalsOnMap copy
            List<Building_StorageTerminal> terminals = TerminalRegistry.GetTerminals(map);
            if (terminals.Count == 0) return;

            Dictionary<ThingDef, int> counted = _countedAmountsRef.Invoke(__instance);
            if (counted == null) return;

            // The shared set is cleared on each call and remembers networks already added, so
            // several terminals on one network add that network's totals once. For example, three
            // terminals on network A plus one unnetworked terminal give network A's totals once
            // and that terminal's totals once.
            _seenNetworks.Clear();

            foreach (Building_StorageTerminal terminal in terminals)
            {
                if (!terminal.Spawned) continue;

                StorageNetwork network = terminal.Network;
                if (network != null)
                {
                    if (!_seenNetworks.Add(network)) continue;

                    AddNetworkCounts(network, counted);
                }
                else
                {
                    AddTerminalLegacyCounts(terminal, counted);
                }
            }
        }

        /// <summary>
        /// Merges the network total of each resource-counted def into the vanilla dictionary,
        /// creating the key when vanilla counted none; non-positive totals are left out.
        /// </summary>
        static void AddNetworkCounts(StorageNetwork network, Dictionary<ThingDef, int> counted)
        {
            foreach (ThingDef def in network.GetDistinctDefs())
            {
                if (!def.CountAsResource) continue;
                int count = network.GetTotalByDef(def);
                if (count <= 0) continue;

                if (counted.ContainsKey(def))
                    counted[def] += count;
                else
                    counted[def] = count;
            }
        }

        /// <summary>
        /// Does the same merge for a terminal outside any network, using only that terminal's own
        /// totals.
        /// </summary>
        static void AddTerminalLegacyCounts(Building_StorageTerminal terminal, Dictionary<ThingDef, int> counted)
        {
            foreach (ThingDef def in terminal.GetDistinctDefs())
            {
                if (!def.CountAsResource) continue;
                int count = terminal.GetTotalByDef(def);
                if (count <= 0) continue;

                if (counted.ContainsKey(def))
                    counted[def] += count;
                else
                    counted[def] = count;
            }
        }
    }

    // ══════════════════════════════════════════════════════════
    // ItemAvailability
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(ItemAvailability), "ThingsAvailableAnywhere")]
    static class Patch_ItemAvailability_TerminalCount
    {
        /// <summary>
        /// These are plain FieldInfo lookups, read through GetValue on each call.
        /// </summary>
        static readonly System.Reflection.FieldInfo _mapField =
            AccessTools.Field(typeof(ItemAvailability), "map");
        static readonly System.Reflection.FieldInfo _cacheField =
            AccessTools.Field(typeof(ItemAvailability), "cachedResults");

        static void Postfix(
            ItemAvailability __instance,
            ThingDef need,
            int amount,
            Pawn pawn,
            ref bool __result)
        {
            long sample = Profiler.StartSample();
            try { _Postfix(__instance, need, amount, pawn, ref __result); }
            finally { Profiler.EndSample("Patch_ItemAvailability", sample); }
        }

        static void _Postfix(
            ItemAvailability __instance,
            ThingDef need,
            int amount,
            Pawn pawn,
            ref bool __result)
        {
            // Only a false vanilla answer is revisited, and only when both a def and a pawn are
            // given.
            if (__result) return;
            if (need == null || pawn == null) return;

            Map map = (Map)_mapField.GetValue(__instance);
            if (map == null) return;

            // PERF: Zero-alloc registry access
            List<Building_StorageTerminal> terminals = TerminalRegistry.GetTerminals(map);
            if (terminals.Count == 0) return;

            // Check vanilla items first, then terminals in-place
            int totalCount = 0;

            // Vanilla items — filter forbidden
            List<Thing> things = map.listerThings.ThingsOfDef(need);
            int thingCount = things.Count;
            // Ground stacks of the def are summed first, skipping those forbidden to the pawn.
            for (int i = 0; i < thingCount; i++)
            {
                if (!things[i].IsForbidden(pawn))
                    totalCount += things[i].stackCount;
                if (totalCount >= amount) return;
            }

            // Terminals — iterate ALL (no region check for item availability)
            foreach (Building_StorageTerminal terminal in terminals)
            {
                if (!terminal.Spawned) continue;
                if (terminal.IsForbidden(pawn)) continue;
                if (!StorageNetworkMod.CanPawnUseTerminal(terminal, pawn)) continue;

                // Terminal totals add onto the ground sum, so ground and terminal stock together
                // can meet the amount. For example, a need of 50 with 30 on the ground and 25 in
                // one terminal reaches 55 and sets true.
                int termCount = terminal.GetTotalByDef(need);
                totalCount += termCount;

                if (totalCount >= amount)
                {
                    __result = true;

                    // Write to cache to prevent repeated queries
                    var cache = (Dictionary<int, bool>)_cacheField.GetValue(__instance);
                    if (cache != null)
                    {
                        int hash = Gen.HashCombine(need.GetHashCode(), pawn.Faction);
                        cache[hash] = true;
                    }

                    if (StorageNetworkMod.Debug)
                        Log.Message(string.Format(
                            "[SN] ItemAvailability: found {0}x {1} (need {2}) for {3} — OK",
                            totalCount, need.defName, amount, pawn.LabelShort));
                    return;
                }
            }

            if (StorageNetworkMod.Debug)
                Log.Message(string.Format(
                    "[SN] ItemAvailability: NOT ENOUGH {0} (have {1}, need {2}) for {3}",
                    need.defName, totalCount, amount, pawn.LabelShort));
        }
    }

    // ══════════════════════════════════════════════════════════
    // ThinkNode_JobGiver.TryIssueJobPackage
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(ThinkNode_JobGiver), "TryIssueJobPackage")]
    static class Patch_TryIssueJobPackage_AutoSpawn
    {
        static void Postfix(ref ThinkResult __result, Pawn pawn)
        {
            long sample = Profiler.StartSample();
            try { _Postfix(ref __result, pawn); }
            finally { Profiler.EndSample("Patch_TryIssueJobPackage", sample); }
        }

        static void _Postfix(ref ThinkResult __result, Pawn pawn)
        {
            Job job = __result.Job;
            if (job == null) return;

            Thing target = job.targetA.Thing;
            // Only jobs whose first target is an unspawned Thing are handled; spawned targets and
            // cell targets pass through unchanged.
            if (target == null || target.Spawned) return;

            // Target held by a terminal, or by a server whose network has terminals:
            // spawn the matching item from the nearest terminal.
            Building_StorageTerminal directTerminal = target.ParentHolder as Building_StorageTerminal;
            Building_StorageTerminal chosenTerminal = null;
            if (directTerminal != null)
            {
                chosenTerminal = directTerminal;
            }
            else
            {
                Building_StorageServer server = target.ParentHolder as Building_StorageServer;
                if (server != null)
                {
                    // A server target is served through its network. With no network, or no
                    // terminals on it, the job is dropped; otherwise the spawned terminal nearest
                    // the pawn by straight-line distance is chosen.
                    StorageNetwork net = StorageNetworkManager.For(server.Map)?.GetNetworkOf(server);
                    if (net == null || net.Terminals.Count == 0)
                    {
                        if (StorageNetworkMod.Debug)
                            Log.Warning("[SN] TryIssueJobPackage: target " + target.def.label + " в server без terminal'а — cancel");
                        __result = ThinkResult.NoJob;
                        return;
                    }
                    float best = float.MaxValue;
                    foreach (Building_StorageTerminal t in net.Terminals)
                    {
                        if (!t.Spawned) continue;
                        float d = (t.Position - pawn.Position).LengthHorizontalSquared;
                        if (d < best) { best = d; chosenTerminal = t; }
                    }
                }
                else
                {
                    // Unspawned targets held by anything else are left to vanilla.
                    return;
                }
            }

            // This is reached when every terminal on the network is despawned, and the job is
            // dropped rather than issued with an unspawned target.
            if (chosenTerminal == null)
            {
                __result = ThinkResult.NoJob;
                return;
            }
            if (!StorageNetworkMod.CanPawnUseTerminal(chosenTerminal, pawn))
            {
                __result = ThinkResult.NoJob;
                return;
            }

            // The requested count is the job's count when positive, else the whole target stack,
            // capped at the target stack and never below 1. For example, job.count 0 with a
            // 40-stack gives 40, and job.count 75 with a 40-stack also gives 40.
            int requestedCount = Mathf.Max(1,
                Mathf.Min(job.count > 0 ? job.count : target.stackCount, target.stackCount));

            Thing spawned = StorageNetworkMod.SpawnFromTerminalForPawn(
                chosenTerminal, target.def, target.Stuff, requestedCount, pawn, job.def);

            if (spawned == null)
            {
                __result = ThinkResult.NoJob;
                return;
            }

            // The job is retargeted at the placed stack, and a positive count is capped at that
            // stack's size, since placement may have merged into a different stack.
            job.targetA = spawned;
            if (job.count > 0)
                job.count = Mathf.Min(job.count, spawned.stackCount);
        }
    }

    // ══════════════════════════════════════════════════════════
    // GenClosest fallback — last resort for any vanilla JobGiver
    // still using ClosestThingReachable.
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(Verse.GenClosest), nameof(Verse.GenClosest.ClosestThingReachable))]
    static class Patch_ClosestThingReachable_TerminalFallback
    {
        static void Postfix(
            ref Thing __result,
            IntVec3 root,
            Map map,
            ThingRequest thingReq,
            PathEndMode peMode,
            TraverseParms traverseParams,
            float maxDistance,
            Predicate<Thing> validator)
        {
            long sample = Profiler.StartSample();
            try { _Postfix(ref __result, root, map, thingReq, peMode, traverseParams, maxDistance, validator); }
            finally { Profiler.EndSample("Patch_ClosestThingReachable_Fallback", sample); }
        }

        static void _Postfix(
            ref Thing __result,
            IntVec3 root,
            Map map,
            ThingRequest thingReq,
            PathEndMode peMode,
            TraverseParms traverseParams,
            float maxDistance,
            Predicate<Thing> validator)
        {
            // Runs only when vanilla returned nothing and the search carries a pawn.
            if (__result != null) return;
            if (map == null) return;

            Pawn pawn = traverseParams.pawn;
            if (pawn == null) return;

            List<Building_StorageTerminal> terminals = TerminalRegistry.GetTerminals(map);
            if (terminals.Count == 0) return;

            // The distance limit is compared squared to avoid a square root per terminal. A
            // maxDistance of float.MaxValue squares to infinity, so every terminal passes that
            // test.
            float maxDistSq = maxDistance * maxDistance;
            Thing best = null;
            float bestPathCost = float.MaxValue;

            for (int i = 0; i < terminals.Count; i++)
            {
                Building_StorageTerminal terminal = terminals[i];
                if (!terminal.Spawned) continue;
                if (terminal.IsForbidden(pawn)) continue;
                if (!StorageNetworkMod.CanPawnUseTerminal(terminal, pawn)) continue;

                float distSq = (root - terminal.Position).LengthHorizontalSquared;
                if (distSq > maxDistSq) continue;
                if (Mathf.Sqrt(distSq) * 12f >= bestPathCost) continue; // crude cost-bound prune

                // The candidate search runs before reachability and pathfinding, so a terminal
                // holding nothing acceptable never costs a path.
                Thing candidate = FindCandidateInTerminal(terminal, thingReq, validator);
                if (candidate == null) continue;

                // Reachability uses the caller's path end mode, while the cost path always ends at
                // Touch.
                if (!map.reachability.CanReach(root, terminal, peMode, traverseParams))
                    continue;

                using (PawnPath path = map.pathFinder.FindPathNow(root, terminal, traverseParams, null, PathEndMode.Touch))
                {
                    float cost = path.Found ? path.TotalCost : -1f;
                    if (cost < 0f || cost >= bestPathCost) continue;
                    best = candidate;
                    bestPathCost = cost;
                }
            }

            // The result is a stack taken from GetStacksByDef; no withdrawal or reservation
            // happens here.
            if (best != null)
            {
                __result = best;
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] ClosestThingReachable fallback: returning {best.def.defName} " +
                        $"x{best.stackCount} from terminal for {pawn.LabelShort} (path cost {bestPathCost:F0})");
            }
        }

        /// <summary>
        /// Returns the first stack that passes, in list order, not the best one. For single-def
        /// requests only the validator is applied, and thingReq.Accepts is not called; group
        /// requests apply both.
        /// </summary>
        static Thing FindCandidateInTerminal(
            Building_StorageTerminal terminal,
            ThingRequest thingReq,
            Predicate<Thing> validator)
        {
            if (thingReq.singleDef != null)
            {
                List<Thing> defItems = terminal.GetStacksByDef(thingReq.singleDef);
                int dCount = defItems.Count;
                for (int i = 0; i < dCount; i++)
                {
                    Thing item = defItems[i];
                    if (item == null) continue;
                    if (validator == null || validator(item))
                        return item;
                }
                return null;
            }

            ThingRequestGroup group = thingReq.group;
            foreach (ThingDef def in terminal.GetDistinctDefs())
            {
                if (!group.Includes(def)) continue;
                List<Thing> defItems = terminal.GetStacksByDef(def);
                int dCount = defItems.Count;
                for (int i = 0; i < dCount; i++)
                {
                    Thing item = defItems[i];
                    if (item == null) continue;
                    if (!thingReq.Accepts(item)) continue;
                    if (validator == null || validator(item))
                        return item;
                }
            }
            return null;
        }
    }
}
