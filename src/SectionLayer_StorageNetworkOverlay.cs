/*
 * Regenerate walks every cell of its section and has each network building whose origin is on that
 * cell print into this layer's meshes. DrawLayer then shows those meshes only while
 * ShouldDrawOverlay finds a build designator placing one of the network defs. Mesh rebuilds follow
 * building changes whether or not the overlay is currently shown.
 */
using RimWorld;
using Verse;
using UnityEngine;

namespace StorageNetwork
{
    // SectionLayer с оверлеем сети: кабели, серверы, терминалы и торговые маяки печатают
    // свой оверлей при перестройке секции. Слой пересобирается вместе со строениями
    // (MapMeshFlagDefOf.Buildings) и рисуется, только пока выбран для постройки элемент сети.

    public class SectionLayer_StorageNetworkOverlay : SectionLayer
    {
        public SectionLayer_StorageNetworkOverlay(Section section) : base(section)
        {
            relevantChangeTypes = MapMeshFlagDefOf.Buildings;
        }

        public override void DrawLayer()
        {
            // Skipping base.DrawLayer hides the overlay without clearing its meshes, so it
            // reappears at once when a network part is selected again.
            if (!ShouldDrawOverlay()) return;
            base.DrawLayer();
        }

        private static bool ShouldDrawOverlay()
        {
            if (!(Find.DesignatorManager.SelectedDesignator is Designator_Build build)) return false;
            if (!(build.PlacingDef is ThingDef placing)) return false;
            return placing == SN_DefOf.SN_Cable || placing == SN_DefOf.SN_HiddenCable ||
                   placing == SN_DefOf.SN_Server_Small || placing == SN_DefOf.SN_Server_Large ||
                   placing == SN_DefOf.SN_Server_XLarge ||
                   placing == SN_DefOf.SN_StorageTerminal ||
                   placing == SN_DefOf.SN_TradeBeacon;
        }

        public override void Regenerate()
        {
            // Clearing first keeps geometry from the previous rebuild from piling up.
            base.ClearSubMeshes(MeshParts.All);
            foreach (var cell in section.CellRect)
            {
                var list = Map.thingGrid.ThingsListAt(cell);
                for (int i = 0; i < list.Count; i++)
                {
                    var t = list[i];
                    // A multi-cell thing appears in the list of every cell it covers. Matching
                    // Position prints it once, from its origin cell.
                    if (t.Position != cell) continue;
                    switch (t)
                    {
                        case Building_StorageCable cable:   cable.PrintForOverlay(this); break;
                        case Building_StorageServer server: server.PrintForOverlay(this); break;
                        case Building_StorageTerminal term: term.PrintForOverlay(this); break;
                        case Building_StorageTradeBeacon beacon:
                            // Trade beacons go through the shared multi-cell printer instead of a
                            // method on the building.
                            StorageNetworkGraphics.PrintMultiCellOverlay(this, beacon);
                            break;
                    }
                }
            }
            // Finalizing after all prints turns the accumulated geometry into the meshes DrawLayer
            // uses.
            base.FinalizeMesh(MeshParts.All);
        }
    }
}
