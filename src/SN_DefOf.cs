/*
 * Static fields are bound by the engine's DefOf mechanism and compared by reference elsewhere, as
 * in the overlay's placing check.
 */
using RimWorld;
using Verse;

namespace StorageNetwork
{
    // Ссылки на def'ы мода; заполняются движком по именам полей.

    [DefOf]
    public static class SN_DefOf
    {
        public static StatDef SN_StorageCapacity;
        public static ThingDef SN_StorageTerminal;
        public static ThingDef SN_Server_Small;
        public static ThingDef SN_Server_Large;
        public static ThingDef SN_Server_XLarge;
        public static ThingDef SN_Cable;
        public static ThingDef SN_HiddenCable;
        public static ThingDef SN_TradeBeacon;

        static SN_DefOf()
        {
            // Lets DefOfHelper report reads of these fields that happen before the defs are bound.
            DefOfHelper.EnsureInitializedInCtor(typeof(SN_DefOf));
        }
    }
}
