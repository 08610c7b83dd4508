/*
 * Postfix that weighs the vanilla medicine pick against every stack inside powered servers of
 * networks that have both terminals and servers. It keeps the highest-MedicalPotency medicine the
 * patient's care level allows. A storage stack replaces the vanilla result only if it is strictly
 * better and a terminal actually spawns it. Every failed step leaves __result as vanilla chose it.
 */
using System;
using HarmonyLib;
using RimWorld;
using Verse;

namespace StorageNetwork
{
    // Patches RimWorld.HealthAIUtility.FindBestMedicine.
    //
    // Behavior: if a powered server in a network that has terminals holds medicine
    // allowed by the patient's medical care category with a higher potency than the
    // vanilla choice, the nearest spawned terminal of that server's network hands it
    // out to the healer (if the healer may use that terminal), and the spawned stack
    // becomes the result.
    [HarmonyPatch(typeof(HealthAIUtility), nameof(HealthAIUtility.FindBestMedicine))]
    internal static class Patch_HealthAIUtility_FindBestMedicine
    {
        private static void Postfix(ref Thing __result, Pawn healer, Pawn patient, bool onlyUseInventory)
        {
            // Inventory-only searches, and patients without a map or player settings, keep the
            // vanilla result.
            if (onlyUseInventory) return;
            if (patient?.MapHeld == null || healer == null) return;
            if (patient.playerSettings == null) return;

            var careCategory = WorkGiver_DoBill.GetMedicalCareCategory(patient);
            // The enum comparison treats NoMeds and anything ordered before it as forbidding
            // medicine, so storage is not consulted.
            if (careCategory <= MedicalCareCategory.NoMeds) return;

            var manager = StorageNetworkManager.For(patient.MapHeld);
            if (manager == null) return;

            Thing betterFromStorage = null;
            // With no vanilla pick the baseline is float.MinValue, so any allowed stored medicine
            // wins. Otherwise storage must beat vanilla strictly: vanilla 1.0 against stored 1.0
            // keeps vanilla.
            float bestPotency = __result != null
                ? __result.def.GetStatValueAbstract(StatDefOf.MedicalPotency)
                : float.MinValue;

            foreach (var net in manager.Networks)
            {
                // A network without terminals could not hand anything out, so its servers are
                // skipped.
                if (!net.Terminals.Any() || net.Servers.Count == 0) continue;
                foreach (var server in net.Servers)
                {
                    if (!server.IsPowered) continue;
                    if (server.InnerContainer == null) continue;
                    for (int i = 0; i < server.InnerContainer.Count; i++)
                    {
                        var t = server.InnerContainer[i];
                        if (t == null) continue;
                        if (!t.def.IsMedicine) continue;
                        if (!MedicalCareUtility.AllowsMedicine(careCategory, t.def)) continue;
                        float p = t.def.GetStatValueAbstract(StatDefOf.MedicalPotency);
                        // The strict comparison keeps the first stack found among equals, in
                        // network and then server iteration order.
                        if (p > bestPotency)
                        {
                            bestPotency = p;
                            betterFromStorage = t;
                        }
                    }
                }
            }

            if (betterFromStorage == null) return;

            // The candidate came from a server's InnerContainer, so its holder is taken to be that
            // server.
            var holder = (Building_StorageServer)betterFromStorage.ParentHolder;
            var holderNet = manager.GetNetworkOf(holder);
            if (holderNet == null) return;
            Building_StorageTerminal term = null;
            float bestDist = float.MaxValue;
            foreach (var t in holderNet.Terminals)
            {
                if (!t.Spawned) continue;
                var d = (t.Position - healer.Position).LengthHorizontalSquared;
                if (d < bestDist) { bestDist = d; term = t; }
            }
            if (term == null) return;
            if (!StorageNetworkMod.CanPawnUseTerminal(term, healer)) return;

            // Количество, нужное для полного лечения, служит потолком: больше не выдаём.
            int medicineNeeded = Medicine.GetMedicineCountToFullyHeal(patient);
            // Example: needing 5 from a stack of 3 gives 3, and needing 0 still gives 1 because of
            // the Max.
            int want = Math.Max(1, Math.Min(medicineNeeded, betterFromStorage.stackCount));
            var spawned = StorageNetworkMod.SpawnFromTerminalForPawn(term, betterFromStorage.def,
                betterFromStorage.Stuff, want, healer, RimWorld.JobDefOf.TendPatient);
            // If the terminal spawns nothing, __result keeps the vanilla choice.
            if (spawned != null)
            {
                __result = spawned;
                if (StorageNetworkMod.Debug)
                    Log.Message($"[SN] FindBestMedicine: spawn {spawned.def.label} for {healer.LabelShort}→{patient.LabelShort} from network");
            }
        }
    }
}
