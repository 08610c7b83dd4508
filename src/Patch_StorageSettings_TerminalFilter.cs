/*
 * Two prefixes replace StorageSettings.AllowedToAccept whenever the settings belong to a storage
 * terminal, so the terminal's own filter is ignored and its network decides. Settings with any
 * other owner fall through to vanilla.
 */
using HarmonyLib;
using RimWorld;
using System;
using Verse;

namespace StorageNetwork;

[HarmonyPatch(typeof(StorageSettings), nameof(StorageSettings.AllowedToAccept),
    new Type[] { typeof(Thing) })]
internal static class Patch_StorageSettings_TerminalFilter_ByThing
{
    private static bool Prefix(StorageSettings __instance, Thing t, ref bool __result)
    {
        if (__instance.owner is not Building_StorageTerminal terminal)
            return true;

        var net = terminal.Network;
        // A terminal with no network accepts nothing.
        if (net == null) { __result = false; return false; }

        __result = net.CanAccept(t);
        return false;
    }
}

[HarmonyPatch(typeof(StorageSettings), nameof(StorageSettings.AllowedToAccept),
    new Type[] { typeof(ThingDef) })]
internal static class Patch_StorageSettings_TerminalFilter_ByDef
{
    private static bool Prefix(StorageSettings __instance, ThingDef t, ref bool __result)
    {
        if (__instance.owner is not Building_StorageTerminal terminal)
            return true;

        var net = terminal.Network;
        if (net == null) { __result = false; return false; }

        // By def, a terminal accepts when the filter of any powered server allows the def;
        // unpowered servers and servers without settings are passed over.
        foreach (var server in net.Servers)
        {
            if (!server.IsPowered) continue;
            var serverSettings = server.GetStoreSettings();
            if (serverSettings != null && serverSettings.filter.Allows(t))
            {
                __result = true;
                return false;
            }
        }

        __result = false;
        return false;
    }
}
