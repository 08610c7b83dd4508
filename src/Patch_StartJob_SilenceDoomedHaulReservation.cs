/*
 * Prefix on Pawn_JobTracker.StartJob that only sets the by-reference preToilReservationsCanFail
 * argument before the original runs. The job itself is not modified.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Для HaulToContainer, у которого targetC — стройка (IConstructible), разрешаем провал
    // предварительных резервов: вместо ERROR-лога «failed to reserve» job просто не стартует.
    // Не трогаем job'ы из очереди и те, где провал резервов уже разрешён.

    [HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.StartJob))]
    internal static class Patch_StartJob_SilenceDoomedHaulReservation
    {
        private static void Prefix(Job newJob, bool fromQueue, ref bool preToilReservationsCanFail)
        {
            if (newJob == null) return;
            if (fromQueue || preToilReservationsCanFail) return;
            if (newJob.def != RimWorld.JobDefOf.HaulToContainer) return;
            // A construction site in targetC is what identifies these delivery jobs. A cell target
            // gives a null Thing and is skipped.
            if (!(newJob.targetC.Thing is IConstructible)) return;
            preToilReservationsCanFail = true;
        }
    }
}
