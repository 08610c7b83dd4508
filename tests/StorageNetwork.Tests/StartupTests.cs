using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using StorageNetwork;
using Xunit;

namespace StorageNetwork.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ModStartAppliesEveryPatchToItsTarget()
        {
            // The game runs [StaticConstructorOnStartup] classes after the defs load; PatchAll
            // throws if any patch misses its target.
            RuntimeHelpers.RunClassConstructor(typeof(StorageNetworkMod).TypeHandle);
            var owners = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList();
            Assert.Contains("SytaFen.StorageNetwork", owners);
            int patchClasses = typeof(StorageNetworkMod).Assembly.GetTypes()
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("SytaFen.StorageNetwork"));
            // One class patches two delivery work givers and two classes share StartJob, so the
            // counts meet.
            Assert.Equal(patchClasses, patched);
        }
    }
}
