using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace StorageNetwork.Tests
{
    public class StartupTests
    {
        [Fact]
        public void PluginStartPatchesTheGameAndCreatesItsParts()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sn-valheim-" + Guid.NewGuid());
            var log = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(log);
            try
            {
                // BepInEx's chainloader adds the plugin type to its manager object, which runs Awake.
                Type plugin = Type.GetType("StorageNetwork.Plugin, StorageNetwork.Valheim", true);
                new GameObject("BepInEx_Manager").AddComponent(plugin);
            }
            finally { Console.SetOut(previous); }

            Assert.Contains("Crafting from the network enabled", log.ToString());
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("SOLDERA.StorageNetwork"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Container.Awake", patched);
            Assert.Contains("InventoryGui.CloseContainer", patched);
            Assert.Contains("ZInput.GetButtonDown", patched);
            Assert.Contains("Container.GetHoverText", patched);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "StorageNetwork", "default-tags.txt")));
        }
    }
}
