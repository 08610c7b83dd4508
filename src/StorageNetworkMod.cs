/*
 * Applies the Harmony patches at startup and provides two helpers that the patches share: a test
 * of whether a pawn may draw from a terminal, and a withdraw-and-place routine. The routine takes
 * a stack out of a terminal and records it as claimed by the pawn for a job of the given def. It
 * then drops the stack on the map beside the terminal and takes a physical-interaction reservation
 * on whatever thing ended up spawned. The public entry wraps this work in a profiler sample, which
 * is closed in a finally block even when the inner call returns early or throws.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    [StaticConstructorOnStartup]
    public static class StorageNetworkMod
    {
        /// <summary>
        /// Starts false, so the patches' diagnostic log lines stay silent unless this is set.
        /// </summary>
        public static bool Debug;

        static StorageNetworkMod()
        {
            // PatchAll with no arguments patches every HarmonyPatch class in this assembly, and a
            // static constructor runs only once, so no patch is applied twice.
            new Harmony("SytaFen.StorageNetwork").PatchAll();
            Log.Message("[StorageNetwork] Harmony patches applied.");
        }

        public static bool CanPawnUseTerminal(Building_StorageTerminal terminal, Pawn pawn)
        {
            if (terminal == null || pawn == null) return false;
            // Only player-faction pawns qualify, and animals are refused unless the terminal's
            // allowAnimals flag is set; a pawn with null RaceProps skips the animal test.
            if (pawn.Faction != Faction.OfPlayer) return false;
            if (pawn.RaceProps != null && pawn.RaceProps.Animal && !terminal.allowAnimals) return false;
            return true;
        }

        /// <summary>Spawn item from terminal AND ALWAYS reserve under forPawn.</summary>
        public static Thing SpawnFromTerminalForPawn(
            Building_StorageTerminal terminal,
            ThingDef def,
            ThingDef stuff,
            int count,
            Pawn forPawn,
            JobDef forJobDef)
        {
            long sample = Profiler.StartSample();
            try
            {
                return _SpawnFromTerminalForPawn(terminal, def, stuff, count, forPawn, forJobDef);
            }
            finally
            {
                Profiler.EndSample("SpawnFromTerminalForPawn", sample);
            }
        }

        private static Thing _SpawnFromTerminalForPawn(
            Building_StorageTerminal terminal,
            ThingDef def,
            ThingDef stuff,
            int count,
            Pawn forPawn,
            JobDef forJobDef)
        {
            if (terminal == null || forPawn == null) return null;
            if (count <= 0) return null;
            Map map = terminal.Map;
            if (map == null) return null;

            // The carrier is a stack produced by the terminal; a null result means the terminal
            // could not supply it, and nothing is placed.
            Thing carrier = terminal.WithdrawForCarrier(def, stuff, count);
            if (carrier == null) return null;

            Job initJob = JobMaker.MakeJob(forJobDef, carrier);
            initJob.count = count;
            // The claim is recorded before placement, so each failure path below must untrack the
            // carrier again.
            terminal.TrackReservation(carrier, forPawn, initJob);

            if (!GenPlace.TryPlaceThing(
                    carrier,
                    terminal.Position,
                    map,
                    ThingPlaceMode.Near,
                    out Thing spawned,
                    null,
                    null,
                    null,
                    1))
            {
                // Placement failed, so the claim record is dropped and the stack goes back into
                // the terminal.
                terminal.UntrackReservation(carrier);
                terminal.DepositFromCarrier(carrier);
                return null;
            }

            if (spawned == null || !spawned.Spawned)
            {
                terminal.UntrackReservation(carrier);
                return null;
            }

            // Placing can merge the carrier into a stack that already lies on the ground and
            // return that other Thing, so the claim record moves to the thing actually on the map.
            if (spawned != carrier)
            {
                terminal.UntrackReservation(carrier);
                terminal.TrackReservation(spawned, forPawn, initJob);
            }

            // The map-level reservation makes the placed stack show as held by forPawn for
            // initJob.
            map.physicalInteractionReservationManager.Reserve(forPawn, initJob, spawned);
            return spawned;
        }
    }
}
