/*
 * Makes items held in storage terminals visible to two vanilla searches. The first patch runs
 * after each region of a closest-thing scan. When the scan is not yet satisfied and is not looking
 * in haul sources, it passes the matching terminal stacks in that region into the scan's own
 * ProcessThing, so they compete with items on the ground. The second patch runs after the food
 * search, and only when that search found nothing. It picks the most preferred edible def held by
 * usable terminals, then the reachable terminal with the lowest path cost that holds it. It
 * returns either a matching stack already lying near that terminal or a fresh stack withdrawn and
 * reserved for the getter.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // ══════════════════════════════════════════════════════════
    // RegionProcessorClosestThingReachable
    // Feeds terminal items into region scans that skip haul sources.
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(RegionProcessorClosestThingReachable), "RegionProcessor")]
    static class Patch_RegionProcessor_TerminalItems
    {
        /// <summary>
        /// The field refs are built once and read the processor's private fields by reference, so
        /// each call avoids a reflection lookup.
        /// </summary>
        static readonly AccessTools.FieldRef<RegionProcessorClosestThingReachable, bool> _lookInHaulSourcesRef =
            AccessTools.FieldRefAccess<RegionProcessorClosestThingReachable, bool>("lookInHaulSources");
        static readonly AccessTools.FieldRef<RegionProcessorClosestThingReachable, ThingRequest> _reqRef =
            AccessTools.FieldRefAccess<RegionProcessorClosestThingReachable, ThingRequest>("req");
        static readonly AccessTools.FieldRef<RegionProcessorClosestThingReachable, TraverseParms> _traverseParamsRef =
            AccessTools.FieldRefAccess<RegionProcessorClosestThingReachable, TraverseParms>("traverseParams");

        /// <summary>
        /// This open-instance delegate over the private ProcessThing takes the processor as its
        /// first argument, so the postfix can feed candidates into the scan directly.
        /// </summary>
        static readonly ProcessThingDelegate _processThingFast =
            (ProcessThingDelegate)System.Delegate.CreateDelegate(
                typeof(ProcessThingDelegate),
                null,
                AccessTools.Method(typeof(RegionProcessorClosestThingReachable), "ProcessThing",
                    new System.Type[] { typeof(Region), typeof(Thing) }));
        private delegate void ProcessThingDelegate(RegionProcessorClosestThingReachable @this, Region reg, Thing t);

        static void Postfix(RegionProcessorClosestThingReachable __instance, Region reg, bool __result)
        {
            long sample = Profiler.StartSample();
            try { _Postfix(__instance, reg, __result); }
            finally { Profiler.EndSample("Patch_RegionProcessor", sample); }
        }

        static void _Postfix(RegionProcessorClosestThingReachable __instance, Region reg, bool __result)
        {
            // A true result ends the region walk, and scans that already have lookInHaulSources
            // set are left alone, so terminal stacks are injected only into scans that skip haul
            // sources.
            if (__result) return;
            if (_lookInHaulSourcesRef.Invoke(__instance)) return;

            ref ThingRequest req = ref _reqRef.Invoke(__instance);
            ref TraverseParms traverseParams = ref _traverseParamsRef.Invoke(__instance);

            // Regions that the traverse parameters may not enter contribute nothing, except
            // doorway regions, which pass regardless.
            if (!reg.IsDoorway && !reg.Allows(traverseParams, true))
                return;

            Map map = reg.Map;

            // PERF: Direct registry access — zero allocations
            List<Building_StorageTerminal> terminals = TerminalRegistry.GetTerminals(map);
            if (terminals.Count == 0) return;

            // Only colonists are held to the terminal's HaulSourceEnabled switch. A scan without a
            // pawn yields no terminal items at all, because CanPawnUseTerminal rejects a null
            // pawn.
            bool pawnIsColonist = traverseParams.pawn?.IsColonist ?? false;

            foreach (Building_StorageTerminal terminal in terminals)
            {
                if (!terminal.Spawned) continue;
                if (pawnIsColonist && !terminal.HaulSourceEnabled) continue;
                if (!StorageNetworkMod.CanPawnUseTerminal(terminal, traverseParams.pawn)) continue;

                // Check if this terminal overlaps the current region
                bool overlapsRegion = false;
                // Terminal stacks are offered only while the scan is on a passable region that
                // holds one of the terminal's cells; the loop stops at the first such cell.
                foreach (IntVec3 cell in terminal.OccupiedRect())
                {
                    if (cell.GetRegion(map, RegionType.Set_Passable) == reg)
                    {
                        overlapsRegion = true;
                        break;
                    }
                }
                if (!overlapsRegion) continue;

                int addedCount = 0;

                // A single-def request reads only that def's stacks. A group request walks every
                // distinct def the terminal holds and filters by group membership before the
                // per-item Accepts check.
                if (req.singleDef != null)
                {
                    List<Thing> defItems = terminal.GetStacksByDef(req.singleDef);
                    int dCount = defItems.Count;
                    for (int i = 0; i < dCount; i++)
                    {
                        Thing item = defItems[i];
                        if (item == null) continue;
                        if (req.Accepts(item))
                        {
                            // Accepted stacks go through the scan's own ProcessThing, as things
                            // lying in the region would.
                            _processThingFast.Invoke(__instance, reg, item);
                            addedCount++;
                        }
                    }
                }
                else
                {
                    ThingRequestGroup group = req.group;
                    foreach (ThingDef def in terminal.GetDistinctDefs())
                    {
                        if (!group.Includes(def)) continue;

                        List<Thing> defItems = terminal.GetStacksByDef(def);
                        int dCount = defItems.Count;
                        for (int i = 0; i < dCount; i++)
                        {
                            Thing item = defItems[i];
                            if (item == null) continue;
                            if (req.Accepts(item))
                            {
                                _processThingFast.Invoke(__instance, reg, item);
                                addedCount++;
                            }
                        }
                    }
                }

                if (addedCount > 0 && StorageNetworkMod.Debug)
                    Log.Message($"[SN] RegionProcessor postfix: terminal at {terminal.Position}, " +
                        $"req={req.singleDef?.defName ?? req.group.ToString()}, " +
                        $"added {addedCount} items, pawn={traverseParams.pawn?.LabelShort ?? "?"}");
            }
        }
    }

    // ══════════════════════════════════════════════════════════
    // FoodUtility.TryFindBestFoodSourceFor
    //   If vanilla found no food, pick the best edible item held in
    //   a reachable terminal and spawn it for the getter.
    // ══════════════════════════════════════════════════════════

    [HarmonyPatch(typeof(FoodUtility), "TryFindBestFoodSourceFor")]
    static class Patch_TryFindBestFoodSourceFor
    {
        static void Postfix(
            Pawn getter,
            Pawn eater,
            bool desperate,
            ref Thing foodSource,
            ref ThingDef foodDef,
            bool allowForbidden,
            ref bool __result)
        {
            long sample = Profiler.StartSample();
            // Callers read the returned bool, so a food source found here must also turn it true.
            try { _Postfix(getter, eater, desperate, ref foodSource, ref foodDef, allowForbidden); __result = foodSource != null; }
            finally { Profiler.EndSample("Patch_TryFindBestFoodSourceFor", sample); }
        }

        static void _Postfix(
            Pawn getter,
            Pawn eater,
            bool desperate,
            ref Thing foodSource,
            ref ThingDef foodDef,
            bool allowForbidden)
        {
            // Runs only when vanilla found no food source; a getter without a map also stops here.
            if (foodSource != null) return;
            if (getter == null) return;
            Map map = getter.Map;
            if (map == null) return;

            List<Building_StorageTerminal> terminals = TerminalRegistry.GetTerminals(map);
            if (terminals.Count == 0) return;

            // PASS 1 — pick best edible ThingDef among terminals
            ThingDef bestDef = null;
            float bestPref = float.MinValue;
            foreach (Building_StorageTerminal terminal in terminals)
            {
                if (!terminal.Spawned) continue;
                if (!terminal.HaulSourceEnabled) continue;
                if (!StorageNetworkMod.CanPawnUseTerminal(terminal, getter)) continue;

                foreach (ThingDef def in terminal.GetDistinctDefs())
                {
                    if (!def.IsNutritionGivingIngestible) continue;

                    float pref = (float)def.ingestible.preferability;
                    // A def whose rank is no better than the current best is skipped before any of
                    // its stacks are scanned. For example, once a def with preferability 5 is
                    // chosen, a later def at 5 is skipped, and only a def above 5 is examined.
                    if (pref <= bestPref) continue;

                    List<Thing> defItems = terminal.GetStacksByDef(def);
                    int dCount = defItems.Count;
                    for (int i = 0; i < dCount; i++)
                    {
                        Thing item = defItems[i];
                        if (item == null) continue;
                        if (!item.IngestibleNow) continue;
                        if (!FoodUtility.WillEat(eater, item, getter)) continue;
                        if (!allowForbidden && item.IsForbidden(getter)) continue;
                        // Stale food is rejected unless desperate, and forbidden stacks pass only
                        // with allowForbidden. The first stack passing every filter settles the
                        // def and ends the scan of that def.
                        if (!desperate && item.IsNotFresh()) continue;

                        bestDef = def;
                        bestPref = pref;
                        break;
                    }
                }
            }

            if (bestDef == null)
                return;

            // PASS 2 — find closest terminal that actually has an item of bestDef
            Building_StorageTerminal bestTerminal = null;
            Thing bestItem = null;
            float bestPathCost = float.MaxValue;
            IntVec3 root = getter.Position;
            TraverseParms traverseParams = TraverseParms.For(getter);

            foreach (Building_StorageTerminal terminal in terminals)
            {
                if (!terminal.Spawned) continue;
                if (!terminal.HaulSourceEnabled) continue;
                if (!StorageNetworkMod.CanPawnUseTerminal(terminal, getter)) continue;

                // The pass 1 filters are repeated here because pass 1 kept only the def, not the
                // terminal or stack that passed.
                List<Thing> defItems = terminal.GetStacksByDef(bestDef);
                if (defItems.Count == 0) continue;

                Thing candidate = null;
                int dCount = defItems.Count;
                for (int i = 0; i < dCount; i++)
                {
                    Thing item = defItems[i];
                    if (item == null) continue;
                    if (!item.IngestibleNow) continue;
                    if (!FoodUtility.WillEat(eater, item, getter)) continue;
                    if (!allowForbidden && item.IsForbidden(getter)) continue;
                    if (!desperate && item.IsNotFresh()) continue;
                    candidate = item;
                    break;
                }
                if (candidate == null) continue;

                // Straight-line distance times 12 is a cheap estimate. A terminal whose estimate
                // already meets the best path cost found so far is skipped before any reach test
                // or pathfinding. For example, a terminal 5 cells away estimates 60, so it is
                // skipped once a path costing 60 or less is known.
                float approxDist = Mathf.Sqrt((float)(root - terminal.Position).LengthHorizontalSquared) * 12f;
                if (approxDist >= bestPathCost) continue;

                if (!getter.CanReach(terminal, PathEndMode.Touch, Danger.Some))
                    continue;

                // A full path is computed only for terminals that survive the estimate. The using
                // block disposes the PawnPath, and an unfound path counts as cost -1 and is
                // skipped.
                using (PawnPath path = map.pathFinder.FindPathNow(root, terminal, traverseParams, null, PathEndMode.Touch))
                {
                    float cost = path.Found ? path.TotalCost : -1f;
                    if (cost < 0f || cost >= bestPathCost) continue;

                    bestPathCost = cost;
                    bestTerminal = terminal;
                    bestItem = candidate;
                }
            }

            if (bestItem == null || bestTerminal == null)
                return;

            // A stack of the same def and stuff that already lies near the chosen terminal and can
            // be reserved by the getter is used in place of a new withdrawal.
            Thing existing = TryFindExistingSpawnedFood(getter, bestTerminal, bestItem.def, bestItem.Stuff, desperate);
            if (existing != null)
            {
                foodSource = existing;
                foodDef = FoodUtility.GetFinalIngestibleDef(existing, false);
                return;
            }

            // The count is what the eater would ingest for this nutrition, clamped to between 1
            // and the chosen stack's size. For example, a wanted 3 from a 2-stack withdraws 2, and
            // a wanted 0 becomes 1.
            float nutrition = FoodUtility.NutritionForEater(eater, bestItem);
            int count = FoodUtility.WillIngestStackCountOf(eater, bestItem.def, nutrition);
            count = Mathf.Clamp(count, 1, bestItem.stackCount);

            // The withdrawal is claimed for the getter under an Ingest job, so the placed stack
            // shows as held by the getter.
            Thing spawned = StorageNetworkMod.SpawnFromTerminalForPawn(
                bestTerminal,
                bestItem.def,
                bestItem.Stuff,
                count,
                forPawn: getter,
                forJobDef: JobDefOf.Ingest);

            // If withdrawal or placement fails, foodSource stays null and the vanilla result
            // stands.
            if (spawned == null)
                return;

            foodSource = spawned;
            foodDef = FoodUtility.GetFinalIngestibleDef(spawned, false);
        }

        /// <summary>
        /// Scans the 9x9 square centred on the terminal's position, column by column from the
        /// lowest dx. It returns the first spawned, unforbidden thing of the same def, and of the
        /// same stuff when the def is made from stuff, that the getter can reserve, and that is
        /// fresh unless desperate. The first hit in scan order wins, not the nearest one.
        /// </summary>
        static Thing TryFindExistingSpawnedFood(
            Pawn getter, Building_StorageTerminal terminal, ThingDef def, ThingDef stuff, bool desperate)
        {
            Map map = terminal.Map;
            IntVec3 pos = terminal.Position;
            const int searchRadius = 4;
            for (int dx = -searchRadius; dx <= searchRadius; dx++)
            {
                for (int dz = -searchRadius; dz <= searchRadius; dz++)
                {
                    IntVec3 cell = pos + new IntVec3(dx, 0, dz);
                    // Cells off the map are skipped, so a terminal near a map edge searches a
                    // clipped square.
                    if (!cell.InBounds(map)) continue;
                    List<Thing> things = map.thingGrid.ThingsListAtFast(cell);
                    int n = things.Count;
                    for (int i = 0; i < n; i++)
                    {
                        Thing t = things[i];
                        if (t == null || !t.Spawned) continue;
                        if (t.def != def) continue;
                        if (def.MadeFromStuff && t.Stuff != stuff) continue;
                        if (t.IsForbidden(getter)) continue;
                        if (!desperate && t.IsNotFresh()) continue;
                        if (!getter.CanReserve(t, 1, -1)) continue;
                        return t;
                    }
                }
            }
            return null;
        }
    }
}
