/*
 * Makes the build designator's material menu offer materials that are held only inside storage
 * networks. A transpiler swaps the first call to ListerThings.ThingsOfDef in
 * Designator_Build.ProcessInput for StuffThingsOrNetwork. That method returns the map's real list
 * whenever it has entries. Otherwise it returns a one-element marker list if any network on the
 * current map holds that material.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RimWorld;
using Verse;
using HarmonyLib;

namespace StorageNetwork
{
    [HarmonyPatch(typeof(Designator_Build), nameof(Designator_Build.ProcessInput))]
    internal static class Patch_Designator_Build_ProcessInput_NetworkStuff
    {
        private static readonly MethodInfo _thingsOfDef =
            AccessTools.Method(typeof(ListerThings), nameof(ListerThings.ThingsOfDef));

        private static readonly MethodInfo _wrapper =
            AccessTools.Method(typeof(Patch_Designator_Build_ProcessInput_NetworkStuff),
                nameof(StuffThingsOrNetwork));

        /// <summary>
        /// Shared one-element list that holds null. It is returned only so that the caller sees a
        /// non-zero count, and its element is not a real thing.
        /// </summary>
        private static readonly List<Thing> MarkerNonEmpty = new List<Thing> { null };

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var patched = false;
            foreach (var i in instructions)
            {
                // Only the first matching call is redirected. The wrapper is static and takes the
                // lister instance as its first argument, so the callvirt becomes a call with the
                // same stack layout.
                if (!patched && i.Calls(_thingsOfDef))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = _wrapper;
                    patched = true;
                }
                yield return i;
            }
            if (!patched)
                Log.Warning("[SN] Patch_Designator_Build_ProcessInput: вызов ListerThings.ThingsOfDef не найден — материалы сети не появятся в меню выбора материала постройки.");
        }

        /// <summary>
        /// The map's own list wins when it is non-empty. With no current map or no manager, the
        /// original list is passed back as is, even if it is null or empty.
        /// </summary>
        private static List<Thing> StuffThingsOrNetwork(ListerThings lister, ThingDef stuff)
        {
            var original = lister.ThingsOfDef(stuff);
            if (original != null && original.Count > 0)
                return original;

            var map = Find.CurrentMap;
            if (map == null)
                return original;
            var manager = StorageNetworkManager.For(map);
            if (manager == null)
                return original;
            foreach (var net in manager.Networks)
                if (net.GetTotalByDef(stuff) > 0)
                    return MarkerNonEmpty;

            return original;
        }
    }
}
