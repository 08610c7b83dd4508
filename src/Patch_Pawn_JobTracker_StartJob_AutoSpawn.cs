/*
 * Runs before every job start and materialises items that sit inside network buildings, so that
 * jobs aimed at them can proceed. Targets A, B and C go through TryReplaceSingleTarget, and each
 * target queue goes through TryReplaceQueueTargets. Both pick a count and call
 * TrySpawnFromStorageExact, which finds a terminal and asks StorageNetworkMod to spawn the stack.
 * The job is changed in place before the original StartJob reads it, so vanilla reservations and
 * toils work on a spawned thing.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Перед стартом job проверяем цели A/B/C и очереди targetQueueA/B. Если цель — вещь,
    // которая не заспавнена и лежит в терминале или сервере сети, выдаём её pawn'у через
    // терминал и подменяем цель на выданную вещь. Количество ограничивается job.count
    // (или countQueue для очередей), а после выдачи подрезается до размера выданного стака.

    [HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.StartJob))]
    internal static class Patch_Pawn_JobTracker_StartJob_AutoSpawn
    {
        private static void Prefix(Pawn_JobTracker __instance, Job newJob)
        {
            if (newJob == null) return;
            // The tracker's pawn field is read through Traverse reflection. A null pawn, or a pawn
            // on no map, ends the patch with the job untouched.
            var pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (pawn == null) return;
            if (pawn.Map == null) return;

            TryReplaceSingleTarget(newJob, TargetIndex.A, pawn);
            TryReplaceSingleTarget(newJob, TargetIndex.B, pawn);
            TryReplaceSingleTarget(newJob, TargetIndex.C, pawn);

            if (newJob.targetQueueA != null)
                TryReplaceQueueTargets(newJob.targetQueueA, pawn, newJob);
            if (newJob.targetQueueB != null)
                TryReplaceQueueTargets(newJob.targetQueueB, pawn, newJob);
        }

        private static void TryReplaceSingleTarget(Job job, TargetIndex idx, Pawn pawn)
        {
            var ltg = job.GetTarget(idx);
            var thing = ltg.Thing;
            if (thing == null) return;
            // Spawned things are already reachable and destroyed ones cannot be handed out, so
            // only live, unspawned things reach the holder lookup.
            if (thing.Spawned) return;
            if (thing.Destroyed) return;

            // Example: a stack of 75 with job.count 20 asks for 20. With job.count 0 or below, the
            // whole 75 is requested.
            var wantCount = thing.stackCount;
            if (job.count > 0)
                wantCount = Mathf.Min(wantCount, job.count);
            var spawned = TrySpawnFromStorageExact(thing, pawn, job.def, wantCount);
            if (spawned == null) return;

            job.SetTarget(idx, spawned);
            // Trims the count to what actually came out. For example, job.count 20 and a spawned
            // stack of 12 leaves 12, so the job never expects more than exists.
            if (job.count > 0)
                job.count = Mathf.Min(job.count, spawned.stackCount);
            if (StorageNetworkMod.Debug)
                Log.Message($"[SN] StartJob auto-spawn: {pawn.LabelShort} job={job.def.defName} target{idx}={thing.def.label}x{wantCount}/{thing.stackCount} (job.count={job.count}) → spawned at {spawned.Position}");
        }

        private static void TryReplaceQueueTargets(List<LocalTargetInfo> queue, Pawn pawn, Job job)
        {
            // Per-slot counts are used only when countQueue lines up one-to-one with this queue.
            // Otherwise each slot asks for its whole stack.
            var hasParallelCounts = job?.countQueue != null && job.countQueue.Count == queue.Count;
            for (int i = 0; i < queue.Count; i++)
            {
                var thing = queue[i].Thing;
                if (thing == null) continue;
                if (thing.Spawned) continue;
                if (thing.Destroyed) continue;
                var wantCount = thing.stackCount;
                if (hasParallelCounts)
                    wantCount = Mathf.Clamp(job.countQueue[i], 1, thing.stackCount);
                var spawned = TrySpawnFromStorageExact(thing, pawn, job.def, wantCount);
                if (spawned == null) continue;
                // The slot is overwritten in the job's own list, so the job sees the spawned thing
                // without being rebuilt.
                queue[i] = new LocalTargetInfo(spawned);
                if (hasParallelCounts)
                    job.countQueue[i] = Mathf.Min(job.countQueue[i], spawned.stackCount);
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] StartJob queue auto-spawn: {pawn.LabelShort} job={job.def.defName} queue[{i}]={thing.def.label}x{wantCount}/{thing.stackCount} → spawned at {spawned.Position}");
            }
        }

        // Терминал берётся из держателя вещи; если вещь лежит в сервере — ближайший к pawn'у
        // заспавненный терминал сети этого сервера. Выдача идёт только если pawn может
        // пользоваться выбранным терминалом.
        private static Thing TrySpawnFromStorageExact(Thing despawned, Pawn pawn, JobDef jobDef, int wantCount)
        {
            // A non-positive count becomes 1, so at least one item is always requested.
            if (wantCount <= 0) wantCount = 1;
            Building_StorageTerminal term = null;
            var terminalHolder = despawned.ParentHolder as Building_StorageTerminal;
            if (terminalHolder != null)
            {
                term = terminalHolder;
            }
            else
            {
                var serverHolder = despawned.ParentHolder as Building_StorageServer;
                if (serverHolder != null)
                {
                    var map = serverHolder.Map;
                    if (map == null) return null;
                    // A server in no network, or a network with no terminals, yields null and
                    // leaves the original target.
                    var net = StorageNetworkManager.For(map)?.GetNetworkOf(serverHolder);
                    if (net == null || net.Terminals.Count == 0) return null;
                    var best = float.MaxValue;
                    foreach (var t in net.Terminals)
                    {
                        if (!t.Spawned) continue;
                        // Squared horizontal distance is enough to rank terminals. Unspawned
                        // terminals are skipped, and if none are spawned term stays null.
                        var d = (t.Position - pawn.Position).LengthHorizontalSquared;
                        if (d < best) { best = d; term = t; }
                    }
                }
                else
                {
                    return null;
                }
            }
            if (term == null) return null;
            if (!StorageNetworkMod.CanPawnUseTerminal(term, pawn)) return null;
            return StorageNetworkMod.SpawnFromTerminalForPawn(
                term, despawned.def, despawned.Stuff, wantCount, pawn, jobDef ?? RimWorld.JobDefOf.HaulToContainer);
        }
    }
}
