using System;
using System.IO;
using System.Linq;
using Verse;

namespace StorageNetwork.Tests
{
    /// <summary>Loads the game's stand-in Core data and this mod folder once, as the game does at start-up.</summary>
    public static class ModLoad
    {
        public static readonly string ModFolder = FindModFolder();
        private static readonly Lazy<bool> loaded = new Lazy<bool>(() =>
        {
            Program.Start();
            LoadLog = Log.Lines.ToArray();
            return true;
        });

        /// <summary>What the game logged while loading, before any test ran.</summary>
        public static string[] LoadLog { get; private set; }

        public static void Ensure() { _ = loaded.Value; }

        private static string FindModFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
