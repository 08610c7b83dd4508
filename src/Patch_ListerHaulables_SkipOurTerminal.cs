/*
 * Harmony prefix that returns false, skipping vanilla ListerHaulables.RecalculateAllInHaulSource,
 * whenever the source is a storage terminal or server. Every other source runs vanilla, and the
 * check is timed by the profiler.
 */
using RimWorld;
using HarmonyLib;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Skip the haulables recalculation for our terminals and servers — their
    // contents are managed by the network, not by ListerHaulables.
    [HarmonyPatch(typeof(ListerHaulables), nameof(ListerHaulables.RecalculateAllInHaulSource))]
    internal static class Patch_ListerHaulables_SkipOurTerminal
    {
        private static bool Prefix(IHaulSource source)
        {
            long sample = Profiler.StartSample();
            try
            {
                if (source is Building_StorageTerminal t) return false;
                if (source is Building_StorageServer s) return false;
                return true;
            }
            finally
            {
                Profiler.EndSample("Patch_ListerHaulables_Skip", sample);
            }
        }
    }
}
