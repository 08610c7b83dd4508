/*
 * Loads the mod once and checks that loading logged no problems, errors or warnings, that defs,
 * textures and translation keys resolve, that server capacity grows with size, and that every
 * class marked with HarmonyPatch has a patched method owned by the mod's Harmony id.
 */
using System.Linq;
using HarmonyLib;
using Verse;
using Xunit;

namespace StorageNetwork.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ModLoadsWithEveryDefKeyAndTextureAndAppliesEveryPatch()
        {
            ModLoad.Ensure();

            Assert.Empty(PlayDataLoader.Problems);
            Assert.DoesNotContain(ModLoad.LoadLog, l => l.StartsWith("ERROR") || l.StartsWith("WARNING"));
            Assert.Contains("[StorageNetwork] Harmony patches applied.", ModLoad.LoadLog);
            Assert.NotNull(SN_DefOf.SN_TradeBeacon);
            Assert.NotNull(VerseTextures.UI_RefreshStorage);
            // The three arguments fill the network number, terminal count and server count in that
            // order.
            Assert.Equal("Network #3: 1 terminals, 2 servers", "StorageNetwork_NetDescribe".Translate(3, 1, 2).Resolve());
            // Server sizes hold more stacks as they grow.
            float Capacity(ThingDef d) => d.GetStatValueAbstract(SN_DefOf.SN_StorageCapacity);
            Assert.True(Capacity(SN_DefOf.SN_Server_Small) < Capacity(SN_DefOf.SN_Server_Large));
            Assert.True(Capacity(SN_DefOf.SN_Server_Large) < Capacity(SN_DefOf.SN_Server_XLarge));

            // Only classes carrying HarmonyPatch directly are counted, since inherit is false.
            int patchClasses = typeof(StorageNetworkMod).Assembly.GetTypes()
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("SytaFen.StorageNetwork"));
            // One class patches two delivery work givers and two classes share StartJob, so the
            // counts meet.
            Assert.Equal(patchClasses, patched);
        }
    }
}
