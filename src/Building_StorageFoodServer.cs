/*
 * Stops spoilage for items held directly inside a powered food server. Harmony prefixes on both
 * rottable tick methods return false, which skips the original tick, whenever the item's parent
 * holder is a Building_StorageFoodServer whose IsPowered is true. The server subclass adds no
 * code, so an unpowered or overheated server lets items spoil again.
 */
using Verse;
using RimWorld;
using HarmonyLib;

namespace StorageNetwork
{
    /// <summary>
    /// Server that blocks food spoilage when powered.
    /// Patches CompRottable.CompTickInterval and CompTickRare to no-op when the
    /// rottable item sits inside a powered food server.
    /// </summary>
    public class Building_StorageFoodServer : Building_StorageServer
    {
    }

    /// <summary>
    /// Harmony prefix: skips the CompRottable tick while the item
    /// is inside a powered food server.
    /// </summary>
    [HarmonyPatch(typeof(CompRottable), nameof(CompRottable.CompTickInterval))]
    static class Patch_CompRottable_FoodServerNoRot_TickInterval
    {
        static bool Prefix(CompRottable __instance)
        {
            return !IsInPoweredFoodServer(__instance);
        }

        internal static bool IsInPoweredFoodServer(CompRottable comp)
        {
            // Only the direct holder is checked, so an item nested inside another holder is not
            // covered.
            if (comp?.parent?.ParentHolder is Building_StorageFoodServer server
                && server.IsPowered)
            {
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(CompRottable), nameof(CompRottable.CompTickRare))]
    static class Patch_CompRottable_FoodServerNoRot_TickRare
    {
        static bool Prefix(CompRottable __instance)
        {
            return !Patch_CompRottable_FoodServerNoRot_TickInterval.IsInPoweredFoodServer(__instance);
        }
    }
}
