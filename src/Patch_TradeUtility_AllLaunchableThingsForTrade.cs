/*
 * Postfix written as an iterator that wraps the vanilla enumerable. Vanilla things are streamed
 * and remembered first, and network items follow. Because it is lazy, the network scan runs only
 * as the caller enumerates past the vanilla items.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace StorageNetwork
{
    // К ванильному списку вещей для продажи через орбитальный торговый маяк добавляем
    // предметы из запитанных серверов сетей, у которых есть запитанный торговый маяк.
    // Берутся только вещи категории Item, которые игрок может продать сейчас.
    // Дубликаты игнорируем (seen).

    [HarmonyPatch(typeof(TradeUtility), nameof(TradeUtility.AllLaunchableThingsForTrade))]
    internal static class Patch_TradeUtility_AllLaunchableThingsForTrade
    {
        private static IEnumerable<Thing> Postfix(IEnumerable<Thing> __result, Map map, ITrader trader)
        {
            var seen = new HashSet<Thing>();
            foreach (var t in __result)
            {
                seen.Add(t);
                yield return t;
            }

            var manager = StorageNetworkManager.For(map);
            // With no manager, only the vanilla things are produced.
            if (manager == null) yield break;
            foreach (var net in manager.Networks)
            {
                if (!net.HasPoweredTradeBeacon) continue;
                foreach (var server in net.Servers)
                {
                    if (!server.IsPowered || server.InnerContainer == null) continue;
                    for (int i = 0; i < server.InnerContainer.Count; i++)
                    {
                        var item = server.InnerContainer[i];
                        if (item == null) continue;
                        if (item.def.category != ThingCategory.Item) continue;
                        if (!TradeUtility.PlayerSellableNow(item, trader)) continue;
                        // seen rejects things vanilla already listed and any thing met twice while
                        // walking the servers.
                        if (seen.Contains(item)) continue;
                        seen.Add(item);
                        yield return item;
                    }
                }
            }
        }
    }
}
