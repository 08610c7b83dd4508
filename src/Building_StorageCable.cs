/*
 * Keeps a cable registered with its map's storage network manager while spawned, draws it through
 * the shared multi-cell overlay printer, and adds either the network's short description or a
 * translated no-network line to the inspect panel.
 */
using System.Text;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// Cable building — passive network wire. Handles overlay printing,
    /// network registration, and inspection reporting.
    /// </summary>
    public class Building_StorageCable : Building
    {
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            StorageNetworkManager.For(map)?.NotifyCableSpawned(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Map is null once the building has despawned, so it is read first to reach the right
            // manager afterwards.
            Map prey = Map;
            base.DeSpawn(mode);
            // The manager is told after base.DeSpawn, when the cable is already off the map.
            StorageNetworkManager.For(prey)?.NotifyCableDespawned(this);
        }

        public void PrintForOverlay(SectionLayer layer)
        {
            StorageNetworkGraphics.PrintMultiCellOverlay(layer, this);
        }

        public override string GetInspectString()
        {
            var sb = new StringBuilder(base.GetInspectString());

            var network = StorageNetworkManager.For(Map)?.GetNetworkOf(this);
            if (sb.Length > 0) sb.AppendLine();

            if (network != null)
                sb.Append(network.DescribeShort());
            else
                sb.Append("StorageNetwork_InspectNoNetwork".Translate().Resolve());

            return sb.ToString().TrimEnd();
        }
    }
}
