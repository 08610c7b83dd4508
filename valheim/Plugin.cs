/*
 * Starts the mod when BepInEx loads it. Awake binds the config entries, applies the Harmony
 * patches, prepares the tag folder and file, and creates a lasting object that carries the panel
 * and the flash manager. The entries are static fields, so other classes, such as SortService for
 * the overflow tag, read them once Awake has run. Update then ticks the world tag table on every
 * frame.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// The plugin's start: binds the config, applies the patches and creates the panel and the
    /// flash manager. The other classes read the config entries from here.
    /// </summary>
    [BepInPlugin(BuildInfo.Guid, "Storage Network", BuildInfo.Version)]
    internal class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake, so every later step may log.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ShowWindow;
        internal static ConfigEntry<bool> ClassicPanel;
        /// <summary>
        /// ChestsFor compares this tag case-insensitively, and uses it only for items that match no
        /// other chest.
        /// </summary>
        internal static ConfigEntry<string> OverflowTag;
        internal static ConfigEntry<string> BackdropSprite;
        internal static ConfigEntry<bool> CraftFromNetwork;
        internal static ConfigEntry<bool> BuildFromNetwork;
        internal static ConfigEntry<bool> ShowNetworkAmounts;
        internal static ConfigEntry<float> NetworkRange;
        internal static ConfigEntry<bool> AllowMovingContainers;
        internal static ConfigEntry<Color> FlashColor;
        internal static ConfigEntry<bool> FlashBeam;
        internal static ConfigEntry<bool> FlashGlow;
        internal static ConfigEntry<float> FlashTimeout;

        private void Awake()
        {
            Log = Logger;

            ShowWindow = Config.Bind("General", "ShowWindow", true, "Show the Storage Network panel next to an open chest.");
            ClassicPanel = Config.Bind("General", "ClassicPanel", false, "Keep the in-game panel hidden.");
            OverflowTag = Config.Bind("General", "OverflowTag", "Overflow", "A storage chest with this tag takes the items that match no other chest.");
            BackdropSprite = Config.Bind("General", "BackdropSprite", "", "Name of the sprite behind the panel; blank picks the inventory's own.");
            // RuleTests expect 20 m for a chest without its own range, the same value as this
            // default.
            NetworkRange = Config.Bind("General", "NetworkRange", 20f, "Default range of an input chest in metres (2 to 100).");
            AllowMovingContainers = Config.Bind("General", "AllowMovingContainers", false, "Let chests on ships and carts join the network.");
            CraftFromNetwork = Config.Bind("Crafting", "CraftFromNetwork", true, "Crafting stations use the items in the network's chests.");
            BuildFromNetwork = Config.Bind("Crafting", "BuildFromNetwork", true, "Building uses the items in the network's chests around the player.");
            ShowNetworkAmounts = Config.Bind("Crafting", "ShowNetworkAmounts", true, "Requirement amounts show what the player and the network have together.");
            FlashColor = Config.Bind("Flash", "FlashColor", new Color(1f, 0.69f, 0.29f), "Colour of flashing chests.");
            FlashBeam = Config.Bind("Flash", "FlashBeam", true, "Flashing chests show a beam of light.");
            FlashGlow = Config.Bind("Flash", "FlashGlow", true, "Flashing chests glow.");
            FlashTimeout = Config.Bind("Flash", "FlashTimeout", 60f, "Seconds until chests stop flashing; 0 or less flashes until they are opened.");

            // The id given here marks every patch as this plugin's. PatchAll applies the attribute
            // patches in this assembly, and NetworkCrafting.Patch receives the same instance.
            Harmony harmony = new Harmony(BuildInfo.Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            NetworkCrafting.Patch(harmony);

            // The folder is created before TagDatabase.Init is given default-tags.txt inside it.
            string folder = Path.Combine(Paths.ConfigPath, "StorageNetwork");
            Directory.CreateDirectory(folder);
            TagDatabase.Init(Path.Combine(folder, "default-tags.txt"));

            GameObject host = new GameObject("StorageNetwork");
            // DontDestroyOnLoad keeps the host, and with it the panel and the flash manager, alive
            // across scene changes.
            DontDestroyOnLoad(host);
            host.AddComponent<NetworkPanel>();
            host.AddComponent<FlashManager>();
            Log.LogInfo("Storage Network " + BuildInfo.Version + " loaded");
        }

        private void Update()
        {
            // Called on each frame while the plugin runs. The tests run frames after each rule
            // change before they read it back.
            GlobalItemTags.Tick();
        }
    }
}
