/*
 * Provides a power-aware trade beacon for the storage network and a heat pusher for servers. On
 * spawn and despawn, the beacon tells the map's link grid and mesh drawer about itself so linked
 * graphics redraw, and it reports itself to the map's network manager. Its inspect pane shows
 * whether it lacks power, has no network, or is active, giving the network's id and stack count.
 * The heat component stops pushing heat whenever its parent server reports overheating.
 */
using System.Linq;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;

namespace StorageNetwork
{
    public class Building_StorageTradeBeacon : Building_OrbitalTradeBeacon
    {
        private CompPowerTrader _powerComp;

        /// <summary>
        /// Fetches the power comp on first use. A beacon without CompPowerTrader counts as powered.
        /// </summary>
        public bool IsPowered
        {
            get
            {
                if (_powerComp == null)
                    _powerComp = GetComp<CompPowerTrader>();

                return _powerComp == null || _powerComp.PowerOn;
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            _powerComp = GetComp<CompPowerTrader>();

            map.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
            map.mapDrawer.MapMeshDirty(Position, (ulong)MapMeshFlagDefOf.Things, true, false);

            StorageNetworkManager.For(map)?.NotifyTradeBeaconSpawned(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Map is captured before base.DeSpawn, because the building is no longer on a map
            // afterwards; the cleanup below needs the map it left.
            Map map = Map;
            base.DeSpawn(mode);

            if (map != null)
            {
                map.linkGrid.Notify_LinkerCreatedOrDestroyed(this);
                map.mapDrawer.MapMeshDirty(Position, (ulong)MapMeshFlagDefOf.Things, true, false);
            }

            StorageNetworkManager.For(map)?.NotifyTradeBeaconDespawned(this);
        }

        public override string GetInspectString()
        {
            StringBuilder sb = new StringBuilder(base.GetInspectString());
            StorageNetwork net = StorageNetworkManager.For(Map)?.GetNetworkOf(this);

            // A line break separates the base text from the status only when base text exists, and
            // trailing newlines are trimmed at the end.
            if (sb.Length > 0)
                sb.AppendLine();

            if (!IsPowered)
            {
                sb.Append("StorageNetwork_InspectBeaconNoPower".Translate().Resolve());
            }
            else if (net == null)
            {
                sb.Append("StorageNetwork_InspectBeaconNoNetwork".Translate().Resolve());
            }
            else
            {
                sb.Append("StorageNetwork_InspectBeaconActive"
                    .Translate(net.NetworkId, net.GetStackCount()).Resolve());
            }

            return sb.ToString().TrimEndNewlines();
        }
    }

    public class CompHeatPusherPowered_Server : CompHeatPusherPowered
    {
        public override bool ShouldPushHeatNow
        {
            get
            {
                // An overheated server pushes no heat regardless of power; otherwise the powered
                // base rule decides.
                if (parent is Building_StorageServer server && server.IsOverheated)
                    return false;
                return base.ShouldPushHeatNow;
            }
        }
    }
}
