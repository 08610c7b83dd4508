/*
 * Harmony patches that make the network's access points, and the things held by haul sources,
 * visible to vanilla search code. A postfix on TryFindBestBetterStorageFor re-scores the network's
 * other terminals or servers by exact path cost from the item and swaps the chosen destination for
 * a cheaper one. HaulSourceHelper walks every haul source on the map and skips unpowered servers.
 * The remaining postfixes use it to drop stored ingredients from the missing list and to add
 * stored things to the joy, drug, dye, caravan and trade searches. Two of those postfixes return a
 * new sequence, which Harmony uses in place of vanilla's.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // TryFindBestBetterStorageFor — when vanilla picks one of our networked
    // terminals or servers as the destination, look at the network's other
    // access points of the same kind and switch to the one with the cheapest
    // path from the item.
    //
    // TRIGGER: a vanilla find hit, the chosen destination is a networked terminal
    // or server, and the network has more than one access point of that kind.
    [HarmonyPatch(typeof(StoreUtility), nameof(StoreUtility.TryFindBestBetterStorageFor))]
    internal static class Patch_TryFindBestBetterStorageFor_NetworkPathRoute
    {
        /// <summary>
        /// Runs after vanilla and edits only the ref outputs foundCell and haulDestination. The
        /// returned bool is left as vanilla set it, so a failed search stays failed.
        /// </summary>
        private static void Postfix(
            bool __result, Thing t, Pawn carrier, Map map, StoragePriority currentPriority,
            Faction faction, ref IntVec3 foundCell, ref IHaulDestination haulDestination, bool needAccurateResult)
        {
            if (!__result) return;
            if (carrier == null || map == null || t == null) return;
            if (haulDestination == null) return;

            long sample = Profiler.StartSample();
            try
            {
                // ── LOCATE OUR NETWORK ───────────────────────────────────────────────
                StorageNetwork? net;
                bool terminalMode;
                // A terminal knows its network directly, while a server's network is looked up
                // through the map's manager. Either lookup can yield null, which ends the patch.
                if (haulDestination is Building_StorageTerminal term)
                {
                    net          = term.Network;
                    terminalMode = true;
                }
                else if (haulDestination is Building_StorageServer vanillaServer)
                {
                    var mgr      = StorageNetworkManager.For(map);
                    net          = mgr?.GetNetworkOf(vanillaServer);
                    terminalMode = false;
                }
                else return;
                if (net == null) return;

                int accessPoints = terminalMode ? net.Terminals.Count : net.Servers.Count;
                if (accessPoints <= 1) return;            // single handle — byte-for-byte vanilla

                // Anchors: the item's current cell, and the destination cell —
                // foundCell on the terminal leg when valid, otherwise the destination's position.
                IntVec3 pos = t.SpawnedOrAnyParentSpawned ? t.PositionHeld : carrier.PositionHeld;
                // The path starts at the item, or at the carrier when the item is not spawned
                // anywhere. On the terminal leg, the cell vanilla picked is kept as the target
                // when it is valid.
                IntVec3 destCell = terminalMode && foundCell.IsValid ? foundCell
                                                                   : ((Thing)haulDestination).Position;
                // This cost is the bar that every alternative must strictly beat, so on a tie
                // vanilla's pick stays.
                float bestCost = ComputePathCost(map, carrier, pos, destCell);
                if (bestCost < 0f) return;                // destination itself unreachable — never rescue

                IntVec3 bestFoundCell = foundCell;
                IHaulDestination bestDest = haulDestination;

                if (terminalMode)
                {
                    // Terminal leg: score the network's other terminals.
                    foreach (var term2 in net.Terminals)
                    {
                        // Each other terminal must be spawned on this map and enabled. Its
                        // settings, which the terminal filter patch sends to the network, must
                        // accept the item, and its cell must be a good store cell for this carrier
                        // and faction.
                        if (term2 == (Building_StorageTerminal)haulDestination) continue;
                        if (!term2.Spawned || term2.Map != map) continue;
                        if (!term2.HaulDestinationEnabled) continue;
                        StorageSettings? ss = term2.GetStoreSettings();
                        if (ss == null || !ss.AllowedToAccept(t)) continue;
                        if (!CouldBeBetter(pos, term2.Position, bestCost)) continue;
                        if (!StoreUtility.IsGoodStoreCell(term2.Position, map, t, carrier, faction)) continue;

                        // Only candidates that pass the cheap bound pay for a full path search; a
                        // negative cost means the candidate is unreachable, and it is ignored.
                        float c = ComputePathCost(map, carrier, pos, term2.Position);
                        if (c >= 0f && c < bestCost)
                        {
                            bestCost = c;
                            // The terminal's own position becomes the cell the hauler delivers to.
                            bestFoundCell = term2.Position;
                            bestDest = term2;
                        }
                    }
                }
                else
                {
                    // Server leg: score the network's other servers.
                    foreach (var server in net.Servers)
                    {
                        if (server == (Building_StorageServer)haulDestination) continue;
                        if (!server.Spawned || server.Map != map) continue;
                        if (!server.HaulDestinationEnabled) continue;
                        if (!server.Accepts(t)) continue;
                        if (!CouldBeBetter(pos, server.Position, bestCost)) continue;
                        // Servers are filtered on Accepts and on whether the carrier can place a
                        // new reservation on the building; this leg has no store-cell check.
                        if (!ReservationUtility.CanReserveNew(carrier, server)) continue;

                        float c = ComputePathCost(map, carrier, pos, server.Position);
                        if (c >= 0f && c < bestCost)
                        {
                            bestCost = c;
                            bestFoundCell = IntVec3.Invalid;   // a server is not a cell token
                            bestDest = server;
                        }
                    }
                }

                // The outputs change only when a strictly cheaper access point was found;
                // otherwise vanilla's pick is left byte for byte.
                if (!ReferenceEquals(bestDest, haulDestination))
                {
                    if (StorageNetworkMod.Debug)
                        Log.Message($"[SN] Path-route: {carrier.LabelShort} hauling {t.def.label} → " +
                                    $"swapped {((Thing)haulDestination).Position} → {((Thing)bestDest).Position} " +
                                    $"(pawn at {pos}, path cost dropped to {bestCost:F0})");
                    foundCell = bestFoundCell;
                    haulDestination = bestDest;
                }
            }
            finally
            {
                Profiler.EndSample("Patch_NetworkPathRoute", sample);
            }
        }

        // Cheap lower bound: the straight-line distance times the cost of one
        // step must already be below the best path cost to be worth a path search.
        private static bool CouldBeBetter(IntVec3 pawnPos, IntVec3 altPos, float bestCost)
        {
            // Example: an alternative 6 cells east and 8 cells north is 10 cells away, so its
            // bound is 120. With a best cost of 150 its path is searched; with a best cost of 100
            // it is skipped.
            float d = Mathf.Sqrt((altPos - pawnPos).LengthHorizontalSquared);
            return d * 12f < bestCost;
        }

        // Exact route weight from `start` to `end`, or a negative number when `end`
        // is unreachable. Thin adapter: the route search itself is map.pathFinder.
        private static float ComputePathCost(Map map, Pawn pawn, IntVec3 start, IntVec3 end)
        {
            if (start == end) return 0f;
            PawnPath path = map.pathFinder.FindPathNow(start, new LocalTargetInfo(end), pawn,
                                                        null, PathEndMode.Touch);
            // TotalCost is read before ReleaseToPool hands the path object back, and the method
            // does not use the path after that.
            float result = path.Found ? path.TotalCost : -1f;
            path.ReleaseToPool();
            return result;
        }
    }

    // ── Shared haul-source helper ─────────────────────────────────────────────
    // Single place that knows how to walk IHaulSource.GetDirectlyHeldThings()
    // across all haul sources on the map.
    // The patches below (bills, recreation, drugs, paint, caravan assembly,
    // trade) call this so they all see the same set.
    public static class HaulSourceHelper
    {
        // Yields every non-destroyed thing held in any haul source on the map,
        // optionally filtered by a predicate. Caller is responsible for filtering
        // forbidden items if needed.
        public static System.Collections.Generic.IEnumerable<Thing> EnumerateHaulSourceThings(
            Map map, System.Predicate<Thing>? predicate = null)
        {
            // As a lazy iterator, nothing runs until the caller enumerates, and a map without a
            // haul destination manager yields nothing.
            if (map?.haulDestinationManager == null) yield break;
            var sources = map.haulDestinationManager.AllHaulSourcesListForReading;
            for (int i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                // For our servers, skip entirely if not powered.
                if (source is Building_StorageServer sv && !sv.IsPowered) continue;
                // Each haul source is treated as an IThingHolder, and only its directly held
                // things are walked, not things nested inside them.
                var owner = ((IThingHolder)source).GetDirectlyHeldThings();
                if (owner == null) continue;
                for (int j = 0; j < owner.Count; j++)
                {
                    var t = owner[j];
                    // Null and destroyed entries are dropped before the predicate sees them, so a
                    // predicate never receives them.
                    if (t == null || t.Destroyed) continue;
                    if (predicate != null && !predicate(t)) continue;
                    yield return t;
                }
            }
        }

        // Materialize into a list (for vanilla code that takes List<Thing>).
        public static void AppendHaulSourceThings(
            Map map, 
            System.Collections.Generic.List<Thing> outList,
            System.Predicate<Thing>? predicate = null)
        {
            // Adds to whatever outList already holds; it neither clears the list nor checks for
            // things already in it.
            foreach (var t in EnumerateHaulSourceThings(map, predicate))
                outList.Add(t);
        }
    }

    // RecipeDef.PotentiallyMissingIngredients — bills check this list to decide
    // whether to pause for missing materials. Pre-exclude any def that's already
    // satisfiable from any haul source on the map, so a bill waiting for steel
    // won't keep nagging "Missing: steel" just because the steel is held in a
    // haul source.
    [HarmonyPatch(typeof(RecipeDef), nameof(RecipeDef.PotentiallyMissingIngredients))]
    internal static class Patch_RecipeDef_PotentiallyMissingIngredients
    {
        /// <summary>
        /// Returning an enumerable makes this a pass-through postfix: its sequence replaces
        /// vanilla's, and the body runs only when the caller enumerates it.
        /// </summary>
        private static IEnumerable<ThingDef> Postfix(
            IEnumerable<ThingDef> __result,
            RecipeDef __instance,
            Pawn billDoer,
            Map map)
        {
            // Without a haul destination manager, vanilla's list passes through untouched.
            if (map?.haulDestinationManager == null)
            {
                foreach (var d in __result) yield return d;
                yield break;
            }

            // Materialize once — we may test many defs against the same set of items.
            var haulItems = HaulSourceHelper.EnumerateHaulSourceThings(map, predicate: t =>
                billDoer == null || !ForbidUtility.IsForbidden(t, billDoer)).ToList();

            // A def is dropped when some ingredient count accepts it and at least one stored item
            // passes that same count's filters. The item need not be of that def: if a count
            // allows steel or plasteel and only plasteel is stored, steel is dropped too.
            foreach (var def in __result)
            {
                bool satisfied = false;
                for (int i = 0; i < __instance.ingredients.Count; i++)
                {
                    var ic = __instance.ingredients[i];
                    // Counts that are not fixed also need the recipe's fixedIngredientFilter to
                    // allow the def, and the same test is applied to each item below.
                    if (!ic.IsFixedIngredient && !__instance.fixedIngredientFilter.Allows(def)) continue;
                    if (!ic.filter.Allows(def)) continue;
                    foreach (var item in haulItems)
                    {
                        if (!ic.IsFixedIngredient && !__instance.fixedIngredientFilter.Allows(item)) continue;
                        if (!ic.filter.Allows(item)) continue;
                        satisfied = true; break;
                    }
                    if (satisfied) break;
                }
                if (!satisfied) yield return def;
            }
        }
    }

    // JoyGiver.GetSearchSet — builds the candidate item list for a joy giver.
    // Add any items from haul sources whose def is on the JoyGiver's def list.
    [HarmonyPatch(typeof(JoyGiver), nameof(JoyGiver.GetSearchSet))]
    internal static class Patch_JoyGiver_GetSearchSet
    {
        /// <summary>
        /// Stored things whose def is listed on the joy giver's def are added to vanilla's
        /// candidates, with no forbidden or duplicate check here.
        /// </summary>
        private static void Postfix(JoyGiver __instance, Pawn pawn, System.Collections.Generic.List<Thing> outCandidates)
        {
            if (pawn?.Map == null) return;
            // No listed defs — nothing to add.
            var list = __instance.def?.thingDefs;
            if (list == null || list.Count == 0) return;

            HaulSourceHelper.AppendHaulSourceThings(pawn.Map, outCandidates, predicate: t =>
                list.Contains(t.def));
        }
    }

    // BestIngestItem — after vanilla runs, if it returned null we check haul
    // sources for a drug the pawn's policy allows and hand one back.
    [HarmonyPatch(typeof(JoyGiver_TakeDrug), nameof(JoyGiver_TakeDrug.BestIngestItem))]
    internal static class Patch_JoyGiver_TakeDrug_BestIngestItem
    {
        private static void Postfix(ref Thing __result, Pawn pawn, System.Predicate<Thing> extraValidator)
        {
            if (__result != null) return;
            if (pawn?.Map == null || pawn.drugs?.CurrentPolicy == null) return;

            var policy = pawn.drugs.CurrentPolicy;
            var set = new System.Collections.Generic.HashSet<ThingDef>();
            // A pawn with a positive DrugDesire degree, or any pawn in a mental state, may take
            // every drug in its policy; otherwise only entries marked allowedForJoy count. With no
            // story, the comparison is false.
            bool addicted = pawn.story?.traits.DegreeOfTrait(TraitDefOf.DrugDesire) > 0 || pawn.InMentalState;
            for (int i = 0; i < policy.Count; i++)
                if (addicted || policy[i].allowedForJoy)
                    set.Add(policy[i].drug);

            if (set.Count == 0) return;

            // Match by def set and extraValidator, and by vanilla's forbidden, reservation and reach
            // checks (reach to the building that holds the drug); take the first hit.
            foreach (var item in HaulSourceHelper.EnumerateHaulSourceThings(pawn.Map))
            {
                if (!set.Contains(item.def)) continue;
                if (item.def.ingestible == null || item.def.ingestible.drugCategory == DrugCategory.None) continue;
                if (extraValidator != null && !extraValidator(item)) continue;
                if (item.IsForbidden(pawn) || !pawn.CanReserve(item) || !pawn.CanReach(item.SpawnedParentOrMe, PathEndMode.Touch, Danger.Deadly)) continue;
                __result = item;
                return;
            }
        }
    }

    // FindNearbyDyes — vanilla only scans for nearby dye on the map. Append
    // dye held in haul sources.
    [HarmonyPatch(typeof(PaintUtility), nameof(PaintUtility.FindNearbyDyes))]
    internal static class Patch_PaintUtility_FindNearbyDyes
    {
        private static void Postfix(ref System.Collections.Generic.List<Thing> __result, Pawn pawn, bool forced)
        {
            if (pawn?.Map == null || __result == null) return;
            // Only Dye is taken; forced work ignores the forbidden check, and otherwise forbidden
            // dye is left out.
            foreach (var t in HaulSourceHelper.EnumerateHaulSourceThings(pawn.Map, predicate: x =>
                x.def == ThingDefOf.Dye && (forced || !ForbidUtility.IsForbidden(x, pawn))))
                __result.Add(t);
        }
    }

    // AllReachableColonyItems — caravan load assembly. Walk haul-source stock so
    // the assemble-caravan flow can load items from storage.
    [HarmonyPatch(typeof(RimWorld.Planet.CaravanFormingUtility),
                  nameof(RimWorld.Planet.CaravanFormingUtility.AllReachableColonyItems))]
    internal static class Patch_CaravanFormingUtility_AllReachableColonyItems
    {
        private static void Postfix(System.Collections.Generic.List<Thing> __result, Map map,
            bool allowEvenIfOutsideHomeArea, bool allowEvenIfReserved, bool canMinify)
        {
            if (map == null || __result == null) return;
            // Build a HashSet of things already in result for O(1) dedupe.
            var seen = new HashSet<Thing>(__result);
            // The seen set starts with vanilla's results and grows with each addition here, so no
            // thing is added twice.
            foreach (var t in HaulSourceHelper.EnumerateHaulSourceThings(map))
            {
                if (seen.Contains(t)) continue;
                // A minifiable non-plant passes the item-category and haulable checks even if it
                // is not an Item. canLoadIntoCaravan is then read from the inner thing when the
                // thing is minified.
                bool isMinified = canMinify && t.def.Minifiable && t.def.plant == null;
                if (!isMinified && t.def.category != ThingCategory.Item) continue;
                if (!isMinified && !t.def.EverHaulable) continue;
                if (!MinifyUtility.GetInnerIfMinified(t).def.canLoadIntoCaravan) continue;
                // Unless reserved things are allowed, anything reserved by the player faction is
                // left out.
                if (!allowEvenIfReserved && map.reservationManager.IsReservedByAnyoneOf(t, Faction.OfPlayer))
                    continue;
                __result.Add(t);
                seen.Add(t);
            }
        }
    }

    // Pawn_TraderTracker.ColonyThingsWillingToBuy — the trade dialog's "what
    // can you sell me" list. Our servers' stored items are not part of the
    // vanilla enumeration, so append server-stock items the trader is
    // willing to buy, dedup against the vanilla enumeration.
    [HarmonyPatch(typeof(Pawn_TraderTracker), nameof(Pawn_TraderTracker.ColonyThingsWillingToBuy))]
    internal static class Patch_Pawn_TraderTracker_ColonyThingsWillingToBuy
    {
        private static IEnumerable<Thing> Postfix(
            IEnumerable<Thing> __result,
            Pawn_TraderTracker __instance,
            Pawn playerNegotiator)
        {
            // The trader is read by reflection from the tracker's private pawn field.
            var traderPawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            var seen = new HashSet<Thing>();
            int vanillaYielded = 0;
            // Vanilla's things are yielded first, in their order, and recorded so that the
            // additions below can skip them.
            foreach (var t in __result) { seen.Add(t); vanillaYielded++; yield return t; }

            // These Log.Message calls are not gated by the debug flag, so each enumeration writes
            // to the log.
            Log.Message("[SN][Trade] Postfix start: trader=" + (traderPawn?.LabelShort ?? "?") +
                        " map=" + (traderPawn?.Map?.uniqueID.ToString() ?? "?") + " " +
                        $"vanillaYielded={vanillaYielded} items");

            // Diagnostic pass over the trader's map: every haul source, and for
            // our servers their contents and reachability.
            if (traderPawn?.Map != null)
            {
                var mapSrc = traderPawn.Map;
                int hCount = 0, sCount = 0, reachableCount = 0, totalServerItems = 0;

                foreach (var src in mapSrc.listerBuildings.AllColonistBuildingsOfType<IHaulSource>())
                {
                    hCount++;
                    if (src is Building_StorageServer sNet)
                    {
                        sCount++;
                        // -1 marks a server with no held-thing owner; it counts as zero in the
                        // total.
                        int inner = sNet.GetDirectlyHeldThings() is { } innerHeld ? innerHeld.Count : -1;
                        // Reachability is checked from the trader's position to the server by
                        // touch, passing doors, at Danger.Some; the result is only logged.
                        bool reachable = mapSrc.reachability.CanReach(traderPawn.Position, sNet, PathEndMode.Touch, TraverseMode.PassDoors, Danger.Some);
                        if (reachable) reachableCount++;
                        totalServerItems += inner < 0 ? 0 : inner;
                        Log.Message($"[SN][Trade]   server at {sNet.Position} faction={sNet.Faction?.Name ?? "null"} " +
                                    $"powered={sNet.IsPowered} innerContainer.Count={inner} reachable={reachable}");
                    }
                }
                Log.Message($"[SN][Trade] Map summary: IHaulSource total={hCount} " +
                            $"servers={sCount} reachable={reachableCount} totalServerItems={totalServerItems}");
            }

            if (traderPawn?.Map == null) yield break;

            int added = 0;
            // Only Item-category things that TradeUtility.PlayerSellableNow allows for this trader
            // are offered, and unpowered servers are already skipped by the helper.
            foreach (var t in HaulSourceHelper.EnumerateHaulSourceThings(traderPawn.Map, predicate: x =>
                x.def.category == ThingCategory.Item && TradeUtility.PlayerSellableNow(x, traderPawn)))
            {
                // Skip anything already yielded by vanilla.
                if (!seen.Add(t)) continue;
                added++;
                yield return t;
            }
            Log.Message($"[SN][Trade] Postfix done: addedByOurPatch={added} (total={vanillaYielded + added})");
        }
    }
}
