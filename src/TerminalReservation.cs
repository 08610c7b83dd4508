/*
 * Two prefixes short-circuit ReservationManager.CanReserve and Reserve to true for bare cell
 * targets holding a storage terminal. Both skip the original method, so vanilla records nothing.
 * Both share IsTerminalCell, which keeps the two in step, and every other target goes to vanilla.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Клетку терминала могут одновременно использовать несколько pawn'ов, поэтому
    // резерв такой клетки (цель без вещи) всегда считается успешным.

    internal static class TerminalReservation
    {
        // Истина, если цель — клетка (не вещь) на карте pawn'а, на которой стоит терминал.
        public static bool IsTerminalCell(Pawn claimant, LocalTargetInfo target)
        {
            if (claimant == null || claimant.Map == null) return false;
            // A thing target, even the terminal building itself, is not matched; only a plain,
            // valid cell target counts.
            if (target.HasThing || !target.IsValid) return false;
            var cell = target.Cell;
            // Out-of-bounds cells return false before the edifice lookup.
            if (!cell.InBounds(claimant.Map)) return false;
            return cell.GetEdifice(claimant.Map) is Building_StorageTerminal;
        }
    }

    [HarmonyPatch(typeof(ReservationManager), nameof(ReservationManager.CanReserve))]
    internal static class Patch_ReservationManager_CanReserve_Terminal
    {
        private static bool Prefix(Pawn claimant, LocalTargetInfo target, ref bool __result)
        {
            // Setting __result to true and returning false skips the vanilla check.
            if (TerminalReservation.IsTerminalCell(claimant, target)) { __result = true; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(ReservationManager), nameof(ReservationManager.Reserve))]
    internal static class Patch_ReservationManager_Reserve_Terminal
    {
        private static bool Prefix(Pawn claimant, LocalTargetInfo target, ref bool __result)
        {
            // The same test as CanReserve, so a cell that passes CanReserve also passes Reserve.
            if (TerminalReservation.IsTerminalCell(claimant, target)) { __result = true; return false; }
            return true;
        }
    }
}
