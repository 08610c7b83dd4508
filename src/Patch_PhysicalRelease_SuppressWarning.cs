/*
 * Harmony prefix on PhysicalInteractionReservationManager.Release that reads the manager's private
 * reservations list by reflection to decide whether vanilla runs. An exact claimant, job and
 * target match returns true, so vanilla does the release itself. A claimant and target match under
 * a different job is removed here and vanilla is skipped. With no match at all vanilla is also
 * skipped, so its warning is never reached. The public Prefix only wraps this logic in a profiler
 * sample that is closed in a finally block, even if the logic throws.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using Verse;
using Verse.AI;

namespace StorageNetwork;

// PhysicalInteractionReservationManager.Release logs a warning if it can't
// match the releasing claimant/job against an existing reservation. Most of
// these warnings are stale-state: the reservation is there but the job
// has changed (e.g. ingredient → dump-overhead), or the reservation is gone
// but the caller is calling Release out of habit.
// 
// In both cases the desired outcome is the same — there's nothing to
// release. Skip the warning, let any matching entry be removed (without
// breaking the loop).
[HarmonyPatch(typeof(PhysicalInteractionReservationManager), nameof(PhysicalInteractionReservationManager.Release))]
internal static class Patch_PhysicalRelease_SuppressWarning
{
    /// <summary>
    /// Resolved once when the class loads, then read on every Release call to reach the private
    /// list of reservations.
    /// </summary>
    private static readonly FieldInfo _reservationsField = AccessTools.Field(
        typeof(PhysicalInteractionReservationManager), "reservations");

    private static bool Prefix(PhysicalInteractionReservationManager __instance, Pawn claimant, Job job, LocalTargetInfo target)
    {
        long sample = Profiler.StartSample();
        try
        {
            return _Prefix(__instance, claimant, job, target);
        }
        finally
        {
            Profiler.EndSample("Patch_PhysicalRelease", sample);
        }
    }

    private static bool _Prefix(PhysicalInteractionReservationManager __instance, Pawn claimant, Job job, LocalTargetInfo target)
    {
        var list = _reservationsField.GetValue(__instance)
            as List<PhysicalInteractionReservationManager.PhysicalInteractionReservation>;
        
        // If the list can't be read, vanilla runs unchanged, warning included.
        if (list is null) return true; // fallback

        // First pass: exact match — let vanilla do the actual release.
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            if (r.target == target && r.claimant == claimant && r.job == job)
                return true;
        }

        // Second pass: claimant + target match but job differs.
        // Remove it ourselves silently so the next reservation can proceed.
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            if (r.target == target && r.claimant == claimant)
            {
                // Only the first claimant and target match is removed, and returning right after
                // RemoveAt means the shifted index is never reused.
                list.RemoveAt(i);
                if (StorageNetworkMod.Debug)
                    Log.Message("[SN] Release: silently consumed mismatched-job reservation " +
                                $"for {claimant?.LabelShort} on {target}");
                return false; // prevent original Release from logging the warning
            }
        }

        // Truly no reservation to release — silently no-op.
        if (StorageNetworkMod.Debug)
            Log.Message("[SN] Release: suppressed warning — no reservation for " +
                        $"{claimant?.LabelShort} on {target}");
        // Returning false from a Harmony prefix skips vanilla Release, and that is what keeps its
        // warning from being logged.
        return false;
    }
}
