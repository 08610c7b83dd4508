/*
 * Starts the plugin once with its console output captured, then checks that Awake patched the game
 * methods and wrote its two files.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageNetwork.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// A fresh temp folder for each test run, shared by every test class that starts the game.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "sn-valheim-" + Guid.NewGuid());

        [Fact]
        public void PluginStartPatchesTheGameAndCreatesItsParts()
        {
            var log = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(log);
            // The host adds the plugin as BepInEx's chain loader does, which runs Awake.
            try { Program.Start(ConfigPath); }
            finally { Console.SetOut(previous); }

            // Patches are found by the owner id the plugin gives its Harmony instance. The five
            // expected ones are the attribute patches.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("SOLDERA.StorageNetwork"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Container.Awake", patched);
            Assert.Contains("InventoryGui.CloseContainer", patched);
            Assert.Contains("ZInput.GetButtonDown", patched);
            Assert.Contains("Container.GetHoverText", patched);
            Assert.Contains("Inventory.RemoveItem", patched);
            // Awake creates both files: the default tag list and the BepInEx config file named
            // after the plugin id.
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "StorageNetwork", "default-tags.txt")));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "SOLDERA.StorageNetwork.cfg")));
        }
    }
}
