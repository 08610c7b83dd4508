/*
 * Prefix on Map.ExposeData that acts only in saving mode, so loading and other passes leave
 * terminals untouched.
 */
using HarmonyLib;
using Verse;

namespace StorageNetwork
{
    // Перед сохранением карты каждый терминал этой карты снимает свои резервы,
    // чтобы они не попали в сохранение.

    [HarmonyPatch(typeof(Map), nameof(Map.ExposeData))]
    internal static class Patch_Map_ExposeData_CleanupReservations
    {
        private static void Prefix(Map __instance)
        {
            if (Scribe.mode != LoadSaveMode.Saving) return;
            var list = TerminalRegistry.GetTerminals(__instance);
            // Runs before the map writes its own data, so released reservations are gone by the
            // time they would be saved. Null registry entries are skipped.
            for (int i = 0; i < list.Count; i++)
                list[i]?.ReleaseAllMyReservationsForSave();
        }
    }
}
