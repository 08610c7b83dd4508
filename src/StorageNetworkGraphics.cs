/*
 * Builds, at game startup, one static cable overlay graphic made from a tinted atlas texture and
 * wrapped as a basic linked graphic. PrintMultiCellOverlay paints that overlay onto every cell a
 * building occupies. For each cell it picks the atlas piece from which of the four cardinal
 * neighbors carry the building's link flags.
 */
using UnityEngine;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// Shared, immutable graphics held statically. The cable overlay is a
    /// basic linked graphic built from the cable atlas, so each cell picks
    /// the atlas piece matching its linked neighbors.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class StorageNetworkGraphics
    {
        /// <summary>
        /// Assigned once in the static constructor and shared by every caller afterwards.
        /// </summary>
        public static readonly Graphic_Linked CableOverlay;

        static StorageNetworkGraphics()
        {
            // Uses the meta-overlay shader and a semi-transparent tint so the wires draw over the
            // map.
            CableOverlay = GraphicDatabase.Get<Graphic_Single>(
                    "Buildings/Cable/StorageCable_Atlas",
                    ShaderDatabase.MetaOverlay,
                    Vector2.one,
                    new Color(0.45f, 0.85f, 1f, 0.75f)
                ).WrapLinked(LinkDrawerType.Basic);
        }

        /// <summary>
        /// Multi-cell linked overlay painter.
        /// <para>
        /// For each occupied cell we compute a bitmask of neighbors that carry
        /// the same LinkFlag. Diagonal links are intentionally skipped — the
        /// rect is one building, and we only want straight wire segments
        /// between cables.
        /// </para>
        /// </summary>
        public static void PrintMultiCellOverlay(SectionLayer layer, Thing thing)
        {
            // Unspawned things and defs without graphic data draw nothing.
            if (thing?.Map == null) return;
            if (thing.def?.graphicData == null) return;
            LinkFlags linkFlags = thing.def.graphicData.linkFlags;
            // The single atlas material that per-direction sub-materials are cut from.
            Material baseMat = CableOverlay.SubGraphic.MatSingle;
            foreach (IntVec3 cell in GenAdj.OccupiedRect(thing))
            {
                // Builds a 4-bit mask with weights 1, 2, 4 and 8, in the order of
                // GenAdj.CardinalDirections. Example: linked neighbors at k = 0 and k = 2 give 1 +
                // 4 = 5.
                int dirMask = 0;
                int weight = 1;
                for (int k = 0; k < 4; k++)
                {
                    IntVec3 neighbor = cell + GenAdj.CardinalDirections[k];
                    // Out-of-bounds neighbors count as unlinked. A neighbor counts as linked if it
                    // shares any one of the building's link flags.
                    if (neighbor.InBounds(thing.Map) &&
                        (thing.Map.linkGrid.LinkFlagsAt(neighbor) & linkFlags) != 0)
                    {
                        dirMask += weight;
                    }
                    weight <<= 1;
                }
                LinkDirections dirs = (LinkDirections)(byte)dirMask;
                Material mat = MaterialAtlasPool.SubMaterialFromAtlas(baseMat, dirs);
                // Draws one full-cell plane per occupied cell at the meta-overlay altitude.
                Printer_Plane.PrintPlane(
                    layer,
                    cell.ToVector3ShiftedWithAltitude(AltitudeLayer.MetaOverlays),
                    Vector2.one,
                    mat);
            }
        }
    }
}
