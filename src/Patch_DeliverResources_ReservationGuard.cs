/*
 * Runs as a postfix on JobOnThing of both the frame and the blueprint resource-delivery work
 * givers, so the job is dropped before the work giver hands it back. The whole check is timed
 * through Profiler under one section name.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Если job доставки ресурсов на стройку (HaulToContainer) ведёт к куче, которую pawn
    // сейчас не может зарезервировать (её уже держит другой pawn), job отменяется,
    // чтобы он не провалился на резерве при старте.

    [HarmonyPatch]
    internal static class Patch_DeliverResources_ReservationGuard
    {
        /// <summary>
        /// Harmony applies the same Postfix to each method yielded here, so a change to it affects
        /// frame and blueprint delivery alike.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WorkGiver_ConstructDeliverResourcesToFrames), "JobOnThing");
            yield return AccessTools.Method(typeof(WorkGiver_ConstructDeliverResourcesToBlueprints), "JobOnThing");
        }

        private static void Postfix(ref Job __result, Pawn pawn)
        {
            var sample = Profiler.StartSample();
            try
            {
                if (__result == null) return;
                // Only HaulToContainer jobs are checked, and any other job type these givers
                // return passes unchanged.
                if (__result.def != RimWorld.JobDefOf.HaulToContainer) return;
                var thing = __result.targetA.Thing;
                if (thing == null) return;
                // Резерв должен проходить: stackCount=1 гарантирует наличие вещи в куче (даже минимальной), layer=null, ignoreOtherReservations=false.
                if (ReservationUtility.CanReserve(pawn, thing, 1, -1, null, false))
                    return;
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] DeliverRes guard: {pawn.LabelShort} — job для {thing.def.label} отменён (куча уже зарезервирована другим pawn'ом)");
                // A null result means the work giver offers no job for this thing on this pass.
                __result = null;
            }
            finally
            {
                // The finally block records the sample on every return path, including the early
                // returns above.
                Profiler.EndSample("Patch_DeliverResReservationGuard", sample);
            }
        }
    }
}
