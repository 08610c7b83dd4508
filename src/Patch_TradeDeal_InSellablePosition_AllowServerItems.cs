/*
 * Prefix that fully replaces TradeDeal.InSellablePosition for unspawned things held directly by a
 * storage server, and leaves every other thing to the vanilla method. Whenever it returns false
 * the original is skipped, so the __result and reason set here are final.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace StorageNetwork
{
    // Вещь внутри Building_StorageServer не заспавнена, поэтому ванильная проверка
    // TradeDeal.InSellablePosition её не пропускает. Для таких вещей проверяем позицию
    // сервера: в тумане продажа запрещена; вещи рядом в той же комнате, запрещающие
    // продажу, тоже её блокируют. Иначе продать можно, если вещь лежит в запитанном
    // сервере сети с запитанным торговым маяком.

    [HarmonyPatch(typeof(TradeDeal), nameof(TradeDeal.InSellablePosition))]
    internal static class Patch_TradeDeal_InSellablePosition_AllowServerItems
    {
        private static bool Prefix(Thing t, ref string reason, ref bool __result)
        {
            // Returning true runs the original method unchanged.
            if (t.Spawned) return true; // вся работа ванилы, только не наш путь
            if (!(t.ParentHolder is Building_StorageServer server)) return true;

            // Сервер в тумане — продажа запрещена.
            if (server.PositionHeld.Fogged(server.MapHeld))
            {
                reason = null;
                __result = false;
                return false;
            }

            var rootCell = server.Position;
            var map = server.MapHeld;
            // When the server has no room, the nearby-blocker scan is skipped and only the beacon
            // check decides.
            var room = server.GetRoom(RegionType.Set_All);
            if (room != null)
            {
                // Scans the radial cells within this radius around the server, counting only cells
                // that are in bounds and in the same room.
                var cellCount = GenRadial.NumCellsInRadius(6.9f);
                for (var i = 0; i < cellCount; i++)
                {
                    var c = rootCell + GenRadial.RadialPattern[i];
                    if (!c.InBounds(map) || c.GetRoom(map) != room) continue;
                    var thingList = c.GetThingList(map);
                    for (var j = 0; j < thingList.Count; j++)
                    {
                        // nearbyReason starts empty for each thing. The first thing that prevents
                        // selling supplies its reason and ends the whole check.
                        var nearbyReason = "";
                        if (thingList[j].PreventPlayerSellingThingsNearby(ref nearbyReason))
                        {
                            reason = nearbyReason;
                            __result = false;
                            return false;
                        }
                    }
                }
            }

            // Вещь должна лежать в запитанном сервере сети с запитанным торговым маяком.
            var sellable = false;
            var mgr = StorageNetworkManager.For(map);
            if (mgr != null)
            {
                foreach (var net in mgr.Networks)
                {
                    if (!net.HasPoweredTradeBeacon) continue;
                    foreach (var srv in net.Servers)
                    {
                        if (!srv.IsPowered || srv.InnerContainer == null) continue;
                        // A thing in an unpowered server, or in a network without a powered
                        // beacon, stays unsellable.
                        if (srv.InnerContainer.Contains(t)) { sellable = true; break; }
                    }
                    if (sellable) break;
                }
            }

            // reason is null on both outcomes; only the blocker path above carries a message.
            reason = null;
            __result = sellable;
            return false;
        }
    }
}
