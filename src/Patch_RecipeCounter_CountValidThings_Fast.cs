/*
 * Harmony prefix that answers RecipeWorkerCounter.CountValidThings for a storage server's
 * ThingOwner from the server's per-def total, instead of scanning the held things. Null arguments,
 * or a holder that is not a server, go to vanilla. An unpowered server, or one on a fogged cell,
 * counts as zero. Any bill filter that the total can't honour sends the call back to vanilla. A
 * profiler sample wraps the logic as in the other patches.
 */
using HarmonyLib;
using RimWorld;
using System;
using Verse;
using Verse.AI;

namespace StorageNetwork;

// Vanilla CountValidThings does a LINEAR scan of the held ThingOwner:
//   for i in 0..count: inner = thingOwner[i]; if inner.def == def → tally
// On a network server with thousands of items vs 30 bills, that's
// killing us — Bill_Production.iteration ticks each bill's validity
// AND ingredient stock check every N ticks.
//
// Replace with O(1) lookup into our incremental counter cache, but ONLY
// for the trivial filter case (matches what a fresh per-def scan would
// produce: includeTainted=true, no HP/quality/stuff filters). For
// anything more exotic, fall back to the original implementation so
// we don't subtly break filtered bills.
[HarmonyPatch(typeof(RecipeWorkerCounter), nameof(RecipeWorkerCounter.CountValidThings),
    new Type[] { typeof(ThingOwner), typeof(Bill_Production), typeof(ThingDef) })]
internal static class Patch_RecipeCounter_CountValidThings_Fast
{
    private static bool Prefix(
        ThingOwner thingOwner,
        Bill_Production bill,
        ThingDef def,
        ref int __result)
    {
        long sample = Profiler.StartSample();
        try
        {
            return _Prefix(thingOwner, bill, def, ref __result);
        }
        finally
        {
            Profiler.EndSample("Patch_RecipeCounter_Fast", sample);
        }
    }

    private static bool _Prefix(
        ThingOwner thingOwner,
        Bill_Production bill,
        ThingDef def,
        ref int __result)
    {
        if (thingOwner == null || bill == null || def == null)
            return true;

        if (thingOwner.Owner is not Building_StorageServer server)
            return true;

        // The power check comes before any filter is looked at, so an unpowered server reports
        // zero even for bills whose filters would otherwise have sent the call to vanilla.
        if (!server.IsPowered)
        {
            __result = 0;
            return false;
        }

        var host = (Thing)server;
        int total = server.GetTotalByDef(def);

        // Guard any non-trivial filter that we don't track incrementally.
        if (!bill.includeTainted && def.IsApparel)
            return true;
        if (def.useHitPoints)
        {
            // Only the full 0 to 1 range, within 0.001 at each end, counts as unfiltered; a bill
            // set to 50–100% hit points goes to vanilla.
            if (bill.hpRange.min > 0.001f || bill.hpRange.max < 0.999f)
                return true;
        }
        if (bill.qualityRange.min != QualityCategory.Awful ||
            bill.qualityRange.max != QualityCategory.Legendary)
            return true;
        if (bill.limitToAllowedStuff)
            return true;

        if (host.SpawnedOrAnyParentSpawned && host.PositionHeld.Fogged(host.MapHeld))
        {
            __result = 0;
            return false;
        }

        // This line is reached only when every filter is at its default, so the per-def total is
        // the whole answer and vanilla is skipped.
        __result = total;
        return false;
    }
}
